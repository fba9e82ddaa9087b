using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.UI.Rapid.Controls;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.Resources;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.Services.Systems;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Shows a dialog to create an empty module in the selected task, and re-checks the entered
    /// name whenever the connection or the task execution state changes.
    /// </summary>
    class NewModule : ControllerCommandHandlerBaseSync
    {
        private RobControllerConnection _conn = null;
        private string _taskName;
        private string _moduleName;
        NewModuleControl _newModuleCtrl = null;

        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn,
            ref string disabledReason, ref bool btnChecked)
        {
            // NOTE: No need to check if controller Type 'Virtual' Since Virtual and Rw == Rw + backtoEdit should be possible as action.
            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName, ref disabledReason))
            {
                return false;
            }

            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_LOADPROGRAM", true, false, false, out disabledReason))
            {
                return false;
            }

            return true;
        }

        protected override void OnExecute(string id, ControllerObjectReference sel, RobControllerConnection conn)
        {
            // Stored in fields because VerifyApply and Apply are called back by the dialog after
            // this method has handed control to it.
            _conn = conn;
            string disabledReason = string.Empty;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out _taskName, ref disabledReason))
            {
                return;
            }

            // Filter all events to monitor connection state
            _conn.ConnectionStateChanged += _conn_ConnectionStateChanged;
            // The handlers are removed once the modal dialog closes, so they only run while the
            // dialog is open.
            _conn.GetRetained().Rapid.TaskExecutionStateChanged += Rapid_TaskExecutionStateChanged;

            _newModuleCtrl = new NewModuleControl(_taskName, VerifyApply, Apply);
            DialogBox.Show(_newModuleCtrl);

            _conn.ConnectionStateChanged -= _conn_ConnectionStateChanged;
            _conn.GetRetained().Rapid.TaskExecutionStateChanged -= Rapid_TaskExecutionStateChanged;
        }

        async void _conn_ConnectionStateChanged(object sender, EventArgs e)
        {
            try
            {
                // _moduleName is null until the user has typed something, and then the check
                // returns "" and leaves Apply disabled.
                string error = await VerifyApply(_moduleName); // This will make Apply button enabled or disabled mode
                _newModuleCtrl.CanApply = (error == null);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        async void Rapid_TaskExecutionStateChanged(RobControllerConnection conn, string taskName)
        {
            try
            {
                string error = await VerifyApply(_moduleName); // This will make Apply button enabled or disabled mode
                _newModuleCtrl.CanApply = (error == null);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns null when Apply may be used, "" to disable Apply without showing a message, and
        /// a message text for a real error.
        /// </summary>
        async Task<string> VerifyApply(string moduleName)
        {
            _moduleName = moduleName;

            // Check the inputfields.
            if (string.IsNullOrEmpty(_moduleName))
            {
                return ""; // Returns empty string since no 'error' message shall be given in this stage by the logic. As the user writes in a new name, the verify method is run again.
            }

            if (!_conn.IsConnected)
            {
                return ""; // Returns empty string since no 'error' message shall be given in this stage by the logic.
            }

            // Is name valid according to RAPID?
            if (!_conn.IsValidRapidName(_moduleName))
            {
                return String.Format(Resource.NON_VALID_MODULE_NAME, _moduleName);
            }

            // Does the module name already exist in same task?
            RobSymbolSearchProperties srp = new RobSymbolSearchProperties(RobSymbolType.All, RobSymbolSearchMethod.Regexp);
            srp.BlockUrl = "RAPID/" + _taskName;
            // Both BlockUrl and Url must be set for the search to cover the task.
            srp.Url = srp.BlockUrl; // Intentionally needed to set Blockurl and Url for search to work as expected.
            srp.Recursive = true;
            // The name is used as a regular expression, so any symbol in the task matching it, not
            // only a module, blocks the new name.
            srp.RegEx = _moduleName;
            if ((await _conn.Rapid.SearchSymbols(srp)).Count() > 0)
            {
                return String.Format(Resource.SymbolExists, _moduleName);
            }

            // Is production running?
            if ((await _conn.Rapid.GetTaskExecutionState(_taskName)) == RobExecutionState.Running)
            {
                // A running task only disables Apply without an error, because it can change while
                // the dialog is open.
                return ""; // Returns empty string since no 'error' message shall be given in this stage by the logic.
            }

            return null; // All ok!
        }

        async Task<string> Apply(string moduleName, RobModuleAttributes moduleAttributes)
        {
            _moduleName = moduleName;

            await _conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Task1, async () =>
            {
                try
                {
                    await _conn.Rapid.CreateEmptyModule(_taskName, _moduleName, moduleAttributes);
                }
                catch (RobApiException e)
                {
                    // A wrong execution state is only logged as a warning, and Apply still returns
                    // null as if it had succeeded.
                    if (e.RobHResult == RobHResult.CONTROLLER_E_EXEC_STATE)
                    {
                        DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage(Resource.SYS_CTRL_E_EXEC_STATE, "Rapid", LogMessageSeverity.Warning));
                    }
                    else
                    {
                        ApplicationLogger.LogException(e, false);
                        throw;
                    }
                }
            });

            return null; // All ok!
        }
    }
}
