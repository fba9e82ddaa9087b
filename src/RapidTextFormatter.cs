/*
 * Reformats RAPID source in a code document by walking its tokens from the start of the snapshot
 * and rewriting the whitespace between them. For each non-whitespace token, one switch on the
 * previous token id and a second on the current id choose the gap: nothing, one space, or one or
 * two line breaks. The same switches raise or lower an indent level, and the ids seen since the
 * last line break decide some cases. A whitespace run is replaced only when it differs from the
 * chosen gap and lies inside the requested range. All edits go into one text change that is
 * applied at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Utility;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Stateless between calls: all formatting state is local to Format.
    /// </summary>
    class RapidTextFormatter : ITextFormatter
    {
        #region ITextFormatter Members

        /// <summary>
        /// Tokens before the range start still update the indent level and line state, so a
        /// selection gets the indent it would have in a whole-file format. Only tokens at or after
        /// StartOffset produce edits.
        /// </summary>
        public void Format(TextSnapshotRange snapshotRange)
        {
            Cursor.Current = Cursors.WaitCursor;

            ITextSnapshot snapshot = snapshotRange.Snapshot;

            if (snapshot == null)
            {
                return;
            }

            // Reads from offset 0 rather than the range start, so the indent level is built from
            // all the preceding text.
            ITextSnapshotReader reader = snapshot.GetReader(0);

            ICodeDocument document = snapshot.Document as ICodeDocument;

            if (document == null)
            {
                return;
            }

            int tabSize = document.TabSize;

            // One AutoFormat change collects every deletion and insertion below, added in
            // increasing offset order as the reader advances.
            var textChangeOptions = new TextChangeOptions
            {
                OffsetDelta = TextChangeOffsetDelta.SequentialOnly,
                RetainSelection = true
            };
            ITextChange textChange = document.CreateTextChange(TextChangeTypes.AutoFormat, textChangeOptions);

            // -1 means no token has been seen yet, so the first token matches no case in the first
            // switch.
            int previousTokenId = -1;
            // Counted in tab stops; it is multiplied by tabSize when the indent text is built.
            int indentLevel = 0;
            // Ids of the tokens placed since the last inserted line break. Checked for RECORD,
            // MODULE or TRAP and for a leading CASE or DEFAULT.
            List<int> currentLine = new List<int>();

            // Range of the whitespace run just before the current token; null when the token
            // directly follows the previous one.
            TextRange? textToDelete = null;
            // Text of that run, compared with the chosen gap to decide whether any edit is needed.
            string spaceText = "";

            while (reader.Token != null && reader.Offset < snapshotRange.EndOffset)
            {
                // Set when the existing gap must not be reshaped by the blank-line keeping further
                // down.
                bool retain = false;
                // Whitespace and id 3 both join the pending run; neither updates previousTokenId
                // or currentLine.
                if (reader.Token.Id == RapidTokenId.Whitespace
                    || reader.Token.Id == 3
                    )
                {
                    // Adjacent whitespace tokens merge into one range. For example, a space token
                    // followed by a line-break token becomes a single deletion.
                    textToDelete = textToDelete == null ? reader.Token.TextRange : TextRange.Union(textToDelete.Value, reader.Token.TextRange);
                    spaceText += reader.TokenText;
                }
                else
                {
                    // Stays empty when the two tokens are to be joined with nothing between them.
                    string replaceString = "";
                    switch (previousTokenId)
                    {
                        case 42:
                        case 47:
                            // After ids 42 or 47 a line break follows, unless the next token is a
                            // semicolon.
                            if (reader.Token.Id != RapidTokenId.Semicolon)
                            {
                                replaceString = "\n";
                            }
                            break;
                        case 141:
                            replaceString = "\n\n";
                            break;
                        // A comment always ends its line.
                        case RapidTokenId.Comment:
                            replaceString = "\n";
                            break;
                        case RapidTokenId.Error:
                        case 72:
                        // Error and id 72 share this case, but the block rules and the final
                        // retain rule also require the previous token to be an Identifier. After
                        // those two ids, only the space-unless-punctuation rule can apply.
                        case RapidTokenId.Identifier:
                            // An identifier starts a block only when the line already holds RECORD,
                            // MODULE (unless an opening parenthesis follows) or TRAP.
                            if (previousTokenId == RapidTokenId.Identifier
                                && currentLine.Contains(RapidTokenId.RECORD))
                            {
                                replaceString = "\n";
                                indentLevel++;
                            }
                            else if (previousTokenId == RapidTokenId.Identifier
                                && currentLine.Contains(RapidTokenId.MODULE)
                                && reader.Token.Id != RapidTokenId.OpenParenthesis)
                            {
                                replaceString = "\n";
                                indentLevel++;
                            }
                            else if (previousTokenId == RapidTokenId.Identifier
                                && currentLine.Contains(RapidTokenId.TRAP))
                            {
                                replaceString = "\n";
                                indentLevel++;
                            }
                            else if (previousTokenId == RapidTokenId.Identifier
                                && reader.Token.Id == 121
                                && currentLine.Count == 1
                                && currentLine[0] == RapidTokenId.Identifier)
                            {
                                // An identifier standing alone on its line and followed by id 121
                                // gets one space.
                                replaceString = " ";
                            }
                            else if (
                                reader.Token.Id != RapidTokenId.Semicolon &&
                                reader.Token.Id != RapidTokenId.CloseParenthesis &&
                                reader.Token.Id != RapidTokenId.OpenParenthesis &&
                                reader.Token.Id != RapidTokenId.CloseSquareBrace &&
                                reader.Token.Id != RapidTokenId.Comma &&
                                reader.Token.Id != RapidTokenId.Assignment &&
                                reader.Token.Id != 123 &&
                                reader.Token.Id != RapidTokenId.CloseCurlyBrace &&
                                reader.Token.Id != RapidTokenId.OpenCurlyBrace &&
                                reader.Token.Id != RapidTokenId.Backslash &&
                                reader.Token.Id != 121 &&
                                reader.Token.Id != 122 &&
                                reader.Token.Id != 124 &&
                                reader.Token.Id != 123 &&
                                reader.Token.Id != 11 &&
                                reader.Token.Id != 12 &&
                                reader.Token.Id != 7)
                            {
                                // Reached when no block rule matched and the next token is not in
                                // the exclusion list. For example, identifier then identifier gets
                                // one space, while identifier then semicolon gets nothing.
                                replaceString = " ";
                            }
                            else if (previousTokenId == RapidTokenId.Identifier
                                && reader.Token.Id == RapidTokenId.OpenParenthesis)
                            {
                                // With an empty replacement and retain set, the gap is deleted
                                // outright, line breaks included. For example, "Foo \n(" becomes
                                // "Foo(".
                                retain = true;
                            }
                            break;
                        case RapidTokenId.Semicolon:
                            // Each statement gets its own line, and a blank line is left before
                            // PROC, FUNC or TRAP.
                            replaceString = "\n";
                            if (reader.Token.Id == RapidTokenId.PROC
                                || reader.Token.Id == RapidTokenId.FUNC
                                || reader.Token.Id == RapidTokenId.TRAP)
                            {
                                replaceString = "\n\n";
                            }
                            break;
                        case RapidTokenId.DO:
                        case RapidTokenId.ELSE:
                        case RapidTokenId.THEN:
                        case 62:
                        case 65:
                            // These ids open a block: the next token starts a new line one level
                            // deeper.
                            replaceString = "\n";
                            indentLevel++;
                            break;
                        case 63:
                            // Id 63 followed by "(" gets a space and keeps the gap unshaped;
                            // otherwise it opens a block like the ids above.
                            if (reader.Token.Id == RapidTokenId.OpenParenthesis)
                            {
                                replaceString = " ";
                                retain = true;
                            }
                            else
                            {
                                replaceString = "\n";
                                indentLevel++;
                            }
                            break;
                        case 34:
                        case 35:
                        case 37:
                        case 104:
                        case 106:
                        case 111:
                            replaceString = "\n";
                            break;
                        case 112:
                            replaceString = "\n\n";
                            break;
                        case 23:
                        case 25:
                        case 27:
                        case 56:
                            // After ids 23, 25, 27 or 56, one line break when id 21 follows,
                            // otherwise a blank line.
                            if (reader.Token.Id == 21)
                            {
                                replaceString = "\n";
                            }
                            else
                            {
                                replaceString = "\n\n";
                            }
                            break;
                        case RapidTokenId.Colon:
                            replaceString = "\n";
                            // The body after a CASE or DEFAULT label is indented one level deeper
                            // than the label.
                            if (currentLine.FirstOrDefault() == RapidTokenId.CASE ||
                                currentLine.FirstOrDefault() == RapidTokenId.DEFAULT)
                            {
                                indentLevel++;
                            }
                            break;
                        case 36:
                            replaceString = "\n";
                            break;
                        case RapidTokenId.TEST:
                            replaceString = " ";
                            // TEST raises the level, each CASE or DEFAULT lowers it before its
                            // line break, and its colon raises it again. Starting at level L, the
                            // labels sit at L and their bodies at L+1.
                            indentLevel++;
                            break;
                        case 20:
                        case 22:
                        case 24:
                        case 26:
                        case 28:
                        case 29:
                        case 33:
                        case 39:
                        case 40:
                        case 41:
                        case 43:
                        case 46:
                        case 48:
                        case 49:
                        case 50:
                        case 51:
                        case 52:
                        case 54:
                        case 55:
                        case 57:
                        case 58:
                        case 59:
                        case 60:
                        case 61:
                        case 64:
                        case 66:
                        case 67:
                        case 68:
                        case 69:
                        case 70:
                        case 71:
                            // Each of these ids is followed by a single space.
                            replaceString = " ";
                            break;
                        case RapidTokenId.CloseParenthesis:
                            {
                                // Tokens with id 57 are skipped when finding the first id on the
                                // line. If that id is MODULE, FUNC, PROC, TRAP or 63, the line is
                                // a header and the body starts one level deeper.
                                int firstStatement = currentLine.FirstOrDefault(t => t != 57);
                                if (firstStatement == RapidTokenId.MODULE
                                    || firstStatement == RapidTokenId.FUNC
                                    || firstStatement == RapidTokenId.PROC
                                    || firstStatement == RapidTokenId.TRAP
                                    || firstStatement == 63)
                                {
                                    replaceString = "\n";
                                    indentLevel++;
                                }
                                else if (reader.Token.Id == RapidTokenId.Identifier || RapidTokenId.IsReservedWordClassificationType(reader.Token.Id))
                                {
                                    replaceString = " ";
                                }
                            }
                            break;
                        case RapidTokenId.CloseCurlyBrace:
                            // After a closing curly brace, only a following identifier or reserved
                            // word is separated by a space.
                            if (reader.Token.Id == RapidTokenId.Identifier || RapidTokenId.IsReservedWordClassificationType(reader.Token.Id))
                            {
                                replaceString = " ";
                            }
                            break;
                        case 160:
                            // Id 160 uses the same rule: a space only before an identifier or
                            // reserved word.
                            if (reader.Token.Id == RapidTokenId.Identifier || RapidTokenId.IsReservedWordClassificationType(reader.Token.Id))
                            {
                                replaceString = " ";
                            }
                            break;
                    }
                    // The second switch looks at the current token and may override the first.
                    // Both run before the indent text is built, so a closing id lowers the level
                    // in time for its own line. For example, a body at L+1 followed by a closing
                    // id puts that id at L.
                    switch (reader.Token.Id)
                    {
                        case 21:
                        case 23:
                        case 25:
                        case 27:
                        case 32:
                        case 33:
                        case 34:
                        case 35:
                        case 37:
                        case 56:
                        case 62:
                        case 63:
                        case 65:
                            indentLevel--;
                            break;
                        case RapidTokenId.CASE:
                        case RapidTokenId.DEFAULT:
                        case 36:
                            // These ids are forced onto a new line one level lower, even when the
                            // previous token chose less.
                            replaceString = "\n";
                            indentLevel--;
                            break;
                        case RapidTokenId.DO:
                        case RapidTokenId.THEN:
                        case RapidTokenId.Comment:
                            // A space goes before these ids only when the first switch chose no
                            // gap at all.
                            if (replaceString == "")
                            {
                                replaceString = " ";
                            }
                            break;

                    }

                    // Read before the line state is cleared below, so it is the first id of the
                    // line that the current token ends.
                    int first = currentLine.FirstOrDefault();

                    if (replaceString.StartsWith("\n"))
                    {
                        // With tabSize 4 and level 2, the indent is 8 columns, written as spaces
                        // or tabs according to AutoConvertTabsToSpaces.
                        replaceString += StringHelper.GetIndentText(document.AutoConvertTabsToSpaces, tabSize, indentLevel * tabSize);
                        currentLine.Clear();// new line = new statement.
                    }

                    // Never a space before a colon.
                    if (replaceString == " " && reader.Token.Id == RapidTokenId.Colon)
                    {
                        // For example, identifier then colon would otherwise get a space from the
                        // rule above.
                        replaceString = "";
                    }

                    // Tokens before the range start only update state; their gaps are left as they
                    // are.
                    if (reader.Offset >= snapshotRange.StartOffset) // Formats whole file/ selected text
                    {

                        // Without a preceding whitespace run, the gap can only be inserted;
                        // nothing is deleted.
                        if (textToDelete != null)
                        {
                            // A gap that already matches the chosen text is left alone;
                            // replaceString is emptied so nothing is inserted.
                            if (spaceText != replaceString)
                            {
                                // lineaHolder is the number of line breaks wanted and lineaCount
                                // the number already present.
                                int lineaHolder = replaceString.Count(c => c == '\n');
                                int lineaCount = spaceText.Count(c => c == '\n');
                                // True when the previous token was a comment that did not start
                                // its line.
                                bool lineaAdd = previousTokenId == RapidTokenId.Comment && first != RapidTokenId.Comment;

                                if (!retain)
                                {
                                    // Existing blank lines are kept: when the rule wants no break,
                                    // or the previous token was a comment and the line did not start
                                    // with one, the gap keeps its own line count and last-line
                                    // indent, e.g. "\n\n\t" stays "\n\n\t".
                                    if (lineaCount > 0 && (lineaHolder == 0 || lineaAdd))
                                    {
                                        // Make line copy of row after the removed rows
                                        int pre = spaceText.LastIndexOf('\n');
                                        // suffix is the indent after the last existing line break.
                                        // For example, an existing gap "\n\n  " where the rule
                                        // wants " " becomes "\n\n  ".
                                        string suffix = pre >= 0 ? spaceText.Substring(pre + 1, spaceText.Length - pre - 1) : spaceText;
                                        replaceString = new string('\n', lineaCount) + suffix;
                                    }
                                    else if (lineaCount > lineaHolder && lineaHolder > 0)
                                    {
                                        // Extra existing breaks are kept in front of the wanted
                                        // gap. For example, an existing "\n\n\n" with a wanted "\n
                                        // " gives "\n\n\n    ". If fewer breaks exist than are
                                        // wanted, the rule's count is used.
                                        replaceString = new string('\n', lineaCount - lineaHolder) + replaceString;
                                    }
                                }

                                // After the adjustments the gap may equal the existing text again,
                                // and then no edit is made.
                                if (replaceString != spaceText)
                                {
                                    // The deletion and the insertion below both sit at the same
                                    // point in the original text, since the run ends where the
                                    // token starts.
                                    textChange.DeleteText(textToDelete.Value);
                                }
                                else
                                {
                                    replaceString = "";
                                }
                            }
                            else
                            {
                                replaceString = "";
                            }
                        }
                        if (replaceString != "")
                        {
                            // Inserted at the token start, which is the end of any deleted run.
                            textChange.InsertText(reader.Token.StartOffset, replaceString);
                        }
                    }
                    // The run is reset and the token recorded only for real tokens, so whitespace
                    // never becomes previousTokenId.
                    textToDelete = null;
                    spaceText = "";
                    previousTokenId = reader.Token.Id;
                    currentLine.Add(reader.Token.Id);
                }
                // Advances one token; the loop ends at the first token at or past EndOffset, or
                // when no token is left.
                reader.GoToNextToken();
            }

            // Trailing whitespace after the last token is dropped unless it is exactly one line
            // break. Where text follows it, its line breaks stay, so the next line is not joined on.
            if (textToDelete != null && spaceText != "\n")
            {
                // remove the trailing space
                if (reader.Offset >= snapshotRange.StartOffset)
                {
                    // Inside the document, only the part before the first line break is removed.
                    // For example, "  \n\n" loses "  " and keeps "\n\n". A run that reaches the
                    // document end is removed whole.
                    int lineBreak = spaceText.IndexOf('\n');
                    textChange.DeleteText(lineBreak >= 0 && textToDelete.Value.EndOffset < snapshot.SnapshotRange.EndOffset ? new TextRange(textToDelete.Value.StartOffset, textToDelete.Value.StartOffset + lineBreak) : textToDelete.Value);
                }
                // Add a newline if the whole file is formatted
                if (snapshot.SnapshotRange.StartOffset == snapshotRange.StartOffset)
                {
                    if (snapshot.SnapshotRange.EndOffset == snapshotRange.EndOffset)
                    {
                        // The whole-document format then ends the file with exactly one line
                        // break.
                        textChange.InsertText(snapshotRange.EndOffset, "\n");
                    }
                }
            }
            // apply all changes at once (called once for effiency)
            textChange.Apply();


            // Reached only when formatting ran; the early returns above leave the cursor as set.
            Cursor.Current = Cursors.Default;

        }

        #endregion ITextFormatter Members
    }
}
