using System.Globalization;

namespace Pelbenia.Core.Game;


/// <summary>
/// The engine's render frame rate limit: the swap interval, the maximized frame rate limit
/// and its unlimited ("-1") and refresh-rate ("0") settings, and the minimized throttle
/// clause of the limiter's maximum frame rate selection. Pure decisions, no platform calls.
/// </summary>
public static class FramePacing
{
    /// <summary>The refresh-rate setting of the frame rate limit.</summary>
    public const int RefreshRateLimit = 0;

    /// <summary>The unlimited setting of the frame rate limit.</summary>
    public const int Unlimited = -1;

    /// <summary>
    /// The refresh-rate fallback: refresh info below one leaves the rate at 60 FPS.
    /// </summary>
    public const int FallbackRefreshRate = 60;

    /// <summary>
    /// The minimized throttle: a minimized window runs at no more than 30 FPS.
    /// </summary>
    public const int MinimizedFps = 30;

    /// <summary>
    /// The rate quantization: the refresh rate rounded to an integer; a reported rate
    /// below one falls back to 60 FPS.
    /// </summary>
    public static int RefreshRate(double reported)
    {
        // The negated comparison also sends NaN to the fallback, because NaN >= 1.0 is false; a
        // plain reported < 1.0 test would let NaN through to the cast.
        if (!(reported >= 1.0))
            return FallbackRefreshRate;
        // Math.Round uses banker's rounding, so 59.94 gives 60, 143.5 gives 144 and 142.5 gives
        // 142.
        return (int)Math.Round(reported);
    }

    /// <summary>
    /// The window's maximum frame rate: with the swap interval on, a cap at or above one
    /// refresh is lifted, and a minimized window is held to the 30 FPS throttle. Zero
    /// means unlimited.
    /// </summary>
    /// <param name="limit">The frame_limit value: 0 refresh rate, -1 unlimited, >0 a cap.</param>
    /// <param name="refreshRate">The quantized monitor refresh rate.</param>
    /// <param name="vsync">Whether the swap interval is on.</param>
    public static int MaxFps(int limit, int refreshRate, bool vsync, WindowActivity activity)
    {
        // This repeats the fallback for callers that pass an unquantized or zero rate, so the
        // vsync comparison below always has a positive refresh.
        if (refreshRate < 1)
            refreshRate = FallbackRefreshRate;
        // The setting 0 means the monitor rate, any negative means unlimited (0), and a positive
        // value is used as the cap.
        var max = limit == RefreshRateLimit ? refreshRate : limit < 0 ? 0 : limit;
        // With vsync on, the swap already limits to the refresh rate, so a cap at or above it is
        // dropped; with a 60 Hz refresh, a cap of 60 or 144 becomes 0, while a cap of 45 stays.
        if (vsync && max >= refreshRate)
            max = 0;
        var minimized = activity == WindowActivity.Minimized ? MinimizedFps : 0;
        // Minimizing only ever lowers the rate: unlimited or 144 becomes 30, but a cap of 20 stays
        // 20.
        if (minimized > 0 && (max == 0 || max > minimized))
            max = minimized;
        return max;
    }

    /// <summary>A human-readable form of the limit setting, for logging.</summary>
    public static string Describe(int limit, int refreshRate) => limit switch
    {
        RefreshRateLimit => $"refresh rate ({refreshRate})",
        < 0 => "unlimited",
        _ => limit.ToString(CultureInfo.InvariantCulture),
    };
}
