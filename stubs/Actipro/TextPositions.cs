// Stand-in for the third-party code-editor control and its text framework (see README).
// Positions, offsets and ranges over the text model.
using System;
using ActiproSoftware.Text.Implementation;

namespace ActiproSoftware.Text
{
    public struct TextPosition : IEquatable<TextPosition>
    {
        public TextPosition(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public int Line { get; }

        public int Character { get; }

        public int DisplayLine
        {
            get { return Line + 1; }
        }

        public bool Equals(TextPosition other)
        {
            return Line == other.Line && Character == other.Character;
        }

        public override bool Equals(object obj)
        {
            return obj is TextPosition && Equals((TextPosition)obj);
        }

        public override int GetHashCode()
        {
            return (Line << 16) ^ Character;
        }

        public static bool operator ==(TextPosition a, TextPosition b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(TextPosition a, TextPosition b)
        {
            return !a.Equals(b);
        }
    }

    public struct TextPositionRange
    {
        public TextPositionRange(TextPosition startPosition, TextPosition endPosition)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public TextPosition StartPosition { get; }

        public TextPosition EndPosition { get; }

        /// <summary>
        /// The earlier of the two positions.
        /// </summary>
        public TextPosition FirstPosition
        {
            get
            {
                bool reversed = EndPosition.Line < StartPosition.Line
                    || (EndPosition.Line == StartPosition.Line && EndPosition.Character < StartPosition.Character);
                return reversed ? EndPosition : StartPosition;
            }
        }
    }

    /// <summary>
    /// A range of offsets; the start may be after the end, and the range is then taken in order.
    /// </summary>
    public struct TextRange : IEquatable<TextRange>
    {
        public TextRange(int offset)
            : this(offset, offset)
        {
        }

        public TextRange(int startOffset, int endOffset)
        {
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public int StartOffset { get; }

        public int EndOffset { get; }

        public int FirstOffset
        {
            get { return Math.Min(StartOffset, EndOffset); }
        }

        public int LastOffset
        {
            get { return Math.Max(StartOffset, EndOffset); }
        }

        public int Length
        {
            get { return LastOffset - FirstOffset; }
        }

        public bool IsZeroLength
        {
            get { return StartOffset == EndOffset; }
        }

        public bool Contains(int offset)
        {
            return offset >= FirstOffset && offset < LastOffset;
        }

        public bool Contains(TextRange range)
        {
            return range.FirstOffset >= FirstOffset && range.LastOffset <= LastOffset;
        }

        public bool OverlapsWith(TextRange range)
        {
            return range.FirstOffset < LastOffset && FirstOffset < range.LastOffset;
        }

        public static TextRange Union(TextRange a, TextRange b)
        {
            return new TextRange(Math.Min(a.FirstOffset, b.FirstOffset), Math.Max(a.LastOffset, b.LastOffset));
        }

        public bool Equals(TextRange other)
        {
            return StartOffset == other.StartOffset && EndOffset == other.EndOffset;
        }

        public override bool Equals(object obj)
        {
            return obj is TextRange && Equals((TextRange)obj);
        }

        public override int GetHashCode()
        {
            return (StartOffset << 16) ^ EndOffset;
        }

        public static bool operator ==(TextRange a, TextRange b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(TextRange a, TextRange b)
        {
            return !a.Equals(b);
        }
    }

    /// <summary>
    /// An offset within one snapshot.
    /// </summary>
    public struct TextSnapshotOffset : IEquatable<TextSnapshotOffset>
    {
        public TextSnapshotOffset(ITextSnapshot snapshot, int offset)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            if (offset < 0 || offset > snapshot.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            Snapshot = snapshot;
            Offset = offset;
        }

        public ITextSnapshot Snapshot { get; }

        public int Offset { get; }

        /// <summary>
        /// True for the default value, which refers to no snapshot.
        /// </summary>
        public bool IsDeleted
        {
            get { return Snapshot == null; }
        }

        public ITextSnapshotLine Line
        {
            get { return Snapshot.Lines[Snapshot.OffsetToPosition(Offset).Line]; }
        }

        public TextPosition Position
        {
            get { return Snapshot.OffsetToPosition(Offset); }
        }

        public TextSnapshotOffset TranslateTo(ITextSnapshot snapshot)
        {
            return TranslateTo(snapshot, TextOffsetTrackingMode.Negative);
        }

        public TextSnapshotOffset TranslateTo(ITextSnapshot snapshot, TextOffsetTrackingMode trackingMode)
        {
            return new TextSnapshotOffset(snapshot, TextSnapshot.TranslateOffset(Snapshot, Offset, snapshot, trackingMode));
        }

        public bool Equals(TextSnapshotOffset other)
        {
            return Snapshot == other.Snapshot && Offset == other.Offset;
        }

        public override bool Equals(object obj)
        {
            return obj is TextSnapshotOffset && Equals((TextSnapshotOffset)obj);
        }

        public override int GetHashCode()
        {
            return Offset;
        }

        public static bool operator ==(TextSnapshotOffset a, TextSnapshotOffset b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(TextSnapshotOffset a, TextSnapshotOffset b)
        {
            return !a.Equals(b);
        }
    }

    /// <summary>
    /// A range of offsets within one snapshot.
    /// </summary>
    public struct TextSnapshotRange : IEquatable<TextSnapshotRange>
    {
        public TextSnapshotRange(ITextSnapshot snapshot, int offset)
            : this(snapshot, offset, offset)
        {
        }

        public TextSnapshotRange(ITextSnapshot snapshot, int startOffset, int endOffset)
            : this(snapshot, new TextRange(startOffset, endOffset))
        {
        }

        public TextSnapshotRange(ITextSnapshot snapshot, TextRange textRange)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            if (textRange.FirstOffset < 0 || textRange.LastOffset > snapshot.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(textRange));
            }
            Snapshot = snapshot;
            TextRange = textRange;
        }

        /// <summary>
        /// The same range moved onto another snapshot of the document.
        /// </summary>
        public TextSnapshotRange(ITextSnapshot snapshot, TextSnapshotRange snapshotRange)
            : this(snapshot, snapshotRange.TranslateTo(snapshot).TextRange)
        {
        }

        public static TextSnapshotRange FromSpan(ITextSnapshot snapshot, int offset, int length)
        {
            return new TextSnapshotRange(snapshot, offset, offset + length);
        }

        public ITextSnapshot Snapshot { get; }

        public TextRange TextRange { get; }

        public int StartOffset
        {
            get { return TextRange.StartOffset; }
        }

        public int EndOffset
        {
            get { return TextRange.EndOffset; }
        }

        public int Length
        {
            get { return TextRange.Length; }
        }

        public bool IsZeroLength
        {
            get { return TextRange.IsZeroLength; }
        }

        public string Text
        {
            get { return Snapshot.GetSubstring(TextRange); }
        }

        public ITextSnapshotLine StartLine
        {
            get { return Snapshot.Lines[Snapshot.OffsetToPosition(TextRange.FirstOffset).Line]; }
        }

        public bool Contains(int offset)
        {
            return TextRange.Contains(offset);
        }

        public bool Contains(TextSnapshotRange range)
        {
            return TextRange.Contains(range.TranslateTo(Snapshot).TextRange);
        }

        public bool OverlapsWith(TextSnapshotRange range)
        {
            return TextRange.OverlapsWith(range.TranslateTo(Snapshot).TextRange);
        }

        /// <summary>
        /// Moves the range onto another snapshot; the start keeps before text inserted at it and
        /// the end keeps after, so the range grows with text typed at its edges.
        /// </summary>
        public TextSnapshotRange TranslateTo(ITextSnapshot snapshot)
        {
            if (snapshot == Snapshot)
            {
                return this;
            }
            int start = TextSnapshot.TranslateOffset(Snapshot, TextRange.FirstOffset, snapshot, TextOffsetTrackingMode.Negative);
            int end = TextSnapshot.TranslateOffset(Snapshot, TextRange.LastOffset, snapshot, TextOffsetTrackingMode.Positive);
            return new TextSnapshotRange(snapshot, start, Math.Max(start, end));
        }

        public bool Equals(TextSnapshotRange other)
        {
            return Snapshot == other.Snapshot && TextRange == other.TextRange;
        }

        public override bool Equals(object obj)
        {
            return obj is TextSnapshotRange && Equals((TextSnapshotRange)obj);
        }

        public override int GetHashCode()
        {
            return TextRange.GetHashCode();
        }

        public static bool operator ==(TextSnapshotRange a, TextSnapshotRange b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(TextSnapshotRange a, TextSnapshotRange b)
        {
            return !a.Equals(b);
        }
    }

    /// <summary>
    /// Where an offset goes when text is inserted exactly at it: Negative stays before the
    /// inserted text, Positive moves after it.
    /// </summary>
    public enum TextOffsetTrackingMode
    {
        Negative,
        Positive
    }

    /// <summary>
    /// The only member, so it has the value 0 and equals default(TextRangeTrackingModes); the
    /// library's enum is a set of flags with further modes, none of which this stub has.
    /// </summary>
    public enum TextRangeTrackingModes
    {
        ExpandBothEdges
    }
}
