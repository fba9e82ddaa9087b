/*
 * Opens the Rapid data editor for a module, taken either from a .mod or .sys file in a controller
 * backup or from a module selected on a connected controller. Both paths reuse an open editor
 * window for the same module. Otherwise they create a window, add it and load the module into it.
 * Backup files take priority over the controller selection in both OnUpdateUi and OnExecuteAsync.
 * Controller modules whose attributes mark them as encoded are not opened.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;

using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using System.Linq;
using System.Threading.Tasks;
namespace RobotStudio.UI.Rapid.Commands
{
  class RapidDataEditor : CommandHandlerBaseAsync
  {
    public override void OnUpdateUi(string id, UpdateCommandUIEventArgs e)
    {
      var ctrlBackupSel = GetFileSelection();
      // A backup .mod or .sys file enables the command and ends the check.
      if (ctrlBackupSel is { })
      {
        e.Enabled = true;
        return;
      }
      else if (DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects.SingleSelectedObject is ControllerBackupFile)
      {
        // Any other backup file hides the button, yet enablement is still set below from the
        // controller selection.
        e.Visible = false;
      }

      var ctrlSel = ControllerManager.SelectedControllerObject;
      if (ctrlSel is { })
      {
        e.Enabled = ctrlSel.ObjectType == ControllerObjectType.Module ||
                    ctrlSel.ObjectType == ControllerObjectType.RapidSystemModule;
      }
    }

    public override async Task OnExecuteAsync(string id)
    {
      var backup = GetFileSelection();
      string folderPath = backup != null ? backup.FolderPath : string.Empty;
      if (!string.IsNullOrEmpty(folderPath))
      {
        var module = UIEnvironment.Windows.OfType<RobotStudio.UI.Rapid.RapidDataEditor.RapidDataEditorWindow>().
          FirstOrDefault(w => string.Equals(w.GetModule(), folderPath, System.StringComparison.InvariantCultureIgnoreCase));

        if (module is { })
          Window.ActiveWindow = module;
        else
        {
          module = new RobotStudio.UI.Rapid.RapidDataEditor.RapidDataEditorWindow(backup.TaskContext);
          // Takes the first backup whose folder path starts the file's path; for example, a file
          // under …\B1\RAPID with a backup folder …\B1 gets the category B1.
          var ctrlBackup = FileManager.Backups.FirstOrDefault(p => folderPath.StartsWith(p.FolderPath, System.StringComparison.InvariantCultureIgnoreCase));
          if (ctrlBackup is ControllerBackup)
          {
            module.Category = System.IO.Path.GetFileName(ctrlBackup.FolderPath);
          }
          UIEnvironment.Windows.Add(module);
          // The window is added to the environment before SetModule loads the module into it.
          module.SetModule(folderPath);
          Window.ActiveWindow = module;
        }
        return;
      }

      var ctrlSel = ControllerManager.SelectedControllerObject;
      if (ctrlSel is { } && (ctrlSel.ObjectType == ControllerObjectType.Module ||
                            ctrlSel.ObjectType == ControllerObjectType.RapidSystemModule))
      {
        var url = (RapidUrl)ctrlSel.RelativeUrl;
        // Encoded modules are refused, and IsModuleEncoded has already logged the reason.
        var isEncoded = await IsModuleEncoded(ctrlSel.RobControllerConnection, url);
        if (!isEncoded)
        {
          var editorWnd = ControllerWindowManager.FindControllerWindowByWindowType<RobotStudio.UI.Rapid.RapidDataEditor.RapidDataEditorWindow>(ctrlSel);
          if (editorWnd is { })
            Window.ActiveWindow = editorWnd;
          else
          {
            editorWnd = new RobotStudio.UI.Rapid.RapidDataEditor.RapidDataEditorWindow(ControllerSymbolManager.GetTaskContext(ctrlSel.RobControllerConnection, url.TaskName));
            ControllerWindowManager.AddControllerWindow(editorWnd, ctrlSel, "");
            // Unlike the backup path, this branch does not set a newly created window as the
            // active window.
            editorWnd.SetModule(url.ModuleName);
          }
        }
      }
    }

    Controller.ControllerBackupFile GetFileSelection()
    {
      if (DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects.SingleSelectedObject is ControllerBackupFile backupFile)
      {
        // The extension is lower-cased, so ".MOD" and ".Sys" also match.
        string ext = System.IO.Path.GetExtension(backupFile.FolderPath).ToLowerInvariant();
        if (ext == ".mod" || ext == ".sys")
          return backupFile;
      }
      return null;
    }

    async Task<bool> IsModuleEncoded(RobControllerConnection conn, RapidUrl url)
    {
      // URLs with fewer than three parts count as not encoded, and the controller is not queried.
      if (url.Parts.Count < 3)
        return false;

      try
      {
          var value = await conn.Rapid.GetModuleAttributes(url.TaskName, url.ModuleName);
        if (value.HasFlag(RobModuleAttributes.Encoded))
        {
          DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new DRAVEVIO.Robotics.RobotStudio.LogMessage(string.Format(Resource.ModuleEncoded, url.ModuleName), DRAVEVIO.Robotics.RobotStudio.LogMessageSeverity.Error));
          return true;
        }

      }
      catch (System.Exception ex)
      {
        // After any error the module counts as not encoded, so the editor still opens.
        DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
      }
      return false;
    }
  }
}
