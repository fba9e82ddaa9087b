/*
 * Plugs CFG files into the shared text editor window. It names the language, gives ISO Latin-1 as
 * the file encoding and .cfg as the extension, and keeps the selection in step with the edited
 * file. Most command, mouse and help hooks are empty, and no command buttons or groups are
 * subscribed. SetTextEditorWindow must be called before a selection refresh, since the refresh
 * compares against that window's editor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    class CfgTextEditorLanguage : ITextEditorLanguage
    {
        /// <summary>
        /// The editor window this language serves, set by SetTextEditorWindow.
        /// </summary>
        private TextEditorWindow _wnd;

        public void SetTextEditorWindow(TextEditorWindow wnd)
        {
            _wnd = wnd;
        }

        public void WindowClosed()
        {
        }

        public bool AutoCompleteStatement()
        {
            return false;
        }

        public IReadOnlyDictionary<string, FeatureLevel> GetSubscribedCommandButtons()
        {
            return new Dictionary<string, FeatureLevel>();
        }

        public void OnUpdateCommand(UpdateCommandUIEventArgs e)
        {
        }

        public void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
        }

        public void OnTrackCommandBarControl(TrackCommandBarControlEventArgs e)
        {
        }

        public string[] GetSubscribedCommandButtonGroups()
        {
            return new string[0];
        }

        public void OnDisplayCommandGroup(DisplayCommandGroupEventArgs e)
        {
        }

        public void OnExecuteCommandGroup(CommandGroupExecuteCommandEventArgs e)
        {
        }

        public string GetLanguageName()
        {
            return "CFG";
        }

        public Encoding GetEncoding()
        {
            // CfgTextEditorPresenter.Open reads files with this encoding.
            return RapidLanguageUtils.IsoLatin1Encoding;
        }

        public ProjectFileTypes GetFileType()
        {
            return ProjectFileTypes.RapidConfigFile;
        }

        public Task<string> GetDefaultExtension()
        {
            var ext = ".cfg";

            // Returns an already-completed task, so reading Result in GetFileDialogFilter does not
            // block.
            var tsc = new TaskCompletionSource<string>();
            tsc.SetResult(ext);
            return tsc.Task;
        }

        public string GetFileDialogFilter(string extension)
        {
            // Only ".cfg" is accepted, by ordinal case-sensitive string equality; ".CFG" or any
            // other extension throws.
            if (extension == GetDefaultExtension().Result)
            {
                return Resource.CFG_FILES_FILTER;
            }

            throw new ArgumentException("Not supported extension");
        }

        public void DocumentSaved()
        {
        }

        public void OnMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        public void OnRefreshSelectedObjects()
        {
            // Acts only when the active window is a file editor showing this language's own
            // editor.
            var fileEditor = Window.ActiveWindow as FileTextEditorWindow;
            if (fileEditor == null || fileEditor.SyntaxEditor != _wnd.SyntaxEditor)
            {
                return;
            }

            // The backup holding the document's file becomes the only selected object; nothing
            // changes when there is none or it is already the single selection.
            var backup = RobotStudio.UI.Controller.FileManager.GetFile(fileEditor.SyntaxEditor.Document.FileName);
            if (backup != null && DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects.SingleSelectedObject != backup)
            {
                DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects.Clear();
                DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects.Add(backup);
            }
        }

        public void OnShowContextHelp()
        {
        }

        public void OnShowContextMenu(int x, int y)
        {
            var contextMenu = CommandBarPopup.FromID("CfgTextEditorMenu");
            // The selection is refreshed first so it matches this file before the menu appears.
            this.OnRefreshSelectedObjects();
            contextMenu.Show(x, y);
        }
    }
}
