using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using System;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Controls
{
    /// <summary> Edit box for specifying a line to go to </summary>
    class GoToLineEditBox : TextBox
    {
        /// <summary> Constructor </summary>
        public GoToLineEditBox()
        {
            // 100 is scaled for the current DPI.
            this.Width = RobotStudio.API.Internal.DpiSupport.Adjust(100, 0f);

            // EM_SETCUEBANNER
            Win32.SendMessage(Handle, Win32.EM_SETCUEBANNER, IntPtr.Zero, Resource.CueBannerGoToLine);

            // The box is enabled only while the active document is a text editor.
            DocumentWindow.ActiveDocumentWindowChanged += DocumentWindow_ActiveDocumentWindowChanged;
            Enabled = DocumentWindow.ActiveDocumentWindow is TextEditorWindow;
        }

        private void DocumentWindow_ActiveDocumentWindowChanged(object sender, EventArgs e)
        {
            Enabled = DocumentWindow.ActiveDocumentWindow is TextEditorWindow;
        }

        protected override void Dispose(bool disposing)
        {
            // The static event would otherwise keep a disposed box alive and call it.
            if (disposing)
                DocumentWindow.ActiveDocumentWindowChanged -= DocumentWindow_ActiveDocumentWindowChanged;
            base.Dispose(disposing);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            // Acts only on Return. Other keys just edit the text.
            if (e.KeyCode == Keys.Return)
            {
                if (DocumentWindow.ActiveDocumentWindow is TextEditorWindow tedw)
                {
                    // try to parse line number.
                    if (int.TryParse(Text, out var ln) && ln > 0)
                    {
                        Text = "";  // Clear line number in text box.
                        // The typed number counts from 1, while TextPosition counts from 0. Typing
                        // 10 moves the caret to index 9, column 0.
                        RapidEditorPresenter.SetCaretPosition(tedw.SyntaxEditor, new ActiproSoftware.Text.TextPosition(ln - 1, 0));
                    }
                    else
                    {
                        // Non-numeric, zero or negative input is logged, and the text is kept so
                        // it can be corrected.
                        Logger.AddMessage(new LogMessage(Resource.GoToLineInvalid, LogMessageSeverity.Error));
                    }
                }
            }
        }
    }
}
