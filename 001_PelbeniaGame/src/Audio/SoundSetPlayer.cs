using System;
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Plays a creature's soundset lines out in the world, one at a time per speaker. The line
/// travels: it takes the creature's position each frame and moves the emitter with it. A new
/// line from the same creature replaces the one still playing.
/// </summary>
public partial class SoundSetPlayer : Node
{
    private GameWorld _world;
    private Node3D _root;
    private SoundMixer _mixer;

    /// <summary>
    /// At most one live player per speaker. An entry is removed when its line finishes, is cut or
    /// replaced, or its node is found freed.
    /// </summary>
    private readonly Dictionary<CreatureObject, PositionalStreamPlayer> _lines = new();
    /// <summary>
    /// Scratch list for one _Process pass, kept across frames so no list is allocated each frame.
    /// </summary>
    private readonly List<CreatureObject> _ended = new();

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
        // Checked before Stop, so a line that has no root or no playable stream leaves the
        // speaker's current line playing.
        if (!IsInstanceValid(_root) || SoundStreams.From(line.Sound) is not { } stream)
        {
            return;
        }
        Stop(line.Speaker);

        // The group sets the full-volume and silent distances of the falloff.
        var group = _mixer.Group(line.Group);
        var player = new PositionalStreamPlayer
        {
            Stream = stream,
            Gain = _mixer.StreamGain(line.Group),
            FullVolumeDistance = group.FullVolumeDistance,
            SilentDistance = Math.Max(group.FullVolumeDistance, group.SilentDistance),
            Obstruction = _mixer.Obstruction,
            Looping = false,   // a soundset line is heard once, whatever the sound's own flag says
            Voice = new StreamVoiceHandle(_mixer.Voices, line.Group, looping: false),
        };
        if (_world.Trace)
        {
            string label = $"[trace] soundset {line.Speaker.Tag} {line.ResRef} ({line.Group}, {player.FullVolumeDistance:0}..{player.SilentDistance:0} m)";
            player.Trace = what => ConsoleLog.Print($"{label} {what}");
        }
        _root.AddChild(player);
        // The speaker's game position, through GameSpace, into the root's frame and then to global
        // space.
        player.Source = _root.ToGlobal(GameSpace.V(line.Speaker.Position));
        var speaker = line.Speaker;
        player.Finished += () =>
        {
            // A replaced line may still finish later; the identity check stops it from dropping
            // the newer line for the same speaker.
            if (_lines.TryGetValue(speaker, out var current) && current == player)
            {
                _lines.Remove(speaker);
            }
            player.QueueFree();
        };
        _lines[speaker] = player;
        player.Start();
        SoundModeGate.Track(player, line.Group, _mixer.Modes);
        if (player.Trace is { } trace && _mixer.Modes.StartsPaused(line.Group))
        {
            trace($"held at its start by sound mode {_mixer.Modes.Current}");
        }
    }

    private void Stop(CreatureObject speaker)
    {
        if (_lines.Remove(speaker, out var player) && IsInstanceValid(player))
        {
            player.Stop();
            player.QueueFree();
        }
    }

    /// <summary>
    /// Moves each line's source to its speaker's position as Godot sees it, so the line follows
    /// the creature wherever it walks; lines whose player is gone are dropped.
    /// </summary>
    public override void _Process(double delta)
    {
        using var frameScope = Profiler.Scope(nameof(SoundSetPlayer));
        if (_lines.Count == 0 || !IsInstanceValid(_root))
        {
            return;
        }

        // Each line's speaker, in Godot space: the line follows the creature wherever it walks.
        foreach (var (speaker, player) in _lines)
        {
            // The line's player has been freed: let it go rather than keep a dead node.
            if (!IsInstanceValid(player))
            {
                // Removed after the loop, because changing a Dictionary while it is being
                // enumerated throws.
                _ended.Add(speaker);
                continue;
            }
            player.Source = _root.ToGlobal(GameSpace.V(speaker.Position));
        }
        foreach (var speaker in _ended)
        {
            _lines.Remove(speaker);
        }
        _ended.Clear();
    }
}
