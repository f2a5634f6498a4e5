using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Godot;
using AudioStreamPlayer = Godot.AudioStreamPlayer;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Keeps tracked audio players in line with their <see cref="SoundModes">sound mode</see>.
/// A player whose group the mode doesn't play is paused rather than stopped. It resumes
/// where it was once the mode plays its group again.
/// </summary>
/// <remarks>
/// One-shots that the hold marks to be cut are stopped instead, and their
/// <c>Finished</c> signal is emitted.
/// </remarks>
public partial class SoundModeGate : Node
{
    private static readonly List<Entry> Tracked = [];

    /// <summary>Begins keeping a player according to its group's sound mode.</summary>
    public static void Track(Node player, SoundGroup group, SoundModes modes, bool oneShot = false, string? label = null)
    {
        var entry = new Entry { Player = player, Group = group, Modes = modes, Hold = new SoundModeHold{ OneShot = oneShot }, Label = label };
        Tracked.Add(entry);
        // The handler removes only this entry, so the same player tracked twice keeps its other
        // entry when it leaves the tree.
        player.TreeExiting += () => Tracked.Remove(entry);
        Apply(entry);
    }

    /// <summary>Begins keeping a player according to its group's sound mode, until it is untracked.</summary>
    /// <remarks>
    /// Unlike <see cref="Track"/>, the entry is kept when the player leaves the tree. It is
    /// dropped only when the player is untracked or freed.
    /// </remarks>
    public static void TrackUntilUntracked(Node player, SoundGroup group, SoundModes modes, bool oneShot = false, string? label = null)
    {
        var entry = new Entry { Player = player, Group = group, Modes = modes, Hold = new SoundModeHold{ OneShot = oneShot }, Label = label };
        Tracked.Add(entry);
        Apply(entry);
    }

    /// <summary>Stops keeping a player.</summary>
    public static void Untrack(Node player)
    {
        // The loop runs backwards so RemoveAt doesn't skip an entry, and every entry for the
        // player is removed.
        for (var i = Tracked.Count - 1; i >= 0; i--)
            if (Tracked[i].Player == player)
                Tracked.RemoveAt(i);
    }

    /// <summary>
    /// Announces that a player has started, to be kept under a sound mode. When the player is
    /// already tracked, its entry takes the new group and has its hold reset and reapplied.
    /// Otherwise the player is tracked anew.
    /// </summary>
    /// <remarks>Keyed on the player, not the label, so that it is always the same entry.</remarks>
    public static void Started(Node player, SoundGroup group, SoundModes? modes, bool oneShot = false, string? label = null)
    {
        // With no modes, nothing is tracked or changed.
        if (modes is null)
            return;
        
        // If a player has several entries, only the first is updated.
        if (FindEntry(player) is { } entry)
        {
            entry.Group = group;
            entry.Hold.Reset();
            entry.PausePending = false;
            Apply(entry);
        }
        else
            Track(player, group, modes, oneShot, label);
    }
    
    /// <summary>Finds a player's entry among those currently tracked.</summary>
    private static Entry? FindEntry(Node player)
    {
        foreach (var entry in Tracked)
            if (entry.Player == player)
                return entry;
        
        return null;
    }
    
    /// <summary>
    /// Always keeps the gate processing while the scene tree is paused.
    /// </summary>
    public override void _Ready() => ProcessMode = ProcessModeEnum.Always;

    public override void _Process(double delta)
    {
        using var scope = Pelbenia.Core.Diagnostics.Profiler.Scope(nameof(SoundModeGate));
        
        // Holds are applied first, so the cuts below come from holds already updated for this
        // frame's mode.
        ApplyAll();
        CutHeldOneShots();
    }

    /// <summary>
    /// Drops the entries whose player has been freed. It then brings every other tracked
    /// player into line with its sound mode.
    /// </summary>
    public static void ApplyAll()
    {
        // Freed players are dropped before Apply reads their properties. Entries from
        // TrackUntilUntracked leave only here or through Untrack.
        Tracked.RemoveAll(e => !GodotObject.IsInstanceValid(e.Player));
        foreach (var entry in Tracked)
            Apply(entry);
    }

    private static void Apply(Entry entry)
    {
        var playing = entry.Modes.Plays(entry.Group);
        
        switch (entry.Player)
        {
            case AudioStreamPlayer player:
            {
                var paused = entry.Hold.Apply(playing, player.Playing, player.StreamPaused);
                if (paused != player.StreamPaused)
                    player.StreamPaused = paused;
                
                break;
            }
            // This case must come before the AudioStreamPlayer3D case, which would otherwise also
            // match a PannedPlayer3D.
            case PannedPlayer3D player:
            {
                var paused = entry.Hold.Apply(playing, player.Playing, player.StreamPaused);
                if (paused != player.StreamPaused)
                {
                    player.StreamPaused = paused;
                    
                    // This reads StreamPaused back after setting it. If a requested pause hasn't
                    // taken yet, it is marked pending until a later frame shows it.
                    if (paused && !player.StreamPaused)
                        entry.PausePending = true;
                    else if (entry.PausePending && player.StreamPaused)
                    {
                        entry.PausePending = false;
                        Samples.TraceSample?.Invoke($"{entry.Label ?? player.Name} ({entry.Group}) paused once in the audio server, {player.GetPlaybackPosition():0.000} s in{(player.Held ? ", silent" : ", heard")}");
                    }
                }
                
                // Held follows the gate's decision, not whether StreamPaused reads back as paused.
                if (paused != player.Held)
                {
                    player.Held = paused;

                    if (!paused && player.Playing)
                        Samples.TraceSample?.Invoke($"{entry.Label ?? player.Name} ({entry.Group}) resumed by the sound mode");
                }
                
                break;
            }
            case AudioStreamPlayer3D player:
            {
                var paused = entry.Hold.Apply(playing, player.Playing, player.StreamPaused);
                if (paused != player.StreamPaused)
                    player.StreamPaused = paused;
                
                break;
            }
        }
    }

    /// <summary>The entries whose held one-shots are cut in this frame.</summary>
    private static readonly List<Entry> ToCut = [];

    private static void CutHeldOneShots()
    {
        // Due entries are collected first because emitting Finished can run handlers that track or
        // untrack players, and changing Tracked during this loop would throw.
        foreach (var entry in Tracked)
            if (entry.Hold.Cut)
                ToCut.Add(entry);
        
        if (ToCut.Count == 0)
            return;
        
        foreach (var entry in ToCut)
        {
            // The hold is reset before the validity check, so an entry whose player was freed is
            // cleared too, though nothing is stopped or signalled.
            entry.Hold.Reset();
            if (entry.Player is not { } syncable || !GodotObject.IsInstanceValid(syncable))
                continue;
            var position = "";
            switch (syncable)
            {
                case AudioStreamPlayer player:
                    // The position is formatted only when a trace is listening.
                    if (Samples.TraceSample is not null)
                        position = $", {player.GetPlaybackPosition():0.000} s in";
                    player.Stop();
                    // Stopping leaves StreamPaused as it was, so it is cleared here and the player
                    // doesn't start its next playback paused.
                    player.StreamPaused = false;
                    break;
                case AudioStreamPlayer3D player:
                    if (Samples.TraceSample is not null)
                        position = entry.PausePending ? ", before its playback reached the audio server" : $", {player.GetPlaybackPosition():0.000} s in{(player is PannedPlayer3D { Held: true } ? ", silent" : ", heard")}";
                    player.Stop();
                    player.StreamPaused = false;
                    break;
                default:
                    continue;
            }
            Samples.TraceSample?.Invoke($"{entry.Label ?? syncable.Name} ({entry.Group}) cut by sound mode {(int)entry.Modes.Current} ({entry.Modes.Current}){position}: a one-shot isn't resumed");
            // PausePending is cleared only after its value has been used in the trace above.
            entry.PausePending = false;
            // Stop doesn't emit Finished in Godot, so it is emitted here for listeners waiting on
            // the one-shot's end.
            syncable.EmitSignal(AudioStreamPlayer.SignalName.Finished);
        }
        
        // The list is static and reused, so it must be emptied for the next frame.
        ToCut.Clear();
    }

    private sealed class Entry
    {
        public required Node Player;
        public required SoundGroup Group;
        public required SoundModes Modes;
        public required SoundModeHold Hold;
        public string? Label;
        
        /// <summary>
        /// True once a pause has been set on a <see cref="PannedPlayer3D"/> whose
        /// <c>StreamPaused</c> doesn't yet read back as paused. It stays true until the pause
        /// shows, or until the entry is restarted or its one-shot is cut.
        /// </summary>
        public bool PausePending;
    }
}
