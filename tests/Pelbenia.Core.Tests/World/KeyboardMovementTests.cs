/*
 * Checks the small state holders that gate keyboard movement. KeyboardHold decides whether keys
 * hold, pass or override a busy leader, and which status line to write. KeyboardTargetDrop drops a
 * held target, and JumpLanding decides when a jump lands. Each keeps its own timer or last value
 * between Update or Step calls.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class KeyboardMovementTests {
    [Fact]
    public void ABusyLeaderHoldsForTheWindowThenTheKeysOverride() {
        var hold = new KeyboardHold();

        // The first busy frame holds and the second, with the same inputs, overrides; a false
        // first argument then passes and resets Timer to -1.
        Assert.Equal(KeyboardGate.Hold, hold.Update(true, false, true, true, 1f, 0.2f));
        Assert.Equal(KeyboardGate.Override, hold.Update(true, false, true, true, 1f, 0.2f));
        Assert.Equal(KeyboardGate.Pass, hold.Update(false, false, true, true, 1f, 0.2f));
        Assert.Equal(-1f, hold.Timer);
    }

    [Fact]
    public void CombatOrAJumpHoldsWhateverTheKeysSay() {
        var hold = new KeyboardHold();
        // With the second flag set the hold applies even though the keys are down, and
        // CombatMovement with jumpHold holds as well.
        Assert.Equal(KeyboardGate.Hold, hold.Update(true, true, true, true, 1f, 1f));

        hold.CombatMovement = true;
        Assert.Equal(KeyboardGate.Hold, hold.Update(true, true, true, true, 1f, 1f, jumpHold: true));
    }

    [Fact]
    public void ASlowLeaderPassesAndIsTestedAgainAfterTheShortRetry() {
        var hold = new KeyboardHold { SpeedCheck = true };
        hold.Update(true, false, true, true, 0.2f, 0.2f);

        // With SpeedCheck on, the slow value 0.2 passes and sets Timer to RetrySeconds, and a
        // later step of 0.15 at speed 1 overrides.
        Assert.Equal(KeyboardGate.Pass, hold.Update(true, false, true, true, 0.2f, 0.2f));
        Assert.Equal(KeyboardHold.RetrySeconds, hold.Timer);
        Assert.Equal(KeyboardGate.Override, hold.Update(true, false, true, true, 1f, 0.15f));
    }

    [Fact]
    public void TheEngagedMessageOnlyReplacesTheMovingOne() {
        var hold = new KeyboardHold { Game = GameKind.TSL };

        Assert.Null(hold.StatusWrite(false, 1f, 0));
        Assert.Equal(KeyboardHold.MovingStrRef, hold.StatusWrite(true, 1f, 0));
        // The engaged line replaces only MovingStrRef; any other current line, such as 12345, is
        // left alone, giving null.
        Assert.Equal(HudMessageLine.TslEngagedStrRef, hold.StatusWrite(true, 0f, KeyboardHold.MovingStrRef));
        Assert.Null(hold.StatusWrite(true, 0f, 12345));
    }

    [Fact]
    public void AHeldTargetDropsAfterHalfASecondOfRunning() {
        var drop = new KeyboardTargetDrop();

        // Running at 1 adds 0.3 and running at 0.1 resets the count; then 0.3 and 0.6 pass the
        // half second, the target drops and Time returns to 0.
        Assert.False(drop.Update(false, false, true, 1f, 0.3f));
        Assert.False(drop.Update(false, false, true, 0.1f, 0.3f));
        Assert.False(drop.Update(false, false, true, 1f, 0.3f));
        Assert.True(drop.Update(false, false, true, 1f, 0.3f));
        Assert.Equal(0f, drop.Time);
    }

    [Fact]
    public void AJumpLandsOnlyWhenItsKeyChangesAfterTheFirstSight() {
        var landing = new JumpLanding();

        // The first key only primes the tracker and the same key again gives nothing, while any
        // later change, even back to 5, lands.
        Assert.Equal(JumpDraw.None, landing.Step(5));
        Assert.Equal(JumpDraw.None, landing.Step(5));
        Assert.Equal(JumpDraw.Land, landing.Step(6));
        Assert.Equal(JumpDraw.Land, landing.Step(5));
    }
}
