using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Rendering;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

/// <summary>
/// Draws thrown projectiles: grenades along their bouncing flight (projectile type 11) and
/// thrown lightsabers.
/// </summary>
public partial class ProjectileRenderer : Node3D
{
    /// <summary>The <c>progfx_impact</c> value in visualeffects.2da that marks a saber throw effect.</summary>
    private const int SaberProgFx = 1300;

    /// <summary>The animation the thrown saber plays in flight.</summary>
    private const string SaberThrowAnimation = "throwout";

    /// <summary>The 70 degree pitch a thrown lightsaber starts its flight with.</summary>
    private const float SaberStartPitch = 70f * MathF.PI / 180f;

    private LoadedArea _area = null!;
    private GameData _data = null!;
    private SoundMixer _mixer = null!;
    /// <summary>
    /// Sample per resref, cached even when the read fails (null), so a missing sound is looked up
    /// only once.
    /// </summary>
    private readonly Dictionary<string, SoundFile?> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Flight> _flights = [];

    /// <summary>The thrown lightsabers in the air, stepped toward their target each frame.</summary>
    private readonly List<SaberFlight> _sabers = [];

    /// <summary>The mesh most recently thrown per lightsaber, kept parked where it landed so
    /// throwing it again reuses it instead of building its mesh all over again.</summary>
    private readonly Dictionary<ItemObject, StaticModel> _idleSabers = [];

    /// <summary>Per <c>visualeffects.2da</c> row, whether it is a saber throw, looked up once
    /// per row.</summary>
    private readonly Dictionary<int, bool> _saberRows = [];

    /// <summary>
    /// Must run before the node enters processing; _ExitTree unsubscribes from the same world, so
    /// the area must not change afterwards.
    /// </summary>
    public void Initialize(LoadedArea area, GameData data, SoundMixer mixer)
    {
        _area = area;
        _data = data;
        _mixer = mixer;
        area.World.ProjectileLaunched += OnLaunched;
        area.World.VisualEffect += OnSaberVisual;
    }

    public override void _ExitTree()
    {
        _area.World.ProjectileLaunched -= OnLaunched;
        _area.World.VisualEffect -= OnSaberVisual;
        // Frees both the sabers in flight and the parked ones, so no saber mesh outlives the
        // renderer.
        FreeSabers();
    }

    /// <summary>One thrown projectile in flight, and its bounces not yet heard.</summary>
    private sealed class Flight(Node3D node, GrenadeFlight path,
                                List<(float Time, Vector3 Position, string Sound)> bounces)
    {
        public Node3D Node { get; } = node;
        public GrenadeFlight Path { get; } = path;
        public List<(float Time, Vector3 Position, string Sound)> Bounces { get; } = bounces;
        public float Time;
        public int NextBounce;
    }

    /// <summary>
    /// One thrown saber: the mesh, carried from its start toward the target's hook along a
    /// straight line, then parked where it lands.
    /// </summary>
    private sealed class SaberFlight
    {
        public required StaticModel Model;
        public required ItemObject Item;
        public required CreatureObject Thrower;
        public required GameObject Target;
        public required string TargetHook;
        public Vector3 Start;
        public Basis Orientation;
        public float Seconds;
        public float Time;
        /// <summary>The thrower's <c>HandItemsShownSerial</c> when the saber was thrown; once it
        /// changes, the saber in flight is hidden.</summary>
        public int ShownSerial;
    }

    /// <summary>
    /// Starts a saber flight for a saber throw effect: the thrower's right-hand item, carried
    /// from <c>effect.Object0</c> toward <c>effect.Target</c>'s hand hook when the thrower is
    /// its own target, else toward its impact hook.
    /// </summary>
    private void OnSaberVisual(VisualEffectPlayed effect)
    {
        // Object1 is the thrower and Object0 the object the saber starts from; the row check is
        // cached per row, so a lookup costs the table read only once.
        if (effect.Target is null || effect.Object0 is null || effect.Object1 is not CreatureObject caster
            || !IsSaberRow(effect.Row))
        {
            return;
        }

        if (!caster.Equipment.TryGetValue(InventorySlots.RightWeapon, out var item))
        {
            return;
        }

        using var scope = Profiler.Scope("SaberThrow");
        StaticModel? model;
        // Reuses the mesh parked after the last throw of this item; Remove takes it out so no two
        // flights can share it.
        if (_idleSabers.Remove(item, out var idle))
        {
            model = idle;
        }
        else if ((model = _area.Loader.BuildThrownItem(item)) is null)
        {
            _area.World.LogOnce($"thrown saber {item.TemplateResRef}: no model");
            return;
        }
        var owner = effect.Object0;
        // A thrower targeting itself is the return leg, so the saber flies back to its right hand
        // instead of an impact hook.
        var targetHit = ReferenceEquals(effect.Target, caster);
        var saber = new SaberFlight
        {
            Model = model,
            Item = item,
            Thrower = caster,
            Target = effect.Target,
            TargetHook = targetHit ? "rhand" : "impact",
            Start = HookPosition(owner, ReferenceEquals(owner, caster) ? "rhand" : "impact"),
            Orientation = StartOrientation(owner.Facing),
            Seconds = caster.SaberThrowSpeed > 0 ? Vector3.Distance(effect.Target.Position, owner.Position) / caster.SaberThrowSpeed * 2f : 0,
            ShownSerial = caster.HandItemsShownSerial
        };
        if (_area.World.Trace)
        {
            _area.World.Log($"[trace] thrown saber {item.TemplateResRef}: {owner} → {effect.Target} over {saber.Seconds:0.000} s");
        }

        // Also catches a target standing on the start point, where the distance is 0; Lerp would
        // otherwise divide by zero.
        if (saber.Seconds <= 0)
        {
            _idleSabers[item] = model;
            return;
        }
        model.Root.Transform = new Transform3D(saber.Orientation, GameSpace.V(saber.Start));
        model.Root.Visible = true;
        _area.Root.AddChild(model.Root);
        // Rewinds first so a reused mesh starts its throw animation from the beginning, not where
        // its last throw stopped.
        model.Rewind();
        if (!model.Play(SaberThrowAnimation, true, false))
        {
            _area.World.LogOnce($"thrown saber {item.TemplateResRef}: no {SaberThrowAnimation} animation");
        }
        _sabers.Add(saber);
    }

    /// <summary>
    /// Whether <c>visualeffects.2da</c> row <paramref name="row"/> is a saber throw: its
    /// <c>progfx_impact</c> is <see cref="SaberProgFx"/>.
    /// </summary>
    private bool IsSaberRow(int row)
    {
        if (_saberRows.TryGetValue(row, out var known))
        {
            return known;
        }

        var table = _data.Get2DA("visualeffects");
        var index = table.FindRow(row.ToString(CultureInfo.InvariantCulture));
        // Rows missing from the table are cached as false.
        return _saberRows[row] = index >= 0 && table.GetInt(index, "progfx_impact") == SaberProgFx;
    }

    /// <summary>
    /// The orientation a thrown saber flies with: turned to the thrower's facing, then pitched
    /// by <see cref="SaberStartPitch"/>.
    /// </summary>
    private static Basis StartOrientation(float facing)
    {
        var yaw = new Basis(Godot.Vector3.Back, facing);
        // The pitch axis is the horizontal direction of the facing, so the blade tips up along the
        // throw after the yaw has turned it.
        return new Basis(new Godot.Vector3(Mathf.Cos(facing), Mathf.Sin(facing), 0f), SaberStartPitch) * yaw;
    }

    /// <summary>
    /// Carries each thrown saber toward its target's hook, looked up again each frame, and
    /// lands it once its flight time is over or the target is destroyed.
    /// </summary>
    private void UpdateSabers(float delta)
    {
        using var scope = Profiler.Scope("SaberThrow");
        // Walks backward so RemoveAt does not skip the next saber.
        for (var i = _sabers.Count - 1; i >= 0; i--)
        {
            var saber = _sabers[i];
            saber.Time += delta;
            if (!GodotObject.IsInstanceValid(saber.Model.Root))
            {
                _sabers.RemoveAt(i);
                continue;
            }
            if (saber.Time < saber.Seconds && !saber.Target.Destroyed)
            {
                // The serial changing means the thrower's hand items were redrawn, so the thrown
                // copy is hidden rather than shown twice.
                if (saber.Model.Root.Visible && saber.Thrower.HandItemsShownSerial != saber.ShownSerial)
                {
                    saber.Model.Root.Visible = false;
                }
                // The hook is read again every frame, so the saber follows a moving target; the
                // start stays fixed.
                var target = HookPosition(saber.Target, saber.TargetHook);
                var position = Vector3.Lerp(saber.Start, target, saber.Time / saber.Seconds);
                saber.Model.Root.Transform = new Transform3D(saber.Orientation, GameSpace.V(position));
            }
            else
            {
                Land(saber);
                _sabers.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Takes the landed saber out of the scene and parks it for its next throw, freeing any
    /// other mesh parked for the same item.
    /// </summary>
    private void Land(SaberFlight flight)
    {
        var model = flight.Model;
        var parent = model.Root.GetParent();
        if (parent is not null)
        {
            parent.RemoveChild(model.Root);
        }
        model.Root.Visible = true;
        // Only one mesh is kept per item; an older parked one that is a different instance is
        // freed so it does not leak.
        if (_idleSabers.TryGetValue(flight.Item, out var previous) && (!ReferenceEquals(previous, model)))
        {
            previous.Root.QueueFree();
        }
        _idleSabers[flight.Item] = model;
    }

    /// <summary>
    /// Frees every saber, those in flight and those parked.
    /// </summary>
    private void FreeSabers()
    {
        foreach (var flight in _sabers)
        {
            if (GodotObject.IsInstanceValid(flight.Model.Root))
            {
                flight.Model.Root.QueueFree();
            }
        }
        _sabers.Clear();
        foreach (var idle in _idleSabers.Values)
        {
            if (GodotObject.IsInstanceValid(idle.Root))
            {
                idle.Root.QueueFree();
            }
        }
        _idleSabers.Clear();
    }

    /// <summary>
    /// Where hook <paramref name="hook"/> of <paramref name="obj"/> is in the area: a
    /// creature's attachment, or a placeable's hook (its target node for <c>impact</c>); one
    /// unit above the object's position when there is none.
    /// </summary>
    private Vector3 HookPosition(GameObject obj, string hook)
    {
        Node3D? node = null;
        if (obj is CreatureObject)
        {
            foreach (var view in _area.Creatures)
            {
                if (ReferenceEquals(view.Core, obj))
                {
                    if (GodotObject.IsInstanceValid(view.Visual.Visual))
                    {
                        node = view.Visual.Visual.GetAttachment(hook);
                    }
                    break;
                }
            }
        }
        else
        {
            var visual = _area.Loader.InteractableFor(obj)?.Visual;
            if (visual is not null)
            {
                // For a placeable's impact hook, the node named by its bolt target node is used in
                // place of the literal hook name.
                node = ModelBuilder.FindHook(visual, hook == "impact" ? BoltRules.TargetNode(obj, 1) : hook);
            }
        }
        // A freed or detached node has no usable global position, so such nodes fall back to one
        // unit above the object.
        if (node is not null && GodotObject.IsInstanceValid(node) && node.IsInsideTree())
        {
            var local = _area.Root.ToLocal(node.GlobalPosition);
            return new Vector3(local.X, local.Y, local.Z);
        }
        // Z is up in game space, so this is one unit above the object.
        return obj.Position + new Vector3(0, 0, 1);
    }

    private void OnLaunched(ProjectileLaunched projectile)
    {
        if (projectile.ProjectileType != ItemSpells.Grenade)
        {
            // Only grenades are drawn; other types are logged once and skipped.
            _area.World.LogOnce($"projectile type {projectile.ProjectileType} (spell {projectile.Spell}) isn't drawn yet");
            return;
        }
        using var scope = Profiler.Scope("Grenade");
        if (Profiler.Enabled) Profiler.Note("grenade " + projectile.Caster.Tag);

        var spawn = Spawn(projectile.Caster, projectile.SpawnPoint);
        var destination = projectile.Destination;
        var path = GrenadeFlight.Build(_area.World.Walkmesh, spawn, destination, projectile.Seconds);

        var bounces = new List<(float Time, Vector3 Position, string Sound)>();
        // Bounces whose material has no sound are dropped, so the list only holds bounces that
        // will be heard.
        foreach (var bounce in path.Bounces())
        {
            var sound = GrenadeFlight.BounceSound(_data, bounce.Material);
            if (sound is not null)
            {
                bounces.Add((bounce.Time, bounce.Position, sound));
            }
        }
        if (_area.World.Trace)
        {
            _area.World.Log($"[trace] grenade {projectile.Model} from ({spawn.X:0.00}, {spawn.Y:0.00}, {spawn.Z:0.00}) over {projectile.Seconds:0.000} s: "
                + string.Join(", ", path.Arcs.Select(a => $"({a.End.X:0.00}, {a.End.Y:0.00}, {a.End.Z:0.00}) at {a.StartTime + a.Duration:0.000} s mat {a.EndMaterial}"))
                + $"; bounces {string.Join(", ", bounces.Select(b => $"{b.Sound} at {b.Time:0.000} s"))}");
        }
        var model = _area.Loader.BuildModel(projectile.Model);
        if (model is null)
        {
            _area.World.LogOnce($"projectile model {projectile.Model} not found");
            return;
        }
        // The node is positioned at the spawn point before it is added, so it never shows at the
        // origin for a frame.
        var root = SceneLighting.MarkEffect(model).Root;
        root.Position = GameSpace.V(spawn);
        _area.Root.AddChild(root);
        _flights.Add(new Flight(root, path, bounces));
    }

    public override void _Process(double delta)
    {
        if (_sabers.Count > 0)
        {
            UpdateSabers((float)delta);
        }
        if (_flights.Count == 0)
        {
            return;
        }
        using var scope = Profiler.Scope("ProjectileRenderer");
        for (var i = _flights.Count - 1; i >= 0; i--)
        {
            var flight = _flights[i];
            if (!GodotObject.IsInstanceValid(flight.Node))
            {
                _flights.RemoveAt(i);
                continue;
            }
            flight.Time += (float)delta;
            // The loop plays every bounce passed this frame, since a long frame can pass several
            // bounces.
            while (flight.NextBounce < flight.Bounces.Count && flight.Bounces[flight.NextBounce].Time <= flight.Time)
            {
                var (_, at, sound) = flight.Bounces[flight.NextBounce++];
                PlaySound(sound, at);
            }
            // Bounces are played before the end check, so a bounce at the very end of the flight
            // is still heard.
            if (flight.Time >= flight.Path.Seconds)
            {
                flight.Node.QueueFree();
                _flights.RemoveAt(i);
                continue;
            }
            flight.Node.Position = GameSpace.V(flight.Path.PositionAt(flight.Time));
        }
    }

    /// <summary>
    /// Where the projectile comes from: the caster's <c>rhand</c>, <c>headconjure</c> or
    /// <c>handconjure</c> bone for spawn points 3, 2 and 1; else, or when the bone is missing,
    /// the caster's position (one unit up when a hook was asked for).
    /// </summary>
    private Vector3 Spawn(CreatureObject caster, int spawnPoint)
    {
        var hook = spawnPoint switch
        {
            3 => "rhand",
            2 => "headconjure",
            1 => "handconjure",
            _ => null
        };
        if (hook is not null)
        {
            var casterView = _area.Loader.ViewOf(caster)?.Visual.Visual;
            var bone = casterView is null ? -1 : casterView.FindBone(hook);
            if (bone >= 0)
            {
                // The bone's pose is in skeleton space; multiplying by the skeleton's global
                // transform gives world space, which is then brought into the area root's space.
                var origin = casterView!.Skeleton!.GlobalTransform * casterView.Skeleton.GetBoneGlobalPose(bone).Origin;
                var local = _area.Root.ToLocal(origin);
                return new Vector3(local.X, local.Y, local.Z);
            }
        }
        // Spawn points without a hook start on the caster's position, not one unit above it.
        return caster.Position + new Vector3(0, 0, hook is null ? 0 : 1);
    }

    private void PlaySound(string resRef, Vector3 at)
    {
        // The sound is parented to the area root, so nothing is played once the root is freed.
        if (!GodotObject.IsInstanceValid(_area.Root))
        {
            return;
        }
        if (!_sounds.TryGetValue(resRef, out var sound))
        {
            _sounds[resRef] = sound = _data.TryReadSample(resRef);
        }
        if (_area.World.Trace)
        {
            _area.World.Log($"[trace] grenade bounce: {resRef} at ({at.X:0.00}, {at.Y:0.00}, {at.Z:0.00})");
        }
        Samples.PlayOneShot3D(_area.Root, sound, GameSpace.V(at), _mixer, SoundGroup.Projectile, name: resRef);
    }
}
