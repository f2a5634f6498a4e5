/*
 * Runs a looping or one-shot 3D stream by listener distance on every frame. UpdateLevel parks,
 * meaning stops, the stream when the listener is out of range. When the listener is back in range
 * and the player is not Held, it wakes the stream by acquiring a voice. It also sets the left and
 * right gains and the reverb level from distance, direction and obstruction. Start only marks the
 * player parked, so UpdateLevel decides whether it actually plays. An obstruction slot is opened
 * on wake and closed whenever the stream parks, loses its voice or exits the tree.
 */
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

public partial class PositionalStreamPlayer : PannedPlayer3D
{
    /// <summary>
    /// Seconds since engine start, used as the timestamp for the obstruction cache.
    /// </summary>
    internal static float Now => Time.GetTicksMsec() / 1000f;

    private SoundObstructionSlot? _slot;
    private StreamVoiceHandle? _voice;
    /// <summary>
    /// _started picks "started" or "restarted" in the trace, and _silent keeps the last silent
    /// state so that only changes are traced.
    /// </summary>
    private bool _started, _silent;

    public SoundObstructionCache? Obstruction { get; set; }
    public System.Action<float>? ObstructionChanged { get; set; }
    public System.Action<string>? Trace { get; set; }

    public float Gain { get; set; } = 1f;
    public float FullVolumeDistance { get; set; } = 10f;
    public float SilentDistance { get; set; } = 20f;
    public bool Looping { get; set; } = true;
    public bool Held { get; set; }
    /// <summary>
    /// The setter moves the Lost subscription from the old handle to the new one, so only the
    /// current handle can stop this player.
    /// </summary>
    public StreamVoiceHandle? Voice
    {
        get => _voice;
        set
        {
            if (_voice != null) _voice.Lost -= OnVoiceLost;
            _voice = value;
            if (value != null) value.Lost += OnVoiceLost;
        }
    }
    public bool Parked { get; private set; }
    public float ObstructionValue => _slot?.Value ?? 0f;
    /// <summary>
    /// Parked counts as active, so a stream waiting out of range still counts as in use.
    /// </summary>
    public bool Active => Playing || StreamPaused || Parked;

    public void Start()
    {
        Parked = true;
        UpdateLevel();
    }

    public override void _Process(double delta)
    {
        using (Profiler.Scope("Voices")) UpdateLevel();
    }

    public override void _ExitTree()
    {
        EndObstruction();
        _voice?.Release();
    }
    public PositionalStreamPlayer()
    {
        ReverbSend = ReverbSendKind.Stream;
    }

    public override void _Ready()
    {
        Finished += () =>
        {
            _voice?.Release();
            Trace?.Invoke("ended");
        };
    }

    private void OnVoiceLost()
    {
        if (!GodotObject.IsInstanceValid(this)) return;
        Stop();
        StreamPaused = false;
        EndObstruction();
        // A looping voice stays parked so it can resume later. Otherwise, including when there is
        // no handle, the stream reports Finished.
        if (_voice is { Looping: true }) Parked = true;
        else
        {
            Parked = false;
            EmitSignal(AudioStreamPlayer3D.SignalName.Finished);
        }
    }

    public void UpdateLevel()
    {
        if (!AudioListener.TryGet(this, out var listenerTransform, out var listener, out var transform)) return;

        float distance = listener.DistanceTo(Source);
        var action = SoundRange.Stream(Looping, distance, SilentDistance);
        if (action == RangeAction.Stop)
        {
            if (Playing || StreamPaused)
            {
                Stop();
                StreamPaused = false;
                Trace?.Invoke($"parked (listener {distance:0.0} m)");
            }
            Parked = true;
            EndObstruction();
            _voice?.Release();
            // Setting both the volume and the max level to -80 dB keeps the stopped player
            // inaudible.
            VolumeDb = MaxDb = -80f;
            return;
        }
        bool wake = Parked && !Held;
        // If no voice is free, the stream stays parked and silent. A non-looping stream gives up
        // and reports Finished instead of waiting.
        if (wake && _voice != null && !_voice.Acquire())
        {
            VolumeDb = MaxDb = -80f;
            if (!_voice.Looping)
            {
                Parked = false;
                EmitSignal(AudioStreamPlayer3D.SignalName.Finished);
            }
            return;
        }

        // Obstruction starts on wake, or later if a cache is assigned while the stream is already
        // unparked.
        if (wake || _slot == null && Obstruction != null && !Parked)
        {
            BeginObstruction(listener);
        }

        var toSource = Source - listener;
        // A near-zero offset, with the listener on the source, would not normalize, so the
        // direction falls back to zero.
        var towards = toSource.LengthSquared() > 1e-8f
            ? GameSpace.ToGame(toSource.Normalized())
            : System.Numerics.Vector3.Zero;
        var forward = GameSpace.ToGame((-transform.Basis.Z).Normalized());
        bool silent = action == RangeAction.Silent;
        if (silent != _silent && Trace != null && !wake && Playing)
            Trace($"{(silent ? "silent, playing on" : "audible")} (listener {distance:0.0} m)");
        _silent = silent;
        (float left, float right) = silent
            ? (0f, 0f)
            : SoundMixer.StreamChannelGains(Gain, distance, FullVolumeDistance, SilentDistance,
                towards, forward, ObstructionValue);
        Render(listenerTransform, transform, listener, left, right);
        // The direction term is the dot product of only the X and Y components of towards and
        // forward.
        ReverbVolume = silent || ReverbSend == ReverbSendKind.None ? 0f
            : SoundMixer.StreamLevel(Gain, distance, FullVolumeDistance, SilentDistance,
                towards.X * forward.X + towards.Y * forward.Y, ObstructionValue);

        // Play is called after Render, so the stream starts at the levels just computed.
        if (wake)
        {
            Parked = false;
            Play();
            Trace?.Invoke($"{(_started ? "restarted" : "started")} (listener {distance:0.0} m{(silent ? ", silent" : "")})");
            _started = true;
        }
    }


    private void BeginObstruction(Vector3 listener)
    {
        // Closes any previous slot first, so the player holds at most one slot.
        EndObstruction();
        var cache = Obstruction;
        if (cache == null) return;

        _slot = cache.Start(Now, GameSpace.ToGame(Source), GameSpace.ToGame(listener),
            retraced: true, stream: true, Where);
        // Where is passed as a callback so the cache can read positions again. It returns null
        // once the node is freed or no listener is found.
        _slot.Changed = value => ObstructionChanged?.Invoke(value);
        ObstructionChanged?.Invoke(_slot.Value);
    }

    private (System.Numerics.Vector3 Source, System.Numerics.Vector3 Listener)? Where()
    {
        if (!GodotObject.IsInstanceValid(this) || !AudioListener.TryGet(this, out _, out var listener)) return null;
        return (GameSpace.ToGame(Source), GameSpace.ToGame(listener));
    }

    private void EndObstruction()
    {
        if (_slot != null) Obstruction?.Stop(_slot);
        _slot = null;
    }
}
