using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Native 67, use lightsaber on door: the actor runs next to the door, faces it, plays the burn
/// clip, then the door is finished off: the lock falls and the door opens to the actor.
/// </summary>
public sealed class ForceOpenDoorAction : CreatureAction
{
    internal const int Id = 67;

    private readonly DoorObject _door;
    private bool _inRange;
    private ActionClip? _clip;
    private long _clipStart;

    /// <summary>The action on a locked door.</summary>
    public ForceOpenDoorAction(DoorObject door)
    {
        _door = door;
    }

    /// <summary>Native 67, use lightsaber on door.</summary>
    internal override int ActionId => Id;

    /// <summary>The door being cut open.</summary>
    internal override uint TargetObject => _door.Id;

    /// <summary>The door being cut open.</summary>
    public DoorObject Door => _door;

    /// <summary>Whether the clip has started.</summary>
    internal bool ClipStarted => _clip != null;

    /// <summary>The used action: native plus the target object.</summary>
    internal override SavedAction Save(GameWorld world) => Node(Id, ActionParameter.Object(_door.Id));

    /// <summary>
    /// Ends when the actor is dead or downed or the door is gone; otherwise runs to the door and
    /// faces it, then plays the clip, after which the door is finished off.
    /// </summary>
    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Low hit points end the action only for party members; any other creature under 1 keeps
        // going.
        if (creature.IsDead || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature)) || _door.Destroyed || world.Get(_door.Id) == null)
        {
            if (world.Trace)
            {
                world.Log($"[trace] {world.Time:0.000}s {creature}: use lightsaber on {_door} ends: the actor dead or downed, or the door gone");
            }

            _clip?.End(world, creature);
            return true;
        }

        // Blades and combat state are set on every update, also while the creature is still
        // approaching.
        world.SetHandBladesPowered(creature, true, false, true, false);
        world.SetCombatState(creature, true, 2, false);

        if (_clip == null)
        {
            if (!world.InRangeOfObject(creature, _door))
            {
                (Vector3 point, float radius) = world.ApproachPoint(creature, _door);
                // The three pushes run as move, face, then a fresh copy, and this instance ends.
                // Sharing GroupId lets a conversation start keep them together.
                creature.Actions.AddFirst(new ForceOpenDoorAction(_door) { GroupRequest = GroupId });
                creature.Actions.AddFirst(new FaceTowardAction(_door.Position, _door) { GroupRequest = GroupId });
                creature.Actions.AddFirst(new MoveAction(point, true, radius, _door) { GroupRequest = GroupId });
                return true;
            }

            // Face the door once in range before the clip starts.
            if (!_inRange)
            {
                // The copy carries _inRange, so its next pass starts the clip instead of queueing
                // another turn.
                creature.Actions.AddFirst(new ForceOpenDoorAction(_door) { GroupRequest = GroupId, _inRange = true });
                creature.Actions.AddFirst(new FaceTowardAction(_door.Position, _door) { GroupRequest = GroupId });
                return true;
            }

            // With no horizontal offset the facing is left as it is.
            Vector3 toward = _door.Position - creature.Position;
            if (toward.X != 0f || toward.Y != 0f)
            {
                creature.Facing = GameGeometry.FacingOf(toward);
            }

            _clip = ActionClip.Start(world, creature, DoorSabering.BurnAnimation, intervalSeconds: 1f, endSeconds: 2f);
            _clipStart = GridTicks(world);
        }

        // The clip ticks on grid time since it started, and the action holds until its end tick is
        // reached.
        _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
        if (!ReachedTick(world, _clipStart + _clip.EndTick))
        {
            return false;
        }

        _clip.End(world, creature);
        // The action ends whatever Finish decides.
        _ = DoorSabering.Finish(world, creature, _door);
        return true;
    }
}
