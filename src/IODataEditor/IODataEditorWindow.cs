/*
 * Hosts a WPF IODataEditorControl as a document window over the code document of a configuration
 * text editor window, sharing that document's undo history and modified flag. Show reuses an
 * already open window for the same file or opens the text editor and wraps it in a new window. The
 * constructor routes the shared cut, copy, paste, delete, undo, redo and save commands to the
 * control or the document. Idle polling keeps a trailing "*" on the caption in step with
 * IsModified. Closing the text editor closes this window, and closing this window detaches its
 * handlers and disposes the control.
 */
using DRAVEVIO.Robotics.RobotStudio.Environment;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using ActiproSoftware.Text;

namespace RobotStudio.UI.Rapid.IODataEditor
{
    public class IODataEditorWindow : global::DRAVEVIO.Robotics.RobotStudio.Environment.DocumentWindow,
        global::DRAVEVIO.Robotics.RobotStudio.Environment.IZoomableWindow
    {
        IODataEditorControl _control;
        ICodeDocument _doc;
        string _fileName;
        TextEditorWindow _textEditor;
        VmIODataEditor _vm;
        /// <summary>
        /// Records whether the caption currently carries the "*" marker, so the idle handler
        /// touches the caption only when the modified state flips.
        /// </summary>
        bool _dirtyCaption;
        /// <summary>
        /// A value of 1 means unzoomed; see ZoomLevel.
        /// </summary>
        double _scale = 1;

        /// <summary>
        /// Private, so windows are only created through Show, which also sets the caption, tooltip
        /// and file name used for lookup.
        /// </summary>
        private IODataEditorWindow(TextEditorWindow wnd)
        {
            _textEditor = wnd;
            _doc = wnd.SyntaxEditor.Document;

            _control = new IODataEditorControl();
            var host = new ElementHost();
            host.Child = _control;
            // ElementHost lets the WPF control sit in the WinForms Control slot of the document
            // window.
            this.Control = host;

            _vm = new VmIODataEditor(_doc);
            _control.DataContext = _vm;
            _control.TextEditorWindow = wnd;

            Subscribe("EditCut");
            Subscribe("EditCopy");
            Subscribe("EditPaste");
            Subscribe("EditDelete");
            Subscribe("FileSave");
            Subscribe("FileSaveAs");
            Subscribe("EditUndo");
            Subscribe("EditRedo");

            this.Closed += IODataEditorWindow_Closed;
            _textEditor.Closed += _textEditor_Closed;

            UIEnvironment.Idle += UIEnvironment_Idle;
        }

        void _textEditor_Closed(object sender, EventArgs e)
        {
            // This window only views the text editor's document, so it cannot outlive that editor.
            Close();
        }

        void UIEnvironment_Idle(object sender, EventArgs e)
        {
            bool dirty = _doc.IsModified;
            if (dirty != _dirtyCaption)
            {
                // Any existing marker is stripped before it is re-added, so it never doubles; for
                // example "a.cfg*" becomes "a.cfg" once the document is saved.
                if (Caption.EndsWith("*"))
                {
                    Caption = Caption.Substring(0, Caption.Length - 1);
                }

                if (dirty)
                {
                    Caption += "*";
                }

                _dirtyCaption = dirty;
            }
        }

        private void Subscribe(string id)
        {
            var btn = CommandBarButton.FromID(id);
            btn.UpdateCommandUI += btn_UpdateCommandUI;
            btn.ExecuteCommand += btn_ExecuteCommand;
            // The shared button must not keep a closed window alive and calling its disposed
            // control.
            this.Closed += (s, e) => { btn.UpdateCommandUI -= btn_UpdateCommandUI; btn.ExecuteCommand -= btn_ExecuteCommand; };
        }

        void btn_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            switch (e.Id)
            {
                case "EditUndo":
                    // Undo and Redo are enabled only when the top stack entry carries this
                    // window's view model as CustomData, so edits recorded with other custom data
                    // are not undone from here.
                    e.Enabled = this._doc.UndoHistory.CanUndo &&
                             this._doc.UndoHistory.UndoStack.First().CustomData == _control.DataContext;
                    break;
                case "EditRedo":
                    e.Enabled = this._doc.UndoHistory.CanRedo &&
                            this._doc.UndoHistory.RedoStack.First().CustomData == _control.DataContext;
                    break;
                case "FileSave":
                    e.Enabled = this._doc.IsModified;
                    break;
                // Save As and Cut stay disabled while this window handles the shared buttons.
                case "FileSaveAs":
                case "EditCut":
                    e.Enabled = false;
                    break;
                case "EditCopy":
                case "EditPaste":
                case "EditDelete":
                    e.Enabled = true;
                    break;
            }
        }

        void btn_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            switch (e.Id)
            {
                case "EditCopy":
                    _control.Copy();
                    break;
                case "EditPaste":
                    _control.Paste();
                    break;
                case "EditDelete":
                    _control.Delete();
                    break;
                case "EditUndo":
                    this._doc.UndoHistory.Undo();
                    break;
                case "EditRedo":
                    this._doc.UndoHistory.Redo();
                    break;
                case "FileSave":
                    // Saving goes through the text editor, and its task is handed back so the
                    // command can await completion.
                    e.CompletionTask = _textEditor.Save();
                    break;
            }
        }

        private void IODataEditorWindow_Closed(object sender, EventArgs e)
        {
            // The text editor and idle events are static or longer-lived, so they are unhooked
            // before the control is disposed.
            _textEditor.Closed -= _textEditor_Closed;
            UIEnvironment.Idle -= UIEnvironment_Idle;

            _control.Dispose();
        }

        public static IODataEditorWindow Show(string fileName)
        {
            // File names are matched case-insensitively against windows already opened through
            // Show.
            var wnd = UIEnvironment.Windows
                .OfType<IODataEditorWindow>()
                .Where(w => string.Equals(fileName, w._fileName, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            if (wnd != null)
            {
                Window.ActiveWindow = wnd;
                return wnd;
            }

            wnd = new IODataEditorWindow(CfgTextEditorPresenter.Open(fileName, false));
            wnd.Caption = Path.GetFileName(fileName);
            wnd.ToolTip = fileName;
            wnd._fileName = fileName;

            // Switches to the "RAPID" ribbon tab unless the "Controller" tab is active.
            if (UIEnvironment.ActiveRibbonTab != UIEnvironment.RibbonTabs["Controller"])
            {
                UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
            }

            UIEnvironment.Windows.Add(wnd);
            Window.ActiveWindow = wnd;
            return wnd;
        }

        #region IZoomableWindow Implementation

        public double ZoomLevel
        {
            get { return _scale; }
            set
            {
                _scale = value;
                // Values within 0.0001 of 1 count as unzoomed and use Display formatting with no
                // transform; any other value, such as 1.5, uses Ideal formatting and scales both
                // axes by that factor.
                if (Math.Abs(_scale - 1) < 0.0001)
                {
                    TextOptions.SetTextFormattingMode(_control, TextFormattingMode.Display);
                    _control.LayoutTransform = null;
                    return;
                }

                TextOptions.SetTextFormattingMode(_control, TextFormattingMode.Ideal);
                _control.LayoutTransform = new ScaleTransform(_scale, _scale);
            }
        }

        #endregion
    }
}
