/*
 * Hosts an editor for one RAPID module of one task on a connected controller, and keeps its text,
 * editability and auto-save files in step with the controller. Initialize loads the module text
 * and records the controller's change count as a baseline. It then hooks connection, mastership,
 * execution-state and task-change notifications, each of which re-evaluates read-only state or
 * reloads, closes or re-tags the window. Pending edits are pushed through the static ApplyChanges,
 * which is reached from the Apply command, before RAPID execution or simulation starts, and before
 * write access is released. Closing unhooks everything Initialize attached and removes the
 * auto-save file.
 */
namespace RobotStudio.UI.Rapid {
    using DRAVEVIO.Robotics.RobotStudio.Controllers;
    using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
    using DRAVEVIO.Robotics.RobotStudio.Environment;
    using DRAVEVIO.Robotics.RobotStudio.UI;
    using DRAVEVIOInternal.GUISupport;
    using ActiproSoftware.Text;
    using RobotStudio.API.Internal;
    using RobotStudio.Resources;
    using RobotStudio.Services.RobApi;
    using RobotStudio.Services.Rapid;
    using RobotStudio.Services.Rapid.Language;
    using RobotStudio.Services.Systems;
    using RobotStudio.UI.Rapid.DiffDocumentWindows;
    using RobotStudio.UI.Rapid.RapidDataEditor;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Forms;
    using System.Windows.Input;

    public class RapidControllerTextEditorWindow : TextEditorWindow {
        /// <summary>
        /// Every controller query and event hook goes through this connection, and handlers compare
        /// incoming connections against it to ignore other controllers.
        /// </summary>
        private readonly RobControllerConnection _conn;
        /// <summary>
        /// Re-entrancy guard: while UpdateReadOnlyStateAsync is awaiting, overlapping calls from
        /// Idle, key presses and events return at once instead of running in parallel.
        /// </summary>
        private bool _readOnlyStateUpdating;
        /// <summary>
        /// Created only when auto-save is enabled during Initialize; Closed uses null to decide
        /// whether to stop it and delete the auto-saved file.
        /// </summary>
        private System.Windows.Forms.Timer _autoSaveTimer;
        /// <summary>
        /// Controller change count recorded at load and after each successful apply, -1 until
        /// Initialize reads it; task-change notifications and reconnects compare against it to tell
        /// the window's own applies from outside changes.
        /// </summary>
        private int _lastApplyChangeCount = -1;
        /// <summary>
        /// Subscription ids from SubscribeOnTaskChange, released together when the window closes.
        /// </summary>
        private List<uint> _subscriptions = new List<uint>();

        /// <summary>
        /// Only stores the connection; TaskName, the document and all event hooks are set up by
        /// Initialize, which must be awaited before the window is used.
        /// </summary>
        public RapidControllerTextEditorWindow(RobControllerConnection conn) : base(new RapidTextEditorLanguage()) {
            this._conn = conn;
        }

        public RobControllerConnection Connection => this._conn;

        public string TaskName { get; private set; }

        /// <summary>
        /// Runs once for the type, so releasing write access on any controller first offers to
        /// apply the edits of every modified editor on that controller.
        /// </summary>
        static RapidControllerTextEditorWindow() {
            RobotStudio.UI.Controller.Commands.ReleaseWriteAccess.BeforeExecute = BeforeReleaseWriteAccess;
        }

        /// <summary>
        /// TaskName is set first because UpdatePersistentData and GetChangeCount use it, and the
        /// document must exist before GetChangeCount reads its document id.
        /// </summary>
        internal async System.Threading.Tasks.Task Initialize(RapidUrl moduleUrl) {
            this.TaskName = moduleUrl.TaskName;
            // Tabs of real (non-virtual) controllers get the alternate tab colour.
            if(this._conn.ControllerInfo.Type == RobCtrlType.Real) {
                this.AlternateTabColor = true;
            }

            await this.UpdatePersistentData(moduleUrl.ModuleName);
            var doc = (ICodeDocument)await ControllerSymbolManager.GetTaskContext(this._conn,
                moduleUrl.TaskName).OpenDocumentFromController(moduleUrl.ModuleName);
            this.SetDocument((IEditorDocument)doc);

            // Baseline change count; later compared in TaskChangeCallback and after a reconnect.
            int lastApplyChangeCount = await this._conn.Rapid.GetChangeCount(this.TaskName, this.SyntaxEditor.Document!.GetDocumentId());
            this._lastApplyChangeCount = lastApplyChangeCount;
            this._conn.ConnectionStateChanged += this._conn_ConnectionStateChanged;
            this._conn.GetRetained().State.MastershipChanged += this._conn_MastershipChanged;
            this._conn.GetRetained().Rapid.ControllerExecutionStateChanged +=
                this._conn_ControllerExecutionStateChanged;
            this._conn.GetRetained().Rapid.TaskExecutionStateChanged += this.Rapid_TaskExecutionStateChanged;
            this._conn.GetRetained().State.ControllerStateChanged += this._conn_ControllerStateChanged;

            // The returned id is kept so TextEditorWindow_Closed can unsubscribe it.
            this._subscriptions.Add(await this._conn.Rapid.SubscribeOnTaskChange(this.TaskName, TaskChangeCallback));
            // First evaluation of read-only state; later ones come from events and the Idle
            // handler.
            await this.UpdateReadOnlyStateAsync();
            ControllerManager.ControllerRemoved += this.ControllerManager_ControllerRemoved;

            UIEnvironment.Idle += this.RapidControllerTextEditorWindow_Idle;
            RapidDebugger.StartingExecution += this.BeforeRapidStart;

            // Stores the controller snapshot with its change count once, then every 30000 ms (30
            // s) AutoSave writes the editor text if it is modified.
            if(RapidAutoSaveManager.AutoSaveEnabled) {
                RapidAutoSaveManager.SaveRapidFile(this._conn, moduleUrl.TaskName, moduleUrl.ModuleName, this._lastApplyChangeCount, doc?.GetControllerSnapshot()?.GetText(LineTerminator.CarriageReturnNewline));
                this._autoSaveTimer = new System.Windows.Forms.Timer();
                this._autoSaveTimer.Interval = 30000;
                this._autoSaveTimer.Tick += (s, e) => this.AutoSave();
                this._autoSaveTimer.Start();
            }
        }

        /// <summary>
        /// Returns no-cancel for a null reference or connection; otherwise applies all modified
        /// editors of that controller with a Cancel button offered, and only Cancel stops the
        /// release.
        /// </summary>
        private static async System.Threading.Tasks.Task<CancelEventArgs>
            BeforeReleaseWriteAccess(ControllerObjectReference ctrlObjRef) {
            var cancelArgs = new CancelEventArgs(false);
            if(ctrlObjRef == null || ctrlObjRef.RobControllerConnection == null) {
                return cancelArgs;
            }

            var result = await ApplyChanges(EditorManagement.GetControllerModifiedEditors(ctrlObjRef.RobControllerConnection).OfType<RapidControllerTextEditorWindow>(), true);
            return new CancelEventArgs(result == DialogResult.Cancel);
        }

        /// <summary>
        /// Each window registers this handler, but it acts only for its own connection, applying
        /// every modified editor on it; Cancel stops execution from starting.
        /// </summary>
        async System.Threading.Tasks.Task<CancelEventArgs> BeforeRapidStart(RobControllerConnection conn) {
            var cancelArgs = new CancelEventArgs(false);
            if(this._conn != conn) {
                return cancelArgs;
            }

            var result = await ApplyChanges(EditorManagement.GetControllerModifiedEditors(conn).OfType<RapidControllerTextEditorWindow>(), true);
            return new CancelEventArgs(result == DialogResult.Cancel);
        }

        /// <summary>
        /// Re-evaluates read-only state, then, when the document is still read-only and the key
        /// produces text, tells the user why, in the same order of checks as
        /// UpdateReadOnlyStateAsync. Being async void, it logs its own exceptions.
        /// </summary>
        protected override async void SyntaxEditor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            base.SyntaxEditor_PreviewKeyDown(sender, e);
            try {
                await this.UpdateReadOnlyStateAsync();
                // Editable document: the key is left for normal editing.
                if(!this.SyntaxEditor.Document!.IsReadOnly) {
                    return;
                }

                if(e.Handled) {
                    return;
                }

                // a key was pressed....
                if(MapVirtualKey((uint)KeyInterop.VirtualKeyFromKey(e.Key), 2) == 0) {
                    // ...but not a key that produces text
                    return;
                }

                if(this._conn.GetRetained().State.ControllerState == RobControllerState.SystemFailure) {
                    MessageBox.Show(UIEnvironment.MainWindow, Resource.DisabledReason_SystemFailureState,
                        AppConfiguration.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if(!this._conn.GetRetained().State.HasGrant("UAS_RAPID_EDIT")) {
                    ShellTaskDialog.ShowInfoMessage(Resource.UasGrantMissing);
                    return;
                }

                // Without edit mastership under a manual policy, asks whether to request write
                // access; Yes runs the request command without awaiting it.
                if(!this._conn.GetRetained().State.HasMaster(RobMastershipResource.Edit) && this._conn.Mastership.Policy == RobMastershipPolicy.Manual) {
                    if(MessageBox.Show(UIEnvironment.MainWindow, Resource.QuestionRequestWriteAccess,
                        AppConfiguration.ApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes) {
                        _ = CommandBarButton.FromID("ControllerRequestWriteAccess").Execute();
                    }
                } else if(this._conn.GetRetained().Rapid.Tasks[this.TaskName].ExecutionState ==
                          RobExecutionState.Running) {
                    MessageBox.Show(UIEnvironment.MainWindow,
                        Resource.DisabledReason_TaskStateRunning, AppConfiguration.ApplicationName,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// This override is synchronous, so it blocks on ApplyChanges through PumpingResult; a
        /// Cancel answer cancels the simulator start.
        /// </summary>
        public override void OnSimulatorStarting(CancelEventArgs e) {
            var result = ApplyChanges(EditorManagement.GetControllerModifiedEditors(this._conn).OfType<RapidControllerTextEditorWindow>(),
                true).PumpingResult();
            e.Cancel = result == DialogResult.Cancel;
        }

        /// <summary>
        /// Returns Ignore and applies nothing when there are no editors, or when any editor has no
        /// connection or is read-only. With exactly one editor on a stopped task it first tries a
        /// partial apply; if that fails or does not apply, it asks again and applies full text for
        /// each editor. A No or Cancel answer is returned as is. Afterwards it checks the program
        /// of each affected task and returns Yes.
        /// </summary>
        internal static async System.Threading.Tasks.Task<DialogResult>
            ApplyChanges(IEnumerable<RapidControllerTextEditorWindow> editors, bool msgBoxBtnCancel) {
            if(editors == null || editors.Count() == 0) {
                return DialogResult.Ignore;
            }

            if(editors.Any(w => w.Connection == null || w.SyntaxEditor.IsDocumentReadOnly)) {
                return DialogResult.Ignore;
            }

            // Brings the RAPID tab and the first editor forward when the backstage view or an
            // unrelated ribbon tab is showing, so the prompts appear in context.
            if(UIEnvironment.BackstageVisible ||
                !(UIEnvironment.ActiveRibbonTab.Id == "RAPID" || UIEnvironment.ActiveRibbonTab.Id == "Controller")) {
                UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
                DocumentWindow.ActiveDocumentWindow = editors.First();
                UIEnvironment.BackstageVisible = false;
            }

            // True when any editor's task is Stopped; this selects the partial-apply attempt and
            // the program-pointer warning.
            bool stateStopped = editors.Any(w => w.Connection.GetRetained().Rapid.Tasks[w.TaskName].ExecutionState == RobExecutionState.Stopped);
            bool check = false;

            // Example: one editor on a stopped task of a real controller shows Yes/No/Cancel (or
            // Yes/No when msgBoxBtnCancel is false); on Yes, a successful partial apply sets check
            // so the second prompt is skipped.
            if(stateStopped && editors.Count() == 1) {
                // Virtual controllers are applied without asking.
                var dialogResult = editors.First()._conn.ControllerInfo.Type != RobCtrlType.Virtual
                    ? msgBoxBtnCancel
                        ? Messages.MessageBoxQuestionYesNoCancel(Resource.AskApplyChanges)
                        : ShellTaskDialog.ShowQuestionYesNo(Resource.AskApplyChanges)
                    : DialogResult.Yes;
                if(dialogResult != DialogResult.Yes) {
                    return dialogResult;
                }

                check = await editors.First().InternalApplyChanges(false);
            }

            if(!check) {
                string msg = stateStopped
                    ? Resource.AskApplyChangesAndLoseProgramPointer
                    : Resource.AskApplyChanges;
                // Asks only if at least one editor is on a non-virtual controller; otherwise
                // proceeds as Yes.
                var dialogResult = editors.Any(e => e.Connection.ControllerInfo.Type != RobCtrlType.Virtual)
                    ? msgBoxBtnCancel
                        ? Messages.MessageBoxQuestionYesNoCancel(msg)
                        : ShellTaskDialog.ShowQuestionYesNo(msg)
                    : DialogResult.Yes;

                if(dialogResult != DialogResult.Yes) {
                    return dialogResult;
                }

                // Full-text apply for every editor, awaited one after another.
                foreach(RapidControllerTextEditorWindow editor in editors) {
                    check = await editor.InternalApplyChanges(true);
                }
            }

            // Groups by connection and task so each task is checked once; for example, two open
            // modules of the same task lead to a single CheckProgram call. Errors from a check are
            // swallowed so the remaining tasks are still checked.
            var connections = editors.Select(w => w.Connection).Distinct();
            foreach(var conn in connections) {
                var taskNames = editors.Where(w => w.Connection == conn).Select(w => w.TaskName).Distinct();
                foreach(var taskName in taskNames) {
                    try {
                        _ = await RapidDebugManager.CheckProgram(conn, taskName, false, true);
                    } catch {}
                }
            }

            return DialogResult.Yes;
        }

        /// <summary>
        /// Returns true only when the task context reports a change count; any exception yields
        /// false without logging. On success it records the new count and makes the applied text
        /// the unmodified baseline.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> InternalApplyChanges(bool setFullText) {
            int? lastApplyChangeCount = null;
            try {
                var doc = this.SyntaxEditor.Document;
                lastApplyChangeCount = await doc!.RapidTaskContext().ApplyChangesToController(doc, setFullText);
                if(lastApplyChangeCount.HasValue) {
                    this._lastApplyChangeCount = lastApplyChangeCount.Value;
                    // Clearing undo and IsModified makes the applied text the document's new clean
                    // state, so IsDirty turns false.
                    doc.UndoHistory.Clear();
                    doc.IsModified = false;

                    // Data editor windows are told the module was saved so they can pick up the
                    // new module content.
                    foreach(RapidDataEditorWindow window in UIEnvironment.Windows
                        .OfType<RapidDataEditorWindow>()) {
                        window.OnEditorSaved(doc.RapidTaskContext(), doc.GetDocumentId());
                    }

                    // Stores the controller snapshot with the new change count as the auto-save
                    // reference.
                    RapidAutoSaveManager.SaveRapidFile(this._conn, this.TaskName, doc.GetDocumentId(), this._lastApplyChangeCount, doc?.GetControllerSnapshot()?.GetText(LineTerminator.CarriageReturnNewline));
                }
            } catch {}

            return lastApplyChangeCount.HasValue;
        }

        /// <summary>
        /// Removes this module's editor auto-save file; called from Closed only when the auto-save
        /// timer exists.
        /// </summary>
        private void DeleteAutoSaved() {
            try {
                var doc = this.SyntaxEditor?.Document;
                if(doc == null) {
                    return;
                }

                RapidAutoSaveManager.DeleteEditorFile(this._conn, this.TaskName, doc.GetDocumentId());
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Timer callback: only a modified, editable document is written. Errors are logged and do
        /// not stop later ticks.
        /// </summary>
        private void AutoSave() {
            try {
                var doc = this.SyntaxEditor?.Document;
                if(doc == null || !doc.IsModified || doc.IsReadOnly) {
                    return;
                }

                string text = doc.CurrentSnapshot.GetText(LineTerminator.CarriageReturnNewline);
                RapidAutoSaveManager.SaveEditorFile(this._conn, this.TaskName, doc.GetDocumentId(), text);
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Closes this window when its own controller is removed from the manager.
        /// </summary>
        private void ControllerManager_ControllerRemoved(object sender,
            ControllerReferenceChangedEventArgs e) {
            var conn = e.Controller.RobControllerConnection;
            if(this._conn == conn) {
                this.Close();
            }
        }

        /// <summary>
        /// Only the active document window re-evaluates on idle, which keeps idle-time controller
        /// queries to one window.
        /// </summary>
        private void RapidControllerTextEditorWindow_Idle(object sender, EventArgs e) {
            if(this == DocumentWindow.ActiveDocumentWindow) {
                this.UpdateReadOnlyState();
            }
        }

        /// <summary>
        /// Example: task "T_ROB1" and module "Main" give the caption "T_ROB1/Main".
        /// </summary>
        public void SetCaption(string taskName, string moduleName) {
            this.Caption = $"{taskName}/{moduleName}";
        }

        /// <summary>
        /// Example: system id "s1", task "T_ROB1", module "Main" give "S1/RAPID/T_ROB1/MAIN";
        /// upper-casing makes tags equal for names that differ only in case.
        /// </summary>
        public void SetTag(string taskName, string moduleName) {
            this.Tag = $"{this._conn.ControllerInfo.SystemId}/RAPID/{taskName}/{moduleName}"
                .ToUpperInvariant();
        }

        /// <summary>
        /// Save to file is disabled here; edits reach the controller through the apply command.
        /// </summary>
        protected override void TextEditorWindow_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e) {
            base.TextEditorWindow_UpdateCommandUI(sender, e);
            switch(e.Id) {
                case "FileSave":
                    e.Enabled = false;
                    break;
            }
        }

        /// <summary>
        /// Apply is enabled only when IsDirty (modified and not read-only); comparison needs a live
        /// connection to read the controller text.
        /// </summary>
        internal void OnUpdateCommandUI(UpdateCommandUIEventArgs e) {
            switch(e.Id) {
                case "RapidModuleApply":
                    e.Enabled = this.IsDirty;
                    break;

                case "RapidCompareEditorWithModule":
                    e.Enabled = this._conn.IsConnected;
                    break;
            }
        }

        /// <summary>
        /// The command's CompletionTask is set to the started operation; RobApiException caught
        /// here is logged with the command id and controller type.
        /// </summary>
        internal void OnExecuteCommand(ExecuteCommandEventArgs e) {
            try {
                switch(e.Id) {
                    case "RapidModuleApply":
                        e.CompletionTask = ApplyChanges(Enumerable.Repeat(this, 1), false);
                        break;
                    case "RapidCompareEditorWithModule":
                        e.CompletionTask = this.CompareEditorWithModule();
                        break;
                }
            } catch(RobApiException ex) {
                RobApiLogger.LogRobApiException(e.Id, this._conn.ControllerInfo.Type, ex);
            }
        }

        /// <summary>
        /// Left side is the module text on the controller, right side the editor's current text.
        /// The wait cursor is set only after the controller text has been read.
        /// </summary>
        private async System.Threading.Tasks.Task CompareEditorWithModule() {
            string moduleName = this.SyntaxEditor.Document!.GetDocumentId();
            string leftText = await this._conn.Rapid.GetModuleText(this.TaskName, moduleName);
            string caption = string.Format(Resource.CompareControllerVersion, moduleName);
            string rightText = this.SyntaxEditor.Document.CurrentSnapshot.Text;
            string captionEditor = string.Format(Resource.CompareEditorVersion, moduleName);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            var win = new DiffFileWindow(caption, captionEditor, leftText, rightText, DiffTextType.Module);
            win.SetCategoryToCompare();
            UIEnvironment.Windows.Add(win);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Ignores notifications during system failure. Any change type other than a module delete
        /// first looks the module up, and the window closes if the module was deleted or is no
        /// longer found.
        /// </summary>
        private async void TaskChangeCallback(RobRapidChangeData change) {
            try {
                if(this._conn.GetRetained().State.ControllerState == RobControllerState.SystemFailure) {
                    return;
                }

                var doc = this.SyntaxEditor.Document;
                string moduleName = doc!.GetDocumentId();
                bool close = change.ChangeType == RobRapidChangeType.ModuleDelete;
                if(!close) {
                    var module =
                        await this._conn.Rapid.GetSymbol(
                            (string)new RapidUrl("RAPID", this.TaskName, moduleName));
                    close = module == null;
                }

                if(close) {
                    this.Close();
                    return;
                }

                bool reloadUI = false;
                switch(change.ChangeType) {
                    // A module update only refreshes tag and caption, and only when there are no
                    // local edits.
                    case RobRapidChangeType.ModuleUpdate:
                        if(!doc.IsModified) {
                            this.SetTag(this.TaskName, moduleName);
                            this.SetCaption(this.TaskName, moduleName);
                        }

                        break;

                    case RobRapidChangeType.RoutineDelete:
                        reloadUI = true;
                        break;

                    // Reloads only for this module (case-insensitive) and only when the count
                    // differs from this window's last apply. Example: after an apply recorded 42,
                    // a notification with 42 is ignored and one with 43 reloads.
                    case RobRapidChangeType.RoutineUpdate:
                        if(string.Compare(moduleName, change.ModuleName, true) == 0 &&
                            change.ChangeCount != this._lastApplyChangeCount) {
                            reloadUI = true;
                        }
                        break;
                }

                if(reloadUI) {
                    // Local edits are discarded only if the user agrees; No keeps the editor text
                    // unchanged.
                    if(!doc.IsModified || ShellTaskDialog.ShowQuestionYesNo(Resource.AskDiscardChanges) ==
                        DialogResult.Yes) {
                        string text = await this._conn.Rapid.GetModuleText(this.TaskName, moduleName);
                        // The caret position is carried over the text replacement.
                        var position = this.SyntaxEditor.Caret.Position;
                        doc.SetText(text);
                        this.SyntaxEditor.Caret.Position = position;
                        // so that diff markers are not shown for the new text
                        doc.SetControllerSnapshotToCurrent();
                        var ctx = doc.RapidTaskContext();
                        if(ctx != null) {
                            // Breakpoints are refreshed against the reloaded text when a task
                            // context exists.
                            await ctx.UpdateBreakpoints();
                        }
                    }
                }
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Ignores other connections. Any mastership change re-evaluates read-only state; a change
        /// of Edit mastership while it is available also syncs persistent data, logging failures
        /// only once.
        /// </summary>
        private async void _conn_MastershipChanged(RobControllerConnection conn,
            RobMastershipResource resource) {
            if(conn != this._conn) {
                return;
            }

            try {
                await this.UpdateReadOnlyStateAsync();
                if(resource == RobMastershipResource.Edit && this._conn.GetRobServices().MastershipAvailable(RobMastershipResource.Edit)) {
                    try {
                        await this.UpdatePersistentData(this.SyntaxEditor.Document!.GetDocumentId());
                    } catch(Exception ex) {
                        _ = ApplicationLogger.LogExceptionOnce(ex);
                    }
                }
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for synchronous callers (Idle, ControllerStateChanged) that logs
        /// exceptions.
        /// </summary>
        private async void UpdateReadOnlyState() {
            try {
                await UpdateReadOnlyStateAsync();
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// The document is editable only when all checks pass: connected, no system failure, edit
        /// mastership held or a non-manual policy, the grant present, the task found and not
        /// running. Each early return or exception leaves readOnly true, and finally applies it. A
        /// call made while another is running returns without touching the state.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateReadOnlyStateAsync() {
            if(this._readOnlyStateUpdating) {
                return;
            }

            this._readOnlyStateUpdating = true;
            bool readOnly = true;
            try {
                if(!this._conn.IsConnected) {
                    return;
                }

                // Waits for the retained Rapid initialization before reading controller and task
                // state.
                await this._conn.GetRetained().Rapid.InitializeTask;
                if(this._conn.GetRetained().State.ControllerState == RobControllerState.SystemFailure) {
                    return;
                }

                if(!this._conn.GetRetained().State.HasMaster(RobMastershipResource.Edit) && this._conn.Mastership.Policy == RobMastershipPolicy.Manual) {
                    return;
                }

                if(!this._conn.GetRetained().State.HasGrant("UAS_RAPID_EDIT")) {
                    return;
                }

                if(this._conn.GetRetained().Rapid.Tasks[this.TaskName] == null) {
                    return;
                }

                if(this._conn.GetRetained().Rapid.Tasks[this.TaskName].ExecutionState ==
                    RobExecutionState.Running) {
                    return;
                }

                readOnly = false;
            } catch(Exception ex) {
                _ = ApplicationLogger.LogExceptionOnce(ex);
            } finally {
                var doc = this.SyntaxEditor?.Document;
                if(doc != null){
                    doc.IsReadOnly = readOnly;
                }
                this._readOnlyStateUpdating = false;
            }
        }

        /// <summary>
        /// Undoes the hooks from Initialize: static handlers, the task-change subscriptions, then
        /// the connection and retained-state handlers. Execution-state handlers are removed inside
        /// a try so a failure there is logged and the rest of the cleanup still runs.
        /// </summary>
        protected override void TextEditorWindow_Closed(object sender, EventArgs e) {
            base.TextEditorWindow_Closed(sender, e);
            ControllerManager.ControllerRemoved -= this.ControllerManager_ControllerRemoved;
            UIEnvironment.Idle -= this.RapidControllerTextEditorWindow_Idle;
            RapidDebugger.StartingExecution -= this.BeforeRapidStart;
            if(this._subscriptions.Count > 0) {
                _ = this._conn.TryUnsubscribe(this._subscriptions.ToArray());
                this._subscriptions.Clear();
            }

            this._conn.ConnectionStateChanged -= this._conn_ConnectionStateChanged;
            this._conn.GetRetained().State.MastershipChanged -= this._conn_MastershipChanged;
            this._conn.GetRetained().State.ControllerStateChanged -= this._conn_ControllerStateChanged;
            try {
                this._conn.GetRetained().Rapid.ControllerExecutionStateChanged -=
                    this._conn_ControllerExecutionStateChanged;
                this._conn.GetRetained().Rapid.TaskExecutionStateChanged -= this.Rapid_TaskExecutionStateChanged;
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }

            // Stopping the timer and deleting the auto-save file means a closed window leaves no
            // auto-saved editor text behind.
            if(this._autoSaveTimer != null) {
                this._autoSaveTimer.Stop();
                this._autoSaveTimer.Dispose();
                this._autoSaveTimer = null;
                this.DeleteAutoSaved();
            }
        }

        /// <summary>
        /// On connect, re-attaches the execution handlers removed on disconnect, then closes the
        /// window if the controller's change count no longer equals the last one recorded. A failed
        /// read also closes the window, because close starts true; ProductionMode, NoFile and
        /// NotFound errors still close it but are not logged. During system failure the check is
        /// skipped.
        /// </summary>
        private async void _conn_ConnectionStateChanged(object sender, EventArgs e) {
            try {
                await this.UpdateReadOnlyStateAsync();
                if(this._conn.IsConnected) {
                    try {
                        this._conn.GetRetained().Rapid.ControllerExecutionStateChanged +=
                            this._conn_ControllerExecutionStateChanged;
                        this._conn.GetRetained().Rapid.TaskExecutionStateChanged += this.Rapid_TaskExecutionStateChanged;
                    } catch(Exception ex) {
                        _ = ApplicationLogger.LogException(ex);
                    }

                    if(this._conn.GetRetained().State.ControllerState != RobControllerState.SystemFailure) {
                        bool close = true;
                        try {
                            int lastApplyChangeCount = await this._conn.Rapid.GetChangeCount(this.TaskName, this.SyntaxEditor.Document!.GetDocumentId());
                            close = this._lastApplyChangeCount != lastApplyChangeCount;
                        } catch(RobApiException ex) {
                            if(ex.RobHResult != (int)RobApiResult.ProductionMode &&
                                ex.RobHResult != (int)RobApiResult.NoFile &&
                                ex.RobHResult != (int)RobApiResult.NotFound) {
                                _ = ApplicationLogger.LogException(ex);
                            }
                        } catch(Exception ex) {
                            _ = ApplicationLogger.LogException(ex);
                        }

                        if(close) {
                            this.Close();
                        }
                    }
                } else {
                    this._conn.GetRetained().Rapid.ControllerExecutionStateChanged -=
                        this._conn_ControllerExecutionStateChanged;
                    this._conn.GetRetained().Rapid.TaskExecutionStateChanged -=
                        this.Rapid_TaskExecutionStateChanged;
                }
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Lets the window close unless the user cancels. Unmodified documents close silently. The
        /// module lookup and applies block with Result and PumpingResult instead of awaiting, so
        /// those steps complete within the handler.
        /// </summary>
        protected override async void TextEditorWindow_Closing(object sender, CancelEventArgs e) {
            e.Cancel = false;
            try {
                var doc = this.SyntaxEditor.Document;
                if(doc == null || !doc.IsModified) {
                    return;
                }

                UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
                UIEnvironment.BackstageVisible = false;
                DocumentWindow.ActiveDocumentWindow = this;

                // True only when connected, not in system failure, and the module still exists on
                // the controller; otherwise the user is offered a save to file.
                bool symbolExists = false;
                if(this._conn.IsConnected &&
                    this._conn.GetRetained().State.ControllerState != RobControllerState.SystemFailure) {
                    try {
                        var module =
                            this._conn.Rapid.GetSymbol((string)new RapidUrl("RAPID", this.TaskName, doc.GetDocumentId())).Result;
                        symbolExists = module != null;
                    } catch {}
                }

                if(symbolExists && !this.SyntaxEditor.IsDocumentReadOnly) {
                    await this._conn.GetRetained().Rapid.InitializeTask;
                    bool stateStopped = this._conn.GetRetained().Rapid.Tasks[this.TaskName].ExecutionState ==
                        RobExecutionState.Stopped;
                    bool check = false;

                    // Same two-step flow as ApplyChanges: on a stopped task a partial apply is
                    // tried first. No closes without applying, and Cancel keeps the window open.
                    if(stateStopped) {
                        var dialogResult = Messages.MessageBoxQuestionYesNoCancel(Resource.AskApplyChangesBeforeClose);
                        if(dialogResult != DialogResult.Yes) {
                            e.Cancel = dialogResult == DialogResult.Cancel;
                            return;
                        }

                        check = this.InternalApplyChanges(false).PumpingResult();
                    }

                    if(!check) {
                        var dialogResult = Messages.MessageBoxQuestionYesNoCancel(
                            stateStopped
                                ? Resource.AskApplyChangesAndLoseProgramPointer
                                : Resource.AskApplyChanges);
                        if(dialogResult != DialogResult.Yes) {
                            e.Cancel = dialogResult == DialogResult.Cancel;
                            return;
                        }

                        check = this.InternalApplyChanges(true).PumpingResult();
                        // A failed full apply keeps the window open.
                        e.Cancel = !check;
                    }
                } else {
                    // Module missing on the controller or document read-only: Yes saves the text
                    // to a file, No closes without saving.
                    DialogResult dialogResult = ShellTaskDialog.ShowMessage(Resource.AskSaveToFile,
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.None);

                    if(dialogResult != DialogResult.Yes) {
                        e.Cancel = dialogResult == DialogResult.Cancel;
                        return;
                    }

                    await this.Save();
                }
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Skips the module named "#SYS". Persistent data is synced only while the controller is
        /// executing, with Edit mastership taken for the call; errors are logged.
        /// </summary>
        private async System.Threading.Tasks.Task UpdatePersistentData(string moduleName) {
            if(moduleName == "#SYS") {
                return;
            }

            if(this._conn.GetRetained().Rapid.ControllerExecutionState == RobControllerExecutionState.Running) {
                try {
                    await this._conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Edit, async () => {
                        _ = await this._conn.Rapid.TrySyncPers(this.TaskName, moduleName);
                    });
                } catch(Exception ex) {
                    _ = ApplicationLogger.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Read-only state is re-evaluated only for this task (case-insensitive). Persistent data
        /// sync runs for a state change of any task, when Edit mastership is available and the
        /// debugger is not executing.
        /// </summary>
        private async void Rapid_TaskExecutionStateChanged(RobControllerConnection conn,
            string taskName) {
            try {
                if(string.Compare(this.TaskName, taskName, StringComparison.InvariantCultureIgnoreCase) == 0) {
                    await this.UpdateReadOnlyStateAsync();
                }

                if(this._conn.GetRobServices().MastershipAvailable(RobMastershipResource.Edit) && !RapidDebugger.GetDebugger(this._conn).IsExecuting) {
                    await this.UpdatePersistentData(this.SyntaxEditor.Document!.GetDocumentId());
                }
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Same steps as a task state change, without the task name filter.
        /// </summary>
        private async void _conn_ControllerExecutionStateChanged(object sender, EventArgs e) {
            try {
                await this.UpdateReadOnlyStateAsync();
                if(this._conn.GetRobServices().MastershipAvailable(RobMastershipResource.Edit) && !RapidDebugger.GetDebugger(this._conn).IsExecuting) {
                    await this.UpdatePersistentData(this.SyntaxEditor.Document!.GetDocumentId());
                }
            } catch(Exception ex) {
                _ = ApplicationLogger.LogException(ex);
            }
        }

        private void _conn_ControllerStateChanged(object sender, EventArgs e) {
            this.UpdateReadOnlyState();
        }

        /// <summary>
        /// Dirty means modified and editable, so edits in a read-only document do not enable apply.
        /// </summary>
        public bool IsDirty => this.SyntaxEditor.Document!.IsModified && !this.SyntaxEditor.IsDocumentReadOnly;

        public RapidTaskContext TaskContext => this.SyntaxEditor.Document!.RapidTaskContext();

        /// <summary>
        /// The document id, which this class also uses as the module name in controller calls.
        /// </summary>
        public string ModuleId => this.SyntaxEditor.Document!.GetDocumentId();
    }
}
