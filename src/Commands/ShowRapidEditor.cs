/*
 * Opens RAPID code from the controller browser in an editor. Module and routine selections always
 * enable the command. Otherwise the single selected object must be a controller file item with a
 * non-empty path whose ObjectType is "ControllerFileItemRAPID". Execution opens a selected file
 * item through its own connection, and for any other selection opens sel.RelativeUrl on the
 * command's connection.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Show the selected rapid code in a code editor window.
    /// </summary>
    class ShowRapidEditor : ControllerCommandHandlerBaseAsync
    {
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            if (sel.ObjectType == ControllerObjectType.Module || sel.ObjectType == ControllerObjectType.Routine)
                return true;

            // File items are read from the global selection, not from sel.
            if (SelectedObjects.SingleSelectedObject is ControllerFileItem item)
            {
                if (item == null || string.IsNullOrEmpty(item.Path))
                    return false;
                return item.ObjectType == "ControllerFileItemRAPID";
            }
            else
                return false;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            if (SelectedObjects.SingleSelectedObject is ControllerFileItem item)
            {
                // Uses the item's own connection, not the conn passed to the handler.
                await RapidEditorPresenter.OpenFromRapidControllerFileItem(item.Connection, item.Path);
            }
            else
            {
                // Module and routine selections reach this branch and open by their relative URL.
                await RapidEditorPresenter.OpenFromUrl(conn, sel.RelativeUrl, true);
            }

        }
    }
}
