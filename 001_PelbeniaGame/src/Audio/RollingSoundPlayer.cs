/*
 * Keeps one looping positional sample for each rolling creature, driven by the world's
 * RollingSoundChanged events. OnChanged adds, replaces or removes a creature's entry and starts
 * its sample through Start, and Free stops the player and queues it for deletion. Each frame,
 * _Process moves every live player to its creature and drops destroyed creatures. When the retry
 * countdown runs out, it also restarts any roll whose player is missing or being deleted.
 * Initialize must run before the node leaves the tree, because _ExitTree unsubscribes through the
 * world that Initialize stored.
 */
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>Plays creatures' rolling sounds as the world reports them. Each roll follows its creature and is stopped
/// when the creature stops rolling or is destroyed. A roll that could not start is retried at a fixed interval.</summary>
public partial class RollingSoundPlayer : Node
{
    /// <summary>
    /// Holds one entry per creature with a non-stopped roll; an entry stays even when its player
    /// failed to start, so _Process can retry it.
    /// </summary>
    private readonly Dictionary<CreatureObject, Roll> _rolls = new();
    /// <summary>
    /// Destroyed creatures are collected here and removed after the loop, since a Dictionary cannot
    /// be changed while it is enumerated.
    /// </summary>
    private readonly List<CreatureObject> _gone = new();
    private GameWorld _world = null!;
    private Node3D? _root;
    private SoundMixer _mixer = null!;

    private const float RetrySeconds = 0.25f;

    /// <summary>
    /// Seconds left until the next retry; it starts at 0, so the first frame with rolls retries at
    /// once.
    /// </summary>
    private float _retry;

    public void Initialize(GameWorld world, Node3D root, SoundMixer mixer)
    {
        _world = world;
        _root = root;
        _mixer = mixer;
        world.RollingSoundChanged += OnChanged;
    }

    public override void _ExitTree()
    {
        _world.RollingSoundChanged -= OnChanged;
    }

    private void OnChanged(RollingSoundChange change)
    {
        if (change.Speed == RollSpeed.Stopped)
        {
            if (_rolls.Remove(change.Creature, out Roll? old))
                Free(old, "stopped");
            return;
        }
        // A new change for a creature already rolling replaces its player rather than adding a
        // second one, and the old player is freed without a trace line.
        if (_rolls.TryGetValue(change.Creature, out Roll? roll))
        {
            Free(roll, null);
            roll.Change = change;
        }
        else
            _rolls[change.Creature] = roll = new Roll(change);
        Start(roll, false);
    }

    private void Start(Roll roll, bool retry)
    {
        if (!IsInstanceValid(_root))
            return;
        RollingSoundChange change = roll.Change;
        SoundFile sound = _world.LoadSample(change.ResRef);
        roll.Player = Samples.Play3D(_root, sound, At(change.Creature), _mixer, change.Group, 127, change.ResRef, loop: true, retraced: true);
        if (roll.Player is { } player && SoundMixer.FixedVarianceFactor(sound.SampleRate, change.FixedVariance) is { } scale)
            player.PitchScale = scale;
        if (!_world.Trace)
            return;
        // A failed start is reported only on the first try, so retries add no repeated lines.
        if (roll.Player is { } playing)
            ConsoleLog.Print($"[trace] roll {change.ResRef} for {change.Creature}: playing {change.Speed.ToString().ToLowerInvariant()} at x{playing.PitchScale:0.###} ({change.Group})");
        else if (!retry)
            ConsoleLog.Print($"[trace] roll {change.ResRef} for {change.Creature}: not started (retried every {RetrySeconds} s)");
    }

    private void Free(Roll roll, string? why)
    {
        if (IsInstanceValid(roll.Player))
        {
            roll.Player.Stop();
            roll.Player.QueueFree();
        }
        // Player is cleared even when it was already invalid, so a kept roll counts as not playing
        // until Start sets a new player.
        roll.Player = null;
        if (why is not null && _world.Trace)
            ConsoleLog.Print($"[trace] roll {roll.Change.ResRef} for {roll.Change.Creature}: {why}");
    }

    public override void _Process(double delta)
    {
        using Profiler.ScopeHandle _ = Profiler.Scope("RollingSoundPlayer");
        if (_rolls.Count == 0 || !IsInstanceValid(_root))
            return;
        // With 0.1 s frames starting from 0.25, the counter reads 0.15, then 0.05, then -0.05, so
        // the third frame retries and resets it to 0.25.
        _retry -= (float)delta;
        bool retry = _retry <= 0;
        if (retry)
            _retry = RetrySeconds;
        foreach ((CreatureObject creature, Roll roll) in _rolls)
        {
            // A live player follows its creature through _root's global transform; a missing or
            // deleting player is restarted only on retry frames.
            if (creature.Destroyed)
                _gone.Add(creature);
            else if (IsInstanceValid(roll.Player) && !roll.Player.IsQueuedForDeletion())
                roll.Player.Source = _root!.ToGlobal(At(creature));
            else if (retry)
                Start(roll, true);
        }
        foreach (CreatureObject creature in _gone)
            if (_rolls.Remove(creature, out Roll? roll))
                Free(roll, "creature gone");
        _gone.Clear();
    }

    /// <summary>Where a roll sounds: the creature's position in render space.</summary>
    private static Vector3 At(CreatureObject creature) => GameSpace.V(creature.Position);

    /// <summary>
    /// Pairs the latest change for a creature with its current player, which is null while the roll
    /// is not playing.
    /// </summary>
    private sealed class Roll
    {
        public Roll(RollingSoundChange change) => Change = change;

        public RollingSoundChange Change { get; set; }

        public LevelledPlayer3D? Player { get; set; }
    }
}
