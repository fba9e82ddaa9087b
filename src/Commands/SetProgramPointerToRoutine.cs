/*
 * Moves a RAPID task's program pointer to the routine selected in the controller browser.
 * OnUpdateUi enables the command only for a routine selection on a controller that passes the
 * availability check. OnExecuteAsync takes the task name from the routine's RapidUrl. On a real
 * controller it first asks the user to confirm, then sets the pointer while holding Execution
 * mastership.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Set the program pointer to routine.
    /// </summary>
    class SetProgramPointerToRoutine : ControllerCommandHandlerBaseAsync
    {
        public SetProgramPointerToRoutine()
            : base() { }

        /// <summary>
        /// The availability check covers mastership and controller state but not simulation. It
        /// also fills disabledReason when it fails.
        /// </summary>
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            if (sel.ObjectType != ControllerObjectType.Routine)
                return false;
            return ControllerCommandHelper.CheckCtrlAvailability(conn, RapidDomain.kUasRapidDebug, checkMasterShip: true,
                checkCtrlState: true, checkSimulate: false, out disabledReason);
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            if (sel.ObjectType != ControllerObjectType.Routine)
                return;

            RapidUrl routineUrl = (RapidUrl)sel.RelativeUrl;
            string taskName = routineUrl.TaskName;

            // Check if the task has a program pointer 
            // if not give warning, the set program pointer to routine command could 
            // create a program pointer.
            if (conn.ControllerInfo.Type == RobCtrlType.Real)
            {
                // Starts as true, so if reading the task state throws RobApiException, the user
                // sees the scope-change warning rather than the proceed question.
                bool ppExist = true;
                try
                {
                    RobExecutionState taskState = await conn.Rapid.GetTaskExecutionState(taskName);
                    // Only the Initialized state counts as the task having a program pointer.
                    ppExist = taskState == RobExecutionState.Initialized;

                }
                catch (RobApiException) { }

                if (!ppExist)
                {
                    // Answering No here or in the other branch ends the command before any
                    // mastership is requested.
                    if (DRAVEVIOInternal.GUISupport.ShellTaskDialog.ShowQuestionYesNo(Resource.QuestionProceed) == DialogResult.No)
                        return;
                }
                else
                {
                    if (DRAVEVIOInternal.GUISupport.ShellTaskDialog.ShowQuestionYesNo(Resource.WarningSetPPChangeScope) == DialogResult.No)
                        return;
                }
            }

            // The pointer change runs inside ExecuteWithResourceAsync, so the Execution mastership
            // is held for the duration of the call.
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Execution, async () =>
            {
                // When CheckVersion(5, 8, 0) is true, the full routine URL string is sent.
                // Otherwise only the task name and the fourth URL part are sent.
                if (conn.CheckVersion(5, 8, 0))
                {
                    await conn.Rapid.SetProgramPointerToRoutineByUrl(taskName, (string)routineUrl);
                }
                else
                    await conn.Rapid.SetProgramPointerToRoutine(taskName, routineUrl.Parts[3]);
            });
        }
    }
}
