/*
 * Saves the selected RAPID module as a file on the controller's own storage instead of the local
 * disk, for IRC5 controllers only. OnUpdateUi requires a module selection and backup access.
 * OnExecuteAsync reads the module's Sys attribute to choose the filter and extension, then lets
 * the user pick a path in a controller file dialog. It saves inside a Rapid mastership call with
 * the path prefixed by "ctrl:". Error handling matches SaveModuleAs, turning the same two result
 * codes into messages.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller.Commands;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using DRAVEVIOInternal.GUISupport;
using System.Windows;
using RobotStudio.Services.Rapid;
using RobotStudio.UI.Controller;
using RobotStudio.UI;

namespace RobotStudio.UI.Rapid.Commands
{
    class SaveModuleToCtrl : ControllerCommandHandlerBaseAsync
    {
        protected override Boolean OnUpdateUi(String id, ControllerObjectReference sel, RobControllerConnection conn, ref String disabledReason, ref Boolean btnChecked)
        {
            if (sel.ObjectType != ControllerObjectType.Module)
            {
                return false;
            }
            // Non-IRC5 controllers are refused here, and the helper fills disabledReason.
            if (!ControllerCommandHelper.CheckCtrlType(sel, ControllerType.IRC5, ref disabledReason))
            {
                return false;
            }
            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_BACKUP", false, true, true, out disabledReason))
            {
                return false;
            }
            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, System.Threading.CancellationToken cancellationToken)
        {
            // OnUpdateUi enables the command only for module selections, so the URL is expected to
            // carry both a task and a module name.
            RapidUrl url = (RapidUrl)sel.RelativeUrl;

            try
            {
                RobModuleAttributes attributes = await conn.Rapid.GetModuleAttributes(url.TaskName, url.ModuleName);
                bool isSysModule = attributes.HasFlag(RobModuleAttributes.Sys);
                string filter = isSysModule ? Resource.MODULE_SYS_FILES_FILTER : Resource.MODULE_MOD_FILES_FILTER;
                string ext = isSysModule ? "sys" : "mod";

                ControllerSaveFileDialog dlg = new ControllerSaveFileDialog(conn);
                dlg.SetFilter(new[] { filter });
                dlg.DefaultExtension = ext;
                // Unlike the local save dialog, the default name includes the extension; a
                // non-system module MainModule becomes "MainModule.mod".
                dlg.DefaultFileName = url.ModuleName + "." + ext;
                if (dlg.ShowDialog(UIEnvironment.MainWindow) != DialogResult.OK)
                {
                    return;
                }

                // SaveModule receives the dialog path with "ctrl:" prepended, while the log
                // message shows the path without the prefix.
                String fileName = "ctrl:" + dlg.FileName;
                Cursor.Current = Cursors.WaitCursor;
                await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
                {
                    await conn.Rapid.SaveModule(url.TaskName, url.ModuleName, fileName);
                });
                Logger.AddMessage(String.Format(Resource.MsgSaved, url.ModuleName, dlg.FileName));
            }
            catch (RobApiException ex)
            {
                // The same two controller result codes as in SaveModuleAs become error dialogs;
                // any other RobApiException is rethrown.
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
                // Restores the cursor on every exit, including the Cancel return that happens
                // before the wait cursor is set.
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
