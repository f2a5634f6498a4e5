using Godot;
using System;
using System.Linq;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Dev tool (--audiopeaks): taps the Master bus, logs peak level and clipped-frame counts once a
/// second, and totals at exit. Grep the console log for "audiopeaks".
/// </summary>
public partial class AudioPeakMeter : Node
{
    private AudioEffectCapture _capture;
    private float _second;      // time accumulated since the last log line
    private float _peak;        // highest sample (abs) this second
    private float _totalPeak;
    private long _frames;       // frames seen this second
    private long _clipped;      // frames with a sample over full scale this second
    private long _totalFrames;
    private long _totalClipped;
    private int _secondsOver;   // seconds that had any clipping

    /// <summary>True when --audiopeaks is on the command line or PELBENIA_AUDIO_PEAKS=1 is set.</summary>
    public static bool Requested
        => OS.GetCmdlineUserArgs().Any(a => a.TrimStart('-').StartsWith("audiopeaks", StringComparison.Ordinal))
        || System.Environment.GetEnvironmentVariable("PELBENIA_AUDIO_PEAKS") == "1";

    public override void _Ready()
    {
        // Keeps draining the capture and logging while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _capture = new AudioEffectCapture { BufferLength = 1f };
        AudioServer.AddBusEffect(AudioServer.GetBusIndex("Master"), _capture);   // appended after the bus's existing effects
        ConsoleLog.Print($"[audiopeaks] capturing Master at {AudioServer.GetMixRate()} Hz, driver {AudioServer.GetOutputDeviceList().FirstOrDefault()} ({ProjectSettings.GetSetting("audio/driver/driver")})");
    }

    public override void _Process(double delta)
    {
        if (_capture == null) return;

        int available = _capture.GetFramesAvailable();
        if (available > 0)
        {
            foreach (Vector2 s in _capture.GetBuffer(available))
            {
                // A frame's level is its louder channel, so a frame clipping on both channels
                // still counts once.
                float level = Math.Max(Math.Abs(s.X), Math.Abs(s.Y));
                _peak = Math.Max(_peak, level);
                // A sample of exactly 1.0 is not counted as clipped.
                if (level > 1f) _clipped++;   // full scale is +/-1
                _frames++;
            }
        }

        _second += (float)delta;
        if (_second >= 1f)
        {
            _second = 0;
            ConsoleLog.Print($"[audiopeaks] peak {Db(_peak):0.0} dBFS, clipped {_clipped}/{_frames} frames");
            _totalPeak = Math.Max(_totalPeak, _peak);
            _totalFrames += _frames;
            _totalClipped += _clipped;
            if (_clipped > 0) _secondsOver++;
            _peak = 0;
            _frames = _clipped = 0;
        }
    }

    // The capture effect is appended to the shared Master bus, so it is removed again here.
    public override void _ExitTree()
    {
        // Folds in the unfinished second so the totals cover the whole session.
        _totalPeak = Math.Max(_totalPeak, _peak);
        _totalFrames += _frames;
        _totalClipped += _clipped;
        ConsoleLog.Print($"[audiopeaks] total: peak {Db(_totalPeak):0.0} dBFS, clipped {_totalClipped}/{_totalFrames} frames, {_secondsOver} seconds with clipping");
        int bus = AudioServer.GetBusIndex("Master");
        // The effect is found by instance id rather than a stored index, because other effects may
        // have been added to or removed from Master since _Ready.
        for (int e = 0; _capture != null && e < AudioServer.GetBusEffectCount(bus); e++)
            if (AudioServer.GetBusEffect(bus, e).GetInstanceId() == _capture.GetInstanceId())
            {
                AudioServer.RemoveBusEffect(bus, e);
                break;
            }
    }

    /// <summary>
    /// Levels at or below 1e-6 report -120 dB, where 20*log10 would land anyway, so silence never
    /// reaches log of zero; 0.5 gives about -6.0 dBFS.
    /// </summary>
    private static float Db(float amplitude) => amplitude <= 1e-6f ? -120f : 20 * MathF.Log10(amplitude);
}
