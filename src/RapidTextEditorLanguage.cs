/*
 * Connects the Rapid language to a generic text editor window. The host calls SetTextEditorWindow
 * first, and the instance members then work on that window's editor, its document and the Rapid
 * task context attached to the document. The static constructor wires process-wide handlers once.
 * An idle handler enables or disables the instruction and snippet menus for whichever document
 * window is active, and a content handler rebuilds the instruction menu from the task's rules
 * palettes. Command IDs from GetSubscribedCommandButtons are routed through OnUpdateCommand,
 * OnExecuteCommand and OnTrackCommandBarControl, which mostly build a RapidCodeContext at the
 * caret and act on its symbol. Several of those commands hand back their work as a completion
 * task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using RobotStudio.UI.Rapid.Commands;
using RobotStudio.UI.Rapid.RapidDataEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.EditActions;
using Language = RobotStudio.Services.Rapid.Language;
using Window = DRAVEVIO.Robotics.RobotStudio.Environment.Window;
using Utility = ActiproSoftware.Text.Utility;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Each instance serves one editor window through _editorWnd, while the help alias map and the
    /// menu handlers are static and shared by all instances.
    /// </summary>
    internal class RapidTextEditorLanguage : ITextEditorLanguage
    {
        // This will contain a mapping from rapid language element (all upper case) to
        // a language element name that is used in the rapid reference guide
        private static Dictionary<string, string> _helpAliasMapping;

        #region Private Fields

        /// <summary>
        /// Set by SetTextEditorWindow. Most instance members dereference it without a null check,
        /// so that call must come before any command, help, close or completion callback.
        /// </summary>
        private TextEditorWindow _editorWnd;

        #endregion

        #region Structors

        /// <summary>
        /// Runs once, before the first instance or static member is used. The idle and menu-content
        /// subscriptions are never removed, so they serve every editor window for the life of the
        /// process. The instruction menu starts disabled until the idle handler finds a writable
        /// Rapid window whose caret is in a routine.
        /// </summary>
        static RapidTextEditorLanguage()
        {
            UIEnvironment.Idle += UIEnvironment_Idle;
            CommandBarPopup.FromID("RapidInstructionMenu").Enabled = CommandBarPopupEnableMode.Disabled;
            CommandBarPopup.FromID("RapidInstructionMenu").UpdateContent += RapidInstructionMenu_UpdateContent;
            // RegisterCommand silently skips the breakpoint handler when no button with that ID
            // exists.
            RegisterCommand("RapidToggleBreakpoint", new ToggleBreakPoints());
        }

        /// <summary>
        /// No per-instance setup is done here; the window arrives later through
        /// SetTextEditorWindow.
        /// </summary>
        public RapidTextEditorLanguage()
        {
        }

        #endregion

        /// <summary>
        /// Native help viewer entry point that OnShowContextHelp uses to open the compiled help
        /// file or a topic inside it.
        /// </summary>
        [DllImport("HHCtrl.ocx", EntryPoint = "HtmlHelp")]
        private static extern int HtmlHelp(int nHwnd, string strFile, int nCmd, int nData);

        #region Public Methods

        public void SetTextEditorWindow(TextEditorWindow editorWnd)
        {
            _editorWnd = editorWnd;
        }

        public string GetLanguageName()
        {
            return "RAPID";
        }

        public ProjectFileTypes GetFileType()
        {
            return ProjectFileTypes.Rapid;
        }

        public void DocumentSaved()
        {
        }

        public void WindowClosed()
        {
            // The context is looked up first, so a document opened without a task context just
            // skips the release. The cached code context and the data windows are still cleared in
            // that case.
            var rapidTaskContext = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document);
            // Release the document context in the task context
            if (rapidTaskContext != null)
                rapidTaskContext.ReleaseDocument(_editorWnd.SyntaxEditor.Document);

            // A static call with no arguments, so the shared cached code context is cleared
            // whichever window closed.
            RapidCodeContext.ClearCachedCodeContext();

            // Close all data windows that are associated with this text window
            foreach (var dataEditor in UIEnvironment.Windows.OfType<RapidDataEditorWindow>().ToArray())
                dataEditor.OnTextEditorClosed(_editorWnd);
        }

        public Encoding GetEncoding()
        {
            // The same encoding object from RapidLanguageUtils is returned for every document of
            // this language.
            return RapidLanguageUtils.IsoLatin1Encoding;
        }

        /// <summary>
        /// Runs on every UI idle pass and recomputes both menu states from scratch, starting from
        /// disabled. The snippet menu is allowed for any writable Rapid editor. The instruction
        /// menu additionally needs the caret inside a routine and a task context with rules loaded.
        /// Example: a writable Rapid file with the caret at module level enables snippets but
        /// leaves instructions disabled.
        /// </summary>
        private static void UIEnvironment_Idle(object sender, EventArgs e)
        {
            var edtrMenuMode = CommandBarPopupEnableMode.Disabled;
            var codeMenuMode = CommandBarPopupEnableMode.Disabled;

            var activeWnd = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
            // The type is compared exactly, so a subclass of this language would not count as
            // Rapid here.
            if (activeWnd != null
                && activeWnd.TextEditorLanguage.GetType() == typeof(RapidTextEditorLanguage)
                && !activeWnd.SyntaxEditor.Document.IsReadOnly)
            {
                // The code context is built only for a writable Rapid window; a null context
                // simply keeps the instruction menu disabled.
                var ctx = RapidCodeContext.Create(activeWnd.SyntaxEditor);
                if (ctx != null
                    && ctx.Scope.HasFlag(RapidCodeContextScope.Routine))
                {
                    var rapidTaskContext = Language.ExtensionMethods.RapidTaskContext(activeWnd.SyntaxEditor.Document);
                    if (rapidTaskContext != null
                        && rapidTaskContext.RapidRules != null)
                    {
                        edtrMenuMode = CommandBarPopupEnableMode.Allow;
                    }
                }

                codeMenuMode = CommandBarPopupEnableMode.Allow;
            }

            CommandBarPopup.FromID("RapidInstructionMenu").Enabled = edtrMenuMode;
            CommandBarPopup.FromID("CodeSnippetMenu").Enabled = codeMenuMode;
        }

        /// <summary>
        /// The instruction menu is rebuilt only when the rules object differs from the one stored
        /// in menu.Tag, so repeated openings with the same rules reuse the existing items. Each
        /// palette becomes a submenu and each palette item a button. Without rules or a symbol
        /// table the menu is emptied and its Tag reset, so the next valid rules always trigger a
        /// rebuild.
        /// </summary>
        private static void RapidInstructionMenu_UpdateContent(object sender, EventArgs e)
        {
            var menu = (CommandBarPopup)sender;
            var activeWnd = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
            // activeWnd may be null when no text editor is active, and null is then passed on to
            // RapidTaskContext.
            var rapidTaskContext = Language.ExtensionMethods.RapidTaskContext(activeWnd?.SyntaxEditor.Document);
            var rapidRules = rapidTaskContext?.RapidRules;

            if (rapidRules != null
                && rapidTaskContext.SymbolTable != null)
            {
                if (menu.Tag != rapidRules)
                {
                    menu.Controls.Clear();

                    // Add menu items from rapid rules
                    foreach (var pal in rapidRules.Palettes)
                    {
                        var palMenu = new CommandBarPopup(null, pal.Name);
                        foreach (var item in pal.Items)
                        {
                            // Help text is attached only when the item name resolves to a symbol
                            // visible from the task URL; unresolved items still get a working
                            // button.
                            var sym = rapidTaskContext.SymbolTable.FindSymbolFromLocation(item.Name, rapidTaskContext.TaskUrl, null);

                            var itemButton = new CommandBarButton(null, item.Name);

                            if (sym != null)
                                itemButton.HelpText = RapidStringBuilder.GetSymbolHelpText(sym);

                            itemButton.DefaultEnabled = true;
                            // The button carries the rules and the item it came from, which
                            // InsertInstruction_ExecuteCommand reads back when the button is
                            // clicked.
                            itemButton.Tag = Tuple.Create(rapidRules, item);
                            itemButton.ExecuteCommand += InsertInstruction_ExecuteCommand;

                            palMenu.Controls.Add(itemButton);
                        }
                        menu.Controls.Add(palMenu);
                    }

                    // Records which rules the items were built from; the check above compares
                    // against this reference.
                    menu.Tag = rapidRules;
                    return;
                }
            }
            else
            {
                if (menu.Controls.Count > 0)
                    menu.Controls.Clear();

                menu.Tag = null;
            }
        }

        /// <summary>
        /// Reads back the pair stored in the button's Tag and inserts into whichever text editor is
        /// active at click time, not necessarily the one that was active when the menu was built.
        /// </summary>
        private static void InsertInstruction_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            var userData = (Tuple<RapidRules, RapidRulesPaletteItem>)((CommandBarButton)sender).Tag;
            (DocumentWindow.ActiveDocumentWindow as TextEditorWindow).InsertPaletteItem(userData.Item1, userData.Item2);
        }

        /// <summary>
        /// Returns true only when it changed the text. Three expansions are tried in order: a
        /// routine name into an instruction line from the rules, a type name into a declaration
        /// with a default value, and a reserved word into a block template. All of them require
        /// only whitespace after the caret on the line. Any exception is logged and reported as
        /// false.
        /// </summary>
        public bool AutoCompleteStatement()
        {
            var editor = _editorWnd.SyntaxEditor;

            try
            {
                var view = editor.ActiveView;
                // The context is built at the end of the selection, the same offset later passed
                // to GetInstructionText.
                var ctx = RapidCodeContext.Create(view.Selection.EndSnapshotOffset);
                if (ctx == null) return false;
                // Text after the caret on the same line blocks every expansion, so completion only
                // happens at the end of what was typed.
                if (!ctx.WhitespaceOnlyAfterOnLine) return false;

                var rapidTaskContext = Language.ExtensionMethods.RapidTaskContext(editor.Document);

                // First case: the token at the caret resolves to a routine symbol and the rules
                // can produce an instruction line for it.
                if (ctx.Symbol is RapidSymbolRoutine && !string.IsNullOrEmpty(ctx.TokenText))
                {
                    var rules = rapidTaskContext.RapidRules;
                    if (rules != null)
                    {
                        var rapidLine = rules.GetInstructionText(ctx.TokenText, rapidTaskContext, view.Selection.EndSnapshotOffset);

                        if (!string.IsNullOrEmpty(rapidLine))
                        {
                            // The typed word is selected back to its start and deleted, then
                            // replaced by the rule's line with a semicolon appended.
                            view.ExecuteEditAction(new SelectToPreviousWordAction());
                            view.ExecuteEditAction(new DeleteAction());

                            var offsetStart = editor.Caret.Offset;
                            // offsetStart is the caret after the word was deleted, so it marks
                            // where the inserted line begins.
                            view.ExecuteEditAction(new TypingAction(rapidLine + ";", false));

                            // If the line contains the <ID> placeholder, it is selected so the
                            // user can type over it. Example: <ID> at index 8 selects offsets
                            // start+8 to start+12, exactly the four placeholder characters.
                            var id = rapidLine.IndexOf("<ID>");
                            if (id >= 0)
                            {
                                view.Selection.StartOffset = offsetStart + id;
                                view.Selection.EndOffset = offsetStart + id + 4;
                            }
                            return true;
                        }
                    }
                }

                // Second case, at module or routine level: the text at the caret is treated as a
                // data type name and GenerateDefaultValueForType is asked for its default value. A
                // null result means no default value is generated, and the code falls through to
                // the reserved-word case.
                if (ctx.Scope.HasFlag(RapidCodeContextScope.Module) || ctx.Scope.HasFlag(RapidCodeContextScope.Routine))
                {
                    if (ctx.IsText)
                    {
                        // Look for constant/variable text
                        var defaultValue = RapidRules.GenerateDefaultValueForType(ctx.CurText, rapidTaskContext.SymbolTable,
                            ctx.ScopeUrl);
                        if (defaultValue != null)
                        {
                            // With a default value D the suffix becomes " <ID>:=D;" followed by a
                            // newline.
                            defaultValue = " <ID>:=" + defaultValue + ";\n";
                            // After a colon, semicolon or assignment the typed word is kept and
                            // the suffix follows it. Otherwise the word is deleted and retyped
                            // with a VAR prefix inside a routine or CONST at module level.
                            // Example: typing num in a routine gives "VAR num <ID>:=D;".
                            if (ctx.PrevToken.Id != RapidTokenId.Colon && ctx.PrevToken.Id != RapidTokenId.Semicolon &&
                                 ctx.PrevToken.Id != RapidTokenId.Assignment)
                            {
                                view.ExecuteEditAction(new SelectToPreviousWordAction());
                                view.ExecuteEditAction(new DeleteAction());
                                if (ctx.Scope.HasFlag(RapidCodeContextScope.Routine))
                                    defaultValue = "VAR " + ctx.TokenText + defaultValue;
                                else
                                    defaultValue = "CONST " + ctx.TokenText + defaultValue;
                            }

                            var offsetStart = editor.Caret.Offset;
                            view.ExecuteEditAction(new TypingAction(defaultValue, false));
                            // offsetStart moves from the insertion point to the placeholder. Any
                            // VAR or CONST prefix is already part of defaultValue, so IndexOf
                            // accounts for its length; the four characters of <ID> are then
                            // selected.
                            offsetStart += defaultValue.IndexOf("<ID>");
                            view.Selection.StartOffset = offsetStart;
                            view.Selection.EndOffset = offsetStart + 4;
                            return true;
                        }
                    }
                }


                // Third case: a reserved word that starts a block. Any other reserved word leaves
                // template null and the method returns false.
                if (RapidTokenId.IsReservedWordClassificationType(ctx.Token.Id))
                {
                    string template = null;
                    switch (ctx.Token.Id)
                    {
                        case RapidTokenId.PROC:
                            // In each template a newline means the next line is typed and then
                            // indented. <ID>, <EXP> and <SMT> mark text the user is expected to
                            // replace.
                            template = " <ID>()\n<SMT>\nENDPROC";
                            break;
                        case RapidTokenId.FUNC:
                            template = " <ID> <ID>()\n<SMT>\nENDFUNC";
                            break;
                        case RapidTokenId.TRAP:
                            template = "\n<SMT>\nENDTRAP";
                            break;
                        case RapidTokenId.IF:
                            template = " <EXP> THEN\n<SMT>\nENDIF";
                            break;
                        case RapidTokenId.FOR:
                            template = " <ID> FROM <EXP> TO <EXP> DO\n<SMT>\nENDFOR";
                            break;
                        case RapidTokenId.TEST:
                            template = " <EXP>\nCASE <EXP>:\nDEFAULT:\nENDTEST";
                            break;
                        case RapidTokenId.WHILE:
                            template = " <EXP> DO\n<SMT>\nENDWHILE";
                            break;
                    }

                    if (template != null)
                    {
                        // Each part is typed separately so that the indent provider can work out
                        // the indentation of the line that follows it.
                        var parts = template.Split('\n');

                        // This variable contains the range of the first item to be replaced by the user
                        Utility.Range? replaceRange = null;

                        foreach (var part in parts)
                        {
                            // Only the first part that has a placeholder sets the range, which
                            // uses the part's first '<' and first '>' relative to the caret before
                            // that part is typed. Example: the PROC part " <ID>()" gives min 1 and
                            // max 4, so the range is caret+1 to caret+5. For TRAP the first part
                            // is empty, so the range comes from "<SMT>" on the next line.
                            if (replaceRange == null)
                            {
                                var min = part.IndexOf('<');
                                var max = part.IndexOf('>');
                                if (min >= 0 && max > min)
                                {
                                    replaceRange = new Utility.Range(editor.Caret.Offset + min, editor.Caret.Offset + max + 1);
                                }
                            }

                            // Every part, the last one included, is followed by a newline and the
                            // indentation computed at the new caret position. The caret therefore
                            // ends on an indented line after the closing keyword.
                            view.ExecuteEditAction(new TypingAction(part, false));
                            view.ExecuteEditAction(new TypingAction("\n", false));

                            // Indentation comes from the document language's indent provider at
                            // the current caret, using the document's tab size, and is typed as
                            // spaces.
                            var indentAmount = editor.Document.Language.GetIndentProvider()
                                .GetIndentAmount(new TextSnapshotOffset(editor.Document.CurrentSnapshot, editor.Caret.Offset), editor.Document.TabSize);

                            view.ExecuteEditAction(new TypingAction(new string(' ', indentAmount), false));
                        }

                        // The range was recorded before the later parts were typed, and those
                        // parts go after it, so it still covers the first placeholder.
                        if (replaceRange != null)
                        {
                            view.Selection.StartOffset = replaceRange.Value.Min;
                            view.Selection.EndOffset = replaceRange.Value.Max;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure during completion is logged and the method reports the keystroke as
                // not handled.
                ApplicationLogger.LogException(ex);
            }
            return false;
        }

        public IReadOnlyDictionary<string, FeatureLevel> GetSubscribedCommandButtons()
        {
            // A new dictionary is built on every call. OnUpdateCommand and OnExecuteCommand throw
            // for IDs missing from their switches, so both switches must stay in step with this
            // list.
            var cmdButtons = new Dictionary<string, FeatureLevel>();
            cmdButtons.Add("RapidEditorGoToDefinition", FeatureLevel.Free);
            cmdButtons.Add("ProgramSetPPCursor", FeatureLevel.Free);
            cmdButtons.Add("RapidModuleApply", FeatureLevel.Free);
            cmdButtons.Add("RapidEditorFindUnusedRefs", FeatureLevel.Free);
            cmdButtons.Add("RapidEditorFindReferences", FeatureLevel.Free);
            cmdButtons.Add("RapidEditorFindUnusedRefsInModule", FeatureLevel.Free);
            cmdButtons.Add("RapidEditorRemoveUnusedDataInModule", FeatureLevel.Free);
            cmdButtons.Add("RapidCompareEditorWithModule", FeatureLevel.Plus);
            cmdButtons.Add("RapidEditorAddWatch", FeatureLevel.Plus);
            cmdButtons.Add("RapidEditorFixCase", FeatureLevel.Free);

            return cmdButtons;
        }

        public string[] GetSubscribedCommandButtonGroups()
        {
            return new string[] { };
        }
        
        /// <summary>
        /// Attaches a handler to an existing button. A missing button ID is ignored rather than
        /// failing the static constructor.
        /// </summary>
        private static void RegisterCommand(string cmdId, CommandHandlerBase cmdHandler)
        {
            var cmdButton = CommandBarButton.FromID(cmdId);
            if (cmdButton == null)
                return;

            cmdHandler.Register(cmdButton);
        }

        /// <summary>
        /// Decides the enabled state of each subscribed command from the caret context. An ID not
        /// handled here throws InvalidOperationException.
        /// </summary>
        public void OnUpdateCommand(UpdateCommandUIEventArgs e)
        {
            switch (e.Id)
            {
            case "RapidEditorGoToDefinition":
                {
                    var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
                    // Go to definition needs a symbol under the caret whose URL has a module part,
                    // and whose module name is not #SYS.
                    e.Enabled = (ctx != null) && (ctx.Symbol != null) && ctx.Symbol.Url.GetModuleUrl() != null && ctx.Symbol.Url.ModuleName != "#SYS";
                }
                break;
                case "ProgramSetPPCursor":
                    {
                        // Starts disabled. It becomes enabled only when the single selected object
                        // is the application of this editor's connected controller,
                        // CheckCtrlAvailability passes for UAS_RAPID_DEBUG, and the selection
                        // stays on one line. The reason text is not used.
                        e.Enabled = false;
                        var connection = Connection;
                        var selectedObj = SelectedObjects.SingleSelectedObject as ControllerObjectReference;
                        string reason;
                        if (selectedObj != null && selectedObj.ObjectType == ControllerObjectType.Application &&
                            connection != null && connection.IsConnected && selectedObj.RobControllerConnection == connection &&
                            ControllerCommandHelper.CheckCtrlAvailability(Connection, "UAS_RAPID_DEBUG", true, true, false, out reason, false, true))
                        {
                            // We do not support multiline selection, only caret or single line selection
                            var singleLine = (_editorWnd.SyntaxEditor.ActiveView.Selection.StartPosition.Line ==
                                _editorWnd.SyntaxEditor.ActiveView.Selection.EndPosition.Line);

                            e.Enabled = singleLine;
                        }
                    }
                    break;
                case "RapidModuleApply":
                case "RapidCompareEditorWithModule":
                    // Both commands are delegated to the window itself when it is one of the two
                    // controller-backed window types; any other window leaves the event unchanged.
                    if (_editorWnd is RapidControllerTextEditorWindow)
                    {
                        ((RapidControllerTextEditorWindow)_editorWnd).OnUpdateCommandUI(e);
                    }
                    else if (_editorWnd is RapidControllerFileItemTextEditorWindow)
                    {
                        ((RapidControllerFileItemTextEditorWindow)_editorWnd).OnUpdateCommandUI(e);
                    }
                    break;
                case "RapidEditorFindReferences":
                    {
                        var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
                        e.Enabled = (ctx != null) && (ctx.Symbol != null);
                    }
                    break;
                case "RapidEditorFindUnusedRefsInModule":
                    // Only a task context is required here. Isolated contexts are allowed, unlike
                    // the task-wide search below.
                    e.Enabled = (Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document) != null);
                    break;
                case "RapidEditorAddWatch":
                    {
                        var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
                        // Watches can only be added for data declarations, not for routines or
                        // other symbols.
                        e.Enabled = (ctx != null) && (ctx.Symbol != null) &&
                            (ctx.Symbol is RapidSymbolDataDeclaration);
                    }
                    break;
                case "RapidEditorFindUnusedRefs":
                    e.Enabled = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document) != null &&
                        !(Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document) is IsolatedRapidTaskContext);
                    break;
                case "RapidEditorRemoveUnusedDataInModule":
                    e.Enabled = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document) != null;
                    break;
                case "RapidEditorFixCase":
                    // Enabled whenever the document is editable, even without a task context;
                    // FixCase then only upper-cases reserved words.
                    e.Enabled = !_editorWnd.SyntaxEditor.IsDocumentReadOnly;
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Asynchronous commands are returned through e.CompletionTask for the caller to await,
        /// while FixCase and the watch command run synchronously. An ID not handled here throws
        /// InvalidOperationException.
        /// </summary>
        public void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            switch (e.Id)
            {
                case "RapidEditorGoToDefinition":
                    e.CompletionTask = GotoDefinition();
                    break;
                case "ProgramSetPPCursor":
                    e.CompletionTask = SetProgramPointerToCursor();
                    break;
                case "RapidModuleApply":
                case "RapidCompareEditorWithModule":
                    if (_editorWnd is RapidControllerTextEditorWindow)
                    {
                        ((RapidControllerTextEditorWindow)_editorWnd).OnExecuteCommand(e);
                    }
                    else if (_editorWnd is RapidControllerFileItemTextEditorWindow)
                    {
                        ((RapidControllerFileItemTextEditorWindow)_editorWnd).OnExecuteCommand(e);
                    }
                    break;
                case "RapidEditorFindReferences":
                    {
                        var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
                        // With no symbol under the caret no completion task is set and nothing is
                        // searched.
                        if ((ctx != null) && (ctx.Symbol != null))
                        {
                            var taskCtx = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document);

                            e.CompletionTask = RapidSearchManager.FindAllReferences(taskCtx, ctx.Symbol, null);
                        }
                    }
                    break;
                case "RapidEditorFindUnusedRefsInModule":
                    {
                        var taskCtx = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document);
                        var documentId = Language.ExtensionMethods.GetDocumentId(_editorWnd.SyntaxEditor.Document);

                        // This search is limited to the current document, which is identified by
                        // its document ID.
                        e.CompletionTask = RapidSearchManager.FindUnusedReferences(taskCtx, documentId);
                    }
                    break;
                case "RapidEditorAddWatch":
                    {
                        var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);

                        if ((ctx != null) && (ctx.Symbol != null) &&
                            (ctx.Symbol is RapidSymbolDataDeclaration))
                        {
                            // The watch is added for this editor's connection, and the watch
                            // window is made active so the new entry is visible.
                            VmRapidWatch.Instance.AddSymbol(Connection, ctx.Symbol);
                            Window.ActiveWindow = UIEnvironment.Windows["RapidWatch"];
                        }
                    }
                    break;
                case "RapidEditorFindUnusedRefs":
                    {
                        var taskCtx = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document);

                        // Same search as above but without a document ID.
                        e.CompletionTask = RapidSearchManager.FindUnusedReferences(taskCtx);
                    }
                    break;
                case "RapidEditorRemoveUnusedDataInModule":
                    {
                        e.CompletionTask = RemoveUnusedDataInDocument();
                    }
                    break;
                case "RapidEditorFixCase":
                    {
                        FixCase();
                    }
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// ProcessTokens hands each token to the callback together with a change object used for
        /// replacements. Reserved words are upper-cased. Identifiers are rewritten to the name of
        /// the symbol they resolve to. When exactly one symbol has the name and its spelling
        /// already matches, the token is left alone without building a code context. Example:
        /// "proc" becomes "PROC", and "myvar" becomes "MyVar" when the context at that offset
        /// resolves to a symbol named MyVar.
        /// </summary>
        private void FixCase()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // The snapshot is captured before any replacement, and every identifier's code context
            // is built on it at the token's offset.
            var snapShot = _editorWnd.SyntaxEditor.Document.CurrentSnapshot;
            var taskCtx = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document);
            _editorWnd.ProcessTokens((reader, change) =>
            {
                if (RapidTokenId.IsReservedWordClassificationType(reader.Token.Id))
                {
                    var s = reader.TokenText.ToUpperInvariant();

                    if (s != reader.TokenText)
                    {
                        change.ReplaceText(reader.Token.TextRange, s);
                    }
                }

                else if (reader.Token.Id == RapidTokenId.Identifier && taskCtx != null)
                {
                    // GetSymbolsFromName may return several symbols. Only a single exact-case
                    // match short-circuits; any other count falls through to resolving the symbol
                    // in context.
                    var syms = taskCtx.SymbolTable.GetSymbolsFromName(reader.TokenText);
                    if (syms.Length == 1)
                    {
                        if (syms[0].Name == reader.TokenText)
                        {
                            return;
                        }
                    }

                    var ctx = RapidCodeContext.Create(new TextSnapshotOffset(snapShot, reader.Offset));
                    var sym = ctx?.Symbol;
                    // Text is replaced only when the context resolves a symbol whose name differs
                    // from the token text.
                    if ((sym != null) && (reader.TokenText != sym.Name))
                        change.ReplaceText(reader.Token.TextRange, sym.Name);
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            });
        }

        /// <summary>
        /// Deletes every data declaration of the module that the unused-reference search reports
        /// for this document, applied as one text change. It returns early when the document has no
        /// DOM document in its parse data.
        /// </summary>
        private async Task RemoveUnusedDataInDocument()
        {
            var doc = _editorWnd.SyntaxEditor.Document;

            // The cast assumes the parse data is RapidParseData.
            var rapidDocument = ((RapidParseData)doc.ParseData).DomDocument;
            if (rapidDocument == null)
                return;

            // Deletions are queued on this transaction and turned into a single text change at the
            // end.
            var tx = new RapidEditTransaction(rapidDocument);

            // The declarations are copied to an array before the await. Unused symbols are matched
            // to them with ==, and reported symbols that have no declaration in this module are
            // skipped.
            var allDataDefs = rapidDocument.Module.DataDeclarations.ToArray();

            // This can take some time so we want to do it on a worker thread
            var documentUnusedReferences = await RapidSearchManager.FindUnusedReferences(Language.ExtensionMethods.RapidTaskContext(doc), Language.ExtensionMethods.GetDocumentId(doc));

            foreach (var sym in documentUnusedReferences)
            {
                var dd = allDataDefs.FirstOrDefault(d => d.Symbol == sym);
                if (dd != null)
                {
                    tx.DeleteElement(dd);
                }
            }

            // The change is built from the original text and the text after the transaction is
            // applied. A null change means nothing is applied.
            ITextChange change = RapidEditTransaction.CreateTextChange(doc, tx.OriginalText, tx.Apply(), null);
            if (change != null)
                change.Apply();

            // Give the focus back to the window
            _editorWnd.SyntaxEditor.Focus();
        }

        /// <summary>
        /// Only go to definition is handled. When it is disabled even though a symbol is under the
        /// caret, OnUpdateCommand disabled it because the symbol has no module or lives in #SYS,
        /// and DefinitionHiddenOrInstalled is shown as the reason.
        /// </summary>
        public void OnTrackCommandBarControl(TrackCommandBarControlEventArgs e)
        {
            switch (e.Id)
            {
                case "RapidEditorGoToDefinition":
                    if (!e.Enabled)
                    {
                        var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
                        if ((ctx != null) && (ctx.Symbol != null))
                        {
                            e.DisabledReason = Resource.DefinitionHiddenOrInstalled;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Connection of the document's task context, or null when the document has none. The
        /// context is looked up again on every access.
        /// </summary>
        private RobControllerConnection Connection
        {
            get
            {
                if (Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document) != null)
                {
                    return Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document).RobControllerConnection;
                }

                return null;
            }
        }

        /// <summary>
        /// With an isolated task context on a connection, the controller file item is opened when
        /// the symbol's document belongs to that context, and the symbol's URL is opened otherwise.
        /// A plain connection always opens by URL. Offline, the symbol's module file is opened and
        /// the symbol selected. With no symbol, or offline without a module document ID, nothing
        /// happens.
        /// </summary>
        private async Task GotoDefinition()
        {
            var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
            if ((ctx != null) && (ctx.Symbol != null))
            {
                if (Connection != null && Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document) is IsolatedRapidTaskContext)
                {
                    if (Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document).GetDocumentFromDocumentId(ctx.Symbol.ModuleDocumentId) != null)
                    {
                        var editor = await RapidEditorPresenter.OpenFromRapidControllerFileItem(Connection, ctx.Symbol.ModuleDocumentId);
                        if (editor != null)
                        {
                            await RapidEditorPresenter.SelectSymbol(editor, ctx.Symbol.Url);
                        }
                    }
                    else
                    {
                        await RapidEditorPresenter.OpenFromUrl(Connection, (string)ctx.Symbol.Url, true);
                    }
                }
                else if (Connection != null)
                {
                    // NOTE: The symbol is always from the system file id (i.e. don't jump to another symbol with the same name that can be in another task)
                    await RapidEditorPresenter.OpenFromUrl(Connection, (string)ctx.Symbol.Url, true);
                }
                else if (ctx.Symbol.ModuleDocumentId != null)
                {
                    var editor = RapidEditorPresenter.OpenFromFile(ctx.Symbol.ModuleDocumentId, true);
                    if (editor != null)
                    {
                        await RapidEditorPresenter.SelectSymbol(editor, ctx.Symbol.Url);
                    }
                }
            }
        }

        public void OnDisplayCommandGroup(DisplayCommandGroupEventArgs e)
        {
        }

        /// <summary>
        /// Defaults to .mod. Offline, the window Tag is taken as the file path, and a .sys ending
        /// in any letter case switches to .sys. When connected, the controller's module attributes
        /// decide, and any exception during that query keeps .mod.
        /// </summary>
        public async Task<string> GetDefaultExtension()
        {
            var ext = ".mod";
            if (Connection == null)
            {
                var filepath = _editorWnd.Tag as string;
                if (filepath != null && filepath.EndsWith(".sys", StringComparison.OrdinalIgnoreCase))
                    ext = ".sys";
            }
            else
            {
                try
                {
                    // As a means to speed up and not to spam the controller with requests, we will init with .mod
                    // and check mod module attributes if its an .sys or not.
                    if ((await Connection.Rapid.GetModuleAttributes(((RapidControllerTextEditorWindow)_editorWnd).TaskName, this._editorWnd.SyntaxEditor.Document.GetControllerModuleName())).HasFlag(RobModuleAttributes.Sys))
                        ext = ".sys";
                }
                catch { }
            }

            return ext;
        }

        public string GetFileDialogFilter(string extension)
        {
            // The extension is lower-cased before comparing. Anything other than .sys, .mod
            // included, gets the .mod filter.
            if (extension.ToLower() == ".sys")
                return Resource.MODULE_SYS_FILES_FILTER;
            else
                return Resource.MODULE_MOD_FILES_FILTER;
        }

        /// <summary>
        /// Double-clicking a token classified as a placeholder selects the whole token, so typing
        /// replaces it at once.
        /// </summary>
        public void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
            if (ctx != null && ctx.Token != null)
            {
                if (RapidTokenId.IsPlaceholderClassificationType(ctx.Token.Id))
                {
                    _editorWnd.SyntaxEditor.ActiveView.Selection.PositionRange = ctx.Token.PositionRange;
                }
            }
        }

        /// <summary>
        /// Opens the compiled help file, at a topic when the text at the caret has an entry in the
        /// alias map. Failing that, the data type of a data declaration under the caret is looked
        /// up. Without a match the help file opens at its default page.
        /// </summary>
        public void OnShowContextHelp()
        {
            //Default to helpfile directory for rapid
            var helpFile = AppConfiguration.FindLocalizedFile(Path.Combine(AppConfiguration.DataDirectory, "Help"), "Rapid.chm");

            var helpUrl = helpFile;

            var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
            // With no code context or empty text, no alias lookup is done and the help file opens
            // at its default page.
            if (ctx != null && !string.IsNullOrEmpty(ctx.CurText))
            {
                //Read alias mapping
                if (_helpAliasMapping == null)
                {
                    // The alias file is read once and cached in the static map for all windows.
                    // Each line is split on '|', with the first field as key and the second as
                    // topic. Lines with fewer than two fields are skipped, and a repeated key
                    // keeps the last line's value.
                    var lines = File.ReadAllLines(AppConfiguration.FindLocalizedFile(Path.Combine(AppConfiguration.DataDirectory, "Help"), "Rapid.alias"));
                    _helpAliasMapping = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var line in lines)
                    {
                        var curaliasSplit = line.Split('|');
                        if (curaliasSplit.Length >= 2)
                        {
                            _helpAliasMapping[curaliasSplit[0]] = curaliasSplit[1];
                        }
                    }
                }

                // Look for the text in the mapping
                string mapping = null;
                // The map compares keys case-insensitively, so the caret text matches whatever its
                // case.
                _helpAliasMapping.TryGetValue(ctx.CurText, out mapping);
                if (mapping == null)
                {
                    // Maybe it is a data type?
                    if (ctx.Symbol is RapidSymbolDataDeclaration)
                    {
                        // The data type is upper-cased before lookup, although the map itself
                        // ignores case.
                        var userDataType = ((RapidSymbolDataDeclaration)ctx.Symbol).DataType.ToUpperInvariant();
                        _helpAliasMapping.TryGetValue(userDataType, out mapping);
                    }
                }
                // Example: a mapping X gives the URL made of the help file path, "::/" and X.
                if (mapping != null)
                    helpUrl = helpFile + "::/" + mapping;
            }

            const int HH_DISPLAY_TOPIC = 0;
            HtmlHelp(0, helpUrl, HH_DISPLAY_TOPIC, 0);
        }

        /// <summary>
        /// Syncs the controller browser selection with this editor, but only when this editor is
        /// the active window and its task context has a connection. A normal context selects the
        /// module of the routine under the caret if found, and otherwise the object at the window's
        /// path. An isolated context selects the matching controller file item, and otherwise the
        /// controller system. The selection is replaced only when it differs.
        /// </summary>
        public void OnRefreshSelectedObjects()
        {
            // Ignore if this window is not active
            var activeWnd = Window.ActiveWindow as TextEditorWindow;
            if (activeWnd == null || activeWnd.SyntaxEditor != _editorWnd.SyntaxEditor)
                return;

            var ctx = Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document);
            if (ctx == null)
                return;

            // select in Model browser
            if (ctx.RobControllerConnection != null)
            {
                // This fetches a reference to a controller file item that normally does not exist in the controller connection tab
                object objectReference = null;

                // The window Tag holds the object path, and the module name is appended to it
                // below.
                var objectPath = (string)activeWnd.Tag;

                // Check if the document context is a isolated rapid task context
                if (!(ctx is IsolatedRapidTaskContext))
                {
                    objectReference = ControllerManagerInternal.GetObjectReference(objectPath, true);

                    // We want to get current module/routine selected
                    var codectx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
                    if (codectx != null && codectx.Scope.HasFlag(RapidCodeContextScope.Routine))
                    {
                        // Part 2 of the scope URL is the module name. The routine's module is
                        // selected when it exists, and the task reference is used otherwise.
                        string module = ((RapidUrl)codectx.ScopeUrl).Parts[2];
                        // Example: path P and module M give P/M. A null result from the lookup
                        // keeps the reference already found for P.
                        objectPath = objectPath + "/" + module;
                        objectReference = ControllerManagerInternal.GetObjectReference(objectPath, false) ?? objectReference;
                    }
                }
                else
                {
                    try
                    {
                        // Get the system id
                        var systemId = ctx.RobControllerConnection.ControllerInfo.SystemId;

                        // Get the document id of the document
                        var documentId = Language.ExtensionMethods.GetDocumentId(_editorWnd.SyntaxEditor.Document);

                        // The file item root is looked up by system ID and document ID. When no
                        // root is found the item is not searched and the fallback below applies.
                        var connectionTab = ControllerFileItem.FindControllerFileItemRoot(systemId, documentId);
                        if (connectionTab != null)
                        {
                            objectReference = connectionTab.GetControllerFileItem(documentId);
                        }

                        // If we are not able fetch the controller file item well queue up the ControllerObjectReference instead
                        if (objectReference == null)
                        {
                            objectReference = ControllerManagerInternal.GetObjectReference(systemId, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Lookup failures are logged and leave objectReference null, so nothing is
                        // selected.
                        ApplicationLogger.LogException(ex, false);
                    }
                }

                if (objectReference != null)
                {
                    // The selection is cleared and replaced only when a different object is
                    // currently selected.
                    if (SelectedObjects.SingleSelectedObject != objectReference)
                    {
                        // Select the fetched object to show in the controller model browser
                        SelectedObjects.Clear();
                        SelectedObjects.Add(objectReference);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the popup header before showing the menu. An existing header in first position
        /// is removed, and when a symbol is under the caret a header with its name is inserted, so
        /// the header always matches the current caret. OnRefreshSelectedObjects runs before the
        /// menu is shown.
        /// </summary>
        public void OnShowContextMenu(int x, int y)
        {
            var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
            var popupMenu = CommandBarPopup.FromID("RapidEditorMenu");
            var item = popupMenu.Controls[0];

            // Remove the first menu header
            if (item is CommandBarHeader)
                popupMenu.Controls.Remove(item);

            // Insert the current symbol name as the header
            if ((ctx != null) && (ctx.Symbol != null))
            {
                popupMenu.Controls.Insert(0, new CommandBarHeader(ctx.Symbol.Name));
            }

            OnRefreshSelectedObjects();
            popupMenu.Show(x, y);
        }

        #endregion        

        /// <summary>
        /// Task name from the task context URL of the document, read again on every access.
        /// </summary>
        private string TaskName
        {
            get { return Language.ExtensionMethods.RapidTaskContext(_editorWnd.SyntaxEditor.Document).TaskUrl.TaskName; }
        }

        /// <summary>
        /// Moves the controller's program pointer to the caret. It first finds where the pointer
        /// is, changes its routine when needed, confirms with the user on virtual controllers, then
        /// sets the row and column under task mastership with one retry.
        /// </summary>
        private async Task SetProgramPointerToCursor()
        {
            var doc = _editorWnd.SyntaxEditor.Document;

            var controllerSnapshot = Language.ExtensionMethods.GetControllerSnapshot(doc);
            // The caret offset is translated into the snapshot from GetControllerSnapshot before
            // row and column are computed from it.
            var caretOffs = new TextSnapshotOffset(doc.CurrentSnapshot, _editorWnd.SyntaxEditor.Caret.Offset).TranslateTo(controllerSnapshot);

            // ppExist starts true, so if reading the execution state fails the pointer position is
            // still requested; otherwise it is requested only when the task is stopped. Any
            // failure leaves availablePP null.
            bool ppExist = true;
            RobPCP availablePP = null;
            try
            {
                var execState = await Connection.Rapid.GetTaskExecutionState(this.TaskName);
                ppExist = execState == RobExecutionState.Stopped;
            }
            catch (RobApiException) { }

            if (ppExist)
            {
                try
                {
                    availablePP = await Connection.Rapid.GetProgramPointerPosition(this.TaskName);
                }
                catch (RobApiException ex) { }
            }

            // A URL built from RAPID, the task name, and the pointer's module and routine is
            // compared as a string with the caret's scope URL. The scope must change if they
            // differ, or if no pointer or context is known.
            var ctx = RapidCodeContext.Create(_editorWnd.SyntaxEditor);
            //The pp must be changed if it could not be found or if the new pp is not inside the current routine's scope
            var changePpScope = availablePP == null || ctx == null ||
                (string)new RapidUrl("RAPID", this.TaskName, availablePP.ModuleName, availablePP.RoutineName) !=
                ctx.ScopeUrl;

            // Only virtual controllers prompt. A scope change asks with the scope-change warning
            // when a pointer was readable, and otherwise with a generic proceed question. A move
            // within the routine asks with its own warning, and answering No stops before anything
            // is sent.
            if (Connection.ControllerInfo.Type == RobCtrlType.Virtual)
            {
                if (changePpScope)
                {
                    if (ShellTaskDialog.ShowQuestionYesNo(ppExist ? Resource.WarningSetPPChangeScope : Resource.QuestionProceed) ==
                        System.Windows.Forms.DialogResult.No)
                        return;
                }
                else
                {
                    if (ShellTaskDialog.ShowQuestionYesNo(Resource.WarningSetPPWithinScope) == System.Windows.Forms.DialogResult.No)
                        return;
                }
            }

            //Adjust the program pointer scope, if it has changed to the routine where the cursor has its new position
            //(without a code context there is no routine to move to, so only the position is set)
            if (changePpScope && ctx != null)
            {
                // Runs while holding task mastership. When CheckVersion(5, 8, 0) passes the full
                // scope URL is sent; otherwise only part 3 of the URL, the routine name, is sent.
                await Connection.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Task, async () =>
                {
                    //Method is updated to work also relative routine names
                    if (Connection.CheckVersion(5, 8, 0))
                        await Connection.Rapid.SetProgramPointerToRoutineByUrl(this.TaskName, ctx.ScopeUrl);
                    else
                        await Connection.Rapid.SetProgramPointerToRoutine(this.TaskName, new RapidUrl(ctx.ScopeUrl).Parts[3]);
                });
            }

            // Module name as the controller knows it, used for every position call below.
            var moduleName = doc.GetControllerModuleName();

            await Connection.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Task, async () =>
            {
                // ctrlOffsadjusted records whether the caret was already moved to the first
                // non-whitespace character, so the retry below only happens for a position that
                // was not adjusted.
                bool ctrlOffsadjusted = false;
                RobApiException robApiEx = null;
                try
                {
                    //In case the cursor is within space on the actual line
                    var firstVisualCharOffset = caretOffs.Line.FirstNonWhitespaceCharacterOffset;
                    // A caret in leading whitespace, or at or after the line end, moves to the
                    // line's first non-whitespace character. Example: on "    MoveL p1;" a caret
                    // at column 2 moves to column 4 and is sent as 1-based column 5.
                    if (caretOffs.Offset < firstVisualCharOffset || caretOffs.Offset >= caretOffs.Line.EndOffset)
                    {
                        caretOffs = new TextSnapshotOffset(caretOffs.Snapshot, firstVisualCharOffset);
                        ctrlOffsadjusted = true;
                    }

                    //One based row/column
                    await Connection.Rapid.SetProgramPointerToPosition(TaskName, moduleName,
                        new RobPos(caretOffs.Position.Line + 1, caretOffs.Position.Character + 1));
                }
                catch (RobApiException ex)
                {
                    robApiEx = ex;
                }

                // Only when the controller refused the unadjusted position is a second attempt
                // made at the first non-whitespace character; success clears the error.
                if (!ctrlOffsadjusted && robApiEx != null && robApiEx.RobHResult == (int)RobResult.ProgramPointerCannotBeMovedHere)
                {
                    //Cannot be moved to this position, perhaps it is deleted/inserted data/variable declaration. 
                    //Try move to first non-whitespace if possible.
                    var firstVisualCharOffset = caretOffs.Line.FirstNonWhitespaceCharacterOffset;
                    caretOffs = new TextSnapshotOffset(caretOffs.Snapshot, firstVisualCharOffset);
                    try
                    {
                        //One based row/column
                        await Connection.Rapid.SetProgramPointerToPosition(TaskName, moduleName,
                            new RobPos(caretOffs.Position.Line + 1, caretOffs.Position.Character + 1));
                        robApiEx = null;
                    }
                    catch (RobApiException ex)
                    {
                        robApiEx = ex;
                    }
                }

                // A refusal to move and a failure to set the controller mode are not logged; any
                // other remaining error is logged and not rethrown.
                if (robApiEx != null && robApiEx.RobHResult != (int)RobResult.ProgramPointerCannotBeMovedHere && robApiEx.RobHResult != (int)RobResult.FailedToSetControllerIntoCorrectMode)
                    ApplicationLogger.LogException(robApiEx, false);
            });
        }

        public void OnExecuteCommandGroup(CommandGroupExecuteCommandEventArgs e)
        {
        }
    }
}
