/*
 * Adds a command for module nodes in the controller tree that reads the module's RAPID text from
 * the controller and opens it in a diff window labelled as the controller version. OnUpdateUi
 * offers the command only when a module is selected and the controller is available, and
 * OnExecuteAsync then waits for the module text before it builds and registers the window.
 */
using RobotStudio.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using RobotStudio.UI.Rapid.DiffDocumentWindows;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.Services.RobApi;
using DRAVEVIO.Robotics.RobotStudio.UI;

namespace RobotStudio.UI.Rapid.Commands
{
    class ModuleCompareToFile : ControllerCommandHandlerBaseAsync
    {
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            // Only visible for module nodes
            if (sel.ObjectType != ControllerObjectType.Module)
                return false;

            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, null, false, true, true, out disabledReason))
                return false;

            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
        {
            // The text is fetched asynchronously by the selection's relative URL, so the wait
            // cursor set below covers only the building and adding of the window, not this read.
            string CtrlFileContent = await conn.Rapid.GetModuleText(sel.RelativeUrl);
            string controllerDiffName = string.Format(Resource.CompareControllerVersion, sel);

            Cursor.Current = Cursors.WaitCursor;
            // Only the controller side gets text; both other text arguments are empty, and the
            // content is handled as RAPID.
            var cmpWin = new DiffFileWindow(controllerDiffName, "", CtrlFileContent, "", DiffTextType.RAPID);
            cmpWin.SetCategoryToCompare();
            UIEnvironment.Windows.Add(cmpWin);
            Cursor.Current = Cursors.Default;
        }
    }
}
