using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Working on a mine, disarming or recovering it: the creature runs to the mine, faces it, plays
/// the clip, then the mine resolves.
/// </summary>
public sealed class MineAction : CreatureAction
{
    private readonly TriggerObject _target;
    private readonly MineActionKind _kind;
    private ActionClip? _clip;
    private long _clipStart;

    /// <summary>The action on its destination.</summary>
    public MineAction(TriggerObject target, MineActionKind kind)
    {
        _target = target;
        _kind = kind;
    }

    /// <summary>The action id, the kind.</summary>
    internal override int ActionId => (int)_kind;

    /// <summary>The mine being worked on.</summary>
    internal override uint TargetObject => _target.Id;

    /// <summary>The used action: native plus the target object.</summary>
    internal override SavedAction Save(GameWorld world) => Node(ActionId, ActionParameter.Object(_target.Id));

    /// <summary>What the action does to the mine.</summary>
    public MineActionKind Kind => _kind;

    /// <summary>The clip played for a kind.</summary>
    public static int ClipId(MineActionKind kind) => kind switch
    {
        MineActionKind.Disarm => 10132,
        MineActionKind.Recover => 10141,
        _ => 10059,
    };

    /// <summary>Whether the clip has started.</summary>
    internal bool ClipStarted => _clip != null;

    /// <summary>A creature walks to the mine, faces it and plays the clip, then the mine resolves.</summary>
    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Both disarm kinds need the mine to stay disarmable.
        bool disarm = _kind is MineActionKind.Disarm or MineActionKind.DisarmWithToolkit;
        // This runs on every update, so a mine that stops being a trap or disarmable mid-clip ends
        // the action without resolving.
        if (_target.Destroyed || !_target.IsTrap || (disarm && !_target.TrapDisarmable) || creature.IsDead)
        {
            _clip?.End(world, creature);
            return true;
        }

        if (_clip == null)
        {
            // Disarming allows 0.25 of slack. The move radius gets the same 0.25, so where the
            // move stops passes this check.
            if (!world.InRangeOfObject(creature, _target, disarm ? 0.25f : 0f))
            {
                (Vector3 point, float radius) = world.ApproachPoint(creature, _target);
                // Pushed in reverse, so the queue runs move, face, then a fresh copy in the same
                // group.
                _ = creature.Actions.AddFirst(new MineAction(_target, _kind) { GroupRequest = GroupId });
                _ = creature.Actions.AddFirst(new FaceTowardAction(_target.Position, _target) { GroupRequest = GroupId });
                _ = creature.Actions.AddFirst(new MoveAction(point, true, radius + (disarm ? 0.25f : 0f), _target) { GroupRequest = GroupId });
                return true;
            }

            Vector3 toward = _target.Position - creature.Position;
            if (toward.X != 0f || toward.Y != 0f)
            {
                creature.Facing = GameGeometry.FacingOf(toward);
            }

            // Every kind plays for 4.5 seconds. Any kind but Disarm and Recover, DisarmWithToolkit
            // included, uses 10059.
            _clip = ActionClip.Start(world, creature, ClipId(_kind), intervalSeconds: 1f, endSeconds: 4.5f);
            _clipStart = GridTicks(world);
            if (world.Trace)
            {
                world.Log($"[trace] {world.Time:0.00}s {creature} {_kind} {_target}: clip {ClipId(_kind)}");
            }
        }

        _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
        if (!ReachedTick(world, _clipStart + _clip.EndTick))
        {
            return false;
        }

        _clip.End(world, creature);
        world.ResolveMine(_target, creature, _kind);
        return true;
    }
}
