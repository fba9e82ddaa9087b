/*
 * Provides a minimal editor language for plain files: no command buttons or groups, no statement
 * completion, UTF-8 encoding and no project file type. Most callbacks do nothing. Only the context
 * menu does work, showing the "GenericTextEditorMenu" popup at the given point.
 */
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid
{
    internal class GenericTextEditorLanguage : ITextEditorLanguage
    {
        TextEditorWindow _wnd;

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

        /// <summary>
        /// A new empty dictionary is returned on each call, so no command buttons are subscribed.
        /// </summary>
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
            return new string[] { };
        }

        public void OnDisplayCommandGroup(DisplayCommandGroupEventArgs e)
        {
        }

        public void OnExecuteCommandGroup(CommandGroupExecuteCommandEventArgs e)
        {
        }

        public string GetLanguageName()
        {
            return "GenericText";
        }

        public Encoding GetEncoding()
        {
            // UTF-8 here is separate from the ISO Latin-1 encoding the controller file window uses
            // when it downloads text.
            return Encoding.UTF8;
        }

        public ProjectFileTypes GetFileType()
        {
            return ProjectFileTypes.None;
        }

        /// <summary>
        /// Callers must not ask this language for a default extension or a file dialog filter; both
        /// throw NotSupportedException.
        /// </summary>
        public Task<string> GetDefaultExtension()
        {
            throw new NotSupportedException();
        }

        public string GetFileDialogFilter(string extension)
        {
            throw new NotSupportedException();
        }

        public void DocumentSaved()
        {
        }

        public void OnMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        public void OnRefreshSelectedObjects()
        {
        }

        public void OnShowContextHelp()
        {
        }

        public void OnShowContextMenu(int x, int y)
        {
            var ctxMenu = CommandBarPopup.FromID("GenericTextEditorMenu");
            // Selected objects are refreshed before the menu is shown; here that call does
            // nothing, so the menu appears immediately.
            this.OnRefreshSelectedObjects();
            ctxMenu.Show(x, y);
        }
    }
}
