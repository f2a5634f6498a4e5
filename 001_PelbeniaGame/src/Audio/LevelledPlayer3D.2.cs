using System;
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>A positional sample player: panned against the listener, faded between a full-volume and a silent
/// distance, and muffled through an obstruction slot. With <see cref="OneShot"/> set, leaving the range stops the
/// sample.</summary>
public partial class LevelledPlayer3D : PannedPlayer3D
{
    /// <summary>Finished players kept for reuse by <see cref="Rent"/>.</summary>
    private static readonly List<LevelledPlayer3D> Idle = new();

    /// <summary>
    /// Caps the pool; a finished player beyond 48 idle ones is freed instead of kept.
    /// </summary>
    private const int MaxIdle = 48;

    private SoundObstructionSlot? _slot;

    /// <summary>The bank a held voice is released to; null when no voice is held.</summary>
    private SoundVoices? _voices;

    private SoundVoice? _voice;
    private SoundObstructionCache? _cache;

    /// <summary>
    /// Kept as one delegate instance so that the -= in LetGo removes the same handler that Hold
    /// added.
    /// </summary>
    private readonly Action _voiceTaken;

    /// <summary>Linear gain applied to the sample.</summary>
    public float Gain { get; set; } = 1f;

    public float FullVolumeDistance { get; set; } = 10f;

    public float SilentDistance { get; set; } = 20f;

    /// <summary>The current obstruction level; 0 when no slot is held.</summary>
    public float ObstructionValue => _slot?.Value ?? 0f;

    /// <summary>When set, a playing sample is stopped, and reports finished, once the listener leaves its
    /// range.</summary>
    public bool OneShot { get; set; }

    public Action<string>? Trace { get; set; }

    public LevelledPlayer3D()
    {
        // Ending the obstruction on Finished releases the slot for players that are never
        // recycled.
        Finished += EndObstruction;
        _voiceTaken = OnVoiceTaken;
        ReverbSend = ReverbSendKind.Sample;
    }

    /// <summary>Another player under <paramref name="parent"/> to play through: a player that finished and was returned
    /// to <see cref="Idle"/>, re-parented if need be, or a fresh one.</summary>
    internal static LevelledPlayer3D Rent(Node3D parent)
    {
        while (Idle.Count > 0)
        {
            int last = Idle.Count - 1;
            LevelledPlayer3D player = Idle[last];
            Idle.RemoveAt(last);
            // Pooled players can be freed or taken out of the tree while idle; those are dropped
            // and the search goes on.
            if (!IsInstanceValid(player) || player.IsQueuedForDeletion() || !player.IsInsideTree())
                continue;
            if (player.GetParent() != parent)
            {
                // Moves a reused player to the caller's parent so that it follows that parent's
                // lifetime.
                player.GetParent().RemoveChild(player);
                parent.AddChild(player);
            }
            player.SetProcess(true);
            return player;
        }
        LevelledPlayer3D made = new();
        // Only players made here recycle themselves on Finished and release their voice when they
        // leave the tree.
        made.Finished += made.Recycle;
        made.TreeExiting += made.LetGo;
        parent.AddChild(made);
        return made;
    }

    /// <summary>Holds <paramref name="voice"/> from <paramref name="voices"/> while this plays; the player stops when
    /// the voice is taken.</summary>
    internal void Hold(SoundVoices voices, SoundVoice voice)
    {
        _voices = voices;
        _voice = voice;
        voice.Stopped += _voiceTaken;
    }

    /// <summary>Stops and recycles the player when its held voice is stopped.</summary>
    private void OnVoiceTaken()
    {
        // The voice can stop after this node has been freed; nothing is touched then.
        if (!IsInstanceValid(this))
            return;
        Stop();
        Recycle();
    }

    /// <summary>Releases what is held and returns the player to the idle list, or frees it when the list is
    /// full.</summary>
    private void Recycle()
    {
        LetGo();
        EndObstruction();
        StreamPaused = false;
        // Idle players stop updating until Rent turns processing back on.
        SetProcess(false);
        if (Idle.Count < MaxIdle)
            Idle.Add(this);
        else
            QueueFree();
    }

    /// <summary>Releases the held voice, if any, back to its bank.</summary>
    private void LetGo()
    {
        if (_voice is { } voice)
        {
            voice.Stopped -= _voiceTaken;
            // _voices is always set together with _voice in Hold, so it is not null here.
            _voices!.Release(voice);
            SoundModeGate.Untrack(this);
        }
        _voice = null;
        _voices = null;
    }

    public override void _Process(double delta)
    {
        using Profiler.ScopeHandle _ = Profiler.Scope("Voices");
        UpdateLevel();
    }

    public override void _ExitTree() => EndObstruction();

    /// <summary>Pans and levels the sample for the listener, stops a one-shot that left its range, and feeds the reverb
    /// send from the unobstructed gains.</summary>
    public void UpdateLevel()
    {
        // With no listener the last pan and level are kept as they were.
        if (!AudioListener.TryGet(this, out Transform3D listener, out Vector3 ear, out Transform3D view))
            return;
        float distance = ear.DistanceTo(Source);
        if (OneShot && Playing && SoundRange.Sample(false, distance, SilentDistance) == RangeAction.Stop)
        {
            Stop();
            Trace?.Invoke($"left range ({distance:0.0} m), stopped");
            // Finished is emitted by hand because Stop does not raise it; this lets a rented
            // player recycle itself.
            EmitSignal(SignalName.Finished);
            return;
        }
        (float angle, float elevation) = Axes(view, ear, Source);
        float level = ObstructionValue;
        (float Left, float Right) gains = SoundMixer.SampleChannelGains(Rules.SampleLaw, Gain, distance, FullVolumeDistance, SilentDistance, angle, elevation, level);
        Render(listener, view, ear, gains.Left, gains.Right);
        if (ReverbSend == ReverbSendKind.None)
            return;
        // The reverb send uses gains as if unobstructed, so an obstructed sample still feeds the
        // room reverb at its full distance level.
        if (level > 0)
        {
            (float Left, float Right) dry = SoundMixer.SampleChannelGains(Rules.SampleLaw, Gain, distance, FullVolumeDistance, SilentDistance, angle, elevation, 0);
            gains = dry;
        }
        ReverbVolume = EnvironmentReverb.SampleVolume(gains.Left, gains.Right);
    }

    /// <summary>Starts an obstruction slot for this sample from <paramref name="cache"/>, retraced from the live
    /// positions when <paramref name="retraced"/> is set; returns its level, or 0 when there is no listener.</summary>
    public float BeginObstruction(SoundObstructionCache cache, bool retraced, Action<float>? changed = null)
    {
        // Only one slot is held at a time; any earlier one goes back to its cache first.
        EndObstruction();
        if (!AudioListener.TryGet(this, out Transform3D _, out Vector3 ear))
            return 0;
        _cache = cache;
        _slot = cache.Start(PositionalStreamPlayer.Now, GameSpace.ToGame(Source), GameSpace.ToGame(ear),
            retraced, record: false, retraced ? Where : null);
        _slot.Changed = changed;
        return _slot.Value;
    }

    /// <summary>The sample's and the listener's positions in game space, or null once the player is gone, silent or
    /// without a listener.</summary>
    private (System.Numerics.Vector3 From, System.Numerics.Vector3 To)? Where()
    {
        // A paused stream still counts as audible, so its obstruction keeps being traced.
        if (!IsInstanceValid(this) || (!Playing && !StreamPaused) || !AudioListener.TryGet(this, out Transform3D _, out Vector3 ear))
            return null;
        return (GameSpace.ToGame(Source), GameSpace.ToGame(ear));
    }

    private void EndObstruction()
    {
        if (_slot is not null)
            _cache?.Stop(_slot);
        _slot = null;
    }
}
