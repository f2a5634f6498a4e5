/*
 * Checks keyboard steps through a grid of feat chains, where rows hold cell values and -1 marks an
 * empty cell. It also checks mouse hit-testing of the slots in one chain row.
 */
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class ChainNavigationTests {
    /// <summary>
    /// Row 0 holds 1 and 2, row 1 is a caption with no cells, and row 2 holds only 3.
    /// </summary>
    private static readonly IReadOnlyList<FeatChain> Rows =
        [new FeatChain(1, 2, -1), FeatChain.CaptionRow("group"), new FeatChain(3, -1, -1)];

    [Fact]
    public void SidewaysStopsAtAnEmptyCellAndAtTheFirstColumn() {
        // From 1, a right step reaches 2. From 2 it meets -1 and fails. From 1, a left step is
        // already at the first column and fails.
        Assert.True(ChainNavigation.Step(Rows, 1, ChainStep.Right, out int right, out _));
        Assert.Equal(2, right);
        Assert.False(ChainNavigation.Step(Rows, 2, ChainStep.Right, out _, out _));
        Assert.False(ChainNavigation.Step(Rows, 1, ChainStep.Left, out _, out _));
    }

    [Fact]
    public void UpAndDownPassCaptionsWrapAndSlideLeftToAFilledCell() {
        // From 2 (row 0, column 1), Down skips the caption; row 2's column 1 is empty, so the step
        // slides left to 3, and row reports 2.
        Assert.True(ChainNavigation.Step(Rows, 2, ChainStep.Down, out int down, out int row));
        Assert.Equal((3, 2), (down, row));
        // From the last row, Down wraps to row 0, landing on 1.
        Assert.True(ChainNavigation.Step(Rows, 3, ChainStep.Down, out int wrapped, out _));
        Assert.Equal(1, wrapped);
    }

    [Fact]
    public void APointBetweenTheSlotsOfARowHitsNoSlot() {
        // A row 200 wide and 40 high: slots at 0, 80 and 160, each 40 wide.
        Assert.Equal(0, ChainListLayout.HitSlot(20, 20, 200, 40, _ => true));
        // x = 100 lies inside slot 1 (80 to 120), but x = 60 falls in the gap between slot 0 (0 to
        // 40) and slot 1.
        Assert.Equal(1, ChainListLayout.HitSlot(100, 20, 200, 40, _ => true));
        Assert.Equal(-1, ChainListLayout.HitSlot(60, 20, 200, 40, _ => true));
        // The predicate marks only slot 0 as usable, so a hit on slot 1 reports no slot.
        Assert.Equal(-1, ChainListLayout.HitSlot(100, 20, 200, 40, slot => slot == 0));
    }
}
