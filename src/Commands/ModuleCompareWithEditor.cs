/*
 * Opens a diff between a module's text on the controller and the text in an open editor window for
 * that module. The command is enabled only when a module is selected, the availability check
 * passes and GetWindow finds an editor. GetWindow maps the selection's URL to the task context,
 * then to that context's document for the module, then to the window showing that document.
 * Execution puts the controller text on the left and the editor's current snapshot, including
 * unsaved edits, on the right.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.UI.Rapid.DiffDocumentWindows;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Commands
{
  class ModuleCompareWithEditor : ControllerCommandHandlerBaseAsync
  {
    protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
    {
      if (sel.ObjectType != ControllerObjectType.Module)
        return false;

      if (!ControllerCommandHelper.CheckCtrlAvailability(conn, null, false, true, true, out disabledReason))
        return false;

      // The is {} pattern is a null check, so the command is enabled only when a matching editor
      // window is open.
      return GetWindow(conn, sel) is {};
    }

    protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
    {
      // The controller text is fetched before the editor snapshot is taken.
      string left = await conn.Rapid.GetModuleText(sel.RelativeUrl);
      string leftTitle = string.Format(Resource.CompareControllerVersion, sel.ToString());

      // The window is looked up again because it may have closed since the UI update; then
      // there is nothing to compare.
      string right = GetWindow(conn, sel)?.SyntaxEditor.Document.CurrentSnapshot.Text;
      if (right == null)
        return;
      string rightTitle = string.Format(Resource.CompareEditorVersion, sel.ToString());

      // The wait cursor covers only building and adding the diff window.
      Cursor.Current = Cursors.WaitCursor;
      var diffWindow = new DiffFileWindow(leftTitle, rightTitle, left, right, DRAVEVIO.Robotics.RobotStudio.UI.DiffTextType.File);
      diffWindow.SetCategoryToCompare();
      DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Windows.Add(diffWindow);
      Cursor.Current = Cursors.Default;
    }

    private TextEditorWindow GetWindow(RobControllerConnection conn, ControllerObjectReference sel)
    {
      // Assumes the selection's relative URL is a RapidUrl; the cast throws otherwise.
      RapidUrl rapidUrl = (RapidUrl)sel.RelativeUrl;
      var context = ControllerSymbolManager.GetTaskContext(conn, rapidUrl.TaskName);
      if (context == null)
        return null;

      var doc = context.GetDocumentFromDocumentId(rapidUrl.ModuleName);
      if (doc == null)
        return null;

      // Returns the first editor window whose document equals the context's document for the
      // module, or null.
      return UIEnvironment.Windows.OfType<RapidControllerTextEditorWindow>().FirstOrDefault(
        w => w.SyntaxEditor.Document == doc);
    }
  }
}
