/*
 * Saves the RAPID program of the selected task to a folder, either on local disk or on the
 * controller, chosen by the command id. Both dialogs host the same notice label and a rename
 * checkbox. For a controller target, the files directly inside an existing folder are deleted
 * before saving. If the checkbox is ticked, the program is first renamed to the folder name under
 * Task1 mastership. The save itself runs outside mastership, and a task missing from the
 * configuration is reported to the user instead of thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.Systems;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;

namespace RobotStudio.UI.Rapid.Commands
{
    class SaveProgramAs : ControllerCommandHandlerBaseAsync
    {
        /// <summary>
        /// The command is enabled only when a task is selected, the target type fits and a backup
        /// is allowed. The program must also either have a name or allow configuration editing.
        /// </summary>
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn,
            ref string disabledReason, ref bool btnChecked)
        {
            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName, ref disabledReason))
            {
                return false;
            }

            // Save as (..) is not dependent on controller type selection.
            if (id == "ProgramSaveProgramToCtrl" && !ControllerCommandHelper.CheckCtrlType(sel, ControllerType.Virtual, ref disabledReason))
            {
                return false;
            }

            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, RapidLanguageUtils.RavBackup, false, true, true, out disabledReason))
            {
                return false;
            }

            // A task that is not in the retained task list disables the command.
            var task = ((RobConnectionRetained)conn.Retained).Rapid.Tasks[taskName];

            // SaveProgramAs is not possible if there is no program name and cfg editing is not possible.
            if (task == null || (string.IsNullOrEmpty(task.ProgramName) && !ControllerCommandHelper.CheckCtrlAvailability(conn, RapidLanguageUtils.RapidCfgEditOption, false, true, false, out disabledReason, false, true)))
            {
                return false;
            }

            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
        {
            string taskName;
            string programName;
            string programPath = null;

            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName))
            {
                return;
            }

            programName = await conn.Rapid.GetProgramName(taskName);

            var userInfo = new Label()
            {
                AutoSize = true,
                Margin = new System.Windows.Forms.Padding(0, 3, 3, 3),
                Text = Resource.SaveProgramNotice
            };
            // The checkbox can only be used when RAPID editing is available with Task1 mastership.
            var cbRename = new CheckBox()
            {
                AutoSize = true,
                Text = Resource.RenameProgram2,
                Enabled = conn.GetRobServices().CheckAvailability(new[] { "UAS_RAPID_EDIT" }, new[] { RobMastershipResource.Task1 }, false, true, true, true) == RobDisableReason.Available
            };
            // A program with no name is renamed by default, because the folder name then becomes
            // its name.
            if (cbRename.Enabled && string.IsNullOrEmpty(programName))
            {
                cbRename.Checked = true;
            }

            programPath = null;

            if (id == "ProgramSaveProgramAs")
            {
                ExtendedSaveFileDialog dlg = new ExtendedSaveFileDialog();
                // A directory can be returned as the file name, so the chosen folder itself is the
                // save target.
                dlg.AcceptDirectory = true;
                var ctrlPanel = new FlowLayoutPanel()
                {
                    AutoSize = true,
                    FlowDirection = FlowDirection.TopDown,
                    Controls = { userInfo, cbRename }
                };
                dlg.BottomExtension = ctrlPanel;
                dlg.Filter = " |*.hide all files!";
                dlg.InitialDirectory = AppConfiguration.GetLastUsedPath("Program", AppConfiguration.GetDocumentFolder(FolderType.VcReplacement, SystemHelper.IsSolutionVc(conn)));
                dlg.Places = new[]{
                    new FileDialogPlace(AppConfiguration.GetDocumentFolder(FolderType.VcReplacement, SystemHelper.IsSolutionVc(conn))),
                    new FileDialogPlace(Path.Combine(conn.ControllerInfo.VCSystemPath??"","HOME")),
                    new FileDialogPlace(AppConfiguration.UserProjectDirectory),
                    new FileDialogPlace(Environment.SpecialFolder.Desktop),
                    new FileDialogPlace(Environment.SpecialFolder.Personal)
                };
                // The current program name is offered as the folder name.
                dlg.FileName = programName;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // An existing folder needs explicit confirmation; No abandons the save.
                if (Directory.Exists(dlg.FileName) && ShellTaskDialog.ShowQuestionYesNo(Resource.MSG_DIRECTORY_EXISTS) == DialogResult.No)
                {
                    return;
                }

                // The parent of the chosen folder is remembered for the next dialog.
                AppConfiguration.SetLastUsedPath("Program", Path.GetDirectoryName(dlg.FileName));
                programPath = dlg.FileName;
            }
            else if (id == "ProgramSaveProgramToCtrl")
            {
                ControllerSaveFolderDialog dlg = new ControllerSaveFolderDialog(conn);
                dlg.AddControls(new Control[]
                {
                    userInfo, cbRename
                });
                dlg.DefaultFolderName = programName;
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                programPath = "ctrl:" + dlg.SelectedPath;

                if (await conn.FileTransfer.DirectoryExists(dlg.SelectedPath))
                {
                    // Only files are deleted; subfolders inside the target folder are kept.
                    foreach (RobFileInfo fi in await conn.FileTransfer.ListDirectory(dlg.SelectedPath))
                    {
                        if (fi.IsDirectory == false)
                        {
                            await conn.FileTransfer.DeleteFile(fi.Path);
                        }
                    }
                }
            }

            if (cbRename.Checked)
            {
                await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Task1, async () =>
                {
                    // The new name is the last path segment; for example, a target of
                    // C:\Programs\Cell1 renames the program to Cell1.
                    programName = Path.GetFileName(programPath);
                    await conn.Rapid.SetProgramName(taskName, programName);
                });
            }

            try
            {
                await conn.Rapid.SaveProgram(taskName, programPath);
            }
            catch (RobApiException e)
            {
                // When the task is not defined in the configuration, the user sees an error
                // message and nothing is logged as saved.
                if (e.RobHResult == RobHResult.CfgTaskNotDefined)
                {
                    ShellTaskDialog.ShowErrorMessage(Resource.RAPIDProgramNameNotSet);
                    return;
                }
                else
                {
                    throw (e);
                }
            }

            // Only a completed save reaches this log line.
            Logger.AddMessage(string.Format(Resource.MsgSaved, Resource.RapidProgramLowerCase, programPath));
        }
    }
}
