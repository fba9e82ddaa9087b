/*
 * Shows the RAPID call stack of the task picked in the controller selection as a list of
 * activation records. A selection change chooses a connection and task through SetTask, which
 * moves the execution-state and program-pointer subscriptions onto that task's retained object and
 * then refreshes. A refresh reads frames only when the connection is up, the task is stopped
 * (unless forced) and the view is visible. A refresh requested while hidden is remembered and runs
 * when IsVisible becomes true. A failed or empty read leaves the old rows in place and only turns
 * TextBrush gray, and a successful read turns it black.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Selection = DRAVEVIO.Robotics.RobotStudio.Selection;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// One stack frame row. Line is the program pointer's start line as text, with no one-based
    /// shift applied.
    /// </summary>
    public class VmActivationRecord
    {
        public string Task { get; set; }
        public string Module { get; set; }
        public string Routine { get; set; }
        public string Line { get; set; }
        public string ExecutionLevel { get; set; }
    }

    internal class VmRapidCallStack : ViewModelBase
    {
        private RobControllerConnection _conn;
        private string _taskName;
        /// <summary>
        /// Prevents overlapping reads, since state and program-pointer events can arrive while an
        /// earlier read is still awaiting the controller.
        /// </summary>
        private bool _isRefreshing;
        private RobRetainedRapidTask _retainedTask;
        private bool _isVisible;
        /// <summary>
        /// Set when DoRefresh finds the view hidden; cleared once a visible refresh gets past that
        /// check.
        /// </summary>
        private bool _pendingRefresh;
        private Brush _textBrush = Brushes.Black;

        public VmRapidCallStack()
        {
            ActivationRecords = new ObservableCollection<VmActivationRecord>();

            Selection.SelectedObjects.ObjectAdded += OnSelectionChanged;
            Selection.SelectedObjects.ObjectRemoved += OnSelectionChanged;
        }

        public ObservableCollection<VmActivationRecord> ActivationRecords { get; private set; }

        /// <summary>
        /// The setter raises no notification. Setting it to true runs any deferred refresh, and
        /// setting it to false does nothing else.
        /// </summary>
        public bool IsVisible
        {
            get { return this._isVisible; }
            set
            {
                this._isVisible = value;
                if (_isVisible && _pendingRefresh)
                    Refresh();
            }
        }

        public RobControllerConnection Connection
        {
            get { return _conn; }
        }

        public Brush TextBrush
        {
            get { return this._textBrush; }
            set
            {
                if (this._textBrush != value)
                {
                    this._textBrush = value;
                    Notify(nameof(TextBrush));
                }
            }
        }

        /// <summary>
        /// Only task, module and routine selections yield a task name. Other object types pass
        /// null, which SetTask ignores for the current connection. A selection with no controller
        /// object or no connection changes nothing.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionEventArgs e)
        {
            var controllerObject = ControllerManager.SelectedControllerObject;
            if (controllerObject != null && controllerObject.RobControllerConnection != null)
            {
                var conn = controllerObject.RobControllerConnection;

                switch (controllerObject.ObjectType)
                {
                    case ControllerObjectType.Task:
                    case ControllerObjectType.Module:
                    case ControllerObjectType.Routine:
                        var url = new RapidUrl(controllerObject.RelativeUrl);
                        var taskName = url.TaskName;
                        this.SetTask(conn, taskName);
                        return;
                }
                this.SetTask(conn, null);
            }
        }

        /// <summary>
        /// The brush goes gray first, so the rows look stale until the forced read succeeds. Force
        /// skips only the stopped check; a connection, a task and visibility are still required.
        /// </summary>
        internal void ForceRefresh()
        {
            TextBrush = Brushes.Gray;
            Refresh( true);
        }

        /// <summary>
        /// Example: with the same connection and a null task name, the method returns early and the
        /// previous task's stack stays. The fields are updated before the await. InitializeTask is
        /// awaited before the Tasks lookup, and the handlers move from the old task to the new one,
        /// so only the current task triggers refreshes.
        /// </summary>
        private async void SetTask(RobControllerConnection conn, string taskName)
        {
            try
            {
                if (_conn == conn && _taskName == taskName)
                    return;

                // Don't change task on the same connection if no new task is given
                if (_conn == conn && taskName == null)
                    return;

                _conn = conn;
                _taskName = taskName;
                await _conn.GetRetained().Rapid.InitializeTask;
                if (_retainedTask != null)
                {
                    _retainedTask.ExecutionStateChanged -= this._retainedTask_ExecutionStateChanged;
                    _retainedTask.PCPChanged -= this._retainedTask_PCPChanged;
                }
                _retainedTask = _conn.GetRetained().Rapid.Tasks[taskName];
                // When the lookup gives null, no handlers are attached, and DoRefresh then returns
                // false, leaving the brush gray.
                if (_retainedTask != null)
                {
                    _retainedTask.ExecutionStateChanged += this._retainedTask_ExecutionStateChanged;
                    _retainedTask.PCPChanged += this._retainedTask_PCPChanged;
                }
                Refresh();
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        private void _retainedTask_ExecutionStateChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        private void _retainedTask_PCPChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Async void so the event handlers can call it without awaiting. Any exception is logged,
        /// and in that case the brush is left unchanged.
        /// </summary>
        private async void Refresh(bool force = false)
        {
            try
            {
                bool result = await DoRefresh(force);
                this.TextBrush = result ? Brushes.Black : Brushes.Gray;
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }
        /// <summary>
        /// The checks run in a fixed order. Hiding is tested after the stopped check, so only
        /// refreshes that would actually read get deferred. Returning true while a read is already
        /// running keeps the brush black. An empty result or any exception returns false without
        /// clearing the existing rows.
        /// </summary>
        private async Task<bool> DoRefresh(bool force)
        {
            if (_conn == null || !_conn.IsConnected)
                return false;

            if (_retainedTask == null)
                return false;

            if (!force && _retainedTask.ExecutionState != RobExecutionState.Stopped)
                return false;

            if (!_isVisible)
            {
                _pendingRefresh = true;
                return false;
            }

            _pendingRefresh = false;

            if (_isRefreshing)
                return true;

            _isRefreshing = true;

            try
            {
                var records = await GetActivationRecords();
                if (!records.Any())
                    return false;

                ActivationRecords.Clear();
                foreach (var r in records)
                {
                    ActivationRecords.Add(r);
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                _isRefreshing = false;
            }


            return true;
        }

        private async Task<List<VmActivationRecord>> GetActivationRecords()
        {
            var records = new List<VmActivationRecord>();
            var stackframe = 1;
            while (true)
            {
                var ar = await _conn.Rapid.GetActivationRecord(_taskName, stackframe);
                if (ar == null ||  ar.PCP.StartPos.Line == 0)
                    break;

                var ru = new RapidUrl("/" + ar.RoutineUrl);
                records.Add(new VmActivationRecord
                {
                    Task = ru.TaskName,
                    Module = ru.ModuleName,
                    Routine = ru.Parts.Skip(3).FirstOrDefault(),
                    Line = ar.PCP.StartPos.Line.ToString(),
                    ExecutionLevel = ar.ExecutionLevel.ToString()
                });

                stackframe++;
            }

            return records;
        }
    }
}
