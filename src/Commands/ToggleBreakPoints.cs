/*
 * Toggles a breakpoint on the caret line of the open controller editor window for the selected
 * routine. OnExecuteAsync resolves the task and the matching RapidControllerTextEditorWindow,
 * builds a snapshot offset at the caret, and passes it to MasterShipToggleBreakPoint. That method
 * maps the offset onto the controller's snapshot, toggles the breakpoint under Execution
 * mastership, and refreshes the task context's breakpoints. CheckIfCommandEnabled gates the
 * command on a routine selection, controller availability, a one-line editor selection and the
 * operating-mode and credentials rule.
 */
using ActiproSoftware.Text;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Toggle the breakpoint state of the current line in current text editor window.
    /// </summary>
    class ToggleBreakPoints : ControllerCommandHandlerBaseAsync
    {
        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName))
                return;

           // Returns when no unique editor window matches the selected task, module and
           // connection.
           var window = GetTextEditorWindow(sel, conn);
            if (window == null)
                return;

            var doc = (IEditorDocument)window.SyntaxEditor.Document;
            // The caret offset is tied to the current snapshot so it can later be translated to
            // the controller's snapshot.
            var offs = new TextSnapshotOffset(doc.CurrentSnapshot, window.SyntaxEditor.Caret.Offset);

            await MasterShipToggleBreakPoint(conn, taskName, doc, offs);
        }

        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            return CheckIfCommandEnabled(sel, conn, ref disabledReason);
        }

        /// <summary>
        /// Sets disabledReason on every path: it is cleared first, then overwritten by the
        /// availability helper, the remote rule or the invalid-location message.
        /// </summary>
        public static bool CheckIfCommandEnabled(ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason)
        {
            disabledReason = "";
            bool enabledSel = false;
            // The selection must be a routine on this same connected controller. Any other
            // selection reports an invalid breakpoint location.
            if (sel != null && sel.ObjectType == ControllerObjectType.Routine
                && conn != null && conn.IsConnected && sel.RobControllerConnection == conn)
            {
                if (ControllerCommandHelper.CheckCtrlAvailability(conn, RapidDomain.kUasRapidDebug,
                    checkMasterShip: true, checkCtrlState: true, checkSimulate: false, out disabledReason))
                {
                    var win = GetTextEditorWindow(sel, conn);
                    // No matching open editor window disables the command.
                    if (win == null)
                        return false;
                    // Enabled only when the editor selection starts and ends on the same line, so
                    // a single line is toggled.
                    enabledSel = win.SyntaxEditor.ActiveView.Selection.StartPosition.Line
                        == win.SyntaxEditor.ActiveView.Selection.EndPosition.Line;
                }
                // The remote-credentials rule is checked only after everything else has passed.
                if (enabledSel && !CheckIfCommandEnabledDueToOperatingModeAndCredentials(conn, ref disabledReason))
                    return false;
            }
            else
                disabledReason = Resource.InvalidBreakpointLocation;
            // False when the availability check failed, with the helper's disabledReason left in
            // place.
            return enabledSel;
        }

        /// <summary>
        /// Check if the command is allowed according to the current operation mode and the remote credentials.
        /// </summary>
        /// <param name="conn">The connection used.</param>
        /// <param name="disabledReason">The disabled reason.</param>
        /// <returns></returns>
        public static bool CheckIfCommandEnabledDueToOperatingModeAndCredentials(RobControllerConnection conn, ref string disabledReason)
        {
            //Auto mode - (rem. req.  & rem. exe. both off) access granted
            //Auto mode - (rem. req.               on) access denied
            //Man. red. - (rem. req.               off) access granted
            //Man. red. - (rem. req.               on) access denied
            //Man. rest - access granted (even with rem. req.)
            if (conn.GetRetained().State.OperatingMode != RobControllerOperatingMode.ManualRestricted
                && conn.Credentials != null && !conn.Credentials.Local)
            {
                // Outside ManualRestricted, non-local credentials block the command. Null or local
                // credentials pass in every mode.
                disabledReason = Resource.NotAllowedRemote;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Performs mastership escalation, then calls ToggleBreakPoint.
        /// </summary>
        /// <param name="conn">The connection used.</param>
        /// <param name="taskName">The name of the task.</param>
        /// <param name="doc">The editor document of the module.</param>
        /// <param name="offs">The text snapshot position.</param>
        /// <returns></returns>
        public static async Task MasterShipToggleBreakPoint(RobControllerConnection conn, string taskName,
            ActiproSoftware.Text.IEditorDocument doc, TextSnapshotOffset offs)
        {
            // The task context, module name and controller snapshot all come from the editor
            // document before mastership is requested.
            var taskCtx = doc.RapidTaskContext();
            string moduleName = doc.GetControllerModuleName();
            var ctrlSnapshot = doc.GetControllerSnapshot();
            // Maps the offset onto the snapshot that matches the controller's module text, so the
            // line sent matches the controller's copy even if the editor holds local edits.
            // Negative tracking is the Actipro offset mode for that mapping.
            var ctrlOffs = offs.TranslateTo(ctrlSnapshot, TextOffsetTrackingMode.Negative);
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Execution, async () =>
            {
                try
                {
                    // Line+1 since the Position's line is not 0 based concerning breakpoints
                    await conn.Rapid.ToggleBreakpoint(taskName, moduleName, new RobPos(ctrlOffs.Position.Line + 1, 0));
                }
                catch (RobApiException ex)
                {
                    // An invalid position or a mode rejection is only logged and still lets the
                    // breakpoints refresh. Any other RobApiException propagates and skips the
                    // refresh.
                    if (ex.RobHResult == RobHResult.RAPID_EXE_INVALID_POS)
                        Logger.AddMessage(Resource.InvalidBreakpointLocation);
                    else if (ex.RobHResult == RobHResult.CTRL_MODE_REJECT)        
                        Logger.AddMessage(RobotStudio.Resources.Strings.SYS_CTRL_E_MODE_REJECT);
                    else
                        throw;
                }
                // Reloads the task's breakpoints inside the mastership scope after the toggle
                // attempt.
                await taskCtx.UpdateBreakpoints();
            });
        }

        #region private methods.
        /// <summary>
        /// Finds the controller editor window whose task name, connection and module id all match
        /// the selection. Returns null when the task or module cannot be resolved.
        /// </summary>
        private static RapidControllerTextEditorWindow GetTextEditorWindow(ControllerObjectReference sel, RobControllerConnection conn)
        {
            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName))
                return null;

            string moduleName = "";
            if (!RapidCommandHelper.GetSelectedModuleName(sel, out moduleName))
                return null;
            try
            {
                // SingleOrDefault throws when more than one window matches. That case is caught
                // below.
                return DRAVEVIO.Robotics.RobotStudio.Environment.UIEnvironment.Windows
                    .OfType<RapidControllerTextEditorWindow>()
                    .Where(w => w.TaskName == taskName && w.Connection == conn && w.ModuleId == moduleName)
                    .SingleOrDefault();
            }
            catch (Exception ex) 
            {
                // Logs the exception and treats it as no window, which disables or cancels the
                // command.
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex, true);
                return null;
            }
        }
        #endregion
    }
}
