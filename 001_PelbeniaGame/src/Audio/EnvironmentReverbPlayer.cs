using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// The environment reverb's output: each frame the positional players that send to the reverb are read at their
/// playback positions, scaled by their sends (<see cref="EnvironmentReverb.SampleSend"/>,
/// <see cref="EnvironmentReverb.StreamSend"/>), summed into the reverb's input, run through the
/// <see cref="SchroederReverb"/> of the mixer's room and pushed to a generator stream. Only the tail is heard:
/// the players themselves play dry.
/// </summary>
public partial class EnvironmentReverbPlayer : AudioStreamPlayer
{
    /// <summary>The positional players in the tree, whether they send now or not.</summary>
    private static readonly List<PannedPlayer3D> Players = new();

    /// <summary>Decoded MP3 sources, held as long as their sound is.</summary>
    private static readonly ConditionalWeakTable<SoundFile, DecodedAudio> Decoded = new();

    private readonly SoundMixer _mixer;
    private readonly SchroederReverb _network;
    private AudioStreamGeneratorPlayback? _playback;
    private float[] _input = Array.Empty<float>(), _left = Array.Empty<float>(), _right = Array.Empty<float>();
    private Vector2[] _output = Array.Empty<Vector2>();
    private int _roomType = -1;
    private int _sending;
    private float _inputPeak;
    private long _ticks, _frames;

    private EnvironmentReverbPlayer(SoundMixer mixer, int mixRate)
    {
        _mixer = mixer;
        MixRate = mixRate;
        _network = new SchroederReverb(mixRate, (int)(AudioServer.GetOutputLatency() * mixRate));
        Name = "EnvironmentReverb";
        ProcessMode = ProcessModeEnum.Always;
        Stream = new AudioStreamGenerator { MixRate = mixRate, BufferLength = 0.1f };
        SoundPlayers.Track(this, SoundPlayerKind.Reverb);
    }

    /// <summary>The running reverb player; null while none is.</summary>
    public static EnvironmentReverbPlayer? Instance { get; private set; }

    /// <summary>Receives a line for each room change.</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>The rate the reverb renders at, the audio server's.</summary>
    public int MixRate { get; }

    /// <summary>Frames the output ran dry for.</summary>
    public long Skips => _playback?.GetSkips() ?? 0;

    /// <summary>The time spent rendering (stopwatch ticks) and the frames rendered, since the start.</summary>
    public (long Ticks, long Frames) RenderTotals => (_ticks, _frames);

    /// <summary>The decaying peak of the output; null before it has rendered.</summary>
    public float? OutputPeak { get; private set; }

    /// <summary>Starts the reverb under <paramref name="parent"/>; null when the mixer's reverb is off (the ini
    /// switches, or a game it does not apply to).</summary>
    public static EnvironmentReverbPlayer? Start(Node parent, SoundMixer mixer)
    {
        if (!mixer.Reverb.Enabled) return null;
        var player = new EnvironmentReverbPlayer(mixer, (int)AudioServer.GetMixRate());
        parent.AddChild(player);
        return player;
    }

    public static void Register(PannedPlayer3D player)
    {
        if (!Players.Contains(player)) Players.Add(player);
    }

    public static void Unregister(PannedPlayer3D player) => Players.Remove(player);

    /// <summary>A sample is about to play: it sends at the factor the environment gives now.</summary>
    public static void SampleStarting(LevelledPlayer3D player) =>
        player.ReverbState.Factor = Instance?._mixer.Reverb.SampleSendFactor ?? 0f;

    public override void _EnterTree() => Instance = this;

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public override void _Ready()
    {
        Play();
        _playback = (AudioStreamGeneratorPlayback)GetStreamPlayback();
    }

    public override void _Process(double delta)
    {
        var reverb = _mixer.Reverb;
        if (reverb.RoomType != _roomType)
        {
            _roomType = reverb.RoomType;
            _network.SetRoom(reverb.Room);
            Trace?.Invoke($"reverb: room {reverb.RoomType} ({reverb.Room.Name}), wet {reverb.RoomWet:0.###}");
        }
        if (_playback is { } playback && playback.GetFramesAvailable() is var count and > 0)
            Render(playback, count, reverb);
        // Samples that start from here on send at the room latched now.
        reverb.EndFrame();
    }

    private void Render(AudioStreamGeneratorPlayback playback, int count, EnvironmentReverb reverb)
    {
        var clock = Stopwatch.GetTimestamp();
        if (_input.Length < count)
        {
            _input = new float[count];
            _left = new float[count];
            _right = new float[count];
            _output = new Vector2[count];
        }
        var input = _input.AsSpan(0, count);
        input.Clear();
        _sending = 0;
        foreach (var player in Players)
        {
            if (!GodotObject.IsInstanceValid(player) || !player.Playing || player.StreamPaused) continue;
            float send = player.ReverbSend switch
            {
                ReverbSendKind.Sample => reverb.SampleSend(player.ReverbState.Factor, player.ReverbVolume, 0f),
                ReverbSendKind.Stream => reverb.StreamSend(player.ReverbVolume),
                _ => 0f,
            };
            if (send <= 0f || SoundStreams.SourceOf(player.Stream) is not { } source) continue;
            if (Feed(input, source, player.GetPlaybackPosition(), player.PitchScale, send)) _sending++;
        }
        foreach (var frame in input) _inputPeak = Math.Max(_inputPeak * 0.9999f, Math.Abs(frame));
        var left = _left.AsSpan(0, count);
        var right = _right.AsSpan(0, count);
        _network.Process(input, left, right, _sending > 0);
        float peak = (OutputPeak ?? 0f) * MathF.Pow(0.9999f, count);
        for (int i = 0; i < count; i++)
        {
            _output[i] = new Vector2(left[i], right[i]);
            peak = Math.Max(peak, Math.Max(Math.Abs(left[i]), Math.Abs(right[i])));
        }
        OutputPeak = peak;
        playback.PushBuffer(_output.AsSpan(0, count).ToArray());
        _ticks += Stopwatch.GetTimestamp() - clock;
        _frames += count;
    }

    /// <summary>Adds the sound's frames from <paramref name="seconds"/> on, resampled to the mix rate and scaled
    /// by <paramref name="send"/>; false when the sound can't be read.</summary>
    private bool Feed(Span<float> input, SoundStreams.StreamSource source, double seconds, float pitch, float send)
    {
        var sound = source.Sound;
        ReadOnlySpan<byte> bytes = default;
        ReadOnlySpan<short> shorts;
        bool eightBit = false;
        int channels = sound.Channels, rate = sound.SampleRate;
        if (sound.Encoding == SoundEncoding.Pcm && sound.BitsPerSample is 8 or 16)
        {
            eightBit = sound.BitsPerSample == 8;
            if (eightBit) bytes = sound.Data;
            shorts = eightBit ? default : MemoryMarshal.Cast<byte, short>(sound.Data.AsSpan(0, sound.Data.Length & ~1));
        }
        else if (sound.Encoding == SoundEncoding.Mp3 && DecodedOf(sound) is { } decoded)
        {
            shorts = decoded.Samples;
            channels = decoded.Channels;
            rate = decoded.SampleRate;
        }
        else return false;
        int frames = (eightBit ? bytes.Length : shorts.Length) / Math.Max(1, channels);
        if (frames == 0 || rate <= 0) return false;
        double step = (double)rate * pitch / MixRate;
        double at = seconds * rate;
        for (int i = 0; i < input.Length; i++, at += step)
        {
            int frame = (int)at;
            if (frame >= frames)
            {
                if (!source.Loop) break;
                frame %= frames;
            }
            input[i] += send * EnvironmentReverb.InputFrame(bytes, shorts, eightBit, channels, frame);
        }
        return true;
    }

    private static DecodedAudio? DecodedOf(SoundFile sound)
    {
        if (Decoded.TryGetValue(sound, out var decoded)) return decoded;
        decoded = Mp3Decoder.TryDecode(sound.Data);
        if (decoded is not null) Decoded.AddOrUpdate(sound, decoded);
        return decoded;
    }

    /// <summary>The reverb now, for the dev console's view.reverb.</summary>
    public string Describe()
    {
        var reverb = _mixer.Reverb;
        var c = CultureInfo.InvariantCulture;
        int slots = 0;
        foreach (var player in Players)
            if (GodotObject.IsInstanceValid(player) && player.ReverbSend != ReverbSendKind.None) slots++;
        double seconds = _frames / (double)Math.Max(1, MixRate);
        double cpu = seconds > 0 ? _ticks / (double)Stopwatch.Frequency / seconds * 100 : 0;
        return string.Create(c,
            $"reverb: room {reverb.RoomType} {reverb.Room.Name} wet {reverb.RoomWet:0.###} time {reverb.Room.Time:0.###} s damping {reverb.Room.Damping:0.###} predelay {reverb.Room.Predelay:0.###} s; " +
            $"nonstreaming {(reverb.Nonstreaming ? 1 : 0)} streaming {(reverb.Streaming ? 1 : 0)}; sends {slots} feeding {_sending}; " +
            $"tail {(_network.Running ? "running" : "off")}; peaks in {SpeakerChecks.Db(_inputPeak):0.0} dB out {SpeakerChecks.Db(OutputPeak ?? 0f):0.0} dB; " +
            $"cpu {cpu:0.00}%; underruns {Skips}; latency {AudioServer.GetOutputLatency() * 1000:0.0} ms");
    }
}
