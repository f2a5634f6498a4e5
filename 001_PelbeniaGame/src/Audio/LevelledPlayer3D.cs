using System;
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>A mono positional sample voice. Each frame it works out its gain, pan and reverb send
/// from the listener's position, its distance range and the sound's obstruction. A one-shot player
/// can be rented from a pool (<see cref="Rent"/>). When it ends, it goes back to that pool instead
/// of being freed.</summary>
public partial class LevelledPlayer3D : PannedPlayer3D
{
    /// <summary>The voice's place in its sound's obstruction trace; null while no trace is
    /// running.</summary>
    private SoundObstructionSlot _slot;

    /// <summary>The cache that holds <see cref="_slot"/>; null while no trace is running.</summary>
    private SoundObstructionCache _cache;

    /// <summary>The most idle players the pool keeps; past it a recycled player is freed.</summary>
    private const int MaxIdle = 48;

    /// <summary>Players waiting to be rented again.</summary>
    private static readonly List<LevelledPlayer3D> Idle = new();

    /// <summary>The mixer's voice table and the voice this pooled player holds; null while it
    /// holds none.</summary>
    private SoundVoices _voices;
    private SoundVoice _voice;

    /// <summary>The hook <see cref="_voice"/> raises when the mixer takes it back.</summary>
    private readonly Action _voiceTaken;

    /// <summary>The obstruction the running trace currently gives this voice; 0 when there is
    /// none.</summary>
    public float ObstructionValue => _slot?.Value ?? 0f;

    /// <summary>Whether the voice plays once and is stopped when it leaves its range.</summary>
    public bool OneShot { get; set; }

    /// <summary>Receives this player's trace lines; null when nothing is traced.</summary>
    public Action<string> Trace { get; set; }

    /// <summary>The sound's own gain before distance, pan and obstruction are applied.</summary>
    public float Gain { get; set; } = 1f;

    /// <summary>The distance at which the voice stops getting louder.</summary>
    public float FullVolumeDistance { get; set; } = 10f;

    /// <summary>The distance at which the voice has faded to nothing.</summary>
    public float SilentDistance { get; set; } = 20f;

    public LevelledPlayer3D()
    {
        // Finished ends the obstruction trace for every player, pooled or not, whether the stream
        // ended or UpdateLevel raised Finished by hand.
        Finished += EndObstruction;
        // Kept in a field so that the delegate hooked onto a voice in Hold is the same one LetGo
        // unhooks.
        _voiceTaken = OnVoiceTaken;
        ReverbSend = ReverbSendKind.Sample;
        SoundPlayers.Track(this, SoundPlayerKind.Sample3D);
    }

    /// <summary>Hands out an idle player from the pool, moved under <paramref name="parent"/> if
    /// needed, or a new one that returns itself to the pool when it finishes.</summary>
    /// <remarks>Players that are no longer valid, are queued for deletion or have left the tree
    /// are skipped.</remarks>
    internal static LevelledPlayer3D Rent(Node3D parent)
    {
        // Pops from the end, so the most recently recycled player is reused first. An entry that
        // fails the checks is dropped from the pool for good.
        while (Idle.Count > 0)
        {
            LevelledPlayer3D player = Idle[^1];
            Idle.RemoveAt(Idle.Count - 1);
            // Recycled players stay in the tree with processing off, so one that is freed, queued
            // for deletion or out of the tree can't be reused.
            if (!GodotObject.IsInstanceValid(player) || player.IsQueuedForDeletion() || !player.IsInsideTree()) continue;
            if (player.GetParent() != parent)
            {
                player.GetParent().RemoveChild(player);
                parent.AddChild(player);
            }

            // Recycle turned processing off; without this the reused voice would never update its
            // level.
            player.SetProcess(true);
            return player;
        }

        LevelledPlayer3D fresh = new();
        // These hooks are added once, at creation, and stay through every reuse, so a rented
        // player must not be hooked again.
        fresh.Finished += fresh.Recycle;
        // Leaving the tree releases a held voice even though the player never finished.
        fresh.TreeExiting += fresh.LetGo;
        parent.AddChild(fresh);
        return fresh;
    }

    /// <summary>Hands this pooled player the mixer voice it plays under, so that the voice is
    /// released when the player is recycled or leaves the tree.</summary>
    internal void Hold(SoundVoices voices, SoundVoice voice)
    {
        _voices = voices;
        _voice = voice;
        voice.Stopped += _voiceTaken;
    }

    /// <summary>The mixer taking the voice back: the player stops and goes back to the
    /// pool.</summary>
    private void OnVoiceTaken()
    {
        // The mixer may take the voice back after this node has been freed.
        if (!GodotObject.IsInstanceValid(this)) return;
        Stop();
        // Recycle is called directly here instead of waiting for Finished.
        Recycle();
    }

    /// <summary>Releases the voice and returns the player to <see cref="Idle"/>, or frees it when
    /// the pool is full.</summary>
    private void Recycle()
    {
        // The voice is released and the trace ended before the player can go back into the pool.
        LetGo();
        EndObstruction();
        // Cleared so that a rented player doesn't start paused from its previous sound.
        StreamPaused = false;
        SetProcess(false);
        // At most 48 idle players are kept; the rest are freed.
        if (Idle.Count < MaxIdle) Idle.Add(this);
        else QueueFree();
    }

    /// <summary>Releases the held voice to the mixer without recycling the player.</summary>
    private void LetGo()
    {
        if (_voice != null)
        {
            // Unhooked first, so that once the voice is back with the mixer, it no longer reaches
            // this player.
            _voice.Stopped -= _voiceTaken;
            _voices.Release(_voice);
            // Pairs with the TrackUntilUntracked that Samples does for pooled players, so it
            // happens only when a voice was held.
            SoundModeGate.Untrack(this);
        }

        // Nulling both makes a second call, from Recycle or TreeExiting, do nothing.
        _voice = null;
        _voices = null;
    }

    /// <summary>Every frame, updates the voice's level under its own profiling scope.</summary>
    public override void _Process(double delta)
    {
        using (Profiler.Scope("Voices")) UpdateLevel();
    }

    /// <summary>Ends the voice's obstruction trace when it leaves the tree.</summary>
    public override void _ExitTree()
    {
        EndObstruction();
    }

    /// <summary>Works out the voice's channel gains from the listener's position, the distance
    /// range, the sound's gain and its obstruction, and renders them. It also sets the reverb send
    /// from the gains without obstruction. A one-shot that has left its range is stopped and
    /// reported finished.</summary>
    public void UpdateLevel()
    {
        // With no listener, the last rendered level stays as it is.
        if (!AudioListener.TryGet(this, out Transform3D listener, out Vector3 ear, out Transform3D view)) return;

        float distance = ear.DistanceTo(Source);

        // Out of range: a one-shot is stopped rather than kept playing silently.
        if (OneShot && Playing && SoundRange.Sample(false, distance, SilentDistance) == RangeAction.Stop)
        {
            Stop();
            Trace?.Invoke($"left range ({distance:0.0} m), stopped");
            // Raised by hand so the Finished handlers run: the trace ends, and a pooled player is
            // recycled.
            EmitSignal(AudioStreamPlayer3D.SignalName.Finished);
            return;
        }

        (float azimuth, float drift) = Axes(view, ear, Source);

        // Read once, so that the gains and the reverb send decision use the same value.
        float obstruction = ObstructionValue;
        (float left, float right) = SoundMixer.SampleChannelGains(Rules.SampleLaw, Gain,
                                                                  distance, FullVolumeDistance, SilentDistance,
                                                                  azimuth, drift, obstruction);

        Render(listener, view, ear, left, right);

        // The reverb send follows the unobstructed gains.
        if (ReverbSend != ReverbSendKind.None)
        {
            float sendLeft = left, sendRight = right;
            // Unobstructed, the send just reuses the rendered gains. Only an obstructed voice
            // needs a second calculation with obstruction 0.
            if (obstruction > 0f)
            {
                (sendLeft, sendRight) = SoundMixer.SampleChannelGains(Rules.SampleLaw, Gain,
                                                                      distance, FullVolumeDistance, SilentDistance,
                                                                      azimuth, drift, 0f);
            }

            ReverbVolume = EnvironmentReverb.SampleVolume(sendLeft, sendRight);
        }
    }

    /// <summary>Starts an obstruction trace from the voice to the listener in
    /// <paramref name="cache"/>, ending any trace it already had. When <paramref name="retraced"/>
    /// is set the trace follows the voice and the listener as they move, and
    /// <paramref name="changed"/> hears of each new value.</summary>
    /// <returns>The obstruction the trace starts with; 0 when nothing listens.</returns>
    public float BeginObstruction(SoundObstructionCache cache, bool retraced, Action<float> changed = null)
    {
        // An earlier slot is stopped first, so the cache never holds two for this voice.
        EndObstruction();
        // With no listener, no trace starts and ObstructionValue stays 0.
        if (!AudioListener.TryGet(this, out Transform3D _, out Vector3 listenerEar)) return 0f;
        _cache = cache;
        _slot = cache.Start(PositionalStreamPlayer.Now, GameSpace.ToGame(Source), GameSpace.ToGame(listenerEar),
                            retraced, false,
                            retraced ? new Func<(System.Numerics.Vector3, System.Numerics.Vector3)?>(Where) : null);
        _slot.Changed = changed;
        return _slot.Value;
    }

    /// <summary>The voice's and the listener's current positions in game space; null once the
    /// player is gone, has stopped, or nothing listens.</summary>
    private (System.Numerics.Vector3 Emitter, System.Numerics.Vector3 Ear)? Where()
    {
        // Null tells the trace there is nothing left to follow: the node is freed, stopped, or
        // there is no listener.
        if (!GodotObject.IsInstanceValid(this) || (!Playing && !StreamPaused)
                                               || !AudioListener.TryGet(this, out _, out Vector3 listenerEar))
        {
            return null;
        }

        return (GameSpace.ToGame(Source), GameSpace.ToGame(listenerEar));
    }

    /// <summary>Stops the running obstruction trace, if any.</summary>
    private void EndObstruction()
    {
        // _cache is checked because _slot alone is nulled elsewhere.
        if (_slot != null) _cache?.Stop(_slot);
        _slot = null;
    }
}
