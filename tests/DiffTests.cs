using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using RobotStudio.Services.Rapid.Compare.TextComparer;
using RobotStudio.Services.Rapid.DifferenceEngine;
using RobotStudio.UI.Rapid.WpfControls.DiffViews.DiffFileViews;
using Xunit;

public class DiffTests
{
  // Two module texts that differ in two places: a block of two lines (rows 1-2) and one line (row 4).
  // With lines only replaced, the display rows are the line numbers, as the file view lays them out.
  [Fact]
  public async Task NextAndPreviousDifferenceSelectWholeBlocksAndWrap()
  {
    string left = "MODULE M\n  x := 1;\n  y := 2;\n  z := 3;\n  w := 4;\nENDMODULE";
    string right = "MODULE M\n  x := 5;\n  y := 6;\n  z := 3;\n  w := 7;\nENDMODULE";
    List<DiffResultSpanLinesAndChar> spans = await new TextDiff().RunDiffAsync(left, right, true, true, null);
    List<int> diffRows = spans.Where(s => s.NewStatus != DiffResultSpanStatus.NoChange).Select(s => s.DiffResultSpanLine.SourceIndex).ToList();
    Assert.Equal(new[] { 1, 2, 4 }, diffRows);

    Assert.Equal((1, 2), Next(diffRows, 0));
    Assert.Equal((4, 4), Next(diffRows, 2));
    Assert.Equal((1, 2), Next(diffRows, 4));
    Assert.Equal((1, 2), Previous(diffRows, 4));
    Assert.Equal((4, 4), Previous(diffRows, 1));

    Assert.False(DiffRowNavigation.FindNext(new List<int>(), 0, out _, out _));
    Assert.False(DiffRowNavigation.FindPrevious(new List<int>(), 0, out _, out _));
  }

  static (int, int) Next(List<int> rows, int caretRow)
  {
    Assert.True(DiffRowNavigation.FindNext(rows, caretRow, out int start, out int end));
    return (start, end);
  }

  static (int, int) Previous(List<int> rows, int caretRow)
  {
    Assert.True(DiffRowNavigation.FindPrevious(rows, caretRow, out int start, out int end));
    return (start, end);
  }
}
