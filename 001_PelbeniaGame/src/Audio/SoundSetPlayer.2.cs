/*
 * Turns the world's sound-set line events into positional stream players parented under the root,
 * keeping at most one player per speaker in a dictionary. A new line, or a cut, stops and frees
 * that speaker's current player first. Each frame, _Process moves every live player's source to
 * its speaker's current position and drops entries whose player no longer exists.
 */
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Plays creature sound-set lines as positional voices that follow their speaker. A new line
/// from the same speaker replaces the one still playing.
/// </summary>
public partial class SoundSetPlayer : Node
{
    private GameWorld _world = null!;
    private Node3D _root = null!;
    private SoundMixer _mixer = null!;
    private readonly Dictionary<CreatureObject, PositionalStreamPlayer> _lines = [];
    /// <summary>
    /// Collects speakers whose player is gone during the _Process loop, because the dictionary
    /// cannot change while it is enumerated; it is cleared after each pass.
    /// </summary>
    private readonly List<CreatureObject> _ended = [];

    public void Initialize(GameWorld world, Node3D root, SoundMixer mixer)
    {
        _world = world;
        _root = root;
        _mixer = mixer;
        world.SoundSetLineSpoken += OnLine;
        world.SoundSetLineCut += Stop;
    }

    public override void _ExitTree()
    {
        _world.SoundSetLineSpoken -= OnLine;
        _world.SoundSetLineCut -= Stop;
    }

    private void OnLine(SoundSetLine line)
    {
        if (GodotObject.IsInstanceValid(_root) && SoundStreams.From(line.Sound) is { } mp3)
        {
            // Stopping first keeps one line per speaker; the new player then takes over the
            // dictionary entry.
            Stop(line.Speaker);
            var setting = _mixer.Group(line.Group);
            // SilentDistance is raised to at least FullVolumeDistance, so a group set to 10 m full
            // and 5 m silent plays as 10..10 m.
            var player = new PositionalStreamPlayer
            {
                Stream = mp3, Gain = _mixer.StreamGain(line.Group, 127),
                FullVolumeDistance = setting.FullVolumeDistance,
                SilentDistance = Math.Max(setting.FullVolumeDistance, setting.SilentDistance),
                Obstruction = _mixer.Obstruction, Looping = false,
                Voice = new StreamVoiceHandle(_mixer.Voices, line.Group, false)
            };
            if (_world.Trace)
            {
                var label = $"[trace] soundset {line.Speaker.Tag} {line.ResRef} ({line.Group}, {player.FullVolumeDistance:0}..{player.SilentDistance:0} m)";
                player.Trace = what =>
                {
                    ConsoleLog.Print(label + " " + what);
                };
            }
            _root.AddChild(player);
            player.Source = _root.ToGlobal(GameSpace.V(line.Speaker.Position));
            var speaker = line.Speaker;
            player.Finished += () =>
            {
                // The entry is removed only if it still holds this player, so a finished line
                // cannot evict a newer line from the same speaker.
                if (_lines.TryGetValue(speaker, out var active) && ReferenceEquals(active, player))
                    _lines.Remove(speaker);
                player.QueueFree();
            };
            _lines[speaker] = player;
            player.Start();
            SoundModeGate.Track(player, line.Group, _mixer.Modes);
            if (player.Trace is { } trace && _mixer.Modes.StartsPaused(line.Group))
                trace($"held at its start by sound mode {_mixer.Modes.Current}");
        }
    }

    private void Stop(CreatureObject speaker)
    {
        // The entry is taken out in either case, and an already freed player is simply dropped.
        if (_lines.Remove(speaker, out var line) && GodotObject.IsInstanceValid(line))
        {
            line.Stop();
            line.QueueFree();
        }
    }

    public override void _Process(double delta)
    {
        using var _p = Profiler.Scope("SoundSetPlayer");
        if (_lines.Count == 0 || !GodotObject.IsInstanceValid(_root)) return;
        foreach (var (speaker, player) in _lines)
        {
            // A player freed by its Finished handler or elsewhere shows up here as invalid.
            if (!GodotObject.IsInstanceValid(player)) { _ended.Add(speaker); continue; }
            player.Source = _root.ToGlobal(GameSpace.V(speaker.Position));
        }
        foreach (var speaker in _ended) _lines.Remove(speaker);
        _ended.Clear();
    }
}
