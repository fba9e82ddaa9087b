using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Application = DRAVEVIO.Robotics.RobotStudio.Application;
using Window = DRAVEVIO.Robotics.RobotStudio.Environment.Window;

namespace RobotStudio.UI.Rapid.Commands
{
  class CheckRapidProgram : ControllerCommandHandlerBaseAsync
  {
    protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
    {
      RapidControllerTextEditorWindow window = Window.ActiveWindow as RapidControllerTextEditorWindow;
      // An editor window with no connection disables the command even when a controller is
      // selected.
      if (window != null && window.Connection == null)
        return false;
      if (!ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_DEBUG", true, true, true, out disabledReason))
        return false;
      return true;
    }

    protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
    {
      // Unsaved editor text for this controller is not part of the check, so the user is warned
      // first and may cancel.
      if (UIEnvironment.Windows.OfType<RapidControllerTextEditorWindow>().
          Where(w => w.Connection == conn).
          Where(w => w.SyntaxEditor.Document.IsModified).Any())
      {
        var dlg = new ShellTaskDialog()
        {
          Message = Resource.CheckProgramNotification,
          Icon = MessageBoxIcon.Information,
          CanHide = true,
          Id = "Rapid.CheckProgramNotification"
        };
        if (dlg.Show() == DialogResult.Cancel)
          return;
      }

      var taskNames = await conn.GetCached().Information.GetTaskNamesAsync();
      // Each task is checked separately; a controller error on one task is logged and the others
      // are still checked.
      foreach (var taskName in taskNames)
      {
        try
        {
          await RapidDebugManager.CheckProgram(conn, taskName, true);
        }
        catch (RobApiException ex)
        {
          RobApiLogger.LogRobApiException(id, conn.ControllerInfo.Type, ex);
        }
      }
    }
  }
}
