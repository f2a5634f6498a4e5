/*
 * Converts between 30 Hz tick counts, milliseconds and seconds, keeping tick-to-millisecond math
 * in integers so rounding stays exact.
 */
namespace Pelbenia.Core.World;

/// <remarks>
/// Fixed 30 Hz frame grid arithmetic: widening before the multiply and flooring
/// against an epsilon.
/// </remarks>
public static class ReferenceFrameGrid
{
    private const long RateInt = 30L;

    public const double Rate = 30.0;

    public const float TickMs = 1000.0f / (float)Rate;

    private const double Slack = 1e-3;

    public static long ElapsedMs(long ticks)
        => ticks * 1000L / RateInt;

    public static long Ms(double seconds)
        => (long)(seconds * 1000.0);

    /// <summary>
    /// This is ceiling division: 100 ms gives (3000 + 999) / 1000 = 3 ticks.
    /// </summary>
    public static int TicksAtLeast(long ms)
        => ms <= 0 ? 0 : (int)((ms * RateInt + 999L) / 1000L);

    public static int TicksMoreThan(long ms)
        => ms < 0 ? 0 : TicksAtLeast(ms + 1L);

    public static double Seconds(long ticks)
        => ticks / Rate;

    /// <summary>
    /// The slack lets a time just under a tick boundary from float error still count that tick.
    /// </summary>
    public static long TicksSince(double start, double now)
        => (long)Math.Floor((now - start) * Rate + Slack);

    public static bool Reached(double now, double due)
        => now >= due - Slack / Rate;

    /// <summary>
    /// Ticks alternate between 33 and 34 whole milliseconds: index 0 gives 33, and index 2 gives
    /// 100 - 66 = 34, so three ticks total exactly 100.
    /// </summary>
    public static float TickMsAt(long index)
        => (index + 1) * 1000L / RateInt - index * 1000L / RateInt;
}
