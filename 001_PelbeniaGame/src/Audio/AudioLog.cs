/*
 * A Godot node that samples audio health every 200 ms and prints fault events and a summary every
 * 10 s. Each window pulls delivery and mix-load figures from AudioDelivery. If the meter effect
 * class exists, it also reads RMS and peak levels from two meters on the Master bus. Each check
 * feeds its own AudioFaultEpisodes tracker, and Report prints whatever transition the tracker
 * returns. Heartbeat then prints the totals gathered since the last reset, and ResetHeartbeat
 * clears them. Start must create the node so the module and mixer callbacks are set before _Ready
 * installs meters and subscribes to device changes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// Audio instrumentation, enabled with --audiolog or PELBENIA_AUDIO_LOG=1.
public partial class AudioLog : Node
{
    /// <summary>
    /// True if any user argument with its leading dashes stripped equals "audiolog" exactly, so
    /// "--audiolog" and "-audiolog" both match, or if the variable is exactly "1".
    /// </summary>
    public static bool Requested =>
        OS.GetCmdlineUserArgs().Any(a => a.TrimStart('-').Equals("audiolog", StringComparison.Ordinal))
            || System.Environment.GetEnvironmentVariable("PELBENIA_AUDIO_LOG") == "1";

    /// <summary>
    /// Meter readings are 8 RMS values, then 8 peaks, then the rendered frame count at index 16.
    /// </summary>
    const int Channels = 8;
    const float NearClip = 0.9885531f;                   // -0.1 dB
    const float HeavyPeak = 1.4125376f;                  // +3 dB

    /// <summary>
    /// Invariant culture keeps decimal points as dots in every log line.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// Null-returning defaults keep the callbacks callable even before Start replaces them.
    /// </summary>
    Func<string?> _module = () => null;
    Func<SoundMixer?> _mixer = () => null;
    /// <summary>
    /// Both stay null when the meter class is not registered, and Window then skips every level
    /// check.
    /// </summary>
    GodotObject? _pre, _post;
    double _nextWindow, _nextHeartbeat;
    /// <summary>
    /// Stays 1 until _Ready reads SurroundRouting.Pairs, so only a stereo pair is checked before
    /// then.
    /// </summary>
    int _pairs = 1;
    float _latencyMs;
    double _mixRate;
    /// <summary>
    /// False under the Dummy driver, which turns off the delivery and mix-load checks.
    /// </summary>
    bool _realtime = true;

    // Measurement cost of the log itself.
    double _costMs, _lastHeartbeatMs;

    // Heartbeat accumulators.
    readonly double[] _squares = new double[Channels];
    readonly float[] _peaks = new float[Channels];
    /// <summary>
    /// Total rendered frames since the last reset; it weights the RMS sums so heartbeat RMS is a
    /// frame-weighted mean.
    /// </summary>
    double _frames;
    float _prePeak, _postPeak, _maxReduction;
    int _windows, _limitingWindows, _heavyWindows;
    long _mixes;
    double _maxGap, _missing, _mixCpu, _mixWall, _maxMixCpu;
    /// <summary>
    /// NaN means no baseline yet; afterwards ResetHeartbeat moves the baseline to the latest value,
    /// so each heartbeat reports the change over its own interval.
    /// </summary>
    double _deficitAtStart = double.NaN, _deficitNow;
    /// <summary>
    /// Reverb counter snapshots taken at the last reset, subtracted in Heartbeat.
    /// </summary>
    long _reverbSkipsAt, _reverbTicksAt, _reverbFramesAt;

    // Current window, for classifying faults by what the loop saw.
    AudioDelivery.DeliveryWindow _window;
    float _windowPre, _windowPost;
    /// <summary>
    /// -1 means no silent speaker was found in the last window.
    /// </summary>
    int _dropSpeaker = -1;

    volatile bool _deviceChanged;
    float[]? _lastPost;

    /// <summary>
    /// Each check has its own tracker; the kind string is what Report prints and what AppendDetail
    /// switches on.
    /// </summary>
    readonly AudioFaultEpisodes _delivery = new("delivery", 0);
    readonly AudioFaultEpisodes _mixLoad = new("mixload", 0);
    readonly AudioFaultEpisodes _limiting = new("limiting", 1000);
    readonly AudioFaultEpisodes _nearClip = new("nearclip", 0);
    readonly AudioFaultEpisodes _notFinite = new("nonfinite", 0);
    readonly AudioFaultEpisodes _dropout = new("dropout", 1000);
    readonly AudioFaultEpisodes _lfe = new("lfe", 0);
    /// <summary>
    /// Filled in _Ready; Heartbeat walks it to collect suppressed counts.
    /// </summary>
    AudioFaultEpisodes[] _all = Array.Empty<AudioFaultEpisodes>();

    public static AudioLog Start(Node parent, Func<string?> module, Func<SoundMixer?> mixer)
    {
        // Player tracking is switched on before the node joins the tree, then FrameOrder.Place
        // sets its slot.
        SoundPlayers.Enabled = true;
        var log = new AudioLog { Name = "AudioLog", _module = module, _mixer = mixer };
        parent.AddChild(FrameOrder.Place(log, FrameOrder.AudioLog));
        return log;
    }

    public override void _Ready()
    {
        // Always, so logging goes on while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _all = [_delivery, _mixLoad, _limiting, _nearClip, _notFinite, _dropout, _lfe];
        _pairs = SurroundRouting.Pairs;
        _latencyMs = (float)(AudioServer.GetOutputLatency() * 1000);
        _realtime = AudioServer.GetDriverName() != "Dummy";

        // The pre meter sits ahead of the master limiter, the post meter at the end of the chain.
        var master = AudioServer.GetBusIndex("Master");
        var hasMeters = ClassDB.ClassExists("PelbeniaSpeakerMeter");
        if (hasMeters)
        {
            var pre = (AudioEffect)ClassDB.Instantiate("PelbeniaSpeakerMeter").AsGodotObject();
            // The pre meter is inserted at the limiter's index, ahead of it; a negative index is
            // clamped to 0, the start of the bus. The post meter is appended at the end.
            AudioServer.AddBusEffect(master, pre, Math.Max(0, MasterLimiter.LimiterIndex()));
            var post = (AudioEffect)ClassDB.Instantiate("PelbeniaSpeakerMeter").AsGodotObject();
            AudioServer.AddBusEffect(master, post);
            _pre = pre;
            _post = post;
        }

        AudioDelivery.EnsureWatch();

        AudioSessionName.DefaultDeviceChanged = () => _deviceChanged = true;
        var now = Time.GetTicksMsec();
        // First window after 200 ms, first heartbeat after 10 s.
        _nextWindow = now + 200;
        _nextHeartbeat = now + 10000;

        // The header is built here on the main thread; only the device name lookup is left for the
        // task.
        var head = string.Create(C,
            $"audio-log: start driver={AudioServer.GetDriverName()} mixrate={AudioServer.GetMixRate():0} " +
            $"channels={_pairs * 2} mode={AudioServer.GetSpeakerMode()} latency={_latencyMs:0.0}ms " +
            $"latency_setting={ProjectSettings.GetSetting("audio/driver/output_latency")}ms " +
            $"output={AudioServer.OutputDevice} routed={(SurroundRouting.Routed ? 1 : 0)} plugin={(ClassDB.ClassExists("PelbeniaChannelGains") ? 1 : 0)} " +
            $"meters={(hasMeters ? 1 : 0)} reverb={(EnvironmentReverbPlayer.Instance is null ? "later" : "on")}");

        // The device name lookup runs off the main thread.
        _ = Task.Run(() => ConsoleLog.Print(head + " device=\"" + (AudioSessionName.DefaultDeviceName() ?? "unknown") + "\""));
    }

    public override void _ExitTree()
    {
        // Clears the callback so later device changes no longer set this node's flag.
        AudioSessionName.DefaultDeviceChanged = null;
        ConsoleLog.Print(string.Create(C, $"audio-log: end t={Time.GetTicksMsec() / 1000.0:0.0}s"));
    }

    public override void _Process(double delta)
    {
        var now = (double)Time.GetTicksMsec();
        // _Process runs every frame but works only every 200 ms; the next window is scheduled from
        // now, so late frames shift the schedule instead of catching up.
        if (now < _nextWindow) return;
        using var prof = Profiler.Scope("AudioLog");
        _nextWindow = now + 200;

        var cost = Stopwatch.GetTimestamp();
        Window(now);
        // Keeps the most expensive window since the last reset.
        _costMs = Math.Max(_costMs, Stopwatch.GetElapsedTime(cost).TotalMilliseconds);

        // Transition, not a counter: say what happened when it happened.
        if (_deviceChanged)
        {
            // The flag is cleared before printing, so a change arriving meanwhile is reported in
            // the next window.
            _deviceChanged = false;
            _ = Task.Run(() => ConsoleLog.Print(
                $"audio-event: device changed t={now / 1000:0.0}s device=\"{AudioSessionName.DefaultDeviceName() ?? "unknown"}\""));
        }

        // Checked only on window ticks, so heartbeats land on the first window at or after the 10
        // s mark.
        if (now < _nextHeartbeat) return;
        _nextHeartbeat = now + 10000;
        var hbCost = Stopwatch.GetTimestamp();
        // Without a module no heartbeat line is written; the accumulators reset either way.
        if (_module() is { } module)
            Heartbeat(now, module);
        // Stored after the heartbeat finishes and printed by the next one.
        _lastHeartbeatMs = Stopwatch.GetElapsedTime(hbCost).TotalMilliseconds;
        ResetHeartbeat();
    }

    #region Window

    void Window(double now)
    {
        _window = AudioDelivery.TakeLogWindow();
        // Windows without a positive mix rate leave the adopted rate unchanged.
        if (_window.MixRate > 0 && _window.MixRate != _mixRate)
        {
            // First adoption is the normal start, not news.
            if (_mixRate > 0)
                ConsoleLog.Print(string.Create(C,
                    $"audio-event: mixrate changed t={now / 1000:0.0}s from={_mixRate:0} to={_window.MixRate:0} " +
                    $"latency={AudioServer.GetOutputLatency() * 1000:0.0}ms"));
            _mixRate = _window.MixRate;
            // Latency is re-read because it may differ after a rate change.
            _latencyMs = (float)(AudioServer.GetOutputLatency() * 1000);
        }
        _mixes += _window.Mixes;
        _maxGap = Math.Max(_maxGap, _window.MaxGapMs);
        _missing += _window.MissingMs;
        _mixCpu += _window.MixCpuMs;
        _mixWall += _window.MixWallMs;
        _maxMixCpu = Math.Max(_maxMixCpu, _window.MaxMixCpuMs);
        // The first window sets the deficit baseline.
        if (double.IsNaN(_deficitAtStart)) _deficitAtStart = _window.DeficitMs;
        _deficitNow = _window.DeficitMs;
        _windows++;

        // A delivery fault is any long gap or any missing audio; its worst value is the larger of
        // the max gap and the missing ms.
        if (_realtime)
            Report(now, _delivery, _delivery.Observe(now,
                _window.LongGaps > 0 || _window.MissingMs > 0, Math.Max(_window.MaxGapMs, _window.MissingMs)));

        if (_realtime && AudioDelivery.MixLoadMeasured && _window.MixWallMs > 0)
        {
            // Load is CPU time over wall time; burst is the longest single mix over the output
            // period. Example: 3 ms CPU in 10 ms wall gives 0.3, but a 9 ms mix against 10 ms
            // latency gives 0.9 burst, so it is a fault with worst 90.
            var load = _window.MixCpuMs / _window.MixWallMs;
            var burst = _latencyMs > 0 ? _window.MaxMixCpuMs / _latencyMs : 0;
            Report(now, _mixLoad, _mixLoad.Observe(now, load >= 0.5 || burst >= 0.8, Math.Max(load, burst) * 100));
        }

        // Without meters, every level check below is skipped.
        if (_pre is null || _post is null) return;

        // "take" returns the RMS levels, then the peaks, then the rendered frame count.
        var pre = _pre.Call("take").AsFloat32Array();
        var post = _post.Call("take").AsFloat32Array();
        _lastPost = post;
        // _lastPost is kept even when nothing was rendered, but the accumulators are left alone.
        var rendered = post[16];
        if (rendered <= 0) return;
        // Example: one pair gives 2 active channels; four or more pairs cap at 8.
        var active = Math.Min(Channels, _pairs * 2);
        // p0 and o0 are RMS levels; p1 and o1 are peaks.
        var p0 = pre.AsSpan(0, Channels);
        var p1 = pre.AsSpan(Channels, Channels);
        var o0 = post.AsSpan(0, Channels);
        var o1 = post.AsSpan(Channels, Channels);
        _windowPre = SpeakerChecks.MaxPeak(p1, active);
        _windowPost = SpeakerChecks.MaxPeak(o1, active);
        _prePeak = Math.Max(_prePeak, _windowPre);
        _postPeak = Math.Max(_postPeak, _windowPost);

        // Counts windows whose pre-limiter peak exceeds -0.3 dB, about 0.966 linear.
        var limiting = _windowPre > Mathf.DbToLinear(-0.3f);
        if (limiting)
        {
            _limitingWindows++;
            // Reduction is pre dB minus post dB, e.g. +2.0 in and -0.3 out gives 2.3 dB.
            _maxReduction = Math.Max(_maxReduction,
                SpeakerChecks.Db(_windowPre) - SpeakerChecks.Db(_windowPost));
        }
        var heavy = _windowPre >= HeavyPeak;
        if (heavy) _heavyWindows++;
        for (var ch = 0; ch < active; ch++)
        {
            if (float.IsFinite(o0[ch]))
                _squares[ch] += (double)o0[ch] * o0[ch] * rendered;
            _peaks[ch] = Math.Max(_peaks[ch], o1[ch]);
        }
        _frames += rendered;

        // The limiting episode fires only on heavy windows at +3 dB or more, a stricter test than
        // the -0.3 dB counter above.
        Report(now, _limiting, _limiting.Observe(now, heavy, SpeakerChecks.Db(_windowPre)));
        Report(now, _nearClip, _nearClip.Observe(now, _windowPost >= NearClip, SpeakerChecks.Db(_windowPost)));
        Report(now, _notFinite, _notFinite.Observe(now,
            SpeakerChecks.NotFinite(p0, p1, active) || SpeakerChecks.NotFinite(o0, o1, active), 0));
        _dropSpeaker = SpeakerChecks.Dropout(o0, _pairs);
        // XOR 1 picks the other speaker of the same pair, e.g. 2 gives 3 and 5 gives 4; its RMS is
        // the episode's worst value.
        var opposite = _dropSpeaker >= 0 ? o0[_dropSpeaker ^ 1] : 0;
        Report(now, _dropout, _dropout.Observe(now, _dropSpeaker >= 0, SpeakerChecks.Db(opposite)));
        // The worst value is the peak of channel index 3.
        Report(now, _lfe, _lfe.Observe(now, SpeakerChecks.LfeLeak(o1, _pairs, SurroundRouting.Routed), SpeakerChecks.Db(o1[3])));
    }

    void Report(double now, AudioFaultEpisodes fault, AudioFaultLine line)
    {
        // None means no transition, so nothing is printed.
        if (line == AudioFaultLine.None) return;
        var text = new StringBuilder();
        text.Append(string.Create(C,
            $"audio-event: {fault.Kind} {line.ToString().ToLowerInvariant()} t={now / 1000:0.0}s module={_module() ?? "none"} "));
        AppendListener(text, out var listener);
        text.Append(' ');
        // End lines give the episode's totals; Begin and Continuing lines give this window's
        // detail and the four loudest players relative to the listener.
        if (line == AudioFaultLine.End)
        {
            text.Append(string.Create(C,
                $"count={fault.Count} lasted={fault.Duration / 1000:0.0}s worst={fault.Worst:0.0}"));
        }
        else
        {
            AppendDetail(text, fault);
            if (line == AudioFaultLine.Continuing)
                text.Append(string.Create(C,
                    $" count={fault.Count} for={(now - fault.EpisodeStart) / 1000:0.0}s worst={fault.Worst:0.0}"));
            text.Append(" top=").Append(SoundPlayers.Loudest(4, listener));
        }
        ConsoleLog.Print(text.ToString());
    }

    void AppendDetail(StringBuilder text, AudioFaultEpisodes fault)
    {
        switch (fault.Kind)
        {
            case "delivery":
                text.Append(string.Create(C,
                    $"gap={_window.MaxGapMs:0.0}ms longgaps={_window.LongGaps} missing={_window.MissingMs:0.0}ms mixes={_window.Mixes}"));
                break;
            case "mixload":
                text.Append(string.Create(C,
                    $"load={Percent(_window.MixCpuMs, _window.MixWallMs)}% maxmix={_window.MaxMixCpuMs:0.00}ms period={_latencyMs:0.0}ms"));
                break;
            case "limiting":
            case "nearclip":
                text.Append(string.Create(C,
                    $"prepeak={SpeakerChecks.Db(_windowPre):0.0}dB peak={SpeakerChecks.Db(_windowPost):0.0}dB"));
                break;
            case "dropout":
                text.Append("silent=").Append(_dropSpeaker >= 0 ? SpeakerChecks.Names[_dropSpeaker] : "?");
                break;
            case "lfe":
                // AppendSpeakers carries LFE.
                break;
            case "nonfinite":
                break;
        }
        // Delivery and mix-load are reported before the meters are read, so for them this is the
        // previous window's reading.
        if (_lastPost is not null)
        {
            text.Append(' ');
            AppendSpeakers(text, window: true);
        }
    }

    /// <summary>
    /// With window true it prints the last post reading; with false it prints the heartbeat's
    /// frame-weighted RMS and its maximum peaks.
    /// </summary>
    void AppendSpeakers(StringBuilder text, bool window)
    {
        text.Append("spk=");
        var ch = Math.Min(Channels, _pairs * 2);
        for (var i = 0; i < ch; i++)
        {
            if (i > 0) text.Append(',');
            float rms, peak;
            if (window)
            {
                // Peaks follow the 8 RMS values in the reading.
                peak = _lastPost is null ? 0 : _lastPost[Channels + i];
                rms = _lastPost is null ? 0 : _lastPost[i];
            }
            else
            {
                rms = (float)(_frames > 0 ? Math.Sqrt(_squares[i] / _frames) : 0);
                peak = _peaks[i];
            }
            text.Append(SpeakerChecks.Names[i]).Append(':').Append(Level(rms)).Append('/').Append(Level(peak));
        }
    }

    void AppendListener(StringBuilder text, out Vector3? listener)
    {
        if (AudioListener.TryGet(this, out _, out var at))
        {
            listener = at;
            // The game-space position is printed, while the raw vector goes back to the caller for
            // Loudest.
            var game = GameSpace.ToGame(at);
            text.Append(string.Create(C, $"pos={game.X:0.0},{game.Y:0.0},{game.Z:0.0}"));
            return;
        }
        listener = null;
        text.Append("pos=none");
    }

    #endregion

    #region Heartbeat

    void Heartbeat(double now, string module)
    {
        var text = new StringBuilder();
        text.Append(string.Create(C, $"audio-log: heartbeat t={now / 1000:0.0}s module={module} "));
        AppendListener(text, out _);
        // Deficit is shown as its change since the baseline, not as an absolute value.
        text.Append(string.Create(C, $" missing={_missing:0.0}ms deficit={_deficitNow - _deficitAtStart:0.0}ms mixes={_mixes} maxgap={_maxGap:0.0}ms"));
        if (AudioDelivery.MixLoadMeasured)
            text.Append(string.Create(C, $" mixload={Percent(_mixCpu, _mixWall)}% maxmix={_maxMixCpu:0.00}ms/{_latencyMs:0.0}ms"));
        else
            text.Append(" mixload=n/a");

        var reverb = EnvironmentReverbPlayer.Instance;
        if (reverb is not null)
        {
            var (ticks, frames) = reverb.RenderTotals;
            // Reverb CPU is stopwatch time spent rendering over seconds of audio rendered since
            // the reset. Example: 0.01 s of ticks over 10 s of audio gives 0.10%. Math.Max guards
            // a zero mix rate.
            var seconds = (frames - _reverbFramesAt) / (double)Math.Max(1, reverb.MixRate);
            var percent = seconds > 0 ? (ticks - _reverbTicksAt) / (double)Stopwatch.Frequency / seconds * 100 : 0;
            text.Append(string.Create(C, $" reverbskips={reverb.Skips - _reverbSkipsAt} reverbcpu={percent:0.00}%"));
        }

        // Level figures need both meters and at least one rendered frame.
        if (_pre is not null && _frames > 0)
        {
            text.Append(string.Create(C,
                $" peak={SpeakerChecks.Db(_postPeak):0.0}dB prepeak={SpeakerChecks.Db(_prePeak):0.0}dB " +
                $"limiting={Percent(_limitingWindows, _windows)}% heavy={Percent(_heavyWindows, _windows)}% reduction={_maxReduction:0.0}dB "));
            AppendSpeakers(text, window: false);
        }
        else text.Append(" meters=none");

        if (_mixer() is { } sounds)
        {
            var voices = sounds.Voices;
            text.Append(string.Create(C,
                $" voices=3d:{voices.Playing3D}/{voices.Capacity3D},2d:{voices.Playing2D}/{voices.Capacity2D},streams:{voices.PlayingStreams}/{voices.CapacityStreams}"));
        }
        text.Append(" playing=").Append(SoundPlayers.CountPlaying().ToString(C));

        // The heartbeat cost shown is the previous heartbeat's; this one is still being measured.
        text.Append(string.Create(C, $" logcost={_costMs:0.00}/{_lastHeartbeatMs:0.00}ms"));

        var recovered = 0;
        // Sums each tracker's suppressed count and prints it only when nonzero.
        foreach (var f in _all) recovered += f.TakeSuppressed();
        if (recovered > 0) text.Append(" suppressed=").Append(recovered.ToString(C));
        ConsoleLog.Print(text.ToString());
    }

    void ResetHeartbeat()
    {
        Array.Clear(_squares);
        Array.Clear(_peaks);
        _frames = _costMs = 0;
        _prePeak = _postPeak = _maxReduction = 0;
        _windows = _limitingWindows = _heavyWindows = 0;
        _mixes = 0;
        _maxGap = _missing = _mixCpu = _mixWall = _maxMixCpu = 0;
        // The next interval's deficit is measured from here.
        _deficitAtStart = _deficitNow;
        // Until a reverb player exists the snapshots stay at zero, so its first heartbeat counts
        // from its own start.
        if (EnvironmentReverbPlayer.Instance is { } reverb)
        {
            _reverbSkipsAt = reverb.Skips;
            (_reverbTicksAt, _reverbFramesAt) = reverb.RenderTotals;
        }
    }

    /// <summary>
    /// NaN and infinity print as text instead of being run through a dB conversion.
    /// </summary>
    static string Level(float linear) =>
        float.IsNaN(linear) ? "nan" : float.IsInfinity(linear) ? "inf" : SpeakerChecks.Db(linear).ToString("0.0", C);

    /// <summary>
    /// Returns 0 when the whole is 0, e.g. a heartbeat with no metered windows.
    /// </summary>
    static string Percent(double part, double whole) => (whole > 0 ? part / whole * 100 : 0).ToString("0.0", C);

    #endregion
}
