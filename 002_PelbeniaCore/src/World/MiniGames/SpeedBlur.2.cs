namespace Pelbenia.Core.World.MiniGames;

using Pelbenia.Core.Game;

/// <summary>
/// The speed overlays: how the history texture fades, how long the capture is
/// exposed, and which blur passes each mode draws.
/// </summary>
public static class SpeedBlur
{
    /// <summary>The per-second fade: <c>ratio^(30 * dt)</c>.</summary>
    public const float Rate = 30.0f;

    /// <summary>Exposure in seconds once the ratio saturates.</summary>
    public const float Shutter = 0.02f;

    /// <summary>Where the shutter saturates.</summary>
    public const float FullRatio = 0.25f;

    /// <summary>Retained fraction for a frame of length <paramref name="dt"/>.</summary>
    public static float HistoryWeight(float ratio, float dt)
    {
        // The clamp keeps Pow off negative bases and pins the result to 0..1; both ends pass
        // through unchanged, so ratio 0 drops all history and ratio 1 keeps it whatever dt is.
        ratio = Math.Clamp(ratio, 0.0f, 1.0f);
        return ratio <= 0.0f || ratio >= 1.0f ? ratio : MathF.Pow(ratio, Rate * MathF.Max(dt, 0.0f));
    }

    /// <summary>
    /// Folds one frame into the history texture.
    /// </summary>
    public static (float Scale, float Fresh) HistoryUpdate(float ratio, float dt)
    {
        ratio = Math.Clamp(ratio, 0.0f, 1.0f);
        float k = HistoryWeight(ratio, dt);

        // At full ratio the history is kept as it is.
        if (ratio >= 0.999f)
        {
            return (1.0f, 0.0f);
        }

        // Example: ratio 0.5 and dt 1/30 give k 0.5, so fresh is 1 and the second term is 0. A
        // longer frame at the same ratio gives k below 0.5 and a scale above 1, with the second
        // term going negative.
        float fresh = (1.0f - k) / (1.0f - ratio);
        return (fresh, k - (fresh * ratio));
    }

    /// <summary>
    /// The capture exposure the ratio drives: the full <see cref="Shutter"/> at
    /// <see cref="FullRatio"/> and above, scaled linearly below it.
    /// </summary>
    public static float ExposureSeconds(float ratio)
        => Shutter * Math.Clamp(ratio / FullRatio, 0.0f, 1.0f);

    /// <summary>
    /// An unknown mode yields default, which draws no pass. In the Pelbenia mode a race swaps the
    /// feedback passes for motion blur alone.
    /// </summary>
    public static SpeedBlurPasses Passes(SpeedBlurMode mode, bool race) => mode switch
    {
        SpeedBlurMode.Original => new(Feedback: true, ScaledHistory: false, MotionBlur: false),
        SpeedBlurMode.Pelbenia => race
            ? new SpeedBlurPasses(Feedback: false, ScaledHistory: false, MotionBlur: true)
            : new SpeedBlurPasses(Feedback: true, ScaledHistory: true, MotionBlur: false),
        _ => default,
    };

    /// <summary>
    /// Which passes run this frame: none unless requested, and none without a
    /// frame buffer to smear.
    /// </summary>
    public static SpeedBlurPasses Drawn(bool requested, bool race, SpeedBlurMode forceSpeed, bool frameBuffer)
        => requested && frameBuffer ? Passes(forceSpeed, race) : default;
}

/// <summary>The blur passes drawn in one frame.</summary>
public readonly record struct SpeedBlurPasses(bool Feedback, bool ScaledHistory, bool MotionBlur);
