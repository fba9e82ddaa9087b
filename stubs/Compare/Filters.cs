// Stand-in (a small working replacement) for the host's compare engine: the RAPID filters that mark differences
// as ignored after a text diff (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RobotStudio.Services.Rapid.Compare.Filters.BaseClasses;
using RobotStudio.Services.Rapid.Compare.Filters.FilterHelpers;
using RobotStudio.Services.Rapid.DifferenceEngine;

namespace RobotStudio.Services.Rapid.Compare.Filters.FilterHelpers
{
    // Holds the diff result that the filters rework.
    public class FileResultCreator
    {
        public FileResultCreator(List<DiffResultSpanLinesAndChar> result)
        {
            Result = result;
        }

        public List<DiffResultSpanLinesAndChar> Result { get; }

        // A changed span becomes NoChange when its filtered lines match: paired lines equal, lines on one side only empty.
        internal void MarkUnchanged(string[] leftLines, string[] rightLines)
        {
            foreach (DiffResultSpanLinesAndChar span in Result)
            {
                if (span.NewStatus == DiffResultSpanStatus.NoChange)
                    continue;
                DiffResultSpan line = span.DiffResultSpanLine;
                Func<string, string> form = span.CompareForm ?? (s => s);
                bool same = true;
                for (int i = 0; i < line.Length && same; i++)
                {
                    if (line.Status == DiffResultSpanStatus.Replace)
                        same = form(leftLines[line.SourceIndex + i].Trim()) == form(rightLines[line.DestIndex + i].Trim());
                    else if (line.Status == DiffResultSpanStatus.DeleteSource)
                        same = leftLines[line.SourceIndex + i].Trim().Length == 0;
                    else
                        same = rightLines[line.DestIndex + i].Trim().Length == 0;
                }
                if (same)
                    span.NewStatus = DiffResultSpanStatus.NoChange;
            }
        }
    }
}

namespace RobotStudio.Services.Rapid.Compare.Filters.BaseClasses
{
    public abstract class StringFilterBase
    {
        private static readonly string[] RapidFileEndings = { ".mod", ".sys", ".prg" };
        private readonly FileResultCreator _fileResultCreator;

        protected StringFilterBase(FileResultCreator fileResultCreator)
        {
            _fileResultCreator = fileResultCreator;
        }

        public bool HasRightFileEnding(string path)
        {
            return path != null && Array.IndexOf(RapidFileEndings, Path.GetExtension(path).ToLowerInvariant()) >= 0;
        }

        public void Filter(string leftText, string rightText)
        {
            _fileResultCreator.MarkUnchanged(FilterLines(DiffList_String.SplitLines(leftText)), FilterLines(DiffList_String.SplitLines(rightText)));
        }

        // Returns the lines with the ignored parts removed, one entry per line.
        protected abstract string[] FilterLines(string[] lines);

        // The index of the comment start ("!" outside a string) in the line, or the line length.
        protected static int CommentStart(string line)
        {
            bool inString = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                    inString = !inString;
                else if (line[i] == '!' && !inString)
                    return i;
            }
            return line.Length;
        }
    }
}

namespace RobotStudio.Services.Rapid.Compare.Filters
{
    // Ignores RAPID comments ("!" to the end of the line).
    public class RapidCommentFilter : StringFilterBase
    {
        public RapidCommentFilter(FileResultCreator fileResultCreator)
            : base(fileResultCreator)
        {
        }

        protected override string[] FilterLines(string[] lines)
        {
            return Array.ConvertAll(lines, line => line.Substring(0, CommentStart(line)));
        }
    }

    // Ignores the values of PERS declarations (from ":=" to ";", also over several lines), so that only the
    // declarations themselves are compared.
    public class RapidPersistantDeclarationFilter : StringFilterBase
    {
        public RapidPersistantDeclarationFilter(FileResultCreator fileResultCreator)
            : base(fileResultCreator)
        {
        }

        protected override string[] FilterLines(string[] lines)
        {
            var filtered = new string[lines.Length];
            bool inPers = false;
            bool inValue = false;
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n];
                var kept = new StringBuilder();
                bool inString = false;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (!inString && c == '!')
                    {
                        if (!inValue)
                            kept.Append(line, i, line.Length - i);
                        break;
                    }
                    if (c == '"')
                    {
                        inString = !inString;
                    }
                    else if (!inString)
                    {
                        if (inPers && !inValue && c == ':' && i + 1 < line.Length && line[i + 1] == '=')
                        {
                            inValue = true;
                        }
                        else if (inPers && c == ';')
                        {
                            inPers = false;
                            inValue = false;
                        }
                        else if (!inPers && IsWordAt(line, i, "PERS"))
                        {
                            inPers = true;
                        }
                    }
                    if (!inValue)
                        kept.Append(c);
                }
                filtered[n] = kept.ToString();
            }
            return filtered;
        }

        private static bool IsWordAt(string line, int index, string word)
        {
            return string.Compare(line, index, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0
                && (index == 0 || !IsIdentifierChar(line[index - 1]))
                && (index + word.Length == line.Length || !IsIdentifierChar(line[index + word.Length]));
        }

        private static bool IsIdentifierChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }

    // Ignores the file header block between two "%%%" lines (version and language of the saved file).
    public class BackInfoFilter : StringFilterBase
    {
        public BackInfoFilter(FileResultCreator fileResultCreator)
            : base(fileResultCreator)
        {
        }

        protected override string[] FilterLines(string[] lines)
        {
            var filtered = new string[lines.Length];
            bool inHeader = false;
            for (int n = 0; n < lines.Length; n++)
            {
                bool marker = lines[n].Trim() == "%%%";
                filtered[n] = inHeader || marker ? "" : lines[n];
                if (marker)
                    inHeader = !inHeader;
            }
            return filtered;
        }
    }
}
