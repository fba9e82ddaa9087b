/*
 * Works out, for one offset in a Rapid code document, what the code around it is: the word there,
 * the two tokens before it, the token at the offset, the scope taken from the parse tree (module
 * areas, routine, parameter list, record definition, and an enclosing IF, WHILE, FOR or TEST),
 * whether a statement starts there, and, right of an assignment, the expected data type and record
 * component. Create reads tokens forward and backward with an ITextSnapshotReader. It then walks
 * the AST through the parse data's node-to-symbol map and finishes with AnalyzeAssignment and
 * GetIdentifierSymbol. The last result is kept in static fields and returned again for an equal
 * snapshot offset and the same parse data object, until ClearCachedCodeContext resets it.
 */
namespace RobotStudio.UI.Rapid
{
    using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
    using ActiproSoftware.Text;
    using ActiproSoftware.Text.Lexing;
    using ActiproSoftware.Text.Parsing;
    using ActiproSoftware.Text.Utility;
    using ActiproSoftware.Windows.Controls.SyntaxEditor;
    using RobotStudio.Services.Rapid;
    using RobotStudio.Services.Rapid.Language;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class RapidCodeContext
    {
        /// <summary>
        /// First token before the current word, or before the offset when no word is there, found
        /// after skipping whitespace characters backwards. It is the shared NullToken when the
        /// reader finds none.
        /// </summary>
        public IToken PrevToken { get; private set; }

        /// <summary>
        /// Token before PrevToken, found the same way, with the same NullToken fallback.
        /// </summary>
        public IToken PrevPrevToken { get; private set; }

        /// <summary>
        /// Text of the identifier or reserved word at or directly before the offset. It stays null
        /// when IsText is false.
        /// </summary>
        public string CurText { get; private set; }

        /// <summary>
        /// True when the offset lies on an identifier or reserved word, or directly after one with
        /// no whitespace between them.
        /// </summary>
        public bool IsText { get; private set; }

        public TextSnapshotOffset SnapshotOffset { get; private set; }

        public TextRange TextRange { get; private set; }

        /// <summary>
        /// Flags built up in Create: a base of Module, Routine or RecordDefinition, plus area and
        /// block flags such as DataDeclarationsArea, ParameterList or If.
        /// </summary>
        public RapidCodeContextScope Scope { get; private set; }

        /// <summary>
        /// Token at the offset, or the token before it when the offset sits exactly at the start of
        /// a token that is neither an identifier nor a reserved word.
        /// </summary>
        public IToken Token { get; private set; }

        public string TokenText { get; private set; }

        public string IndentText { get; private set; }

        /// <summary>
        /// Symbol that GetIdentifierSymbol finds for the identifier under the reader at the end of
        /// Create, looked up from ScopeUrl. It is null when that token is no identifier or no scope
        /// URL was found.
        /// </summary>
        public RapidSymbol Symbol { get; private set; }

        /// <summary>
        /// Instances come only from Create, which fills the properties.
        /// </summary>
        private RapidCodeContext()
        {
        }

        /// <summary>
        /// Uses the end of the selection when a selection object exists, otherwise the caret
        /// offset, in the active view's current snapshot.
        /// </summary>
        public static RapidCodeContext Create(SyntaxEditor editor)
        {
            int offset;
            if (editor.ActiveView.Selection != null)
            {
                offset = editor.ActiveView.Selection.EndOffset;
            }
            else
            {
                offset = editor.Caret.Offset;
            }
            return RapidCodeContext.Create(new TextSnapshotOffset(editor.ActiveView.CurrentSnapshot, offset));
        }

        /// <summary>
        /// Returns null for a document that is not an ICodeDocument, one without a Rapid task
        /// context, an empty snapshot, an offset inside the excluded tokens below, or any
        /// exception, which is logged. Otherwise it builds a new context or returns the cached one.
        /// </summary>
        internal static RapidCodeContext Create(TextSnapshotOffset snapshotOffset)
        {
            ICodeDocument codeDocument = snapshotOffset.Snapshot.Document as ICodeDocument;
            RapidCodeContext result;
            if (codeDocument == null)
            {
                result = null;
            }
            else
            {
                if (codeDocument.RapidTaskContext() == null)
                {
                    result = null;
                }
                else if (snapshotOffset.Snapshot.Length == 0)
                {
                    result = null;
                }
                else if (RapidCodeContext._cachedCodeContext != null && RapidCodeContext._cachedCodeContextOffset == snapshotOffset && codeDocument.ParseData == RapidCodeContext._cachedParseData)
                {
                    // Cache hit: the snapshot offset is equal and the document's ParseData is
                    // still the same object as when the cached context was built.
                    result = RapidCodeContext._cachedCodeContext;
                }
                else
                {
                    try
                    {
                        ITextSnapshotReader textSnapshotReader = snapshotOffset.Snapshot.GetReader(snapshotOffset.Offset);
                        textSnapshotReader.Options.InitialTokenLoadBufferLength = 50;
                        textSnapshotReader.Options.DefaultTokenLoadBufferLength = 100;
                        IToken token = textSnapshotReader.Token;
                        // When the token at the offset has id 3, the token before it is judged
                        // instead.
                        if (token.Id == 3)
                        {
                            token = textSnapshotReader.PeekTokenReverse();
                        }
                        if (token != null)
                        {
                            // Offsets in a comment, in tokens with ids 160 or 141, or on a '!'
                            // token get no context. The cached context is dropped, so a later call
                            // at the same offset fails the non-null cache check and runs this
                            // analysis again.
                            if (token.Id == 160 || token.Id == RapidTokenId.Comment || token.Id == 141 || textSnapshotReader.TokenText == "!")
                            {
                                RapidCodeContext._cachedCodeContext = null;
                                RapidCodeContext._cachedCodeContextOffset = snapshotOffset;
                                return null;
                            }
                        }
                        RapidCodeContext rapidCodeContext = new RapidCodeContext();
                        // Read at the original offset, before the reader is moved by the steps
                        // below.
                        rapidCodeContext.WhitespaceOnlyAfterOnLine = textSnapshotReader.BufferReader.IsWhitespaceOnlyAfterOnLine;
                        // Taken before any movement. When the offset directly follows whitespace,
                        // a word before the offset is not treated as the current word.
                        bool afterWhitespace = textSnapshotReader.PrevCharacterIsWhitespace();
                        // Saves the reader position for the backward scan; the Pop below restores
                        // it.
                        textSnapshotReader.BufferReader.Push();
                        // Example: with the caret inside "MoveL", the token is an identifier, so
                        // the reader moves to the start of "MoveL" and CurText becomes "MoveL".
                        bool isText = textSnapshotReader.Token.Id == RapidTokenId.Identifier || RapidTokenId.IsReservedWordClassificationType(textSnapshotReader.Token.Id);
                        if (isText)
                        {
                            textSnapshotReader.GoToCurrentTokenStart();
                        }
                        else if (!afterWhitespace)
                        {
                            // Example: in "abc(" with the caret before "(", the "(" token is no
                            // word, but "abc" ends exactly at the offset, so the reader steps back
                            // onto it and CurText becomes "abc".
                            IToken previousToken = textSnapshotReader.PeekTokenReverse();
                            isText = (previousToken != null && previousToken.EndOffset == textSnapshotReader.Offset && (previousToken.Id == RapidTokenId.Identifier || RapidTokenId.IsReservedWordClassificationType(previousToken.Id)));
                            if (isText)
                            {
                                textSnapshotReader.ReadTokenReverse();
                            }
                        }
                        if (isText)
                        {
                            rapidCodeContext.CurText = textSnapshotReader.TokenText;
                        }
                        rapidCodeContext.IsText = isText;
                        // Skips whitespace character by character, so PrevToken is the first
                        // non-whitespace token before the word or offset.
                        while (textSnapshotReader.PrevCharacterIsWhitespace())
                        {
                            textSnapshotReader.ReadCharacterReverse();
                        }
                        // ReadTokenReverse yields null at the snapshot start; the shared NullToken
                        // keeps PrevToken non-null.
                        rapidCodeContext.PrevToken = (textSnapshotReader.ReadTokenReverse() ?? RapidCodeContext._nullToken);
                        while (textSnapshotReader.PrevCharacterIsWhitespace())
                        {
                            textSnapshotReader.ReadCharacterReverse();
                        }
                        rapidCodeContext.PrevPrevToken = (textSnapshotReader.ReadTokenReverse() ?? RapidCodeContext._nullToken);
                        textSnapshotReader.BufferReader.Pop();
                        // A fresh reader at the original offset is used for the forward analysis
                        // that follows.
                        textSnapshotReader = snapshotOffset.Snapshot.GetReader(snapshotOffset.Offset);
                        textSnapshotReader.GoToCurrentTokenStart();
                        // True when the offset falls after the token's first character. Example: a
                        // token starting at 10 with the offset at 12 is "inside"; an offset of
                        // exactly 10 is not.
                        bool insideToken = !(snapshotOffset.Offset == textSnapshotReader.Offset);
                        rapidCodeContext.SnapshotOffset = snapshotOffset;
                        rapidCodeContext.Scope = RapidCodeContextScope.None;
                        rapidCodeContext.ModuleId = codeDocument.GetDocumentId();
                        // At the exact start of a token that is neither an identifier nor a
                        // reserved word, the reader steps back. Token and the statement-start test
                        // then use the preceding token.
                        if (!insideToken && textSnapshotReader.Token.Id != RapidTokenId.Identifier && !RapidTokenId.IsReservedWordClassificationType(textSnapshotReader.Token.Id))
                        {
                            textSnapshotReader.ReadTokenReverse();
                        }
                        // Position tested for statement start below.
                        int offset = textSnapshotReader.Offset;
                        // With RecordDefinition in Scope, the position is a statement start when
                        // it is the first token after the nearest previous semicolon, or after the
                        // record name following RECORD. Example: in "RECORD pos" followed by a
                        // line "num x;", that is the position of "num".
                        if (rapidCodeContext.Scope.HasFlag(RapidCodeContextScope.RecordDefinition))
                        {
                            textSnapshotReader.BufferReader.Push();
                            textSnapshotReader.GoToPreviousTokenWithId(RapidTokenId.Semicolon, RapidTokenId.RECORD);
                            if (textSnapshotReader.Token.Id == RapidTokenId.RECORD)
                            {
                                textSnapshotReader.GoToNextToken();
                                textSnapshotReader.SkipWhitespace();
                            }
                            textSnapshotReader.GoToNextToken();
                            textSnapshotReader.SkipWhitespace();
                            if (textSnapshotReader.Offset == offset)
                            {
                                rapidCodeContext.IsStatementStart = true;
                            }
                            textSnapshotReader.BufferReader.Pop();
                        }
                        else if (rapidCodeContext.Scope.HasFlag(RapidCodeContextScope.Routine))
                        {
                            if (textSnapshotReader.BufferReader.IsWhitespaceOnlyBeforeOnLine)
                            {
                                rapidCodeContext.IsStatementStart = true;
                            }
                        }
                        else if (textSnapshotReader.BufferReader.IsWhitespaceOnlyBeforeOnLine)
                        {
                            rapidCodeContext.IsStatementStart = true;
                        }
                        rapidCodeContext.Token = textSnapshotReader.Token;
                        rapidCodeContext.TokenText = textSnapshotReader.TokenText;
                        rapidCodeContext.TextRange = textSnapshotReader.Token.TextRange;
                        // Built from the indent amount of the offset's line and the document's tab
                        // size and tab-to-space setting.
                        rapidCodeContext.IndentText = StringHelper.GetIndentText(codeDocument.AutoConvertTabsToSpaces, codeDocument.TabSize, snapshotOffset.Line.IndentAmount);
                        // When Token has id 11, the reader steps back one token. AnalyzeAssignment
                        // and the Symbol lookup then start from that earlier token.
                        if (rapidCodeContext.Token.Id == 11)
                        {
                            textSnapshotReader.GoToPreviousToken();
                        }
                        RapidParseData rapidParseData = codeDocument.ParseData as RapidParseData;
                        if (rapidParseData != null && rapidParseData.Ast != null)
                        {
                            // The parse data may belong to an older snapshot, so the offset is
                            // translated into the parsed snapshot before it is compared with AST
                            // node offsets.
                            int parsedOffset = snapshotOffset.TranslateTo(rapidParseData.Snapshot, TextOffsetTrackingMode.Negative).Offset;
                            // Nodes containing the parsed offset are visited in the order
                            // TraverseTo yields them. Each module, routine or record symbol
                            // overwrites ScopeUrl and Scope, so the last one matched wins. The
                            // breaks stop at a parameter list, a record type, or a module-level
                            // DataDeclarations node.
                            IEnumerable<IAstNode> nodes = rapidParseData.Ast.TraverseTo(parsedOffset);
                            if (nodes.Any<IAstNode>())
                            {
                                foreach (IAstNode node in nodes)
                                {
                                    RapidSymbol rapidSymbol;
                                    if (rapidParseData.AstNodeToSymbolMap.TryGetValue(node, out rapidSymbol))
                                    {
                                        if (rapidSymbol is RapidSymbolModule)
                                        {
                                            rapidCodeContext.ScopeUrl = rapidSymbol.Url;
                                            rapidCodeContext.Scope = RapidCodeContextScope.Module;
                                        }
                                        else if (rapidSymbol is RapidSymbolRoutine)
                                        {
                                            rapidCodeContext.ScopeUrl = rapidSymbol.Url;
                                            rapidCodeContext.Scope = RapidCodeContextScope.Routine;
                                            rapidCodeContext.RoutineSymbol = (RapidSymbolRoutine)rapidSymbol;
                                            IAstNode parameterList = node.ChildNode("ParameterList");
                                            // Both bounds are inclusive, so the offsets of the
                                            // parameter list's first and last characters count as
                                            // ParameterList.
                                            if (parameterList != null && parsedOffset >= parameterList.StartOffset && parsedOffset <= parameterList.EndOffset)
                                            {
                                                rapidCodeContext.Scope |= RapidCodeContextScope.ParameterList;
                                                break;
                                            }
                                            IAstNode statementList = node.ChildNode("StatementList");
                                            // The routine's data declarations area is either the
                                            // gap between the parameter list and the statement
                                            // list, or the statement list while PrevToken ends
                                            // before it starts. Example: typing the first word of
                                            // the first statement, PrevToken is the ")" of the
                                            // parameter list, so the area flag is set.
                                            if (statementList != null && parameterList != null && ((parsedOffset > parameterList.EndOffset) && (parsedOffset < statementList.StartOffset) || (parsedOffset >= statementList.StartOffset) && (rapidCodeContext.PrevToken != null) && (rapidCodeContext.PrevToken.EndOffset < statementList.StartOffset)))
                                            {
                                                rapidCodeContext.Scope |= RapidCodeContextScope.RoutineDataDeclarationsArea;
                                            }
                                        }
                                        else if (rapidSymbol is RapidSymbolRecordType)
                                        {
                                            rapidCodeContext.ScopeUrl = rapidSymbol.Url;
                                            // Scope is replaced rather than extended, and the walk
                                            // stops, so nothing deeper changes it.
                                            rapidCodeContext.Scope = RapidCodeContextScope.RecordDefinition;
                                            break;
                                        }
                                        else if (rapidSymbol is RapidSymbolFor)
                                        {
                                            // A FOR only moves ScopeUrl and keeps Scope, so later
                                            // symbol lookups search from the FOR symbol's URL.
                                            rapidCodeContext.ScopeUrl = rapidSymbol.Url;
                                        }
                                    }
                                    else if (node.Value == "DataDeclarations" && rapidCodeContext.Scope == RapidCodeContextScope.Module)
                                    {
                                        // Only when Scope is exactly Module, so this marks
                                        // module-level data declarations and not routine ones.
                                        rapidCodeContext.Scope |= RapidCodeContextScope.DataDeclarationsArea;
                                        break;
                                    }
                                    else if (node.Value == "RoutineDeclarations" && rapidCodeContext.Scope == RapidCodeContextScope.Module)
                                    {
                                        rapidCodeContext.Scope |= RapidCodeContextScope.RoutineDeclarationsArea;
                                    }
                                }
                                // Scope still exactly Module means the offset lies in no area
                                // node. All three areas are assumed, then narrowed by position
                                // against the non-empty sections. Example: types ending at 80 with
                                // the offset at 50 leaves only TypeDefinitionsArea. An offset
                                // after the start of non-empty routine declarations leaves only
                                // RoutineDeclarationsArea. With all sections empty, all three
                                // flags stay.
                                if (rapidCodeContext.Scope == RapidCodeContextScope.Module)
                                {
                                    IAstNode typeDefinitions = rapidParseData.Ast.ChildNode("TypeDefinitions");
                                    IAstNode dataDeclarations = rapidParseData.Ast.ChildNode("DataDeclarations");
                                    IAstNode routineDeclarations = rapidParseData.Ast.ChildNode("RoutineDeclarations");
                                    rapidCodeContext.Scope |= (RapidCodeContextScope.TypeDefinitionsArea | RapidCodeContextScope.DataDeclarationsArea | RapidCodeContextScope.RoutineDeclarationsArea);
                                    if (typeDefinitions != null && typeDefinitions.HasChildren && parsedOffset < typeDefinitions.EndOffset)
                                    {
                                        rapidCodeContext.Scope &= ~(RapidCodeContextScope.DataDeclarationsArea | RapidCodeContextScope.RoutineDeclarationsArea);
                                    }
                                    if (routineDeclarations != null && routineDeclarations.HasChildren && parsedOffset > routineDeclarations.StartOffset)
                                    {
                                        rapidCodeContext.Scope &= ~(RapidCodeContextScope.TypeDefinitionsArea | RapidCodeContextScope.DataDeclarationsArea);
                                    }
                                    if (dataDeclarations != null && dataDeclarations.HasChildren && parsedOffset < dataDeclarations.EndOffset)
                                    {
                                        rapidCodeContext.Scope &= ~RapidCodeContextScope.RoutineDeclarationsArea;
                                    }
                                    if (dataDeclarations != null && dataDeclarations.HasChildren && parsedOffset > dataDeclarations.StartOffset)
                                    {
                                        rapidCodeContext.Scope &= ~RapidCodeContextScope.TypeDefinitionsArea;
                                    }
                                }
                                // Scans backwards from the statement start to find the innermost
                                // open IF, WHILE, FOR or TEST. Each closing keyword raises a
                                // counter that the next matching opener lowers. Example: "IF a
                                // THEN ... ENDIF" before the offset gives closedIfs 1, then 0 at
                                // THEN, and the scan reaches PROC with no flag added. At most one
                                // block flag is added, and the scan ends at PROC, FUNC, TRAP or
                                // the snapshot start.
                                if (rapidCodeContext.Scope.HasFlag(RapidCodeContextScope.Routine) && rapidCodeContext.IsStatementStart)
                                {
                                    int savedOffset = textSnapshotReader.Offset;
                                    int closedIfs = 0;
                                    int closedWhiles = 0;
                                    int closedFors = 0;
                                    int closedTests = 0;
                                    // Starts from the token before the statement start, so the
                                    // statement's own keyword is not counted.
                                    textSnapshotReader.ReadTokenReverse();
                                    while (!textSnapshotReader.IsAtSnapshotStart)
                                    {
                                        int id = textSnapshotReader.Token.Id;
                                        if (RapidTokenId.IsReservedWordClassificationType(id))
                                        {
                                            if (id == RapidTokenId.PROC || id == RapidTokenId.FUNC || id == RapidTokenId.TRAP)
                                            {
                                                break;
                                            }
                                            if (id == RapidTokenId.THEN)
                                            {
                                                if (closedIfs == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.If;
                                                    break;
                                                }
                                                closedIfs--;
                                            }
                                            else if (id == RapidTokenId.WHILE)
                                            {
                                                if (closedWhiles == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.While;
                                                    break;
                                                }
                                                closedWhiles--;
                                            }
                                            else if (id == RapidTokenId.FOR)
                                            {
                                                if (closedFors == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.For;
                                                    break;
                                                }
                                                closedFors--;
                                            }
                                            else if (id == RapidTokenId.TEST)
                                            {
                                                if (closedTests == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.Test;
                                                    break;
                                                }
                                                closedTests--;
                                            }
                                            else if (id == RapidTokenId.ENDIF)
                                            {
                                                closedIfs++;
                                            }
                                            else if (id == 37)
                                            {
                                                closedWhiles++;
                                            }
                                            else if (id == 34)
                                            {
                                                closedFors++;
                                            }
                                            else if (id == 36)
                                            {
                                                closedTests++;
                                            }
                                        }
                                        textSnapshotReader.ReadTokenReverse();
                                    }
                                    // Restores the position so AnalyzeAssignment and the Symbol
                                    // lookup start from the statement-start token.
                                    textSnapshotReader.Offset = savedOffset;
                                }
                            }
                        }
                        // Runs whether or not parse data exists; it puts the reader back where it
                        // found it.
                        RapidCodeContext.AnalyzeAssignment(codeDocument, textSnapshotReader, rapidCodeContext);
                        if (textSnapshotReader.Token != null && textSnapshotReader.Token.Id == RapidTokenId.Identifier && rapidCodeContext.ScopeUrl != null)
                        {
                            rapidCodeContext.Symbol = RapidCodeContext.GetIdentifierSymbol(textSnapshotReader, codeDocument, rapidCodeContext.ScopeUrl);
                        }
                        // Stored in static fields, so one cached context is shared by every
                        // document and editor.
                        RapidCodeContext._cachedCodeContext = rapidCodeContext;
                        RapidCodeContext._cachedCodeContextOffset = snapshotOffset;
                        RapidCodeContext._cachedParseData = codeDocument.ParseData;
                        result = rapidCodeContext;
                    }
                    catch (Exception ex)
                    {
                        // Logged once per message, and the call yields null instead of throwing.
                        ApplicationLogger.LogExceptionOnce("RapidCodeContext: " + ex.Message, ex, false);
                        result = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The cache key is only the snapshot offset and the parse data object. Changes that keep
        /// both are not seen by Create until this is called.
        /// </summary>
        public static void ClearCachedCodeContext()
        {
            RapidCodeContext._cachedCodeContext = null;
            RapidCodeContext._cachedCodeContextOffset = default(TextSnapshotOffset);
            RapidCodeContext._cachedParseData = null;
        }

        /// <summary>
        /// Searches backwards from the reader's token for an assignment operator in the same
        /// statement; a semicolon or reserved word ends the search with nothing set. It finds the
        /// target and its data type. For a record type it works out which component the cursor's
        /// aggregate position stands for. Every exit goes through the final line, which restores
        /// the reader offset.
        /// </summary>
        private static void AnalyzeAssignment(ICodeDocument document, ITextSnapshotReader reader, RapidCodeContext ctx)
        {
            // Restore point, and the inclusive upper bound of the forward bracket scan.
            int offset = reader.Offset;
            while (!reader.IsAtSnapshotStart && reader.Token != null)
            {
                if (reader.GetTokenId() == RapidTokenId.Assignment)
                {
                    reader.SkipWhitespaceBackwards();
                    IToken token = reader.ReadTokenReverse();
                    // A target ending in "}" is indexed. Example: "arr{i, j} :=" gives 2
                    // dimensions, and the reader then steps back past "{" to "arr".
                    if (reader.GetTokenId() == RapidTokenId.CloseCurlyBrace)
                    {
                        int dimensions = AnalyzeArray(reader);
                        if (dimensions == 0)
                        {
                            break;
                        }
                        ctx.AssignmentArrayDimensions = dimensions;
                        reader.SkipWhitespaceBackwards();
                        reader.ReadTokenReverse();
                        token = reader.Token;
                    }
                    // Targets other than a plain identifier are not analysed.
                    if (token.Id != RapidTokenId.Identifier)
                    {
                        break;
                    }
                    RapidSymbolDataType rapidSymbolDataType = null;
                    RapidSymbolTable symbolTable = document.RapidTaskContext().SymbolTable;
                    if (symbolTable == null)
                    {
                        break;
                    }
                    // The target is resolved as a known variable first. If that fails, it is
                    // treated as a declaration, with the data type name before the target and,
                    // before that, an optional storage keyword (id 60 sets
                    // AssignmentStorageTypeIsPers).
                    IRapidSymbolWithDataType rapidSymbolWithDataType = RapidCodeContext.GetIdentifierSymbol(reader, document, ctx.ScopeUrl) as IRapidSymbolWithDataType;
                    if (rapidSymbolWithDataType != null)
                    {
                        rapidSymbolDataType = rapidSymbolWithDataType.FindDataType(symbolTable);
                    }
                    else
                    {
                        reader.SkipWhitespaceBackwards();
                        reader.ReadTokenReverse();
                        if (reader.GetTokenId() == RapidTokenId.Identifier)
                        {
                            rapidSymbolDataType = (RapidCodeContext.GetIdentifierSymbol(reader, document, ctx.ScopeUrl) as RapidSymbolDataType);
                            reader.SkipWhitespaceBackwards();
                            reader.ReadTokenReverse();
                            if (reader.GetTokenId() == 60)
                            {
                                ctx.AssignmentStorageTypeIsPers = true;
                            }
                            reader.ReadToken();
                            reader.SkipWhitespace();
                        }
                        // Together with the forward reads above, this brings the reader back to
                        // the target identifier.
                        reader.ReadToken();
                        reader.SkipWhitespace();
                    }
                    if (ctx.AssignmentArrayDimensions > 0)
                    {
                        // For an indexed target, moves to the "}" that closes its index list.
                        reader.GoToNextTokenWithId(RapidTokenId.CloseCurlyBrace);
                    }
                    // Steps past the target, or its closing "}", so the forward scan starts after
                    // it.
                    reader.ReadToken();
                    RapidSymbolRecordType rapidSymbolRecordType = rapidSymbolDataType as RapidSymbolRecordType;
                    // For a record type, the aggregate brackets between the operator and the
                    // cursor are tracked. bracketDepth counts their depth; depths up to
                    // AssignmentArrayDimensions belong to array levels. componentIndex counts the
                    // components, and the separators raise it. Parentheses (parenDepth) hide their contents.
                    // Example: a record with components a and b, with the cursor after one
                    // separator inside the first record bracket, gives component b.
                    if (rapidSymbolRecordType != null)
                    {
                        int parenDepth = 0;
                        int bracketDepth = 0;
                        Stack<int> componentIndexStack = new Stack<int>();
                        Stack<RapidSymbolRecordType> recordTypeStack = new Stack<RapidSymbolRecordType>();
                        int componentIndex = 0;
                        // Runs up to and including the original offset. Parentheses are counted at
                        // any depth, and the other tokens only outside parentheses.
                        while (reader.Offset <= offset)
                        {
                            int tokenId = reader.GetTokenId();
                            if (tokenId == RapidTokenId.OpenParenthesis)
                            {
                                parenDepth++;
                            }
                            else if (tokenId == RapidTokenId.CloseParenthesis)
                            {
                                parenDepth--;
                            }
                            else if (parenDepth == 0)
                            {
                                if (tokenId == RapidTokenId.Comma && bracketDepth > ctx.AssignmentArrayDimensions)
                                {
                                    componentIndex++;
                                }
                                else if (tokenId == RapidTokenId.OpenSquareBrace)
                                {
                                    // The bracket at depth AssignmentArrayDimensions opens the
                                    // record itself and pushes nothing. Only deeper brackets enter
                                    // a component.
                                    if (bracketDepth > ctx.AssignmentArrayDimensions)
                                    {
                                        recordTypeStack.Push(rapidSymbolRecordType);
                                        componentIndexStack.Push(componentIndex);
                                        // Opening a bracket for the component at componentIndex steps into that
                                        // component's record type. The parent and index are pushed
                                        // so the closing bracket can restore them. Too many
                                        // components, or a component that is not a record, ends
                                        // the search.
                                        if (componentIndex >= rapidSymbolRecordType.Components.Count)
                                        {
                                            rapidSymbolRecordType = null;
                                            break;
                                        }
                                        // Example: record t with components a (num) and b, of
                                        // record type r with components c and d. In "v := [1, [2,
                                        // " the first comma gives index 1, the second "[" enters
                                        // r, and the last comma gives index 1 again, so the result
                                        // is d's type and ElementName "t.r.d".
                                        rapidSymbolRecordType = (rapidSymbolRecordType.Components[componentIndex].FindDataType(symbolTable) as RapidSymbolRecordType);
                                        if (rapidSymbolRecordType == null)
                                        {
                                            break;
                                        }
                                        componentIndex = 0;
                                    }
                                    bracketDepth++;
                                }
                                else if (tokenId == RapidTokenId.CloseSquareBrace)
                                {
                                    // Closing a component bracket restores the parent record and
                                    // the component index that were saved when it opened.
                                    bracketDepth--;
                                    if (bracketDepth > ctx.AssignmentArrayDimensions)
                                    {
                                        rapidSymbolRecordType = recordTypeStack.Pop();
                                        componentIndex = componentIndexStack.Pop();
                                    }
                                }
                            }
                            reader.ReadToken();
                        }
                        // The cursor is not inside a record aggregate, for example right after the
                        // operator. The expected type is the record the scan ended on, or null
                        // after a break at an unknown component.
                        if (bracketDepth <= ctx.AssignmentArrayDimensions)
                        {
                            ctx.AssignmentExpressionType = rapidSymbolRecordType;
                            break;
                        }
                        if (rapidSymbolRecordType != null && componentIndex < rapidSymbolRecordType.Components.Count && bracketDepth > ctx.AssignmentArrayDimensions)
                        {
                            ctx.AssignmentExpressionType = rapidSymbolRecordType.Components[componentIndex].FindDataType(symbolTable);
                            ctx.ElementName = string.Join("", from r in recordTypeStack.Reverse()
                            select r.Name + ".") + rapidSymbolRecordType.Name + "." + rapidSymbolRecordType.Components[componentIndex].Name;
                            break;
                        }
                        // No valid component is left to report.
                        ctx.AssignmentExpressionType = null;
                        break;
                    }
                    else
                    {
                        // For a non-record target the expected type is the target's own data type,
                        // which may be null.
                        ctx.AssignmentExpressionType = rapidSymbolDataType;
                    }
                    break;
                }
                else if (reader.Token.Id == RapidTokenId.Semicolon || RapidTokenId.IsReservedWordClassificationType(reader.Token.Id))
                {
                    break;
                }
                reader.ReadTokenReverse();
            }
            reader.Offset = offset;
        }

        /// <summary>
        /// Counts the index expressions between a "}" and its "{" by counting commas and skipping
        /// parenthesised groups whole. Example: "{f(a,b), c}" gives 2. It returns 0 when a reserved
        /// word comes first, or when the scan ends at the snapshot start, which includes a "{" that
        /// is the snapshot's first token.
        /// </summary>
        private static int AnalyzeArray(ITextSnapshotReader rdr)
        {
            int dimensions = 1;
            while (!rdr.IsAtSnapshotStart)
            {
                IToken token = rdr.ReadTokenReverse();
                if (token.Id == RapidTokenId.CloseParenthesis)
                {
                    rdr.GoToPreviousMatchingTokenById(RapidTokenId.CloseParenthesis, RapidTokenId.OpenParenthesis);
                }
                else if (token.Id == RapidTokenId.Comma)
                {
                    dimensions++;
                }
                else if (token.Id == RapidTokenId.OpenCurlyBrace)
                {
                    break;
                }
                else if (RapidTokenId.IsReservedWordClassificationType(token.Id))
                {
                    return 0;
                }
            }
            int result;
            if (rdr.IsAtSnapshotStart)
            {
                result = 0;
            }
            else
            {
                result = dimensions;
            }
            return result;
        }

        /// <summary>
        /// Reports whether the nearest earlier token, skipping whitespace and id-3 tokens, has id
        /// 57. The reader position is restored afterwards.
        /// </summary>
        private static bool IsLocal(ITextSnapshotReader reader)
        {
            reader.BufferReader.Push();
            reader.GoToPreviousToken();
            while ((reader.Token.Id == RapidTokenId.Whitespace || reader.Token.Id == 3) && !reader.IsAtSnapshotStart)
            {
                reader.GoToPreviousToken();
            }
            bool result;
            if (reader.Token != null && reader.Token.Id == 57)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            reader.BufferReader.Pop();
            return result;
        }

        /// <summary>
        /// Looks up the reader's token text from scopeUrl in the task's symbol table. When the
        /// token directly before has id 11, the token is a component name instead. The reader steps
        /// back two tokens to the owner, resolves it recursively, and requires a non-array data
        /// declaration whose data type is a record. This path leaves the reader two tokens back.
        /// </summary>
        private static RapidSymbol GetIdentifierSymbol(ITextSnapshotReader reader, ICodeDocument document, string scopeUrl)
        {
            if (scopeUrl == null)
            {
                return null;
            }
            RapidSymbolTable rapidSymbolTable = null;
            RapidTaskContext rapidTaskContext = document.RapidTaskContext();
            RapidSymbol result;
            if (rapidTaskContext != null)
            {
                if ((rapidSymbolTable = rapidTaskContext.SymbolTable) != null)
                {
                    IToken token = reader.PeekTokenReverse();
                    if (token != null && token.Id == 11)
                    {
                        string id = reader.TokenText;
                        reader.GoToPreviousToken();
                        reader.GoToPreviousToken();
                        RapidSymbolDataDeclaration rapidSymbolDataDeclaration = RapidCodeContext.GetIdentifierSymbol(reader, document, scopeUrl) as RapidSymbolDataDeclaration;
                        if (rapidSymbolDataDeclaration == null)
                        {
                            result = null;
                            return result;
                        }
                        if (rapidSymbolDataDeclaration.NumDimensions > 0)
                        {
                            result = null;
                            return result;
                        }
                        // The record type is looked up from the owner declaration's own scope URL,
                        // not from scopeUrl.
                        RapidSymbolRecordType rapidSymbolRecordType = rapidSymbolTable.FindSymbolFromLocation(rapidSymbolDataDeclaration.DataType, rapidSymbolDataDeclaration.ScopeUrl, null) as RapidSymbolRecordType;
                        if (rapidSymbolRecordType == null)
                        {
                            result = null;
                            return result;
                        }
                        if (rapidSymbolRecordType.Components == null)
                        {
                            result = null;
                            return result;
                        }
                        // Matches the component name by exact string comparison; no match gives
                        // null.
                        result = rapidSymbolRecordType.Components.FirstOrDefault((RapidSymbolRecordComponent c) => c.Name == id);
                        return result;
                    }
                    result = rapidSymbolTable.FindSymbolFromLocation(reader.TokenText, scopeUrl, null);
                    return result;
                }
            }
            result = null;
            return result;
        }

        /// <summary>
        /// Builds the context one character before the given offset, so the token that ends at the
        /// offset is the one examined.
        /// </summary>
        internal static RapidCodeContext CreateFromPreviousToken(TextSnapshotOffset offs)
        {
            offs = new TextSnapshotOffset(offs.Snapshot, offs.Offset - 1);
            return RapidCodeContext.Create(offs);
        }

        /// <summary>
        /// Set only to true, in Create, when the statement-start tests pass.
        /// </summary>
        public bool IsStatementStart;

        /// <summary>
        /// The cache is static, so it holds one context for the whole process.
        /// </summary>
        private static RapidCodeContext _cachedCodeContext;

        private static TextSnapshotOffset _cachedCodeContextOffset;

        private static IParseData _cachedParseData;

        private static NullToken _nullToken = new NullToken();

        /// <summary>
        /// Data type expected at the cursor on the right side of an assignment; null when none was
        /// found.
        /// </summary>
        public RapidSymbolDataType AssignmentExpressionType { get; private set; }

        /// <summary>
        /// Number of index expressions on the assignment target; 0 for an unindexed target.
        /// </summary>
        public int AssignmentArrayDimensions { get; private set; }

        public bool AssignmentStorageTypeIsPers { get; private set; }

        /// <summary>
        /// Dotted path from the outermost record type to the component at the cursor, such as
        /// "t.r.d".
        /// </summary>
        public string ElementName { get; private set; }


        /// <summary>
        /// URL of the last module, routine, record type or FOR symbol found around the offset; it
        /// is used for symbol lookups.
        /// </summary>
        public string ScopeUrl { get; private set; }

        public string ModuleId { get; private set; }

        public bool WhitespaceOnlyAfterOnLine { get; set; }

        // Routine declaration
        public RapidSymbolRoutine RoutineSymbol { get; private set; }
    }
}
