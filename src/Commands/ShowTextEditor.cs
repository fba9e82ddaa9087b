using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Opens general controller files in a text editor; RAPID files are handled by ShowRapidEditor.
    /// </summary>
    class ShowTextEditor : ControllerCommandHandlerBaseAsync
    {
        /// <summary>
        /// This function is called to update the state of the ShowTextEditor command.
        /// </summary>
        /// <param name="id">The id of the command</param>
        /// <param name="sel">The controller object reference selected in object browser</param>
        /// <param name="conn">The connection to the controller.</param>
        /// <param name="disabledReason">The reason why the command is disabled.</param>
        /// <param name="btnChecked">The checked state of the button.</param>
        /// <returns></returns>
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            if (SelectedObjects.SingleSelectedObject is ControllerFileItem item)
            {
                // An item without a path cannot be opened, so the command is disabled.
                if (item == null || string.IsNullOrEmpty(item.Path))
                    return false;
                // Only files of type "ControllerFileItemGeneral" are enabled here.
                return item.ObjectType == "ControllerFileItemGeneral";
            }
            else
                return false;
        }
        
        /// <summary>
        /// This function is called when pressing the ShowTextEditor command.
        /// </summary>
        /// <param name="id">The id of the command</param>
        /// <param name="sel">The controller object reference selected in object browser</param>
        /// <param name="conn">The connection to the controller.</param>
        /// <param name="cancellationToken">The CancellationToken object to monitor for tasks being cancelled.</param>
        /// <returns></returns>
        protected override async System.Threading.Tasks.Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            // Any other selection type is ignored without a message.
            if (SelectedObjects.SingleSelectedObject is ControllerFileItem item)
            {
               await RapidEditorPresenter.OpenFromGeneralControllerFileItem(item.Connection, item.Path);
            }

        }
    }
}
