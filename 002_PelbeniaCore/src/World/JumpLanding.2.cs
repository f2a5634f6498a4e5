namespace Pelbenia.Core.World;

/// <summary>The jump ghost: the inert model at a distant landing, which some jumps leave
/// behind, and the outcome a change of its hide revision arrives as.</summary>
public sealed class JumpLanding
{
    /// <summary>The distance from the landing at which a jump leaves its ghost.</summary>
    public const float GhostDistance = 6f;

    private bool _seen;
    private int _key;

    /// <summary>
    /// Whether a jump should leave its ghost: the drawn position must be known (non-zero)
    /// and at least <see cref="GhostDistance"/> away from the landing.
    /// </summary>
    public static bool LeavesGhost(
        System.Numerics.Vector3 drawn,
        System.Numerics.Vector3 landing) =>
        drawn != System.Numerics.Vector3.Zero
        && System.Numerics.Vector3.DistanceSquared(drawn, landing)
        >= GhostDistance * GhostDistance;

    /// <summary>
    /// One frame's outcome for the caller's hide revision key: <see cref="JumpDraw.None"/>
    /// on the first observation and while the key is unchanged, <see cref="JumpDraw.Land"/>
    /// when it changes.
    /// </summary>
    public JumpDraw Step(int key)
    {
        // The first key is taken as the baseline only, so a creature seen for the first time never
        // reports a landing.
        if (!_seen)
        {
            _seen = true;
            _key = key;
            return JumpDraw.None;
        }

        if (key == _key)
        {
            return JumpDraw.None;
        }

        _key = key;
        return JumpDraw.Land;
    }
}

/// <summary>The keyboard movement hold.</summary>
/// <remarks>
/// A per-creature class drawing its constants from the engine options: the hold window,
/// the keyboard-move-during-combat flag, the speed check, and the status messages.
/// </remarks>
public sealed class KeyboardHold
{
    /// <summary>The hold window, in seconds.</summary>
    public const float HoldSeconds = 0.3f;

    /// <summary>The retry delay, in seconds.</summary>
    public const float RetrySeconds = 0.1f;

    /// <summary>The speed above which the free move is seen as running.</summary>
    public const float MovingSpeed = 0.25f;

    /// <summary>The companion-moving message string.</summary>
    public const int MovingStrRef = 42476;

    public Pelbenia.Core.Game.GameKind Game { get; set; }

    /// <summary>The companion-engaged-in-combat message string for this game.</summary>
    public int EngagedStrRef => Pelbenia.Core.Game.HudMessageLine.EngagedStrRefFor(Game);

    /// <summary>Whether keyboard movement is allowed during combat.</summary>
    public bool CombatMovement { get; set; }
    public bool SpeedCheck { get; set; }

    /// <summary>The hold's remaining time; -1 outside a hold.</summary>
    public float Timer { get; private set; } = -1f;

    /// <summary>One frame's decision, draining <paramref name="dt"/> off the hold.</summary>
    /// <remarks>
    /// Not busy or no input passes and resets; combat mode without
    /// <see cref="CombatMovement"/>, or a jump hold, holds. Otherwise a hold window runs,
    /// after which an uncommandable creature passes, a slow one under
    /// <see cref="SpeedCheck"/> passes and retries after <see cref="RetrySeconds"/>, and
    /// the rest overrides.
    /// </remarks>
    public KeyboardGate Update(bool busy, bool combatMode, bool input, bool commandable,
        float speed, float dt, bool jumpHold = false)
    {
        if (!busy)
        {
            Timer = -1f;
            return KeyboardGate.Pass;
        }

        // The && binds tighter than ||, so a jump hold blocks even when combat movement is
        // allowed.
        if (combatMode && !CombatMovement || jumpHold)
        {
            Timer = -1f;
            return KeyboardGate.Hold;
        }

        if (!input)
        {
            Timer = -1f;
            return KeyboardGate.Pass;
        }

        // A timer at or below zero, either -1 or a spent retry, starts a fresh 0.3 second window;
        // a running retry delay is used as is.
        if (Timer <= 0f)
        {
            Timer = HoldSeconds;
        }

        Timer -= dt;

        if (Timer > 0f)
        {
            return KeyboardGate.Hold;
        }

        // Once the window ends, the timer stays at or below zero, so each later frame with input
        // restarts a full hold.
        if (!commandable)
        {
            return KeyboardGate.Pass;
        }

        if (SpeedCheck && speed <= MovingSpeed)
        {
            // A slow creature passes now and is tested again after 0.1 seconds rather than after a
            // full window.
            Timer = RetrySeconds;
            return KeyboardGate.Pass;
        }

        return KeyboardGate.Override;
    }

    /// <summary>The combat-mode status message: moving while running, engaged when the moving message was showing, else none.</summary>
    public int? StatusWrite(bool combatMode, float speed, int status)
    {
        if (!combatMode)
        {
            return null;
        }

        if (speed >= MovingSpeed)
        {
            return MovingStrRef;
        }

        // The engaged message replaces only a showing moving message; any other status gets null
        // and is left alone.
        return status == MovingStrRef ? EngagedStrRef : null;
    }
}

/// <summary>The drop-targeting terminal's landing threshold, a per-object counter.</summary>
/// <remarks>
/// A held target drops once a run of at least 0.25 speed has lasted <see cref="Seconds"/>;
/// combat mode, a pending autopause, a missing target or a slower speed reset the counter.
/// </remarks>
public sealed class KeyboardTargetDrop
{
    /// <summary>The landing threshold, in seconds.</summary>
    public const float Seconds = 0.5f;

    public float Time { get; private set; }

    /// <summary>One play of the countdown: refuse under combat mode, a pending autopause intent, an absent target, or a slow run; drop -- counter reset -- at the threshold.</summary>
    public bool Update(bool combatMode, bool autoPausePending, bool hasTarget,
        float speed, float dt)
    {
        // The 0.25 threshold matches MovingSpeed, but here reaching it counts as running, while
        // the hold's speed check needs more than it.
        if (combatMode || autoPausePending || !hasTarget || speed < 0.25f)
        {
            Time = 0f;
            return false;
        }

        Time += dt;

        if (Time < Seconds)
        {
            return false;
        }

        // The counter resets on dropping, so a continued run drops again after another half
        // second.
        Time = 0f;
        return true;
    }
}

/// <summary>The jump-connection drop's per-leader clock, re-armed by each new jump serial.</summary>
public sealed class JumpTargetDrop
{
    private Pelbenia.Core.World.CreatureObject? _leader;
    private int _serial;

    /// <summary>One owner read of the drop feed: whether a new jump serial arrived on <paramref name="leader"/> since the last call, which also re-arms the window.</summary>
    public bool Update(Pelbenia.Core.World.CreatureObject leader)
    {
        // The first call, or a change of leader, only records the serial and never fires, so
        // switching leaders cannot drop a target because of the new leader's old serial.
        bool fired = ReferenceEquals(leader, _leader)
                     && leader.Presentation.ScriptJumpSerial != _serial;

        _leader = leader;
        _serial = leader.Presentation.ScriptJumpSerial;

        return fired;
    }
}
