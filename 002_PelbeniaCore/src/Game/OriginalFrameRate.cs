namespace Pelbenia.Core.Game;

/// <summary>
/// The original title's 30 Hz frame rate, and how a per-frame ease is scaled to it on any frame length.
/// </summary>
public static class OriginalFrameRate
{
    /// <summary>
    /// The original title's frame rate.
    /// </summary>
    public const float Hz = 30f;
    /// <summary>One original frame, in seconds.</summary>
    public const float Frame = 1f / Hz;

    /// <summary>
    /// The share of a CONTINUOUS ease to apply over a frame of <paramref name="dt"/> seconds, given
    /// the per-original-frame share — so the animation moves at 30 FPS whatever rate the screen ticks at.
    /// </summary>
    public static float EaseShare(float perFrame, float dt)
    {
        if (perFrame >= 1f) return 1f;
        if (perFrame <= 0f || dt <= 0f) return 0f;
        // A share p per original frame leaves (1 - p)^frames after that many frames, so dt is
        // counted in original frames. For example, p = 0.5 with dt = 1/60 gives about 0.293, and
        // two such frames leave 0.5, the same as one 30 Hz frame.
        return 1f - MathF.Pow(1f - perFrame, dt * Hz);
    }
}

/// <summary>
/// A fixed-rate tick (30 Hz by default), accumulated from frame deltas.
/// </summary>
public sealed class FixedTickClock
{
    private double _clock;

    public FixedTickClock(double hz = OriginalFrameRate.Hz) => Interval = 1.0 / hz;

    /// <summary>Seconds between ticks.</summary>
    public double Interval { get; }

    /// <summary>How many ticks have come due; the accumulator keeps the remainder for the next call.</summary>
    public int Advance(double dt)
    {
        // A zero or negative delta is ignored, so the accumulator never runs backwards.
        if (dt <= 0) return 0;
        _clock += dt;
        int n = 0;
        // The 1e-9 tolerance lets a sum that rounding leaves just short of Interval still tick.
        // _clock may then go very slightly negative.
        while (_clock >= Interval - 1e-9)
        {
            // Leftovers carry over. For example, dt 0.05 at 30 Hz gives one tick and keeps about
            // 0.0167 s.
            _clock -= Interval;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Seconds accumulated toward the next tick — the remainder <see cref="Advance"/> keeps.
    /// </summary>
    public double Phase => _clock;

    public void Reset() => _clock = 0;
}
