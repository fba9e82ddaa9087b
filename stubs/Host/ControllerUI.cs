// Stand-in for the host application's controller UI: command checks, backup files, controller file items, dialogs and windows (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Controller
{
    // The checks that decide whether a controller command is available. The stand-in checks
    // only that there is a connection (and the controller type): grants, mastership and
    // controller state are taken as given.
    public static class ControllerCommandHelper
    {
        public static bool CheckCtrlAvailability(RobControllerConnection conn, string grant, bool checkMasterShip, bool checkCtrlState, bool checkSimulate, out string disabledReason, bool allowOffline = false, bool allowNoGrant = false)
        {
            disabledReason = conn == null ? "The controller is not connected." : null;
            return conn != null;
        }

        public static bool CheckCtrlAvailability2(RobControllerConnection conn, string[] grants, bool checkMasterShip, bool checkCtrlState, bool checkSimulate, ref string disabledReason)
        {
            string reason;
            bool available = CheckCtrlAvailability(conn, null, checkMasterShip, checkCtrlState, checkSimulate, out reason);
            if (!available)
            {
                disabledReason = reason;
            }
            return available;
        }

        public static bool CheckCtrlType(ControllerObjectReference sel, ControllerType controllerType, ref string disabledReason)
        {
            if (sel != null && sel.ControllerType == controllerType)
            {
                return true;
            }
            disabledReason = "The command is not available for this type of controller.";
            return false;
        }

        public static bool CheckCtrlVersion(RobControllerConnection conn, int major, int minor, ref string disabledReason)
        {
            if (conn == null)
            {
                disabledReason = "The controller is not connected.";
                return false;
            }
            if (!conn.CheckVersion(major, minor, 0))
            {
                disabledReason = $"The command needs controller version {major}.{minor} or later.";
                return false;
            }
            return true;
        }
    }

    // A file of a controller backup or a loose file opened from the file browser.
    public class ControllerBackupFile
    {
        public ControllerBackupFile(string folderPath, RapidTaskContext taskContext)
        {
            FolderPath = folderPath;
            TaskContext = taskContext;
        }

        public string FolderPath { get; }

        public RapidTaskContext TaskContext { get; }
    }

    public class ControllerBackupTask
    {
        public ControllerBackupTask(string folderPath, RapidTaskContext taskContext)
        {
            FolderPath = folderPath;
            TaskContext = taskContext;
        }

        public string FolderPath { get; }

        public RapidTaskContext TaskContext { get; }
    }

    public class ControllerBackup
    {
        public ControllerBackup(string folderPath)
        {
            FolderPath = folderPath;
        }

        public string FolderPath { get; }

        public List<ControllerBackupTask> Tasks { get; } = new List<ControllerBackupTask>();
    }

    // The backups and files known to the file browser.
    public static class FileManager
    {
        public static List<ControllerBackup> Backups { get; } = new List<ControllerBackup>();

        public static List<ControllerBackupFile> Files { get; } = new List<ControllerBackupFile>();

        // The backup that holds this path.
        public static ControllerBackup GetBackup(string path)
        {
            return Backups.FirstOrDefault(b => path.StartsWith(b.FolderPath + "\\", StringComparison.OrdinalIgnoreCase));
        }

        public static ControllerBackupFile GetFile(string path)
        {
            return Files.FirstOrDefault(f => string.Equals(f.FolderPath, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    // A file on a controller, as shown in the controller's file tab. ObjectType is
    // "ControllerFileItemRAPID" for RAPID files and "ControllerFileItemGeneral" for others.
    public class ControllerFileItem
    {
        static readonly List<ControllerFileItemRoot> _roots = new List<ControllerFileItemRoot>();

        public ControllerFileItem(RobControllerConnection connection, string path, string objectType)
        {
            Connection = connection;
            Path = path;
            ObjectType = objectType;
        }

        public RobControllerConnection Connection { get; }

        public string Path { get; }

        public string ObjectType { get; }

        public static ControllerFileItemRoot FindControllerFileItemRoot(string systemId, string documentId)
        {
            return _roots.FirstOrDefault(r => string.Equals(r.SystemId, systemId, StringComparison.OrdinalIgnoreCase) && r.GetControllerFileItem(documentId) != null);
        }
    }

    // A controller's file tab: its file items by document id.
    public class ControllerFileItemRoot
    {
        public ControllerFileItemRoot(string systemId)
        {
            SystemId = systemId;
        }

        public string SystemId { get; }

        public Dictionary<string, ControllerFileItem> Items { get; } = new Dictionary<string, ControllerFileItem>(StringComparer.OrdinalIgnoreCase);

        public ControllerFileItem GetControllerFileItem(string documentId)
        {
            ControllerFileItem item;
            Items.TryGetValue(documentId, out item);
            return item;
        }
    }

    // File dialogs on the controller's file system; they answer like the host's other file dialogs.
    public class ControllerOpenFileDialog : ShellFileDialog
    {
        public ControllerOpenFileDialog(RobControllerConnection connection)
        {
        }

        public void AddControls(params Control[] controls)
        {
        }
    }

    public class ControllerSaveFileDialog : ShellFileDialog
    {
        public ControllerSaveFileDialog(RobControllerConnection connection)
        {
        }

        public string DefaultExtension { get; set; }
    }

    public class ControllerSaveFolderDialog : ShellFileDialog
    {
        public ControllerSaveFolderDialog(RobControllerConnection connection)
        {
        }

        public string DefaultFolderName { get; set; }

        public void AddControls(params Control[] controls)
        {
        }
    }

    // The rename dialog page. With no user to type, the new name is the initial one unless set.
    public class RenameCtrl : UserControl
    {
        string _newName;

        public RenameCtrl(string caption, Func<string, string> validate)
        {
            Text = caption;
            Validate = validate;
        }

        public Func<string, string> Validate { get; }

        public string InitName { get; set; }

        public string NewName
        {
            get { return _newName ?? InitName; }
            set { _newName = value; }
        }
    }

    // The document windows that belong to controller objects.
    public static class ControllerWindowManager
    {
        static readonly Dictionary<Window, ControllerObjectReference> _windows = new Dictionary<Window, ControllerObjectReference>();

        public static void AddControllerWindow(Window window, ControllerObjectReference controllerObject, string category)
        {
            _windows[window] = controllerObject;
            window.Category = category;
            UIEnvironment.Windows.Add(window);
            Window.ActiveWindow = window;
        }

        public static T FindControllerWindowByWindowType<T>(ControllerObjectReference controllerObject) where T : Window
        {
            return _windows.Where(w => w.Value == controllerObject && UIEnvironment.Windows.Contains(w.Key)).Select(w => w.Key).OfType<T>().FirstOrDefault();
        }
    }
}

namespace RobotStudio.UI.Controller.Commands
{
    using RobotStudio.Services.RobApi;
    using DRAVEVIO.Robotics.RobotStudio.Controllers;

    // The controller browser's restart command, which asks its listeners before a station controller restarts.
    public static class RestartHandler
    {
        public static event Func<ControllerObjectReference, RobRestartMode, Task> RestartStationController;
    }

    // The controller browser's restore command, which tells its listeners when a backup was restored.
    public static class Restore
    {
        public static event Action<RobControllerConnection> BackupRestored;

        public static void RaiseBackupRestored(RobControllerConnection connection)
        {
            BackupRestored?.Invoke(connection);
        }
    }
}

namespace RobotStudio.UI.Controller.Commands
{
    using System.ComponentModel;
    using DRAVEVIO.Robotics.RobotStudio.Controllers;

    // The controller browser's "release write access" command asks this function first; a
    // cancelled result stops the release.
    public static class ReleaseWriteAccess
    {
        public static Func<ControllerObjectReference, Task<CancelEventArgs>> BeforeExecute { get; set; }
    }
}
