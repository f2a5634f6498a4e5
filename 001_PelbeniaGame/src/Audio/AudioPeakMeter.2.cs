/*
 * Measures the peak level and clipping of the Master bus. `_Ready` appends a capture effect to
 * that bus. Each `_Process` drains the captured frames and logs a summary about once per second.
 * `_ExitTree` logs run totals and removes the effect again. `Requested` reports whether metering
 * is switched on: either a user command-line argument that starts with "audiopeaks" after any
 * leading dashes, or the environment variable set to "1".
 */
using System;
using System.Linq;
using Godot;

namespace Pelbenia.Game.Audio;

public partial class AudioPeakMeter : Node
{
    private AudioEffectCapture? _capture;
    private int _effectIndex = -1;
    private float _second;
    private float _peak;
    private float _totalPeak;
    private long _frames;
    private long _clipped;
    private long _totalFrames;
    private long _totalClipped;
    private int _secondsOver;

    public static bool Requested =>
        System.Linq.Enumerable.Any(
            OS.GetCmdlineUserArgs(),
            a => a.TrimStart('-').StartsWith("audiopeaks", StringComparison.Ordinal)) ||
        Environment.GetEnvironmentVariable("PELBENIA_AUDIO_PEAKS") == "1";

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        // BufferLength is in seconds, so the capture holds about one second of frames between
        // drains.
        _capture = new AudioEffectCapture { BufferLength = 1 };
        var bus = AudioServer.GetBusIndex("Master");
        AudioServer.AddBusEffect(bus, _capture);
        // The effect was just appended, so its index is the last one; `_ExitTree` uses it to
        // remove the effect.
        _effectIndex = AudioServer.GetBusEffectCount(bus) - 1;
        ConsoleLog.Print(
            $"[audiopeaks] capturing Master at {AudioServer.GetMixRate()} Hz, driver {AudioServer.GetOutputDeviceList().FirstOrDefault()} ({ProjectSettings.GetSetting("audio/driver/driver")})");
    }

    public override void _Process(double delta)
    {
        if (_capture == null)
            return;
        var available = _capture.GetFramesAvailable();
        if (available > 0)
        {
            foreach (var frame in _capture.GetBuffer(available))
            {
                // A stereo frame is reduced to its louder channel, e.g. (0.3, -1.2) gives 1.2,
                // which counts as clipped because it exceeds 1.
                var sample = Math.Max(Math.Abs(frame.X), Math.Abs(frame.Y));
                _peak = Math.Max(_peak, sample);
                if (sample > 1f)
                    _clipped++;
                _frames++;
            }
        }

        _second += (float)delta;
        if (_second < 1f)
            return;
        // Resetting to zero rather than subtracting one drops any time past the one-second mark.
        _second = 0;
        ConsoleLog.Print($"[audiopeaks] peak {Db(_peak):0.0} dBFS, clipped {_clipped}/{_frames} frames");
        _totalPeak = Math.Max(_totalPeak, _peak);
        _totalFrames += _frames;
        _totalClipped += _clipped;
        if (_clipped > 0)
            _secondsOver++;
        _peak = 0;
        _frames = _clipped = 0;
    }

    public override void _ExitTree()
    {
        // Folds in the unfinished partial window so the totals cover every drained frame, though
        // `_secondsOver` is not incremented for it.
        _totalPeak = Math.Max(_totalPeak, _peak);
        _totalFrames += _frames;
        _totalClipped += _clipped;
        ConsoleLog.Print(
            $"[audiopeaks] total: peak {Db(_totalPeak):0.0} dBFS, clipped {_totalClipped}/{_totalFrames} frames, {_secondsOver} seconds with clipping");
        if (_effectIndex >= 0 && _effectIndex < AudioServer.GetBusEffectCount(0))
            AudioServer.RemoveBusEffect(AudioServer.GetBusIndex("Master"), _effectIndex);
    }

    /// <summary>
    /// 0.5 gives about -6.0 dBFS and 1.0 gives 0; amplitudes at or below 1e-6 floor at -120 instead
    /// of taking the log of near zero.
    /// </summary>
    private static float Db(float amplitude) => amplitude <= 1e-6f ? -120 : 20 * MathF.Log10(amplitude);
}
