/*
 * Drives the controller's Rapid spy profiler through four command ids: start, stop, analyze and
 * browse. Per-system state lives in _systems, which entries join when a controller is added and
 * leave when it is removed. OnUpdateUi reads that state so that only commands fitting it are
 * enabled. Starting adds one event-log handler per controller, which stops the spy on two specific
 * messages. Stop, Analyze and Browse end in Analyze, which gets a local copy of the spy file,
 * opens or reuses the connection's profiler window and loads the data.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Controller.Commands;
using RobotStudio.UI.Rapid.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RobotStudio.UI.Rapid.Commands
{
    class RapidProfiler : ControllerCommandHandlerBaseAsync
    {
        public RapidProfiler()
        {
            // Subscribes for each instance and never unsubscribes, so ControllerManager's events
            // keep the instance referenced.
            ControllerManager.ControllerAdded += ControllerManager_ControllerAdded;
            ControllerManager.ControllerRemoved += ControllerManager_ControllerRemoved;
        }


        private void ControllerManager_ControllerAdded(object sender, ControllerReferenceChangedEventArgs e)
        {
            try
            {
                var systemData = new SystemData();
                // The spy file name starts from the options value, and later Start dialogs replace
                // it for each system.
                systemData.SpyFileName = (string)Options.GetValue("RobotStudio", "RapidProfiler.SpyFileName");

                // We also store a last used FileName (in case the users wants to use Browse/Start)
                _systems[e.Controller.SystemIdString] = systemData;
            }
            catch (Exception exc)
            {
                // A failure here is only logged; the system then has no entry, so every profiler
                // command stays disabled for it.
                ApplicationLogger.LogException(exc);
            }
        }

        /// <summary>
        /// This is async void, so the try/catch below is what keeps an exception from escaping to
        /// the synchronization context.
        /// </summary>
        private async void ControllerManager_ControllerRemoved(object sender, ControllerReferenceChangedEventArgs e)
        {
            // State is dropped before the unsubscribe, so the system's commands are disabled even
            // if unsubscribing fails.
            _systems.Remove(e.Controller.SystemIdString);
            if (_eventHandlers.ContainsKey(e.Controller))
            {
                try
                {
                    var elog = await e.Controller.RobControllerConnection.GetRetained().EventLog;
                    // The stored delegate is the same instance that was added at start, which -=
                    // needs in order to remove it.
                    elog.MessageAdded -= _eventHandlers[e.Controller];
                    _eventHandlers.Remove(e.Controller);
                }
                catch (Exception exc)
                {
                    ApplicationLogger.LogException(exc);
                }
            }
        }

        private async void elog_MessageAdded(ControllerObjectReference ctrl, RobRetainedEventLogMessage msg)
        {
            try
            {
                SystemData systemData = null;
                // Acts only while this system is marked active and the message has domain 2 and
                // number 179 or 192.
                if (_systems.TryGetValue(ctrl.SystemIdString, out systemData) && systemData.Activated && (msg.Message.Domain == 2) &&
                    (msg.Message.Number == 179 || msg.Message.Number == 192)
                    )
                {
                    // Cleared before the first await, so a second matching message that arrives
                    // during the stop does not stop the spy again.
                    systemData.Activated = false;

                    await ctrl.RobControllerConnection.Mastership.ExecuteWithResourceAsync(
                        RobMastershipResource.Rapid, async () =>
                        {
                            await ctrl.RobControllerConnection.Rapid.StopRapidSpy();
                        });

                    DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new LogMessage(Resource.RAPID_PROFILER_STOPPED_MEMORY_LOW, LogMessageSeverity.Warning));

                    // Analysis runs automatically only when the AutoAnalyze option is set.
                    if ((bool)Options.GetValue("RobotStudio", "RapidProfiler.AutoAnalyze"))
                        await Analyze(ctrl, systemData.SpyFileName);
                }
            }
            catch (Exception exc)
            {
                ApplicationLogger.LogException(exc);
            }
        }


        protected override bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked)
        {
            // Only Start and Stop require mastership in the availability check.
            bool needMastership = (id == "RapidProfilerStart") || (id == "RapidProfilerStop");

            if (!ControllerCommandHelper.CheckCtrlAvailability(conn, null, needMastership, true, true, out disabledReason))
                return false;

            // A null task collection in the retained data disables every profiler command.
            if (conn.GetRetained().Rapid.Tasks == null) // Rapid Spy available?
                return false;


            SystemData systemData = null;
            // No entry means ControllerAdded did not record this system, so no profiler command is
            // enabled.
            if (!_systems.TryGetValue(sel.SystemIdString, out systemData))
                return false;

            switch (id)
            {
                case "RapidProfilerStart":
                    // Start also requires the controller to pass CheckCtrlVersion with 5 and 14,
                    // which may fill in the disabled reason.
                    if (!ControllerCommandHelper.CheckCtrlVersion(conn, 5, 14, ref disabledReason))
                        return false;
                    // Start and Analyze are available only while inactive, Stop only while active,
                    // and Browse in either state.
                    return !systemData.Activated;
                case "RapidProfilerStop":
                    return systemData.Activated;
                case "RapidProfilerAnalyze":
                    return !systemData.Activated;
                case "RapidProfilerBrowse":
                    return true;
            }

            return false;
        }



        protected override async Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken)
        {
            SystemData systemData = null;
            if (!_systems.TryGetValue(sel.SystemIdString, out systemData))
                return;

            switch (id)
            {
                case "RapidProfilerStart":
                    // With AlwaysAsk set the user can edit the name, and Cancel returns before
                    // anything is subscribed or started.
                    if ((bool)Options.GetValue("RobotStudio", "RapidProfiler.SpyFileName.AlwaysAsk"))
                    {
                        RapidSpyFileName ctrl = new RapidSpyFileName(conn);
                        ctrl.FileName = systemData.SpyFileName;

                        if (DialogBox.Show(ctrl) == DialogResult.Cancel)
                            return;

                        systemData.SpyFileName = ctrl.FileName;
                    }

                    // One handler is kept per controller root, and later starts reuse it.
                    if (!_eventHandlers.ContainsKey(sel.Root))
                    {
                        var elog = await conn.GetRetained().EventLog;
                        // The lambda captures the root, so the handler knows which system raised
                        // the message.
                        Action<RobRetainedEventLogMessage> handler = (msg) => elog_MessageAdded(sel.Root, msg);
                        _eventHandlers[sel.Root] = handler;
                        elog.MessageAdded += handler;
                    }

                    // Marked active before the spy starts, so UI updates during the await already
                    // enable Stop.
                    systemData.Activated = true;

                    await conn.Mastership.ExecuteWithResourceAsync(
                        RobMastershipResource.Rapid, async () =>
                        {
                            // The prefix is added when passed to the controller only; for example,
                            // a stored "spy.log" is sent as "ctrl:spy.log".
                            await conn.Rapid.StartRapidSpy("ctrl:" + systemData.SpyFileName);
                        });

                    DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(string.Format(Resource.RapidProfilerStarted, sel.Root));

                    break;
                case "RapidProfilerStop":
                    // Cleared before the await, so the event-log handler ignores matching messages
                    // while the stop runs.
                    systemData.Activated = false;
                    await conn.Mastership.ExecuteWithResourceAsync(
                        RobMastershipResource.Rapid, async () =>
                        {
                            await conn.Rapid.StopRapidSpy();
                        });

                    if ((bool)Options.GetValue("RobotStudio", "RapidProfiler.AutoAnalyze"))
                        await Analyze(sel.Root, systemData.SpyFileName);
                    break;
                case "RapidProfilerAnalyze":
                    await Analyze(sel.Root, systemData.SpyFileName);
                    break;
                case "RapidProfilerBrowse":
                    // Allow to browse for local files in RobotStudio, or controller files on controller directly...
                    if (conn.ControllerInfo.Type == RobCtrlType.Virtual)
                    {
                        // For a virtual controller the file is picked from the local system
                        // folder, starting in its HOME directory.
                        var dlg = new ShellOpenFileDialog();
                        dlg.InitialDirectory = System.IO.Path.Combine(conn.ControllerInfo.VCSystemPath, "HOME");
                        dlg.AddPlaces(conn.ControllerInfo.VCSystemPath);
                        dlg.SetFilter(Resource.SPY_FILE_FILTER, Resource.AllFilesFilter);
                        if (dlg.ShowDialog(UIEnvironment.MainWindow) == DialogResult.OK)
                        {
                            await Analyze(sel.Root, dlg.FileName);
                        }
                    }
                    else
                    {
                        // Remote controller connection
                        ControllerOpenFileDialog dlg = new ControllerOpenFileDialog(conn);
                        // For other controllers the dialog lists files on the controller through
                        // the connection.
                        dlg.SetFilter(Resource.SPY_FILE_FILTER, Resource.AllFilesFilter);

                        if (dlg.ShowDialog(UIEnvironment.MainWindow) == DialogResult.OK)
                        {
                            await Analyze(sel.Root, dlg.FileName);
                        }
                    }

                    break;
            }
        }



        private async Task Analyze(ControllerObjectReference ctrl, string fileName)
        {
            // Set only when a downloaded temporary file has to be removed after loading.
            bool deleteFile = false;
            var conn = ctrl.RobControllerConnection;

            // Download the specified file (only if not a virtual controller)
            // - Simplify: Just check the / and \ characters to differentiate...
            string localFile;
            // A backslash marks a local path whatever the controller type; for example,
            // "D:\logs\spy.log" is loaded in place and passed on as "spy.log".
            if (fileName.Contains('\\'))
            {
                // Local file, but filename always used below...
                localFile = fileName;
                fileName = Path.GetFileName(fileName);
            }
            else if (conn.ControllerInfo.Type == RobCtrlType.Virtual)
            {
                // Virtual controller: 
                // HOME-relative path
                localFile = Path.Combine(conn.ControllerInfo.VCSystemPath, "HOME", fileName);
                // A missing file is logged, and no window is opened.
                if (!File.Exists(localFile))
                {
                    DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage("Log file does not exist");
                    return;
                }
            }
            else
            {
                // Real controller: Use file transfer into own controller
                localFile = Path.GetTempFileName();

                // This assume an absolute path
                // - This will probably always be HOME filse anyway, so trying to get the system directory is pretty weird anyway..
                if( !fileName.Contains('/') )
                    fileName = "(HOME$)/" + fileName;

                try
                {
                    // A bare name such as "spy.log" has become "(HOME$)/spy.log" and is downloaded
                    // into the temporary file.
                    await conn.FileTransfer.GetFile(fileName, localFile);
                }
                catch (Exception)
                {
                    // GetTempFileName has already created an empty file, so a failed download
                    // deletes it before returning.
                    File.Delete(localFile);
                    DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage("Log file does not exist");
                    return;
                }
                // The last '/' segment becomes the short name; for example, "(HOME$)/spy.log"
                // gives "spy.log".
                fileName = fileName.Split('/').Last();
                deleteFile = true; // We have to delete it later, since the editor wants to open it
            }

            // Keeps one profiler window per connection: an open one is reused, otherwise a new one
            // is registered for the controller root.
            var window = UIEnvironment.Windows
                .Where(w => w.Control is RAPIDProfilerCtrl && ((RAPIDProfilerCtrl)w.Control).ControllerConnection == conn)
                .FirstOrDefault();

            if (window == null)
            {
                window = new DocumentWindow(null, new RAPIDProfilerCtrl(ctrl.RobControllerConnection));
                ControllerWindowManager.AddControllerWindow(window, ctrl.Root, Resource.RapidProfiler);
            }
            // The window is made active before LoadData starts.
            DocumentWindow.ActiveDocumentWindow = (DocumentWindow)window;

            try
            {
                // LoadData receives both the local path to read and the short file name.
                await ((RAPIDProfilerCtrl)window.Control).LoadData(localFile, fileName);
            }
            finally
            {
                // Only the downloaded temp file is deleted, also when loading fails; local and
                // virtual controller files are kept, and delete failures are ignored.
                if (deleteFile)
                {
                    try
                    {
                        File.Delete(localFile);
                    }
                    catch 
                    {
                    }
                }
            }
        }

        private class SystemData
        {
            /// <summary>
            /// True while this command treats the spy as running on the system; it decides which of
            /// Start, Stop and Analyze are enabled.
            /// </summary>
            public bool Activated;
            /// <summary>
            /// Last name used for the system; it is sent with the "ctrl:" prefix on start and
            /// passed to Analyze after a stop.
            /// </summary>
            public string SpyFileName;
        }

        /// <summary>
        /// Keyed by controller root; holds the delegate added to that controller's event log so
        /// that it can be removed later.
        /// </summary>
        Dictionary<ControllerObjectReference, Action<RobRetainedEventLogMessage>> _eventHandlers = new Dictionary<ControllerObjectReference, Action<RobRetainedEventLogMessage>>();
        /// <summary>
        /// Keyed by SystemIdString; entries exist only for controllers recorded by ControllerAdded.
        /// </summary>
        Dictionary<string, SystemData> _systems = new Dictionary<string, SystemData>();

    }
}
