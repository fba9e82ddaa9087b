/*
 * Keeps local copies of controller program modules under the user temp folder, and checks them
 * against the controller when it is online in Auto mode, so the user can reload or compare them.
 * The static manager holds one RapidAutoSave for each physical controller connection. It creates
 * the instance when the controller-added event fires, disposes it on removal, and routes the
 * editor's save and delete calls to it. Each task folder holds an empty marker file named
 * task.count, which carries the task's structural change count, and module files named
 * module.count.rapid and module.count.editor. The files are dropped when the counts show the
 * controller has moved past them. Every public or event-driven entry point takes one
 * per-connection semaphore, and the private helpers run under that semaphore without taking it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using ActiproSoftware.Text;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.UI.Rapid.DiffDocumentWindows;
using Window = DRAVEVIO.Robotics.RobotStudio.Environment.Window;
using DRAVEVIOInternal.GUISupport;


namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Holds only static state. Initialize must run before controllers are added, because the map
    /// is filled only by the controller-added handler.
    /// </summary>
    internal static class RapidAutoSaveManager
    {
        /// <summary>
        /// Keyed by connection. An entry exists only for a physical controller added while autosave
        /// was enabled, and the removal handler disposes its value before taking it out.
        /// </summary>
        private static Dictionary<RobControllerConnection, RapidAutoSave> _rapidAutoSaveMap = new Dictionary<RobControllerConnection, RapidAutoSave>();
        /// <summary>
        /// Set only in Initialize. Changing the option later does not attach or detach the
        /// handlers.
        /// </summary>
        public static bool AutoSaveEnabled { get; private set; }

        /** <summary>Call this before starting to run</summary>  */
        public static void Initialize()
        {
            // The option value is unboxed directly, so a missing or non-bool value throws here.
            AutoSaveEnabled = (bool)Options.GetValue("RobotStudio", "RapidEditor.AutoSave");
            if(AutoSaveEnabled)
            {
                // The four handlers are attached only when autosave is enabled. With it off the
                // map stays empty, and SaveEditorFile, SaveRapidFile and DeleteEditorFile return
                // without doing anything.
                ControllerManager.ControllerAdded += ControllerManager_ControllerAdded;
                ControllerManager.ControllerRemoved += ControllerManager_ControllerRemoved;
                RestartHandler.RestartStationController += RestartHandler_RestartStationController;
                Restore.BackupRestored += Restore_BackupRestored;
            }
        }

        /// <summary>
        /// Removes the whole autosave folder of the restored connection if that connection is
        /// tracked. The delete runs later under the instance lock and is not awaited.
        /// </summary>
        private static void Restore_BackupRestored(RobControllerConnection conn) 
        {
            if(conn == null)
                return;
            if(_rapidAutoSaveMap.TryGetValue(conn, out var autoSave))
                autoSave.DeleteAllAutoSavedFiles();//clear the files after a virtual restore
        }

        /// <summary>
        /// Only warm and cold restarts clear the files; any other mode, a null controller or an
        /// untracked connection completes with false. The task is already complete when returned
        /// because DeleteAllAutoSavedFiles is fire-and-forget, so true means only that a delete was
        /// started.
        /// </summary>
        private static Task RestartHandler_RestartStationController(ControllerObjectReference controller, RobRestartMode restartMode)
        {
            if(restartMode != RobRestartMode.Warm && restartMode != RobRestartMode.Cold)
                return Task.FromResult(false);
            var conn = controller != null ? ControllerManagerInternal.GetRobControllerConnection(controller) : null;
            if(conn == null)
                return Task.FromResult(false);
            if(_rapidAutoSaveMap.TryGetValue(conn, out var autoSave))
            {
                autoSave.DeleteAllAutoSavedFiles();
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Disposing first unsubscribes the controller callbacks, so no further events reach the
        /// instance once it leaves the map. The files on disk are kept for the next time the
        /// controller is added.
        /// </summary>
        private static void ControllerManager_ControllerRemoved(object sender, ControllerReferenceChangedEventArgs e)
        {
            var conn = e?.Controller != null ? ControllerManagerInternal.GetRobControllerConnection(e.Controller) : null;
            if(conn == null)
                return;
            if(_rapidAutoSaveMap.TryGetValue(conn, out var autoSave))
            {
                autoSave.Dispose();
                _rapidAutoSaveMap.Remove(conn);
            }
        }

        /// <summary>
        /// Async void event handler, so nothing awaits it. Any exception, including one from
        /// InitAsync, is caught and logged here. Virtual controllers never get an entry.
        /// </summary>
        private static async void ControllerManager_ControllerAdded(object sender, ControllerReferenceChangedEventArgs e)
        {
            try
            {
                RobControllerConnection conn = e?.Controller != null ? ControllerManagerInternal.GetRobControllerConnection(e.Controller) : null;
                if(conn != null && e.Controller.ControllerType == ControllerType.Physical)
                {
                    // The key check runs before the await and Add runs after it, so the entry
                    // appears only once InitAsync has subscribed and started its first
                    // synchronization.
                    if(!_rapidAutoSaveMap.ContainsKey(conn))
                    {
                        var autoSave = new RapidAutoSave();
                        await autoSave.InitAsync(e.Controller);
                        _rapidAutoSaveMap.Add(conn, autoSave);
                    }
                }
            }
            catch(Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Removes only the module's .editor files and leaves any .rapid copy. An untracked
        /// connection is ignored. Like the other routed calls, it returns before the file work is
        /// done.
        /// </summary>
        public static void DeleteEditorFile(RobControllerConnection conn, string taskName, string moduleName)
        {
            if(_rapidAutoSaveMap.TryGetValue(conn, out var autoSave))
            {
                autoSave.DeleteEditorFileAsync(taskName, moduleName);
            }
        }

        /// <summary>
        /// The draft file is named with the controller's module change count at save time, not with
        /// a count from the caller.
        /// </summary>
        public static void SaveEditorFile(RobControllerConnection conn, string taskName, string moduleName, string text)
        {
            if(_rapidAutoSaveMap.TryGetValue(conn, out var autoSave))
            {
                autoSave.SaveEditorFile(taskName, moduleName, text);
            }
        }

        /// <summary>
        /// Unlike SaveEditorFile, the caller supplies the change count used in the file name.
        /// Writing the .rapid file also removes the module's .editor draft.
        /// </summary>
        public static void SaveRapidFile(RobControllerConnection conn, string taskName, string moduleName, int moduleChangeCount, string text)
        {
            if(_rapidAutoSaveMap.TryGetValue(conn, out var autoSave))
            {
                autoSave.SaveRapidFile(taskName, moduleName, moduleChangeCount, text);
            }
        }

        /// <summary>
        /// One instance per physical controller connection. All file work under AutoSavePath goes
        /// through _autoSaveLock. The public methods are async void, so callers can neither await
        /// them nor see their errors, which are logged instead.
        /// </summary>
        internal class RapidAutoSave : IDisposable
        {
            /// <summary>
            /// Null until InitAsync runs and again after Dispose. The save paths return early when
            /// it is null.
            /// </summary>
            private RobControllerConnection _conn;
            /// <summary>
            /// Set when a synchronization was skipped because the controller was not in Auto mode,
            /// so that the next mode change retries it.
            /// </summary>
            private bool _callSyncronize;

            /** <summary>Base AutoSave folder path</summary>  */
            internal string AutoSavePath { get; private set; }

            /// <summary>
            /// With a count of one it works as a mutex across awaits. It is not reentrant: a method
            /// that holds it must call the private helpers, never another locking public method, or
            /// it would wait on itself.
            /// </summary>
            private readonly SemaphoreSlim _autoSaveLock = new SemaphoreSlim(1);
            /// <summary>
            /// Handles returned by the two controller subscriptions in InitAsync, given back in
            /// Dispose.
            /// </summary>
            private List<uint> _subscriptions = new List<uint>();

            public RapidAutoSave()
            {
            }

            /// <summary>
            /// A second call does nothing because _conn is set to null. Files on disk are not
            /// touched.
            /// </summary>
            public void Dispose()
            {
                if (_conn != null)
                {
                    _conn.TryUnsubscribe(_subscriptions);
                    _conn.ConnectionStateChanged -= _conn_ConnectionStateChanged;
                    _conn = null;
                }
            }

            /// <summary>
            /// _conn and AutoSavePath are set before subscribing, because any callback that arrives
            /// builds task paths from them. The folder is keyed by the controller's system id, so
            /// separate connections to the same system share one set of files.
            /// </summary>
            public async Task InitAsync(ControllerObjectReference ctrlRef)
            {
                _conn = ControllerManagerInternal.GetRobControllerConnection(ctrlRef);
                AutoSavePath = Path.Combine(Path.GetTempPath(), @"RobotStudio", @"AutoSave", _conn.ControllerInfo.SystemId, @"RAPID");
                // Controller program changes are routed to OnRapidChange, and operating mode
                // changes to OnModeChange.
                _subscriptions.Add(await _conn.Rapid.SubscribeOnChange(OnRapidChange));
                _subscriptions.Add(await _conn.SubscribeOnModeChange(OnModeChange));
                _conn.ConnectionStateChanged += _conn_ConnectionStateChanged;
                // Runs the first comparison of stored files against the controller. It is not
                // awaited, so InitAsync can return while the sync still waits for the lock or a
                // dialog.
                SyncronizeRAPID();
            }

            /// <summary>
            /// Any connection state change triggers a sync; SyncronizeRAPID returns early if the
            /// connection is down.
            /// </summary>
            private void _conn_ConnectionStateChanged(object sender, EventArgs e)
            {
                SyncronizeRAPID();
            }

            /// <summary>
            /// Any mode change retries a deferred sync. If the new mode is still not Auto, the sync
            /// defers again.
            /// </summary>
            private void OnModeChange(RobControllerOperatingMode mode)
            {
                if(_callSyncronize)
                {
                    SyncronizeRAPID();
                }
            }

            /// <summary>
            /// A change without a task name is ignored. A Created or Deleted task event drops that
            /// task's folder. Task and module count changes go to the handlers that update the
            /// marker and the .rapid files. Each branch starts an async void call that takes the
            /// lock by itself.
            /// </summary>
            private void OnRapidChange(RobControllerConnection conn, RobRapidChangeData data)
            {
                if(data == null || data.TaskName == null)
                    return;
                switch(data.ChangeType)
                {
                    case RobRapidChangeType.Created:
                    case RobRapidChangeType.Deleted:
                        DeleteTaskDirectoryAsync(GetFSTaskDirectory(data.TaskName));
                        break;
                    case RobRapidChangeType.TaskCount:
                        CtrlTaskChanged(data.TaskName, data.ChangeCount);
                        break;
                    case RobRapidChangeType.ModuleCount:
                        CtrlModuleChanged(data.TaskName, data.ModuleName, data.ChangeCount);
                        break;
                }
            }

            /// <summary>
            /// Locking wrapper around DeleteTaskDirectory for event callers. SyncronizeRAPID
            /// already holds the lock, so it calls the helper directly.
            /// </summary>
            public async void DeleteTaskDirectoryAsync(string taskDir)
            {
                await _autoSaveLock.WaitAsync();
                try
                {
                    DeleteTaskDirectory(taskDir);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }

            /// <summary>
            /// Removes the whole AutoSavePath tree, which covers every task of this controller.
            /// </summary>
            public async void DeleteAllAutoSavedFiles()
            {
                await _autoSaveLock.WaitAsync();
                try
                {
                    DeleteAutoSaveDir();
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }
            
            /// <summary>
            /// A draft save needs a live connection and non-null text. Otherwise it returns, and
            /// the finally block still releases the lock.
            /// </summary>
            public async void SaveEditorFile(string taskName, string moduleName, string text)
            {
                await _autoSaveLock.WaitAsync();
                try
                {
                    if(_conn == null || !_conn.IsConnected || text == null)
                        return;
                    string taskDir = GetFSTaskDirectory(taskName);//save rapidtask, structural modfiles count, if wrong the locally files will be deleted
                    // The marker is rewritten with the controller's current structural count. A
                    // draft saved now therefore passes the next sync's check that the stored count
                    // is not below the controller's.
                    int taskCC = await _conn.Rapid.GetTaskStructuralChangeCount(taskName);
                    UpdateTaskFile(taskDir, taskCC);
                    // Only older .editor files are deleted. The module's .rapid file stays, and
                    // GetAndVerifyChangedModuleFiles later chooses between the two by comparing
                    // their counts.
                    DeleteModuleFiles(taskDir, moduleName, true);
                    // The draft's count is the controller's module count at save time. Example:
                    // with the controller at 12 this writes Mod.12.editor. If Mod.10.rapid also
                    // exists and the controller is still at 12 at the next sync, the draft is
                    // chosen and compared.
                    int moduleCC = await _conn.Rapid.GetChangeCount(taskName, moduleName);
                    using(StreamWriter file = File.CreateText(Path.Combine(taskDir, $"{moduleName}.{moduleCC}.editor")))
                    {
                        file.Write(text);
                    }
                }
                catch (RobApiException)
                {
                    //the _conn is not popoer or the service RAPID fails to response
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }
            
            /// <summary>
            /// Writes whatever text and count the caller passes. The connection check is done
            /// inside UpdateModuleRapidFile.
            /// </summary>
            public async void SaveRapidFile(string taskName, string moduleName, int moduleChangeCount, string text)
            {
                await _autoSaveLock.WaitAsync();
                try
                {
                    await UpdateModuleRapidFile(taskName, moduleName, moduleChangeCount, text);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }

            /// <summary>
            /// Only the .editor draft is removed; the marker and the .rapid file stay.
            /// </summary>
            public async void DeleteEditorFileAsync(string taskName, string moduleName)
            {
                await _autoSaveLock.WaitAsync();
                try
                {
                    string taskDir = GetFSTaskDirectory(taskName);
                    DeleteModuleFiles(taskDir, moduleName, true);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }

            /// <summary>
            /// Locking wrapper for task count changes; the work is done in UpdateFSTask.
            /// </summary>
            private async void CtrlTaskChanged(string taskName, int taskChangeCount)
            {
                await _autoSaveLock.WaitAsync();
                try
                {
                    await UpdateFSTask(taskName, taskChangeCount);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }

            /// <summary>
            /// Builds the module.count.rapid name that GetChangeCountFromModuleFile parses back.
            /// That parser requires exactly three dot-separated parts, so the module name must
            /// contain no dot.
            /// </summary>
            private string GetModuleFilePath(string taskDir, string moduleName, int moduleCC)
            {
                return Path.Combine(taskDir, $"{moduleName}.{moduleCC}.rapid");
            }

            /** <summary>This should only save rapid module files that are new</summary>  */
            public async void CtrlModuleChanged(string taskName, string moduleName, int moduleCC)
            {
                // Refreshes only modules that already have a stored .rapid copy in a task with a
                // marker. It never starts a copy for a new module.
                await _autoSaveLock.WaitAsync();
                try
                {
                    string taskDir = GetFSTaskDirectory(taskName);
                    if (GetFSTaskChangeCount(taskDir) < 0)//the module was create on the fly, update after syncronization has finnished
                        return;
                    if (String.IsNullOrEmpty(GetModuleFile(taskName, moduleName, false)))//no autosaved file for the module, nothing to update
                        return;
                    if (File.Exists(GetModuleFilePath(taskDir, moduleName, moduleCC)))//the file already exists, update after syncronization has finnished
                        return;
                    // Example: with Mod.4.rapid stored and a change to count 5, Mod.5.rapid does
                    // not exist yet. The controller text is fetched and written as Mod.5.rapid,
                    // and Mod.4.rapid and any Mod.*.editor files are deleted.
                    var text = await _conn.Rapid.GetModuleText(taskName, moduleName);
                    await UpdateModuleRapidFile(taskName, moduleName, moduleCC, text);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }

            /// <summary>
            /// Compares each controller task's stored files with the controller. It holds the lock
            /// for the whole run, including the modal dialogs, so saves and event updates for this
            /// controller wait until the user answers.
            /// </summary>
            private async void SyncronizeRAPID()
            {
                await _autoSaveLock.WaitAsync();
                try
                {
                    // Cleared first so that the flag reflects only this run. It is set again below
                    // if the mode is not Auto.
                    _callSyncronize = false;
                    // When disconnected, nothing is deferred. The next connection state change
                    // starts the sync again.
                    if (!_conn.IsConnected)//not online
                        return;
                    RobControllerOperatingMode mode = await _conn.GetOperatingMode();
                    if (mode != RobControllerOperatingMode.Auto)
                    {
                        _callSyncronize = true;//wait until we are back in auto, then syncronize
                        return;
                    }
                    // Declared outside the task loop, so the newer-copy notice appears at most
                    // once per run across all tasks. The missing-module question is asked once per
                    // task.
                    bool askDiffModule = true;//Only ask once
                    // Task names come from the controller's /RAPID/ children. Stored folders for
                    // tasks the controller no longer lists are not visited.
                    IEnumerable<string> taskNames = (await _conn.TryGetChildren("/RAPID/")).Select(t => t.Name);
                    foreach (string ctrlTaskName in taskNames)
                    {
                        string taskDir = GetFSTaskDirectory(ctrlTaskName);
                        if(!Directory.Exists(taskDir))//no directory? no autosaved files
                            continue;
                        int fsTaskCC = GetFSTaskChangeCount(taskDir);
                        IEnumerable<string> fsModulesNames = GetFSModuleNames(taskDir);
                        // A folder with no parsable module files, or without a readable marker, is
                        // removed.
                        if (!(fsModulesNames.Any()) || fsTaskCC < 0)//no autosaved files
                        {
                            DeleteTaskDirectory(taskDir);
                            continue;
                        }
                        int ctrlTaskCC = await _conn.Rapid.GetTaskStructuralChangeCount(ctrlTaskName);
                        // Example: a marker T.7 with the controller at 8 deletes the folder. At 7,
                        // or with a higher stored count, the modules are compared.
                        if (fsTaskCC < ctrlTaskCC)
                        {
                            //The controller task is changed (contents of task is different as when the files was auto saved), just remove the autosave files
                            DeleteTaskDirectory(taskDir);
                        }
                        else
                        {
                            var mods = await GetCtrlTaskModules(ctrlTaskName);
                            // Copied to a list because loaded modules are appended to it, which
                            // lets their changed files reach the diff step below.
                            List<string> ctrlModules = mods.ToList();
                            // Computed before any missing module is loaded. A missing module whose
                            // .editor count is at least its .rapid count is already in this list,
                            // so if the user loads it, it also gets a diff window.
                            IEnumerable<string> changedModuleFiles = await GetAndVerifyChangedModuleFiles(ctrlTaskName, ctrlModules, fsModulesNames);
                            //Modules that are in autosaved files but missing in the controller
                            string[] missingModuleFiles = fsModulesNames.Except(ctrlModules, StringComparer.OrdinalIgnoreCase)
                                .Select(m => GetModuleFile(ctrlTaskName, m)).Where(f => !String.IsNullOrEmpty(f)).ToArray();
                            // Only modules with a parsable .rapid file count as missing.
                            // Draft-only leftovers are dropped by the empty-path filter above.
                            if (missingModuleFiles.Any())
                            {
                                //Ask if they should be loaded
                                string msg = $"{Resource.RAPIDEditorAutoSavedDetectedNoPresent}\n";
                                foreach (var missingModule in missingModuleFiles.Select(f => GetModuleNameFromFile(f)))
                                    msg += $"\n{ctrlTaskName}/{missingModule}";
                                msg += $"\n\n{Resource.RAPIDEditorAutoSavedReload}";
                                // One Yes/No answer applies to all missing modules of this task.
                                // Yes loads each one from its .rapid file; No deletes its .rapid
                                // and .editor files.
                                DialogResult loadModuleAskDlgRes = MessageBox.Show(UIEnvironment.MainWindow, msg, AppConfiguration.ApplicationName + @" : " + _conn.ControllerInfo.SystemName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                                foreach (var missingModuleFile in missingModuleFiles)
                                {
                                    string moduleName = GetModuleNameFromFile(missingModuleFile);
                                    if (loadModuleAskDlgRes == DialogResult.Yes)
                                    {//Load the missing modules
                                        // A failed load leaves the module's files in place and
                                        // keeps the module out of ctrlModules, so no diff is
                                        // opened for it.
                                        if (await EnsureCtrlModule(ctrlTaskName, missingModuleFile))
                                            ctrlModules.Add(moduleName);
                                    }
                                    else
                                    {
                                        DeleteModuleFiles(taskDir, moduleName);
                                    }
                                }
                            }
                            //Changes in Both - controller and autosave
                            if (changedModuleFiles.Any())
                            {
                                //Open a diff window - ctrl vs autosave
                                foreach (var changedModuleFile in changedModuleFiles)
                                {//handle only equal named modules that has the same path
                                    string moduleName = GetModuleNameFromFile(changedModuleFile);
                                    // Changed files of modules that are still missing are skipped
                                    // here, whether the user answered No or the load failed. The
                                    // name test ignores case.
                                    if (ctrlModules.Contains(moduleName, StringComparer.OrdinalIgnoreCase))
                                    {
                                        if (askDiffModule)
                                        {
                                            askDiffModule = false;
                                            MessageBox.Show(UIEnvironment.MainWindow, Resource.RAPIDEditorAutoSavedDetectedMoreRecent, AppConfiguration.ApplicationName + @" : " + _conn.ControllerInfo.SystemName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                        }
                                        // Awaited one at a time, so diff windows open in sequence.
                                        await OpenDiffWindow(ctrlTaskName, changedModuleFile);
                                    }
                                }
                            }
                        }
                    }//foreach
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                finally
                {
                    _autoSaveLock.Release();
                }
            }

            /// <summary>
            /// Load a missng module from an autosave file
            /// </summary>
            /// <param name="taskName">Name of the controller task where the module will be loaded</param>
            /// <param name="moduleFile">Full path of the autosave file</param>
            /// <returns>Success</returns>
            private async Task<bool> EnsureCtrlModule(string taskName, string moduleFile)
            {
                // Returns false when the file is gone, when the load yields no module name, or
                // when an exception is thrown before the load succeeds.
                bool res = false;
                try
                {
                    if(!File.Exists(moduleFile))//file should exists, but to be save
                        return res;
                    string moduleName = null;
                    // The load runs while the Edit mastership is held. The lambda sets moduleName
                    // and res, and both are read after the call returns. The name comes from the
                    // load result, not from the file name.
                    await _conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Edit, async () =>
                       {
                           moduleName = (await _conn.Rapid.LoadModuleFile(taskName, moduleFile, false)).Item1;
                           res = !String.IsNullOrEmpty(moduleName);
                       });
                    if(!res)
                        return res;//The module could not be loaded
                    //The module is loaded, if the editor is not open, open an editor window
                    var editorWin = GetEditorWindow(taskName, moduleName);
                    // An editor window is opened only if none shows this module for this task. A
                    // failure while opening it is logged, and res stays true because the module is
                    // already loaded.
                    if(editorWin == null)
                    {
                        //Open an editor windows with the autosaved modulename
                        string moduleUrl = $"/RAPID/{taskName}/{moduleName}";
                        await RapidEditorPresenter.OpenFromUrl(_conn, moduleUrl, true);
                    }                    
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return res;
            }


            /// <summary>
            /// Deletes the entire tree. Errors are logged rather than thrown, so the locking caller
            /// still releases the semaphore.
            /// </summary>
            private void DeleteAutoSaveDir()
            {
                try
                {
                    if (Directory.Exists(AutoSavePath))
                    {
                        Directory.Delete(AutoSavePath, true);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
            }

            /// <summary>
            /// Recursive delete of one task folder, including its marker. Errors are logged, not
            /// thrown.
            /// </summary>
            private void DeleteTaskDirectory(string taskDir)
            {
                try
                {
                    if (Directory.Exists(taskDir))
                    {
                        Directory.Delete(taskDir, true);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
            }

            /// <summary>
            /// When a ctrl task is modified, the fs task is updated (deleted if not needed)
            /// when the task is changed in the controller, we remove all modules in the controller that are not part of the controller task
            /// this will only be called when a task is changed, when we are sure the task exists
            /// </summary>
            /// <param name="taskName">Ctrl task name</param>
            /// <param name="taskCC">Contol task change counter</param>
            private async Task UpdateFSTask(string taskName, int taskCC)
            {
                // Runs on a controller task count change. It keeps only the stored modules the
                // controller still has, and updates the marker.
                try
                {
                    string taskDir = GetFSTaskDirectory(taskName);
                    if(GetFSTaskChangeCount(taskDir) < 0)//The task don't exist in fs, the module only changed because the modified filename was wrong
                        return;//The task should now be updated after everything has been syncronized
                    //get ctrl task module names
                    IEnumerable<string> ctrlModuleNames = await GetCtrlTaskModules(taskName);
                    //compare module names and remove the missing modules in controller
                    IEnumerable<string> fsModuleNames = GetFSModuleNames(taskDir);
                    // The comparison ignores case, so a stored Mod and a controller MOD are the
                    // same module. Example: stored {A, B} and controller {A, C} give {B} to
                    // delete.
                    IEnumerable<string> delModuleNames = fsModuleNames.Except(ctrlModuleNames, StringComparer.OrdinalIgnoreCase);
                    // If no stored module is left on the controller, the whole folder goes, marker
                    // included, so no bare marker remains.
                    if(!fsModuleNames.Except(delModuleNames).Any())//no modules left? just remove the dir so nothing is left in the dir
                    {
                        DeleteTaskDirectory(taskDir);
                        return;
                    }
                    // Otherwise the marker moves to the new count, so the remaining files pass the
                    // next sync's count check. Example: with stored {A, B} and controller {A}, the
                    // marker becomes T.taskCC and B's .rapid and .editor files are deleted.
                    UpdateTaskFile(taskDir, taskCC);
                    foreach (string moduleName in delModuleNames)
                    {
                        DeleteModuleFiles(taskDir, moduleName);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
            }

            /// <summary>
            /// Whatever the pattern returns, a file whose name does not parse as module.count.ext
            /// gives an empty name and is filtered out, which also drops the marker. Distinct
            /// merges a module's .rapid and .editor entries. On error the result is empty.
            /// </summary>
            private IEnumerable<string> GetFSModuleNames(string taskDir)
            {
                List<string> moduleNames = new List<string>();
                try
                {
                    if(Directory.Exists(taskDir))
                        moduleNames = Directory.GetFiles(taskDir, "*.*.*", SearchOption.TopDirectoryOnly).Select(f => GetModuleNameFromFile(f)).Where(m => !String.IsNullOrEmpty(m)).Distinct().ToList();
                }
                catch(Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return moduleNames;
            }

            /** <summary>Get all modulenames in a ctrl task</summary>  */
            private async Task<IEnumerable<string>> GetCtrlTaskModules(string taskName)
            {
                // Returns an empty list if the fetch throws. Otherwise it is a lazy projection
                // over the fetched children, read again each time it is enumerated.
                IEnumerable<string> moduleNames = Enumerable.Empty<string>();
                try
                {
                    IEnumerable<RobObjectInfo> modules = await _conn.TryGetChildren($"/RAPID/{taskName}");
                    moduleNames = modules.Select(m => m.Name);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return moduleNames;
            }

            /// <summary>
            /// Returns the full path of the module's stored .rapid file, or its .editor file when
            /// editorFile is set. It returns null when the folder is missing, no file matches, or
            /// the last file in sort order has no parsable count.
            /// </summary>
            private string GetModuleFile(string taskName, string moduleName, bool editorFile = false)
            {
                string moduleFile = null;
                try
                {
                    string taskDir = GetFSTaskDirectory(taskName);
                    if (!Directory.Exists(taskDir))
                        return moduleFile;
                    string mfstr = moduleName + (editorFile ? ".*.editor" : ".*.rapid");
                    // Sorted with UIServices.NaturalOrderSorter and the last entry taken, so when
                    // several counts exist, the one that sorts last wins. Each write deletes older
                    // files first, so usually only one exists.
                    IOrderedEnumerable<string> files = Directory.GetFiles(taskDir, mfstr, SearchOption.TopDirectoryOnly).OrderBy(f => f, UIServices.NaturalOrderSorter);
                    if (GetChangeCountFromModuleFile(files.LastOrDefault()) > -1)
                        moduleFile = files.LastOrDefault();
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return moduleFile;
            }

            /// <summary>
            /// Creates the task folder if needed and replaces every task.* file with an empty
            /// task.taskCC marker; the count exists only in the file name. A marker that fails to
            /// delete stays, and GetFSTaskChangeCount then reads whichever one sorts last.
            /// </summary>
            private void UpdateTaskFile(string taskDir, int taskCC)
            {
                if (!Directory.Exists(taskDir))
                {
                    Directory.CreateDirectory(taskDir);
                }
                var taskName = Path.GetFileName(taskDir);
                //Remove old taskfile(s)
                foreach(var taskFile in Directory.GetFiles(taskDir, taskName + ".*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        File.Delete(taskFile);
                    }
                    catch { }
                }
                //Save new taskfile
                using (File.Create(Path.Combine(taskDir, $"{taskName}.{taskCC}"))) { }
            }

            /** <summary>Get change count in fs from module file</summary>  */
            private int GetChangeCountFromModuleFile(string moduleFile)
            {
                // Returns -1 for a null, empty or malformed name. Example: Mod.12.rapid gives 12,
                // Mod.x.rapid gives -1 through TryParse, and a name with only one dot gives -1.
                int moduleCC = -1;
                try
                {
                    if (String.IsNullOrEmpty(moduleFile))
                        return moduleCC;
                    var fileParts = Path.GetFileName(moduleFile).Split('.');
                    if (fileParts.Length != 3)
                        return -1;//Filename format is not correct, there is a change count but when there can not be more than two dots in the filename
                    // The extension test ignores case. With any other extension, a digit-only
                    // middle part is still parsed, so Mod.3.bak gives 3 and Mod.-1.bak gives -1.
                    if (!fileParts.Last().Equals("rapid", StringComparison.OrdinalIgnoreCase)
                     && !fileParts.Last().Equals("editor", StringComparison.OrdinalIgnoreCase)) 
                    {
                        // Files with another extension get no count when their middle part
                        // holds a non-digit.
                        if(fileParts[1].Any(c => c < '0' || c > '9'))
                            return moduleCC;
                    }
                    if (!Int32.TryParse(fileParts[1], out moduleCC))
                        moduleCC = -1;
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return moduleCC;
            }

            /** <summary>Get change count of stored taskdir</summary>  */
            private int GetFSTaskChangeCount(string taskDir)
            {
                // A result of -1, meaning the folder or marker is missing or the count does not
                // parse, tells the sync and change handlers that a folder has no valid marker.
                // Example: T_ROB1.7 gives 7.
                int taskCC = -1;
                try
                {
                    if (!Directory.Exists(taskDir))
                        return taskCC;
                    var taskName = Path.GetFileName(taskDir);
                    IOrderedEnumerable<string> files = Directory.GetFiles(taskDir, taskName + ".*", SearchOption.TopDirectoryOnly).OrderBy(f => f, UIServices.NaturalOrderSorter);
                    if (!files.Any())
                        return taskCC;
                    // Takes the file that sorts last. UpdateTaskFile normally leaves only one
                    // marker.
                    var fileParts = Path.GetFileName(files.Last()).Split('.');
                    // A two-part name goes straight to TryParse. A name with more parts is parsed
                    // only if its second part is all digits.
                    if (fileParts.Length != 2)
                    {
                        // A marker with extra dots gets no count when its second part holds a
                        // non-digit.
                        if(fileParts[1].Any(c => c < '0' || c > '9'))
                            return taskCC;//Filename format is not correct, there is a change count but when there can not be more than two dots in the filename
                    }
                    if (!Int32.TryParse(fileParts[1], out taskCC))
                        taskCC = -1;
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return taskCC;
            }

            /** <summary>Get modulename from modulefile</summary>  */
            private string GetModuleNameFromFile(string filePath)
            {
                // The module name is the text before the first dot. It is returned only when the
                // file name parses with a count; otherwise callers get an empty string and filter
                // it out.
                string moduleName = "";
                try
                {
                    if (GetChangeCountFromModuleFile(filePath) > -1)
                        moduleName = Path.GetFileName(filePath).Split('.')[0];
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return moduleName;
            }

            /** <summary>Wrapper to get the full fs path to a specifid ctrl task</summary>  */
            private string GetFSTaskDirectory(string taskName)
            {
                // Task names are used as folder names unchanged.
                return Path.Combine(AutoSavePath, taskName);
            }

            /// <summary>
            /// After this runs, module.moduleCC.rapid is the module's only stored file. It returns
            /// without writing when disconnected or when text is null.
            /// </summary>
            private async Task UpdateModuleRapidFile(string taskName, string moduleName, int moduleCC, string text)
            {
                try
                {
                    if(_conn == null || !_conn.IsConnected || text == null)
                        return;
                    // The marker takes the controller's current structural count, so it matches
                    // the controller at the time of writing.
                    int taskCC = await _conn.Rapid.GetTaskStructuralChangeCount(taskName);
                    string taskDir = GetFSTaskDirectory(taskName);//save rapidtask, structural modfiles count, if wrong the locally files will be deleted
                    UpdateTaskFile(taskDir, taskCC);
                    // Removes both the older .rapid files and any .editor draft before writing.
                    DeleteModuleFiles(taskDir, moduleName);
                    using (StreamWriter file = File.CreateText(GetModuleFilePath(taskDir, moduleName, moduleCC)))
                    {
                        file.Write(text);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
            }


            /// <summary>
            /// Deletes every module.*.editor or module.*.rapid file in the folder. A failed delete
            /// of one file is ignored, so the others are still attempted.
            /// </summary>
            private void DeleteModuleFiles(string taskDir, string moduleName, bool editorFile)
            {
                try
                {
                    if (!Directory.Exists(taskDir))
                        return;
                    string mfstr = moduleName + (editorFile ? ".*.editor" : ".*.rapid");
                    foreach (var file in Directory.GetFiles(taskDir, mfstr, SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { }//delete or nor delete, that is the question
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
            }

            /// <summary>
            /// Removes both kinds of stored file for the module.
            /// </summary>
            private void DeleteModuleFiles(string taskDir, string moduleName)
            {
                 DeleteModuleFiles(taskDir, moduleName, false);
                 DeleteModuleFiles(taskDir, moduleName, true);
            }

            /// <summary>
            /// Check that modulefile is newer than existing ctrl module
            /// </summary>
            /// <param name="taskName">Ctrl task</param>
            /// <param name="ctrlModuleNames">Ctrl module names</param>
            /// <param name="fsModuleNames">Fs files module names</param>
            /// <returns>Module files to diff</returns>
            private async Task<IEnumerable<string>> GetAndVerifyChangedModuleFiles(string taskName, IEnumerable<string> ctrlModuleNames, IEnumerable<string> fsModuleNames)
            {
                List<string> moduleFiles = new List<string>();
                try
                {
                    foreach (var fsModuleName in fsModuleNames)
                    {
                        string fsModuleFile = GetModuleFile(taskName, fsModuleName);
                        int fsModuleCC = GetChangeCountFromModuleFile(fsModuleFile);
                        // A module with no parsable .rapid file is skipped, even if it has an
                        // .editor draft.
                        if (fsModuleCC < 0)
                            continue;
                        string moduleEditorFile = GetModuleFile(taskName, fsModuleName, true);
                        int moduleEditorCC = GetChangeCountFromModuleFile(moduleEditorFile);
                        // The draft counts as the newer copy when its count is at least the .rapid
                        // count. With no draft, moduleEditorCC is -1 and the .rapid file is used.
                        bool useEditorFile = (fsModuleCC <= moduleEditorCC);
                        if(ctrlModuleNames.Contains(fsModuleName))
                        {
                            //get changecount
                            int ctrlModuleCC = await _conn.Rapid.GetChangeCount(taskName, fsModuleName);
                            // A module on the controller is returned only if the chosen file is
                            // not older than the controller: a draft when the controller count is
                            // at most the draft's, a .rapid copy when the controller count is
                            // below its own. Example: with Mod.5.rapid, no draft and the
                            // controller at 4, it is added; at 5 it is not.
                            if(useEditorFile)
                            {
                                if(ctrlModuleCC <= moduleEditorCC)
                                    moduleFiles.Add(moduleEditorFile);
                            }
                            else if(ctrlModuleCC < fsModuleCC)
                            {
                                moduleFiles.Add(fsModuleFile);
                            }
                        }
                        else if(useEditorFile)
                        {
                            // A module that is not on the controller is returned here only through
                            // its draft. A .rapid-only copy is handled as missing by the caller
                            // instead.
                            moduleFiles.Add(moduleEditorFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
                return moduleFiles;
            }

            private TextEditorWindow GetEditorWindow(string taskName, string moduleName)
            {
                // Only text editors of this connection are checked. A match needs both the
                // document id and the task name to be equal, ignoring case.
                foreach(var rot in UIEnvironment.Windows.OfType<RapidControllerTextEditorWindow>().Where(w => w.Connection == _conn).ToArray())
                {
                    var doc = rot?.SyntaxEditor?.Document;
                    if(doc != null && String.Equals(moduleName, doc.GetDocumentId(), StringComparison.OrdinalIgnoreCase)
                        && String.Equals(taskName, rot.TaskName, StringComparison.OrdinalIgnoreCase))
                    {
                        return rot;
                    }
                }
                return null;
            }

            private async Task OpenDiffWindow(string taskName, string moduleFile)
            {
                try
                {
                    if(!File.Exists(moduleFile))//just a saftey check
                        return;
                    // When no editor is open for the module, one is opened from the controller and
                    // its text is replaced with the stored file. When an editor is already open,
                    // its current text is used and the file is not read.
                    string moduleName = GetModuleNameFromFile(moduleFile);
                    var editorWIN = GetEditorWindow(taskName, moduleName);
                    var doc = editorWIN?.SyntaxEditor?.Document;
                    if (editorWIN == null)
                    {
                        //Open an editor windows with the autosaved modulename
                        string moduleUrl = $"/RAPID/{taskName}/{moduleName}";
                        editorWIN = await RapidEditorPresenter.OpenFromUrl(_conn, moduleUrl, true);
                        var moduleText = File.ReadAllText(moduleFile);
                        doc = editorWIN.SyntaxEditor.Document;
                        doc.SetText(moduleText);
                    }
                    // Set in both cases. The document's current text is then compared with its
                    // controller snapshot.
                    doc.IsModified = true;
                    var controllerAfter = doc.CurrentSnapshot.GetText(LineTerminator.Newline);
                    var controllerBefore = doc.GetControllerSnapshot().GetText(LineTerminator.Newline);
                    var autoSavedCaption = string.Format(Resource.CompareAutoSavedFormat, doc.GetDocumentId());
                    var controllerCaption = string.Format(Resource.CompareControllerFormat, doc.GetDocumentId());
                    Cursor.Current = Cursors.WaitCursor;
                    // The controller text is passed first, as the before side, and the editor text
                    // as the after side. The wait cursor covers only building and setting up the
                    // window.
                    DiffFileWindow diffFileWindow = new DiffFileWindow(controllerCaption, autoSavedCaption, controllerBefore, controllerAfter, DiffTextType.PlainText);
                    diffFileWindow.SetCategoryToCompare();
                    Cursor.Current = Cursors.Default;
                    // The diff window is added and made active, so it appears in front of the
                    // editor it compares.
                    UIEnvironment.Windows.Add(diffFileWindow);
                    Window.ActiveWindow = diffFileWindow;
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                }
            }
                        
        }//RapidAutoSave
    }//RapidAutoSaveManager
}
