/*
 * Drives a creature to open or close a door by re-queueing itself. When out of range, it pushes a
 * walk ahead of a fresh copy of itself and ends; for a locked door with precise use, a face step
 * and a wait go between the walk and the copy. Once in range, opening first runs the key test and
 * faces the door, then leaves the actual open to a Turned copy. Each completed toggle queues a
 * half-second wait in this action's group.
 */
using System;
using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>A creature opening or closing a door, walking up to it first when out of range.</summary>
public sealed class DoorAction : CreatureAction
{
    private const int LastGroup = 65534;

    private DoorObject door;
    private bool open;
    /// <summary>Seconds waited after the door is opened or closed.</summary>
    public const float OpenWait = 0.5f;

    public DoorAction(DoorObject door, bool open)
    {
        this.door = door;
        this.open = open;
    }

    internal override int ActionId => open ? 20 : 21;
    internal override uint TargetObject => door.Id;
    internal bool Opens => open;
    /// <summary>True once the creature has passed the key test and faced its door.</summary>
    internal bool Turned { get; init; }

    /// <summary>
    /// The second saved value is copied from Saved when present, otherwise 0.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(ActionId, ActionParameter.Object(door.Id), ActionParameter.Int(Saved?.Int(1) ?? 0));

    public override bool Update(GameWorld world, CreatureObject creature, float dt) => open ? UpdateOpen(world, creature) : UpdateClose(world, creature, dt);

    /// <summary>The open case.</summary>
    private bool UpdateOpen(GameWorld world, CreatureObject creature)
    {
        if (door.Destroyed || door.IsOpen)
            return true;
        if (!world.InRangeOfObject(creature, door, 0f))
        {
            var (spot, range) = world.ApproachPoint(creature, door);
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} open door {door}: out of range, running to ({spot.X:0.00}, {spot.Y:0.00}) range {range:0.00}");
            // AddFirst pushes to the front, so these go in reverse: the walk runs first, then the
            // face and wait if added, then this retried open.
            creature.Actions.AddFirst(new DoorAction(door, true));
            if (door.PreciseUse && door.Locked)
            {
                creature.Actions.AddFirst(new WaitAction(OpenWait) { GroupRequest = LastGroup });
                creature.Actions.AddFirst(new FaceTowardAction(door.Position, door) { GroupRequest = LastGroup });
            }
            creature.Actions.AddFirst(new MoveAction(spot, true, range) { GroupRequest = LastGroup });
            return true;
        }
        // A failed key test ends the action without opening. A pass faces the door and hands off
        // to a Turned copy, so the open happens on a later turn.
        if (!Turned)
        {
            if (!world.DoorKeyTest(door, creature))
                return true;
            var to = door.Position - creature.Position;
            // Skips turning when the creature stands on the door's point, where the direction
            // vector is near zero.
            if (to.X * to.X + to.Y * to.Y > 1e-6f)
                creature.Facing = GameGeometry.FacingOf(to);
            creature.Motion = CreatureMotion.Idle;
            creature.Actions.AddFirst(new DoorAction(door, true) { Turned = true });
            return true;
        }
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.00}s {creature} opens {door}");
        creature.Motion = CreatureMotion.Idle;
        world.OpenDoor(door, creature, door.OpenSideFor(creature.Position));
        // The wait carries this action's own group, unlike the approach steps, which use
        // LastGroup.
        creature.Actions.AddFirst(new WaitAction(OpenWait) { GroupRequest = GroupId });
        return true;
    }

    /// <summary>The close case: a dead creature, or a party member with no hit points left, stops
    /// without closing.</summary>
    private bool UpdateClose(GameWorld world, CreatureObject creature, float dt)
    {
        // Closing has no key test and no facing step.
        if (creature.IsDead || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature)) || door.Destroyed)
            return true;
        if (!world.InRangeOfObject(creature, door, 0f))
        {
            var (spot, range) = world.ApproachPoint(creature, door);
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} close door {door}: out of range, running to ({spot.X:0.00}, {spot.Y:0.00}) range {range:0.00}");
            creature.Actions.AddFirst(new DoorAction(door, false));
            creature.Actions.AddFirst(new MoveAction(spot, true, range) { GroupRequest = LastGroup });
            return true;
        }
        if (world.Trace)
            world.Log($"[trace] {world.Time:0.00}s {creature} closes {door}");
        creature.Motion = CreatureMotion.Idle;
        world.CloseDoor(door, creature);
        creature.Actions.AddFirst(new WaitAction(OpenWait) { GroupRequest = GroupId });
        return true;
    }
}
