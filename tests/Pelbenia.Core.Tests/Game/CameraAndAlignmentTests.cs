/*
 * Checks the death camera and the alignment head-texture state. A fake wall, a horizontal plane at
 * a chosen y, answers the camera's casts. The camera tests cover heading wrap, the eye backing off
 * or stopping short of a wall, and the eye pulled in front of a creature's circle. The alignment
 * tests cover when a texture decision waits and when applying one counts as a change.
 */
using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.Game;

public class DeathCameraTests {
    sealed class Wall(float y) : ICameraWallCast {
        public bool Cast(Vector3 from, Vector3 to, out Vector3 hit, out Vector3 normal) {
            normal = Vector3.UnitY;
            hit = default;
            // Only a segment crossing the plane from above to below hits. The hit point is
            // linearly interpolated by how far y drops.
            if (!(from.Y > y && to.Y < y)) return false;
            hit = Vector3.Lerp(from, to, (from.Y - y) / (from.Y - to.Y));
            return true;
        }
    }

    [Fact]
    public void HeadingsWrapIntoTheHalfTurnAndFallBackWhenFlat() {
        Assert.Equal(0f, DeathCamera.Heading(new Vector3(0, 1, 0), 12f));
        Assert.Equal(-90f, DeathCamera.Heading(new Vector3(1, 0, 0), 12f), 3);
        // Straight up has no flat heading, so the given 12 comes back.
        Assert.Equal(12f, DeathCamera.Heading(new Vector3(0, 0, 1), 12f));
        // -540 + 720 = 180. In the next line, 190 - 360 = -170.
        Assert.Equal(180f, DeathCamera.WrapHalf(-540f));
        Assert.Equal(-170f, DeathCamera.WrapHalf(190f));
    }

    [Fact]
    public void TheEyeBacksOffAlongTheBackAxisAndStaysShortOfAWall() {
        var open = new DeathCamera(new Vector3(0, -1, 1), 0f, 60f, Vector3.Zero);
        var walled = new DeathCamera(new Vector3(0, -1, 1), 0f, 60f, Vector3.Zero);

        open.Update(1f, Vector3.Zero, new Wall(-100f));
        walled.Update(1f, Vector3.Zero, new Wall(-0.5f));

        Assert.Equal(DeathCamera.OrbitSpeed, open.Orbit, 3);
        Assert.False(open.WallHit);
        Assert.True(walled.WallHit);
        // The eye is kept on the near side of the wall at -0.5, so it sits closer to the look
        // point than the open eye.
        Assert.True(walled.Eye.Y > -0.5f);
        Assert.True(Vector3.Distance(walled.LookPoint, walled.Eye) < Vector3.Distance(open.LookPoint, open.Eye));
    }

    [Fact]
    public void ACreatureBetweenTheFocusAndAnEyeOutsideIt_BringsTheEyeInFrontOfIt() {
        // The circle spans x 4 to 6 on the line from the focus at 0 to the eye at 10.
        CameraCreatureTest.Circle[] circles = [new(new Vector2(5, 0), 1f)];

        Assert.True(CameraCreatureTest.Clip(new Vector3(0, 0, 2), new Vector3(10, 0, 2), circles, out var eye));
        // The eye stops at the circle's near edge, x 4, less the inset, and is lowered by
        // HeadingDrop's value from z 2.
        Assert.Equal(4f - CameraCreatureTest.Inset, eye.X, 3);
        Assert.Equal(2f - CameraCreatureTest.HeightDrop, eye.Z, 3);
    }
}

public class AlignmentTextureStateTests {
    static readonly AlignmentTextureSet Dark = new(AlignmentTexture.Replace("Hair_D"), AlignmentTexture.Keep);

    [Fact]
    public void ADecisionWaitsForAHeadAndForAChange() {
        var state = AlignmentTextureState.ForNewHead(hasHead: true);

        // Without a head, no decision is made and one stays pending. With a head it is made once;
        // the same alignment, 50, gives none, and a new one, 20, gives another.
        Assert.False(state.Pass(50, hasHead: false));
        Assert.True(state.Pending);
        Assert.True(state.Pass(50, hasHead: true));
        Assert.False(state.Pass(50, hasHead: true));
        Assert.True(state.Pass(20, hasHead: true));
    }

    [Fact]
    public void ApplyReportsOnlyVisibleChanges() {
        var state = new AlignmentTextureState();

        Assert.True(state.Apply(Dark));
        // "hair_d" equals "Hair_D" without regard to case, so nothing visible changes.
        Assert.False(state.Apply(new(AlignmentTexture.Replace("hair_d"), AlignmentTexture.Keep)));
        Assert.True(state.Apply(new(AlignmentTexture.Restore, AlignmentTexture.Keep)));
        Assert.Null(state.HeadTexture);
    }
}
