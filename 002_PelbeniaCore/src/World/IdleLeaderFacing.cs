namespace Pelbenia.Core.World;

/// <summary>
/// The posture pass's facing catch-up, movement.md Area 1: the engine keeps the leader's body on the idle side of a facing
/// turn and only then smooths the body onto the new heading.  Its two readings fold
/// here, FUN_00952b24 @ 0x00952b24 runs every frame on every party member, the engine has one posture pass for the whole
/// party: the case-0x13/0x14 idle and sit poses overwrite the readback with the object's own facing (movement.md
/// Area 1's "match at once" batches and per-crewmate poses), and the part-wide step toward the live reading is
/// suppressed unless the combat body test is set (O_3F50+0x1e), which only the brief battle entry after an action
/// visibly holds.  The one real interruption: while the leader bears a conversation's other party member, the
/// engine's dialogue-camera recalculation busies the leader's body on the camera target until the conversation
/// ends, at which point the body matches straight back to the leader's own object facing.
///
/// So two bodies, in the engine's own frames: the part body, which is what the model draws and whose idle step the
/// facing moves wait out; and the tracked facing, which is the object's own readback, advancing instantly on every
/// facing value change.
/// </summary>
public sealed class IdleLeaderFacing
{
    private GameWorld _world;

    private CreatureObject? _leader;
    private float _body;
    private float _seen;
    private int _snapSerial;

    private bool _holding;

    public IdleLeaderFacing(GameWorld world) => _world = world;

    /// <summary>
    /// Whether the leader's two bodies are actually folded into reads: the leader, alive, idle in both queues, and
    /// not bearing a conversation's other party member.  With no conversation the dialogue recalculation never
    /// runs, so the gate agrees with the engine at every position.
    /// </summary>
    public bool Holds(CreatureObject creature)
    {
        // Only the world's current leader can be held, and never while dead.
        if (creature != _world.Leader || creature.IsDead)
        {
            return false;
        }

        //-- idle: no queued action, no leader path order and no dialog animation playing
        if (creature.Actions.Count > 0 || creature.LeaderPathOrder || creature.PlaysDialogAnimation(_world))
        {
            return false;
        }

        //-- a dialogue camera bearing the leader's other party member busies the leader's body (movement.md 2b)
        if (_world.Conversation is { Ended: false } conversation
            && (ReferenceEquals(conversation.Speaker, creature) || ReferenceEquals(conversation.Listener, creature)
                || (_world.IsTsl && conversation.CameraOnHook)))
        {
            // In TSL, any raised dialogue camera releases the hold, even when the leader is not in
            // the conversation's pair.
            return false;
        }

        return true;
    }

    /// <summary>
    /// The body yaw a pose write should draw for a creature: the held leader's part body; everyone else draws the
    /// object's own facing through the caller's frame (the posture pass writes <see cref="CreatureObject.Facing"/>
    /// and the world re-interpolates around it).
    /// </summary>
    public float BodyFacing(CreatureObject creature, float worldFacing) =>
        creature != _leader || !Holds(creature) ? worldFacing : _body;

    /// <summary>Facade for the drawn facing a consumer reports back (IK legs, relative emitters), body and world alike.</summary>
    public float BodyFacing(CreatureObject creature) => BodyFacing(creature, creature.Facing);

    /// <summary>Whether the held leader's body still has an idle step open toward its tracked facing.</summary>
    public bool Pending(CreatureObject creature) =>
        creature == _leader && Holds(creature) && MathF.Abs(Wrap(_body - creature.Facing)) > 1e-4f;

    /// <summary>
    /// A posture pass's direct assignment (FUN_00432000 @ 0x00432000's facing arguments): the object's own facing
    /// always lands, and for the tracked leader the body and the tracked facing move with it.
    /// </summary>
    public void FaceWithBody(CreatureObject creature, float facing)
    {
        // The object's facing is written for every creature. Only the tracked leader's body and
        // seen value follow it.
        creature.Facing = facing;
        if (creature != _leader)
        {
            return;
        }

        // Setting both means the next Update sees no change and takes no idle step toward this
        // facing.
        _body = _seen = facing;
    }

    /// <summary>One frame: advance the tracked facing to its current value (a facing snap restarts it), then
    /// release the gated body for whatever step is still owed.</summary>
    internal void Update()
    {
        CreatureObject? leader = _world.Leader;
        if (leader is null)
        {
            // Forgetting the leader makes whichever leader appears next re-seed in the branch
            // below.
            _leader = null;
            return;
        }

        float facing = leader.Facing;
        if (leader != _leader)
        {
            _leader = leader;
            // A new leader starts with its body on its own facing, with no step on the frame it is
            // picked up.
            _body = _seen = facing;
            _snapSerial = leader.FacingSnapSerial;
            _holding = Holds(leader);
            return;
        }

        if (leader.FacingSnapSerial != _snapSerial)
        {
            _snapSerial = leader.FacingSnapSerial;
            // A facing snap moves the body straight to the new heading instead of stepping toward
            // it.
            _body = _seen = facing;
        }

        //-- case 0x13/0x14's two offers per frame: a new heading steps the idle (movement.md Area 1 case 0x13)
        bool holds = Holds(leader);
        // Only one step is taken per facing change, not per frame. While held, the body can stay
        // short of the heading, which Pending reports.
        if (facing != _seen)
        {
            if (holds)
            {
                float before = _body;
                _body = VisualTurning.Step(_body, VisualTurning.Direction(facing), 33.333336f, false).Facing;
                if (_world.Trace)
                {
                    _world.Log(FormattableString.Invariant($"[leader facing] t {_world.Time:0.000} {leader}: world facing {Degrees(facing):0.0}, idle body one step {Degrees(before):0.0} -> {Degrees(_body):0.0} (movement.md 2b)"));
                }
            }
            // The seen facing advances whether or not the body stepped, so a missed step is not
            // retried.
            _seen = facing;
        }

        //-- while not held the body follows the live heading
        if (!holds)
        {
            // The log fires only on the frame the hold ends with the body still off the live
            // heading.
            if (_holding && _world.Trace && MathF.Abs(Wrap(_body - facing)) > 1e-4f)
            {
                _world.Log(FormattableString.Invariant($"[leader facing] t {_world.Time:0.000} {leader}: busy, the body turns on to {Degrees(facing):0.0} from {Degrees(_body):0.0} (movement.md 2b)"));
            }
            // While not held, the body snaps to the live facing every frame.
            _body = facing;
        }

        _holding = holds;
    }

    private static float Degrees(float radians) => radians * 180f / MathF.PI;

    /// <summary>
    /// The result lies in (-pi, pi]. For example, 3pi/2 becomes -pi/2.
    /// </summary>
    private static float Wrap(float radians)
    {
        while (radians > MathF.PI) radians -= 2 * MathF.PI;
        while (radians <= -MathF.PI) radians += 2 * MathF.PI;
        return radians;
    }
}
