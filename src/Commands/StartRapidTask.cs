/*
 * Starts or continues RAPID execution of the selected task. A static handler on selection changes
 * shows or hides the "RapidTaskStart" button by the same version rule that OnUpdateUi applies.
 * OnUpdateUi also requires controller availability, a resolvable retained task, task-panel
 * selection for Normal tasks, and a task that is not running. OnExecuteAsync takes the debugger's
 * breakpoint setting and starts continuous execution while holding Execution mastership.
 */
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using System;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Services.RobApi;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.Services.Rapid;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Start/continue execution.
    /// Starts the execution of the program on the currently
    /// selected task and module. If the execution is stopped
    /// on a breakpoint, it continues the execution from that
    /// position.
    /// </summary>
    class StartRapidTask: ControllerCommandHandlerBaseAsync
    {
        /// <summary>
        /// Runs once for the type and subscribes for the life of the process, so button visibility
        /// follows every selection change.
        /// </summary>
        static StartRapidTask()
        {
            SelectedObjects.ObjectAdded += SelectedObjects_ObjectAdded;
        }

        /// <summary>
        /// Acts only when the selected controller object is a task and both the button and the task
        /// root's connection exist. Other selections leave the button's visibility unchanged.
        /// </summary>
        static void SelectedObjects_ObjectAdded(object sender, SelectionEventArgs e)
        {
            var obj = ControllerManager.SelectedControllerObject;
            if (obj != null && obj.ObjectType == ControllerObjectType.Task)
            {
                var button = DRAVEVIO.Robotics.RobotStudio.Environment.CommandBarButton.FromID("RapidTaskStart");
                if (button != null && obj.Root.RobControllerConnection != null)
                {
                    button.Visible = CheckVersion(obj.Root.RobControllerConnection);
                }
            }
        }

        /// <summary>
        /// Returns true only when conn.CheckVersion(5, 60, 0) is false, so the command is offered
        /// only on connections that fail that check.
        /// </summary>
        private static bool CheckVersion(RobControllerConnection conn)
        {
            return !conn.CheckVersion(5, 60, 0);
        }

        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, 
            ref string disabledReason, ref bool btnChecked)
        {
            if (!CheckVersion(conn))
            {
                return false;
            }

            // Unlike the program-pointer command, this passes checkSimulate as true.
            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, RapidDomain.kUasRapidDebug, checkMasterShip: true,
                checkCtrlState: true, checkSimulate: true, out disabledReason))
            {
                return false;
            }

            string taskName;
            // GetSelectedTask writes its own disabledReason when no task can be resolved.
            if (!RapidCommandHelper.GetSelectedTask(sel, false, out taskName, ref disabledReason))
            {
                return false;
            }

            var task = conn.GetRetained().Rapid.Tasks[taskName];
            if (task == null)
            {
                return false;
            }
            // A Normal task must appear in the task panel with state Selected. SingleOrDefault
            // throws if two panel entries share the name.
            if (task.TaskProperties.Type == RobTaskType.Normal)
            {
                var panelItem = conn.GetRetained().Rapid.TaskPanel.SingleOrDefault(t => t.Name == taskName);
                if (panelItem == null || panelItem.State != RobTaskSelectionState.Selected)
                {
                    disabledReason = Resource.DisabledReason_NormalTaskIsNotActivated;
                    return false;
                }
            }
            // Enabled for any state except Running, so a task stopped at a breakpoint can be
            // continued.
            return task.ExecutionState != RobExecutionState.Running;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName))
            {
                return;
            }
            // Without a debugger for the connection, nothing is started.
            var debugger = RapidDebugger.GetDebugger(conn);
            if (debugger == null)
            {
                return;
            }
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Execution, async () =>
            {
                // Regain mode Continue with continuous execution. Breakpoint stopping follows the
                // debugger's StopAtBreakpoints setting.
                await conn.Rapid.StartExecution(taskName, RobRegainMode.Continue, RobExecutionMode.Continuous, 
                    -3, false, debugger.StopAtBreakpoints, false);
            });
        }
    }
}
