using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIO.Robotics.RobotStudio.UI.Docking;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.Services.Rapid;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.UI.Controller;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using DRAVEVIOInternal.GUI.Docking;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Forms;
using DRAVEVIO.Robotics.RobotStudio.Stations.ConfigureGUI;
using System.Windows;
using RobotStudio.Resources;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Command that starts RAPID execution in the given mode; a mode other than Continuous runs until
    /// the program stops, then shows where the program pointer ended up.
    /// </summary>
    class RapidStart : ControllerCommandHandlerBaseAsync
    {
        private RobExecutionMode _execMode;

        public RapidStart(RobExecutionMode mode)
        {
            this._execMode = mode;
        }

        /// <summary>
        /// The button is enabled only when the controller grants execute or debug rights, a
        /// debugger exists and can start, and the mode and motor state allow it.
        /// </summary>
        protected override Boolean OnUpdateUi(String id, ControllerObjectReference sel, RobControllerConnection conn, ref String disabledReason, ref Boolean btnChecked)
        {
            if (!ControllerCommandHelper.CheckCtrlAvailability2(conn, new[] { "UAS_RAPID_EXECUTE", "UAS_RAPID_DEBUG" }, true, true, true, ref disabledReason))
            {
                return false;
            }
            RapidDebugger debugger = RapidDebugger.GetDebugger(conn);
            if (debugger == null)
            {
                return false;
            }
            if (!debugger.CanStart())
            {
                return false;
            }
            // Outside Auto mode, a start from a remote client is refused; a local client, or one
            // without credentials, passes this check.
            if (conn.GetRetained().State.OperatingMode != RobControllerOperatingMode.Auto)
            {
                ControllerCredentials credentials = conn.Credentials;
                if (credentials != null && !credentials.Local)
                {
                    disabledReason = Resource.NotAllowedRemote;
                    return false;
                }
            }
            // Guard stop and motors-off apply only to real controllers; a virtual controller
            // switches its own motors on in OnExecuteAsync.
            if (sel.ControllerType != ControllerType.Virtual)
            {
                // Guard stop is tested first so it gets its own, more specific reason instead of
                // the generic motors-off one.
                if (conn.GetRetained().State.ControllerState == RobControllerState.GuardStop)
                {
                    disabledReason = Resource.NotAllowedGuardStop;
                    return false;
                }
                else if (conn.GetRetained().State.ControllerState != RobControllerState.MotorsOn)
                {
                    disabledReason = Resource.NotAllowedMotorsOFF;
                    return false;
                }
            }
            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            RapidDebugger debugger = RapidDebugger.GetDebugger(conn);
            if (debugger == null)
            {
                return;
            }
            try
            {
                // Tasks that are still in the Ready state are the ones that will start from main,
                // so they drive the warning below.
                IEnumerable<string> readyTasks = await debugger.GetSelectedTasks(RobExecutionState.Ready);
                if (conn.ControllerInfo.Type == RobCtrlType.Revision6 && readyTasks.Any())
                {
                    // On Revision6 controllers, starting a Ready task moves the program pointer to
                    // main; cancelling the dialog starts nothing.
                    if (ShellTaskDialog.ShowMessage(Resource.WarningMissingPPSetsToMain, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                    {
                        return;
                    }
                }
                if (sel.ControllerType == ControllerType.Virtual)
                {
                    // A failure to switch motors on is only logged; the start is still attempted.
                    try
                    {
                        await conn.VcPanel.SetMotorState(true);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogException(ex, false);
                    }
                }
                if (this._execMode == RobExecutionMode.Continuous)
                {
                    await debugger.Start(this._execMode, readyTasks);
                }
                else
                {
                    // RunUntilStopped returns after execution halts, so the program pointer read
                    // next reflects where it stopped.
                    await debugger.RunUntilStopped(this._execMode, readyTasks);
                    RobRetainedRapidTask task = this.GetTask(sel, conn);
                    // PCP or its module name can be null, for example when no pointer is set, and
                    // then no editor is opened.
                    if (task != null && task.PCP != null && task.PCP.ModuleName != null)
                    {
                        // The URL has the form "/RAPID/<task>/<module>", e.g.
                        // "/RAPID/T_ROB1/MainModule".
                        TextEditorWindow window = await RapidEditorPresenter.OpenFromUrl(conn, "/RAPID/" + task.Name + "/" + task.PCP.ModuleName, true);
                        if (window != null)
                        {
                            ActiproSoftware.Text.TextPosition position = RapidDocumentUtils.TranslateRobPos(window.SyntaxEditor.Document, task.PCP.Range.StartPos);
                            RapidEditorPresenter.SetCaretPosition(window.SyntaxEditor, position);
                        }
                    }
                }
            }
            catch (RobApiException)
            {
                // Controller API errors go back to the caller; any other exception is logged and
                // swallowed.
                throw;
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns the task named in the selection for task, module and routine nodes; otherwise
        /// the first task, or null when there are none.
        /// </summary>
        private RobRetainedRapidTask GetTask(ControllerObjectReference sel, RobControllerConnection conn)
        {
            if ((sel.ObjectType == ControllerObjectType.RapidTask) || (sel.ObjectType == ControllerObjectType.RapidModule) || (sel.ObjectType == ControllerObjectType.RapidRoutine))
            {
                RapidUrl url = (RapidUrl)sel.RelativeUrl;
                return conn.GetRetained().Rapid.Tasks[url.TaskName];
            }
            else
            {
                return conn.GetRetained().Rapid.Tasks.FirstOrDefault();
            }
        }
    }
}
