/*
 * Checks that digit runs compare by value and that letter case is ignored.
 */
using RobotStudio.UI.Rapid;
using Xunit;

public class NaturalOrderComparerTests
{
  [Fact]
  public void DigitRunsCompareByValueAndLettersIgnoreCase()
  {
    Assert.True(NaturalOrderComparer<string>.NaturalOrderSort("Path2", "Path10") < 0);
    Assert.True(NaturalOrderComparer<string>.NaturalOrderSort("Path10", "Path2") > 0);
    Assert.Equal(0, NaturalOrderComparer<string>.NaturalOrderSort("path2", "PATH2"));
    // The selector maps 9 to "M9" and 10 to "M10".
    var comparer = new NaturalOrderComparer<int>(i => "M" + i);
    Assert.True(comparer.Compare(9, 10) < 0);
  }
}
