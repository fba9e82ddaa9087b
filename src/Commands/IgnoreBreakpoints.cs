/*
 * Toggles whether the connection's Rapid debugger stops at breakpoints; the button is checked when
 * breakpoints are ignored, which is the inverse of StopAtBreakpoints.
 */
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;

namespace RobotStudio.UI.Rapid.Commands
{
  class IgnoreBreakpoints : ControllerCommandHandlerBaseSync
  {
    protected override void OnExecute(string id, DRAVEVIO.Robotics.RobotStudio.Controllers.ControllerObjectReference sel, RobControllerConnection conn)
    {
        RapidDebugger rapidDebugger = RapidDebugger.GetDebugger(conn);
        // Each execution flips the flag on the debugger returned for this connection.
        rapidDebugger.StopAtBreakpoints = !rapidDebugger.StopAtBreakpoints;
    }

    protected override bool OnUpdateUi(string id, DRAVEVIO.Robotics.RobotStudio.Controllers.ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
    {
        RapidDebugger rapidDebugger = RapidDebugger.GetDebugger(conn);
        btnChecked = !rapidDebugger.StopAtBreakpoints;

        // Enablement depends only on the availability check, and the check mark is set before that
        // check either way.
        return ControllerCommandHelper.CheckCtrlAvailability(conn, null, false, false, false, out disabledReason, true, true);
    }
  }
}
