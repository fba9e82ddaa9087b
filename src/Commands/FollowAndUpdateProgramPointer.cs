/*
 * Holds two commands that act on the program pointer of the selected Rapid task.
 * FollowProgramPointer is a synchronous toggle stored in the per-connection debugger: the checked
 * state reads whether the task's pointer is followed, and execution flips that state.
 * UpdateProgramPointer asks the retained copy of the task to refresh its pointers.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System.Threading;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid.Commands
{
  class FollowProgramPointer : ControllerCommandHandlerBaseSync
  {
    protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
    {
      // Following is unavailable on low-bandwidth connections, and the reason is passed back for
      // display.
      if (conn.LowBandwidthConnection)
      {
        disabledReason = Resource.LowBandwidthConnection;
        return false;
      }
      string task;
      if (!RapidCommandHelper.GetSelectedTask(sel, false, out task, ref disabledReason))
        return false;
      // The check mark reflects whether the debugger currently follows this task's pointer.
      btnChecked = RapidDebugger.GetDebugger(conn).IsProgramPointerFollowed(task);
      return true;
    }

    protected override void OnExecute(string id, ControllerObjectReference sel, RobControllerConnection conn)
    {
      string task;
      if (!RapidCommandHelper.GetSelectedTask(sel, false, out task))
        return;
      var checkFollowPp = RapidDebugger.GetDebugger(conn).IsProgramPointerFollowed(task);
      // Passes the inverse of the current state, so each click switches following on or off.
      RapidDebugger.GetDebugger(conn).FollowProgramPointer(task, !checkFollowPp);
    }
  }

  class UpdateProgramPointer : ControllerCommandHandlerBaseAsync
  {
    protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
    {
      string task;
      if (!RapidCommandHelper.GetSelectedTask(sel, false, out task, ref disabledReason))
        return false;
      return true;
    }

    protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
    {
      string task;
      if (!RapidCommandHelper.GetSelectedTask(sel, false, out task))
        return;
      // Uses the retained task that matches the selected task name.
      var retTask = conn.GetRetained().Rapid.Tasks[task];
      await retTask.UpdatePointers();
    }
  }
}
