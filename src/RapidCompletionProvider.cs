/*
 * Offers code completion for RAPID code in the editor. RequestSession builds a RapidCodeContext at
 * the caret and picks one item builder by scope: module, routine, record definition, or no scope.
 * It then chooses an item to preselect, sorts the items and opens the session. On commit, the
 * chosen text goes to the front of a short recent list that later sessions use for preselection,
 * and the first <...> placeholder of a snippet is selected. The text-change sink opens sessions
 * and upper-cases reserved words; the selection and key sinks share one flag so Tab jumps to the
 * next placeholder token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using ActiproSoftware.Products.SyntaxEditor;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Lexing.Implementation;
using ActiproSoftware.Text.Parsing.LLParser.Implementation;
using ActiproSoftware.Text.RegularExpressions;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.EditActions;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// The recent list, the last session and the placeholder flag are instance fields, so every
    /// session this provider opens reads and updates the same values.
    /// </summary>
    internal class RapidCompletionProvider : CompletionProviderBase, IEditorDocumentTextChangeEventSink, IEditorViewSelectionChangeEventSink, IEditorViewKeyInputEventSink
    {
        /// <summary>
        /// These must equal the token ids that the lexer gives to the context tokens, because they
        /// are only compared with IToken.Id. A mismatch gives no error; the branch that tests it
        /// just never runs.
        /// </summary>
        private const int TokenIdAssignment = 4;
        private const int TokenIdBackslash = 8;
        private const int TokenIdComma = 9;
        private const int TokenIdDot = 11;
        private const int TokenIdOpenParenthesis = 13;
        private const int TokenIdFunc = 22;
        private const int TokenIdFor = 39;
        private const int TokenIdGoTo = 50;
        private const int TokenIdLocal = 57;
        private const int TokenIdConst = 59;
        private const int TokenIdPers = 60;
        private const int TokenIdVar = 61;
        private const int TokenIdIdentifier = 130;

        /// <summary>
        /// Icon providers are created once and shared by all instances. _recordImage is also used
        /// for data types and GOTO labels, not only for records.
        /// </summary>
        private static CommonImageSourceProvider _keywordImage;
        private static CommonImageSourceProvider _routineImage;
        private static CommonImageSourceProvider _recordImage;
        private static CommonImageSourceProvider _fieldImage;
        private static CommonImageSourceProvider _snippetImage;
        /// <summary>
        /// Comparer passed to SortItems just before each session opens, so it decides the order
        /// shown in the list.
        /// </summary>
        private static CompletionItemComparer _itemComparer;
        /// <summary>
        /// Case-insensitive set of instruction names that stay in the list even when the rules mark
        /// them Hidden and no palette lists them (see the procedure filter in AddRoutineItems).
        /// </summary>
        private static HashSet<string> _rapidRulesHiddenExceptions;

        /// <summary>
        /// Session opened last. NotifyDocumentTextChanged checks IsOpen on it, so a session that
        /// has closed blocks nothing, even though the field is never cleared.
        /// </summary>
        private CompletionSession _lastSession;
        /// <summary>
        /// Set when the selection becomes a short &lt;...&gt; placeholder. While it is set, Tab is
        /// taken over to jump to the next placeholder instead of inserting a tab.
        /// </summary>
        private bool _tabMovesToNextPlaceholder;
        /// <summary>
        /// Committed item texts, most recent first, without duplicates and capped at 8 entries by
        /// session_Committed.
        /// </summary>
        private List<string> _lastCompletions = new List<string>();

        /// <summary>
        /// Runs once before first use, because every session depends on the shared images, comparer
        /// and exception set.
        /// </summary>
        static RapidCompletionProvider()
        {
            _keywordImage = new CommonImageSourceProvider(CommonImage.Keyword);
            _routineImage = new CommonImageSourceProvider(CommonImage.MethodPublic);
            _recordImage = new CommonImageSourceProvider(CommonImage.StructurePublic);
            _fieldImage = new CommonImageSourceProvider(CommonImage.FieldPublic);
            _snippetImage = new CommonImageSourceProvider(CommonImage.CodeSnippet);
            _itemComparer = new CompletionItemComparer();
            _rapidRulesHiddenExceptions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            _rapidRulesHiddenExceptions.Add("MoveCDO");
            _rapidRulesHiddenExceptions.Add("MoveJDO");
            _rapidRulesHiddenExceptions.Add("MoveLDO");
            _rapidRulesHiddenExceptions.Add("MoveCSync");
            _rapidRulesHiddenExceptions.Add("MoveJSync");
            _rapidRulesHiddenExceptions.Add("MoveLSync");
            _rapidRulesHiddenExceptions.Add("CallByVar");
            _rapidRulesHiddenExceptions.Add("TPErase");
            _rapidRulesHiddenExceptions.Add("TPShow");
            _rapidRulesHiddenExceptions.Add("TPReadFK");
            _rapidRulesHiddenExceptions.Add("TPReadNum");
            _rapidRulesHiddenExceptions.Add("TPReadDnum");
            _rapidRulesHiddenExceptions.Add("UIMsgBox");
            _rapidRulesHiddenExceptions.Add("UIShow");
            _rapidRulesHiddenExceptions.Add("LoadId");
            _rapidRulesHiddenExceptions.Add("PMgrSetNextPart");
            _rapidRulesHiddenExceptions.Add("PMgrGetNextPart");
            _rapidRulesHiddenExceptions.Add("PMgrRunMenu");
            // Replaces the library's empty-list text with the application's resource string for
            // every completion list.
            SR.SetCustomString(SRName.UICompletionListNoItemsText.ToString(), Resource.CompletionListNoItems);
        }

        public RapidCompletionProvider()
        {
        }

        /// <summary>
        /// Returns true only when a session was opened. It returns false when there is no context
        /// at the caret, when the chosen builder adds no items, or when anything throws.
        /// canCommitWithoutPopup is passed on so that an explicit request with one match can commit
        /// straight away.
        /// </summary>
        public override bool RequestSession(IEditorView view, bool canCommitWithoutPopup)
        {
            try
            {
                // The context is taken at the end of the selection. A null context means the caret
                // is not in a place this provider handles.
                RapidCodeContext ctx = RapidCodeContext.Create(view.Selection.EndSnapshotOffset);
                if (ctx == null)
                {
                    return false;
                }
                CompletionSession session = new CompletionSession();
                session.CanCommitWithoutPopup = canCommitWithoutPopup;
                session.CanFilterUnmatchedItems = true;
                session.CanHighlightMatchedText = true;
                session.IsEnterKeyHandledOnCommit = true;
                session.MatchOptions = CompletionMatchOptions.IsCaseInsensitive;
                session.Context = ctx;
                // When this option is on, only line terminators commit a selection. Otherwise the
                // session keeps the library's default commit characters.
                if ((bool)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "TextEditor.CompletionMode"))
                {
                    session.CommitCharacters = CharClass.LineTerminator;
                }
                ICompletionItem selectedItem = null;
                // Scope is a set of flags tested in a fixed order, so Module wins over Routine,
                // and Routine over RecordDefinition. Global keywords come only when no flag is set
                // at all. Any other flag mix adds nothing, and the request then returns false.
                if (ctx.Scope.HasFlag(RapidCodeContextScope.Module))
                {
                    AddModuleItems(session, ctx, view.SyntaxEditor.Document);
                }
                else if (ctx.Scope.HasFlag(RapidCodeContextScope.Routine))
                {
                    selectedItem = AddRoutineItems(session, ctx, view.SyntaxEditor.Document, view);
                }
                else if (ctx.Scope.HasFlag(RapidCodeContextScope.RecordDefinition))
                {
                    AddRecordItems(session, ctx, view.SyntaxEditor.Document);
                }
                else if (ctx.Scope == 0)
                {
                    AddGlobalItems(session, ctx, view.SyntaxEditor.Document);
                }
                if (session.Items.Count == 0)
                {
                    return false;
                }
                // A single item is always preselected, so canCommitWithoutPopup can commit it at
                // once.
                if (session.Items.Count == 1)
                {
                    selectedItem = session.Items[0];
                }
                // Walks the recent list from newest to oldest and takes the first entry that
                // starts with the typed token and is also among the items. Example: the list holds
                // MoveL then MoveJ and the token is "mo"; MoveL is chosen if it is offered,
                // otherwise MoveJ.
                if (selectedItem == null && !string.IsNullOrEmpty(ctx.TokenText))
                {
                    foreach (string text in _lastCompletions.Where(c => c != null && c.StartsWith(ctx.TokenText, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        selectedItem = session.Items.FirstOrDefault(item => string.Equals(item.Text, text, StringComparison.OrdinalIgnoreCase));
                        if (selectedItem != null)
                        {
                            break;
                        }
                    }
                }
                // Session_Closed later removes the SelectionChanged and Closed handlers, while
                // session_Committed removes its own handler when it runs.
                session.SelectionChanged += Session_SelectionChanged;
                session.Closed += Session_Closed;
                // Items are sorted before Open, so the comparer order is what the user sees first.
                session.SortItems(_itemComparer);
                _lastSession = session;
                session.Committed += session_Committed;
                session.Open(view);
                if (selectedItem != null)
                {
                    session.Selection = new CompletionSelection(selectedItem, CompletionSelectionState.Selected);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while building or opening is logged and reported as no session, so
                // typing is never interrupted.
                ApplicationLogger.LogExceptionOnce(ex, false);
                return false;
            }
        }

        /// <summary>
        /// Unhooks the handlers that RequestSession attached, so the provider does not keep
        /// handling a session that has closed.
        /// </summary>
        private void Session_Closed(object sender, CancelEventArgs e)
        {
            CompletionSession session = (CompletionSession)sender;
            session.SelectionChanged -= Session_SelectionChanged;
            session.Closed -= Session_Closed;
        }

        private void Session_SelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Keeps the recent list up to date and starts snippet navigation. Example: with 8 entries,
        /// committing a new text inserts it at index 0, the count becomes 9 and the oldest entry at
        /// index 8 is dropped. Committing a text already in the list just moves it to the front.
        /// </summary>
        private void session_Committed(object sender, EventArgs e)
        {
            CompletionSession session = (CompletionSession)sender;
            session.Committed -= session_Committed;
            ICompletionItem item = session.Selection.Item;
            if (item != null && item.Text != null)
            {
                _lastCompletions.Remove(item.Text);
                _lastCompletions.Insert(0, item.Text);
                while (_lastCompletions.Count > 8)
                {
                    _lastCompletions.RemoveAt(8);
                }
                // Only items that have pre-text and no post-text are checked, which covers the
                // snippets that are built with an empty post-text.
                if (string.IsNullOrEmpty(item.AutoCompletePostText) && item.AutoCompletePreText != null)
                {
                    // The first '<' and the first '>' mark the first placeholder. Example: for
                    // "WHILE <EXP> DO..." they are at 6 and 10, so offsets start+6 to start+11 are
                    // selected, which is "<EXP>". That selection then sets
                    // _tabMovesToNextPlaceholder in NotifySelectionChanged.
                    int placeholderStart = item.AutoCompletePreText.IndexOf('<');
                    int placeholderEnd = item.AutoCompletePreText.IndexOf('>');
                    if (placeholderStart >= 0 && placeholderEnd > placeholderStart)
                    {
                        // Offsets are counted from the start of the session's snapshot range,
                        // taken as the place where the pre-text was inserted.
                        int startOffset = session.SnapshotRange.StartOffset;
                        session.View.Selection.StartOffset = startOffset + placeholderStart;
                        session.View.Selection.EndOffset = startOffset + placeholderEnd + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Inside a record definition, items appear only at statement start: ENDRECORD plus every
        /// visible data type as a component type. With no symbol table, only ENDRECORD is offered.
        /// </summary>
        private void AddRecordItems(CompletionSession session, RapidCodeContext ctx, ITextDocument document)
        {
            if (ctx.IsStatementStart)
            {
                session.Items.Add(new CompletionItem("ENDRECORD", _keywordImage));
                RapidSymbolTable symbolTable = document.RapidTaskContext().SymbolTable;
                if (symbolTable != null)
                {
                    foreach (RapidSymbolDataType dataType in symbolTable.GetVisibleSymbols((RapidUrl)ctx.ScopeUrl).OfType<RapidSymbolDataType>())
                    {
                        session.Items.Add(new CompletionItem(dataType.Name, _recordImage, new HtmlContentProvider(RapidStringBuilder.FormatSymbolHtml(dataType, 0))));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the items for a routine body or its declarations and returns the item to
        /// preselect, or null. The early checks each end the method, so their order matters: the
        /// more specific token patterns must be checked before the general keyword and symbol
        /// lists.
        /// </summary>
        private ICompletionItem AddRoutineItems(CompletionSession session, RapidCodeContext ctx, ITextDocument document, IEditorView view)
        {
            RapidSymbolTable symbolTable = document.RapidTaskContext().SymbolTable;
            if (symbolTable == null)
            {
                return null;
            }
            // After CONST, VAR or PERS followed by a type identifier, the user is typing a new
            // name, so nothing is offered.
            if (ctx.Scope.HasFlag(RapidCodeContextScope.RoutineDataDeclarationsArea) && ctx.PrevToken.Id == TokenIdIdentifier && IsTokenPersConstVar(ctx.PrevPrevToken))
            {
                return null;
            }
            // Directly after FOR comes a new loop variable name, so the list stays empty.
            if (ctx.PrevToken.Id == TokenIdFor)
            {
                return null;
            }
            // After "FOR <identifier>", FROM is the only valid next word.
            if (ctx.PrevPrevToken.Id == TokenIdFor && ctx.PrevToken.Id == TokenIdIdentifier)
            {
                session.Items.Add(new CompletionItem("FROM", _keywordImage));
                return null;
            }
            // After GOTO, only the labels visible in the current scope are listed. Each label is
            // tagged with its symbol.
            if (ctx.PrevToken.Id == TokenIdGoTo)
            {
                foreach (RapidSymbolLabel label in symbolTable.GetVisibleSymbols((RapidUrl)ctx.ScopeUrl).OfType<RapidSymbolLabel>())
                {
                    CompletionItem labelItem = new CompletionItem(label.Name, _recordImage, null);
                    labelItem.Tag = label;
                    session.Items.Add(labelItem);
                }
                return null;
            }
            ICompletionItem selectedItem = null;
            // After a dot, the record components of the symbol's data type are listed. If the
            // symbol has no data type, or the type is not a record, no items are added and
            // RequestSession returns false.
            if (ctx.PrevToken.Id == TokenIdDot)
            {
                if (ctx.Symbol is IRapidSymbolWithDataType)
                {
                    RapidSymbolRecordType recordType = ((IRapidSymbolWithDataType)ctx.Symbol).FindDataType(symbolTable) as RapidSymbolRecordType;
                    if (recordType != null && recordType.Components != null)
                    {
                        foreach (RapidSymbolRecordComponent component in recordType.Components)
                        {
                            session.Items.Add(new CompletionItem(component.Name, _fieldImage));
                        }
                    }
                }
                return selectedItem;
            }
            // In a routine's own parameter list, data types are offered only where a type can
            // start: after '(', ',' or '\'. A null ScopeUrl falls back to "/RAPID".
            if (ctx.Scope.HasFlag(RapidCodeContextScope.ParameterList))
            {
                if (ctx.PrevToken.Id == TokenIdOpenParenthesis || ctx.PrevToken.Id == TokenIdComma || ctx.PrevToken.Id == TokenIdBackslash)
                {
                    foreach (RapidSymbolDataType dataType in symbolTable.GetVisibleSymbols((RapidUrl)(ctx.ScopeUrl ?? "/RAPID")).OfType<RapidSymbolDataType>())
                    {
                        CompletionItem typeItem = new CompletionItem(dataType.Name, _recordImage, new HtmlContentProvider(RapidStringBuilder.FormatSymbolHtml(dataType, 0)));
                        typeItem.Tag = dataType;
                        session.Items.Add(typeItem);
                    }
                }
                return selectedItem;
            }
            // Describes the call the caret is inside, if there is one. It drives the
            // optional-argument and bracket cases, the preferred argument name, and the exclusion
            // of procedures and data types from the list.
            ArgumentInfoContext argumentContext = ArgumentInfoContext.Create(view);
            if (argumentContext != null)
            {
                // After a typed backslash, only optional arguments are listed, sorted by name.
                // Switches are shown as "\name", other optional arguments as "\name:=", and
                // required non-switch parameters are skipped. The inserted pre-text leaves out the
                // backslash that the label shows.
                if (ctx.TokenText == "\\")
                {
                    foreach (RapidSymbolParameter parameter in argumentContext.CurrentParameters.OrderBy(p => p.Name))
                    {
                        if (parameter.DataType == "switch")
                        {
                            session.Items.Add(new CompletionItem("\\" + parameter.Name, _fieldImage, null, parameter.Name, ""));
                        }
                        else if (!parameter.Required)
                        {
                            session.Items.Add(new CompletionItem("\\" + parameter.Name + ":=", _fieldImage, null, parameter.Name + ":=", ""));
                        }
                    }
                    // No items have been added before this point, so Items[0] is the first
                    // parameter by name. That item is returned for preselection even though the
                    // list is sorted again later.
                    if (session.Items.Count <= 0)
                    {
                        return null;
                    }
                    return session.Items[0];
                }
                // After a typed '[', the default value of the first required parameter is
                // generated. If it starts with '[', a single "[...]" item inserts the rest of it.
                // Example: a default of "[0,0,0]" inserts "0,0,0]". If the default has no bracket,
                // the method goes on to the general lists.
                if (ctx.TokenText == "[")
                {
                    RapidSymbolParameter requiredParameter = argumentContext.CurrentParameters.FirstOrDefault(p => p.Required);
                    if (requiredParameter != null)
                    {
                        string defaultValue = RapidRules.GenerateDefaultValueForType(requiredParameter.DataType, symbolTable, ctx.ScopeUrl);
                        if (defaultValue.StartsWith("["))
                        {
                            session.Items.Add(new CompletionItem("[...]", _fieldImage, null, defaultValue.Substring(1), ""));
                            return session.Items[0];
                        }
                    }
                }
            }
            // Items for the start of a statement. newLine repeats the current line's indent, and
            // indent adds one level of indentation based on the document's tab settings. Snippet
            // placeholders such as <EXP>, <ID> and <VAR> are what commit and Tab navigation
            // select.
            if (ctx.IsStatementStart)
            {
                string newLine = "\n" + ctx.IndentText;
                string indent = StringHelper.GetIndentText(document.AutoConvertTabsToSpaces, document.TabSize, document.TabSize);
                session.Items.Add(new CompletionItem("WHILE", _keywordImage));
                session.Items.Add(new CompletionItem("WHILE...ENDWHILE", _snippetImage, null, string.Concat(new string[] { "WHILE <EXP> DO\n", ctx.IndentText, indent, newLine, "ENDWHILE" }), ""));
                session.Items.Add(new CompletionItem("IF", _keywordImage));
                session.Items.Add(new CompletionItem("IF...ENDIF", _snippetImage, null, string.Concat(new string[] { "IF <EXP> THEN", newLine, indent, newLine, "ENDIF" }), ""));
                session.Items.Add(new CompletionItem("IF...ELSEIF...ENDIF", _snippetImage, null, string.Concat(new string[] { "IF <EXP> THEN", newLine, indent, newLine, "ELSEIF <EXP> THEN", newLine, "ELSE", newLine, "ENDIF" }), ""));
                session.Items.Add(new CompletionItem("FOR...ENDFOR", _snippetImage, null, string.Concat(new string[] { "FOR <ID> FROM <EXP> TO <EXP> DO", newLine, indent, newLine, "ENDFOR" }), ""));
                session.Items.Add(new CompletionItem("FOR", _keywordImage));
                session.Items.Add(new CompletionItem("TEST", _keywordImage));
                session.Items.Add(new CompletionItem("TEST...ENDTEST", _snippetImage, null, string.Concat(new string[] { "TEST <EXP>", newLine, "CASE <EXP>:", newLine, "DEFAULT:", newLine, "ENDTEST" }), ""));
                session.Items.Add(new CompletionItem("CONNECT", _keywordImage));
                session.Items.Add(new CompletionItem("CONNECT...WITH", _snippetImage, null, "CONNECT <VAR> WITH <ID>", ""));
                session.Items.Add(new CompletionItem("GOTO", _keywordImage));
                session.Items.Add(new CompletionItem("RETURN", _keywordImage));
                session.Items.Add(new CompletionItem("RAISE", _keywordImage));
                session.Items.Add(new CompletionItem("RETRY", _keywordImage));
                session.Items.Add(new CompletionItem("TRYNEXT", _keywordImage));
                session.Items.Add(new CompletionItem("EXIT", _keywordImage));
                // Local CONST and VAR declarations are offered only in the routine's data
                // declarations area.
                if (ctx.Scope.HasFlag(RapidCodeContextScope.RoutineDataDeclarationsArea))
                {
                    session.Items.Add(new CompletionItem("CONST", _keywordImage));
                    session.Items.Add(new CompletionItem("VAR", _keywordImage));
                }
                // Routine-ending and handler keywords are shown only when the caret is not inside
                // a FOR, IF or WHILE block; a TEST block alone does not hide them. Which END
                // keyword appears depends on the type of the routine symbol.
                if (!ctx.Scope.HasFlag(RapidCodeContextScope.For) && !ctx.Scope.HasFlag(RapidCodeContextScope.If) && !ctx.Scope.HasFlag(RapidCodeContextScope.While))
                {
                    if (ctx.RoutineSymbol is RapidSymbolProcedure)
                    {
                        session.Items.Add(new CompletionItem("ENDPROC", _keywordImage));
                    }
                    else if (ctx.RoutineSymbol is RapidSymbolFunction)
                    {
                        session.Items.Add(new CompletionItem("ENDFUNC", _keywordImage));
                    }
                    else if (ctx.RoutineSymbol is RapidSymbolTrap)
                    {
                        session.Items.Add(new CompletionItem("ENDTRAP", _keywordImage));
                    }
                    session.Items.Add(new CompletionItem("BACKWARD", _keywordImage));
                    session.Items.Add(new CompletionItem("ERROR", _keywordImage));
                    session.Items.Add(new CompletionItem("UNDO", _keywordImage));
                }
                // Checked in the order FOR, IF, WHILE, TEST, so when several of these flags are
                // set only the first matching block's keywords are added.
                if (ctx.Scope.HasFlag(RapidCodeContextScope.For))
                {
                    session.Items.Add(new CompletionItem("ENDFOR", _keywordImage));
                }
                else if (ctx.Scope.HasFlag(RapidCodeContextScope.If))
                {
                    session.Items.Add(new CompletionItem("ELSEIF", _keywordImage));
                    session.Items.Add(new CompletionItem("ELSE", _keywordImage));
                    session.Items.Add(new CompletionItem("ENDIF", _keywordImage));
                }
                else if (ctx.Scope.HasFlag(RapidCodeContextScope.While))
                {
                    session.Items.Add(new CompletionItem("ENDWHILE", _keywordImage));
                }
                else if (ctx.Scope.HasFlag(RapidCodeContextScope.Test))
                {
                    session.Items.Add(new CompletionItem("ENDTEST", _keywordImage));
                    session.Items.Add(new CompletionItem("CASE", _keywordImage));
                    session.Items.Add(new CompletionItem("DEFAULT", _keywordImage));
                }
            }
            else if (ctx.PrevToken.Id != TokenIdAssignment)
            {
                session.Items.Add(new CompletionItem("AND", _keywordImage));
                session.Items.Add(new CompletionItem("DIV", _keywordImage));
                session.Items.Add(new CompletionItem("OR", _keywordImage));
                session.Items.Add(new CompletionItem("NOT", _keywordImage));
                session.Items.Add(new CompletionItem("MOD", _keywordImage));
                session.Items.Add(new CompletionItem("XOR", _keywordImage));
                session.Items.Add(new CompletionItem("DO", _keywordImage));
                session.Items.Add(new CompletionItem("THEN", _keywordImage));
                session.Items.Add(new CompletionItem("TO", _keywordImage));
                session.Items.Add(new CompletionItem("WITH", _keywordImage));
                session.Items.Add(new CompletionItem("STEP", _keywordImage));
                session.Items.Add(new CompletionItem("TRUE", _keywordImage));
                session.Items.Add(new CompletionItem("FALSE", _keywordImage));
                session.Items.Add(new CompletionItem("INOUT", _keywordImage));
            }

            // Symbols are deduplicated by name, ignoring case. The first symbol of a name in
            // GetVisibleSymbols order is the one listed.
            HashSet<string> addedNames = new HashSet<string>();
            IEnumerable<RapidSymbol> visibleSymbols = symbolTable.GetVisibleSymbols((RapidUrl)(ctx.ScopeUrl ?? "/RAPID"));
            string curDataType = null;
            System.Text.RegularExpressions.Regex filterRegex = null;
            string preferredName = null;
            RapidRules rapidRules = document.RapidTaskContext().RapidRules;
            // A call whose current parameter is a single required one gets three things: a
            // suggested argument name from the rules to preselect, the parameter's type for
            // filtering, and an optional case-insensitive name regex from the instruction
            // metadata. Otherwise the filter type comes from the left side of an assignment.
            if (rapidRules != null && argumentContext != null && argumentContext.CurrentParameters.Count == 1 && argumentContext.CurrentParameters[0].Required)
            {
                RapidSymbolParameter parameter = argumentContext.CurrentParameters[0];
                preferredName = rapidRules.GetArgumentTextForCompletion(argumentContext.RoutineSymbol.Name, parameter, new TextSnapshotOffset(view.CurrentSnapshot, view.Selection.LastOffset));
                curDataType = parameter.DataType;
                RapidMetaDataArgument metaDataArgument = document.RapidTaskContext().MetaData?.GetInstruction(argumentContext.RoutineSymbol.Name)?.GetArgument(parameter.Name);
                if (!string.IsNullOrEmpty(metaDataArgument?.FilterRegEx))
                {
                    filterRegex = new System.Text.RegularExpressions.Regex(metaDataArgument.FilterRegEx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
            }
            else if (ctx.AssignmentExpressionType != null)
            {
                curDataType = ctx.AssignmentExpressionType.Name;
            }
            // No type filter tabs are created for bool.
            if (curDataType == "bool")
            {
                curDataType = null;
            }
            // After CONST, VAR or PERS, procedures, functions and data declarations are all
            // skipped below, so only data types can remain.
            bool afterStorageKeyword = IsTokenPersConstVar(ctx.PrevToken);
            RapidParseData parseData = (RapidParseData)((ICodeDocument)document).ParseData;
            // At statement start, when the rules gave no preferred name, this scans parsed calls
            // before the caret and remembers the last one whose name starts with the typed token.
            // Example: earlier calls MoveJ then MoveL with token "Mo" give MoveL, and an empty
            // token gives the last call before the caret.
            if (preferredName == null && parseData != null && parseData.DomDocument != null && ctx.IsStatementStart)
            {
                // The caret offset is translated into the snapshot the parse data was built from,
                // so that it can be compared with the AST offsets.
                TextSnapshotOffset parseOffset = ctx.SnapshotOffset.TranslateTo(parseData.Snapshot, TextOffsetTrackingMode.Negative);
                foreach (RapidDomRoutine routine in parseData.DomDocument.Module.Routines)
                {
                    // Routines are visited in order, and the scan stops at the first routine that
                    // starts after the caret. Inside a routine it stops at the first call that
                    // ends after the caret.
                    if (routine.AstNode.StartOffset > parseOffset.Offset)
                    {
                        break;
                    }
                    foreach (RapidDomCallStatement callStatement in routine.Statements.OfType<RapidDomCallStatement>())
                    {
                        if (callStatement.AstNode.EndOffset > parseOffset.Offset)
                        {
                            break;
                        }
                        if (callStatement.RoutineSymbol.Name.StartsWith(ctx.TokenText, StringComparison.InvariantCultureIgnoreCase))
                        {
                            preferredName = callStatement.RoutineSymbol.Name;
                        }
                    }
                }
            }
            foreach (RapidSymbol symbol in visibleSymbols)
            {
                if (addedNames.Contains(symbol.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                IImageSourceProvider image = null;
                // Procedures are statements, so they are listed only at statement start, outside
                // call arguments, and not after an assignment token or a storage keyword.
                if (symbol is RapidSymbolProcedure)
                {
                    if (afterStorageKeyword || !ctx.IsStatementStart || argumentContext != null || ctx.PrevToken.Id == TokenIdAssignment)
                    {
                        continue;
                    }
                    if (rapidRules != null && rapidRules.Instructions.ContainsKey(symbol.Name))
                    {
                        // An instruction that the rules mark Hidden is left out, unless some
                        // palette lists it or it is in _rapidRulesHiddenExceptions.
                        if (!rapidRules.Palettes.SelectMany(p => p.Items).Any(i => i.Name == symbol.Name) && rapidRules.Instructions[symbol.Name].Hidden && !_rapidRulesHiddenExceptions.Contains(symbol.Name))
                        {
                            continue;
                        }
                    }
                    image = _routineImage;
                }
                else if (symbol is RapidSymbolFunction)
                {
                    // Functions return values, so they are offered only inside expressions and
                    // never at statement start.
                    if (afterStorageKeyword || ctx.IsStatementStart)
                    {
                        continue;
                    }
                    image = _routineImage;
                }
                else if (symbol is RapidSymbolDataDeclaration)
                {
                    RapidSymbolDataDeclaration declaration = (RapidSymbolDataDeclaration)symbol;
                    // At statement start a constant cannot be the target, so constants are skipped
                    // there. In a routine body, data whose type reports
                    // RobSymbolValueType.NonValue is skipped as well.
                    if (afterStorageKeyword || ctx.IsStatementStart && declaration.Kind == RapidSymbolDataDeclarationKind.Constant)
                    {
                        continue;
                    }
                    if (ctx.IsStatementStart && ctx.Scope.HasFlag(RapidCodeContextScope.Routine))
                    {
                        RapidSymbolDataType declarationType = declaration.FindDataType(symbolTable);
                        if (declarationType != null && declarationType.GetValueType(symbolTable) == RobSymbolValueType.NonValue)
                        {
                            continue;
                        }
                    }
                    image = _fieldImage;
                }
                else
                {
                    // Of the remaining symbols, only data types are kept. They are dropped inside
                    // call arguments, after an assignment, when an assignment type is known, and
                    // in a routine body outside its declarations area.
                    if (!(symbol is RapidSymbolDataType) || argumentContext != null || ctx.PrevToken.Id == TokenIdAssignment || ctx.AssignmentExpressionType != null || ctx.Scope.HasFlag(RapidCodeContextScope.Routine) && !ctx.Scope.HasFlag(RapidCodeContextScope.RoutineDataDeclarationsArea))
                    {
                        continue;
                    }
                    image = _recordImage;
                }
                addedNames.Add(symbol.Name);
                CompletionItem symbolItem = new CompletionItem(symbol.Name, image, new HtmlContentProvider(RapidStringBuilder.FormatSymbolHtml(symbol, 0)));
                symbolItem.Tag = symbol;
                session.Items.Add(symbolItem);
                if (string.Equals(symbol.Name, preferredName, StringComparison.OrdinalIgnoreCase))
                {
                    selectedItem = symbolItem;
                }
            }
            // With a known expected type, two tabs are added. The type tab hides a declaration or
            // function whose data type differs; items with no data type, such as keywords and
            // procedures, stay. When a metadata regex exists, any item whose text does not match
            // it is also hidden. Example: expecting "num", a "string" variable is hidden and AND
            // stays.
            if (curDataType != null)
            {
                CompletionFilter typeFilter = new CompletionFilter("TypeFilter", (s, item) =>
                {
                    string itemDataType = null;
                    if (item.Tag is RapidSymbolDataDeclaration)
                    {
                        itemDataType = ((RapidSymbolDataDeclaration)item.Tag).DataType;
                    }
                    else if (item.Tag is RapidSymbolFunction)
                    {
                        itemDataType = ((RapidSymbolFunction)item.Tag).DataType;
                    }
                    if (filterRegex != null && !filterRegex.IsMatch(item.Text))
                    {
                        return true;
                    }
                    return itemDataType != null && itemDataType != curDataType;
                });
                typeFilter.DisplayMode = CompletionFilterDisplayMode.Tab;
                typeFilter.Content = curDataType;
                // The All tab's predicate hides nothing, so returning false here means the item is
                // kept.
                CompletionFilter allFilter = new CompletionFilter("AllFilter", (s, item) => false) { DisplayMode = CompletionFilterDisplayMode.AllTab };
                allFilter.Content = "All";
                session.Filters.Add(typeFilter);
                session.Filters.Add(allFilter);
            }
            return selectedItem;
        }

        /// <summary>
        /// True for the CONST, VAR and PERS tokens, which come before a data type in a declaration.
        /// </summary>
        private bool IsTokenPersConstVar(IToken token)
        {
            return token.Id == TokenIdConst || token.Id == TokenIdVar || token.Id == TokenIdPers;
        }

        /// <summary>
        /// With no scope, only module headers and module attribute keywords are offered.
        /// </summary>
        private void AddGlobalItems(CompletionSession session, RapidCodeContext ctx, IEditorDocument doc)
        {
            session.Items.Add(new CompletionItem("MODULE", _keywordImage));
            session.Items.Add(new CompletionItem("SYSMODULE", _keywordImage));
            session.Items.Add(new CompletionItem("READONLY", _keywordImage));
            session.Items.Add(new CompletionItem("VIEWONLY", _keywordImage));
            session.Items.Add(new CompletionItem("NOVIEW", _keywordImage));
            session.Items.Add(new CompletionItem("NOSTEPIN", _keywordImage));
        }

        /// <summary>
        /// Builds the items between routines in a module. It lists data types where a declaration
        /// or function return type is expected, adds declaration keywords for the area the caret is
        /// in, and adds constants of the matching type as initial values.
        /// </summary>
        private void AddModuleItems(CompletionSession session, RapidCodeContext ctx, ITextDocument document)
        {
            RapidSymbolTable symbolTable = document.RapidTaskContext().SymbolTable;
            if (ctx.Scope.HasFlag(RapidCodeContextScope.DataDeclarationsArea) && symbolTable != null && ctx.IsText)
            {
                // In the data declarations area, data types matching the current text are listed
                // at statement start or right after CONST, VAR or PERS. They are deduplicated by
                // name, ignoring case.
                if (ctx.IsStatementStart || ctx.PrevToken.Id == TokenIdConst || ctx.PrevToken.Id == TokenIdVar || ctx.PrevToken.Id == TokenIdPers)
                {
                    HashSet<string> addedTypes = new HashSet<string>();
                    foreach (RapidSymbolDataType dataType in symbolTable.FindSymbols(ctx.CurText, (RapidUrl)(ctx.ScopeUrl ?? "/RAPID")).OfType<RapidSymbolDataType>())
                    {
                        if (!addedTypes.Contains(dataType.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            addedTypes.Add(dataType.Name);
                            session.Items.Add(new CompletionItem(dataType.Name, _recordImage, new HtmlContentProvider(RapidStringBuilder.FormatSymbolHtml(dataType, 0))));
                        }
                    }
                }
            }
            if (ctx.IsStatementStart)
            {
                session.Items.Add(new CompletionItem("LOCAL", _keywordImage));
            }
            // LOCAL itself appears only at statement start, but the declaration keywords below
            // also follow a LOCAL that has already been typed.
            if (ctx.IsStatementStart || ctx.PrevToken.Id == TokenIdLocal)
            {
                if (ctx.Scope.HasFlag(RapidCodeContextScope.TypeDefinitionsArea))
                {
                    session.Items.Add(new CompletionItem("RECORD", _keywordImage));
                    session.Items.Add(new CompletionItem("RECORD...ENDRECORD", _snippetImage, null, "RECORD <ID>\n" + ctx.IndentText + "ENDRECORD", ""));
                    session.Items.Add(new CompletionItem("ALIAS", _keywordImage));
                }
                if (ctx.Scope.HasFlag(RapidCodeContextScope.DataDeclarationsArea))
                {
                    session.Items.Add(new CompletionItem("CONST", _keywordImage));
                    session.Items.Add(new CompletionItem("VAR", _keywordImage));
                    session.Items.Add(new CompletionItem("PERS", _keywordImage));
                    session.Items.Add(new CompletionItem("TASK PERS", _keywordImage));
                }
                if (ctx.Scope.HasFlag(RapidCodeContextScope.RoutineDeclarationsArea))
                {
                    // Only the PROC snippet has a body line with an <SMT> placeholder, indented
                    // twice by the current line's indent. The FUNC and TRAP snippets put the END
                    // keyword on the next line.
                    session.Items.Add(new CompletionItem("PROC...ENDPROC", _snippetImage, null, "PROC <ID>()\n" + ctx.IndentText + ctx.IndentText + "<SMT>\n" + ctx.IndentText + "ENDPROC", ""));
                    session.Items.Add(new CompletionItem("PROC", _keywordImage));
                    session.Items.Add(new CompletionItem("FUNC...ENDFUNC", _snippetImage, null, "FUNC <ID> <ID>()\n" + ctx.IndentText + "ENDFUNC", ""));
                    session.Items.Add(new CompletionItem("FUNC", _keywordImage));
                    session.Items.Add(new CompletionItem("TRAP...ENDTRAP", _snippetImage, null, "TRAP <ID>\n" + ctx.IndentText + "ENDTRAP", ""));
                    session.Items.Add(new CompletionItem("TRAP", _keywordImage));
                }
            }
            // After FUNC comes the return type, so data types matching the current text are
            // listed.
            if (symbolTable != null && ctx.Scope.HasFlag(RapidCodeContextScope.RoutineDeclarationsArea) && ctx.PrevToken.Id == TokenIdFunc && ctx.IsText)
            {
                HashSet<string> addedTypes = new HashSet<string>();
                foreach (RapidSymbolDataType dataType in symbolTable.FindSymbols(ctx.CurText, (RapidUrl)(ctx.ScopeUrl ?? "/RAPID")).OfType<RapidSymbolDataType>())
                {
                    if (!addedTypes.Contains(dataType.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        addedTypes.Add(dataType.Name);
                        session.Items.Add(new CompletionItem(dataType.Name, _recordImage, new HtmlContentProvider(RapidStringBuilder.FormatSymbolHtml(dataType, 0))));
                    }
                }
            }
            // For an initial value of a non-PERS declaration with a known type, constants of
            // exactly that type are offered. Example: in "VAR num x := " only CONST num
            // declarations appear.
            if (symbolTable != null && ctx.Scope.HasFlag(RapidCodeContextScope.DataDeclarationsArea) && ctx.AssignmentExpressionType != null && !ctx.AssignmentStorageTypeIsPers)
            {
                HashSet<string> addedConstants = new HashSet<string>();
                foreach (RapidSymbolDataDeclaration constant in symbolTable.GetVisibleSymbols((RapidUrl)(ctx.ScopeUrl ?? "/RAPID")).OfType<RapidSymbolDataDeclaration>().Where(dd => dd.Kind == RapidSymbolDataDeclarationKind.Constant).Where(dd => dd.DataType == ctx.AssignmentExpressionType.Name))
                {
                    if (!addedConstants.Contains(constant.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        addedConstants.Add(constant.Name);
                        session.Items.Add(new CompletionItem(constant.Name, _fieldImage, new HtmlContentProvider(RapidStringBuilder.FormatSymbolHtml(constant, 0))));
                    }
                }
            }
        }

        /// <summary>
        /// While the last session is open, a typed text that matches an item exactly, ignoring
        /// case, selects that item, and no new session starts. Otherwise a session opens at the
        /// start of a typed word or after ".", "\" or "[", which are the triggers AddRoutineItems
        /// handles.
        /// </summary>
        public void NotifyDocumentTextChanged(SyntaxEditor editor, EditorSnapshotChangedEventArgs e)
        {
            if (_lastSession != null && _lastSession.IsOpen)
            {
                ICompletionItem matchingItem = _lastSession.Items.FirstOrDefault(item => string.Equals(item.Text, _lastSession.TypedText, StringComparison.OrdinalIgnoreCase));
                if (matchingItem != null)
                {
                    _lastSession.Selection = new CompletionSelection(matchingItem, CompletionSelectionState.Selected);
                }
                return;
            }
            if (e.IsTypedWordStart)
            {
                RequestSession(editor.ActiveView, false);
                return;
            }
            if (e.TypedText == ".")
            {
                RequestSession(editor.ActiveView, false);
                return;
            }
            if (e.TypedText == "\\")
            {
                RequestSession(editor.ActiveView, false);
                return;
            }
            if (e.TypedText == "[")
            {
                RequestSession(editor.ActiveView, false);
            }
        }

        /// <summary>
        /// Upper-cases a reserved word when it is finished by a character that cannot be part of a
        /// RAPID word, or by Enter. The pending change is cancelled and replaced by the upper-cased
        /// word plus the typed text, so "endif " becomes "ENDIF ". Words already in upper case are
        /// left alone.
        /// </summary>
        public void NotifyDocumentTextChanging(SyntaxEditor editor, EditorSnapshotChangingEventArgs e)
        {
            try
            {
                if (e.TypedText != null && !RapidLanguageUtils.IsValidRapidCharacter(e.TypedText.First()) || e.TextChange.Type == TextChangeTypes.Enter)
                {
                    string word = editor.ActiveView.GetCurrentWordText();
                    if (RapidLanguageUtils.IsReservedWord(word) && word != word.ToUpperInvariant())
                    {
                        RapidCodeContext ctx = RapidCodeContext.Create(editor);
                        if (ctx == null)
                        {
                            return;
                        }
                        // If the caret is before the end of the token range, the word is being
                        // edited in the middle, so it is not rewritten.
                        if (ctx.SnapshotOffset.Offset < ctx.TextRange.EndOffset)
                        {
                            return;
                        }
                        editor.ActiveView.ExecuteEditAction(new SelectWordAction());
                        editor.ActiveView.ExecuteEditAction(new DeleteAction());
                        editor.ActiveView.ExecuteEditAction(new TypingAction(word.ToUpperInvariant() + e.TypedText, false));
                        // For Enter, the line break is added after the rewritten word, because the
                        // original change has been cancelled.
                        if (e.TextChange.Type == TextChangeTypes.Enter)
                        {
                            editor.ActiveView.ExecuteEditAction(new InsertLineBreakAction());
                        }
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// A selection of 4 or 5 characters in angle brackets, such as "&lt;ID&gt;" or
        /// "&lt;EXP&gt;", turns on Tab navigation. Moving the caret to another line with no
        /// selection turns it off.
        /// </summary>
        public void NotifySelectionChanged(IEditorView view, EditorViewSelectionEventArgs e)
        {
            if (e.View.Selection.Length > 0)
            {
                string selectedText = e.View.SelectedText;
                if (selectedText.Length >= 4 && selectedText.Length <= 5 && selectedText.StartsWith("<") && selectedText.EndsWith(">"))
                {
                    _tabMovesToNextPlaceholder = true;
                }
            }
            else if (_tabMovesToNextPlaceholder)
            {
                if (e.LastCaretPosition.Line != e.CaretPosition.Line)
                {
                    _tabMovesToNextPlaceholder = false;
                }
            }
        }

        /// <summary>
        /// With navigation on, Tab is consumed. The token reader starts at the end of the
        /// selection, so the placeholder already selected is skipped. The next token the scan stops
        /// on is selected and deleted, leaving the caret where the user types the value. The flag
        /// stays set, so repeated Tabs keep moving forward.
        /// </summary>
        public void NotifyKeyDown(IEditorView view, KeyEventArgs e)
        {
            if (_tabMovesToNextPlaceholder && e.Key == Key.Tab)
            {
                e.Handled = true;
                ITextSnapshotReader reader = view.CurrentSnapshot.GetReader(view.Selection.EndOffset);
                while (!reader.IsAtSnapshotEnd && !RapidTokenId.IsPlaceholderClassificationType(reader.Token.Id))
                {
                    reader.GoToNextToken();
                }
                if (reader.Token != null)
                {
                    view.Selection.StartOffset = reader.Token.StartOffset;
                    view.Selection.EndOffset = reader.Token.EndOffset;
                    view.DeleteSelectedText(TextChangeTypes.Delete);
                    _tabMovesToNextPlaceholder = true;
                }
            }
        }

        /// <summary>
        /// The Tab key-up is also marked handled while navigation is on, so no other handler acts
        /// on the same key press.
        /// </summary>
        public void NotifyKeyUp(IEditorView view, KeyEventArgs e)
        {
            if (_tabMovesToNextPlaceholder && e.Key == Key.Tab)
            {
                e.Handled = true;
            }
        }
    }
}
