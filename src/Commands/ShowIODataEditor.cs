using DRAVEVIOInternal.GUISupport;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Rapid.IODataEditor;
using System;
using System.Linq;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Show signal editor window.
    /// </summary>
    class ShowIODataEditor : CommandHandlerBaseSync
    {

        /// <summary>
        /// Handles the update of controls based on current seleection in object browser.
        /// </summary>
        /// <param name="id">The Id of the triggered update command.</param>
        /// <param name="args">The event args.</param>
        public override void OnUpdateUi(string id, UpdateCommandUIEventArgs args)
        {
            if (SelectedObjects.SingleSelectedObject is ControllerBackupFile cbf)
            {
                // An editor whose Tag matches the file path, compared without regard to case, is
                // the source of truth for the file content.
                var editor = UIEnvironment.Windows.OfType<FileTextEditorWindow>()
                    .FirstOrDefault(w => string.Equals((string)w.Tag, cbf.FolderPath, StringComparison.InvariantCultureIgnoreCase));
                if (editor != null)
                {
                    // An open file is treated as I/O configuration only if its text, after leading
                    // whitespace, starts with "EIO:CFG"; otherwise the command is hidden.
                    if (editor.CodeDocument.CurrentSnapshot.Text.TrimStart().StartsWith("EIO:CFG"))
                    {
                        args.Enabled = true;
                    }
                    else
                        args.Visible = false;
                }
                else if (cbf.FolderPath.IndexOf("EIO", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    args.Enabled = true;
                }
                else
                    args.Visible = false;
            }
        }

        /// <summary>
        /// Handles the execution of a command.
        /// </summary>
        /// <param name="id">The command id.</param>
        public override void OnExecute(string id)
        {
            if (SelectedObjects.SingleSelectedObject is ControllerBackupFile cbf)
            {
                IODataEditorWindow.Show(cbf.FolderPath);
            }
        }
    }
}
