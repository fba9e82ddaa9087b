/*
 * A read-only rich text box that writes a short summary of the document shown in an editor window
 * once Initialize is called, and sets the control's Name. Controller windows with a connection get
 * system, controller and task/module lines, and their Name is the module name. Every other window
 * gets a filename line. Line and character counts come from the document's current snapshot.
 */
using RobotStudio.Services.RobApi;
using ActiproSoftware.Text;
using System;
using System.Windows.Forms;
using System.Drawing;
using RobotStudio.Services.Rapid.Language;
using Path = System.IO.Path;

namespace RobotStudio.UI.Rapid
{
    public class RapidDocInfoControl : RichTextBox
    {
        public RapidDocInfoControl()
        {
            this.BorderStyle = BorderStyle.None;
            this.ReadOnly = true;

            this.BackColor = System.Drawing.SystemColors.Window;
            this.Margin = new Padding(4);
            this.Font = new Font(this.Font.FontFamily, 10f);
        }

        public void Initialize(TextEditorWindow wnd)
        {
            // A controller window without a connection falls through to the file branch, the same
            // as a plain file editor.
            RapidControllerTextEditorWindow rwnd = wnd as RapidControllerTextEditorWindow;
            var con = rwnd != null ? rwnd.Connection : null;

            if (con != null)
            {
                Name = wnd.SyntaxEditor.Document.GetControllerModuleName();

                AppendText(String.Format("Controller: {0} on '{1}'\r\n", con.ControllerInfo.SystemName, con.ControllerInfo.ControllerName));
                AppendText(String.Format("Module: {0}/{1}\r\n", rwnd.TaskName, Name));
            }
            else
            {
                // Only a rooted path counts as saved. FileName C:\x\main.mod shows that path and
                // sets Name to main.mod. FileName Module1 shows (Unsaved document) and sets Name
                // to Module1. An empty FileName uses the window caption as Name.
                string fn = Path.IsPathRooted(wnd.SyntaxEditor.Document.FileName) ? wnd.SyntaxEditor.Document.FileName : "(Unsaved document)";
                Name = String.IsNullOrEmpty(wnd.SyntaxEditor.Document.FileName) ? wnd.Caption : Path.GetFileName(wnd.SyntaxEditor.Document.FileName);

                AppendText(String.Format("Filename: {0}\r\n", fn));
            }

            AppendText("\r\n");

            // All text is appended, so calling Initialize a second time repeats the whole summary
            // below the first.
            var ts = wnd.SyntaxEditor.Document.CurrentSnapshot.GetTextStatistics();
            
            AppendText(String.Format("Line Count: {0}\r\n", ts.Lines));
            AppendText(String.Format("Character Count: {0}\r\n", ts.Characters));
        }
    }
}
