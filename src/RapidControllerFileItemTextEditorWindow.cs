/*
 * Opens a RAPID program file stored on a controller in a syntax editor window that uses the RAPID
 * text language. Initialize resolves a default source context for the document id and uses it to
 * get the task context. It then opens the document through that task context and only at the end
 * passes it to the base window with SetDocument. Until Initialize completes, the window has no
 * document set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.UI;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems;

namespace RobotStudio.UI.Rapid
{
    public sealed class RapidControllerFileItemTextEditorWindow : ControllerFileItemTextEditorWindow
    {
        public RapidControllerFileItemTextEditorWindow(RobControllerConnection conn) 
            : base(conn, new RapidTextEditorLanguage())
        {
        }

        /// <summary>
        /// Each await needs the previous result. The cast to RapidTaskContext and the cast of the
        /// opened document to IEditorDocument throw InvalidCastException if other types come back.
        /// </summary>
        internal override async Task Initialize(string docId)
        {
            var sourceContext = await IsolatedRapidTaskContext.GetDefaultSourceContext(Connection, docId);
            var taskContext = (RapidTaskContext)IsolatedRapidTaskContext.GetRapidTaskContext(Connection, sourceContext, docId);
            var doc = await taskContext.OpenDocumentFromControllerFileItem(docId);
            SetDocument((IEditorDocument)doc);
        }

        /// <summary>
        /// Only forwards to the base close handling and adds no cleanup of its own.
        /// </summary>
        protected override void TextEditorWindow_Closed(object sender, EventArgs e)
        {
            base.TextEditorWindow_Closed(sender, e);
        }
    }
}
