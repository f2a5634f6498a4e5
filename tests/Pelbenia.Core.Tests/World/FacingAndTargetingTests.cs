/*
 * Checks conversions between an object's facing in radians and script facings in degrees. It also
 * checks focus targeting (range, cycling and sight lines), door use-point choice, which model
 * classes ray picks test, and when a scheduled attack is a cutscene attack.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class FacingAndTargetingTests
{
    /// <summary>
    /// A placeable on the ground plane with the given facing in radians.
    /// </summary>
    private static GameObject At(float x, float y, float facing = 0f) =>
        new(1, ObjectKind.Placeable, "p") { Position = new Vector3(x, y, 0f), Facing = facing };

    /// <summary>
    /// Script degrees are the radian facing converted and turned by 90: 0 gives 90, π/2 gives 180,
    /// -π/2 gives 0 and π gives 270.
    /// </summary>
    [Theory]
    [InlineData(0f, 90f)]
    [InlineData(MathF.PI / 2f, 180f)]
    [InlineData(-MathF.PI / 2f, 0f)]
    [InlineData(MathF.PI, 270f)]
    public void AnObjectFacingReadsInScriptDegreesFromEast(float facing, float degrees) =>
        Assert.Equal(degrees, WorldFunctions.ToScriptFacing(facing), 3);

    [Theory]
    [InlineData(0f)]
    [InlineData(1f)]
    [InlineData(-2.5f)]
    public void TheScriptFacingVectorPointsWhereTheObjectFaces(float facing)
    {
        // The script route through degrees and the object's own facing vector must point the same
        // way.
        var script = WorldFunctions.FacingVector(WorldFunctions.ToScriptFacing(facing));
        var own = Targeting.FacingVector(At(0f, 0f, facing));

        Assert.Equal(own.X, script.X, 4);
        Assert.Equal(own.Y, script.Y, 4);
    }

    [Theory]
    [InlineData(0f)]
    [InlineData(135f)]
    [InlineData(300f)]
    public void ASavedLocationFacingComesBackFromItsVector(float degrees)
    {
        // Both round trips must return the starting degrees, including 300, which lies past 180.
        Assert.Equal(degrees, WorldFunctions.FacingFromVector(WorldFunctions.FacingVector(degrees)), 3);
        Assert.Equal(degrees, WorldFunctions.ToScriptFacing(WorldFunctions.FromScriptFacing(degrees)), 3);
    }

    [Fact]
    public void TheFocusReachesAsFarAsTheRangeOnTheGroundPlane()
    {
        var leader = At(0f, 0f);

        // A target exactly at Range counts as in range, and height is ignored, so the raised
        // object is measured only on x and y.
        Assert.True(Targeting.InRange(At(Targeting.Range, 0f), leader));
        Assert.True(Targeting.InRange(new GameObject(2, ObjectKind.Placeable, "high") { Position = new Vector3(0f, 10f, 50f) }, leader));
        // At (Range, 1) the ground distance is √(Range² + 1), just past the limit.
        Assert.False(Targeting.InRange(At(Targeting.Range, 1f), leader));
    }

    [Fact]
    public void TheCycleWrapsRoundAndSkipsWhatIsOutOfSight()
    {
        List<string> candidates = ["a", "b", "c", "d"];
        bool InSight(string s) => s != "c";

        // Forward from "b" skips the hidden "c" and reaches "d"; forward from "d" wraps to "a",
        // and backward from "a" wraps to "d".
        Assert.Equal("d", Targeting.Cycle(candidates, "b", true, InSight));
        Assert.Equal("a", Targeting.Cycle(candidates, "d", true, InSight));
        Assert.Equal("d", Targeting.Cycle(candidates, "a", false, InSight));
    }

    [Fact]
    public void TheCycleStartsAtAnEndWithoutAFocusAndGivesNothingWhenNoneIsInSight()
    {
        List<string> candidates = ["a", "b", "c"];

        // With no focus, a forward cycle starts at the first candidate and a backward cycle at the
        // last. When nothing is in sight, or the list is empty, the result is null.
        Assert.Equal("a", Targeting.Cycle(candidates, null, true, _ => true));
        Assert.Equal("c", Targeting.Cycle(candidates, null, false, _ => true));
        Assert.Null(Targeting.Cycle(candidates, "a", true, _ => false));
        Assert.Null(Targeting.Cycle(new List<string>(), null, true, _ => true));
    }

    [Fact]
    public void OnlyAnotherDoorStopsTheTargetingSightLine()
    {
        var leader = At(0f, 0f);
        var door = new DoorObject(3, "door");

        // A door blocks the line to a different target, but not when it is the target itself, and
        // a non-door never blocks.
        Assert.True(Targeting.BlocksSightLine(door, At(5f, 5f), leader));
        Assert.False(Targeting.BlocksSightLine(door, door, leader));
        Assert.False(Targeting.BlocksSightLine(At(1f, 1f), null, leader));
    }

    [Fact]
    public void AWalkerToADoor_TakesTheFartherHook_WhenTheNearerIsOffTheFloor()
    {
        Vector3 far = new(0f, -2f, 0f), near = new(0f, 1f, 0f);

        // The walker at y = 3 is nearer the hook at y = 1, but only the far hook passes the floor
        // check, so the far one is chosen.
        Assert.Equal(far, GameWorld.ChooseDoorUsePoint(new Vector3(0f, 3f, 0f), true, [far, near], [far, near], hook => hook == far));
    }

    /// <summary>
    /// A blocker flag excludes a model even when it is also a placeable, and tiles are not tested.
    /// </summary>
    [Theory]
    [InlineData(MdlClassification.Placeable, true)]
    [InlineData(MdlClassification.Tile, false)]
    [InlineData(MdlClassification.Placeable | MdlClassification.Blocker, false)]
    public void ABlockerModelIsNeverPicked(MdlClassification classification, bool tested) =>
        Assert.Equal(tested, WorldPick.Tests(classification));

    /// <summary>
    /// Item and projectile models are left out of other casts, while characters stay in.
    /// </summary>
    [Theory]
    [InlineData(MdlClassification.Item, false)]
    [InlineData(MdlClassification.Projectile, false)]
    [InlineData(MdlClassification.Character, true)]
    public void HeldItemsAndShotsStayOutOfOtherCasts(MdlClassification classification, bool tested) =>
        Assert.Equal(tested, WorldPick.TestsInOtherCasts(classification));

    [Fact]
    public void OnlyAnAttackWithAForcedResultIsACutsceneAttack()
    {
        var target = At(0f, 0f);

        // Giving the attack its extra result values makes it a cutscene attack; the plain form
        // does not.
        Assert.True(new ScheduledAttack(target, 10, 1, 5).Cutscene);
        Assert.False(new ScheduledAttack(target).Cutscene);
    }
}
