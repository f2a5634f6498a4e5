namespace Pelbenia.Core.World.MiniGames;

using Pelbenia.Core.Game;

/// <summary>A short shutter, never a fixed accumulator.</summary>
public static class SpeedBlur
{
    /// <summary>Frames per second.</summary>
    public const float Rate = 30f;

    /// <summary>Seconds of exposure when completely saturated.</summary>
    public const float Shutter = 0.02f;

    /// <summary>Full exposure is reached at a quarter of maximum speed.</summary>
    public const float FullRatio = 0.25f;

    /// <summary>The framerate-independent feedback factor.</summary>
    public static float HistoryWeight(float ratio, float dt)
    {
        ratio = Math.Clamp(ratio, 0f, 1f);
        // At dt = 1/30 the weight equals the ratio, and at dt = 1/60 a ratio of 0.5 gives 0.707.
        // For a ratio strictly between zero and one, a zero or negative dt gives weight one.
        return ratio is <= 0f or >= 1f ? ratio : MathF.Pow(ratio, Rate * MathF.Max(dt, 0f));
    }

    /// <summary>Slope and offset of the history update; a ratio of one keeps the history unchanged.</summary>
    public static (float, float) HistoryUpdate(float ratio, float dt)
    {
        ratio = Math.Clamp(ratio, 0f, 1f);
        float weight = HistoryWeight(ratio, dt);
        // Near one, the divide by (1 - ratio) would blow up.
        if (ratio >= 0.999f)
        {
            return (1f, 0f);
        }
        // The slope and offset map one to one and the ratio to the weight. Ratio 0.5 at dt 1/60
        // gives weight 0.707, slope 0.586 and offset 0.414.
        float slope = (1f - weight) / (1f - ratio);
        return (slope, weight - slope * ratio);
    }

    /// <summary>
    /// The exposure rises linearly up to FullRatio: a ratio of 0.125 gives 0.01 s, and 0.25 or more
    /// gives the full 0.02 s.
    /// </summary>
    public static float ExposureSeconds(float ratio) =>
        Shutter * Math.Clamp(ratio / FullRatio, 0f, 1f);

    /// <summary>Original uses feedback only; Pelbenia uses a scaled feedback copy outside a race and motion blur in a race.</summary>
    public static SpeedBlurPasses Passes(SpeedBlurMode mode, bool race) => mode switch
    {
        SpeedBlurMode.Original => new SpeedBlurPasses(Feedback: true, ScaledHistory: false, MotionBlur: false),
        SpeedBlurMode.Pelbenia when race => new SpeedBlurPasses(Feedback: false, ScaledHistory: false, MotionBlur: true),
        SpeedBlurMode.Pelbenia => new SpeedBlurPasses(Feedback: true, ScaledHistory: true, MotionBlur: false),
        _ => default,
    };

    /// <summary>Nothing is drawn unless the effect is requested and a frame buffer is available.</summary>
    public static SpeedBlurPasses Drawn(bool requested, bool race, SpeedBlurMode forceSpeed, bool frameBuffer) =>
        requested && frameBuffer ? Passes(forceSpeed, race) : default;
}

public readonly record struct SpeedBlurPasses(bool Feedback, bool ScaledHistory, bool MotionBlur);
