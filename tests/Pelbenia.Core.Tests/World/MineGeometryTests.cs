/*
 * Checks MineGeometry.Distance from a mine polygon to a point or to a step segment, using a 2 by 2
 * square.
 */
using System.Numerics;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class MineGeometryTests {
    private static readonly Vector2[] Square = [new(0, 0), new(2, 0), new(2, 2), new(0, 2)];

    [Fact]
    public void APointInsideAMineIsOnItAndOneOutsideMeasuresToTheNearestEdge() {
        Assert.Equal(0f, MineGeometry.Distance(Square, new Vector2(1, 1)));
        // (4, 1) is 2 from the edge at x = 2, and (3, 3) is √2 from the corner at (2, 2).
        Assert.Equal(2f, MineGeometry.Distance(Square, new Vector2(4, 1)), 4);
        Assert.Equal(MathF.Sqrt(2f), MineGeometry.Distance(Square, new Vector2(3, 3)), 4);
    }

    /// <summary>
    /// The step crosses the square at y = 1, so the distance is 0.
    /// </summary>
    [Fact]
    public void AStepAcrossAMineTouchesItEvenWithBothEndsOutside() =>
        Assert.Equal(0f, MineGeometry.Distance(Square, new Vector2(-1, 1), new Vector2(3, 1)));

    [Fact]
    public void AStepPastAMineKeepsItsClearance() {
        // These steps pass 1 unit above the square and 1 unit to its right.
        Assert.Equal(1f, MineGeometry.Distance(Square, new Vector2(-1, 3), new Vector2(3, 3)), 4);
        Assert.Equal(1f, MineGeometry.Distance(Square, new Vector2(3, -5), new Vector2(3, 5)), 4);
    }
}
