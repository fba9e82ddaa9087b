/*
 * Supplies smart indentation for Rapid code in SyntaxEditor and realigns a line after a closing
 * keyword is entered. GetIndentAmount answers the indent for a new line. It looks at the last
 * non-whitespace token before the offset and at the first token of that token's line, and adds one
 * tab size after block openers. NotifyDocumentTextChanged runs after each edit. When the edited
 * line, trimmed, is exactly a closing or middle keyword such as ENDIF, it searches back for the
 * matching opener and copies that opener line's indent. Both methods share the keyword table built
 * in the constructor.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using Text = ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using System.Linq;
using RobotStudio.Services.Rapid.Language;
using System.Collections.Generic;

namespace RobotStudio.UI.Rapid
{
    class RapidIndentProvider : IIndentProvider,
                                IEditorDocumentTextChangeEventSink
    {
        /// <summary>
        /// Maps each closing or middle keyword to the opener token ids whose line it should align
        /// with; lookups ignore case, so "endif" matches as well.
        /// </summary>
        private Dictionary<string, int[]> _deindentKeywords = new Dictionary<string, int[]>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the last character of each keyword, giving the set C, D, P, E, F, O, T, R. Typing
        /// one of these characters, in either case, is the cheap trigger to recheck the edited
        /// line.
        /// </summary>
        private HashSet<string> _deindentKeywordEnds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public RapidIndentProvider()
        {
            _deindentKeywords.Add("ENDPROC", new int[] { (int)RapidTokens.KwPROC });
            _deindentKeywords.Add("ENDFUNC", new int[] { (int)RapidTokens.KwFUNC });
            _deindentKeywords.Add("ENDRECORD", new int[] { (int)RapidTokens.KwRECORD });
            _deindentKeywords.Add("ENDTRAP", new int[] { (int)RapidTokens.KwTRAP });
            _deindentKeywords.Add("ENDMODULE", new int[] { (int)RapidTokens.KwMODULE });
            _deindentKeywords.Add("ELSE", new int[] { (int)RapidTokens.KwIF });
            _deindentKeywords.Add("ELSEIF", new int[] { (int)RapidTokens.KwIF });
            _deindentKeywords.Add("ENDIF", new int[] { (int)RapidTokens.KwIF });
            _deindentKeywords.Add("ENDWHILE", new int[] { (int)RapidTokens.KwWHILE });
            _deindentKeywords.Add("UNDO", new int[] { (int)RapidTokens.KwPROC, (int)RapidTokens.KwFUNC, (int)RapidTokens.KwTRAP });
            _deindentKeywords.Add("BACKWARD", new int[] { (int)RapidTokens.KwPROC });
            _deindentKeywords.Add("ENDTEST", new int[] { (int)RapidTokens.KwTEST });
            _deindentKeywords.Add("ENDFOR", new int[] { (int)RapidTokens.KwFOR });

            foreach (var c in _deindentKeywords.Keys.Select(s => s.Last()).ToArray())
            {
                _deindentKeywordEnds.Add(new string(c, 1));
            }
        }

        /// <summary>
        /// Falls back to defaultAmount whenever the offset, document, reader or preceding token is
        /// unavailable, and on any exception.
        /// </summary>
        public int GetIndentAmount(TextSnapshotOffset snapshotOffset, int defaultAmount)
        {
            try
            {
                if (snapshotOffset.IsDeleted) return defaultAmount;
                var doc = snapshotOffset.Snapshot.Document as IEditorDocument;
                if (doc == null) return defaultAmount;

                var reader = snapshotOffset.Snapshot.GetReader(snapshotOffset.Offset);
                if (reader == null) return defaultAmount;

                reader.Options.InitialTokenLoadBufferLength = 50;
                reader.Options.DefaultTokenLoadBufferLength = 150;

                if (!reader.IsAtTokenStart) reader.GoToCurrentTokenStart();

                if (reader.BufferReader.IsWhitespaceOnlyBeforeOnLine)
                {
                    // If no indent was found (offset is at beginning of line), 
                    // check if current line has keyword that should 
                    // deindent in any case and return line indent if so

                    reader.BufferReader.Push();
                    // Push saves the reader position, and each branch pops it, so the backward
                    // scan below starts from the original offset either way.
                    while (!reader.IsAtSnapshotEnd &&
                        reader.Token.Id == (int)RapidTokens.Whitespace)
                    {
                        reader.GoToNextToken();
                    }
                    if (_deindentKeywords.ContainsKey(reader.TokenText))
                    {
                        reader.BufferReader.Pop();
                        return reader.SnapshotLine.IndentAmount;
                    }
                    else reader.BufferReader.Pop();
                }

                // Moves to the last non-whitespace token before the offset; a null token, as at
                // the start of the document, gives the default.
                reader.SkipWhitespaceBackwards();

                if (reader.Token == null) return defaultAmount;

                reader.ReadTokenReverse();
                // The base indent comes from the line holding that token, which may be an earlier
                // line than the one being indented.
                var indentAmount = reader.SnapshotLine.IndentAmount;


                switch (reader.Token.Id)
                {
                    // A trailing line continuation adds one tab size only when the previous line
                    // did not also end in one, so a chain of continued lines is indented once.
                    // Example with tab size 4: the first continued line under an indent of 4 gets
                    // 8, and the next continued line also stays at 8.
                    case (int)RapidTokens.LineContinuation:
                        reader.GoToPreviousSnapshotLineEnd();
                        reader.ReadTokenReverse();
                        if (reader.Token.Id != (int)RapidTokens.LineContinuation)
                        {
                            indentAmount += doc.TabSize;
                        }
                        break;
                    // A line ending in THEN, DO or ELSE opens a block, so the next line gets one
                    // more tab size.
                    case (int)RapidTokens.KwTHEN:
                    case (int)RapidTokens.KwDO:
                    case (int)RapidTokens.KwELSE:
                        indentAmount += doc.TabSize;
                        break;
                    default:
                        // Otherwise the line's first token that is neither whitespace nor a
                        // single-line comment decides. Declarations and CASE or DEFAULT labels
                        // indent the following line; for example "PROC main()" at indent 4 with
                        // tab size 4 gives 8.
                        reader.GoToCurrentSnapshotLineStart();
                        while (reader.Token.Id == (int)RapidTokens.Whitespace || reader.Token.Id == (int)RapidTokens.SingleLineComment)
                        {
                            reader.GoToNextToken();
                        }
                        switch (reader.Token.Id)
                        {
                            case (int)RapidTokens.KwPROC:
                            case (int)RapidTokens.KwMODULE:
                            case (int)RapidTokens.KwFUNC:
                            case (int)RapidTokens.KwRECORD:
                            case (int)RapidTokens.KwTRAP:
                            case (int)RapidTokens.KwCASE:
                            case (int)RapidTokens.KwDEFAULT:
                                indentAmount += doc.TabSize;
                                break;
                        }
                        break;
                }

                return indentAmount;
            }
            catch (System.Exception ex)
            {
                // The exception is logged and the default indent is used, so a failure here does
                // not interrupt typing.
                ApplicationLogger.LogException(ex);
                return defaultAmount;
            }
        }

        public IndentMode Mode
        {
            get { return IndentMode.Smart; }
        }

        public void NotifyDocumentTextChanged(SyntaxEditor editor, EditorSnapshotChangedEventArgs e)
        {
            // Check if autocompleted word may require deindent on the line
            // The typed text is "" if TextChange.Type is Paste, so then we need to check the current word using a dictionary of keywords
            // that require deindent on their line
            bool autocompletedDeindentKeyword = (e.TextChange.Type == TextChangeTypes.AutoComplete ||
                                                 e.TextChange.Type == TextChangeTypes.Paste) &&
                                                _deindentKeywords.ContainsKey(editor.ActiveView.GetCurrentWordText());
            var typedText = e.TypedText ?? "";
            // Triggers on a typed final keyword character, on an autocompleted or pasted keyword,
            // or on typed text that equals a whole keyword.
            if ((_deindentKeywordEnds.Contains(typedText) || autocompletedDeindentKeyword) || _deindentKeywords.ContainsKey(typedText))
            {
                var line = e.ChangedSnapshotRange.StartLine;
                // Realignment happens only when the whole trimmed line is the keyword, so a line
                // such as "ENDIF ! done" is left as it is.
                var lineText = line.Text.Trim();
                int[] beginTokenIds;
                if (_deindentKeywords.TryGetValue(lineText, out beginTokenIds))
                {
                    var reader = e.NewSnapshot.GetReader(e.ChangedSnapshotRange.StartOffset);
                    bool found = false;
                    // Each possible opener is tried in order, and the first one found wins. For
                    // UNDO that order is PROC, then FUNC, then TRAP. An IF is matched past nested
                    // IF...ENDIF blocks, for ELSE and ELSEIF as for ENDIF.
                    for (int i = 0; i < beginTokenIds.Length && !found; i++)
                    {
                        // The reader starts at the change's start offset. For openers other than
                        // IF, the id of the token found there is passed as the nesting closer.
                        found = reader.GoToPreviousMatchingTokenById(beginTokenIds[i] == (int)RapidTokens.KwIF ? (int)RapidTokens.KwENDIF : reader.Token.Id, beginTokenIds[i]);
                    }
                    if (found)
                    {
                        var indent = reader.SnapshotLine.IndentAmount;
                        // If the opener is found, the edited line takes that opener line's indent.
                        // For example, ENDIF typed at indent 8 under an IF at indent 4 moves to 4;
                        // with no match the line is unchanged.
                        line.IndentAmount = indent;
                    }
                }
            }
        }

        public void NotifyDocumentTextChanging(SyntaxEditor editor, EditorSnapshotChangingEventArgs e)
        {
        }
    }
}
