using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public sealed class CombatModeTests : IDisposable
{
    private readonly WorldFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void AnOrderOnAnEnemy_HoldsCombatModeWhileFocused_AndDropsItWhenNoOneIsLeft()
    {
        var world = _fixture.World;
        var enemy = _fixture.Enemy();
        bool ordered = false;

        world.UseTargetAction(_fixture.Player, enemy, () => ordered = true);
        world.SetLeaderFocus(enemy);
        world.UpdateCombatModes();

        Assert.True(ordered);
        Assert.True(world.InCombatMode);

        world.SetLeaderFocus(null);
        world.UpdateCombatModes();

        Assert.False(world.InCombatMode);
    }

    [Fact]
    public void AnOrderOnANeutral_LeavesCombatModeOff()
    {
        var world = _fixture.World;
        var neutral = world.Add(id => new CreatureObject(id, "bystander"));

        world.UseTargetAction(_fixture.Player, neutral, () => { });

        Assert.False(world.InCombatMode);
    }

    [Fact]
    public void AnEnemyAboutToAttack_KeepsCombatModeWithoutAFocus()
    {
        var world = _fixture.World;
        var enemy = _fixture.Enemy();
        world.EnterCombatMode(_fixture.Player);
        _fixture.Player.GoingToBeAttackedBy = enemy;

        world.UpdateCombatModes();
        Assert.True(world.InCombatMode);

        enemy.CurrentHitPoints = 0;
        world.UpdateCombatModes();
        Assert.False(world.InCombatMode);
    }

    [Fact]
    public void Disengage_EndsCombatModeAndForgetsTheTargets()
    {
        var world = _fixture.World;
        var leader = _fixture.Player;
        var enemy = _fixture.Enemy();
        world.UseTargetAction(leader, enemy, () => { });
        leader.AttackTarget = leader.AttemptedAttackTarget = enemy;

        world.Disengage(leader);

        Assert.False(world.InCombatMode);
        Assert.Null(leader.AttackTarget);
        Assert.Null(leader.AttemptedAttackTarget);
    }
}
