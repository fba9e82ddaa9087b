/*
 * Resets the program pointer to main in every task of the controller that is not running, after a
 * confirmation on virtual controllers. The execution state of every task is queried at the same
 * time before Execution mastership is taken. Each task's production entry point is read only to
 * name it in a warning when the reset cannot find that symbol.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.Systems;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.Resources;

namespace RobotStudio.UI.Rapid.Commands
{
    class SetProgramPointerToMain : ControllerCommandHandlerBaseAsync
    {
        
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn,
            ref string disabledReason, ref bool btnChecked)
        {
            // The command is enabled only when RAPID execution is available.
            return ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_EXECUTE", true, true, false, out disabledReason);
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
        {
            // Executed from menus "Reset PP to Main" or "Restart Program".
            if (conn.ControllerInfo.Type == RobCtrlType.Virtual && ShellTaskDialog.ShowQuestionYesNo(Resource.WarningSetPPToMain) == DialogResult.No)
            {
                return;
            }

            // Get a list of all tasks and their execution states
            // Start a query for each task, but then wait for all the queries
            // This parallelises goin to the controller for all the determining of task states.
            var tasks = (
                    from t in await conn.Rapid.GetTaskPanel()
                    select new 
                    {
                        TaskName = t.Name, 
                        StateTask = conn.Rapid.GetTaskExecutionState(t.Name)
                    }
                ).ToList();
            // After all queries finish, reading each Result below returns at once and does not
            // block.
            await Task.WhenAll(tasks.Select(grp => grp.StateTask));

            // Mastership is taken only after the states are known, and it is held for the resets
            // of all tasks.
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Execution, async () =>
            {
                // Set pp to main next
                foreach (var grp in tasks)
                {
                    // This stays empty if the entry point cannot be read, since that failure is
                    // ignored and the reset still runs.
                    string entryPoint = String.Empty;
                    try
                    {
                        entryPoint = await conn.Rapid.GetProductionEntryPoint(grp.TaskName);
                    }
                    catch
                    {
                    }

                    // Reset the pp to main
                    if (grp.StateTask.Result != RobExecutionState.Running)
                    {
                        // Tasks whose state was Running when queried are skipped.
                        try
                        {
                            await conn.Rapid.ResetPCP(grp.TaskName);
                        }
                        catch (RobApiException e)
                        {
                            // A missing entry point becomes a logged warning naming it. Other
                            // controller errors are logged as well, and the loop then moves on to
                            // the next task without rethrowing.
                            if (e.RobHResult == RobHResult.RAPID_SYMBOL_NOT_FOUND)
                            {
                                DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage(String.Format(Resources.Strings.RAPIDSymbolNotFound, entryPoint, grp.TaskName), LogMessageSeverity.Warning));
                                continue; // Go for next task
                            }

                            // Unexpected exception
                            RobApiLogger.LogRobApiException(id, conn.ControllerInfo.Type, e);
                        }
                    }
                }
            });
        }
    }
}
