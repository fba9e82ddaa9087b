using System.Collections.Generic;

namespace RobotStudio.UI.Rapid.WpfControls.DiffViews.DiffFileViews
{
    /// <summary>
    /// Finds the block of consecutive diff rows that the next and previous difference buttons
    /// select. The rows are display rows, the same on both sides, in rising order.
    /// </summary>
    internal static class DiffRowNavigation
    {
        /// <summary>
        /// The block after the given row; false if there are no diff rows.
        /// </summary>
        internal static bool FindNext(List<int> diffLines, int line, out int startSelectionLine, out int endSelectionLine)
        {
            startSelectionLine = endSelectionLine = -1;
            if (diffLines.Count == 0)
                return false;

            // The search starts at the first diff row after the selection end and wraps to the
            // first diff when none is left.
            int i = diffLines.FindIndex(l => l > line); // Hitta nästa diff-line

            // Gå till början om vi är i slutet
            if (i < 0)
                i = 0;

            // Find the first error
            startSelectionLine = diffLines[i];

            // The run grows over consecutive rows so that a whole block is selected. For example,
            // with diffs 3, 4, 5, 9 and the caret on 1, rows 3 to 5 are selected.
            line = startSelectionLine - 1;

            while (i < diffLines.Count)
            {
                if (diffLines[i] != line + 1)
                    break;

                i++;
                line++;
            }
            i--; // Det steg vi gick för mycket

            endSelectionLine = diffLines[i];
            return true;
        }

        /// <summary>
        /// The block before the given row; false if there are no diff rows.
        /// </summary>
        internal static bool FindPrevious(List<int> diffLines, int line, out int startSelectionLine, out int endSelectionLine)
        {
            startSelectionLine = endSelectionLine = -1;
            if (diffLines.Count == 0)
                return false;

            // This mirrors FindNext, searching backwards from the selection start and wrapping to
            // the last diff. For example, with diffs 3, 4, 5, 9 and the caret on 9, rows 3 to 5
            // are selected.
            int i = diffLines.Count - 1;

            while (i >= 0 && diffLines[i] >= line) // Hitta nästa diff-line
                i--;

            // Gå till slutet om vi är i slutet
            if (i < 0)
                i = diffLines.Count - 1;

            // Find the first error
            endSelectionLine = diffLines[i];

            // Here the run grows downwards over consecutive rows to find the start of the block.
            line = endSelectionLine + 1;

            while (i >= 0)
            {
                if (diffLines[i] != line - 1)
                    break;

                i--;
                line--;
            }
            i++; // Det steg vi gick för mycket

            startSelectionLine = diffLines[i];
            return true;
        }
    }
}
