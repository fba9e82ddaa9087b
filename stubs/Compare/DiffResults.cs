// Stand-in (a small working replacement) for the host's compare engine: the result spans of a text diff (see README).
using System;
using System.Collections.Generic;

namespace RobotStudio.Services.Rapid.DifferenceEngine
{
    public enum DiffResultSpanStatus
    {
        NoChange,
        Replace,
        DeleteSource,
        DeleteDest
    }

    // A run of lines (or of characters within a line): SourceIndex is on the left text, DestIndex on the right.
    public class DiffResultSpan
    {
        internal DiffResultSpan(DiffResultSpanStatus status, int destIndex, int sourceIndex, int length)
        {
            Status = status;
            DestIndex = destIndex;
            SourceIndex = sourceIndex;
            Length = length;
        }

        public DiffResultSpanStatus Status { get; }

        public int SourceIndex { get; }

        public int DestIndex { get; }

        public int Length { get; }

        public static DiffResultSpan CreateNoChange(int destIndex, int sourceIndex, int length)
        {
            return new DiffResultSpan(DiffResultSpanStatus.NoChange, destIndex, sourceIndex, length);
        }
    }

    public class DiffResultSpanList
    {
        public List<DiffResultSpan> List { get; } = new List<DiffResultSpan>();
    }

    // One line span with the character spans of its changed line. A Replace span covers one line on each side.
    public class DiffResultSpanLinesAndChar
    {
        public DiffResultSpan DiffResultSpanLine { get; set; }

        public DiffResultSpanList DiffResultSpanCharacters { get; set; }

        // Starts as the line span's status; a filter sets NoChange when the difference is one it ignores.
        public DiffResultSpanStatus NewStatus { get; set; }

        // The form in which the diff compared the lines (whitespace and case options applied).
        internal Func<string, string> CompareForm;
    }

    public class DiffBoundery
    {
        public int Start { get; set; }

        public int Length { get; set; }
    }

    public class DiffBounderyTotal
    {
        public DiffBoundery Source { get; set; }

        public DiffBoundery Dest { get; set; }
    }

    // The lines of one text, as read and in the form they are compared.
    public class DiffList_String
    {
        private readonly string[] _rawLines;

        internal DiffList_String(string text, Func<string, string> compareForm)
        {
            _rawLines = SplitLines(text);
            CompareForm = compareForm;
            CompareLines = Array.ConvertAll(_rawLines, line => compareForm(line));
        }

        internal Func<string, string> CompareForm { get; }

        internal string[] CompareLines { get; }

        public int Count()
        {
            return _rawLines.Length;
        }

        public string GetRawLine(int index)
        {
            return _rawLines[index];
        }

        internal static string[] SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }
}
