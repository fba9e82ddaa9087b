// Stand-in for the third-party code-editor control and its text framework (see README).
// The text model: documents, snapshots, lines, changes and readers.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Searching;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Undo;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;

namespace ActiproSoftware.Text
{
    public interface ITextDocument
    {
        ITextSnapshot CurrentSnapshot { get; }

        string FileName { get; set; }

        bool IsModified { get; set; }

        bool IsReadOnly { get; set; }

        int TabSize { get; set; }

        bool AutoConvertTabsToSpaces { get; set; }

        PropertyDictionary Properties { get; }

        IUndoHistory UndoHistory { get; }

        event EventHandler IsModifiedChanged;

        event EventHandler<StringPropertyChangedEventArgs> FileNameChanged;

        /// <summary>
        /// Replaces the whole text, also in a read-only document. It clears the undo history and
        /// leaves IsModified as it is.
        /// </summary>
        void SetText(string text);

        ITextChange CreateTextChange(TextChangeTypes type, TextChangeOptions options);

        /// <summary>
        /// The stand-in replaces nothing and returns no results.
        /// </summary>
        ISearchResultSet ReplaceAll(ISearchOptions options, params TextRange[] ranges);

        void SaveFile(string path, Encoding encoding, LineTerminator lineTerminator);
    }

    public interface ICodeDocument : ITextDocument
    {
        SyntaxLanguage Language { get; set; }

        IParseData ParseData { get; set; }

        event EventHandler<ParseDataPropertyChangedEventArgs> ParseDataChanged;

        ITagAggregator<T> CreateTagAggregator<T>() where T : ITag;

        IEnumerable<T> GetServices<T>() where T : class;

        Task<IParseData> WaitForCurrentParseData();
    }

    public interface IEditorDocument : ICodeDocument
    {
        IOutliningManager OutliningManager { get; }
    }

    /// <summary>
    /// An unchanging copy of a document's text; each applied change makes a new one.
    /// </summary>
    public interface ITextSnapshot
    {
        ITextDocument Document { get; }

        ITextVersion Version { get; }

        string Text { get; }

        int Length { get; }

        ITextSnapshotLineCollection Lines { get; }

        TextRange TextRange { get; }

        TextSnapshotRange SnapshotRange { get; }

        string GetSubstring(TextRange textRange);

        string GetSubstring(int offset, int length);

        string GetText(LineTerminator lineTerminator);

        int PositionToOffset(TextPosition position);

        TextPosition OffsetToPosition(int offset);

        ITextSnapshotReader GetReader(int offset);

        /// <summary>
        /// The stand-in finds nothing.
        /// </summary>
        ISearchResultSet FindAll(ISearchOptions options, params TextRange[] ranges);

        TextStatistics GetTextStatistics();
    }

    public interface ITextVersion
    {
        int Number { get; }
    }

    public interface ITextSnapshotLineCollection : IReadOnlyList<ITextSnapshotLine>
    {
        /// <summary>
        /// The index of the line that holds the offset.
        /// </summary>
        int IndexOf(int offset);
    }

    public interface ITextSnapshotLine
    {
        int Index { get; }

        int StartOffset { get; }

        /// <summary>
        /// The offset of the line's end, before its line terminator.
        /// </summary>
        int EndOffset { get; }

        int Length { get; }

        string Text { get; }

        int FirstNonWhitespaceCharacterOffset { get; }

        /// <summary>
        /// The width of the leading whitespace, with tabs counted to the document's tab size.
        /// Setting it replaces the leading whitespace in the document, when this line's snapshot
        /// is the document's current one.
        /// </summary>
        int IndentAmount { get; set; }

        bool IsLineEnd(int offset);
    }

    public interface ITextChange : IUndoableChange
    {
        TextChangeTypes Type { get; }

        void InsertText(int offset, string text);

        /// <summary>
        /// Inserts text at the end of the snapshot the change was created on.
        /// </summary>
        void AppendText(string text);

        void DeleteText(int offset, int length);

        void DeleteText(TextRange textRange);

        void ReplaceText(int offset, int length, string text);

        void ReplaceText(TextRange textRange, string text);

        /// <summary>
        /// Applies the queued operations, whose offsets all refer to the snapshot the change was
        /// created on. Returns false when the document is read-only or has changed since.
        /// </summary>
        bool Apply();
    }

    /// <summary>
    /// Reads characters of a text; Read and Peek return '\0' at the end.
    /// </summary>
    public interface ITextBufferReader
    {
        int Offset { get; set; }

        bool IsAtStart { get; }

        bool IsAtEnd { get; }

        bool IsWhitespaceOnlyBeforeOnLine { get; }

        bool IsWhitespaceOnlyAfterOnLine { get; }

        char Read();

        char Peek();

        char ReadReverse();

        void ReadThrough(char ch);

        void ReadThrough(char ch, int maxLength);

        string GetSubstring(int offset, int length);

        /// <summary>
        /// Saves the offset, for a later Pop to go back to.
        /// </summary>
        void Push();

        void Pop();
    }

    /// <summary>
    /// Reads the characters and the tokens of a snapshot; the tokens are those the lexer of the
    /// document's language yields, and text no token covers reads as tokens with id 0.
    /// </summary>
    public interface ITextSnapshotReader
    {
        ITextSnapshot Snapshot { get; }

        ITextBufferReader BufferReader { get; }

        ITextSnapshotReaderOptions Options { get; }

        int Offset { get; set; }

        bool IsAtSnapshotStart { get; }

        bool IsAtSnapshotEnd { get; }

        ITextSnapshotLine SnapshotLine { get; }

        /// <summary>
        /// The token at the offset; at the end of the text, the last token.
        /// </summary>
        IToken Token { get; }

        string TokenText { get; }

        bool IsAtTokenStart { get; }

        int GetTokenId();

        char ReadCharacterReverse();

        bool PrevCharacterIsWhitespace();

        void SkipWhitespace();

        void SkipWhitespaceBackwards();

        IToken ReadToken();

        IToken ReadTokenReverse();

        IToken PeekTokenReverse();

        bool GoToNextToken();

        bool GoToPreviousToken();

        bool GoToCurrentTokenStart();

        bool GoToNextTokenWithId(params int[] tokenIds);

        bool GoToPreviousTokenWithId(params int[] tokenIds);

        bool GoToNextMatchingTokenById(int openTokenId, int closeTokenId);

        bool GoToPreviousMatchingTokenById(int closeTokenId, int openTokenId);

        bool GoToCurrentSnapshotLineStart();

        bool GoToPreviousSnapshotLineEnd();
    }

    public interface ITextSnapshotReaderOptions
    {
        int InitialTokenLoadBufferLength { get; set; }

        int DefaultTokenLoadBufferLength { get; set; }
    }

    public interface IClassificationType
    {
        string Key { get; }
    }

    public interface ITextFormatter
    {
        void Format(TextSnapshotRange snapshotRange);
    }

    public interface IIndentProvider
    {
        IndentMode Mode { get; }

        int GetIndentAmount(TextSnapshotOffset snapshotOffset, int defaultAmount);
    }

    public enum IndentMode
    {
        Smart
    }

    public enum LineTerminator
    {
        Newline,
        CarriageReturnNewline
    }

    public enum TextChangeTypes
    {
        Custom,
        Typing,
        Delete,
        Enter,
        Paste,
        AutoComplete,
        AutoFormat,
        TextReplacement
    }

    public enum TextChangeOffsetDelta
    {
        Default,
        SequentialOnly,
        ToEndOfInsertedText
    }

    public class TextStatistics
    {
        internal TextStatistics(int characters, int lines)
        {
            Characters = characters;
            Lines = lines;
        }

        public int Characters { get; }

        public int Lines { get; }
    }
}

namespace ActiproSoftware.Text.Undo
{
    public interface IUndoableChange
    {
        object CustomData { get; }
    }

    public interface IUndoHistory
    {
        bool CanUndo { get; }

        bool CanRedo { get; }

        /// <summary>
        /// The changes that can be undone, newest first.
        /// </summary>
        IEnumerable<IUndoableChange> UndoStack { get; }

        IEnumerable<IUndoableChange> RedoStack { get; }

        void Undo();

        void Redo();

        void Clear();
    }
}
