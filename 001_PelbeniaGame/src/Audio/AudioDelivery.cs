using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Watches the audio server hand out its mixes: a thread of its own polls the time since the last mix and counts
/// each new one, the gap before it, and the time past one output period that a late mix left unplayed. The mix's
/// own CPU time is not reachable from here (<see cref="MixLoadMeasured"/> is false), so the log's mix-load fault
/// stays quiet.
/// </summary>
public static class AudioDelivery
{
    /// <summary>What the watch saw since the last <see cref="TakeLogWindow"/>.</summary>
    public readonly record struct DeliveryWindow(
        float MixRate, int Mixes, double MaxGapMs, int LongGaps, double MissingMs,
        double MixCpuMs, double MixWallMs, double MaxMixCpuMs, double DeficitMs);

    private static readonly object Gate = new();
    private static Thread? _thread;
    private static volatile bool _stop;
    private static bool _boosted;
    private static float _mixRate;
    private static double _periodMs;
    private static int _mixes, _longGaps, _totalMixes, _totalLongGaps;
    private static double _maxGapMs, _missingMs, _totalMissingMs, _worstGapMs;

    /// <summary>Whether the mixes' CPU time is measured; it isn't, the engine keeps its mix thread to itself.</summary>
    public static bool MixLoadMeasured => false;

    /// <summary>Starts the watch, once.</summary>
    public static void EnsureWatch()
    {
        lock (Gate)
        {
            if (_thread is not null) return;
            _stop = false;
            _mixRate = AudioServer.GetMixRate();
            // One output period: a gap past two of them is a long one.
            _periodMs = Math.Max(1.0, AudioServer.GetOutputLatency() * 1000);
            _thread = new Thread(Watch) { IsBackground = true, Name = "AudioDelivery", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }
    }

    /// <summary>Ends the watch, at quit.</summary>
    public static void Stop()
    {
        Thread? thread;
        lock (Gate)
        {
            thread = _thread;
            _thread = null;
            _stop = true;
        }
        thread?.Join(100);
    }

    /// <summary>
    /// Asks for the mix to run at real-time priority. The engine's mix thread isn't handed to managed code, so the
    /// watch thread is the one raised, and the request is noted for <see cref="Describe"/>.
    /// </summary>
    public static void BoostAudioThread()
    {
        lock (Gate)
        {
            _boosted = true;
            if (_thread is { } thread) thread.Priority = ThreadPriority.Highest;
        }
    }

    private static void Watch()
    {
        var clock = Stopwatch.StartNew();
        double last = AudioServer.GetTimeSinceLastMix(), lastMixAt = 0;
        while (!_stop)
        {
            Thread.Sleep(1);
            double since = AudioServer.GetTimeSinceLastMix();
            double now = clock.Elapsed.TotalMilliseconds;
            // The time since the last mix only drops when a new mix has been made.
            if (since < last)
            {
                double gap = now - lastMixAt;
                lastMixAt = now;
                lock (Gate)
                {
                    _mixes++;
                    _totalMixes++;
                    _maxGapMs = Math.Max(_maxGapMs, gap);
                    _worstGapMs = Math.Max(_worstGapMs, gap);
                    if (gap > 2 * _periodMs)
                    {
                        _longGaps++;
                        _totalLongGaps++;
                        // The output played what it had buffered for one period; the rest went unplayed.
                        _missingMs += gap - 2 * _periodMs;
                        _totalMissingMs += gap - 2 * _periodMs;
                    }
                }
            }
            last = since;
        }
    }

    /// <summary>What the watch saw since the last call, and a new window begun.</summary>
    public static DeliveryWindow TakeLogWindow()
    {
        lock (Gate)
        {
            var window = new DeliveryWindow(_mixRate, _mixes, _maxGapMs, _longGaps, _missingMs, 0, 0, 0, _totalMissingMs);
            _mixes = _longGaps = 0;
            _maxGapMs = _missingMs = 0;
            return window;
        }
    }

    /// <summary>Clears the totals <see cref="Describe"/> shows; returns what it says.</summary>
    public static string ResetWatch()
    {
        lock (Gate)
        {
            _totalMixes = _totalLongGaps = 0;
            _totalMissingMs = _worstGapMs = 0;
        }
        return "audio delivery: totals cleared";
    }

    /// <summary>The watch's totals, for the dev console's view.audio.</summary>
    public static string Describe()
    {
        lock (Gate)
            return string.Create(CultureInfo.InvariantCulture,
                $"audio delivery: {(_thread is null ? "not watched" : "watched")}, driver {AudioServer.GetDriverName()}, " +
                $"mix rate {_mixRate:0} Hz, period {_periodMs:0.0} ms; mixes {_totalMixes}, long gaps {_totalLongGaps}, " +
                $"worst gap {_worstGapMs:0.0} ms, missing {_totalMissingMs:0.0} ms; mix load not measured{(_boosted ? "; boost asked" : "")}");
    }
}
