/*
 * Stops RAPID execution of the selected task at the end of its current cycle. Button visibility
 * and OnUpdateUi both use CheckVersion, which passes only when conn.CheckVersion(5, 60, 0) is
 * false. OnUpdateUi additionally needs controller availability, a resolvable retained task, a
 * suitable trust level and a running task. OnExecuteAsync resolves the task name and issues a
 * cycle stop while holding Execution mastership.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Services.RobApi;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Stop execution (Cycle).
    /// This command stops the execution of RAPID programs
    /// on the currently selected task, at the end of the current cycle.
    /// </summary>
    class StopRapidTask : ControllerCommandHandlerBaseAsync
    {
        /// <summary>
        /// Subscribes once per process so that every selection change can update the
        /// "RapidTaskStop" button.
        /// </summary>
        static StopRapidTask()
        {
            SelectedObjects.ObjectAdded += SelectedObjects_ObjectAdded;
        }

        /// <summary>
        /// Only a selected task with an existing button and connection changes visibility. Other
        /// selections are ignored.
        /// </summary>
        static void SelectedObjects_ObjectAdded(object sender, SelectionEventArgs e)
        {
            var obj = ControllerManager.SelectedControllerObject;
            if (obj != null && obj.ObjectType == ControllerObjectType.Task)
            {
                var button = DRAVEVIO.Robotics.RobotStudio.Environment.CommandBarButton.FromID("RapidTaskStop");
                if (button != null && obj.Root.RobControllerConnection != null)
                {
                    button.Visible = CheckVersion(obj.Root.RobControllerConnection);
                }
            }
        }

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

            // The helper sets disabledReason itself when the controller is unavailable.
            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, RapidDomain.kUasRapidDebug, checkMasterShip: true,
                checkCtrlState: true, checkSimulate: true, out disabledReason))
                return false;

            string taskName;
            // Fails and fills disabledReason when the selection does not resolve to a task.
            if (!RapidCommandHelper.GetSelectedTask(sel, false, out taskName, ref disabledReason))
                return false;

            var task = conn.GetRetained().Rapid.Tasks[taskName];
            if (task == null)
                return false;

            // Normal tasks skip this check. Any other task type must have trust level NoSafety, or
            // the command is disabled with an explanatory reason.
            if (task.TaskProperties.Type != RobTaskType.Normal &&
                task.TaskProperties.TrustLevel != RobTaskTrustLevel.NoSafety)
            {
                disabledReason = Resource.DisabledReason_TrustlevelNotNosafety;
                return false;
            }
            // Only a running task can be stopped.
            return task.ExecutionState == RobExecutionState.Running;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            string taskName;
            // If no task name is resolved, no mastership is requested.
            if (!RapidCommandHelper.GetSelectedTask(sel, false, out taskName))
            {
                return;
            }
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Execution, async () =>
            {
                    // Cycle mode lets the task finish its current cycle before stopping.
                    await conn.Rapid.StopExecution(taskName, RobStopMode.Cycle, false);
            });
        }
    }
}
