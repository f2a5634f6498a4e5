namespace Pelbenia.Core.World;

/// <summary>
/// Works a trap: walks the creature up to it, faces it, plays the clip for the kind of work
/// and resolves the result once the clip has run out.
/// </summary>
public sealed class MineAction : CreatureAction
{
    private const int ClipMineArm = 10059;
    private const int ClipMineDisarm = 10132;
    private const int ClipMineRecover = 10141;

    private readonly TriggerObject _target;
    private readonly MineActionKind _kind;

    public MineAction(TriggerObject target, MineActionKind kind)
    {
        _target = target;
        _kind = kind;
    }
    internal override int ActionId => (int)_kind;
    internal override uint TargetObject => _target.Id;
    internal override SavedAction Save(GameWorld world) =>
        Node(ActionId, ActionParameter.Object(_target.Id));

    /// <summary>What is done to the trap.</summary>
    public MineActionKind Kind => _kind;

    /// <summary>
    /// Disarm and recover have their own clips; every other kind, arming included, plays the arming
    /// clip.
    /// </summary>
    public static int ClipId(MineActionKind kind) => kind switch
    {
        MineActionKind.Disarm => ClipMineDisarm,
        MineActionKind.Recover => ClipMineRecover,
        _ => ClipMineArm,
    };
    /// <summary>Whether Update has begun the clip; false while it is still walking up to the trap.</summary>
    internal bool ClipStarted => _clip is not null;

    private ActionClip _clip;
    private long _clipStart;

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Disarming and recovering need a trap that can still be disarmed; arming does not check
        // that flag.
        var fromRim = _kind is MineActionKind.Disarm or MineActionKind.Recover;
        if (_target.Destroyed || !_target.IsTrap || (fromRim && !_target.TrapDisarmable) ||
            creature.IsDead)
        {
            // Ends a clip that was already running before the action is dropped, so the creature
            // is not left stuck in it.
            _clip?.End(world, creature);
            return true;
        }
        if (_clip is null)
        {
            if (!world.InRangeOfObject(creature, _target, fromRim ? 0.25f : 0)) // disarming and recovering work from the rim's edge; arming stands on it
            {
                var (stop, when) = world.ApproachPoint(creature, _target, false);
                // The approach tolerance gets the same extra quarter unit as the range check, so
                // the walk stops where that check will pass.
                var extended = fromRim ? 0.25f : 0f;
                // The three AddFirst calls run in reverse order: the move ends up first, then the
                // facing, then a fresh copy of this action, which checks the range again on
                // arrival.
                creature.Actions.AddFirst(new MineAction(_target, _kind) { GroupRequest = GroupId });
                creature.Actions.AddFirst(new FaceTowardAction(_target.Position, _target) { GroupRequest = GroupId });
                creature.Actions.AddFirst(new MoveAction(stop, true, when + extended,
                    _target) { GroupRequest = GroupId });
                return true;
            }
            var toward = _target.Position - creature.Position;
            if (toward.X != 0 || toward.Y != 0)
                creature.Facing = GameGeometry.FacingOf(toward);
            _clip = ActionClip.Start(world, creature, ClipId(_kind), 1, 4.5f);
            // The clip runs on grid ticks from this start, not on the frame's dt, so the resolve
            // comes once the clip's end tick is reached.
            _clipStart = GridTicks(world);
            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} {_kind} {_target}: clip {ClipId(_kind)}");
        }
        _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
        if (!ReachedTick(world, _clipStart + _clip.EndTick))
            return false;   // still inside the clip
        _clip.End(world, creature);
        // The clip is ended before the mine resolves, so the result lands on a creature that is
        // out of the animation.
        world.ResolveMine(_target, creature, _kind);
        return true;
    }
}
