using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using RobotStudio.Services.Rapid.Language;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RobotStudio.Resources;

namespace RobotStudio.UI.Rapid.Commands
{
    /// <summary>
    /// Loads a program into the selected task from a local file or from the controller file system,
    /// replacing the existing program after confirmation.
    /// </summary>
    class LoadProgram: ControllerCommandHandlerBaseAsync
    {
        /// <summary>
        /// The "from controller" variant is only allowed on the station manager controller type;
        /// both variants need a resolvable task that is not running.
        /// </summary>
        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            // Disable just this item when connected to a remote controller
            if (id == "ProgramLoadProgramFromCtrl")
            {
                if (!ControllerCommandHelper.CheckCtrlType(sel, ControllerType.StationManager, ref disabledReason))
                    return false;
            }

            // Check that we can determine which task (if any task is running then we are still ok here...)
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out var _, ref disabledReason))
                return false;

            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, "UAS_RAPID_LOADPROGRAM", true, true, true, out disabledReason))
                return false;

            return true;
        }

        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
        {
            if (!RapidCommandHelper.GetSelectedTask(sel, true, out var taskName))
                return;

            // Only non-system modules count as an existing program, so a task holding just SysMod
            // modules loads without asking.
            if ((await conn.GetChildren($"/RAPID/{taskName}")).Any(m => m.Type != "SysMod") &&
                ShellTaskDialog.ShowQuestionYesNo(Resource.PROGRAM_MODULE_EXISTS) == DialogResult.No)
            {
                return;
            }

            // Get the file to load, either from local or controller filesystem
            string fileName = null;
            // Stays null for the controller-file variant, so the wait loop below then ends on its
            // first check because the current table differs from null.
            RapidSymbolTable symTableBefore = null;

            if (id == "ProgramLoadProgram")
            {
                var dlg = RapidCommandHelper.CreateProgramFileDialog(
                    Resource.LoadProgramNotice,
                    Resource.FILTER_PGF + "|" + Resource.FILTER_PRG,
                    string.Empty, false, conn.ControllerInfo.VCSystemPath);

                if (dlg.ShowDialog(UIEnvironment.MainWindow) != DialogResult.OK)
                    return;
                AppConfiguration.SetLastUsedPath("Program", Path.GetDirectoryName(dlg.FileName));

                // Save current symbol table reference
                // - Symbols might be added by the new program, which means a new table will be returned
                // - Only need this tricks for the StaCtrl controller, since symbols are independent for each task. And we don't wanna simulate/upload files
                if (sel.IsStationController && (bool)Options.GetValue("RobotStudio", "Program.ShowSyncDialogAfterLoad"))
                    symTableBefore = ControllerSymbolManager.GetTaskContext(conn, taskName).SymbolTable;

                fileName = dlg.FileName;
            }
            else if (id == "ProgramLoadProgramFromCtrl")
            {
                var dlg = new ControllerOpenFileDialog(conn);

                var fileLabel = new Label()
                {
                    AutoSize = true,
                    Margin = new Padding(0, 3, 3, 3),
                    Text = Resource.LoadProgramNotice
                };
                dlg.AddControls(fileLabel);

                dlg.SetFilter(Resource.FILTER_PGF, Resource.FILTER_PRG);

                if (dlg.ShowDialog(UIEnvironment.MainWindow) != DialogResult.OK)
                    return;
                // The "ctrl:" prefix marks the path as a controller file system path rather than a
                // local one.
                fileName = $"ctrl:{dlg.FileName}";
            }


            // Loading needs the RAPID mastership resource; the extension check is
            // case-insensitive, so ".PRG" also takes the S4 path.
            await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
            {
                // S4 programs require different calls
                if (Path.GetExtension(fileName).ToLowerInvariant() == ".prg")
                    await conn.Rapid.LoadS4Program(taskName, fileName);
                else
                    await conn.Rapid.LoadProgram(taskName, fileName, RobRapidLoadMode.Replace, true);
            });


            // Sync module changes back to station?
            if (sel.IsStationController && (bool)Options.GetValue("RobotStudio", "Program.ShowSyncDialogAfterLoad"))
            {
                // We can't trust the active task symbols to be updated here, so create a new one and wait until the symbol table has changed
                var taskCtx = ControllerSymbolManager.GetTaskContext(conn, taskName);

                // 500 polls of 20 ms give at most 10 seconds; on timeout the sync command still
                // runs with whatever table is current.
                for (int i=0; i<500; ++i) // Max 10 seconds...
                {
                    if (!ReferenceEquals(taskCtx.SymbolTable, symTableBefore))
                        break;
                    await Task.Delay(20);
                }

                // Execute the "ControllerSyncToStation" command
                CommandBarButton cmd = CommandBarButton.FromID("ControllerSyncToStation");
                // The sync command may not be registered, in which case nothing happens.
                cmd?.Execute();
            }
        }


    }
}
