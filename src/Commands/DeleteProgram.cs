/*
 * Unloads the program of the selected Rapid task after a yes/no confirmation. The button needs a
 * selected task and passes the availability check with the UAS_RAPID_LOADPROGRAM grant. Execution
 * reads the task from the selection again and, on Yes, unloads it inside the Rapid mastership
 * call.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.UI.Rapid.DiffDocumentWindows;

namespace RobotStudio.UI.Rapid.Commands
{
    class DeleteProgram : ControllerCommandHandlerBaseAsync
    {
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            string task;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out task, ref disabledReason))
                return false;
            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_LOADPROGRAM", true, true, true, out disabledReason))
                return false;
            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            string task;
            // The task is read again because execution receives only the selection, not the name
            // found during the UI update.
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out task))
                return;
            //Confirm that the user wants to delete the program.
            if (ShellTaskDialog.ShowQuestionYesNo(Resource.CONFIRM_DELETE_MESSAGE) == DialogResult.Yes)
            {
                //Execute delete.
                await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
                {
                    // Runs inside the callback given to the mastership call, so the unload is made
                    // under the Rapid resource.
                    await conn.Rapid.UnloadProgram(task);
                });
            }
        }
    }
}
