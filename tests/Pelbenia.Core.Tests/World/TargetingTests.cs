/*
 * Tests the leader's targeting pass and the nearest-creature search in a WorldFixture where
 * faction 1 is hostile to the player's faction 0.
 */
using System.Numerics;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>The leader's targeting pass.</summary>
public class TargetingTests
{
    [Fact]
    public void ThePassHoldsAJustDeadFocusInCombat_AndReachesNonHostilesOnlyWithinTheTargetRange()
    {
        using var fixture = new WorldFixture();
        var world = fixture.World;
        var leader = fixture.Player;
        // Places a hostile creature on the x axis and forces it to update, so the pass considers
        // it.
        CreatureObject Enemy(float x)
        {
            var enemy = fixture.Enemy();
            enemy.ForceAlwaysUpdate = true;
            enemy.Position = new Vector3(x, 0f, 0f);
            return enemy;
        }
        var dead = Enemy(12f);
        dead.CurrentHitPoints = 0;
        var living = Enemy(25f);
        var door = world.Add(id => new DoorObject(id, "door") { Position = new Vector3(20f, 0f, 0f) });
        // All three objects are candidates, and both extra predicates accept every object.
        // Hostility is decided by IsHostileTarget against the leader.
        Targeting.PassResult<GameObject> Pass(GameObject? current, bool combat) => Targeting.Pass<GameObject>(world, current,
            [dead, living, door], o => o, leader, combat, o => Targeting.IsHostileTarget(world, o, leader), _ => true, _ => true);

        // The dead body at 12 m and the door at 20 m are past the 10 m option; the hostile at 25 m is
        // within 30 m.
        var pick = Pass(null, false);
        Assert.Equal((TargetPassOutcome.Repick, living), (pick.Outcome, pick.Focus));
        leader.CombatMode = true;
        // In combat mode, a dead enemy given as the current focus is held instead of repicked.
        var hold = Pass(dead, true);
        Assert.Equal((TargetPassOutcome.Hold, dead), (hold.Outcome, hold.Focus));
    }

    [Fact]
    public void TheNearestLivingCreature_IsFound_WhenIsAliveIsTheFirstCriterion()
    {
        using var fixture = new WorldFixture();
        var enemy = fixture.Enemy();
        enemy.Position = new Vector3(5f, 0f, 0f);

        // Only the first criterion pair (4, 1) is set, and the (-1, -1) pairs are left empty. The
        // enemy at 5 on the x axis is the only other creature.
        var nearest = CombatFunctions.NearestCreature(fixture.World, fixture.Player, fixture.Player.Position, 1, [(4, 1), (-1, -1), (-1, -1)]);

        Assert.Same(enemy, nearest);
    }
}
