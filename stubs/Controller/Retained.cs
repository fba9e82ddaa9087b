// Stand-in for the robot controller connection API (a device): the retained view of the
// controller, which here is the in-memory state itself (tasks, modules, pointers, execution
// state, controller state, event log).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.RobApi
{
    public class RobConnectionRetained
    {
        private readonly RobControllerConnection _conn;

        internal RobConnectionRetained(RobControllerConnection conn)
        {
            _conn = conn;
            Rapid = new RobRetainedRapid(conn);
            State = new RobRetainedState(conn);
            EventLog = Task.FromResult(new RobRetainedEventLog());
            IOConfiguration = Task.FromResult(new RobRetainedIOConfiguration());
            LocalizedTexts = new RobRetainedLocalizedTexts();
        }

        public RobRetainedRapid Rapid { get; }

        public RobRetainedState State { get; }

        public Task<RobRetainedEventLog> EventLog { get; }

        public Task<RobRetainedIOConfiguration> IOConfiguration { get; }

        public RobRetainedLocalizedTexts LocalizedTexts { get; }

        public Task<RobRetainedEnvironmentVars> EnvironmentVars
        {
            get { return Task.FromResult(new RobRetainedEnvironmentVars(Path.Combine(_conn.RootFolder, "HOME"))); }
        }
    }

    // A module held by a task: its name, text, attributes, change count and breakpoints.
    public class RobModule
    {
        public RobModule(string name, string text, RobModuleAttributes attributes = RobModuleAttributes.None)
        {
            Name = name;
            Text = text;
            Attributes = attributes;
        }

        public string Name { get; set; }

        public string Text { get; set; }

        public RobModuleAttributes Attributes { get; set; }

        // Goes up by one each time the text is written through the connection.
        public int ChangeCount { get; set; }

        // Breakpoint positions; one per line.
        public List<RobPos> Breakpoints { get; } = new List<RobPos>();
    }
}

namespace RobotStudio.Services.RobApi.Retained
{
    public class RobRetainedRapid
    {
        private readonly RobControllerConnection _conn;

        internal RobRetainedRapid(RobControllerConnection conn)
        {
            _conn = conn;
            Tasks = new RobRetainedRapidTaskCollection();
        }

        public RobRetainedRapidTaskCollection Tasks { get; }

        public IEnumerable<RobTaskPanelItem> TaskPanel
        {
            get { return Tasks.Select(t => new RobTaskPanelItem(t.Name, t.SelectionState)).ToArray(); }
        }

        public RobControllerExecutionState ControllerExecutionState
        {
            get { return Tasks.Any(t => t.ExecutionState == RobExecutionState.Running) ? RobControllerExecutionState.Running : RobControllerExecutionState.Halted; }
        }

        public RobRapidExecutionCycle ExecutionCycle { get; set; } = RobRapidExecutionCycle.Forever;

        // The mode of the last start.
        public RobExecutionMode ExecutionMode { get; set; } = RobExecutionMode.Continuous;

        public Task InitializeTask { get; } = Task.FromResult(0);

        public event EventHandler ControllerExecutionStateChanged;

        public event Action<RobControllerConnection, string> TaskExecutionStateChanged;

        internal void OnTaskExecutionStateChanged(RobRetainedRapidTask task, RobControllerExecutionState before)
        {
            TaskExecutionStateChanged?.Invoke(_conn, task.Name);
            if (ControllerExecutionState != before)
            {
                ControllerExecutionStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class RobRetainedRapidTaskCollection : IEnumerable<RobRetainedRapidTask>
    {
        private readonly List<RobRetainedRapidTask> _tasks = new List<RobRetainedRapidTask>();

        // The task of that name (case-insensitive), or null.
        public RobRetainedRapidTask this[string name]
        {
            get { return _tasks.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        internal void Add(RobRetainedRapidTask task)
        {
            _tasks.Add(task);
        }

        public IEnumerator<RobRetainedRapidTask> GetEnumerator()
        {
            return _tasks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // A task and its program: modules, program name, pointers, execution and selection state.
    public class RobRetainedRapidTask
    {
        private readonly RobRetainedRapid _rapid;
        private RobExecutionState _executionState = RobExecutionState.Ready;
        private RobPCP _pcp;
        private RobPCP _motionPointer;

        internal RobRetainedRapidTask(RobRetainedRapid rapid, string name, RobTaskType type)
        {
            _rapid = rapid;
            Name = name;
            TaskProperties = new RobTaskProperties { Type = type };
        }

        public string Name { get; }

        public RobTaskProperties TaskProperties { get; }

        public RobTaskSelectionState SelectionState { get; set; } = RobTaskSelectionState.Selected;

        public string ProgramName { get; set; } = "";

        public List<RobModule> Modules { get; } = new List<RobModule>();

        // Goes up by one each time a module is loaded, created or removed through the connection.
        public int StructuralChangeCount { get; set; }

        // The errors that building the program finds; a caller sets them, as it sets the modules.
        public List<RobBuildErrorMsg> BuildErrors { get; } = new List<RobBuildErrorMsg>();

        public RobExecutionState ExecutionState
        {
            get { return _executionState; }
            set
            {
                if (_executionState != value)
                {
                    var before = _rapid.ControllerExecutionState;
                    _executionState = value;
                    ExecutionStateChanged?.Invoke(this, EventArgs.Empty);
                    _rapid.OnTaskExecutionStateChanged(this, before);
                }
            }
        }

        public RobPCP PCP
        {
            get { return _pcp; }
            set
            {
                _pcp = value;
                PCPChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public RobPCP MotionPointer
        {
            get { return _motionPointer; }
            set
            {
                _motionPointer = value;
                MotionPointerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ExecutionStateChanged;

        public event EventHandler PCPChanged;

        public event EventHandler MotionPointerChanged;

        public RobModule AddModule(string name, string text, RobModuleAttributes attributes = RobModuleAttributes.None)
        {
            var module = new RobModule(name, text, attributes);
            Modules.Add(module);
            return module;
        }

        // The module of that name (case-insensitive), or null.
        public RobModule FindModule(string name)
        {
            return Modules.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // The pointers are always current here.
        public Task UpdatePointers()
        {
            return Task.FromResult(0);
        }
    }

    public class RobRetainedState
    {
        private readonly RobControllerConnection _conn;
        private RobControllerState _controllerState = RobControllerState.MotorsOn;
        private RobControllerOperatingMode _operatingMode = RobControllerOperatingMode.Auto;

        internal RobRetainedState(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public RobControllerState ControllerState
        {
            get { return _controllerState; }
            set
            {
                if (_controllerState != value)
                {
                    _controllerState = value;
                    ControllerStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public RobControllerOperatingMode OperatingMode
        {
            get { return _operatingMode; }
            set
            {
                if (_operatingMode != value)
                {
                    _operatingMode = value;
                    _conn.OnOperatingModeChanged(value);
                }
            }
        }

        public event EventHandler ControllerStateChanged;

        public event Action<RobControllerConnection, RobMastershipResource> MastershipChanged;

        // This controller grants every mastership and every user grant.
        public bool HasMaster(RobMastershipResource resource)
        {
            return true;
        }

        public bool HasGrant(string grant)
        {
            return true;
        }
    }

    public class RobRetainedEventLogMessage
    {
        public RobRetainedEventLogMessage(RobEventLogMessage message)
        {
            Message = message;
        }

        public RobEventLogMessage Message { get; }
    }

    public class RobRetainedEventLog
    {
        public List<RobRetainedEventLogMessage> Messages { get; } = new List<RobRetainedEventLogMessage>();

        public event Action<RobRetainedEventLogMessage> MessageAdded;

        public RobRetainedEventLogMessage Add(int domain, int number)
        {
            var msg = new RobRetainedEventLogMessage(new RobEventLogMessage(domain, number));
            Messages.Add(msg);
            MessageAdded?.Invoke(msg);
            return msg;
        }
    }

    public class RobRetainedEnvironmentVars
    {
        internal RobRetainedEnvironmentVars(string home)
        {
            Home = home;
        }

        // The controller's HOME folder on this machine.
        public string Home { get; }
    }

    public class RobRetainedIOSignal
    {
        public string Label { get; set; }
    }

    public class RobRetainedIOConfiguration
    {
        // No signals are configured.
        public RobRetainedIOSignal GetSignal(string name)
        {
            return null;
        }
    }

    public class RobRetainedLocalizedTexts
    {
        public Task<RobRetainedElogTexts> ElogTexts { get; } = Task.FromResult(new RobRetainedElogTexts());
    }

    public class RobRetainedElogTexts
    {
        public Task<RobEventLogMessageBody> GetMessageBody(RobEventLogMessage message)
        {
            return Task.FromResult(new RobEventLogMessageBody { Title = message.Domain + ":" + message.Number });
        }
    }
}
