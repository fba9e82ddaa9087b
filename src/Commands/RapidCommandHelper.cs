using System;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.Services.Rapid;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.UI.Rapid.Commands
{
    static class RapidCommandHelper
    {
        // Returns the selected task (taskName)
        // Only valid for the .../RAPID/T_ROB1 nodes, won't work on .../RAPID/T_ROB1/SomeModule
        public static bool GetSelectedTask(ControllerObjectReference sel, bool checkExecState, out string taskName)
        {
            string disabledReason = null;
            return GetSelectedTask(sel, checkExecState, out taskName, ref disabledReason);
        }
        /// <summary>
        /// Resolves the task from a /RAPID/ URL, or falls back to the only task when exactly one
        /// exists; with several tasks and no RAPID URL it fails.
        /// </summary>
        public static bool GetSelectedTask(ControllerObjectReference sel, bool checkExecState, out string taskName, ref string disabledReason)
        {
            taskName = null;

            var tasks = sel.Root.RobControllerConnection.GetRetained().Rapid.Tasks;

            if (sel.RelativeUrl.StartsWith("/RAPID/"))
            {
                taskName = new RapidUrl(sel.RelativeUrl).TaskName;
            }
            else if (tasks.Count() == 1)
            {
                // Select first available
                taskName = tasks.First().Name;
            }

            if (taskName == null)
                return false;

            if (checkExecState)
            {
                // Check if task is running
                var task = tasks[taskName];
                // A task name missing from the retained list is not treated as running, so the
                // check passes.
                if ((task != null) && (task.ExecutionState == RobExecutionState.Running))
                {
                    disabledReason = Resource.DisabledReason_TaskStateRunning;
                    return false;
                }
            }


            return true;

        }

        // Get the selected module (either enitre module or .mod .sys .pack file selected)
        public static bool GetSelectedModuleName(ControllerObjectReference sel, out string moduleName)
        {
            moduleName = null;

            var tasks = sel.Root.RobControllerConnection.GetRetained().Rapid.Tasks;

            if (sel.RelativeUrl.StartsWith("/RAPID/"))
            {
                // Extract ModuleName from: RelativeUrl="RAPID/T_ROB1/Module10"
                moduleName = new RapidUrl(sel.RelativeUrl).ModuleName;
            }
            else if (tasks.Count() == 1)
            {
                // A module file of the only task is selected: the module is named by the file
                moduleName = System.IO.Path.GetFileNameWithoutExtension(sel.RelativeUrl);
            }

            if (moduleName == null)
                return false;

            return true;
        }

        /// <summary>
        /// Builds a fresh open or save dialog whose places include backup folders, the controller
        /// HOME folder and the user project folder.
        /// </summary>
        public static ShellFileDialog CreateProgramFileDialog(string notice, string filter, string defaultExtension, bool saveDialog, string systemFolder)
        {
            // Create a path to controller HOME directory (that may or may not exist)
            string controllerHome = null;
            if (!string.IsNullOrEmpty(systemFolder))
                controllerHome = System.IO.Path.Combine(systemFolder, "HOME");

            // Each time we create a new dialog we have to recreate all places (like javac)
            ShellFileDialog fdlg = (!saveDialog) ? (ShellFileDialog)new ShellOpenFileDialog() : new ShellSaveFileDialog();

            if (!string.IsNullOrEmpty(notice))
                fdlg.AddControl(new DialogLabel(notice));

            if (!string.IsNullOrEmpty(defaultExtension))
                fdlg.DefaultExt = defaultExtension;

            // Case-insensitive prefix match decides whether the system lives inside the active
            // solution, which selects the backup folder set.
            bool isInSolution = !string.IsNullOrEmpty(DRAVEVIO.Robotics.RobotStudio.Solution.ActiveSolutionFolder) &&
                !string.IsNullOrEmpty(systemFolder) &&
                systemFolder.StartsWith(DRAVEVIO.Robotics.RobotStudio.Solution.ActiveSolutionFolder, StringComparison.OrdinalIgnoreCase);

            fdlg.InitialDirectory = AppConfiguration.GetLastUsedPath("Program", AppConfiguration.GetDocumentFolder(FolderType.BackupHome, isInSolution));
            fdlg.SetFilter(filter);

            fdlg.AddPlaces(AppConfiguration
                .GetDocumentFolders(FolderType.BackupHome, isInSolution).ToArray());

            // Allow to browse these two as well...
            fdlg.AddPlaces(controllerHome, AppConfiguration.UserProjectDirectory);

            return fdlg;
        }

    }

}
