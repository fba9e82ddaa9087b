// Stand-in for the robot controller connection API (a device): the connection and its parts.
// It keeps in memory what its calls set; its files live under RootFolder on this machine.
// No networking and no RAPID interpretation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.RobApi
{
    public class RobControllerConnection
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private uint _lastSubscriptionId;
        private bool _isConnected = true;

        public RobControllerConnection()
        {
            RootFolder = Path.Combine(Path.GetTempPath(), "controller-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(RootFolder);
            Retained = new RobConnectionRetained(this);
            ControllerInfo = new RobControllerInfo(this);
            Rapid = new RobRapid(this);
            Mastership = new RobMastership();
            FileTransfer = new RobFileTransfer(this);
            RobData = new RobData();
            VcPanel = new RobVcPanel(this);
            Configuration = new RobConfiguration();
        }

        // The folder of this machine that holds the controller's files (HOME is a folder in it).
        public string RootFolder { get; set; }

        public RobConnectionRetained Retained { get; }

        public RobControllerInfo ControllerInfo { get; }

        public RobRapid Rapid { get; }

        public RobMastership Mastership { get; }

        public RobFileTransfer FileTransfer { get; }

        public RobData RobData { get; }

        public RobVcPanel VcPanel { get; }

        public RobConfiguration Configuration { get; }

        public ControllerCredentials Credentials { get; set; }

        public bool LowBandwidthConnection { get; set; }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler ConnectionStateChanged;

        public RobRetainedRapidTask AddTask(string name, RobTaskType type = RobTaskType.Normal)
        {
            var task = new RobRetainedRapidTask(Retained.Rapid, name, type);
            Retained.Rapid.Tasks.Add(task);
            return task;
        }

        public RobConnectionRetained GetRetained()
        {
            return Retained;
        }

        public RobCached GetCached()
        {
            return new RobCached(this);
        }

        public RobServices GetRobServices()
        {
            return new RobServices(this);
        }

        // True when the controller's version is at least the one given.
        public bool CheckVersion(int major, int minor, int build)
        {
            return ControllerInfo.Version >= new Version(major, minor, build);
        }

        // A RAPID name: a letter, then letters, digits or underscores, at most 32 characters.
        public bool IsValidRapidName(string name)
        {
            return name != null && Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]{0,31}$");
        }

        public Task<RobControllerOperatingMode> GetOperatingMode()
        {
            return Task.FromResult(Retained.State.OperatingMode);
        }

        // "/RAPID" lists the tasks, "/RAPID/<task>" the task's modules.
        public Task<RobObjectInfo[]> GetChildren(string url)
        {
            string[] parts = SplitUrl(url);
            if (parts.Length == 0 || !string.Equals(parts[0], "RAPID", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new RobObjectInfo[0]);
            }
            if (parts.Length == 1)
            {
                return Task.FromResult(Retained.Rapid.Tasks.Select(t => new RobObjectInfo(t.Name, "Task")).ToArray());
            }
            var task = Rapid.GetTask(parts[1]);
            if (parts.Length == 2)
            {
                return Task.FromResult(task.Modules.Select(m => new RobObjectInfo(m.Name, m.Attributes.HasFlag(RobModuleAttributes.Sys) ? "SysMod" : "Mod")).ToArray());
            }
            return Task.FromResult(new RobObjectInfo[0]);
        }

        public async Task<IEnumerable<RobObjectInfo>> TryGetChildren(string url)
        {
            try
            {
                return await GetChildren(url);
            }
            catch (RobApiException)
            {
                return new RobObjectInfo[0];
            }
        }

        public Task<uint> SubscribeOnModeChange(Action<RobControllerOperatingMode> callback)
        {
            return Task.FromResult(AddSubscription(new Subscription { ModeCallback = callback }));
        }

        public Task TryUnsubscribe(IEnumerable<uint> ids)
        {
            var set = new HashSet<uint>(ids);
            _subscriptions.RemoveAll(s => set.Contains(s.Id));
            return Task.FromResult(0);
        }

        internal uint AddSubscription(Subscription subscription)
        {
            subscription.Id = ++_lastSubscriptionId;
            _subscriptions.Add(subscription);
            return subscription.Id;
        }

        internal void OnOperatingModeChanged(RobControllerOperatingMode mode)
        {
            foreach (var s in _subscriptions.Where(s => s.ModeCallback != null).ToArray())
            {
                s.ModeCallback(mode);
            }
        }

        // Tells the subscribers of all RAPID changes, then those of the change's task.
        internal void OnRapidChange(RobRapidChangeData change, RobRapidChangeData taskChange)
        {
            foreach (var s in _subscriptions.ToArray())
            {
                if (s.ChangeCallback != null)
                {
                    s.ChangeCallback(this, change);
                }
                else if (taskChange != null && s.TaskChangeCallback != null
                    && string.Equals(s.TaskName, taskChange.TaskName, StringComparison.OrdinalIgnoreCase))
                {
                    s.TaskChangeCallback(taskChange);
                }
            }
        }

        // The parts of a URL such as "/RAPID/T_ROB1/MainModule" or "RAPID/T_ROB1".
        internal static string[] SplitUrl(string url)
        {
            return (url ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // The file of this machine for a controller path, e.g. "(HOME$)/a.mod" or "ctrl:HOME/a.mod".
        internal string ToLocalPath(string controllerPath)
        {
            string path = controllerPath;
            if (path.StartsWith("ctrl:", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring("ctrl:".Length);
            }
            path = path.Replace("(HOME$)", "HOME");
            if (Path.IsPathRooted(path) && path.StartsWith(RootFolder, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            return Path.Combine(RootFolder, path.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar));
        }

        // A file name with the "ctrl:" prefix names a controller file; any other a local file.
        internal string ResolveFile(string fileName)
        {
            return fileName.StartsWith("ctrl:", StringComparison.OrdinalIgnoreCase) ? ToLocalPath(fileName) : fileName;
        }

        internal class Subscription
        {
            public uint Id;
            public Action<RobControllerConnection, RobRapidChangeData> ChangeCallback;
            public string TaskName;
            public Action<RobRapidChangeData> TaskChangeCallback;
            public Action<RobControllerOperatingMode> ModeCallback;
        }
    }

    public class RobControllerInfo
    {
        private readonly RobControllerConnection _conn;

        internal RobControllerInfo(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public RobCtrlType Type { get; set; } = RobCtrlType.Virtual;

        public string SystemName { get; set; } = "System";

        public string SystemId { get; set; } = Guid.NewGuid().ToString("B");

        public string ControllerName { get; set; } = "Controller";

        public Version Version { get; set; } = new Version(6, 0, 0);

        // The controller's system folder on this machine: the connection's root folder.
        public string VCSystemPath
        {
            get { return _conn.RootFolder; }
        }
    }

    public class RobMastership
    {
        public RobMastershipPolicy Policy { get; set; } = RobMastershipPolicy.Disabled;

        // Mastership is always granted: the action simply runs.
        public Task ExecuteWithResourceAsync(RobMastershipResource resource, Func<Task> action)
        {
            return action();
        }
    }

    public class RobServices
    {
        private readonly RobControllerConnection _conn;

        internal RobServices(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public bool MastershipAvailable(RobMastershipResource resource)
        {
            return true;
        }

        public RobDisableReason CheckAvailability(string[] grants, RobMastershipResource[] resources, bool checkMastership,
            bool checkControllerState, bool checkOperatingMode, bool checkExecutionState)
        {
            // Only the execution state is kept here: a running program makes the action unavailable.
            if (checkExecutionState && _conn.GetRetained().Rapid.ControllerExecutionState == RobControllerExecutionState.Running)
            {
                return RobDisableReason.ExecutionState;
            }
            return RobDisableReason.Available;
        }
    }

    public class RobCached
    {
        internal RobCached(RobControllerConnection conn)
        {
            Information = new RobCachedInformation(conn);
        }

        public RobCachedInformation Information { get; }
    }

    public class RobCachedInformation
    {
        private readonly RobControllerConnection _conn;

        internal RobCachedInformation(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public Task<string[]> GetTaskNamesAsync()
        {
            return Task.FromResult(_conn.Retained.Rapid.Tasks.Select(t => t.Name).ToArray());
        }
    }

    // Data values by URL, as set through the connection.
    public class RobData
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The value last set for the URL, or null.
        public Task<string> TryGetValue(string url)
        {
            string value;
            _values.TryGetValue(url, out value);
            return Task.FromResult(value);
        }

        public Task SetValue(string url, string value)
        {
            _values[url] = value;
            return Task.FromResult(0);
        }
    }

    public class RobVcPanel
    {
        private readonly RobControllerConnection _conn;

        internal RobVcPanel(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public Task SetMotorState(bool on)
        {
            _conn.Retained.State.ControllerState = on ? RobControllerState.MotorsOn : RobControllerState.MotorsOff;
            return Task.FromResult(0);
        }
    }

    public class RobConfiguration
    {
        // No configuration is held, so no attribute has a value.
        public Task<string> TryGetAttributeValue(string domain, string type, string instance, string attribute)
        {
            return Task.FromResult<string>(null);
        }
    }

    // Copies files to and from the connection's root folder.
    public class RobFileTransfer
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly RobControllerConnection _conn;

        internal RobFileTransfer(RobControllerConnection conn)
        {
            _conn = conn;
        }

        public Task<bool> DirectoryExists(string path)
        {
            return Task.FromResult(Directory.Exists(_conn.ToLocalPath(path)));
        }

        public Task<RobFileInfo[]> ListDirectory(string path)
        {
            string local = _conn.ToLocalPath(path);
            string prefix = path.TrimEnd('/') + "/";
            var dirs = Directory.GetDirectories(local).Select(d => new RobFileInfo(prefix + Path.GetFileName(d), true));
            var files = Directory.GetFiles(local).Select(f => new RobFileInfo(prefix + Path.GetFileName(f), false));
            return Task.FromResult(dirs.Concat(files).ToArray());
        }

        public Task DeleteFile(string path)
        {
            File.Delete(_conn.ToLocalPath(path));
            return Task.FromResult(0);
        }

        public Task GetFile(string controllerPath, string localPath)
        {
            string source = _conn.ToLocalPath(controllerPath);
            if (!File.Exists(source))
            {
                throw new RobApiException((int)RobApiResult.NoFile, "File not found: " + controllerPath);
            }
            File.Copy(source, localPath, true);
            return Task.FromResult(0);
        }

        public Task<string> GetText(string path, Encoding encoding)
        {
            string local = _conn.ToLocalPath(path);
            if (!File.Exists(local))
            {
                throw new RobApiException((int)RobApiResult.NoFile, "File not found: " + path);
            }
            return Task.FromResult(File.ReadAllText(local, encoding));
        }

        public Task PutText(string path, string text)
        {
            string local = _conn.ToLocalPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, text, Latin1);
            return Task.FromResult(0);
        }
    }
}
