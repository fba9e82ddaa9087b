/*
 * Opens the folder path of a selected TextEditorFromFolderCompare entry through
 * RapidEditorPresenter.OpenFromFile, and shows the command only while that type is the single
 * selected object.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIOInternal.GUISupport;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.UI.Rapid.DiffViewModels;

namespace RobotStudio.UI.Rapid.Commands
{
    class TextEditorFromFolderCompareCommand : CommandHandlerBase
    {
        public override void OnExecuteCommand(DRAVEVIO.Robotics.RobotStudio.Environment.ExecuteCommandEventArgs e)
        {
            // This is a direct cast, so with any other selection it throws InvalidCastException;
            // the visibility check below is what limits it.
            var ctx = (TextEditorFromFolderCompare)SelectedObjects.SingleSelectedObject;
            RapidEditorPresenter.OpenFromFile(ctx.FolderPath, true);
        }

        public override void OnUpdateUi(string id, DRAVEVIO.Robotics.RobotStudio.Environment.UpdateCommandUIEventArgs e)
        {
            if (SelectedObjects.SingleSelectedObject is TextEditorFromFolderCompare ctx)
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
