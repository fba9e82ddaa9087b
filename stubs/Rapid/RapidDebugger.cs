// Stand-in for the host's RAPID language service: the debugger of one controller connection.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid
{
    /// <summary>
    /// Keeps the breakpoints (read from the controller per task), the stop-at-breakpoints flag and
    /// which tasks have their program pointer followed. Starts and stops the selected tasks of the
    /// task panel through the connection.
    /// </summary>
    public class RapidDebugger
    {
        private static readonly Dictionary<RobControllerConnection, RapidDebugger> _debuggers = new Dictionary<RobControllerConnection, RapidDebugger>();

        private readonly Dictionary<string, RobPCP[]> _breakpoints = new Dictionary<string, RobPCP[]>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _followedTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string> _startedTasks = new List<string>();
        private bool _breakpointsRead;

        private RapidDebugger(RobControllerConnection connection)
        {
            RobControllerConnection = connection;
        }

        /// <summary>Raised before a start; a handler can cancel it.</summary>
        public static event Func<RobControllerConnection, Task<CancelEventArgs>> StartingExecution;

        public event EventHandler BreakpointsChanged;

        public RobControllerConnection RobControllerConnection { get; }

        public bool StopAtBreakpoints { get; set; } = true;

        public bool IsExecuting => RobControllerConnection.GetRetained().Rapid.Tasks.Any(t => t.ExecutionState == RobExecutionState.Running);

        public static RapidDebugger GetDebugger(RobControllerConnection connection)
        {
            if (connection == null)
            {
                return null;
            }
            if (!_debuggers.TryGetValue(connection, out var debugger))
            {
                debugger = new RapidDebugger(connection);
                _debuggers.Add(connection, debugger);
            }
            return debugger;
        }

        public bool IsProgramPointerFollowed(string taskName)
        {
            return _followedTasks.Contains(taskName);
        }

        public void FollowProgramPointer(string taskName, bool follow)
        {
            if (follow)
            {
                _followedTasks.Add(taskName);
            }
            else
            {
                _followedTasks.Remove(taskName);
            }
        }

        public IReadOnlyDictionary<string, RobPCP[]> GetAllBreakpoints()
        {
            return new Dictionary<string, RobPCP[]>(_breakpoints, StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<RobPCP> GetModuleBreakpoints(string taskName, string moduleName)
        {
            return _breakpoints.TryGetValue(taskName, out var breakpoints)
                ? breakpoints.Where(b => string.Equals(b.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase)).ToArray()
                : new RobPCP[0];
        }

        public async Task EnsureBreakpoints()
        {
            if (!_breakpointsRead)
            {
                await UpdateBreakpoints(null);
            }
        }

        /// <summary>
        /// Reads the breakpoints of one task, or of every task when taskName is null, from the
        /// controller's modules. Each is kept as a position in its module.
        /// </summary>
        public Task UpdateBreakpoints(string taskName)
        {
            var tasks = RobControllerConnection.GetRetained().Rapid.Tasks
                .Where(t => taskName == null || string.Equals(t.Name, taskName, StringComparison.OrdinalIgnoreCase));
            foreach (var task in tasks)
            {
                _breakpoints[task.Name] = task.Modules
                    .SelectMany(m => m.Breakpoints.Select(pos => new RobPCP(m.Name, null, new RobPosExt(pos, pos))))
                    .ToArray();
            }
            _breakpointsRead = true;
            BreakpointsChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> GetSelectedTasks(RobExecutionState state)
        {
            return Task.FromResult<IEnumerable<string>>(SelectedTasks().Where(t => GetState(t) == state).ToArray());
        }

        public bool CanStart()
        {
            return SelectedTasks().Any(t => GetState(t) != RobExecutionState.Running);
        }

        public bool CanStop(bool allSelectedTasks)
        {
            return TasksToStop(allSelectedTasks).Any(t => GetState(t) == RobExecutionState.Running);
        }

        /// <summary>
        /// Starts every selected task that is not running, unless a StartingExecution handler
        /// cancels. readyTasks are the selected tasks that start from the beginning.
        /// </summary>
        public async Task Start(RobExecutionMode mode, IEnumerable<string> readyTasks)
        {
            if (StartingExecution != null)
            {
                foreach (Func<RobControllerConnection, Task<CancelEventArgs>> handler in StartingExecution.GetInvocationList())
                {
                    if ((await handler(RobControllerConnection)).Cancel)
                    {
                        return;
                    }
                }
            }

            _startedTasks = SelectedTasks().Where(t => GetState(t) != RobExecutionState.Running).ToList();
            foreach (var taskName in _startedTasks)
            {
                await RobControllerConnection.Rapid.StartExecution(taskName, RobRegainMode.Continue, mode, -3, false, StopAtBreakpoints, false);
            }
        }

        /// <summary>Starts as Start does and returns when none of the started tasks runs.</summary>
        public async Task RunUntilStopped(RobExecutionMode mode, IEnumerable<string> readyTasks)
        {
            await Start(mode, readyTasks);
            while (_startedTasks.Any(t => GetState(t) == RobExecutionState.Running))
            {
                await Task.Delay(50);
            }
        }

        /// <summary>Stops the running tasks among all selected tasks, or among those this debugger started.</summary>
        public async Task Stop(bool allSelectedTasks)
        {
            foreach (var taskName in TasksToStop(allSelectedTasks).Where(t => GetState(t) == RobExecutionState.Running).ToArray())
            {
                await RobControllerConnection.Rapid.StopExecution(taskName, RobStopMode.Cycle, false);
            }
        }

        private IEnumerable<string> TasksToStop(bool allSelectedTasks)
        {
            return allSelectedTasks ? SelectedTasks() : _startedTasks;
        }

        private IEnumerable<string> SelectedTasks()
        {
            return RobControllerConnection.GetRetained().Rapid.TaskPanel
                .Where(t => t.State == RobTaskSelectionState.Selected)
                .Select(t => t.Name)
                .ToArray();
        }

        private RobExecutionState? GetState(string taskName)
        {
            return RobControllerConnection.GetRetained().Rapid.Tasks[taskName]?.ExecutionState;
        }
    }
}
