/*
 * Shows, enables and toggles a command that switches a Rapid task between selected and unselected
 * in the controller's task panel. The static constructor hooks the global selection, so whenever a
 * task is selected the "RapidTaskActive" button's visibility follows the connection's version
 * check. OnUpdateUi reads the retained task panel to set the checked state. OnExecuteAsync fetches
 * a fresh task panel from the controller and writes the opposite state while Rapid mastership is
 * held.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.UI;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;

namespace RobotStudio.UI.Rapid.Commands
{
  class ActivateRapidTask : ControllerCommandHandlerBaseAsync
  {
    /// <summary>
    /// Runs once, before the type is first used, so the subscription is made once per process and
    /// is never removed.
    /// </summary>
    static ActivateRapidTask()
    {
      DRAVEVIO.Robotics.RobotStudio.Selection.SelectedObjects.ObjectAdded += SelectedObjects_ObjectAdded;
    }

    private static void SelectedObjects_ObjectAdded(object sender, SelectionEventArgs e)
    {
      ControllerObjectReference ctrlSel = ControllerManager.SelectedControllerObject;
      // Only task selections change the button; for any other selected object its visibility stays
      // as it was.
      if (ctrlSel != null && ctrlSel.ObjectType == ControllerObjectType.Task)
      {
        var cmdbtn = DRAVEVIO.Robotics.RobotStudio.Environment.CommandBarButton.FromID("RapidTaskActive");
        if (cmdbtn != null && ctrlSel.Root.RobControllerConnection != null)
          cmdbtn.Visible = CheckVersion(ctrlSel.Root.RobControllerConnection);
      }
    }

    /// <summary>
    /// Returns the negation of the connection's CheckVersion(5, 60, 0), so the button is shown and
    /// enabled only when that check reports false.
    /// </summary>
    private static bool CheckVersion(RobControllerConnection conn)
    {
      if (conn.CheckVersion(5, 60, 0))
        return false;
      return true;
    }

    protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
    {
      if (!CheckVersion(conn))
        return false;
      string taskName;
      if (!RapidCommandHelper.GetSelectedTask(sel, false, out taskName, ref disabledReason))
        return false;
      var task = conn.GetRetained().Rapid.Tasks[taskName];
      if (task == null)
        return false;
      var panel = conn.GetRetained().Rapid.TaskPanel.SingleOrDefault(t => t.Name == taskName);
      if (panel != null)
      {
        // The checked state is set before the task type and grant checks, so a disabled button
        // still mirrors the panel.
        btnChecked = panel.State == RobTaskSelectionState.Selected;
      }
      if (task.TaskProperties.Type == RobTaskType.Normal && ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_DEBUG", true, true, false, out disabledReason))
        return true;
      return false;
    } // end OnUpdateUi

    protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
    {
      string taskName;
      if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName))
        return;

      // Read live from the controller rather than from the retained copy, so the toggle starts
      // from the current state.
      var taskPanelItem = await GetTaskPanelItem(conn, taskName);
      if (taskPanelItem != null && taskPanelItem.State != RobTaskSelectionState.Unknown)
      {
        // Any state other than Selected, such as Unselected, becomes Selected; Selected becomes
        // Unselected.
        var state = taskPanelItem.State == RobTaskSelectionState.Selected ? RobTaskSelectionState.Unselected : RobTaskSelectionState.Selected;
        await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
        {
          await conn.Rapid.SetTaskSelectionState(taskPanelItem.Name, state);
        });
      }
    }

    private async Task<RobTaskPanelItem> GetTaskPanelItem(RobControllerConnection conn, string taskName)
    {
      var taskPanel = await conn.Rapid.GetTaskPanel();
      if (taskPanel != null)
        return taskPanel.SingleOrDefault(t => t.Name == taskName);
      return null;
    }
  }
}
