using System;
using System.Numerics;

namespace Pelbenia.Core.Input;

/// <summary>
/// Free-look motion: pitch and turn of the camera from mouse and stick.
/// </summary>
public sealed class FreeLookMotion
{
    /// <summary>Pitch rate per unit of stick deflection, in degrees per second.</summary>
    public const float PitchRate = 200f;

    /// <summary>Pitch acceleration and deceleration, in degrees per second squared (symmetric).</summary>
    public const float PitchAcceleration = 500f;

    /// <summary>The mouse's fixed reference frame rate.</summary>
    public const float MouseFrameRate = 30f;

    /// <summary>Current pitch above the horizon, in degrees, clamped by the camera config.</summary>
    public float Pitch { get; private set; }

    /// <summary>Pitch velocity in degrees per second (state, not per-frame scratch).</summary>
    public float PitchVelocity => _pitchVelocity;

    /// <summary>Turn velocity in degrees per second (state, not per-frame scratch).</summary>
    public float TurnVelocity => _turnVelocity;

    /// <summary>
    /// Velocities persist between frames so each axis eases in and coasts out.
    /// </summary>
    private float _pitchVelocity;
    private float _turnVelocity;

    /// <summary>Centres the view and stops both axes dead (entering and leaving free-look).</summary>
    public void Reset()
    {
        Pitch = 0f;
        _pitchVelocity = 0f;
        _turnVelocity = 0f;
    }

    /// <summary>
    /// The facing that points the view from the eye at the creature, so entering free-look keeps
    /// the current view; <paramref name="facing"/> when the two coincide.
    /// </summary>
    public static float EntryFacing(Vector3 eye, Vector3 creature, float facing)
    {
        var dx = creature.X - eye.X;
        var dy = creature.Y - eye.Y;
        // When the eye is within about 1e-4 of the creature horizontally, the direction is
        // undefined, so the current facing is kept.
        if (!(dx * dx + dy * dy > 1e-8f))
        {
            return facing; // degenerate: looking straight at the creature
        }

        // The result is in radians, with zero facing along +Y and positive angles turning towards
        // -X.
        return MathF.Atan2(-dx, dy);
    }

    /// <summary>
    /// <c>CameraTiltSpeed * sensitivity * pixels / 100 / 30</c>.
    /// </summary>
    /// <remarks>
    /// Up is positive; <paramref name="tiltSpeed"/> keeps its sign, so a negative speed inverts the axis.
    /// </remarks>
    public static float MousePitchDegrees(float pixelsUp, float sensitivityFactor, float tiltSpeed)
    {
        // For example, 10 pixels at speed 60 and factor 1 give 60 x 10 / 100 / 30 = 0.2 degrees.
        return tiltSpeed * sensitivityFactor * pixelsUp / 100f / MouseFrameRate;
    }

    /// <summary>
    /// <c>-(RotateSpeed / 30 * 0.5 * pixels * sensitivity / 100)</c>.
    /// </summary>
    /// <remarks>
    /// Sign is positive LEFT. The *0.5 is part of the tuning; do not normalise it out.
    /// </remarks>
    public static float MouseTurnDegrees(float pixelsRight, float sensitivityFactor, float rotateSpeed)
    {
        // For example, 10 pixels right at speed 60 and factor 1 give -(60 / 30 x 0.5 x 10 / 100) =
        // -0.1 degrees, a turn to the right.
        return -(rotateSpeed / MouseFrameRate * 0.5f * pixelsRight * sensitivityFactor / 100f);
    }

    /// <summary>One frame of pitch, with wraparound and the look-up/look-down clamps.</summary>
    /// <param name="dt">Frame delta seconds.</param>
    /// <param name="mouseDegrees">The mouse's contribution this frame, or <c>null</c> for the pad.</param>
    /// <param name="input">Remapped up positive (TiltAdjust applied by the caller).</param>
    /// <param name="lookUp">Maximum look-up angle in degrees (ConfigSettings.CameraTiltLookUp).</param>
    /// <param name="lookDown">Maximum look-down angle in degrees (ConfigSettings.CameraTiltLookDown).</param>
    /// <returns>Pitch above the horizon in degrees.</returns>
    public float UpdatePitch(float dt, float? mouseDegrees, float input, float lookUp, float lookDown)
    {
        // Work on a copy so Pitch is only written once, already wrapped and clamped.
        var pitch = Pitch;

        if (mouseDegrees is { } mouse)
        {
            // The mouse is added directly and stops any stick velocity.
            pitch += mouse;
            _pitchVelocity = 0f;
        }
        else
        {
            // Pitch uses one constant both ways, so easing in and coasting out take the same time.
            pitch += RateIntegrator.Step(ref _pitchVelocity, input, PitchRate, PitchAcceleration, PitchAcceleration, dt);
        }

        // Wraparound.
        if (pitch < -180f)
        {
            // One wrap is enough for any single frame that moves less than 180 degrees.
            pitch += 360f;
        }
        else if (pitch > 180f)
        {
            pitch -= 360f;
        }

        // Clamp. lookDown is compared with its sign flipped.
        Pitch = Math.Clamp(pitch, -MathF.Max(lookDown, 0f), MathF.Max(lookUp, 0f));
        return Pitch;
    }

    /// <summary>
    /// One frame of the shared turn velocity (the caller adds it to <c>CreatureTargetFacingVelocity</c>).
    /// </summary>
    /// <param name="dt">Frame delta seconds.</param>
    /// <param name="input">Positive left.</param>
    /// <param name="dps">Maximum turn speed in degrees per second (a full stick reaches it).</param>
    /// <param name="acceleration">Acceleration in degrees per second squared.</param>
    /// <param name="deceleration">Deceleration in degrees per second squared.</param>
    public float Turn(float dt, float input, float dps, float acceleration, float deceleration)
    {
        // The turn velocity lives here so that it survives between frames, as pitch velocity does.
        return RateIntegrator.Step(ref _turnVelocity, input, dps, acceleration, deceleration, dt);
    }
}
