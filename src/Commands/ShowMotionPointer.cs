/*
 * Opens, in an editor, the RAPID module that holds a task's motion pointer, and puts the caret
 * where the pointer starts. GetTask picks the task named in the URL of a selected task, module or
 * routine, or the first retained task for any other selection. OnUpdateUi and OnExecuteAsync both
 * use GetTask. On a low-bandwidth connection the command is enabled even without a cached motion
 * pointer, and execution calls UpdatePointers before reading it.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Show motion pointer.
    /// </summary>
    class ShowMotionPointer : ControllerCommandHandlerBaseAsync
    {
        protected override async System.Threading.Tasks.Task OnExecuteAsync(string id, ControllerObjectReference sel, 
            RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            RobRetainedRapidTask task = GetTask(sel, conn);
            if (task != null && conn.LowBandwidthConnection)
            {
                await task.UpdatePointers();
            }
            // If the pointer or its module name is still null after the optional refresh, nothing
            // is opened.
            if (task != null && task.MotionPointer != null && task.MotionPointer.ModuleName != null)
            {
                // The URL joins the task and module names, so task T_ROB1 and module MainModule
                // give "/RAPID/T_ROB1/MainModule".
                TextEditorWindow window = await RapidEditorPresenter.OpenFromUrl(conn, "/RAPID/" + task.Name + "/" + task.MotionPointer.ModuleName, true);
                if (window != null)
                {
                    // Converts the pointer's controller position into an editor TextPosition
                    // before the caret is moved.
                    ActiproSoftware.Text.TextPosition pos = window.SyntaxEditor.Document.TranslateRobPos(task.MotionPointer.Range.StartPos);
                    RapidEditorPresenter.SetCaretPosition(window.SyntaxEditor, pos);
                }
            }
        }

        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            RobRetainedRapidTask task = GetTask(sel, conn);
            // Low bandwidth enables the command without a known pointer, because execution
            // refreshes the pointers anyway.
            return task != null && (conn.LowBandwidthConnection || task.MotionPointer != null);
        }

        private RobRetainedRapidTask GetTask(ControllerObjectReference sel, RobControllerConnection conn)
        {
            if (sel.ObjectType != ControllerObjectType.Task
                && sel.ObjectType != ControllerObjectType.Module
                && sel.ObjectType != ControllerObjectType.Routine)
            {
                // Returns null when the controller has no retained tasks, which disables the
                // command.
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
