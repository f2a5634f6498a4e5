using System;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Turns the emitter's continuous clock into the whole 30 Hz ticks it owes.
/// </summary>
public static class EmitterClock
{
    /// <summary>Callback ticks per second.</summary>
    public const int Rate = 30;

    /// <summary>Seconds per tick: 0.033333335 in floats.</summary>
    public const float FrameTime = 1f / Rate;

    /// <summary>
    /// Absorbs the float rounding that a frame-aligned interval accrues.
    /// </summary>
    private const double Slack = 1e-4;

    /// <summary>Advances the clock and returns how many whole ticks it now owes.</summary>
    public static int Ticks(ref double clock, float dt)
    {
        if (dt > 0f)
            clock += dt;

        // The 1e-7 nudge lets a clock just below a tick boundary from float rounding still count
        // it.
        int ticks = (int)Math.Floor((clock + 1e-7) * Rate);
        if (ticks <= 0)
            return 0;

        // Only whole ticks are removed; the fraction carries to the next call.
        clock = Math.Max(0d, clock - ticks / (double)Rate);
        return ticks;
    }

    /// <summary>
    /// How many callbacks a timer of this period takes to fire (at least one).
    /// </summary>
    public static int FramesToReach(float period)
        => Math.Max(1, (int)Math.Ceiling(Rate * (double)period - Slack));

    /// <summary>Callbacks after which a clock of this period has passed.</summary>
    public static int FramesToPass(float period)
        => Math.Max(1, (int)Math.Floor(Rate * (double)period + Slack) + 1);

    /// <summary>
    /// Particles born over <paramref name="frames"/> callbacks at this rate,
    /// modulo the whole rate plus one.
    /// </summary>
    public static int BurstCount(float rate, int frames)
    {
        if (rate <= 0f)
            return 0;
        // Rate 10 over 3 frames gives 1; the modulo by rate+1 caps the result below rate+1.
        return (int)Math.Floor(rate * (double)frames / Rate + Slack) % ((int)rate + 1);
    }

    /// <summary>
    /// Counts <paramref name="ticks"/> callbacks on a timer needing
    /// <paramref name="needed"/> of them per pass; returns whether it fired.
    /// </summary>
    public static bool Count(ref int frames, int ticks, int needed)
    {
        bool fired = false;
        for (int i = 0; i < ticks; i++)
            if (++frames >= needed)
            {
                fired = true;
                // Resume at zero.
                frames = 0;
            }

        return fired;
    }

    /// <summary>Decay factor over <paramref name="dt"/> seconds, 0.96666664 per tick.</summary>
    public static float InheritedDecay(float dt) => MathF.Pow(0.96666664f, Rate * dt);

    /// <summary>
    /// Time left until the next tick for a clock holding this remainder.
    /// </summary>
    public static float UntilNextFrame(double remainder)
        => (float)Math.Max(0d, FrameTime - remainder);

    /// <summary>
    /// Step to simulate this sample. While a hold is pending the time is
    /// collected and nothing is returned; once the hold runs out the
    /// collected time is returned at once.
    /// </summary>
    public static float InheritedStep(ref float hold, ref float held, float dt)
    {
        if (hold <= 0f)
            return dt;
        hold -= dt;
        held += dt;
        // The small tolerance lets float drift end the hold instead of leaving a tiny leftover.
        if (hold > 0.000001f)
            return 0f;
        float step = held;
        hold = 0f;
        held = 0f;
        return step;
    }
}
