using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Carries input from the keyboard to per-frame creature motion.
///
/// Motion is iterated over <see cref="Tick"/> intervals rather than
/// applied once per frame: each interval integrates the velocity and
/// accumulates its displacement, which is committed at the interval's
/// end along the interval's facing.
///
/// Speeds here are in 2DA units, which are metres per second.
/// </summary>
public sealed class KeyboardMovement
{
    public const float GapThreshold = 0.1f;

    /// <summary>
    /// Heading difference, in degrees, at or below which a turning step
    /// leaves the facing as it is.
    /// </summary>
    public const float TurnGateSpeed = 0.1f;

    /// <summary>
    /// The per-axis speed below which a released drive jumps to zero.
    /// </summary>
    public const float StopSpeed = 0.25f;

    public const float MinimumSpeed = 1f;

    /// <summary>
    /// The top speed below which the move gate and acceleration are
    /// scaled for slow movers.
    /// </summary>
    public const float SlowTopSpeed = 2f;

    /// <summary>
    /// The reference drive whose acceleration-to-speed ratio floors slow
    /// movers' acceleration.
    /// </summary>
    public const float ReferenceTopSpeed = 5.4f;

    public const float ReferenceAcceleration = 50f;

    /// <summary>
    /// The walk/run boundary: speeds above this fraction of the top speed
    /// play the run clip.
    /// </summary>
    public const float RunFraction = 0.6f;

    /// <summary>
    /// The longest frame accounted for in one update, in seconds.
    /// </summary>
    public const float MaxFrame = 1f;

    /// <summary>
    /// The fade alpha at or above which keys stop.
    /// </summary>
    public const float FadeGateAlpha = 0.01f;

    /// <summary>
    /// The movement iteration, in seconds — 30 per second. Every movement
    /// iteration below runs at this rate; <c>Update</c>'s <c>dt</c> is only
    /// ever a span to account for at this rate, never a duration to take a
    /// step over.
    /// </summary>
    public const float Tick = 1f / 30f;

    /// <summary>
    /// Set once from the constructor; Tick unless a profile passes its own.
    /// </summary>
    private readonly float _tick;

    /// <summary>
    /// A frame's whole residue is far smaller than any tick; below
    /// this it is accounting noise, not a second iteration.
    /// </summary>
    private const float Sliver = 1e-6f;

    /// <summary>
    /// Seconds into the current iteration — the iteration's accountancy,
    /// never a velocity or position state variable.
    /// </summary>
    private float _phase;

    /// <summary>
    /// Whether the last iteration committed motion; only then does the
    /// next iteration turn toward the wanted heading.
    /// </summary>
    private bool _turnGate;

    /// <summary>
    /// The per-axis input this sample integrates toward and the eased
    /// change scheduled since they were last set.
    /// </summary>
    private Vector2 _rampFrom;
    private Vector2 _rampTo;
    private float _rampTime;

    private float _startFacing;
    private float _intervalFacing;
    private float _shownFacing;
    private bool _facingKnown;

    /// <summary>
    /// The largest <c>acceleration / maxSpeed * dt</c> one integration
    /// segment may take before the step is split.
    /// </summary>
    public const float MaxStepStiffness = 1.5f;

    /// <summary>
    /// Diagnostic: drives the creature with its turbo parameters.
    /// </summary>
    public static bool Turbo { get; set; }

    /// <summary>
    /// Under turbo the mod scale is forced to one, though ForFrame ignores it anyway in that case.
    /// </summary>
    public static DriveParameters FrameDrive(DriveParameters drive, CreatureObject creature) =>
        drive.ForFrame(creature.StealthMovement, Turbo
            ? 1f
            : ModMovementSpeed.KeyboardScale(creature),
            Turbo);

    /// <summary>
    /// Walking halves the top speed, matching the halved input in Update.
    /// </summary>
    private static float TopSpeed(float maxSpeed, bool walk) => walk ? 0.5f * maxSpeed : maxSpeed;

    /// <summary>
    /// The carried speed a committed iteration must exceed: one unit at
    /// top speeds of <see cref="SlowTopSpeed"/> or more, otherwise in
    /// proportion to the top speed.
    /// </summary>
    public static float MoveGate(float maxSpeed, bool walk)
    {
        float top = TopSpeed(maxSpeed, walk);
        if (!(top < SlowTopSpeed))
        {
            return 1f;
        }

        // Below the slow top speed the gate scales by 1/5.4, so a walking top of 1.5 needs speed
        // above about 0.28.
        return top * (1f / ReferenceTopSpeed);
    }

    /// <summary>
    /// Below <see cref="SlowTopSpeed"/>, floors the acceleration at the
    /// reference drive's acceleration-to-speed ratio.
    /// </summary>
    public static DriveParameters ForTopSpeed(DriveParameters drive, bool walk)
    {
        if (TopSpeed(drive.MaxSpeed, walk) >= SlowTopSpeed)
        {
            return drive;
        }

        // The floor is 50/5.4 times the maximum speed, so a 1.5 top speed gets at least about 13.9
        // acceleration.
        DriveParameters slow = drive with
        {
            Acceleration = MathF.Max(drive.Acceleration,
                ReferenceAcceleration / ReferenceTopSpeed * drive.MaxSpeed),
        };

        return slow;
    }

    /// <summary>
    /// Keys stop while the fade's alpha is at least <see cref="FadeGateAlpha"/>.
    /// </summary>
    public static bool FadeStopsKeys(float alpha) => alpha >= FadeGateAlpha;

    /// <summary>
    /// Internal: the evolving sum, in whole-body speed.
    /// </summary>
    public Vector2 Velocity { get; private set; }

    /// <summary>
    /// <c>max(|sum x|, |sum y|)</c>. Excludes the vertical axis.
    /// </summary>
    public float DriveSpeed => MathF.Max(MathF.Abs(Velocity.X), MathF.Abs(Velocity.Y));

    /// <summary>
    /// The input of the previous update.
    /// </summary>
    public Vector2 PreviousInput { get; private set; }

    /// <summary>
    /// The speed reported by the last update; zero when it did not move.
    /// </summary>
    public float ReportedSpeed { get; private set; }

    /// <summary>
    /// Any leftover velocity, input or reported speed keeps the state alive across frames; all
    /// three zero lets Update clear the iteration state.
    /// </summary>
    public bool Active => Velocity != Vector2.Zero
        || PreviousInput != Vector2.Zero
        || ReportedSpeed != 0f;

    public void Reset()
    {
        Velocity = Vector2.Zero;
        PreviousInput = Vector2.Zero;
        ReportedSpeed = 0f;
        _phase = 0f;
        _turnGate = false;
        _rampFrom = _rampTo = Vector2.Zero;
        // The ramp time starts finished so RampAt returns the target at once rather than easing
        // from zero.
        _rampTime = _tick;
        _facingKnown = false;
    }

    public KeyboardMovement() : this(Tick)
    {
    }

    /// <summary>
    /// For profiles at their own tick.
    /// </summary>
    internal KeyboardMovement(float tick)
    {
        _tick = tick;
        _rampTime = tick;
    }

    /// <summary>
    /// A finished ramp returns the target exactly, avoiding lerp rounding once the tick has
    /// elapsed.
    /// </summary>
    private Vector2 RampAt(float time) =>
        time >= _tick ? _rampTo : Vector2.Lerp(_rampFrom, _rampTo, time / _tick);

    /// <summary>
    /// <paramref name="keys"/> is raw planar keyboard axes (-1..1).
    /// <paramref name="cameraHeading"/> is the camera's horizontal yaw;
    /// <paramref name="facing"/> is the leader's.
    /// </summary>
    public DriveStep Update(
        Vector2 keys,
        bool walk,
        float cameraHeading,
        float facing,
        DriveParameters drive,
        CameraStyle style,
        float dt)
    {
        // Frames longer than a second are cut to one second so a stall cannot run hundreds of
        // iterations.
        dt = MathF.Min(dt, MaxFrame);

        // A diagonal is normalized to unit length.
        Vector2 input = keys;
        if (input.X != 0f && input.Y != 0f)
        {
            input = Vector2.Normalize(input);
        }

        if (walk)
        {
            // Walking halves the input, which halves the steady speed since steady velocity equals
            // maxSpeed times input.
            input *= 0.5f;
        }

        bool zeroInput = input == Vector2.Zero;

        // The machinery clears whenever it is inactive.
        if (!Active)
        {
            _phase = 0f;
            _turnGate = false;
            _rampFrom = _rampTo = Vector2.Zero;
            _rampTime = _tick;
        }

        bool inputChanged = false;
        // A change restarts the ramp from where the old one had reached, so input eases over one
        // tick rather than stepping.
        if (input != _rampTo)
        {
            _rampFrom = RampAt(_rampTime);
            _rampTo = input;
            _rampTime = 0f;
            inputChanged = true;
        }

        float wanted = zeroInput
            ? 0f
            : HeadingDegrees(Rotate(input, cameraHeading));

        // Facing set by other means is adopted rather than overwritten.
        if (!_facingKnown || MathF.Abs(WrapRadians(facing - _shownFacing)) > 0.0001f)
        {
            _startFacing = _intervalFacing = _shownFacing = facing;
            _facingKnown = true;
        }

        float gate = MoveGate(drive.MaxSpeed, walk);
        drive = ForTopSpeed(drive, walk);

        Vector2 velocity = Velocity;
        Vector2 position = Vector2.Zero;
        Vector2 movementFacing = Vector2.Zero;
        bool atRest = false;
        // Each pass ends at whichever comes first: frame end, iteration end or ramp end, so ramp
        // and iteration boundaries are always step edges.
        for (float time = dt; time > Sliver;)
        {
            float step = MathF.Min(time, _tick - _phase);
            if (_rampTime < _tick)
            {
                // Splitting at the ramp's end keeps each integrated step's input linear between
                // its endpoints.
                step = MathF.Min(step, _tick - _rampTime);
            }

            // A subtraction residue smaller than a sliver is folded into
            // this step rather than left as its own.
            if (time - step < Sliver)
            {
                step = time;
            }

            bool intervalStart = _phase < Sliver;

            // At every iteration start the interval facing turns toward
            // the wanted heading at a speed-scaled rate, behind the
            // turning gate.
            if (intervalStart)
            {
                _startFacing = _intervalFacing;
                if (!zeroInput && _turnGate)
                {
                    // The rate slides from the maximum at rest to the minimum at top speed;
                    // velocity above the top speed pushes it below the minimum.
                    _intervalFacing = Turn(
                        _startFacing, wanted, style.MinTurnRate + (style.MaxTurnRate - style.MinTurnRate) * (1f - velocity.Length() / drive.MaxSpeed), _tick);
                }
            }

            // Jump-to-zero: both axes under the stop speed together with no
            // input, tested at the iteration's start against the carried
            // sum. The rest of the frame stays at rest.
            if (intervalStart && zeroInput && velocity != Vector2.Zero
                && MathF.Abs(velocity.X) < StopSpeed
                && MathF.Abs(velocity.Y) < StopSpeed)
            {
                // Stopping only at an iteration start keeps the stop aligned with commits; atRest
                // then skips integration for the rest of the frame.
                velocity = Vector2.Zero;
                atRest = true;
            }

            Vector2 uFrom = RampAt(_rampTime);
            _rampTime = MathF.Min(_rampTime + step, _tick);

            if (!atRest)
            {
                // Axis clearing runs only at iteration starts or on the first step after an input
                // change, not every step.
                if (intervalStart || inputChanged)
                {
                    // A single held axis clears the other axis of the
                    // carried sum.
                    if (input.X == 0f && input.Y != 0f)
                    {
                        velocity.X = 0f;
                    }

                    if (input.Y == 0f && input.X != 0f)
                    {
                        velocity.Y = 0f;
                    }

                    inputChanged = false;
                }

                // Integrate this step; its displacement accumulates toward
                // the iteration's commit.
                (Vector2 next, Vector2 moved) = IntegrateFrame(velocity, uFrom, RampAt(_rampTime), drive, step);
                velocity = next;
                movementFacing += moved;
            }

            time -= step;
            _phase += step;

            // At the iteration's end its displacement is committed along
            // the iteration's facing, so direction changes land on
            // iteration boundaries. A committed iteration enters the
            // turning gate; any other releases it.
            if (_phase >= _tick - Sliver)
            {
                // An iteration whose speed does not exceed the gate commits nothing and releases
                // the turning gate, so slow creep never turns the facing.
                bool commit = !atRest
                    && Moves(movementFacing, velocity, gate);
                if (commit)
                {
                    // Displacement is taken by magnitude only and laid along the interval facing,
                    // not along the integrated direction.
                    position += Facing(_intervalFacing) * movementFacing.Length();
                }

                _turnGate = commit;
                movementFacing = Vector2.Zero;
                _phase = 0f;
                _shownFacing = _intervalFacing;
            }
            else
            {
                // Mid-iteration the shown facing interpolates along the shortest arc between the
                // start and interval facing.
                _shownFacing = NormalizeRadians(
                    _startFacing + WrapRadians(_intervalFacing - _startFacing) * (_phase / _tick));
            }
        }

        // A partial iteration at frame end is committed early when integrating its remainder would
        // pass the gate; the state itself is not advanced.
        if (movementFacing != Vector2.Zero && !atRest)
        {
            float time = _tick - _phase;
            if (Moves(movementFacing,
                IntegrateFrame(velocity, RampAt(_rampTime), RampAt(_rampTime + time), drive, time).v, gate))
            {
                position += Facing(_intervalFacing) * movementFacing.Length();
            }
        }

        Velocity = velocity;
        PreviousInput = input;
        // The returned facing is the shown, possibly interpolated, one rather than the caller's.
        facing = _shownFacing;

        float distance = position.Length();
        float speed = velocity.Length();

        // Report the carried speed when the frame moved. 2DA units.
        if (distance > 0f && float.IsFinite(speed))
        {
            ReportedSpeed = speed;
            return new DriveStep(
                Facing: facing,
                Distance: distance,
                Speed: speed,
                MoveFacing: GameGeometry.FacingOf(position));
        }

        ReportedSpeed = 0f;
        return new DriveStep(Facing: facing, Distance: 0f, Speed: 0f, MoveFacing: facing);
    }

    /// <summary>
    /// A combat-camera leader with no keys, no motion state, no queued
    /// actions and no dialog animation turns toward a party focus that is
    /// living and hostile by faction. Returns the new facing, or null
    /// when no turn applies.
    /// </summary>
    public float? HostileFocusTurn(
        GameWorld world,
        CreatureObject leader,
        Vector2 input,
        bool combatCamera,
        bool walkingPath,
        float facing,
        float dt)
    {
        // Any key, motion state, path walk or frozen turning leaves facing to other code.
        if (!combatCamera || input != Vector2.Zero || Active || walkingPath
            || VisualTurning.Frozen(leader))
        {
            return null;
        }

        if (leader.PartyFocus is not CreatureObject focus || focus.Destroyed
            || !Factions.IsEnemy(world, leader, focus))
        {
            return null;
        }

        if (leader.Actions.Count > 0
            || leader.PlaysDialogAnimation(world))
        {
            return null;
        }

        Vector2 delta = new(
            focus.Position.X - leader.Position.X,
            focus.Position.Y - leader.Position.Y);
        TurnStep turn = VisualTurning.CombatStep(
            facing, delta, MathF.Min(dt, MaxFrame) * 1000f);
        return turn.Side != 0 ? turn.Facing : null;
    }

    /// <summary>
    /// The unit ground-plane direction of a facing — the inverse of
    /// <see cref="GameGeometry.FacingOf"/>.
    /// </summary>
    private static Vector2 Facing(float facing) =>
        new(-MathF.Sin(facing), MathF.Cos(facing));

    /// <summary>
    /// Float remainder onto (-pi, pi].
    /// </summary>
    private static float WrapRadians(float a)
    {
        // The remainder keeps the sign of the input, so the two corrections cover both ends; a
        // result of exactly -pi moves to pi.
        a %= 2f * MathF.PI;
        if (a > MathF.PI)
        {
            a -= 2f * MathF.PI;
        }
        else if (a <= -MathF.PI)
        {
            a += 2f * MathF.PI;
        }

        return a;
    }

    private static float NormalizeRadians(float a) =>
        NormalizeDegrees(a * (180f / MathF.PI)) * (MathF.PI / 180f);

    /// <summary>
    /// The iteration commits when its displacement is nonzero and the
    /// carried speed is finite and exceeds the move gate.
    /// </summary>
    private static bool Moves(Vector2 displacement, Vector2 velocity, float gate)
    {
        float speed = velocity.Length();
        return displacement != Vector2.Zero && float.IsFinite(speed)
            && speed > gate;
    }

    /// <summary>
    /// One fixed-rate turning step: the shortest delta beyond the
    /// close-enough threshold closed by the speed-scaled rate, clamped
    /// to what is left. Done here rather than through the script
    /// dispatch, which has no fixed-rate turn.
    /// </summary>
    private static float Turn(float facing, float wanted, float rate, float dt)
    {
        float from = NormalizeDegrees(facing * (180f / MathF.PI));
        float delta;
        float direction;
        // Crossing the 0/360 seam flips direction, so from 350 to 10 turns positive by 20 degrees.
        if (wanted > from)
        {
            delta = wanted - from;
            direction = delta <= 180f ? 1f : -1f;
        }
        else
        {
            delta = from - wanted;
            direction = delta <= 180f ? -1f : 1f;
        }

        if (delta > 180f)
        {
            delta = 360f - delta;
        }

        if (delta <= TurnGateSpeed)
        {
            return facing;
        }

        // The clamp stops the step at the target, preventing overshoot and oscillation around it.
        float step = Math.Clamp(rate * dt * direction, -delta, delta);
        return NormalizeDegrees(from + step) * (MathF.PI / 180f);
    }

    /// <summary>
    /// Splits a step into segments so that no segment's
    /// <c>acceleration / maxSpeed * dt</c> exceeds
    /// <see cref="MaxStepStiffness"/>, ramping the input linearly across
    /// them. Returns the velocity and the summed displacement.
    /// </summary>
    private (Vector2 v, Vector2 u) IntegrateFrame(
        Vector2 v, Vector2 uFrom, Vector2 uTo, DriveParameters drive, float dt)
    {
        // Segments bound the damping times step; acceleration 50 at speed 5.4 over one tick gives
        // about 0.31, a single segment.
        int segments = Math.Max(
            1, (int)MathF.Ceiling(drive.Acceleration / drive.MaxSpeed * dt / MaxStepStiffness));
        if (segments == 1)
        {
            return Integrate(v, uFrom, uTo, drive, dt);
        }

        Vector2 onPath = Vector2.Zero;
        for (int i = 0; i < segments; i++)
        {
            (Vector2 next, Vector2 moved) = Integrate(
                v,
                Vector2.Lerp(uFrom, uTo, (float)i / segments),
                Vector2.Lerp(uFrom, uTo, (float)(i + 1) / segments),
                drive,
                dt / segments);
            v = next;
            onPath += moved;
        }

        return (v, onPath);
    }

    /// <summary>
    /// One planar integration step of the drive, with the input ramped
    /// from <paramref name="uFrom"/> to <paramref name="uTo"/>. Returns
    /// the velocity and the displacement over the step.
    /// </summary>
    public static (Vector2 v, Vector2 u) Integrate(
        Vector2 v, Vector2 uFrom, Vector2 uTo, DriveParameters drive, float dt)
    {
        (System.Numerics.Vector3 value, System.Numerics.Vector3 onPath) = Integrate(
            new Vector3(v, 0f), new Vector3(uFrom, 0f), new Vector3(uTo, 0f),
            drive.Acceleration, drive.MaxSpeed, dt);
        return (new Vector2(value.X, value.Y), new Vector2(onPath.X, onPath.Y));
    }

    /// <summary>
    /// A fourth-order Runge–Kutta step of
    /// <c>dv/dt = acceleration * u - (acceleration / maxSpeed) * v</c>,
    /// with the input at its midpoint for the two middle stages. The
    /// second value is the step's displacement, weighted from the same
    /// stage velocities.
    /// </summary>
    public static (Vector3 value, Vector3 onPath) Integrate(
        Vector3 v, Vector3 uFrom, Vector3 uTo, float acceleration, float maxSpeed, float dt)
    {
        // Steady state is v = maxSpeed times u, where the two terms cancel.
        float damping = acceleration / maxSpeed;
        Vector3 Derivative(Vector3 velocity, Vector3 u) => acceleration * u - damping * velocity;

        Vector3 uMid = (uFrom + uTo) / 2f;
        Vector3 k1 = Derivative(v, uFrom);
        Vector3 v2 = v + k1 * (dt / 2f);
        Vector3 k2 = Derivative(v2, uMid);
        Vector3 v3 = v + k2 * (dt / 2f);
        Vector3 k3 = Derivative(v3, uMid);
        Vector3 v4 = v + k3 * dt;
        Vector3 k4 = Derivative(v4, uTo);

        return (
            v + (k1 + 2f * k2 + 2f * k3 + k4) * (dt / 6f),
            (v + 2f * v2 + 2f * v3 + v4) * (dt / 6f));
    }

    /// <summary>
    /// The move state's clip by speed: idle when not moving, run above
    /// <see cref="RunFraction"/> of the top speed, walk otherwise.
    ///
    /// <paramref name="stealth"/> caps the speed at the walk clip's speed
    /// before the choice.
    /// </summary>
    public static MovementClip ClipFor(float speed, DriveParameters drive, bool stealth = false)
    {
        speed = ClipSpeed(speed, drive, stealth);
        // Zero or negative speed is idle; exactly 0.6 of top speed still walks.
        return speed <= 0f ? MovementClip.Idle
            : speed > RunFraction * drive.MaxSpeed ? MovementClip.Run
            : MovementClip.Walk;
    }

    /// <summary>
    /// The speed the clip choice uses; stealth caps it at the walk speed.
    /// </summary>
    public static float ClipSpeed(float speed, DriveParameters drive, bool stealth) =>
        stealth ? MathF.Min(speed, drive.AnimWalk) : speed;

    /// <summary>
    /// The playback rate that matches a walk or run clip to the movement
    /// speed, from the clip's animation speed in the drive row. Other
    /// clips play at the normal rate.
    /// </summary>
    public static float ClipPlaybackRateFromClipLength(
        MovementClip clip, float speed, float clipLength, DriveParameters drive) => clip switch
        {
            MovementClip.Walk => speed * clipLength / drive.AnimWalk,
            MovementClip.Run => speed * clipLength / drive.AnimRun,
            _ => 1f,
        };

    /// <summary>
    /// A planar direction's heading in degrees on [0, 360); zero for no
    /// direction.
    /// </summary>
    public static float HeadingDegrees(Vector2 direction) =>
        direction == Vector2.Zero ? 0f
            : NormalizeDegrees(GameGeometry.FacingOf(direction) * (180f / MathF.PI));

    /// <summary>
    /// Planar input rotated by the camera's heading, so forward follows
    /// the camera and strafe is perpendicular to it.
    /// </summary>
    public static Vector2 Rotate(Vector2 input, float heading)
    {
        float sin = MathF.Sin(heading);
        float cos = MathF.Cos(heading);
        return new Vector2(
            input.X * cos - input.Y * sin,
            input.X * sin + input.Y * cos);
    }

    private static float NormalizeDegrees(float degrees)
    {
        degrees %= 360f;
        if (degrees < 0f)
        {
            degrees += 360f;
        }

        // Float remainder of a value just below zero can round up to 360, which is folded to zero.
        return degrees >= 360f ? 0f : degrees;
    }
}
