/*
 * Enables and runs the command that stops RAPID execution through the controller's debugger. The
 * stop reaches either all selected tasks or a narrower set, depending on the flag passed to the
 * constructor. The same flag goes to both the enable check and the stop call, so the button's
 * state matches what it does.
 */
namespace RobotStudio.UI.Rapid.Commands
{
    using DRAVEVIO.Robotics.RobotStudio.Controllers;
    using DRAVEVIO.Robotics.RobotStudio.UI;
    using RobotStudio.Services.Rapid;
    using RobotStudio.Services.RobApi;
    using RobotStudio.UI.Controller;
    using RobotStudio.UI.Controller.Commands;
    using System.Threading;
    using System.Threading.Tasks;

    class RapidStop : ControllerCommandHandlerBaseAsync
    {
        /// <summary>
        /// Fixed at construction, so one handler instance always stops the same scope.
        /// </summary>
        bool AllSelectedTasks { get; }

        public RapidStop(bool allSelectedTasks)
        {
            this.AllSelectedTasks = allSelectedTasks;
        }

        // Update the UI
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            // The connection must offer both RAPID execute and RAPID debug capability, otherwise
            // the check fails and fills in disabledReason.
            if (!ControllerCommandHelper.CheckCtrlAvailability2(conn, new[] { RobControllerCapability.UAS_RAPID_EXECUTE, RobControllerCapability.UAS_RAPID_DEBUG }, true, true, true, ref disabledReason))
            {
                return false;
            }

            var debugger = RapidDebugger.GetDebugger(conn);
            // With no debugger for this connection, the null result compares unequal to true, so
            // the button is disabled.
            return debugger?.CanStop(this.AllSelectedTasks) == true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
        {
            var debugger = RapidDebugger.GetDebugger(conn);
            if (debugger != null)
            {
                await debugger.Stop(this.AllSelectedTasks);
            }
        }
    }
}
