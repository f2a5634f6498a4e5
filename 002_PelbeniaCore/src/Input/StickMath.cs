using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Input;

/// <summary>
/// The pieces of keyboard, mouse, and gamepad arithmetic that depend only on their own
/// inputs.
/// </summary>
public static class StickMath {
    /// The pad's default dead zone: one quarter of the stick's travel.
    public const float DefaultDeadZone = 0.25f;

    /// The fraction of the stick's travel past which it reads as a camera tilt.
    public const float TiltThreshold = 0.8f;

    /// <summary>
    /// One stick axis after the dead zone. Below or at the dead zone the axis reads 0, and
    /// beyond it the value is rescaled so that full deflection reads plus or minus 1. Each
    /// axis is scaled on its own. NaN reads 0.
    /// </summary>
    public static float Axis(float raw, float deadZone = DefaultDeadZone)
    {
        // The upper clamp keeps 1 - deadZone from reaching 0 in the rescale below.
        deadZone = Math.Clamp(deadZone, 0f, 0.95f);
        float magnitude = MathF.Abs(raw);
        // The NaN test is needed because a NaN compares false with the dead zone and would carry
        // into the result.
        if (magnitude <= deadZone || float.IsNaN(raw)) return 0f;
        // With dead zone 0.25 a raw 0.625 reads (0.625 - 0.25) / 0.75 = 0.5.
        var value = MathF.Min(1f, (magnitude - deadZone) / (1f - deadZone));
        return raw < 0 ? -value : value;
    }

    /// <summary>The dead zone the settings ask for, as a fraction of one.</summary>
    public static float DeadZoneOf(GameOptions? options)
        => (options?.Pelbenia.PadDeadZonePercent ?? 25) * 0.01f;

    /// <summary>
    /// One stick axis as a camera tilt. The threshold is rescaled over the travel past the
    /// dead zone; inside it the tilt is zero, and beyond it the part past the threshold is
    /// scaled to full at the rim. A non-finite input reads 0.
    /// </summary>
    public static float TiltAxis(float y, float deadZone = DefaultDeadZone)
    {
        if (!float.IsFinite(y)) return 0f;
        deadZone = Math.Clamp(deadZone, 0f, 0.95f);
        // The threshold moves into post-dead-zone units: with dead zone 0.25, (0.8 - 0.25) / 0.75
        // ≈ 0.733, so a reading of about 0.867 gives half tilt.
        float above = MathF.Max(0f, (TiltThreshold - deadZone) / (1f - deadZone));
        // The input is expected to have had its dead zone already applied by Axis.
        float after = (MathF.Abs(y) - above) / (1f - above);
        if (after <= 0f) return 0f;
        after = MathF.Min(1f, after);
        return y < 0 ? -after : after;
    }

    /// <summary>Adds an axis to a running sum, clamped to the two rims.</summary>
    public static float Sum(float sum, float axis) => Math.Clamp(sum + axis, -1f, 1f);

    /// <summary>
    /// The upward tilt from a down-positive reading, flipped when the Y axis is reversed.
    /// </summary>
    public static float TiltUp(float downPositive, bool reverseYAxis)
        => reverseYAxis ? downPositive : -downPositive;

    /// <summary>The pad counterpart: the reading is negated to point up, unless the
    /// setting asks to invert it.</summary>
    public static float PadTiltUp(float downPositive, bool invert)
        => invert ? downPositive : -downPositive;
}
