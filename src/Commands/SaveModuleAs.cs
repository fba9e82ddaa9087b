/*
 * Saves one or more selected RAPID modules from the controller to local files. For a single
 * module, the user picks a file name in a save dialog that reopens until the chosen directory is
 * writable. For several modules, the user picks a folder and each module is saved under its own
 * name, with the extension taken from its Sys attribute. Both paths save inside a Rapid mastership
 * call and log each saved file. Two specific RobApi result codes become error dialogs, and the
 * wait cursor is reset in finally.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using System.Windows;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.UI.Controller;
using RobotStudio.Services.Systems;
using System.IO;

namespace RobotStudio.UI.Rapid.Commands
{
    class SaveModuleAs : ControllerCommandHandlerMultiSelect
    {
        protected override Boolean OnUpdateUi(String id, ControllerObjectReference[] sel, RobControllerConnection conn, ref String disabledReason, ref Boolean btnChecked)
        {
            // A selection containing anything other than a module disables the command without a
            // reason text, so mixed selections are refused outright.
            if (sel.Any(o => o.ObjectType != ControllerObjectType.Module))
            {
                return false;
            }

            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_BACKUP", false, true, true, out disabledReason))
            {
                return false;
            }
            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference[] sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            // The URLs are built once, in selection order; a length of one selects the single-file
            // path.
            RapidUrl[] urls = sel.Select(o => new RapidUrl(o.RelativeUrl)).ToArray();

            try
            {
                if (urls.Length == 1)
                {
                    RobModuleAttributes attributes = await conn.Rapid.GetModuleAttributes(urls[0].TaskName, urls[0].ModuleName);
                    // The Sys attribute chooses both the filter and the extension: a system module
                    // gets "sys", any other module gets "mod".
                    bool isSysModule = attributes.HasFlag(RobModuleAttributes.Sys);
                    string filter = isSysModule ? Resource.MODULE_SYS_FILES_FILTER : Resource.MODULE_MOD_FILES_FILTER;
                    string ext = isSysModule ? "sys" : "mod";

                    string fileName = null;
                    ShellFileDialog dlg = RapidCommandHelper.CreateProgramFileDialog(null, filter, ext, true, conn.ControllerInfo.VCSystemPath);
                    dlg.DefaultFileName = urls[0].ModuleName;

                    // Only Cancel or a writable directory ends this loop. Picking a read-only
                    // folder shows an error and reopens the dialog with the same settings.
                    while (true)
                    {
                        if (dlg.ShowDialog(UIEnvironment.MainWindow) != DialogResult.OK)
                        {
                            return;
                        }
                        if (FileServices.CheckWriteAccess(Path.GetDirectoryName(dlg.FileName)))
                        {
                            break;
                        }
                        ShellTaskDialog.ShowErrorMessage(String.Format(Resource.NoWriteAccessToDirectory, Path.GetDirectoryName(dlg.FileName)));
                    }
                    fileName = dlg.FileName;
                    // The chosen directory is remembered under "Program", which the multi-module
                    // path reads as its starting folder.
                    AppConfiguration.SetLastUsedPath("Program", Path.GetDirectoryName(fileName));
                    // The wait cursor stays until the finally block restores it, whether the save
                    // succeeds or throws.
                    Cursor.Current = Cursors.WaitCursor;
                    await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
                    {
                        await conn.Rapid.SaveModule(urls[0].TaskName, urls[0].ModuleName, fileName);
                    });

                    Logger.AddMessage(String.Format(Resource.MsgSaved, urls[0].ModuleName, fileName));
                }
                else
                {

                    {
                        ShellFolderBrowser dlg = new ShellFolderBrowser();
                        dlg.Title = Resource.SaveModules;
                        dlg.AddPlaces(AppConfiguration.GetDocumentFolders(FolderType.Program, SystemHelper.IsSolutionVc(conn)).ToArray());
                        // The controller's home directory is offered as a place only when it is
                        // non-empty, converted to a full path.
                        RobRetainedEnvironmentVars envVars = await conn.GetRetained().EnvironmentVars;
                        string home = envVars.Home;
                        if (!String.IsNullOrEmpty(home))
                        {
                            dlg.AddPlaces(new[] { Path.GetFullPath(home) });
                        }
                        dlg.AddPlaces(new[] { AppConfiguration.UserProjectDirectory });
                        // The folder starts at the last used "Program" path and falls back to the
                        // Program document folder.
                        dlg.SelectedPath = AppConfiguration.GetLastUsedPath("Program", AppConfiguration.GetDocumentFolder(FolderType.Program, SystemHelper.IsSolutionVc(conn)));
                        if (dlg.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }

                        // Every target name is computed and any overwrite is confirmed before
                        // saving starts, so answering No leaves no file written.
                        Dictionary<RapidUrl, String> fileNames = new Dictionary<RapidUrl, String>();
                        bool overwriteCheck = true;
                        foreach (RapidUrl url in urls)
                        {
                            RobModuleAttributes attributes = await conn.Rapid.GetModuleAttributes(url.TaskName, url.ModuleName);
                            string fileName = Path.Combine(dlg.SelectedPath, url.ModuleName + (attributes.HasFlag(RobModuleAttributes.Sys) ? ".sys" : ".mod"));
                            // Only the first existing file triggers the question; after Yes,
                            // overwriteCheck is false and later collisions are overwritten
                            // silently. For example, three modules with two existing files produce
                            // a single prompt.
                            if (overwriteCheck && System.IO.File.Exists(fileName))
                            {
                                if (ShellTaskDialog.ShowQuestionYesNo(Resource.FilesAlreadyExist + Environment.NewLine + Resource.QuestionProceed) == DialogResult.No)
                                {
                                    return;
                                }
                                overwriteCheck = false;
                            }
                            fileNames.Add(url, fileName);
                        }

                        AppConfiguration.SetLastUsedPath("Program", dlg.SelectedPath);

                        Cursor.Current = Cursors.WaitCursor;
                        await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
                        {
                            // The modules are saved one after another in a single mastership call.
                            // If one save throws, the remaining saves stop and files already
                            // written stay.
                            foreach (KeyValuePair<RapidUrl, String> kvp in fileNames)
                            {
                                await conn.Rapid.SaveModule(kvp.Key.TaskName, kvp.Key.ModuleName, kvp.Value);
                                Logger.AddMessage(String.Format(Resource.MsgSaved, kvp.Key.ModuleName, kvp.Value));
                            }
                        });
                    }
                }
            }
            catch (RobApiException ex)
            {
                // Two specific controller result codes are shown as error dialogs instead of
                // propagating; any other RobApiException is rethrown unchanged.
                if ((int)ex.RobHResult == -1073478648)
                {
                    ShellTaskDialog.ShowErrorMessage(Resource.ROB_E_INVALIDENCODING);
                }
                else if ((int)ex.RobHResult == -1073442811)
                {
                    ShellTaskDialog.ShowErrorMessage(Resource.SYS_CTRL_E_MOD_READ_PROTECTED);
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Also runs on the Cancel returns, which never set the wait cursor, so the reset
                // is harmless there.
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
