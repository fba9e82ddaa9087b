/*
 * Opens the folder path of a selected folder-compare entry in the RAPID editor, and shows the
 * command only while the single selected object is a RapidEditorFromFolderCompare.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIOInternal.GUISupport;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.UI.Rapid.DiffViewModels;

namespace RobotStudio.UI.Rapid.Commands
{
    class RapidEditorFromFolderCompareCommand : CommandHandlerBase
    {
        public override void OnExecuteCommand(DRAVEVIO.Robotics.RobotStudio.Environment.ExecuteCommandEventArgs e)
        {
            // FolderPath is read through the CompareFolderModuleBase type, so this cast works for
            // any selection of that type.
            var ctx = (CompareFolderModuleBase)SelectedObjects.SingleSelectedObject;
            RapidEditorPresenter.OpenFromFile(ctx.FolderPath, true);
        }

        public override void OnUpdateUi(string id, DRAVEVIO.Robotics.RobotStudio.Environment.UpdateCommandUIEventArgs e)
        {
            if (SelectedObjects.SingleSelectedObject is RapidEditorFromFolderCompare ctx)
            {
                e.Enabled = true;
                e.Visible = true;
            }
            else
            {
                e.Visible = false;
            }
        }
    }
}
