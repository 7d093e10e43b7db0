/*
 * Checks ReplacementRowWidths.Split, which shares a row's width left beside a divider between two
 * columns.
 */
using EvlaVo.Controls;
using Xunit;

namespace EvlaVo.Tests.Controls;

public class ReplacementRowWidthsTests
{
    [Fact]
    public void RowWidthBesideTheDividerIsSplitBetweenTheTwoColumns()
    {
        // 120 wide with a 20 divider leaves 100, half is 50.
        Assert.Equal((30.0, 60.0), ReplacementRowWidths.Split(120, 20, 30, 60));
        // 30 fits under the 50 half, so the other column gets the remaining 70 rather than its
        // 200.
        Assert.Equal((30.0, 70.0), ReplacementRowWidths.Split(120, 20, 30, 200));
        Assert.Equal((60.0, 40.0), ReplacementRowWidths.Split(120, 20, 200, 40));
        Assert.Equal((50.0, 50.0), ReplacementRowWidths.Split(120, 20, 80, 90));
        // A row narrower than its divider leaves both columns at zero.
        Assert.Equal((0.0, 0.0), ReplacementRowWidths.Split(10, 20, 5, 5));
    }
}
