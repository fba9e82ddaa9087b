// Stand-in for the third-party code-editor control and its text framework (see README).
// Documents, snapshots, lines and text changes over a string.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.Implementation;
using ActiproSoftware.Text.Searching;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Undo;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;

namespace ActiproSoftware.Text.Implementation
{
    public class TextChangeOptions
    {
        public object CustomData { get; set; }

        public TextChangeOffsetDelta OffsetDelta { get; set; }

        public bool RetainSelection { get; set; }
    }

    /// <summary>
    /// A document whose text lives in a string. Line terminators are kept as "\n"; each applied
    /// change makes a new snapshot and records how offsets move, so offsets and ranges can be
    /// translated between any two snapshots of the document.
    /// </summary>
    public class CodeDocument : ICodeDocument
    {
        // _changes[v] turns version v into version v + 1.
        private readonly List<ChangeOperation[]> _changes = new List<ChangeOperation[]>();
        private readonly UndoHistory _undoHistory;
        private TextSnapshot _currentSnapshot;
        private string _fileName;
        private bool _isModified;
        private IParseData _parseData;
        private SyntaxLanguage _language;
        private Task<IParseData> _parse;

        public CodeDocument()
        {
            _currentSnapshot = new TextSnapshot(this, 0, "");
            _undoHistory = new UndoHistory(this);
            TabSize = 4;
            Properties = new PropertyDictionary();
        }

        public ITextSnapshot CurrentSnapshot
        {
            get { return _currentSnapshot; }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                if (_fileName != value)
                {
                    string oldValue = _fileName;
                    _fileName = value;
                    FileNameChanged?.Invoke(this, new StringPropertyChangedEventArgs(oldValue, value));
                }
            }
        }

        public bool IsModified
        {
            get { return _isModified; }
            set
            {
                if (_isModified != value)
                {
                    _isModified = value;
                    IsModifiedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsReadOnly { get; set; }

        public int TabSize { get; set; }

        public bool AutoConvertTabsToSpaces { get; set; }

        public PropertyDictionary Properties { get; }

        public IUndoHistory UndoHistory
        {
            get { return _undoHistory; }
        }

        public SyntaxLanguage Language
        {
            get { return _language; }
            set
            {
                if (_language != value)
                {
                    _language = value;
                    Parse();
                }
            }
        }

        public IParseData ParseData
        {
            get { return _parseData; }
            set
            {
                if (_parseData != value)
                {
                    IParseData oldValue = _parseData;
                    _parseData = value;
                    ParseDataChanged?.Invoke(this, new ParseDataPropertyChangedEventArgs(oldValue, value));
                }
            }
        }

        public event EventHandler IsModifiedChanged;

        public event EventHandler<StringPropertyChangedEventArgs> FileNameChanged;

        public event EventHandler<ParseDataPropertyChangedEventArgs> ParseDataChanged;

        public void SetText(string text)
        {
            string newText = NormalizeLineTerminators(text);
            string oldText = _currentSnapshot.Text;
            Commit(new[] { new ChangeOperation(0, oldText, newText) });
            _undoHistory.Clear();
        }

        public ITextChange CreateTextChange(TextChangeTypes type, TextChangeOptions options)
        {
            return new TextChange(this, _currentSnapshot, type, options);
        }

        public ISearchResultSet ReplaceAll(ISearchOptions options, params TextRange[] ranges)
        {
            var snapshot = _currentSnapshot;
            var matches = TextSearch.Find(snapshot.Text, options, ranges).ToList();
            var change = CreateTextChange(TextChangeTypes.TextReplacement, null);
            foreach (var m in matches)
            {
                string replacement = options.PatternProvider == SearchPatternProviders.RegularExpression ? m.Result(options.ReplaceText ?? "") : options.ReplaceText ?? "";
                change.ReplaceText(new TextRange(m.Index, m.Index + m.Length), replacement);
            }
            if (matches.Count > 0)
            {
                change.Apply();
            }
            return TextSearch.Results(snapshot, matches);
        }

        public void SaveFile(string path, Encoding encoding, LineTerminator lineTerminator)
        {
            File.WriteAllText(path, _currentSnapshot.GetText(lineTerminator), encoding);
        }

        public ITagAggregator<T> CreateTagAggregator<T>() where T : ITag
        {
            return new TagAggregator<T>(this);
        }

        public IEnumerable<T> GetServices<T>() where T : class
        {
            return Language != null ? Language.GetServices<T>() : Enumerable.Empty<T>();
        }

        public Task<IParseData> WaitForCurrentParseData()
        {
            return _parse ?? Task.FromResult(ParseData);
        }

        /// <summary>
        /// Runs the language's parser on the current snapshot and sets ParseData to its result.
        /// </summary>
        private void Parse()
        {
            IParser parser = Language?.GetService<IParser>();
            if (parser == null)
            {
                return;
            }
            var request = new ParseRequest(parser, _currentSnapshot);
            IParseRequestDispatcher dispatcher = AmbientParseRequestDispatcherProvider.Dispatcher;
            _parse = dispatcher == null
                ? Task.FromResult(ParseData = parser.Parse(request))
                : dispatcher.QueueRequest(request).ContinueWith(t => ParseData = t.Result, TaskContinuationOptions.ExecuteSynchronously);
        }

        internal static string NormalizeLineTerminators(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Makes the next snapshot from operations on the current one, sorted by offset and not
        /// overlapping.
        /// </summary>
        internal void Commit(ChangeOperation[] operations)
        {
            string oldText = _currentSnapshot.Text;
            var builder = new StringBuilder(oldText.Length);
            int position = 0;
            foreach (ChangeOperation operation in operations)
            {
                builder.Append(oldText, position, operation.Offset - position);
                builder.Append(operation.NewText);
                position = operation.Offset + operation.OldText.Length;
            }
            builder.Append(oldText, position, oldText.Length - position);
            _changes.Add(operations);
            _currentSnapshot = new TextSnapshot(this, _currentSnapshot.Version.Number + 1, builder.ToString());
            Parse();
        }

        /// <summary>
        /// Moves an offset from one version to another through the recorded changes.
        /// </summary>
        internal int TranslateOffset(int offset, int fromVersion, int toVersion, TextOffsetTrackingMode trackingMode)
        {
            for (int version = fromVersion; version < toVersion; version++)
            {
                offset = ChangeOperation.TranslateForward(_changes[version], offset, trackingMode);
            }
            for (int version = fromVersion; version > toVersion; version--)
            {
                offset = ChangeOperation.TranslateBackward(_changes[version - 1], offset, trackingMode);
            }
            return offset;
        }
    }

    public class EditorDocument : CodeDocument, IEditorDocument
    {
        public IOutliningManager OutliningManager { get; } = new OutliningManager();
    }

    /// <summary>
    /// Replaces the text OldText at Offset (in the old snapshot) with NewText.
    /// </summary>
    internal sealed class ChangeOperation
    {
        public ChangeOperation(int offset, string oldText, string newText)
        {
            Offset = offset;
            OldText = oldText;
            NewText = newText;
        }

        public int Offset { get; }

        public string OldText { get; }

        public string NewText { get; }

        public static int TranslateForward(ChangeOperation[] operations, int offset, TextOffsetTrackingMode trackingMode)
        {
            int delta = 0;
            foreach (ChangeOperation operation in operations)
            {
                int result;
                if (Translate(operation.Offset, operation.OldText.Length, operation.Offset + delta, operation.NewText.Length, offset, trackingMode, out result))
                {
                    return result;
                }
                delta += operation.NewText.Length - operation.OldText.Length;
            }
            return offset + delta;
        }

        public static int TranslateBackward(ChangeOperation[] operations, int offset, TextOffsetTrackingMode trackingMode)
        {
            int delta = 0;
            foreach (ChangeOperation operation in operations)
            {
                int result;
                if (Translate(operation.Offset + delta, operation.NewText.Length, operation.Offset, operation.OldText.Length, offset, trackingMode, out result))
                {
                    return result;
                }
                delta += operation.NewText.Length - operation.OldText.Length;
            }
            return offset - delta;
        }

        // Maps an offset against one replacement of [start, start + length) by text that lands
        // at [targetStart, targetStart + targetLength). Returns false when the offset lies after
        // the replacement, so later operations decide.
        private static bool Translate(int start, int length, int targetStart, int targetLength, int offset, TextOffsetTrackingMode trackingMode, out int result)
        {
            int end = start + length;
            if (offset < start)
            {
                result = offset - start + targetStart;
                return true;
            }
            if (offset > end)
            {
                result = 0;
                return false;
            }
            bool toEnd;
            if (length == 0)
            {
                toEnd = trackingMode == TextOffsetTrackingMode.Positive;
            }
            else if (offset == start)
            {
                toEnd = false;
            }
            else if (offset == end)
            {
                toEnd = true;
            }
            else
            {
                toEnd = trackingMode == TextOffsetTrackingMode.Positive;
            }
            result = toEnd ? targetStart + targetLength : targetStart;
            return true;
        }
    }

    internal sealed class TextVersion : ITextVersion
    {
        public TextVersion(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }

    internal sealed class TextSnapshot : ITextSnapshot
    {
        private readonly CodeDocument _document;
        private TextSnapshotLine[] _lines;
        private Token[] _tokens;
        private IMergableLexer _tokensLexer;

        public TextSnapshot(CodeDocument document, int version, string text)
        {
            _document = document;
            Version = new TextVersion(version);
            Text = text;
        }

        public ITextDocument Document
        {
            get { return _document; }
        }

        public ITextVersion Version { get; }

        public string Text { get; }

        public int Length
        {
            get { return Text.Length; }
        }

        public ITextSnapshotLineCollection Lines
        {
            get { return new TextSnapshotLineCollection(this, GetLines()); }
        }

        public TextRange TextRange
        {
            get { return new TextRange(0, Length); }
        }

        public TextSnapshotRange SnapshotRange
        {
            get { return new TextSnapshotRange(this, TextRange); }
        }

        public string GetSubstring(TextRange textRange)
        {
            return Text.Substring(textRange.FirstOffset, textRange.Length);
        }

        public string GetSubstring(int offset, int length)
        {
            return Text.Substring(offset, length);
        }

        public string GetText(LineTerminator lineTerminator)
        {
            return lineTerminator == LineTerminator.CarriageReturnNewline ? Text.Replace("\n", "\r\n") : Text;
        }

        public int PositionToOffset(TextPosition position)
        {
            TextSnapshotLine[] lines = GetLines();
            if (position.Line < 0)
            {
                return 0;
            }
            if (position.Line >= lines.Length)
            {
                return Length;
            }
            TextSnapshotLine line = lines[position.Line];
            return line.StartOffset + Math.Max(0, Math.Min(position.Character, line.Length));
        }

        public TextPosition OffsetToPosition(int offset)
        {
            offset = Math.Max(0, Math.Min(offset, Length));
            TextSnapshotLine[] lines = GetLines();
            int low = 0;
            int high = lines.Length - 1;
            while (low < high)
            {
                int middle = (low + high + 1) / 2;
                if (lines[middle].StartOffset <= offset)
                {
                    low = middle;
                }
                else
                {
                    high = middle - 1;
                }
            }
            return new TextPosition(low, offset - lines[low].StartOffset);
        }

        public ITextSnapshotReader GetReader(int offset)
        {
            return new TextSnapshotReader(this, offset);
        }

        public ISearchResultSet FindAll(ISearchOptions options, params TextRange[] ranges)
        {
            return TextSearch.Results(this, TextSearch.Find(Text, options, ranges));
        }

        public TextStatistics GetTextStatistics()
        {
            return new TextStatistics(Length, GetLines().Length);
        }

        internal int TabSize
        {
            get { return _document.TabSize > 0 ? _document.TabSize : 4; }
        }

        /// <summary>
        /// The tokens the lexer of the document's language yields for the whole text, with any
        /// text they leave out filled by tokens with id 0, so the tokens cover the text end to end.
        /// </summary>
        internal Token[] Tokens
        {
            get
            {
                IMergableLexer lexer = (_document.Language != null ? _document.Language.GetService<ILexer>() : null) as IMergableLexer;
                if (_tokens == null || _tokensLexer != lexer)
                {
                    _tokens = Lexer.Tokenize(Text, lexer, this).ToArray();
                    _tokensLexer = lexer;
                }
                return _tokens;
            }
        }

        internal static int TranslateOffset(ITextSnapshot fromSnapshot, int offset, ITextSnapshot toSnapshot, TextOffsetTrackingMode trackingMode)
        {
            var from = (TextSnapshot)fromSnapshot;
            var to = (TextSnapshot)toSnapshot;
            if (from == to)
            {
                return offset;
            }
            if (from._document != to._document)
            {
                throw new ArgumentException("The snapshots belong to different documents.");
            }
            return from._document.TranslateOffset(offset, from.Version.Number, to.Version.Number, trackingMode);
        }

        private TextSnapshotLine[] GetLines()
        {
            if (_lines == null)
            {
                var lines = new List<TextSnapshotLine>();
                int start = 0;
                while (true)
                {
                    int end = Text.IndexOf('\n', start);
                    if (end < 0)
                    {
                        lines.Add(new TextSnapshotLine(this, lines.Count, start, Length));
                        break;
                    }
                    lines.Add(new TextSnapshotLine(this, lines.Count, start, end));
                    start = end + 1;
                }
                _lines = lines.ToArray();
            }
            return _lines;
        }
    }

    internal sealed class TextSnapshotLineCollection : ReadOnlyCollection<ITextSnapshotLine>, ITextSnapshotLineCollection
    {
        private readonly TextSnapshot _snapshot;

        public TextSnapshotLineCollection(TextSnapshot snapshot, TextSnapshotLine[] lines)
            : base(lines)
        {
            _snapshot = snapshot;
        }

        public int IndexOf(int offset)
        {
            return _snapshot.OffsetToPosition(offset).Line;
        }
    }

    internal sealed class TextSnapshotLine : ITextSnapshotLine
    {
        private readonly TextSnapshot _snapshot;

        public TextSnapshotLine(TextSnapshot snapshot, int index, int startOffset, int endOffset)
        {
            _snapshot = snapshot;
            Index = index;
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public int Index { get; }

        public int StartOffset { get; }

        public int EndOffset { get; }

        public int Length
        {
            get { return EndOffset - StartOffset; }
        }

        public string Text
        {
            get { return _snapshot.Text.Substring(StartOffset, Length); }
        }

        public int FirstNonWhitespaceCharacterOffset
        {
            get
            {
                int offset = StartOffset;
                while (offset < EndOffset && char.IsWhiteSpace(_snapshot.Text[offset]))
                {
                    offset++;
                }
                return offset;
            }
        }

        public int IndentAmount
        {
            get
            {
                int amount = 0;
                for (int offset = StartOffset; offset < EndOffset; offset++)
                {
                    char ch = _snapshot.Text[offset];
                    if (ch == '\t')
                    {
                        amount += _snapshot.TabSize - amount % _snapshot.TabSize;
                    }
                    else if (ch == ' ')
                    {
                        amount++;
                    }
                    else
                    {
                        break;
                    }
                }
                return amount;
            }
            set
            {
                var document = (CodeDocument)_snapshot.Document;
                int tabSize = _snapshot.TabSize;
                string indent = document.AutoConvertTabsToSpaces
                    ? new string(' ', value)
                    : new string('\t', value / tabSize) + new string(' ', value % tabSize);
                int end = StartOffset;
                while (end < EndOffset && (_snapshot.Text[end] == ' ' || _snapshot.Text[end] == '\t'))
                {
                    end++;
                }
                if (document.CurrentSnapshot == _snapshot)
                {
                    ITextChange change = document.CreateTextChange(TextChangeTypes.AutoFormat, null);
                    change.ReplaceText(StartOffset, end - StartOffset, indent);
                    change.Apply();
                }
            }
        }

        public bool IsLineEnd(int offset)
        {
            return offset == EndOffset;
        }
    }

    internal sealed class TextChange : ITextChange
    {
        private readonly CodeDocument _document;
        private readonly TextSnapshot _snapshot;
        private readonly List<ChangeOperation> _operations = new List<ChangeOperation>();

        public TextChange(CodeDocument document, TextSnapshot snapshot, TextChangeTypes type, TextChangeOptions options)
        {
            _document = document;
            _snapshot = snapshot;
            Type = type;
            // Only CustomData is read from the options; OffsetDelta and RetainSelection are
            // dropped, unlike the library, whose editor views use them to place the selection
            // after the change.
            CustomData = options != null ? options.CustomData : null;
        }

        public TextChangeTypes Type { get; }

        public object CustomData { get; }

        public void InsertText(int offset, string text)
        {
            ReplaceText(offset, 0, text);
        }

        public void AppendText(string text)
        {
            ReplaceText(_snapshot.Length, 0, text);
        }

        public void DeleteText(int offset, int length)
        {
            ReplaceText(offset, length, "");
        }

        public void DeleteText(TextRange textRange)
        {
            ReplaceText(textRange, "");
        }

        public void ReplaceText(TextRange textRange, string text)
        {
            ReplaceText(textRange.FirstOffset, textRange.Length, text);
        }

        public void ReplaceText(int offset, int length, string text)
        {
            if (offset < 0 || length < 0 || offset + length > _snapshot.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            _operations.Add(new ChangeOperation(offset, _snapshot.Text.Substring(offset, length), CodeDocument.NormalizeLineTerminators(text)));
        }

        public bool Apply()
        {
            if (_document.IsReadOnly || _document.CurrentSnapshot != _snapshot || _operations.Count == 0)
            {
                return false;
            }
            ChangeOperation[] operations = Merge(_operations);
            _document.Commit(operations);
            ((UndoHistory)_document.UndoHistory).Add(new UndoEntry(operations, CustomData));
            _document.IsModified = true;
            return true;
        }

        // Sorts the operations by offset (keeping the queued order at equal offsets) and joins
        // those that touch into one.
        private static ChangeOperation[] Merge(List<ChangeOperation> operations)
        {
            var result = new List<ChangeOperation>();
            foreach (ChangeOperation operation in operations.OrderBy(o => o.Offset))
            {
                ChangeOperation last = result.Count > 0 ? result[result.Count - 1] : null;
                if (last == null || operation.Offset > last.Offset + last.OldText.Length)
                {
                    result.Add(operation);
                }
                else if (operation.Offset == last.Offset + last.OldText.Length)
                {
                    result[result.Count - 1] = new ChangeOperation(last.Offset, last.OldText + operation.OldText, last.NewText + operation.NewText);
                }
                else
                {
                    throw new InvalidOperationException("The operations of a text change overlap.");
                }
            }
            return result.ToArray();
        }
    }

    internal sealed class UndoEntry : IUndoableChange
    {
        public UndoEntry(ChangeOperation[] operations, object customData)
        {
            Operations = operations;
            CustomData = customData;
        }

        public ChangeOperation[] Operations { get; }

        public object CustomData { get; }

        /// <summary>
        /// The operations that turn the changed text back, in the changed text's offsets.
        /// </summary>
        public UndoEntry Invert()
        {
            var inverse = new ChangeOperation[Operations.Length];
            int delta = 0;
            for (int i = 0; i < Operations.Length; i++)
            {
                ChangeOperation operation = Operations[i];
                inverse[i] = new ChangeOperation(operation.Offset + delta, operation.NewText, operation.OldText);
                delta += operation.NewText.Length - operation.OldText.Length;
            }
            return new UndoEntry(inverse, CustomData);
        }
    }

    internal sealed class UndoHistory : IUndoHistory
    {
        private readonly CodeDocument _document;
        private readonly List<UndoEntry> _undoStack = new List<UndoEntry>();
        private readonly List<UndoEntry> _redoStack = new List<UndoEntry>();

        public UndoHistory(CodeDocument document)
        {
            _document = document;
        }

        public bool CanUndo
        {
            get { return _undoStack.Count > 0; }
        }

        public bool CanRedo
        {
            get { return _redoStack.Count > 0; }
        }

        public IEnumerable<IUndoableChange> UndoStack
        {
            get { return _undoStack.AsEnumerable().Reverse(); }
        }

        public IEnumerable<IUndoableChange> RedoStack
        {
            get { return _redoStack.AsEnumerable().Reverse(); }
        }

        public void Add(UndoEntry entry)
        {
            _undoStack.Add(entry);
            _redoStack.Clear();
        }

        public void Undo()
        {
            Move(_undoStack, _redoStack);
        }

        public void Redo()
        {
            Move(_redoStack, _undoStack);
        }

        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }

        private void Move(List<UndoEntry> from, List<UndoEntry> to)
        {
            if (from.Count == 0 || _document.IsReadOnly)
            {
                return;
            }
            UndoEntry inverse = from[from.Count - 1].Invert();
            from.RemoveAt(from.Count - 1);
            _document.Commit(inverse.Operations);
            to.Add(inverse);
            _document.IsModified = true;
        }
    }
}
