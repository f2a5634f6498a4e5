using System;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// A frame clock that reports the scaled time since the previous call: 0 on the first call and
/// while paused. The recorded time moves on with every call, paused or not.
/// </summary>
public sealed class PausableFrameClock
{
    private double? _last;

    /// <summary>The usable dt for this frame: 0 while paused and on the first frame.</summary>
    public double Tick(double nowSeconds, double timeScale, bool paused)
    {
        // A clock moving backwards gives 0 rather than a negative dt.
        double dt = _last is double last ? Math.Max(0, nowSeconds - last) : 0;
        _last = nowSeconds; // recorded whether paused or not
        return paused ? 0 : dt * timeScale;
    }
}
