using System.Numerics;
using Pelbenia.Core.World.Pathfinding;

namespace Pelbenia.Core.World;

/// <summary>
/// Flees from a threat in legs: each leg walks away from the threat's current place and
/// queues the next one, until the threat leaves the area or the range, or the legs run out.
/// </summary>
public sealed class MoveAwayFromObjectAction : CreatureAction
{
    private readonly GameObject threat;
    private readonly bool run;
    private readonly float range;
    private readonly int legs;
    /// <summary>Legs in a flee, counting the one being walked.</summary>
    public const int Legs = 10;
    /// <summary>
    /// The wait the leader takes before each leg.
    /// </summary>
    public const float LeaderWait = 0.1f;
    /// <summary>
    /// The wait every other creature takes before each leg.
    /// </summary>
    public const float Wait = 0.3f;

    public MoveAwayFromObjectAction(GameObject threat, bool run, float range, int legs = Legs)
    {
        this.threat = threat;
        this.run = run;
        this.range = range;
        this.legs = legs;
    }
    internal override int ActionId => 3;
    /// <summary>What this flee runs from.</summary>
    public GameObject Threat => threat;
    /// <summary>Legs this flee has left, the one being walked counted.</summary>
    public int Count => legs;

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // A party member at zero hit points stops fleeing, even though it is not flagged dead.
        if (creature.IsDead || creature.CurrentHitPoints < 1 && world.IsPartyMember(creature))
            return true;
        if (threat.Destroyed)
            return true;
        // Any other flee from the same threat is dropped, with its group where it has one.
        while (OtherFleeing(creature) is { } other)
        {
            // Clearing the group removes the other flee along with its queued move and wait. When
            // the group is missing or empty, only the flee itself is removed.
            if (other.GroupId >= 0 && creature.Actions.ClearGroup(other.GroupId) != 0)
                continue;
            creature.Actions.Remove(other);
        }
        var eye = creature.Position;
        var towardThreat = threat.Position;
        if (threat.AreaId != creature.AreaId ||
            Vector3.DistanceSquared(eye, towardThreat) > range * range || legs <= 0)
            return true;   // threat in another area or out of range ends the flee
        var walkmesh = world.Walkmesh;
        var destination = walkmesh is not null
            ? CreaturePathPlan.WithLineTest<Vector3>(world, walkmesh, creature,
                test => MoveAway.ComputeAwayVector(eye, towardThreat, range,
                    (from, point) => test(from, new Vector2(point.X, point.Y)) == 1))
            : MoveAway.ComputeAwayVector(eye, towardThreat, range, (_, _) => true);
        if (world.Trace)
            world.Log($"[trace] {creature}: moving away from {threat} to ({destination.X:0.00}, {destination.Y:0.00}), {legs - 1} leg(s) left");
        // The next leg carries one fewer leg and is queued first, so it runs after the wait and
        // the move added ahead of it.
        var back = new MoveAwayFromObjectAction(threat, run, range, legs - 1) { GroupRequest = GroupId };
        creature.Actions.AddFirst(back);
        creature.Actions.AddFirst(new MoveAction(destination, run, 0, null, null, null, true) { GroupRequest = GroupId });
        // The wait comes before the move, so every leg starts with a pause, shorter for the
        // leader.
        creature.Actions.AddFirst(new WaitAction(ReferenceEquals(creature, world.Leader) ? LeaderWait : Wait) { GroupRequest = GroupId });
        return true;
    }

    // Another queued flee from the same threat, if the creature has one.
    private MoveAwayFromObjectAction? OtherFleeing(CreatureObject creature)
    {
        foreach (var action in creature.Actions)
        {
            if (action is MoveAwayFromObjectAction other && other != this && ReferenceEquals(other.Threat, threat))
                return other;
        }
        return null;
    }
}
