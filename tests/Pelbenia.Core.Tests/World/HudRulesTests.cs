/*
 * Checks rules the HUD reads. These cover how current and scheduled attacks fill the combat queue
 * slots, which creatures count as hostile or as a hostile focus, and how pause lines are cleaned
 * and chosen.
 */
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>The rules the HUD and the pause panel read: the combat queue, hostility, the pause lines.</summary>
public sealed class HudRulesTests : IDisposable
{
    private readonly WorldFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void TheCombatQueue_PutsTheOrderUnderWayFirst_AndClearsTheSlotsLeft()
    {
        var player = _fixture.Player;
        var enemy = _fixture.Enemy();
        player.Round.ActionUnderway = true;
        // The underway attack switches weapons, so it should fill slot 0 ahead of the scheduled
        // feat.
        player.Round.Underway = new ScheduledAttack(enemy, SwitchWeapons: true);
        player.ScheduledAttacks.Add(new ScheduledAttack(enemy, Feat: 8));
        var entries = new CombatQueueEntry?[4];
        // Slot 3 is filled beforehand to show that CombatQueue clears the slots it does not use.
        entries[3] = CombatQueueEntry.Attack;

        // The result is the number of filled slots and whether an action is under way.
        Assert.Equal((2, true), _fixture.World.CombatQueue(player, entries));
        Assert.Equal(CombatQueueKind.SwitchWeapons, entries[0]!.Value.Kind);
        Assert.Equal(new CombatQueueEntry(CombatQueueKind.Feat, 8), entries[1]!.Value);
        Assert.Null(entries[3]);
    }

    [Fact]
    public void TheCombatQueue_WithNothingUnderWay_IsInactive_AndHoldsNoMoreThanItsSlots()
    {
        var player = _fixture.Player;
        var enemy = _fixture.Enemy();
        for (int i = 0; i < 3; i++)
            player.ScheduledAttacks.Add(new ScheduledAttack(enemy));

        // Three scheduled attacks in two slots give a count of 2, and with nothing under way the
        // queue is inactive.
        Assert.Equal((2, false), _fixture.World.CombatQueue(player, new CombatQueueEntry?[2]));
    }

    [Fact]
    public void ADeadEnemy_IsStillHostile_ButNoLongerAHostileFocus()
    {
        var world = _fixture.World;
        var enemy = _fixture.Enemy();
        var bystander = world.Add(id => new CreatureObject(id, "bystander"));

        Assert.True(TargetPresentation.IsHostileFocus(world, enemy));
        Assert.False(TargetPresentation.IsHostile(world, bystander));
        // At 0 hit points the enemy is still hostile but drops out of focus.
        enemy.CurrentHitPoints = 0;
        Assert.True(TargetPresentation.IsHostile(world, enemy));
        Assert.False(TargetPresentation.IsHostileFocus(world, enemy));
    }

    /// <summary>
    /// The pause key name is dropped whatever its case, together with its brackets, the parentheses
    /// around it and the spare space.
    /// </summary>
    [Theory]
    [InlineData("Paused (<Pause>)", "Paused")]
    [InlineData("Press <PAUSE> to go on", "Press to go on")]
    [InlineData("Paused", "Paused")]
    public void APauseLine_DropsThePauseControlItNames(string raw, string shown)
        => Assert.Equal(shown, AutoPauseOptions.WithoutKeyHint(raw));

    [Fact]
    public void OnlyThePlainPausedReason_ShowsThePressLine()
    {
        // Only PausedStrRef shows the press line, and any other reason, such as 42, does not.
        Assert.True(AutoPauseOptions.ShowsPressLine(AutoPauseOptions.PausedStrRef));
        Assert.False(AutoPauseOptions.ShowsPressLine(42));
    }
}
