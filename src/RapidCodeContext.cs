namespace RobotStudio.UI.Rapid
{
    using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
    using ActiproSoftware.Text;
    using ActiproSoftware.Text.Lexing;
    using ActiproSoftware.Text.Parsing;
    using ActiproSoftware.Text.Parsing.LLParser.Implementation;
    using ActiproSoftware.Text.Utility;
    using ActiproSoftware.Windows.Controls.SyntaxEditor;
    using RobotStudio.Services.Rapid;
    using RobotStudio.Services.Rapid.Language;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Computes the editing context at one snapshot offset: surrounding tokens, scope flags,
    /// statement start, indentation, the symbol under the cursor and the expected type of an
    /// assignment value. Instances come only from Create, and a single most recent result is held
    /// in static fields.
    /// </summary>
    public class RapidCodeContext
    {
        public IToken PrevToken { get; private set; }

        public IToken PrevPrevToken { get; private set; }

        public string CurText { get; private set; }

        public bool IsText { get; private set; }

        public TextSnapshotOffset SnapshotOffset { get; private set; }

        public TextRange TextRange { get; private set; }

        public RapidCodeContextScope Scope { get; private set; }

        public IToken Token { get; private set; }

        public string TokenText { get; private set; }

        public string IndentText { get; private set; }

        public RapidSymbol Symbol { get; private set; }

        private RapidCodeContext()
        {
        }

        /// <summary>
        /// With a selection, the context is taken at the selection's end offset; otherwise it is
        /// taken at the caret.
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
        /// Returns null when the document is not a code document, has no task context, or is empty,
        /// and also on any exception. A hit in the cache needs the same snapshot offset and the
        /// same parse data object, so a reparse invalidates the cached result even at an unchanged
        /// offset.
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
                    result = RapidCodeContext._cachedCodeContext;
                }
                else
                {
                    try
                    {
                        ITextSnapshotReader textSnapshotReader = snapshotOffset.Snapshot.GetReader(snapshotOffset.Offset);
                        // Small token load buffers keep the reader cheap, because only tokens near
                        // the cursor are examined.
                        textSnapshotReader.Options.InitialTokenLoadBufferLength = 50;
                        textSnapshotReader.Options.DefaultTokenLoadBufferLength = 100;
                        IToken token = textSnapshotReader.Token;
                        // When the token at the offset has id 3, the token before it is used
                        // instead, so that a cursor sitting on that token is judged by the
                        // preceding one.
                        if (token.Id == 3)
                        {
                            token = textSnapshotReader.PeekTokenReverse();
                        }
                        if (token != null)
                        {
                            // For these token ids, or a "!" token, no context is produced. The
                            // offset is still recorded, but because the cached context is null, a
                            // later call at the same offset does the full analysis again.
                            if (token.Id == 160 || token.Id == 150 || token.Id == 141 || textSnapshotReader.TokenText == "!")
                            {
                                RapidCodeContext._cachedCodeContext = null;
                                RapidCodeContext._cachedCodeContextOffset = snapshotOffset;
                                return null;
                            }
                        }
                        RapidCodeContext rapidCodeContext = new RapidCodeContext();
                        rapidCodeContext.WhitespaceOnlyAfterOnLine = textSnapshotReader.BufferReader.IsWhitespaceOnlyAfterOnLine;
                        bool flag = textSnapshotReader.PrevCharacterIsWhitespace();
                        // The reader position is pushed here so the backward scan for the previous
                        // tokens can be undone by the Pop further down.
                        textSnapshotReader.BufferReader.Push();
                        // The cursor counts as being on text when it sits in an identifier or
                        // reserved word, or directly after one with no whitespace between. In that
                        // case CurText holds the partial word.
                        bool flag2 = textSnapshotReader.Token.Id == 130 || RapidTokenId.IsReservedWordClassificationType(textSnapshotReader.Token.Id);
                        if (flag2)
                        {
                            textSnapshotReader.GoToCurrentTokenStart();
                        }
                        else if (!flag)
                        {
                            IToken token2 = textSnapshotReader.PeekTokenReverse();
                            flag2 = (token2 != null && token2.EndOffset == textSnapshotReader.Offset && (token2.Id == 130 || RapidTokenId.IsReservedWordClassificationType(token2.Id)));
                            if (flag2)
                            {
                                textSnapshotReader.ReadTokenReverse();
                            }
                        }
                        if (flag2)
                        {
                            rapidCodeContext.CurText = textSnapshotReader.TokenText;
                        }
                        rapidCodeContext.IsText = flag2;
                        while (textSnapshotReader.PrevCharacterIsWhitespace())
                        {
                            textSnapshotReader.ReadCharacterReverse();
                        }
                        // Whitespace is skipped before each reverse read so that PrevToken and
                        // PrevPrevToken are real tokens. At the start of the snapshot _nullToken
                        // is used in place of null, so callers can read Id and offsets without a
                        // null check.
                        rapidCodeContext.PrevToken = (textSnapshotReader.ReadTokenReverse() ?? RapidCodeContext._nullToken);
                        while (textSnapshotReader.PrevCharacterIsWhitespace())
                        {
                            textSnapshotReader.ReadCharacterReverse();
                        }
                        rapidCodeContext.PrevPrevToken = (textSnapshotReader.ReadTokenReverse() ?? RapidCodeContext._nullToken);
                        textSnapshotReader.BufferReader.Pop();
                        // A fresh reader is taken so the statement-start and scope analysis begins
                        // at the original offset and not where the backward scan stopped.
                        textSnapshotReader = snapshotOffset.Snapshot.GetReader(snapshotOffset.Offset);
                        textSnapshotReader.GoToCurrentTokenStart();
                        // True when the offset falls inside a token rather than at its start.
                        bool flag3 = !(snapshotOffset.Offset == textSnapshotReader.Offset);
                        rapidCodeContext.SnapshotOffset = snapshotOffset;
                        rapidCodeContext.Scope = RapidCodeContextScope.None;
                        rapidCodeContext.ModuleId = codeDocument.GetDocumentId();
                        // At a token boundary that is not a word, the reader steps back one token
                        // so that the analysis refers to the token the cursor follows.
                        if (!flag3 && textSnapshotReader.Token.Id != 130 && !RapidTokenId.IsReservedWordClassificationType(textSnapshotReader.Token.Id))
                        {
                            textSnapshotReader.ReadTokenReverse();
                        }
                        int offset = textSnapshotReader.Offset;
                        // Scope is still None at this point, because it is only filled from the
                        // AST further down. So in practice only the last branch, the
                        // whitespace-only-before-on-line test, decides IsStatementStart here.
                        if (rapidCodeContext.Scope.HasFlag(RapidCodeContextScope.RecordDefinition))
                        {
                            textSnapshotReader.BufferReader.Push();
                            textSnapshotReader.GoToPreviousTokenWithId(10, 55);
                            if (textSnapshotReader.Token.Id == 55)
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
                        rapidCodeContext.IndentText = StringHelper.GetIndentText(codeDocument.AutoConvertTabsToSpaces, codeDocument.TabSize, snapshotOffset.Line.IndentAmount);
                        // For a token with id 11, the reader moves back one token so that the
                        // later assignment and identifier lookups start from the token before it.
                        if (rapidCodeContext.Token.Id == 11)
                        {
                            textSnapshotReader.GoToPreviousToken();
                        }
                        RapidParseData rapidParseData = codeDocument.ParseData as RapidParseData;
                        if (rapidParseData != null && ((LLParseData)rapidParseData).Ast != null)
                        {
                            // The AST belongs to the snapshot that was parsed, which can be older
                            // than the current one, so the offset is translated to that snapshot
                            // before the tree is traversed.
                            int offset2 = snapshotOffset.TranslateTo(((LLParseData)rapidParseData).Snapshot, TextOffsetTrackingMode.Negative).Offset;
                            IEnumerable<IAstNode> enumerable = ((LLParseData)rapidParseData).Ast.TraverseTo(offset2);
                            if (enumerable.Any<IAstNode>())
                            {
                                // Nodes are visited from the outside in. Each symbol node found
                                // overwrites Scope and ScopeUrl, so the innermost module, routine
                                // or record wins. A FOR symbol changes only ScopeUrl, which lets
                                // lookups see the loop variable.
                                foreach (IAstNode node in enumerable)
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
                                            IAstNode astNode = node.ChildNode("ParameterList");
                                            // A cursor inside the parameter list stops the walk,
                                            // so no statement or block scope is added on top of
                                            // ParameterList.
                                            if (astNode != null && offset2 >= astNode.StartOffset && offset2 <= astNode.EndOffset)
                                            {
                                                rapidCodeContext.Scope |= RapidCodeContextScope.ParameterList;
                                                break;
                                            }
                                            IAstNode astNode2 = node.ChildNode("StatementList");
                                            // The routine's local data declarations area runs
                                            // between the parameter list and the statement list.
                                            // It also covers a cursor at or after the statement
                                            // list start whose previous token still ends before
                                            // that start, which is the first statement position.
                                            if (astNode2 != null && astNode != null && ((offset2 > astNode.EndOffset) && (offset2 < astNode2.StartOffset) || (offset2 >= astNode2.StartOffset) && (rapidCodeContext.PrevToken != null) && (rapidCodeContext.PrevToken.EndOffset < astNode2.StartOffset)))
                                            {
                                                rapidCodeContext.Scope |= RapidCodeContextScope.RoutineDataDeclarationsArea;
                                            }
                                        }
                                        else if (rapidSymbol is RapidSymbolRecordType)
                                        {
                                            rapidCodeContext.ScopeUrl = rapidSymbol.Url;
                                            rapidCodeContext.Scope = RapidCodeContextScope.RecordDefinition;
                                            break;
                                        }
                                        else if (rapidSymbol is RapidSymbolFor)
                                        {
                                            rapidCodeContext.ScopeUrl = rapidSymbol.Url;
                                        }
                                    }
                                    else if (node.Value == "DataDeclarations" && rapidCodeContext.Scope == RapidCodeContextScope.Module)
                                    {
                                        rapidCodeContext.Scope |= RapidCodeContextScope.DataDeclarationsArea;
                                        break;
                                    }
                                    else if (node.Value == "RoutineDeclarations" && rapidCodeContext.Scope == RapidCodeContextScope.Module)
                                    {
                                        rapidCodeContext.Scope |= RapidCodeContextScope.RoutineDeclarationsArea;
                                    }
                                }
                                // At module level, only the areas that can legally follow the
                                // cursor's position are kept. Type definitions come before data
                                // declarations, which come before routines. Example: a cursor
                                // after the start of a non-empty RoutineDeclarations node keeps
                                // only RoutineDeclarationsArea.
                                if (rapidCodeContext.Scope == RapidCodeContextScope.Module)
                                {
                                    IAstNode astNode3 = ((LLParseData)rapidParseData).Ast.ChildNode("TypeDefinitions");
                                    IAstNode astNode4 = ((LLParseData)rapidParseData).Ast.ChildNode("DataDeclarations");
                                    IAstNode astNode5 = ((LLParseData)rapidParseData).Ast.ChildNode("RoutineDeclarations");
                                    rapidCodeContext.Scope |= (RapidCodeContextScope.TypeDefinitionsArea | RapidCodeContextScope.DataDeclarationsArea | RapidCodeContextScope.RoutineDeclarationsArea);
                                    if (astNode3 != null && astNode3.HasChildren && offset2 < astNode3.EndOffset)
                                    {
                                        rapidCodeContext.Scope &= ~(RapidCodeContextScope.DataDeclarationsArea | RapidCodeContextScope.RoutineDeclarationsArea);
                                    }
                                    if (astNode5 != null && astNode5.HasChildren && offset2 > astNode5.StartOffset)
                                    {
                                        rapidCodeContext.Scope &= ~(RapidCodeContextScope.TypeDefinitionsArea | RapidCodeContextScope.DataDeclarationsArea);
                                    }
                                    if (astNode4 != null && astNode4.HasChildren && offset2 < astNode4.EndOffset)
                                    {
                                        rapidCodeContext.Scope &= ~RapidCodeContextScope.RoutineDeclarationsArea;
                                    }
                                    if (astNode4 != null && astNode4.HasChildren && offset2 > astNode4.StartOffset)
                                    {
                                        rapidCodeContext.Scope &= ~RapidCodeContextScope.TypeDefinitionsArea;
                                    }
                                }
                                // The scan runs backwards from a statement start to find the
                                // innermost open IF, WHILE, FOR or TEST block. Each counter counts
                                // closing keywords that have been passed, so a block that is
                                // already closed is skipped. Example: passing one id 35 raises the
                                // count to 1, so the next id 45 only lowers it back to 0 instead
                                // of setting If.
                                if (rapidCodeContext.Scope.HasFlag(RapidCodeContextScope.Routine) && rapidCodeContext.IsStatementStart)
                                {
                                    int offset3 = textSnapshotReader.Offset;
                                    int num = 0;
                                    int num2 = 0;
                                    int num3 = 0;
                                    int num4 = 0;
                                    textSnapshotReader.ReadTokenReverse();
                                    while (!textSnapshotReader.IsAtSnapshotStart)
                                    {
                                        int id = textSnapshotReader.Token.Id;
                                        if (RapidTokenId.IsReservedWordClassificationType(id))
                                        {
                                            // These reserved words end the search. An unmatched
                                            // opener found after them no longer encloses the
                                            // cursor.
                                            if (id == 24 || id == 22 || id == 26)
                                            {
                                                break;
                                            }
                                            if (id == 45)
                                            {
                                                if (num == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.If;
                                                    break;
                                                }
                                                num--;
                                            }
                                            else if (id == 48)
                                            {
                                                if (num2 == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.While;
                                                    break;
                                                }
                                                num2--;
                                            }
                                            else if (id == 39)
                                            {
                                                if (num3 == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.For;
                                                    break;
                                                }
                                                num3--;
                                            }
                                            else if (id == 44)
                                            {
                                                if (num4 == 0)
                                                {
                                                    rapidCodeContext.Scope |= RapidCodeContextScope.Test;
                                                    break;
                                                }
                                                num4--;
                                            }
                                            else if (id == 35)
                                            {
                                                num++;
                                            }
                                            else if (id == 37)
                                            {
                                                num2++;
                                            }
                                            else if (id == 34)
                                            {
                                                num3++;
                                            }
                                            else if (id == 36)
                                            {
                                                num4++;
                                            }
                                        }
                                        textSnapshotReader.ReadTokenReverse();
                                    }
                                    // The reader is put back to the position it had before the
                                    // block scan, so the assignment analysis and symbol lookup
                                    // start from the same token.
                                    textSnapshotReader.Offset = offset3;
                                }
                            }
                        }
                        RapidCodeContext.AnalyzeAssignment(codeDocument, textSnapshotReader, rapidCodeContext);
                        // The symbol under the cursor is resolved only for an identifier, and only
                        // when a scope URL was found.
                        if (textSnapshotReader.Token != null && textSnapshotReader.Token.Id == 130 && rapidCodeContext.ScopeUrl != null)
                        {
                            rapidCodeContext.Symbol = RapidCodeContext.GetIdentifierSymbol(textSnapshotReader, codeDocument, rapidCodeContext.ScopeUrl);
                        }
                        RapidCodeContext._cachedCodeContext = rapidCodeContext;
                        RapidCodeContext._cachedCodeContextOffset = snapshotOffset;
                        RapidCodeContext._cachedParseData = codeDocument.ParseData;
                        result = rapidCodeContext;
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogExceptionOnce("RapidCodeContext: " + ex.Message, ex, false);
                        result = null;
                    }
                }
            }
            return result;
        }

        public static void ClearCachedCodeContext()
        {
            RapidCodeContext._cachedCodeContext = null;
            RapidCodeContext._cachedCodeContextOffset = default(TextSnapshotOffset);
            RapidCodeContext._cachedParseData = null;
        }

        /// <summary>
        /// Walks back through the current statement to an assignment operator (token id 4). It then
        /// derives the data type expected on the right-hand side, following record components
        /// through nested brackets. It stops at a reserved word or at token 10 without setting
        /// anything, and it always puts the reader back to its starting offset.
        /// </summary>
        private static void AnalyzeAssignment(ICodeDocument document, ITextSnapshotReader reader, RapidCodeContext ctx)
        {
            int offset = reader.Offset;
            while (!reader.IsAtSnapshotStart && reader.Token != null)
            {
                if (reader.GetTokenId() == 4)
                {
                    reader.SkipWhitespaceBackwards();
                    IToken token = reader.ReadTokenReverse();
                    // A token with id 16 before the operator marks an indexed target. AnalyzeArray
                    // counts its dimensions, and 0 means the target could not be read, so the
                    // analysis stops.
                    if (reader.GetTokenId() == 16)
                    {
                        int num = AnalyzeArray(reader);
                        if (num == 0)
                        {
                            break;
                        }
                        ctx.AssignmentArrayDimensions = num;
                        reader.SkipWhitespaceBackwards();
                        reader.ReadTokenReverse();
                        token = reader.Token;
                    }
                    if (token.Id != 130)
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
                    // before that, an optional storage keyword (id 59 sets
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
                        if (reader.GetTokenId() == 130)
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
                        reader.ReadToken();
                        reader.SkipWhitespace();
                    }
                    if (ctx.AssignmentArrayDimensions > 0)
                    {
                        reader.GoToNextTokenWithId(16);
                    }
                    reader.ReadToken();
                    RapidSymbolRecordType rapidSymbolRecordType = rapidSymbolDataType as RapidSymbolRecordType;
                    // For a record type, the aggregate brackets between the operator and the
                    // cursor are tracked. num3 is the bracket depth; depths up to
                    // AssignmentArrayDimensions belong to array levels. num4 is the component
                    // index, which the separators raise. Parentheses (num2) hide their contents.
                    // Example: a record with components a and b, with the cursor after one
                    // separator inside the first record bracket, gives component b.
                    if (rapidSymbolRecordType != null)
                    {
                        int num2 = 0;
                        int num3 = 0;
                        Stack<int> stack = new Stack<int>();
                        Stack<RapidSymbolRecordType> stack2 = new Stack<RapidSymbolRecordType>();
                        int num4 = 0;
                        while (reader.Offset <= offset)
                        {
                            int tokenId = reader.GetTokenId();
                            if (tokenId == 13)
                            {
                                num2++;
                            }
                            else if (tokenId == 14)
                            {
                                num2--;
                            }
                            else if (num2 == 0)
                            {
                                if (tokenId == 9 && num3 > ctx.AssignmentArrayDimensions)
                                {
                                    num4++;
                                }
                                else if (tokenId == 17)
                                {
                                    if (num3 > ctx.AssignmentArrayDimensions)
                                    {
                                        stack2.Push(rapidSymbolRecordType);
                                        stack.Push(num4);
                                        // Opening a bracket for component num4 steps into that
                                        // component's record type. The parent and index are pushed
                                        // so the closing bracket can restore them. Too many
                                        // components, or a component that is not a record, ends
                                        // the search.
                                        if (num4 >= rapidSymbolRecordType.Components.Count)
                                        {
                                            rapidSymbolRecordType = null;
                                            break;
                                        }
                                        rapidSymbolRecordType = (rapidSymbolRecordType.Components[num4].FindDataType(symbolTable) as RapidSymbolRecordType);
                                        if (rapidSymbolRecordType == null)
                                        {
                                            break;
                                        }
                                        num4 = 0;
                                    }
                                    num3++;
                                }
                                else if (tokenId == 18)
                                {
                                    num3--;
                                    if (num3 > ctx.AssignmentArrayDimensions)
                                    {
                                        rapidSymbolRecordType = stack2.Pop();
                                        num4 = stack.Pop();
                                    }
                                }
                            }
                            reader.ReadToken();
                        }
                        // A cursor that is not inside any record bracket expects the whole record
                        // type.
                        if (num3 <= ctx.AssignmentArrayDimensions)
                        {
                            ctx.AssignmentExpressionType = rapidSymbolRecordType;
                            break;
                        }
                        if (rapidSymbolRecordType != null && num4 < rapidSymbolRecordType.Components.Count && num3 > ctx.AssignmentArrayDimensions)
                        {
                            ctx.AssignmentExpressionType = rapidSymbolRecordType.Components[num4].FindDataType(symbolTable);
                            // ElementName is the dotted path of record type names from the
                            // outermost record down to the component the cursor is in.
                            ctx.ElementName = string.Join("", from r in stack2.Reverse()
                            select r.Name + ".") + rapidSymbolRecordType.Name + "." + rapidSymbolRecordType.Components[num4].Name;
                            break;
                        }
                        ctx.AssignmentExpressionType = null;
                        break;
                    }
                    else
                    {
                        ctx.AssignmentExpressionType = rapidSymbolDataType;
                    }
                    break;
                }
                else if (reader.Token.Id == 10 || RapidTokenId.IsReservedWordClassificationType(reader.Token.Id))
                {
                    break;
                }
                reader.ReadTokenReverse();
            }
            reader.Offset = offset;
        }

        /// <summary>
        /// Scans backwards over the index list of an indexed target, skipping bracketed
        /// sub-expressions. It returns the count of separated indices, so two separators give 3. It
        /// returns 0 when a reserved word or the start of the snapshot is reached first.
        /// </summary>
        private static int AnalyzeArray(ITextSnapshotReader rdr)
        {
            int num = 1;
            while (!rdr.IsAtSnapshotStart)
            {
                IToken token = rdr.ReadTokenReverse();
                if (token.Id == 14)
                {
                    rdr.GoToPreviousMatchingTokenById(14, 13);
                }
                else if (token.Id == 9)
                {
                    num++;
                }
                else if (token.Id == 15)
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
                result = num;
            }
            return result;
        }

        /// <summary>
        /// Reports whether the nearest token before the current one, skipping ids 2 and 3, is id
        /// 57. The reader position is restored afterwards.
        /// </summary>
        private static bool IsLocal(ITextSnapshotReader reader)
        {
            reader.BufferReader.Push();
            reader.GoToPreviousToken();
            while ((reader.Token.Id == 2 || reader.Token.Id == 3) && !reader.IsAtSnapshotStart)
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
        /// Resolves the identifier at the reader within scopeUrl. When it is preceded by id 11, it
        /// is treated as a component access: the owning data declaration is resolved recursively,
        /// and the component is looked up by name in its record type. An array declaration gives
        /// null. The reader is moved back two tokens in that case.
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
        /// Builds the context one character earlier. The caller must make sure the offset is above
        /// 0.
        /// </summary>
        internal static RapidCodeContext CreateFromPreviousToken(TextSnapshotOffset offs)
        {
            offs = new TextSnapshotOffset(offs.Snapshot, offs.Offset - 1);
            return RapidCodeContext.Create(offs);
        }

        public bool IsStatementStart;

        private static RapidCodeContext _cachedCodeContext;

        private static TextSnapshotOffset _cachedCodeContextOffset;

        private static IParseData _cachedParseData;

        private static NullToken _nullToken = new NullToken();

        public RapidSymbolDataType AssignmentExpressionType { get; private set; }

        public int AssignmentArrayDimensions { get; private set; }

        public bool AssignmentStorageTypeIsPers { get; private set; }

        public string ElementName { get; private set; }


        public string ScopeUrl { get; private set; }

        public string ModuleId { get; private set; }

        /// <summary>
        /// Unlike the other properties, this one has a public setter.
        /// </summary>
        public bool WhitespaceOnlyAfterOnLine { get; set; }

        // Routine declaration
        public RapidSymbolRoutine RoutineSymbol { get; private set; }
    }
}
