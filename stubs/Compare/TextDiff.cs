// Stand-in (a small working replacement) for the host's compare engine: the line and character diff of two texts,
// handed on to DiffPlex (see README).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using DiffPlex;
using DiffPlex.Chunkers;
using DiffPlex.Model;
using RobotStudio.Services.Rapid.DifferenceEngine;

namespace RobotStudio.Services.Rapid.Compare
{
    public delegate void ProgressNotification(double progress);
}

namespace RobotStudio.Services.Rapid.Compare.TextComparer
{
    public class DiffListRightAndLeft
    {
        internal DiffListRightAndLeft(DiffList_String left, DiffList_String right)
        {
            Left = left;
            Right = right;
        }

        public DiffList_String Left { get; }

        public DiffList_String Right { get; }
    }

    public class TextDiff
    {
        public DiffList_String LeftList { get; private set; }

        public DiffList_String RightList { get; private set; }

        public DiffListRightAndLeft Init(string leftText, string rightText, bool includeWS, bool caseSensitive)
        {
            Func<string, string> compareForm = line =>
            {
                if (!includeWS)
                    line = RemoveWhiteSpace(line);
                return caseSensitive ? line : line.ToUpperInvariant();
            };
            LeftList = new DiffList_String(leftText, compareForm);
            RightList = new DiffList_String(rightText, compareForm);
            return new DiffListRightAndLeft(LeftList, RightList);
        }

        public Task<List<DiffResultSpanLinesAndChar>> RunDiffAsync(string leftText, string rightText, bool includeWS, bool caseSensitive, ProgressNotification progress)
        {
            return Task.Run(() => RunDiff(leftText, rightText, includeWS, caseSensitive, progress));
        }

        // Lines are compared in their compare form. A changed block pairs its lines one to one as Replace spans
        // (each with its character diff); the lines left over are DeleteSource (left only) or DeleteDest (right only).
        internal List<DiffResultSpanLinesAndChar> RunDiff(string leftText, string rightText, bool includeWS, bool caseSensitive, ProgressNotification progress)
        {
            Init(leftText, rightText, includeWS, caseSensitive);
            DiffResult lineDiff = Differ.Instance.CreateDiffs(string.Join("\n", LeftList.CompareLines), string.Join("\n", RightList.CompareLines), false, false, new LineSplitter());
            progress?.Invoke(0.5);

            var result = new List<DiffResultSpanLinesAndChar>();
            int source = 0;
            int dest = 0;
            foreach (DiffBlock block in lineDiff.DiffBlocks)
            {
                if (block.DeleteStartA > source)
                    result.Add(new DiffResultSpanLinesAndChar { DiffResultSpanLine = DiffResultSpan.CreateNoChange(dest, source, block.DeleteStartA - source) });

                int paired = Math.Min(block.DeleteCountA, block.InsertCountB);
                for (int i = 0; i < paired; i++)
                {
                    int sourceLine = block.DeleteStartA + i;
                    int destLine = block.InsertStartB + i;
                    var span = CreateSpan(DiffResultSpanStatus.Replace, destLine, sourceLine, 1);
                    span.DiffResultSpanCharacters = DiffCharacters(LeftList.GetRawLine(sourceLine), RightList.GetRawLine(destLine), includeWS, caseSensitive);
                    result.Add(span);
                }
                if (block.DeleteCountA > paired)
                    result.Add(CreateSpan(DiffResultSpanStatus.DeleteSource, block.InsertStartB + paired, block.DeleteStartA + paired, block.DeleteCountA - paired));
                if (block.InsertCountB > paired)
                    result.Add(CreateSpan(DiffResultSpanStatus.DeleteDest, block.InsertStartB + paired, block.DeleteStartA + paired, block.InsertCountB - paired));

                source = block.DeleteStartA + block.DeleteCountA;
                dest = block.InsertStartB + block.InsertCountB;
            }
            if (source < LeftList.Count())
                result.Add(new DiffResultSpanLinesAndChar { DiffResultSpanLine = DiffResultSpan.CreateNoChange(dest, source, LeftList.Count() - source) });

            foreach (var span in result)
                span.CompareForm = LeftList.CompareForm;
            progress?.Invoke(1);
            return result;
        }

        private static DiffResultSpanLinesAndChar CreateSpan(DiffResultSpanStatus status, int destIndex, int sourceIndex, int length)
        {
            return new DiffResultSpanLinesAndChar
            {
                DiffResultSpanLine = new DiffResultSpan(status, destIndex, sourceIndex, length),
                NewStatus = status
            };
        }

        private static DiffResultSpanList DiffCharacters(string leftLine, string rightLine, bool includeWS, bool caseSensitive)
        {
            var spans = new DiffResultSpanList();
            DiffResult charDiff = Differ.Instance.CreateDiffs(leftLine, rightLine, !includeWS, !caseSensitive, CharacterChunker.Instance);
            foreach (DiffBlock block in charDiff.DiffBlocks)
            {
                int paired = Math.Min(block.DeleteCountA, block.InsertCountB);
                if (paired > 0)
                    spans.List.Add(new DiffResultSpan(DiffResultSpanStatus.Replace, block.InsertStartB, block.DeleteStartA, paired));
                if (block.DeleteCountA > paired)
                    spans.List.Add(new DiffResultSpan(DiffResultSpanStatus.DeleteSource, block.InsertStartB + paired, block.DeleteStartA + paired, block.DeleteCountA - paired));
                if (block.InsertCountB > paired)
                    spans.List.Add(new DiffResultSpan(DiffResultSpanStatus.DeleteDest, block.InsertStartB + paired, block.DeleteStartA + paired, block.InsertCountB - paired));
            }
            return spans;
        }

        private static string RemoveWhiteSpace(string line)
        {
            var text = new StringBuilder(line.Length);
            foreach (char c in line)
            {
                if (!char.IsWhiteSpace(c))
                    text.Append(c);
            }
            return text.ToString();
        }

        // The compare lines are joined with "\n" and contain no line break, so this split gives them back one to one.
        private class LineSplitter : IChunker
        {
            public IReadOnlyList<string> Chunk(string text)
            {
                return text.Split('\n');
            }
        }
    }
}
