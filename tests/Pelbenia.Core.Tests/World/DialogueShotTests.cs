using System.Numerics;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class DialogueShotTests {
    private static readonly Vector3 Aim = Vector3.Zero;
    private static readonly Vector3 Eye = new(10, 0, 0);

    [Fact]
    public void AnUnblockedCloseUpKeepsItsEye() =>
        Assert.Equal(Eye, DialogueShot.PullIn((_, _) => ShotCastResult.Clear, Aim, Eye));

    [Fact]
    public void ABlockedCameraStopsShortOfTheBlocker() {
        var pulled = DialogueShot.PullIn((_, _) => new ShotCastResult(ShotHit.Room, 0.5f), Aim, Eye);
        var tooClose = DialogueShot.PullIn((_, _) => new ShotCastResult(ShotHit.Room, 0.005f), Aim, Eye);

        Assert.Equal(4.9f, pulled.X, 4);
        // Within the stand-off of the aim there is no room, so the camera sits on the aim.
        Assert.Equal(Aim, tooClose);
    }

    [Fact]
    public void CoincidentPointsFallBackToAnObstructedCloseUp() {
        var a = new Vector3(1, 2, 0);

        var forced = DialogueShot.Shot(3, 1, a, a, false, 0.1f, 0.2f, 1f);
        var closeUp = DialogueShot.Shot(3, 1, a, a + new Vector3(1.5f, 1.5f, 0.1f), true, 0.1f, 0.2f, 1f);

        Assert.Equal(closeUp, forced);
    }

    [Fact]
    public void EqualSideTotalsPickSideTwo() {
        var speaker = new ShotParticipant(Vector3.Zero, 1.7f, null);
        var listener = new ShotParticipant(new Vector3(2, 0, 0), 1.6f, null);

        Assert.Equal(2, DialogueShot.PickSide(speaker, listener, false, (_, _) => ShotCastResult.Clear, 0f, 0f, 1f));
    }
}
