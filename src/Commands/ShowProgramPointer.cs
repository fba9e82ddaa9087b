/*
 * Opens, in an editor, the RAPID module that holds a task's program pointer (PCP), and puts the
 * caret at the pointer's start. GetTask resolves the task from a selected task, module or routine
 * URL, or falls back to the first retained task. Both OnUpdateUi and OnExecuteAsync use GetTask.
 * On a low-bandwidth connection the command stays enabled without a cached PCP, and execution
 * refreshes the pointers first.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Linq;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Show program pointer.
    /// </summary>
    class ShowProgramPointer : ControllerCommandHandlerBaseAsync
    {
        protected override async System.Threading.Tasks.Task OnExecuteAsync(string id, ControllerObjectReference sel,
            RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            RobRetainedRapidTask task = GetTask(sel, conn);
            if (task != null && conn.LowBandwidthConnection)
            {
                await task.UpdatePointers();
            }
            // A null PCP or module name after the refresh leaves the command without effect.
            if (task != null && task.PCP != null && task.PCP.ModuleName != null)
            {
                // For task T_ROB1 with the PCP in MainModule, this opens
                // "/RAPID/T_ROB1/MainModule".
                TextEditorWindow window = await RapidEditorPresenter.OpenFromUrl(conn, "/RAPID/" + task.Name + "/" + task.PCP.ModuleName, true);
                if (window != null)
                {
                    // TranslateRobPos maps the controller's start position onto the editor
                    // document before the caret is set.
                    ActiproSoftware.Text.TextPosition pos = window.SyntaxEditor.Document.TranslateRobPos(task.PCP.Range.StartPos);
                    RapidEditorPresenter.SetCaretPosition(window.SyntaxEditor, pos);
                }
            }
        }

        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            RobRetainedRapidTask task = GetTask(sel, conn);
            // Enabled with a known PCP, or on any low-bandwidth connection where execution will
            // fetch the pointers.
            return task != null && (conn.LowBandwidthConnection || task.PCP != null);
        }

        private RobRetainedRapidTask GetTask(ControllerObjectReference sel, RobControllerConnection conn)
        {
            if (sel.ObjectType != ControllerObjectType.Task
                && sel.ObjectType != ControllerObjectType.Module
                && sel.ObjectType != ControllerObjectType.Routine)
            {
                // Yields null when no tasks are retained, which keeps the command disabled.
                return conn.GetRetained().Rapid.Tasks.FirstOrDefault();
            }
            else
            {
                var taskUrl = (RapidUrl)sel.RelativeUrl;
                // Looks up the retained task by the name taken from the selection's RapidUrl.
                return conn.GetRetained().Rapid.Tasks[taskUrl.TaskName];
            }
        }
    }
}
