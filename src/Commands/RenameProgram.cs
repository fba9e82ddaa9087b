/*
 * Renames the RAPID program of the selected task. The current name is read from the controller and
 * edited in a dialog that validates the new name. The new name is then written back inside a Rapid
 * mastership call. OnUpdateUi and OnExecuteAsync resolve the task with the same helper, so the
 * command acts only on selections that map to a task.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using RobotStudio.UI.Controller;

namespace RobotStudio.UI.Rapid.Commands
{
    class RenameProgram : ControllerCommandHandlerBaseAsync
    {
        protected override Boolean OnUpdateUi(String id, ControllerObjectReference sel, RobControllerConnection conn, ref String disabledReason, ref Boolean btnChecked)
        {
            string taskName;
            // The task check runs before the availability check, so its disabledReason is the one
            // shown when both fail.
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName, ref disabledReason))
            {
                return false;
            }
            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_EDIT", true, true, false, out disabledReason))
            {
                return false;
            }
            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName))
            {
                return;
            }
            RenameCtrl ctrl = new RenameCtrl(Resource.RenameProgram, s =>
            {
                // Check that there are only valid characters
                if (s.Length > 32 || !s.All(c => c < 255))
                {
                    return Resource.InvalidProgramName;
                }
                return null;
            });
            // The current program name is fetched before the dialog opens so it can start
            // pre-filled.
            ctrl.InitName = await conn.Rapid.GetProgramName(taskName);
            if (DialogBox.Show(ctrl) != DialogResult.OK)
            {
                return;
            }
            // The write happens only after OK, inside the Rapid mastership call; Cancel leaves the
            // controller untouched.
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
            {
                await conn.Rapid.SetProgramName(taskName, ctrl.NewName);
            });
        }
    }
}
