/*
 * Hosts a WPF RapidDataEditorControl inside a WinForms ElementHost for one RAPID task context and,
 * optionally, one module. The window keeps no text of its own. GetMatchingTextEditorWindow finds
 * the text editor showing the same module on the same controller connection, and that editor's
 * document drives the caption's dirty star, the Save and Apply buttons, and undo and redo. Shared
 * command bar buttons are hooked in the constructor, enabled in btn_UpdateCommandUI, run through
 * the async ExecuteCommand and unhooked on close, like the Idle handler. Static helpers pass
 * unused-symbol results to every open data editor window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text.Undo;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using System.Windows.Media;

namespace RobotStudio.UI.Rapid.RapidDataEditor
{
    public class RapidDataEditorWindow : DocumentWindow, IZoomableWindow
    {
        private ElementHost _elemHost;
        private RapidDataEditorControl _dataEditorControl;
        private RapidTaskContext _taskCtx;
        private string _moduleName;
        /// <summary>
        /// Whether the caption currently carries the trailing star; on each idle pass it is
        /// compared with the document's modified flag, so the caption changes only on a transition.
        /// </summary>
        private bool _dirtyCaption;

        private double _scale = 1;

        public RapidDataEditorWindow(RapidTaskContext taskCtx)
        {
            _taskCtx = taskCtx;
            _dataEditorControl = new RapidDataEditorControl();
            _dataEditorControl.Init(taskCtx);

            _elemHost = new ElementHost();
            _elemHost.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            _elemHost.Child = _dataEditorControl;
            Control = _elemHost;
            DefaultTabVisibility = false;

            SetTabVisibility("RAPID", true);

            // Each id hooks a shared command bar button to this window's update and execute
            // handlers; an id with no button is skipped.
            RegisterCommand("EditCut");
            RegisterCommand("EditCopy");
            RegisterCommand("EditPaste");
            RegisterCommand("EditDelete");

            RegisterCommand("FileSave");
            RegisterCommand("FileSaveAs");
            RegisterCommand("FileClose");
            RegisterCommand("RapidModuleApply");

            RegisterCommand("RapidEditorGoToDefinition");
            RegisterCommand("RapidEditorFindReferences");
            RegisterCommand("RapidEditorAddWatch");
            RegisterCommand("RapidEditorFindUnusedRefs");
            RegisterCommand("RapidEditorFindUnusedRefsInModule");

            RegisterCommand("EditUndo");
            RegisterCommand("EditRedo");

            RegisterButtonGroup("EditUndoList");
            RegisterButtonGroup("EditRedoList");

            Closed += RapidDataEditorWindow_Closed;
            // Idle is a static event reached through the type, so this subscription keeps the
            // window reachable until the Closed handler removes it.
            UIEnvironment.Idle += UIEnvironment_Idle;
        }

	    void UIEnvironment_Idle(object sender, EventArgs e)
        {
            var dirty = false;
            var textWnd = GetMatchingTextEditorWindow();
            if (textWnd != null)
                dirty = textWnd.SyntaxEditor.Document.IsModified;

            if (dirty != _dirtyCaption)
            {
                // Any existing star is stripped before deciding whether to add one, so the caption
                // never ends in two; e.g. "Data*" with dirty false becomes "Data".
                if (Caption.EndsWith("*"))
                    Caption = Caption.Substring(0, Caption.Length - 1);

                if (dirty)
                    Caption = Caption + "*";

                _dirtyCaption = dirty;
            }
        }

        private void RapidDataEditorWindow_Closed(object sender, EventArgs e)
        {
            var textWnd = GetMatchingTextEditorWindow();
            // Only a text editor that is not visible is closed along with this window; a visible
            // one stays open for the user.
            if (textWnd != null && !textWnd.Visible)
                textWnd.Close();

            Closed -= RapidDataEditorWindow_Closed;
            UIEnvironment.Idle -= UIEnvironment_Idle;
        }

        private TextEditorWindow GetMatchingTextEditorWindow()
        {
            // For a FileTextEditorWindow the cast yields null, so it matches only when this
            // context has no controller connection; a controller editor matches only the very same
            // connection object. The document id is compared with the module name ignoring case.
            return
                UIEnvironment.Windows.OfType<TextEditorWindow>()
                    .FirstOrDefault(w => (w is RapidControllerTextEditorWindow || w is FileTextEditorWindow) &&
                        ReferenceEquals((w as RapidControllerTextEditorWindow)?.Connection, _taskCtx.RobControllerConnection) &&
                        String.Equals(w.SyntaxEditor.Document.GetDocumentId(), _moduleName,StringComparison.InvariantCultureIgnoreCase));
        }

        internal void SetModule(string moduleName)
        {
            _moduleName = moduleName;
            _dataEditorControl.SetModule(moduleName);

            // Online captions show task/module. Offline the module name is a file path, so the
            // caption shows its file name and the tooltip shows the full path. With no module the
            // caption shows only the task name.
            if (moduleName != null)
            {
                if (_taskCtx.RobControllerConnection != null)
                    Caption = String.Format(Resource.DataWindowCaption, _taskCtx.TaskUrl.TaskName + "/" + moduleName);
                else
                {
                    Caption = string.Format(Resource.DataWindowCaption, Path.GetFileName(moduleName));
                    ToolTip = moduleName;
                }
            }
            else
                Caption = string.Format(Resource.DataWindowCaption, _taskCtx.TaskUrl.TaskName);
        }

        internal string GetModule() => _moduleName;

        internal void OnEditorSaved(RapidTaskContext ctx, string moduleName)
        {
            // Re-running SetModule rebuilds the caption without a star; the next idle pass then
            // resets _dirtyCaption from the saved document.
            if (ReferenceEquals(_taskCtx, ctx) && moduleName == _moduleName)
                SetModule(_moduleName);
        }

        private void RegisterCommand(string id)
        {
            var btn = CommandBarButton.FromID(id);
            // FromID can return null for an unknown id, in which case the window neither enables
            // nor handles that command.
            if (btn != null)
            {
                btn.UpdateCommandUI += btn_UpdateCommandUI;
                btn.ExecuteCommand += btn_ExecuteCommand;
                // The shared button must not keep a closed window alive and calling it.
                Closed += (s, e) => { btn.UpdateCommandUI -= btn_UpdateCommandUI; btn.ExecuteCommand -= btn_ExecuteCommand; };
            }
        }

        private void btn_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            // This may be null when no declaration is selected; the cases below that rely on it
            // check for that.
            var dd = _dataEditorControl.GetSelectedDataDeclaration();

            switch (e.Id)
            {
                case "EditCopy":
                    e.Enabled = true;
                    break;

                case "EditPaste":
                    e.Enabled = _dataEditorControl.CanPaste();
                    break;

                case "EditDelete":
                    var grid = _dataEditorControl.GetSelectedGrid();

                    e.Enabled = false;
                    // Delete needs a selected declaration and exactly one selected cell, and that
                    // cell must be in the column shown first (DisplayIndex 0).
                    if (dd != null && grid != null && grid.SelectedCells.Count == 1)
                        e.Enabled = grid.SelectedCells[0].Column.DisplayIndex == 0;
                    break;

                case "RapidEditorGoToDefinition":
                case "RapidEditorFindReferences":
                    // ExecuteCommand dereferences dd for these commands, so they must stay
                    // disabled when nothing is selected.
                    e.Enabled = dd != null && !dd.IsArrayElement;
                    break;

                case "RapidEditorAddWatch":
                    // Watching also needs a controller connection, because ExecuteCommand passes
                    // it to the watch list.
                    e.Enabled = dd != null && !dd.IsArrayElement && _taskCtx.RobControllerConnection != null;
                    break;

                case "RapidEditorFindUnusedRefs":
                    e.Enabled = _taskCtx.RobControllerConnection != null;
                    break;

                case "RapidEditorFindUnusedRefsInModule":
                    e.Enabled = true;
                    break;

                case "EditCut":
                    e.Enabled = false;
                    break;

                case "EditUndo":
                    var undoWnd = GetMatchingTextEditorWindow();
                    // Undo is offered only when the newest undo entry carries this control's
                    // DataContext as CustomData, so edits made in the text editor itself are not
                    // undone from here.
                    e.Enabled = undoWnd != null &&
                                undoWnd.SyntaxEditor.Document.UndoHistory.CanUndo &&
                                undoWnd.SyntaxEditor.Document.UndoHistory.UndoStack.First().CustomData == _dataEditorControl.DataContext;
                    break;

                case "EditRedo":
                    var redoWnd = GetMatchingTextEditorWindow();
                    e.Enabled = redoWnd != null &&
                                redoWnd.SyntaxEditor.Document.UndoHistory.CanRedo &&
                                redoWnd.SyntaxEditor.Document.UndoHistory.RedoStack.First().CustomData == _dataEditorControl.DataContext;
                    break;

                case "FileSave":
                    var saveWnd = GetMatchingTextEditorWindow();
                    // Save applies only to offline file documents; online modules use
                    // RapidModuleApply instead, which also requires a document that is not
                    // read-only.
                    e.Enabled = _taskCtx.RobControllerConnection == null && saveWnd != null && saveWnd.SyntaxEditor.Document.IsModified;
                    break;

                case "FileSaveAs":
                    e.Enabled = false;
                    break;

                case "FileClose":
                    e.Enabled = true;
                    break;

                case "RapidModuleApply":
                    var applyWnd = GetMatchingTextEditorWindow();
                    e.Enabled = _taskCtx.RobControllerConnection != null && applyWnd != null && applyWnd.SyntaxEditor.Document.IsModified && !applyWnd.SyntaxEditor.IsDocumentReadOnly;
                    break;
            }
        }

        private void btn_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            // The async work is handed back as CompletionTask rather than awaited, because this
            // handler is synchronous.
            e.CompletionTask = ExecuteCommand(e.Id);
        }

        private async Task ExecuteCommand(string id)
        {
            // The update handler enables each case only when the dd or textWnd that the case uses
            // exists.
            var vm = _dataEditorControl.DataContext as VmRapidDataEditor;
            var dd = _dataEditorControl.GetSelectedDataDeclaration();

            var textWnd = GetMatchingTextEditorWindow();

            switch (id)
            {
                case "EditCopy":
                    _dataEditorControl.Copy();
                    break;

                case "EditPaste":
                    _dataEditorControl.Paste();
                    break;

                case "EditDelete":
                    vm.DeleteDataDeclaration(dd);
                    break;

                case "RapidEditorGoToDefinition":
                    var sym = dd.DomDeclaration.Symbol;
                    // Online, the definition opens by symbol URL on the controller. Offline, it
                    // opens only if the symbol has a module document, and the symbol is then
                    // selected in the opened window.
                    if (_taskCtx.RobControllerConnection != null)
                        await RapidEditorPresenter.OpenFromUrl(_taskCtx.RobControllerConnection, sym.Url, true);
                    else if (sym.ModuleDocumentId != null)
                    {
                        var wnd = RapidEditorPresenter.OpenFromFile(sym.ModuleDocumentId, true);
                        if (wnd != null)
                            await RapidEditorPresenter.SelectSymbol(wnd, sym.Url);
                    }
                    break;

                case "RapidEditorFindReferences":
                    await RapidSearchManager.FindAllReferences(_taskCtx, dd.DomDeclaration.Symbol, null);
                    break;

                case "RapidEditorAddWatch":
                    var d = dd.DomDeclaration.Symbol;
                    // The watch window is activated even when the symbol is null and nothing was
                    // added.
                    if (d != null)
                        VmRapidWatch.Instance.AddSymbol(_taskCtx.RobControllerConnection, d);
                    DRAVEVIO.Robotics.RobotStudio.Environment.Window.ActiveWindow = UIEnvironment.Windows["RapidWatch"];
                    break;

                case "RapidEditorFindUnusedRefs":
                    // A null module searches the whole task; the next case limits the search to
                    // this window's module.
                    await RapidSearchManager.FindUnusedReferences(_taskCtx, null);
                    break;

                case "RapidEditorFindUnusedRefsInModule":
                    await RapidSearchManager.FindUnusedReferences(_taskCtx, _moduleName);
                    break;

                case "FileSave":
                    await textWnd.Save();
                    break;

                case "FileClose":
                    Close();
                    break;

                case "RapidModuleApply":
                    await RapidControllerTextEditorWindow.ApplyChanges(
                        new [] { textWnd as RapidControllerTextEditorWindow }, false);
                    break;

                case "EditUndo":
                    textWnd.SyntaxEditor.Document.UndoHistory.Undo();
                    break;

                case "EditRedo":
                    textWnd.SyntaxEditor.Document.UndoHistory.Redo();
                    break;
            }
        }

        private void RegisterButtonGroup(string id)
        {
            var grp = CommandBarButtonGroup.FromID(id);
            // As with RegisterCommand, a missing group is skipped and the handlers are unhooked
            // when the window closes.
            if (grp != null)
            {
                grp.DisplayCommandGroup += grp_DisplayCommandGroup;
                grp.ExecuteCommand += grp_ExecuteCommand;
                Closed += (s, e) => { grp.DisplayCommandGroup -= grp_DisplayCommandGroup; grp.ExecuteCommand -= grp_ExecuteCommand; };
            }
        }

        private void grp_DisplayCommandGroup(object sender, DisplayCommandGroupEventArgs e) { }

        private void grp_ExecuteCommand(object sender, CommandGroupExecuteCommandEventArgs e) { }

        public double ZoomLevel
        {
            get { return _scale; }

            set
            {
                _scale = value;

                // A scale within 0.0001 of 1 counts as unscaled, and Display formatting keeps the
                // text pixel-snapped with no transform. Any other scale, e.g. 1.25, uses Ideal
                // formatting plus ScaleTransform(1.25, 1.25) applied at layout, so layout accounts
                // for the larger size.
                if (Math.Abs(_scale - 1) < 0.0001)
                {
                    TextOptions.SetTextFormattingMode(_dataEditorControl, TextFormattingMode.Display);
                    _dataEditorControl.LayoutTransform = null;
                }
                else
                {
                    TextOptions.SetTextFormattingMode(_dataEditorControl, TextFormattingMode.Ideal);
                    _dataEditorControl.LayoutTransform = new ScaleTransform(_scale, _scale);
                }
            }
        }

        /// <summary>
        /// Because this method is async void, an exception escaping it has no caller to reach; the
        /// Update call is therefore wrapped, and its failures are only logged.
        /// </summary>
        internal async void OnTextEditorClosed(TextEditorWindow wnd)
        {
            // Offline editors have no connection, so con stays null and matches only a context
            // with no controller connection.
            var con = wnd is RapidControllerTextEditorWindow ? (wnd as RapidControllerTextEditorWindow).Connection : null;

            // A window that shows a whole task (_moduleName null) matches no editor.
            if (ReferenceEquals(con, _taskCtx.RobControllerConnection) && wnd.SyntaxEditor.Document.GetDocumentId().ToLowerInvariant() == _moduleName?.ToLowerInvariant())
            {
                //if controller is removed from ControllerManager, close data editor
                if(con != null && ControllerManager.ControllerReferences[con.ControllerInfo.SystemId] == null)
                {
                    Close();
                }
                else if(con == null && wnd.SyntaxEditor.Document.IsModified)
                {
                    // An offline document closed with unsaved changes closes this window instead
                    // of refreshing it.
                    Close();
                }
                else
                {
                    var vm = (VmRapidDataEditor)_dataEditorControl.DataContext;
                    try
                    {
                        await vm.Update(true);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogException(ex);
                    }
                }
            }
        }

        internal static void AddUnusedSymbol(RapidSymbol sym)
        {
            // Each open data editor window receives the symbol, whatever task or module it shows.
            foreach (var wnd in UIEnvironment.Windows.OfType<RapidDataEditorWindow>())
                (wnd._dataEditorControl.DataContext as VmRapidDataEditor).AddUnusedSymbol(sym);
        }

        internal static void ClearUnusedSymbols()
        {
            foreach (var wnd in UIEnvironment.Windows.OfType<RapidDataEditorWindow>())
                (wnd._dataEditorControl.DataContext as VmRapidDataEditor).ClearUnusedSymbols();
        }
    }
}
