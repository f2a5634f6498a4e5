using System;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>Party heal chase (drive).
/// What the healer is doing while it goes after someone out of heal range: the order it arrived under, when it's abandoned if it gets no closer
/// (so a healer that can't reach a path forever doesn't sit out the battle), and the run to heal range -- re-ordered each tick from the injured
/// member's current spot, so a moving member is followed up, not chased stale.</summary>
internal sealed class PartyHealChase
{
    public PartyHealChase(uint leader, double started)
    {
        Leader = leader;
        Started = started;
        LastOrder = started;
        Progress = new UseProgress();
    }

    public uint Leader { get; }

    /// <summary>Game time the chase began.</summary>
    public double Started { get; }

    /// <summary>Game time of the chase's latest order.</summary>
    public double LastOrder { get; set; }

    /// <summary>Time the chase gave up, if it did.</summary>
    public double? GaveUpAt { get; set; }

    /// <summary>Progress in getting closer to the member, informs timeout.</summary>
    public UseProgress Progress { get; }

    /// <summary>Healer's current running leg; checked for failure so it gives up at once.</summary>
    public MoveAction? Leg { get; set; }
}

/// <summary>The order from the healing scan, or none -- the chase is left as it is.</summary>
internal readonly record struct PartyHealDecision(CreatureObject? Approach, PartyHealChase? Chase, bool Skip);

/// <summary>Party healer running to heal range of the injured (drive pass).</summary>
public sealed class PartyHealApproachAction : CreatureAction
{
    private readonly CreatureObject _injured;
    private readonly PartyHealChase _chase;

    internal PartyHealApproachAction(CreatureObject injured, PartyHealChase chase)
    {
        _injured = injured;
        _chase = chase;
    }

    public CreatureObject Injured => _injured;

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        if (creature.IsDead || creature.CurrentHitPoints < 1)
            return true;
        // In reach: the approach is done.
        if (!world.InjuredOutOfReach(creature, _injured))
        {
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.000}s {creature}: party heal: {_injured} {Vector3.Distance(creature.Position, _injured.Position):0.00} m, casting");
            creature.PartyHealChase = null;
            return true;
        }
        // We need to move.
        // Give up if the run failed, or the chase has gone on too long, or a few seconds passed without any progress in getting a healer closer to their goal.
        var off = Vector3.Distance(creature.Position, _injured.Position);
        // Checked in this order: a failed leg ends the chase at once, then a 12 s cap from the
        // chase's start, then lack of progress.
        if (_chase.Leg is { Failed: true } || world.Time - _chase.Started >= 12d || _chase.Progress.GiveUp(world, creature, null, off))
        {
            world.GiveUpPartyHeal(creature, _chase, GroupId);
            return true;
        }

        var goal = _injured.Position;
        // The horizontal distance to stop at shrinks with the height difference, so the 3D distance stays within reach.
        var dz = MathF.Abs(goal.Z - creature.Position.Z);
        var reach = 12.5f;
        // Example: with a height gap of 5 m the stop distance is sqrt(12.5² - 5²) ≈ 11.46 m; at a
        // gap of 11.5 m or more it falls to 1 m.
        var stopAt = dz < reach - 1f ? MathF.Sqrt(reach * reach - dz * dz) : 1f;
        // A new leg is built each tick from the injured member's current position, and goes ahead
        // of this action in the queue.
        var leg = new MoveAction(goal, true, stopAt, null, null, null, false, false) { GroupRequest = GroupId };
        _chase.Leg = leg;
        creature.Actions.AddFirst(leg);
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.000}s {creature}: party heal: {_injured} {off:0.00} m off, out of reach: running to within {stopAt:0.00} m");
        // Returning false keeps this action queued behind the leg, so it re-checks reach when the
        // leg yields.
        ContinuesPass = true;
        return false;
    }
}
