using System;
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

public partial class LightsaberAudio : Node
{
    // How often hums that are not playing are checked again.
    private const float RetrySeconds = 0.5f;

    // One hum per powered item. Gone when its owner or the item does.
    private readonly Dictionary<ItemObject, Hum> _hums = new();
    /// <summary>
    /// Power-ons held back because the blade is still at the hip; at most one per item.
    /// </summary>
    private readonly List<LightsaberPowerChange> _waiting = new();
    private readonly Dictionary<string, SoundFile> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ItemObject> _gone = new();
    private LoadedArea _area;
    private GameData _data;
    private SoundMixer _mixer;
    private float _retry;

    public void Initialize(LoadedArea area, GameData data, SoundMixer mixer)
    {
        (_area, _data, _mixer) = (area, data, mixer);
        area.World.LightsaberPowerChanged += OnPowerChanged;
    }

    public override void _ExitTree() => _area.World.LightsaberPowerChanged -= OnPowerChanged;

    private void OnPowerChanged(LightsaberPowerChange change)
    {
        // A new change on the item supersedes whoever was waiting on it; a power
        // going off has nothing waiting to play.
        if (_waiting.RemoveAll(w => w.Item == change.Item) > 0 && !change.Powered) return;
        // A blade powered while still holstered waits until it leaves the hip.
        if (change.Powered && AtHip(change)) { _waiting.Add(change); return; }
        Sound(change);
    }

    private bool AtHip(LightsaberPowerChange change)
    {
        foreach (var creature in _area.Creatures)
            if (creature.Core == change.Owner)
                return creature.HolstersItem(change.Item);
        return false;
    }

    private void Sound(LightsaberPowerChange change)
    {
        var baseitems = _data.Get2DA("baseitems");
        // The power-up or power-down sound plays only for a heard transition.
        if (change.Transition && !change.Silent && change.Hung)
        {
            var transition = baseitems.GetString(change.Item.BaseItem, change.Powered ? "powerupsnd" : "powerdownsnd");
            if (transition is { Length: > 0 })
                Samples.PlayOneShot3D(_area.Root, Sound(transition), At(change.Owner), _mixer, SoundGroup.SingleShotPositional, 127, transition);
        }
        if (!change.Powered)
        {
            // Stopping removes the hum entry whether or not its player still exists.
            if (_hums.Remove(change.Item, out var stopped) && GodotObject.IsInstanceValid(stopped.Player))
                stopped.Player.QueueFree();
            return;
        }
        // A change to the state that's already sounding isn't a turn-on.
        if (change.Silent || _hums.ContainsKey(change.Item)) return;
        if (baseitems.GetString(change.Item.BaseItem, "poweredsnd") is not { Length: > 0 } sound) return;
        // A hum for a blade that isn't in hand is kept but not played.
        var hum = _hums[change.Item] = new Hum(change.Owner, sound) { Unheard = !change.Hung };
        if (change.Hung) Start(hum);
    }

    private SoundFile Sound(string resRef)
    {
        if (!_sounds.TryGetValue(resRef, out var sound))
            _sounds[resRef] = sound = _data.TryReadSample(resRef);
        return sound;
    }

    private void Start(Hum hum)
    {
        hum.Player = Samples.Play3D(_area.Root, Sound(hum.Sound), At(hum.Owner), _mixer, SoundGroup.SingleShotPositional,
            loop: true, name: hum.Sound);
        // The reach scales the player's own gain.
        if (hum.Player is not { } player) return;
        hum.FullGain = player.Gain;
        // FullGain keeps the mixer's gain before the reach factor, so each later frame scales from
        // it instead of compounding.
        player.Gain = hum.FullGain * hum.Reach.Reset(player.ObstructionValue);
        player.UpdateLevel();
    }

    // Level and obstruction of the owner's loudest playing hum, if any.
    public (float level, float obstruction)? LoudestHum(GameObject owner)
    {
        (float, float)? loudest = null;
        foreach (var hum in _hums.Values)
            if (hum.Owner == owner && GodotObject.IsInstanceValid(hum.Player)
                && (loudest is not { } l || hum.Player.Level > l.Item1))
                loudest = (hum.Player.Level, hum.Player.ObstructionValue);
        return loudest;
    }

    public override void _Process(double delta)
    {
        using var scope = Profiler.Scope(nameof(LightsaberAudio));
        // Backwards, so RemoveAt keeps the indices still to visit valid.
        for (var i = _waiting.Count - 1; i >= 0; i--)
        {
            var change = _waiting[i];
            // A waiting change whose item was destroyed or changed hands is dropped without sound.
            if (change.Item.Destroyed || change.Item.Possessor != change.Owner.Id) _waiting.RemoveAt(i);
            else if (!AtHip(change)) { _waiting.RemoveAt(i); Sound(change); }
        }
        // Checking whether each blade is in hand is throttled.
        _retry -= (float)delta;
        var poll = _retry <= 0;
        // Every 0.5 s one frame polls: hand checks and restarts of dead players happen only then.
        if (poll) _retry = RetrySeconds;
        foreach (var (item, hum) in _hums)
        {
            // Removal is deferred to _gone because the dictionary cannot change while being
            // enumerated.
            if (item.Destroyed || item.Possessor != hum.Owner.Id) { _gone.Add(item); if (GodotObject.IsInstanceValid(hum.Player)) hum.Player.QueueFree(); continue; }
            if (hum.Unheard) { if (poll && _area.World.HandItemHung(hum.Owner, item)) { hum.Unheard = false; Start(hum); } continue; }
            if (poll && !_area.World.HandItemHung(hum.Owner, item))
            {
                // The blade left the hand: stop the sound but keep the hum.
                hum.Unheard = true;
                if (GodotObject.IsInstanceValid(hum.Player)) hum.Player.QueueFree();
                hum.Player = null;
                continue;
            }
            if (!GodotObject.IsInstanceValid(hum.Player)) { if (poll) Start(hum); continue; }
            var player = hum.Player;
            // The player follows its owner every frame, one unit above the position.
            player.Source = _area.Root.ToGlobal(At(hum.Owner));
            player.Gain = hum.FullGain * hum.Reach.Update(player.ObstructionValue, (float)delta);
        }
        foreach (var item in _gone) _hums.Remove(item);
        _gone.Clear();
    }

    private sealed class Hum(CreatureObject owner, string sound)
    {
        public CreatureObject Owner { get; } = owner;
        public string Sound { get; } = sound;
        public LevelledPlayer3D Player { get; set; }
        public float FullGain { get; set; }
        public BladeHumLevel Reach { get; } = new();
        public bool Unheard { get; set; }
    }

    private static Vector3 At(CreatureObject owner) => GameSpace.V(owner.Position + new System.Numerics.Vector3(0, 0, 1));
}
