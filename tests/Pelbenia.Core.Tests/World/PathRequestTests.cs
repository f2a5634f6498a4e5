/*
 * Drives PathRequest against a stub planning host that models an open, flat floor crossed by one
 * wall along a fixed y. The tests check the direct-line case, range handling, walking up to the
 * wall and the fallback after a failed search. The status comes from Step or Run, and the outcome
 * is read from Path and Fallback.
 */
using System.Numerics;
using Pelbenia.Core.World.Pathfinding;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class PathRequestTests
{
    /// <summary>A flat area with a wall along y = <paramref name="wallY"/>: a line crossing it answers <paramref name="blocked"/>.</summary>
    private sealed class Walled(float wallY, int blocked = 0) : IPathPlanningHost
    {
        /// <summary>
        /// A line gets the blocked answer only when its ends lie on opposite sides of the wall, and
        /// 1 otherwise. blocked defaults to 0, and one test passes -1 for a line that leaves the
        /// mesh.
        /// </summary>
        public int LineTest(Vector3 from, Vector2 to, float radius, bool ignoreCreatures)
            => (from.Y < wallY) != (to.Y < wallY) ? blocked : 1;
        /// <summary>
        /// The floor is flat at the reference height. Nothing blocks connections, safe spots are
        /// the position itself and the clock stays at 0.
        /// </summary>
        public float Floor(Vector2 point, float referenceZ) => referenceZ;
        public ConnectionBlocker? CreatureOnConnection(Vector2 from, Vector2 to) => null;
        public bool ConnectionBlockedByObject(Vector2 from, Vector2 to, float radius) => false;
        public Vector3 SafeSpot(Vector3 position, float range) => position;
        public void MoveMover(Vector3 position) { }
        public long Microseconds => 0;
        public void Log(string message) { }
    }

    private static readonly Vector3 From = Vector3.Zero;
    private static readonly Vector3 To = new(0, 10, 0);

    [Fact]
    public void AClearLine_IsATwoPointPath_AtTheFirstStep()
    {
        // A wall at y = 100 never lies between y = 0 and y = 10, so the direct line is clear at
        // once.
        var request = new PathRequest(new Walled(100), null, From, To, 0.5f);

        Assert.Equal(PathStatus.Ready, request.Step());
        Assert.Equal(new[] { From, To }, request.Path);
    }

    [Fact]
    public void ARange_EndsTheWalkJustInsideIt_AndNothingIsWalkedWhenAlreadyThere()
    {
        // The goal is 10 away. A range of 3 ends the walk 2.999 from the goal, just inside. A
        // range of 12 already covers it, so the path is From twice.
        var near = new PathRequest(new Walled(100), null, From, To, 0.5f, range: 3f);
        var there = new PathRequest(new Walled(100), null, From, To, 0.5f, range: 12f);

        near.Run();
        there.Run();

        Assert.Equal(2.999f, Vector3.Distance(near.Path[1], To), 3);
        Assert.Equal(new[] { From, From }, there.Path);
    }

    [Fact]
    public void WalkingAsFarAsPossible_StopsShortOfTheWall()
    {
        // With the wall at y = 5, the path ends between 4.8 and 5, short of the wall, and is not
        // marked as a fallback.
        var request = new PathRequest(new Walled(5), null, From, To, 0.5f, flags: PathRequestFlags.WalkAsFarAsPossible);

        Assert.Equal(PathStatus.Ready, request.Run());
        Assert.InRange(request.Path[1].Y, 4.8f, 5f);
        Assert.False(request.Fallback);
    }

    [Fact]
    public void AFailedSearch_FallsBackToTheFarthestClearPoint_UnlessItMayNot_OrTheLineLeftTheMesh()
    {
        // A forced, reversed grid search fails against this host. The fallback path then starts at
        // From, NoFallback turns the result into Failed, and a line answering -1 fails with an
        // empty path.
        const PathRequestFlags reversedGrid = PathRequestFlags.ForceGrid | PathRequestFlags.Reverse;
        var fallback = new PathRequest(new Walled(5), null, From, To, 0.5f, flags: reversedGrid);
        var none = new PathRequest(new Walled(5), null, From, To, 0.5f, flags: reversedGrid | PathRequestFlags.NoFallback);
        var offMesh = new PathRequest(new Walled(5, blocked: -1), null, From, To, 0.5f, flags: reversedGrid);

        Assert.Equal(PathStatus.Ready, fallback.Run());
        Assert.True(fallback.Fallback);
        Assert.Equal(From, fallback.Path[0]);
        Assert.Equal(PathStatus.Failed, none.Run());
        Assert.Equal(PathStatus.Failed, offMesh.Run());
        Assert.Empty(offMesh.Path);
    }
}
