/*
 * Checks per-frame updates of GameWorld: that time advances and a temporary effect wears off, that
 * deferred actions run in the order they were posted, and that a pause freezes the clock.
 */
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public sealed class FrameTests : IDisposable
{
    private readonly WorldFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void Frames_RunTheirPassesWithoutFault_AndWearOffATemporaryEffect()
    {
        var world = _fixture.World;
        // An enemy is added so the frame's passes have another creature to work on.
        _fixture.Enemy();
        var effect = new Effect(EffectTypes.AttackIncrease);
        effect.Ints[0] = 1;
        world.ApplyEffect(_fixture.Player, effect, EffectDuration.Temporary, 0.5f);

        // After 0.25 of the effect's 0.5 seconds it is still present; after three more updates
        // (1.0 in all) it is gone.
        world.Update(0.25f);
        Assert.Contains(_fixture.Player.Effects, e => e.Type == EffectTypes.AttackIncrease);

        for (int i = 0; i < 3; i++) world.Update(0.25f);
        Assert.DoesNotContain(_fixture.Player.Effects, e => e.Type == EffectTypes.AttackIncrease);
        // The log must hold no "engine fault" line from any pass.
        Assert.DoesNotContain(_fixture.Log, line => line.Contains("engine fault", StringComparison.Ordinal));
    }

    [Fact]
    public void AnActionPostedWhileTheQueueDrains_WaitsForThatDrain_InsteadOfStartingAnotherInside()
    {
        var world = _fixture.World;
        var order = new List<string>();

        // The inner Defer is posted while the queue is draining. It runs after the outer action
        // finishes, yet before this Defer returns.
        world.Defer(() =>
        {
            world.Defer(() => order.Add("posted"));
            order.Add("poster");
        });

        Assert.Equal(["poster", "posted"], order);
    }

    [Fact]
    public void APausedFrame_StopsTheClock_SoNothingWearsOff()
    {
        var world = _fixture.World;
        var effect = new Effect(EffectTypes.AttackIncrease);
        effect.Ints[0] = 1;
        world.ApplyEffect(_fixture.Player, effect, EffectDuration.Temporary, 0.5f);

        world.Pause(PauseSource.Player);
        for (int i = 0; i < 4; i++) world.Update(0.25f);

        // While paused, four updates leave the time at 0, so the effect survives; one update after
        // unpausing advances the time by exactly 0.25.
        Assert.Equal(0, world.Time);
        Assert.Contains(_fixture.Player.Effects, e => e.Type == EffectTypes.AttackIncrease);

        world.Unpause(PauseSource.Player);
        world.Update(0.25f);
        Assert.Equal(0.25, world.Time, 3);
    }
}
