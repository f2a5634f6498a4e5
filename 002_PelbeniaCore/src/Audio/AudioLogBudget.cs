using System;

namespace Pelbenia.Core.Audio;

/// <summary>
/// What one line from an episode is.
/// </summary>
public enum AudioFaultLine
{
    None,
    Start,
    Continuing,
    End,
}

/// <summary>
/// One bad state from its first line to its end, at most one line a minute
/// while it lasts and no more than five starts at once, refilled at one a minute.
///
/// <c>confirmMs</c> holds a line back until the state has held that
/// long, and drops the episode without a line if it clears before then.
/// An episode that has already been confirmed is never touched here.
/// </summary>
public sealed class AudioFaultEpisodes
{
    private const double StartsPerMinute = 5;

    private readonly double _confirmMs;
    private double _lastReminder;

    public AudioFaultEpisodes(string kind, double confirmMs = 0)
    {
        Kind = kind;
        _confirmMs = confirmMs;
    }

    public string Kind { get; }
    public bool InEpisode { get; private set; }
    public bool Silent { get; private set; }
    public double EpisodeStart { get; private set; }
    public int Count { get; private set; }
    public double Worst { get; private set; }

    /// <summary>How many starts the allowance passed over, for the end line.</summary>
    public int Suppressed { get; private set; }

    /// <summary>Read and clear, for a line that wants to say how much was not logged.</summary>
    public int TakeSuppressed()
    {
        int n = Suppressed;
        Suppressed = 0;
        return n;
    }

    public AudioFaultLine Observe(double nowMs, bool fault, double value = 0)
    {
        // The allowance is refilled on every call, clear frames included, so time spent without
        // faults still earns back starts.
        Refill(nowMs);
        if (fault)
        {
            // This marks the first fault frame of an unbroken run; the first clear frame resets
            // it.
            if (double.IsNaN(_activeSince))
            {
                _activeSince = nowMs;
                if (!InEpisode)
                {
                    Count = 0;
                    Worst = 0;
                }
            }
            _lastFault = nowMs;
            if (InEpisode)
            {
                Count++;
                Worst = Math.Max(Worst, value);
                // A silent episode never reminds, so its reminders do not escape the start
                // allowance.
                if (!Silent && nowMs - _lastReminder >= 60000)
                {
                    _lastReminder = nowMs;
                    return AudioFaultLine.Continuing;
                }
                return AudioFaultLine.None;
            }
            // Faults within the confirm window are counted and their worst value kept, but produce
            // no line.
            if (nowMs - _activeSince < _confirmMs)
            {
                Worst = Count == 0 ? value : Math.Max(Worst, value);
                Count++;
                return AudioFaultLine.None;
            }
            InEpisode = true;
            // Dated to when the state started, not to when it was believed.
            EpisodeStart = _activeSince;
            // With a confirm window, the earlier frames are kept in the count. With confirmMs 200
            // and faults at 0, 100 and 200 ms, Count is 3 at confirmation.
            Count = _confirmMs > 0 ? Count + 1 : 1;
            Worst = _confirmMs > 0 ? Math.Max(Worst, value) : value;
            _lastReminder = nowMs;
            // At most five starts can be logged in a burst, then one a minute after that.
            if (_tokens >= 1)
            {
                _tokens -= 1;
                Silent = false;
                return AudioFaultLine.Start;
            }
            // An episode without an allowance stays silent to its end, so it gets neither
            // reminders nor an end line.
            Silent = true;
            Suppressed++;
            return AudioFaultLine.None;
        }
        // Cleared even inside the grace window below, so a fault after a clear frame restarts the
        // confirm timer, even though an open episode counts it directly.
        _activeSince = double.NaN;
        if (!InEpisode)
        {
            // A short-lived state that clears before it is confirmed is dropped
            // without a line.
            Count = 0;
            Worst = 0;
            return AudioFaultLine.None;
        }
        // A fault re-detected within five seconds of its own last frame is the
        // same fault for the episode's purposes, so the episode does not end yet.
        if (nowMs - _lastFault < 5000)
        {
            return AudioFaultLine.None;
        }
        InEpisode = false;
        return Silent ? AudioFaultLine.None : AudioFaultLine.End;
    }

    /// <summary>
    /// For the end line, from the episode's start to the last fault actually
    /// observed, so the line can say how long the state lasted.
    /// </summary>
    public double Duration => double.IsNaN(_lastFault) ? 0 : _lastFault - EpisodeStart;

    private double _activeSince = double.NaN;
    private double _lastFault = double.NaN;
    private double _tokens = StartsPerMinute;
    private double _tokensAt = double.NaN;

    private void Refill(double nowMs)
    {
        if (double.IsNaN(_tokensAt))
        {
            _tokensAt = nowMs;
            return;
        }
        // 30 000 ms since the last call adds half a start, and the total is capped at five.
        _tokens = Math.Min(StartsPerMinute, _tokens + (nowMs - _tokensAt) / 60000);
        _tokensAt = nowMs;
    }
}
