/*
 * Opens a controller file in a generic text editor window. Initialize downloads the file as ISO
 * Latin-1 text into a new document, stores its id, records the controller snapshot, and picks
 * syntax coloring from the file type. Only after all of that does it attach the document to the
 * window.
 */
using ActiproSoftware.Text.Implementation;
using RobotStudio.Services.Rapid.Language;
using System;

using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Window for editing a generic (text/xml/...) file on the robot controller file system.
    /// </summary>
    public sealed class GenericControllerFileItemTextEditorWindow : ControllerFileItemTextEditorWindow
    {
        public GenericControllerFileItemTextEditorWindow(RobControllerConnection conn) : 
            base(conn, new GenericTextEditorLanguage())
        {
        }

        /// <inheritdoc />
        internal override async System.Threading.Tasks.Task Initialize(string docId)
        {
            var doc = new EditorDocument();

            var text = await this.Connection.FileTransfer.GetText(docId, RapidLanguageUtils.IsoLatin1Encoding);
            doc.SetText(text);

            doc.Properties["DocumentId"] = docId;
            doc.SetControllerSnapshotToCurrent();

            doc.Language = DiffDocumentWindows.SyntaxLanguageFileTypeHelper.GetSyntaxLanguageFromFileType(docId);

            // Attaching last means the window receives a fully prepared document.
            SetDocument(doc);
        }
    }
}
