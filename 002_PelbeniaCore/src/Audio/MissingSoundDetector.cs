using System;

namespace Pelbenia.Core.Audio;

/// <summary>
/// Detects the mixer's fetch deficit running away from a slowly settling
/// baseline: growth past the baseline that reaches <see cref="TripMs"/> is
/// reported and taken as the new baseline.
/// </summary>
public sealed class MissingSoundDetector
{
    private double? _baseline;
    private double _lastMs = double.NaN;

    /// <summary>How fast the baseline follows the deficit, in milliseconds
    /// per second of wall clock.</summary>
    private const double SettleMsPerS = 1.0;

    /// <summary>Growth past the baseline, in milliseconds, that is reported.</summary>
    private const double TripMs = 25;

    /// <summary>Returns the deficit growth past the settled baseline, in
    /// milliseconds, once it reaches <see cref="TripMs"/>; zero otherwise.
    /// Feed per frame, of a sound frame only.</summary>
    public double Observe(double nowMs, double deficitMs)
    {
        // The first sample only sets the baseline and never reports.
        if (_baseline is not double baseline)
        {
            _baseline = deficitMs;
            _lastMs = nowMs;
            return 0;
        }
        // A clock that goes backwards moves the baseline by nothing.
        double dt = Math.Max(0, (nowMs - _lastMs) / 1000);
        _lastMs = nowMs;
        double hold = SettleMsPerS * dt;
        if (deficitMs <= baseline)
        {
            // With the deficit below the baseline, the baseline sinks toward it by at most 1 ms
            // per wall second.
            _baseline -= Math.Min(baseline - deficitMs, hold);
            return 0;
        }

        double excess = deficitMs - baseline;
        // For example, a baseline of 10 and a deficit of 40 give an excess of 30, which is
        // reported, and 40 becomes the new baseline.
        if (excess >= TripMs)
        {
            _baseline = deficitMs;
            return excess;
        }
        // Growth under the trip is absorbed at most 1 ms per second, so only a sudden jump is
        // reported, never a slow creep.
        _baseline += Math.Min(excess, hold);
        return 0;
    }

    /// <summary>Drops the baseline: the next frame re-establishes it rather
    /// than measuring growth from the old one.</summary>
    public void Reset() => _baseline = null;
}
