using System.Numerics;
using Pelbenia.Core.World;
using Godot;
using Vector2 = System.Numerics.Vector2;

namespace Pelbenia.Game.World;

/// <summary>
/// A creature's presented (visual-only) yaw. Every tick it advances toward the heading
/// the mind wants under <see cref="VisualTurning.TurnClock"/>'s start/end ease; a large
/// turn plays a left or right turn clip until the clip has played out or the mind stops
/// turning, and a creature in combat facing takes the combat step instead.
/// </summary>
public sealed class CreatureTurner
{
    /// <summary>
    /// Non-null while a left or right turn clip runs; it is cleared when the clip runs out or the
    /// kind stops being a turning kind.
    /// </summary>
    string? _turnClip;        // the turn clip the body is playing (held to natural completion)
    float _turnClipLeft;      // seconds of clip left
    /// <summary>
    /// False at construction and after Reset; the next Update snaps the body instead of easing it.
    /// </summary>
    bool _placed;
    bool _restart;            // a turn clip started since the last TakeRestart
    /// <summary>
    /// Set once a placed turner is reset, so the next placement keeps the body's shown facing.
    /// </summary>
    bool _released;
    VisualTurning.TurnClock _clock;

    /// <summary>
    /// Reports and clears the restart flag, so each started turn clip is seen only once.
    /// </summary>
    public bool TakeRestart()
    {
        var r = _restart;
        _restart = false;
        return r;
    }

    /// <summary>The presented yaw.</summary>
    public float Facing { get; private set; }

    /// <summary>Which turn clip the step currently plays (dev overlay).</summary>
    public string? TurnClip => _turnClip;

    /// <summary>PELBENIA_TRACE: when a world is traced, log which turn clip plays and when.</summary>
    public static bool Trace { get; set; }

    /// <summary>Snap with no turn clip, for a start the walk rules give no clip (one-step
    /// moves under SIDE-MATCH-WALK-ZERO, closed steps).</summary>
    public void Snap(float facing)
    {
        Facing = facing;
        // The ease starts fresh from the snapped yaw.
        _clock.Reset();
        _turnClip = null;
        _placed = true;
    }

    /// <summary>Clear the placed state: the next <see cref="Update"/> places the body
    /// facing its plan again, as on construction.</summary>
    public void Reset()
    {
        // Set only if the turner had been placed; resetting an unplaced turner does not mark it
        // released.
        _released |= _placed;
        _placed = false;
        _turnClip = null;
        _clock.Reset();
    }

    /// <summary>Whether the creature's current animation is the one a stopped turn
    /// last absorbed.</summary>
    public bool Stopped(CreatureObject core) =>
        core.Animation != null && core.AnimationSerial == _stoppedSerial;

    /// <summary>
    /// Turn the presented yaw toward <paramref name="wanted"/> for this frame. Without a
    /// world, or while the creature is frozen, the yaw stays where it is.
    /// </summary>
    /// <param name="kind">The mind's turn animation kind; <see cref="TurnAnimationKind.Running"/>
    /// while the feet keep covering ground.</param>
    /// <returns>The turn clip playing after this frame, null when none.</returns>
    public string? Update(GameWorld? world, CreatureObject core, Creature visual, Vector2 wanted, float dt, TurnAnimationKind kind)
    {
        // No presented heading yet: the visual faces the heading and idles, and the first
        // turn bearing a clip is tested against that heading.
        if (!_placed)
        {
            // An almost zero wanted vector (squared length at most 1e-12) has no direction, so the
            // core's facing is used.
            var placedTo = _released ? visual.Facing                              // returning from a drift: continue where the body is
                : wanted.LengthSquared() > 1e-12f ? GameGeometry.FacingOf(wanted) : core.Facing;
            Snap(placedTo);
            return null;
        }

        if (_turnClip != null)                             // the round plays out, cut by the natural end
        {
            // The countdown runs even while frozen or with no world, because it comes before that
            // return.
            _turnClipLeft -= dt;
            // The clip is cut early once the kind is neither Ready nor Idle.
            if (_turnClipLeft <= 0f || kind is not (TurnAnimationKind.Ready or TurnAnimationKind.Idle)) // ended, or the mind stopped turning
            {
                if (world != null && (Trace || world.Trace || world.TraceFollowers)) ConsoleLog.Print(
                    $"turn: t {world.Time:0.00} {(core.Tag.Length > 0 ? core.Tag : "player")} {_turnClip} {(_turnClipLeft <= 0f ? "ends" : "cut by " + kind)}: " +
                    $"facing {Mathf.RadToDeg(Facing):0.0} wanted {Mathf.RadToDeg(GameGeometry.FacingOf(wanted)):0.0}");
                _turnClip = null;
            }
        }
        // A zero or negative dt leaves the yaw unchanged; the clip countdown has already run.
        if (world == null || VisualTurning.Frozen(core) || dt <= 0) return _turnClip;
        // The turning helpers take milliseconds; for example, dt 0.016 gives 16.
        var ms = dt * 1000;

        if (VisualTurning.InCombatFacing(world, core))     // combat uses the body-facing controller
        {
            Facing = VisualTurning.CombatStep(Facing, wanted, ms).Facing;
            // Resetting here means the first ease step after combat starts from rest.
            _clock.Reset(); // the turn ease starts over after combat
            return _turnClip;
        }

        if (VisualTurning.IsLargeTurn(Facing, wanted))
        {
            // a turn clip still held is passed on as turning
            var version = VisualTurning.ChooseClip(_turnClip != null ? TurnAnimationKind.TurnClip : kind, VisualTurning.IsHumanoid(world, core), VisualTurning.SideOf(Facing, wanted));
            // A stopped choice records the animation serial so Stopped can report it; no clip
            // starts.
            if (version == TurnClipChoice.StopHeadTurn)                        // "standing"/already-turned drift
                _stoppedSerial = core.AnimationSerial;
            else if (version == TurnClipChoice.TurnLeft)  StartClip(world, core, visual, 367, wanted);
            else if (version == TurnClipChoice.TurnRight) StartClip(world, core, visual, 368, wanted);
        }

        // The ease still runs while a clip plays; Running makes it the moving variant.
        Facing = VisualTurning.Advance(ref _clock, Facing, wanted, ms, kind == TurnAnimationKind.Running).Facing;
        return _turnClip;
    }

    void StartClip(GameWorld world, CreatureObject core, Creature visual, int row, Vector2 wanted)
    {
        var name = CombatRules.AnimationName(world, row);
        // Missing names, unresolved clips and zero-length clips start nothing, so no countdown is
        // set up that could never play out.
        if (name == null || visual.Resolve(name) is not { } clip || clip.Clip is not { Length: > 0 }) return;
        _turnClip = name;
        // The clip's full length in seconds; it is held until that runs out.
        _turnClipLeft = clip.Clip.Length;
        _restart = true;
        if (Trace || world.Trace || world.TraceFollowers) ConsoleLog.Print(
            $"turn: t {world.Time:0.00} {(core.Tag.Length > 0 ? core.Tag : "player")} plays {name}: " +
            $"facing {Mathf.RadToDeg(Facing):0.0} wanted {Mathf.RadToDeg(GameGeometry.FacingOf(wanted)):0.0}");
    }

    /// <summary>
    /// -1 so that no serial matches before a stopped turn has been recorded.
    /// </summary>
    int _stoppedSerial = -1;  // the stationary serial already absorbed
}
