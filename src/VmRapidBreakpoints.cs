/*
 * Keeps one flat list of RAPID breakpoints from every known controller for a breakpoint view. The
 * view model listens for controllers being added or removed, and it subscribes to each controller
 * debugger's BreakpointsChanged event. Whenever a debugger reports a change, all rows tagged with
 * that connection are dropped and rebuilt from the debugger's current breakpoints, grouped by task
 * name in order. Because the rows carry their connection, one controller's rows can be replaced or
 * removed without touching the others. The async void entry points log exceptions instead of
 * letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// One displayed row. Line holds the line number shifted to one-based text, while RobPos keeps
    /// the unshifted start position.
    /// </summary>
    public class VmBreakpoint
    {
        public RobControllerConnection Connection { get; set; }
        public string System { get; set; }
        public string Task { get; set; }
        public string Module { get; set; }
        public string Line { get; set; }
        public RobPos RobPos { get; set; }
    }

    internal class VmRapidBreakpoints : ViewModelBase
    {
        /// <summary>
        /// Colour for the view's text. It starts black, and the setter below raises a notification
        /// only when the value actually changes.
        /// </summary>
        private Brush _textBrush = Brushes.Black;

        public VmRapidBreakpoints()
        {
            // Created before AddControllers runs, since each added controller ends by filling this
            // collection.
            Breakpoints = new ObservableCollection<VmBreakpoint>();
            ControllerManager.ControllerAdded += ControllerManager_ControllerAdded;
            ControllerManager.ControllerRemoved += ControllerManager_ControllerRemoved;
            this.AddControllers();
        }

        /// <summary>
        /// Async void because the constructor cannot await. Each controller's failure is logged and
        /// the loop moves on, so one failing controller does not keep the rest out of the list.
        /// </summary>
        private async void AddControllers()
        {
            foreach (ControllerObjectReference conn in ControllerManager.ControllerReferences)
            {
                try
                {
                    await AddController(conn.RobControllerConnection);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex);
                }
            }
        }

        public ObservableCollection<VmBreakpoint> Breakpoints { get; private set; }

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

        private async void ControllerManager_ControllerAdded(object sender, ControllerReferenceChangedEventArgs e)
        {
            try
            {
                await AddController(e.Controller.RobControllerConnection);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        private void ControllerManager_ControllerRemoved(object sender, ControllerReferenceChangedEventArgs e)
        {
            RemoveController(e.Controller.RobControllerConnection);
        }

        /// <summary>
        /// Null connections are ignored. The handler is attached first, then the debugger's
        /// breakpoints are loaded and this connection's rows are built from them.
        /// </summary>
        private async Task AddController(RobControllerConnection conn)
        {
            if (conn == null)
                return;

            var debugger = RapidDebugger.GetDebugger(conn);
            debugger.BreakpointsChanged += this.Debugger_BreakpointsChanged;
            await debugger.EnsureBreakpoints();
            UpdateBreakpointList(debugger);
        }
        /// <summary>
        /// The Where results are copied with ToArray before removing, because removing from the
        /// collection while it is being enumerated would throw InvalidOperationException.
        /// </summary>
        private void UpdateBreakpointList(RapidDebugger debugger)
        {
            var conn = debugger.RobControllerConnection;

            // Remove all breakpoints from older connections
            foreach (var b in Breakpoints.Where(b => b.Connection == conn).ToArray())
            {
                Breakpoints.Remove(b);
            }

            // Add all the current breakpoints.
            foreach (var taskBp in debugger.GetAllBreakpoints().OrderBy(t => t.Key))
            {
                foreach (var bp in taskBp.Value)
                {
                    Breakpoints.Add(new VmBreakpoint
                    {
                        Connection = conn,
                        System = conn.ControllerInfo.SystemName,
                        Task = taskBp.Key,
                        Module = bp.ModuleName,
                        Line = (bp.Range.StartPos.Line + 1).ToString(),
                        RobPos = bp.Range.StartPos
                    });
                }
            }
        }

        /// <summary>
        /// Detaches the handler first so that later changes from this debugger no longer rebuild
        /// rows for a removed controller, then drops its rows.
        /// </summary>
        private void RemoveController(RobControllerConnection conn)
        {
            if (conn == null)
                return;

            var debugger = RapidDebugger.GetDebugger(conn);
            debugger.BreakpointsChanged -= this.Debugger_BreakpointsChanged;

            // Remove all breakpoints from older connections
            foreach (var b in Breakpoints.Where(b => b.Connection == conn).ToArray())
            {
                Breakpoints.Remove(b);
            }

        }

        private void Debugger_BreakpointsChanged(object sender, EventArgs e)
        {
            // The sender is cast directly, so the event must be raised by a RapidDebugger or the
            // cast throws.
            var debugger = (RapidDebugger) sender;
            UpdateBreakpointList(debugger);
        }

        /// <summary>
        /// Clears every row, then asks each debugger to reload. The rows return through
        /// BreakpointsChanged rather than being added here; a controller that fails to reload is
        /// logged and gets back the rows its debugger last read.
        /// </summary>
        internal async void ForceRefresh()
        {
            Breakpoints.Clear();
            foreach (var conn in ControllerManager.ControllerReferences)
            {
                if (conn.RobControllerConnection != null)
                {
                    try
                    {
                        await RapidDebugger.GetDebugger(conn.RobControllerConnection).UpdateBreakpoints(null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogException(ex);
                        UpdateBreakpointList(RapidDebugger.GetDebugger(conn.RobControllerConnection));
                    }
                }
            }

        }
    }
}
