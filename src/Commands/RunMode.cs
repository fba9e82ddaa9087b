/*
 * Switches the controller's RAPID execution cycle between single cycle and continuous, and shows
 * which cycle is active. The execute path reads the operating mode and a configuration attribute
 * before it changes anything. It then sets the cycle while holding execution mastership. The UI
 * path reads only the retained connection state.
 */
namespace RobotStudio.UI.Rapid.Commands
{
    using DRAVEVIOInternal.GUISupport;
    using RobotStudio.Services.RobApi;
    using RobotStudio.Services.Rapid;
    using RobotStudio.UI.Controller;
    using RobotStudio.UI.Controller.Commands;
    using RobotStudio.UI;
    using DRAVEVIO.Robotics.RobotStudio.Controllers;
    using System.Threading.Tasks;

    class RunMode : ControllerCommandHandlerBaseAsync
    {
        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            // Any command id other than the single-cycle one selects continuous running.
            var runMode = id == "ControllerRunModeSingleCycle" ? RobRapidExecutionCycle.Once : RobRapidExecutionCycle.Forever;

            if (runMode == RobRapidExecutionCycle.Once)
            {
                var opmode = await conn.GetOperatingMode();
                if (opmode == RobControllerOperatingMode.Manual)
                {
                    var execMode = await conn.Configuration.TryGetAttributeValue("MMC", "PROD_PERMISSION", "EXECMODE", "permission");
                    // A value of "R" only shows the restriction message; the method then still
                    // goes on to set the cycle below.
                    if (execMode == "R")
                    {
                        ShellTaskDialog.ShowErrorMessage(Resource.MsgRunModeRestricted);
                    }
                }
            }

            // The cycle change runs as a callback inside ExecuteWithResourceAsync for the
            // execution mastership resource.
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Execution, async () =>
            {
                await conn.Rapid.SetExecutionCycle(runMode);
            });
        }

        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, null, true, true, true, out disabledReason))
            {
                return false;
            }
            var runMode = conn.GetRetained().Rapid.ExecutionCycle;
            // The same handler serves both buttons. Each one shows checked only when the retained
            // cycle matches its own mode, so at most one of the two is checked.
            btnChecked = (id == "ControllerRunModeSingleCycle" ? (runMode == RobRapidExecutionCycle.Once) : (runMode == RobRapidExecutionCycle.Forever));
            return true;
        }
    }
}
