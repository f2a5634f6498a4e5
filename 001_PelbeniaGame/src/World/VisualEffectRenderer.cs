using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>
/// Follows the world's visual effects on objects: the looks of <see cref="EffectLooks"/> where one is
/// enabled, each lasting visual's SoundDuration loop at its object, and beams drawn from their source to
/// their target (the row's model, and its look where one is enabled) until their visual ends.
/// </summary>
public partial class VisualEffectRenderer : Node
{
    /// <summary>How often loops that are not playing are tried again.</summary>
    private const float RetrySeconds = 0.5f;

    private LoadedArea _area = null!;
    private GameData _data = null!;
    private SoundMixer _mixer = null!;
    private EffectLookRunner _looks = null!;
    private float _retry;

    /// <summary>
    /// Sample per resref, cached even when the read fails (null), so a missing sound is looked up
    /// only once.
    /// </summary>
    private readonly Dictionary<string, SoundFile?> _sounds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The lasting visuals on objects followed now, in start order.</summary>
    private readonly List<Shown> _shown = [];

    /// <summary>Beam looks fading out after their visual ended: the world time they started and ended at.</summary>
    private readonly List<(BeamLookNode Look, double Start, double Ended)> _fading = [];

    /// <summary>One lasting visual on an object: its loop, and for a beam what draws it.</summary>
    private sealed class Shown(VisualEffectPlayed effect, GameObject target, string? sound, double start)
    {
        public VisualEffectPlayed Effect { get; } = effect;
        public GameObject Target { get; } = target;
        public string? Sound { get; } = sound;
        public double Start { get; } = start;
        public LevelledPlayer3D? Player { get; set; }
        public StaticModel? Model { get; set; }
        /// <summary>The model's reference nodes, which its lightning emitters run to.</summary>
        public List<Node3D> Ends { get; } = [];
        public BeamLookNode? Look { get; set; }
        public bool Drawn => Model is not null || Look is not null;
    }

    /// <summary>
    /// Must run before the node enters processing; _ExitTree unsubscribes from the same world. The
    /// visuals the objects already show are picked up as by a viewer that joins late.
    /// </summary>
    public void Initialize(LoadedArea area, GameData data, SoundMixer mixer, OrbitCamera camera)
    {
        (_area, _data, _mixer) = (area, data, mixer);
        _looks = new EffectLookRunner(area.Root, (obj, hook, _) => Hook(obj, hook), area.Loader.CreatureOf);
        area.World.VisualEffect += OnVisual;
        area.World.VisualEffectEnded += OnEnded;
        var lasting = new List<VisualEffectPlayed>();
        foreach (var obj in area.World.Objects)
        {
            area.World.ActivePersistentVisuals(obj, lasting);
        }
        lasting.ForEach(OnVisual);
    }

    public override void _ExitTree()
    {
        _area.World.VisualEffect -= OnVisual;
        _area.World.VisualEffectEnded -= OnEnded;
        _shown.Clear();
        _fading.Clear();
        _looks.Clear();
    }

    private void OnVisual(VisualEffectPlayed effect)
    {
        var table = _data.Get2DA("visualeffects");
        var row = table.FindRow(effect.Row.ToString(CultureInfo.InvariantCulture));
        if (row < 0)
        {
            return;
        }

        // The row's model, read from the column the world reads impact models from.
        var model = table.GetString(row, "imp_impact_node") ?? "";
        var now = _area.World.Time;
        if (effect.Target is null)
        {
            _looks.TryStartAt(model, GameSpace.V(effect.Position), now, out _);
        }
        else if (effect.BeamSource is null)
        {
            _looks.TryStart(model, effect.Target, effect.Node ?? ObjectHooks.Impact(effect.Target), true, now, out _);
        }

        // Only a lasting visual on an object is followed; it goes with VisualEffectEnded.
        if (!effect.Persistent || effect.Target is not { } target)
        {
            return;
        }
        var shown = new Shown(effect, target, table.GetString(row, "SoundDuration") is { Length: > 0 } sound ? sound : null, now);
        if (effect.BeamSource is not null)
        {
            DrawBeam(shown, model);
        }
        if (shown.Sound is null && !shown.Drawn)
        {
            return;
        }
        _shown.Add(shown);
        Loop(shown);
    }

    private void OnEnded(long id, GameObject target)
    {
        var now = _area.World.Time;
        for (var i = _shown.Count - 1; i >= 0; i--)
        {
            if (_shown[i].Effect.EffectId == id && ReferenceEquals(_shown[i].Target, target))
            {
                Stop(_shown[i], now);
                _shown.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Builds the beam's model and its look; a look hides the model's parts but those it keeps.
    /// </summary>
    private void DrawBeam(Shown shown, string model)
    {
        shown.Look = EffectLooks.CreateBeam(model, out var keep);
        shown.Model = model.Length > 0 ? _area.Loader.BuildModel(model) : null;
        if (shown.Model is { } built)
        {
            SceneLighting.MarkEffect(built);
            if (keep is not null)
            {
                EffectLooks.Trim(built.Root, keep);
            }
            _area.Root.AddChild(built.Root);
            shown.Ends.AddRange(built.Root.FindChildren("*", "", recursive: true, owned: false)
                .OfType<Node3D>().Where(n => n.HasMeta(EmitterNode.ReferenceMeta)));
        }
        else if (shown.Look is null)
        {
            _area.World.LogOnce($"beam {shown.Effect.Row}: no model '{model}'");
            return;
        }
        if (shown.Look is { } look)
        {
            _area.Root.AddChild(look);
        }
        Aim(shown, shown.Start);
    }

    /// <summary>Lays the beam from its source's hook to the target's.</summary>
    private void Aim(Shown shown, double now)
    {
        var source = shown.Effect.BeamSource!;
        var from = HookPosition(source, SourceHook(source, shown.Effect.BeamNode));
        var to = HookPosition(shown.Target, ObjectHooks.Impact(shown.Target));
        if (shown.Model is { } model && GodotObject.IsInstanceValid(model.Root))
        {
            model.Root.GlobalPosition = from;
            foreach (var end in shown.Ends)
            {
                end.GlobalPosition = to;
            }
        }
        if (shown.Look is { } look && GodotObject.IsInstanceValid(look))
        {
            look.Aim(from, to);
            look.Advance((float)(now - shown.Start));
        }
    }

    /// <summary>Starts the visual's loop at its object; a beam's keeps its group's range.</summary>
    private void Loop(Shown shown)
    {
        if (shown.Sound is not { } resRef)
        {
            return;
        }
        if (!_sounds.TryGetValue(resRef, out var sound))
        {
            _sounds[resRef] = sound = _data.TryReadSample(resRef);
        }
        (float, float)? range = shown.Effect.BeamSource is null ? (EffectLoopRange.FullVolumeDistance, EffectLoopRange.SilentDistance) : null;
        shown.Player = Samples.Play3D(_area.Root, sound, At(shown.Target), _mixer, SoundGroup.NormalSpellEffects,
            name: resRef, loop: true, retraced: true, range: range);
    }

    private void Stop(Shown shown, double now)
    {
        if (GodotObject.IsInstanceValid(shown.Player))
        {
            shown.Player!.QueueFree();
        }
        if (shown.Model is { } model && GodotObject.IsInstanceValid(model.Root))
        {
            model.Root.QueueFree();
        }
        if (shown.Look is { } look && GodotObject.IsInstanceValid(look))
        {
            look.End((float)(now - shown.Start));
            _fading.Add((look, shown.Start, now));
        }
    }

    public override void _Process(double delta)
    {
        using var scope = Profiler.Scope(nameof(VisualEffectRenderer));
        var now = _area.World.Time;
        _looks.Update(now);
        // Loops that are not playing (beyond their range when started, or their voice taken) are
        // tried again every 0.5 s.
        _retry -= (float)delta;
        var poll = _retry <= 0;
        if (poll)
        {
            _retry = RetrySeconds;
        }
        for (var i = _shown.Count - 1; i >= 0; i--)
        {
            var shown = _shown[i];
            // A visual goes with its object, and a beam with its source too.
            if (shown.Target.Destroyed || shown.Effect.BeamSource is { Destroyed: true })
            {
                Stop(shown, now);
                _shown.RemoveAt(i);
                continue;
            }
            if (shown.Drawn)
            {
                Aim(shown, now);
            }
            if (!GodotObject.IsInstanceValid(shown.Player))
            {
                shown.Player = null;
                if (poll)
                {
                    Loop(shown);
                }
                continue;
            }
            var player = shown.Player!;
            player.Source = _area.Root.ToGlobal(At(shown.Target));
            // The session's effect loop range applies to playing loops at once.
            if (shown.Effect.BeamSource is null)
            {
                player.FullVolumeDistance = EffectLoopRange.FullVolumeDistance;
                player.SilentDistance = EffectLoopRange.SilentDistance;
            }
        }
        for (var i = _fading.Count - 1; i >= 0; i--)
        {
            var (look, start, ended) = _fading[i];
            if (!GodotObject.IsInstanceValid(look) || now - ended >= look.Tail)
            {
                if (GodotObject.IsInstanceValid(look))
                {
                    look.QueueFree();
                }
                _fading.RemoveAt(i);
                continue;
            }
            look.Advance((float)(now - start));
        }
    }

    /// <summary>The loops playing at the object, as ROW:SOUND words in start order.</summary>
    public string PlayingLoops(GameObject obj) => string.Join(" ", Loops(obj).Select(s => $"{s.Effect.Row}:{s.Sound}"));

    /// <summary>The beams drawn from or at the object, as ROW:SOURCE&gt;TARGET words in start order.</summary>
    public string DrawnBeams(GameObject obj) => string.Join(" ", _shown
        .Where(s => s.Drawn && (ReferenceEquals(s.Target, obj) || ReferenceEquals(s.Effect.BeamSource, obj)))
        .Select(s => $"{s.Effect.Row}:{ObjectName(s.Effect.BeamSource!)}>{ObjectName(s.Target)}"));

    /// <summary>The loops playing at the object, as ROW:SOUND:DISTANCE:LEVEL words: the listener's
    /// distance and the level rendered last frame.</summary>
    public string LoopLevels(GameObject obj) => string.Join(" ", Loops(obj).Select(s =>
        $"{s.Effect.Row}:{s.Sound}:{s.Player!.ListenerDistance().ToString("0.00", CultureInfo.InvariantCulture)}:{s.Player.Level.ToString("0.000", CultureInfo.InvariantCulture)}"));

    private IEnumerable<Shown> Loops(GameObject obj) =>
        _shown.Where(s => ReferenceEquals(s.Target, obj) && GodotObject.IsInstanceValid(s.Player) && s.Player!.Playing);

    /// <summary>The object's tag, or #id when it has none.</summary>
    private static string ObjectName(GameObject obj) =>
        string.IsNullOrEmpty(obj.Tag) ? "#" + obj.Id.ToString(CultureInfo.InvariantCulture) : obj.Tag;

    /// <summary>
    /// The hook a beam leaves its source from: a door's or placeable's as <see cref="ObjectHooks.BeamSource"/>
    /// names it, a creature's conjuring hand, impact or conjuring head by body node; none for another node.
    /// </summary>
    private static string SourceHook(GameObject source, int bodyNode) => ObjectHooks.BeamSource(source, bodyNode) ?? bodyNode switch
    {
        0 => "handconjure",
        1 => "impact",
        2 => "headconjure",
        _ => "",
    };

    /// <summary>A hook of the object's model in the tree, or null.</summary>
    private Node3D? Hook(GameObject obj, string hook)
    {
        Node3D? visual = _area.Loader.CreatureOf(obj)?.Visual ?? _area.Loader.ObjectVisual(obj);
        var node = hook.Length > 0 && visual is not null && GodotObject.IsInstanceValid(visual) ? ModelBuilder.FindHook(visual, hook) : null;
        return node is not null && GodotObject.IsInstanceValid(node) && node.IsInsideTree() ? node : null;
    }

    /// <summary>Where the hook is, globally; one unit above the object when there is none.</summary>
    private Vector3 HookPosition(GameObject obj, string hook) =>
        Hook(obj, hook)?.GlobalPosition ?? _area.Root.ToGlobal(At(obj));

    /// <summary>One unit above the object, in the area root's space.</summary>
    private static Vector3 At(GameObject obj) => GameSpace.V(obj.Position + new System.Numerics.Vector3(0, 0, 1));
}
