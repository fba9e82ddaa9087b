using System.Collections.Generic;
using System.Text;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Contract for a language hosted in the text editor window, covering ribbon commands, file
    /// handling and editor events.
    /// </summary>
    public interface ITextEditorLanguage
    {
        void SetTextEditorWindow(TextEditorWindow editorWnd);
        void WindowClosed();

        /// <returns>true if any text was autocompleted</returns>
        bool AutoCompleteStatement();

        /// <summary>
        /// Subscribe to these buttons in the Home-ribbon
        /// </summary>
        /// <returns>key: button-ID, value: feature level</returns>
        IReadOnlyDictionary<string, DRAVEVIOInternal.GUISupport.FeatureLevel> GetSubscribedCommandButtons();
        /// <summary>
        /// Called only for the buttons returned by GetSubscribedCommandButtons.
        /// </summary>
        void OnUpdateCommand(UpdateCommandUIEventArgs e);
        void OnExecuteCommand(ExecuteCommandEventArgs e);
        void OnTrackCommandBarControl(TrackCommandBarControlEventArgs e);

        /// <summary>
        /// Just add any groups that should be monitored.
        /// The actual command buttons are defined in the .rsxmlz addin
        /// </summary>
        string[] GetSubscribedCommandButtonGroups();
        /// <summary>
        /// Called for the groups named by GetSubscribedCommandButtonGroups.
        /// </summary>
        void OnDisplayCommandGroup(DisplayCommandGroupEventArgs e);
        void OnExecuteCommandGroup(CommandGroupExecuteCommandEventArgs e);
        string GetLanguageName();
        Encoding GetEncoding();
        DRAVEVIOInternal.GUISupport.ProjectFileTypes GetFileType();

        /// <summary>
        /// Asynchronous, so an implementation may need to query something before it can answer.
        /// </summary>
        Task<string> GetDefaultExtension();

        /// <summary>
        /// Builds the open/save dialog filter around the given extension.
        /// </summary>
        string GetFileDialogFilter(string extension);

        void DocumentSaved();
        void OnMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e);
        void OnRefreshSelectedObjects();
        void OnShowContextHelp();
        void OnShowContextMenu(int x, int y);
    }

    public enum GenericTextEditorLanguages
    {
        PlainText,
        Xml,
        Python,
    }

    /// <summary>
    /// Supplies per-line markers such as breakpoints and pointers for a SyntaxEditor view.
    /// </summary>
    public interface IRapidIndicatorProvider
    {
        IEnumerable<RapidIndicator> GetIndicators(ActiproSoftware.Windows.Controls.SyntaxEditor.IEditorView view);
    }
}
