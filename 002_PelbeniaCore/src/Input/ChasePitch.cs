using Pelbenia.Core.Game;

namespace Pelbenia.Core.Input;

/// <summary>
/// The camera pitch with a player tilt on top of it.
///
/// A held tilt accumulates within the pitch's limits. Once released it waits
/// <see cref="SpringDelay"/> seconds and then eases back to zero over
/// <see cref="SpringSeconds"/>. In combat a held or waiting tilt starts easing at once.
/// </summary>
public struct ChasePitch {
    /// Degrees of tilt a second at full input.
    public const float TiltSpeed = 50f;
    /// The least room the tilt is given on either side.
    public const float TiltRange = 10f;
    /// Seconds after release before the ease starts.
    public const float SpringDelay = 1f;

    /// Seconds the ease back to zero takes.
    public const float SpringSeconds = 0.5f;

    private float _offset;
    private float _tilt;
    private Phase _phase;
    private float _timer;
    private float _returnFrom;

    public readonly float Tilt => _tilt;
    public readonly float Offset => _offset;

    /// Whether the tilt is being held.
    public readonly bool Held => _phase == Phase.Held;

    // Anchors the offset at the given pitch and clears the tilt.
    public void Fresh(float stylePitch) {
        _offset = stylePitch;
        _tilt = 0f;
        _phase = Phase.Rest;
        _timer = 0f;
    }

    // Holds the tilt while the input is non-zero, outside combat.
    public float Update(
        GameKind game, float pitch, float tiltUp, float tiltDown, float input, float dt)
        => Update(game, pitch, tiltUp, tiltDown, input, 0f, !(input == 0f), false, dt);

    /// <param name="game">On TSL the pitch is built from the kept offset, clamped to the
    /// tilt limits; otherwise <paramref name="pitch"/> is used as given.</param>
    /// <param name="rate">The tilt input, scaled by <see cref="TiltSpeed"/> a second.</param>
    /// <param name="degrees">Degrees added to the tilt at once.</param>
    public float Update(
        GameKind game, float pitch, float tiltUp, float tiltDown,
        float rate, float degrees, bool held, bool combat, float dt) {
        float absolute;
        float low, high;
        if (game == GameKind.TSL) {
            // On TSL the kept offset is held inside [-tiltUp, tiltDown] before the pitch is built
            // around 90 degrees.
            _offset = MathF.Min(MathF.Max(_offset, -tiltUp),
                          tiltDown);
            absolute = 90f + _offset;
            low = 90f + (-tiltUp <= tiltDown
                ? -tiltUp : tiltDown);
            high = 90f + tiltDown;
        } else {
            absolute = pitch;
            bool both = tiltUp >= 0f && tiltDown >= 0f;
            low = both ? pitch - tiltDown : pitch;
            high = both ? pitch + tiltUp : pitch;
        }
        // The limits never shrink below TiltRange on either side, even when the given bounds are
        // tighter or inverted.
        float below = MathF.Max(TiltRange,
            absolute - low), above = MathF.Max(TiltRange,
            high - absolute);

        // A non-finite input would carry into every later term.
        if (!float.IsFinite(dt) || dt < 0f) dt = 0f;
        if (!float.IsFinite(rate)) rate = 0f;
        if (!float.IsFinite(degrees)) degrees = 0f;

        if (combat) {
            // Combat lets go of the tilt at once.
            if (_phase is Phase.Held or Phase.Waiting)
                BeginEase();
        } else {
            // A held tilt accumulates toward the limits.
            if (held) {
                // Entering the held phase resets the timer, so a release always waits a full
                // SpringDelay from then.
                if (_phase != Phase.Held) {
                    _phase = Phase.Held;
                    _timer = 0f;
                }
                _timer += dt;
                _tilt = System.Math.Clamp(_tilt + TiltSpeed * rate * dt + degrees, -below, above);
                // A held tilt returns early, so no wait or ease runs in the same frame.
                return absolute + _tilt;
            }

            // Released, the wait before the ease begins.
            if (_phase == Phase.Held) _phase = Phase.Waiting;
        }

        if (_phase == Phase.Waiting)
        {
            float waitedBefore = _timer;
            _timer += dt;
            // The waiting frame's time is used up here; only the overflow past the delay is passed
            // on to the ease.
            dt = 0f;
            if (_timer >= SpringDelay)
            {
                // The part of this frame past the delay goes to the ease.
                dt = _timer - System.Math.Max(waitedBefore, SpringDelay);
                BeginEase();
            }
        }

        if (_phase == Phase.Easing) {
            _timer += dt;
            float u = _timer / SpringSeconds;
            if (u >= 1f) {
                _tilt = 0f;
                _phase = Phase.Rest;
            } else {
                // Smoothstep ease: at u 0.5 the tilt is half of where it started, with no jump at
                // either end.
                _tilt = _returnFrom * (1f - u * u * (3f - 2f * u));
            }
        }

        // Clamped again because the limits may have narrowed since the tilt was set.
        _tilt = System.Math.Clamp(_tilt, -below, above);
        return absolute + _tilt;
    }

    // Starts the ease from the tilt the pitch wears now.
    private void BeginEase() {
        _returnFrom = _tilt;
        _timer = 0f;
        // A tilt already home needs no ease.
        _phase = _tilt == 0f ? Phase.Rest : Phase.Easing;
    }

    // Where the tilt is between being held and easing home.
    private enum Phase : byte
    {
        // No tilt, and none wanted
        Rest = 0,
        // The control is held, the tilt accumulates toward the limit
        Held = 1,
        // Released, counting toward the ease, no ease yet
        Waiting = 2,
        // Easing back toward no tilt
        Easing = 3,
    }
}
