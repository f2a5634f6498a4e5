using Pelbenia.Core.Audio;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>Speaker-mode awareness: counts the output's speaker pairs and, for a surround mode with
/// the <c>PelbeniaChannelGains</c> effect available, sets up gain matrices on the master bus and on
/// a bed and a voice bus. A speaker meter effect, when available, is added to the master bus for
/// <see cref="Describe"/>.</summary>
public static class SurroundRouting
{
    public const string PluginClass = "PelbeniaChannelGains";
    public const string MeterClass = "PelbeniaSpeakerMeter";
    public const string BedBus = "SurroundBed";
    public const string VoiceBus = "SurroundVoice";

    /// <summary>Output channel pairs (front, centre/LFE, then every surround pair). One until
    /// <see cref="Install"/> has run.</summary>
    public static int Pairs { get; private set; } = 1;
    private static bool _surround, _installed;

    /// <summary>True for any mode with more than one pair.</summary>
    public static bool IsSurround { get { Install(); return _surround; } }
    /// <summary>True once the matrix and its buses are in place (surround mode with the plug-in
    /// present).</summary>
    public static bool Routed { get; private set; }

    /// <summary>What the speaker setting asks of the output (<see cref="Configure"/>); Auto until then.</summary>
    private static SpeakerOutput _output;
    private static SpeakerSetup _setup = SpeakerSetup.Auto;
    private static bool _mono;

    /// <summary>True when 3D sounds are placed in their direction over every speaker.</summary>
    public static bool SurroundMix { get { Install(); return _output.SurroundMix; } }
    /// <summary>True when a surround output keeps the stereo mix on the front speakers.</summary>
    public static bool FrontPairOnly { get { Install(); return _output.FrontPairOnly; } }
    /// <summary>True when both channels carry one mono mix.</summary>
    public static bool Mono { get { Install(); return _output.Mono; } }
    /// <summary>How many speakers a front-pair mix spreads over.</summary>
    public static int MainSpeakers { get { Install(); return FrontPairPanning.MainSpeakers(Pairs); } }

    /// <summary>Applies the speaker setting and the mono switch against what the output offers.</summary>
    public static void Configure(SpeakerSetup setup, bool mono)
    {
        _setup = setup;
        _mono = mono;
        Install();
        Resolve();
        ConsoleLog.Print($"audio: speakers {_output.Chosen} (in use {_output.InUse}){(_output.Mono ? ", mono" : "")}" +
            (_output.Note is null ? "" : $": {_output.Note}"));
    }

    private static void Resolve() =>
        _output = SpeakerSetupRules.Resolve(_setup, _mono, _surround, ClassDB.ClassExists(PluginClass));

    /// <summary>Adds the matrix to the master bus for a surround mode. Safe to call repeatedly.</summary>
    public static void Install()
    {
        // Runs once per process; later speaker-mode changes are not picked up.
        if (_installed) return;
        _installed = true;
        var mode = _mode = AudioServer.GetSpeakerMode();
        // Pairs counts channel pairs; the centre and LFE make one.
        Pairs = mode switch
        {
            AudioServer.SpeakerMode.Surround31 => 2,
            AudioServer.SpeakerMode.Surround51 => 3,
            AudioServer.SpeakerMode.Surround71 => 4,
            _ => 1,
        };
        _surround = Pairs > 1;
        SpeakerSetupRules.DeviceSurround = _surround;
        Resolve();
        var pluginPresent = ClassDB.ClassExists(PluginClass);
        if (ClassDB.ClassExists(MeterClass))
        {
            var meter = (AudioEffect)ClassDB.Instantiate(MeterClass).AsGodotObject();
            // It only reports what the master bus carries, so it sits at its very end.
            AudioServer.AddBusEffect(AudioServer.GetBusIndex("Master"), meter);
            _meter = meter;
        }
        if (!_surround)
        {
            ConsoleLog.Print($"audio: speaker mode {mode} (stereo mix){(pluginPresent ? "" : ", no audio plug-in")}");
            return;
        }
        if (!pluginPresent)
        {
            ConsoleLog.Print($"audio: speaker mode {mode}: 3D sounds placed in their direction; no audio plug-in, " +
                "so Godot's routing (LFE fed, voice and bed on the front pair)");
            return;
        }
        // Master: every speaker passes through except the LFE.
        AddGains(AudioServer.GetBusIndex("Master"), [1, 1, 1, 0, 1, 1, 1, 1], 0);
        // Surround bed: a diffuse background on the front pair and every surround pair.
        var bedPairs = Pairs - 1;
        // Equal power across those pairs: with 3 (7.1) each gets 1/√3 ≈ 0.577, so total
        // power stays 1.
        var diffuse = bedPairs > 0 ? 1f / MathF.Sqrt(bedPairs) : 1f;
        AddGains(AddBus(BedBus), [diffuse, diffuse, 0, 0, diffuse, diffuse, diffuse, diffuse]);
        // Voice: the centre speaker alone, at full power.
        AddGains(AddBus(VoiceBus), [0, 0, MathF.Sqrt(2), 0, 0, 0, 0, 0]);
        Routed = true;
        ConsoleLog.Print($"audio: speaker mode {mode}: surround routing (3D in their direction, voice centre, bed x{diffuse:0.###} on {bedPairs} pairs, no LFE)");
    }

    /// <summary>One line for the debug console: the mode, whether the matrix is in place, and the
    /// master bus's levels per speaker as reported by the meter.
    /// Speakers in the metered order: fl fr c lfe rl rr sl sr, each with two levels in decibels.</summary>
    public static string Describe()
    {
        Install();
        var report = $"mode={_mode} pairs={Pairs} routed={(Routed ? 1 : 0)} plugin={(ClassDB.ClassExists(PluginClass) ? 1 : 0)}";
        if (_meter is null) return report + " meter=none";
        // The meter returns 8 first levels, 8 second levels, then at index 16 a frame count that
        // is divided by the mix rate to give seconds.
        var peaks = _meter.Call("take").AsFloat32Array();
        string[] legs = ["fl", "fr", "c", "lfe", "rl", "rr", "sl", "sr"];
        var sb = new System.Text.StringBuilder(report);
        sb.Append(System.FormattableString.Invariant($" seconds={peaks[16] / AudioServer.GetMixRate():0.00}"));
        // Only the speakers the current mode has are reported, never more than eight.
        for (var speaker = 0; speaker < Pairs * 2 && speaker < 8; speaker++)
            sb.Append(System.FormattableString.Invariant($" {legs[speaker]}={Db(peaks[speaker])}/{Db(peaks[8 + speaker])}"));
        return sb.ToString();
    }

    /// <summary>
    /// Levels at or below 1e-6 (−120 dB) print as −inf instead of a huge negative number.
    /// </summary>
    private static string Db(float linear) => linear <= 1e-6f
            ? "-inf" : System.FormattableString.Invariant($"{20f * MathF.Log10(linear):0.0}");

    /// <summary>Routes one voice player to the centre speaker.</summary>
    public static void RouteVoice(AudioStreamPlayer player)
    {
        Install();
        // Without the routing the player keeps its default bus and target.
        if (!Routed) return;
        player.Bus = VoiceBus;
        player.MixTarget = AudioStreamPlayer.MixTargetEnum.Center;
    }

    /// <summary>Routes one background layer (a surround bed) to its surround bus.</summary>
    public static void RouteBed(AudioStreamPlayer player)
    {
        Install();
        if (!Routed) return;
        player.Bus = BedBus;
        player.MixTarget = AudioStreamPlayer.MixTargetEnum.Surround;
    }

    private static int AddBus(string name)
    {
        // The new bus is appended at the end, so its index is the previous count.
        var bus = AudioServer.BusCount;
        AudioServer.AddBus(bus);
        AudioServer.SetBusName(bus, name);
        // Sends to Master so the master gain matrix and meter apply to it as well.
        AudioServer.SetBusSend(bus, "Master");
        return bus;
    }

    private static void AddGains(int bus, float[] gains, int position = -1)
    {
        var effect = (AudioEffect)ClassDB.Instantiate(PluginClass).AsGodotObject();
        effect.Set("gains", gains);
        AudioServer.AddBusEffect(bus, effect, position);
    }

    private static AudioServer.SpeakerMode _mode;
    private static GodotObject? _meter;
}
