/*
 * Loads one or more RAPID module files into the selected task, taking them from local disk or from
 * the controller file system depending on the command id. OnUpdateUi decides whether the command
 * is enabled. OnExecuteAsync shows a file dialog, then holds Task1 mastership while it loads each
 * chosen file in turn. When a module already exists, it asks whether to replace it. After at least
 * one local file loads, it remembers the folder and, for station controllers with the option set,
 * waits for the new module to reach the symbol table before running the controller-to-station sync
 * command.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.Systems;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;

using Resources = RobotStudio.Resources;
using RobotStudio.Resources;

namespace RobotStudio.UI.Rapid.Commands
{

    class LoadModule : ControllerCommandHandlerBaseAsync
    {
        /// <summary>
        /// The checks run in order and stop at the first failure, each leaving its text in
        /// disabledReason: the controller type is checked only for the from-controller variant,
        /// then a task must be selected, then the controller must allow loading a program.
        /// </summary>
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn,
            ref string disabledReason, ref bool btnChecked)
        {
            // Back to edit is not dependent on controller type selection.
            if (id == "ProgramLoadModuleFromCtrl" && !ControllerCommandHelper.CheckCtrlType(sel, ControllerType.Virtual, ref disabledReason))
            {
                return false;
            }

            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName, ref disabledReason))
            {
                return false;
            }

            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, RapidLanguageUtils.RapidLoadProgramOption, true, false, false, out disabledReason))
            {
                return false;
            }

            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
        {
            string taskName;
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out taskName))
            {
                return;
            }

            // Execute command.
            IEnumerable<string> fileNames = null;
            // Only the local-disk variant can set this, so loading from the controller never opens
            // the sync step.
            bool launchSyncDialog = false;
            if (id == "ProgramLoadModule")
            {
                ShellOpenFileDialog dlg = (ShellOpenFileDialog)RapidCommandHelper.CreateProgramFileDialog(null, Resource.MODULE_FILES_FILTER, null, false, conn.ControllerInfo.VCSystemPath);
                dlg.MultiSelect = true;
                if (dlg.ShowDialog(UIEnvironment.MainWindow) != DialogResult.OK)
                {
                    return;
                }

                // This applies only when the selection is a station controller and the stored
                // option is true.
                launchSyncDialog = sel.IsStationController && (bool)Options.GetValue("RobotStudio", "Program.ShowSyncDialogAfterLoad");
                if (launchSyncDialog)
                {
                    // The task's symbol table is fetched and discarded here, before any module is
                    // loaded; the same task context is looked up again after loading to wait for
                    // the new module.
                    _ = RobotStudio.Services.Rapid.Language.ControllerSymbolManager.GetTaskContext(conn, taskName).SymbolTable;
                }
                fileNames = dlg.FileNames;
            }
            else if (id == "ProgramLoadModuleFromCtrl")
            {
                ControllerOpenFileDialog dlg = new ControllerOpenFileDialog(conn);
                dlg.MultiSelect = true;
                dlg.SetFilter(Resource.MODULE_FILES_FILTER);
                if (dlg.ShowDialog(UIEnvironment.MainWindow) != DialogResult.OK)
                {
                    return;
                }

                // Each controller path gets the ctrl: prefix, the same prefix SaveProgramAs puts
                // on controller folders before passing them to the Rapid service.
                fileNames = dlg.FileNames.Select(fn => "ctrl:" + fn);
            }

            // The wait cursor stays on through all loads and prompts and is reset in the finally
            // block, even when a load throws.
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                string newModuleName = null;

                // Task1 mastership is held across the whole loop, including the replace prompts; a
                // return inside the lambda ends only the lambda.
                await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Task1, async () =>
                {
                    bool loaded = false;
                    // This starts as Cancel so the first load never forces replacement. Once the
                    // user picks YesToAll, each later file is loaded with replace set and is not
                    // prompted again.
                    MessageBoxExButtons replaceAll = MessageBoxExButtons.Cancel;

                    foreach (string fileName in fileNames)
                    {
                        bool replace = false;
                        try
                        {
                            // A module that already exists is not overwritten unless the replace
                            // argument is true; it raises RAPID_MODULE_EXISTS, which is handled
                            // below.
                            var res = await conn.Rapid.LoadModuleFile(taskName, fileName, replaceAll == MessageBoxExButtons.YesToAll);
                            newModuleName = res.Item1;
                        }
                        catch (RobApiException e)
                        {
                            if (e.RobHResult == RobHResult.RAPID_MODULE_EXISTS)
                            {
                                string msg = string.Format(Resource.MODULE_EXISTS, Path.GetFileName(fileName));
                                // Only a multi-file selection offers the all/cancel choices; a
                                // single file gets plain Yes and No.
                                if (fileNames.Count() > 1)
                                {
                                    // Replace and Cancel buttons
                                    replaceAll = MessageBoxEx.Show(UIEnvironment.MainWindow, msg, string.Empty, MessageBoxExButtons.YesNoCancelAll, SystemIcons.Question);
                                }
                                else
                                {
                                    replaceAll = MessageBoxEx.Show(UIEnvironment.MainWindow, msg, string.Empty, MessageBoxExButtons.YesNo, SystemIcons.Question);
                                }

                                // Cancel abandons the remaining files, and files loaded earlier
                                // stay loaded. The remembered folder and the sync steps after the
                                // loop are also skipped, because they live inside the same lambda.
                                if (replaceAll == MessageBoxExButtons.Cancel)
                                {
                                    // Stop loading. It will leave the dialog.
                                    return;
                                }
                                else if (replaceAll == MessageBoxExButtons.No)
                                {
                                    // A declined file is neither logged nor counted as loaded.
                                    // replaceAll stays No, so the next file is again loaded
                                    // without replace and prompts if it clashes.
                                    continue;
                                }
                                else if (replaceAll == MessageBoxExButtons.Yes || replaceAll == MessageBoxExButtons.YesToAll)
                                {
                                    replace = true;
                                }

                            }
                            else
                            {
                                // Any other controller error ends the loop and propagates out of
                                // the mastership call.
                                throw;
                            }
                        }

                        // The file is loaded a second time, now with replace true, after the user
                        // agreed to replace it.
                        if (replace)
                        {
                            var res = await conn.Rapid.LoadModuleFile(taskName, fileName, true);
                            newModuleName = res.Item1;
                        }

                        Logger.AddMessage(string.Format(Resource.MsgLoaded, fileName, taskName));
                        loaded = true;
                    }

                    // For example, if three files are chosen and the second is declined, loaded is
                    // still true from the first and third.
                    if (loaded && id == "ProgramLoadModule")
                    {
                        // The folder comes from the first selected file, even if that file was the
                        // one declined.
                        AppConfiguration.SetLastUsedPath("Program", Path.GetDirectoryName(fileNames.First()));

                        if (launchSyncDialog)
                        {
                            // newModuleName holds the result of the last successful load. If it is
                            // empty, the wait is skipped, but the sync command still runs.
                            if (!String.IsNullOrEmpty(newModuleName))
                            {
                                ThreadedProgressPane.StartProgressBar();
                                try
                                {
                                    // Wait until callback for load is received and updated rapid tree
                                    RapidTaskContext taskContext = RobotStudio.Services.Rapid.Language.ControllerSymbolManager.GetTaskContext(conn, taskName);
                                    RapidUrl moduleUrl = taskContext.TaskUrl.Append(newModuleName);
                                    // The sync must not start until the loaded module is visible
                                    // in the task's symbol tree.
                                    await taskContext.WaitForSymbol(moduleUrl);
                                }
                                finally
                                {
                                    ThreadedProgressPane.StopProgressBar();
                                }
                            }

                            CommandBarButton button = CommandBarButton.FromID("ControllerSyncToStation");
                            // If no button with this id is registered, nothing happens.
                            button?.Execute();
                        }
                    }
                });
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
