using System;
using System.Collections.Generic;
using System.Globalization;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Rendering;
using Godot;
using Samples = Pelbenia.Game.Audio.Samples;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

/// <summary>Presents implemented bolt profiles: muzzle flash, moving mesh, impact sound.</summary>
public partial class BoltRenderer : Node3D
{
    readonly Dictionary<string, SoundFile?> _sounds = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Flight> _flights = new();

    /// <summary>The flights that carry one of the six lights, by light slot.</summary>
    readonly Flight?[] _lit = new Flight?[6];
    readonly Vector3[] _litPositions = new Vector3[6];

    /// <summary>Each bullet mesh's emission, measured once: a glow-less mesh reaches no lamp.</summary>
    readonly Dictionary<string, Vector3> _hues = new(StringComparer.OrdinalIgnoreCase);
    const float MuzzleFlashSeconds = 0.1f;

    LoadedArea _area = null!;
    GameData _data = null!;
    SoundMixer _mixer = null!;
    BoltLightView? _lights;

    /// <summary>Subscribes to the area's bolts and sets up the model pool and the lights.</summary>
    public void Initialize(LoadedArea area, GameData data, SoundMixer mixer)
    {
        (_area, _data, _mixer) = (area, data, mixer);
        ProcessMode = ProcessModeEnum.Pausable;
        area.World.BoltFired += OnBolt;
        // The pool builds up to 16 models per name, each marked as an effect for scene lighting.
        _pool = new ModelPool(this, name =>
        {
            StaticModel? model = area.Loader.BuildModel(name);
            return model == null ? null : SceneLighting.MarkEffect(model);
        }, 16);
        _lights = new BoltLightView();
        area.Root.AddChild(_lights);
    }

    public override void _ExitTree()
    {
        // Unsubscribing first stops a late bolt from reaching a renderer that is leaving the tree.
        _area.World.BoltFired -= OnBolt;
        _flights.Clear();
        _pool?.Clear();
        Array.Clear(_lit);
        _lights = null;
    }


    /// <summary>Lights this flight if one of the six is free or farther. Beyond that a projectile is
    /// a mesh and a sound.</summary>
    void LightBolt(Flight flight, Vector3 to)
    {
        if (!BoltLightView.Enabled || _lights == null || !GodotObject.IsInstanceValid(_lights))
            return;
        int slot = _lights.FreeSlot();
        if (slot < 0)
        {
            // All six are committed; one that is farther than this flight gives up its lamp.
            if (GetViewport()?.GetCamera3D() is not { } camera)
                return;
            _lights.Positions(_litPositions);
            // Replace may refuse when every lit flight is nearer than this one, in which case the
            // new flight goes unlit.
            slot = BoltLights.Replace(_litPositions, flight.Position, SceneLighting.ToGame(camera.GlobalPosition));
            if (slot < 0)
                return;
            // The displaced flight must be unlit first so its slot and its own LightSlot stop
            // pointing at each other.
            if (_lit[slot] is { } cut)
                Unlight(cut);
        }
        // The hue is measured once per model name and cached, including a zero hue for a mesh
        // without glow.
        if (!_hues.TryGetValue(flight.ModelName, out Vector3 hue))
            _hues[flight.ModelName] = hue = BoltLights.Hue(flight.Model.Model, _area.Loader.Materials.Textures.BladeHue);
        flight.LightSlot = slot;
        _lit[slot] = flight;
        // The light's share is set from the mesh's brightest light now and refreshed every frame
        // while it flies.
        _lights.Light(slot, hue, flight.Position, to, OwnShare(flight));
    }

    /// <summary>The share of this flight's lamp, from the brightest of its mesh's lights.</summary>
    static float OwnShare(Flight flight)
    {
        Vector3 drawn = Vector3.Zero;
        foreach (ModelLight light in flight.Model.Lights)
            drawn = Vector3.Max(drawn, light.Light.Color);
        return BoltLights.Share(drawn);
    }

    void Unlight(Flight flight)
    {
        // An unlit flight has nothing to release; the check also makes a second call harmless.
        if (flight.LightSlot < 0)
            return;
        // The slot table is cleared even when the light node is gone, so no stale flight stays in
        // it.
        if (_lights != null && GodotObject.IsInstanceValid(_lights))
            _lights.Release(flight.LightSlot);
        _lit[flight.LightSlot] = null;
        flight.LightSlot = -1;
    }

    StaticModel? Take(string name, Vector3 from, Vector3 to)
    {
        if (_pool.Take(name, out bool reused) is not { } model)
            return null;
        Node3D root = model.Root;
        root.Position = GameSpace.V(from);
        root.Basis = Along(to - from);
        _area.Root.AddChild(root);
        // Only a reused model needs rewinding; a fresh one starts at the beginning of its
        // animation.
        if (reused)
            model.Rewind();    // a pooled bullet loads wound down and would fly without its animation
        return model;
    }

    void Return(string name, StaticModel model) => _pool?.Return(name, model);

    void OnBolt(BoltFired bolt)
    {
        using Profiler.ScopeHandle mark = Profiler.Scope("Bolt");
        if (Profiler.Enabled)
            Profiler.Note("bolt " + bolt.Attacker.Tag);
        TwoDATable ammo = _data.Get2DA("ammunitiontypes");
        // Every Columns value other than 1 reads the "0" columns of the ammunition table.
        string column = bolt.Columns == 1 ? "1" : "0";
        Vector3 from = Muzzle(bolt.Attacker, bolt.LeftHand);
        if (_area.World.Trace)
            TraceBolt(bolt, from);

        Aim aim = bolt.Homing is { } homing ? AimAt(homing, bolt.Node)
                                            : new Aim { Point = bolt.Destination, NodeName = "" };
        // The first aim point also orients the muzzle flash and the mesh before the first frame
        // moves them.
        Vector3 to = AimPoint(ref aim);

        if (ammo.GetString(bolt.AmmunitionType, "muzzleflash") is { Length: > 0 } flash
            && Take(flash, from, to) is { } flashModel)
        {
            flashModel.Play("impact", loop: false);
            // The timer is created paused with the tree, so the flash lasts 0.1s of game time
            // before returning to the pool.
            GetTree().CreateTimer(MuzzleFlashSeconds, false).Timeout += () => Return(flash, flashModel);
        }
        if (ammo.GetString(bolt.AmmunitionType, "shotsound" + column) is { Length: > 0 } shot)
            PlaySound(shot, from, SoundGroup.Projectile);

        string? impact = ammo.GetString(bolt.AmmunitionType, "impactsound" + column) is { Length: > 0 } sound
                         ? sound : null;
        if (ammo.GetString(bolt.AmmunitionType, "model" + column) is { Length: > 0 } modelName
            && Take(modelName, from, to) is { } model)
        {
            model.Play("travel01", loop: false);
            Flight flight = new(bolt, modelName, model, impact)
            {
                Aim = aim, TimeLeft = MathF.Max(bolt.Seconds, 0.001f), Position = from, Previous = from,
            };
            _flights.Add(flight);
            LightBolt(flight, to);
        }
        else if (impact != null)    // a shot with no mesh still ends on its impact
            GetTree().CreateTimer(bolt.Seconds + bolt.Leg2Seconds, false).Timeout +=
                () => PlaySound(impact, to, SoundGroup.Combat);
    }

    /// <summary>Prints the two muzzle hooks, the attacker's clip and where the bolt leaves from.</summary>
    void TraceBolt(BoltFired bolt, Vector3 from)
    {
        static string Format(Vector3 v) =>
            string.Create(CultureInfo.InvariantCulture, $"{v.X:0.000},{v.Y:0.000},{v.Z:0.000}");
        AnimatedModel? visual = _area.Loader.ViewOf(bolt.Attacker)?.Visual.Visual;
        string Muzzle(string node, string hand) => visual != null
            && Hook(visual, node, hand) is { } hook
            ? Format(GameSpace.N(_area.Root.ToLocal(hook))) : "-";
        string left = Muzzle("lbullet", "lhand"), right = Muzzle("rbullet", "rhand");
        // The side is told by comparing formatted positions, so a hand hook within a thousandth of
        // the muzzle counts as the same point.
        string leaves = Format(from) == left ? "left" : Format(from) == right ? "right" : "body";
        ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"boltview: {_area.World.Time:0.000}s "
            + $"{bolt.Attacker.Tag} clip={visual?.CurrentAnimation ?? "-"} t={visual?.CurrentTime ?? 0:0.000} "
            + $"hand={(bolt.LeftHand ? "left" : "right")} leaves={leaves} columns={bolt.Columns} "
            + $"from={Format(from)} right={right} left={left} result={bolt.Result}"));
    }


    public override void _Process(double delta)
    {
        if (_flights.Count == 0)
            return;
        using Profiler.ScopeHandle mark = Profiler.Scope("Bolts");
        float dt = (float)delta;
        // Walking backwards lets RemoveAt drop a finished flight without skipping the one after
        // it.
        for (int i = _flights.Count - 1; i >= 0; i--)
        {
            Flight flight = _flights[i];
            // A flight that arrived last frame, or whose mesh was freed elsewhere, gives back its
            // light and its model before anything else touches it.
            if (flight.Arrived || !GodotObject.IsInstanceValid(flight.Model.Root))
            {
                Unlight(flight);
                Return(flight.ModelName, flight.Model);
                _flights.RemoveAt(i);
                continue;
            }
            if (flight.LightSlot >= 0 && !BoltLightView.Enabled)
                Unlight(flight);                // lights switched off mid-flight
            Step(flight, dt);
            if (flight.LightSlot >= 0 && _lights != null)
            {
                // The mesh arrived this frame, so the light gets the same moment to fall: no lit flight
                // may outlive the shot it lit.
                if (flight.Arrived)
                    Unlight(flight);
                else
                {
                    _lights.Move(flight.LightSlot, flight.Position);
                    // Every frame: the mesh's glow rises and falls.
                    _lights.SetShare(flight.LightSlot, OwnShare(flight));
                }
            }
        }
    }

    /// <summary>Advances a mesh toward its mark by the fraction <c>frame-time / time-left</c>. A first
    /// implode leg ends early once it is within the bolt's shield radius.</summary>
    void Step(Flight flight, float dt)
    {
        Vector3 mark = AimPoint(ref flight.Aim);
        Vector3 before = flight.Position;
        flight.Previous = before;
        bool shielded = false;
        // A frame at least as long as the remaining time snaps to the mark and always counts as
        // reaching it, so a slow frame never overshoots or leaves a leg unfinished.
        if (dt >= flight.TimeLeft)
        {
            flight.Position = mark;
            flight.TimeLeft = 0;
            shielded = true;
        }
        else
        {
            // Moving by dt/TimeLeft of the remaining gap lands exactly on the mark when time runs
            // out even if the mark moves; with 0.2s left and a 0.05s frame the mesh covers a
            // quarter of the gap.
            flight.Position += (mark - flight.Position) * (dt / flight.TimeLeft);
            flight.TimeLeft -= dt;
            // Only the first leg of an implode path can end early; once inside the shield radius
            // it turns or arrives as though its time were spent.
            shielded = flight.Leg == 1 && flight.Bolt.Path == BoltPath.Shield
                       && flight.Bolt.ShieldRadius > 0
                       && Vector3.Distance(flight.Position, mark) <= flight.Bolt.ShieldRadius;
        }

        Node3D root = flight.Model.Root;
        root.Position = GameSpace.V(flight.Position);
        // A flight that did not move keeps its old heading, since a zero direction has no
        // orientation.
        if (flight.Position != before)
            root.Basis = Along(flight.Position - before);
        if (!shielded)
            return;
        // Only a first leg on a non-straight path turns; any second leg, or a straight path, ends
        // the flight here.
        if (flight.Leg == 1 && flight.Bolt.Path != BoltPath.Single)
            NextLeg(flight);
        else
        {
            flight.Arrived = true;
            if (flight.ImpactSound is { } sound)
                PlaySound(sound, flight.Position, SoundGroup.Combat);
            // The last frame's motion goes with the arrival, and can be zero when the mark was
            // reached without moving.
            _area.World.BoltArrived(flight.Bolt, flight.Position - before);
        }
    }

    void NextLeg(Flight flight)
    {
        BoltFired bolt = flight.Bolt;
        flight.Leg = 2;
        float resume = flight.TimeLeft;
        switch (bolt.Path)
        {
            case BoltPath.DeflectAway:
                flight.Aim = new Aim { Point = bolt.Leg2End, NodeName = "" };
                flight.TimeLeft = bolt.Leg2Seconds;
                break;
            case BoltPath.Shield:
                _area.World.BoltTurned(bolt, flight.Position);
                // A turn keeps the time its first leg had left.
                flight.Aim = new Aim { Point = bolt.Leg2End, NodeName = "" };
                // The first leg's unused time is added to the second leg, so an implode cut short
                // by the shield keeps its total flight length; 0.3s left plus a 0.5s leg gives
                // 0.8s.
                flight.TimeLeft = bolt.Leg2Seconds + resume;
                break;
            default:
                // Every other path flies back to the attacker's impact node.
                flight.Aim = AimAt(bolt.Attacker, "impact");
                flight.TimeLeft = bolt.Leg2Seconds;
                break;
        }
        // The floor keeps the next Step from dividing by zero when a leg has no time of its own.
        flight.TimeLeft = Math.Max(flight.TimeLeft, 0.001f);
        if (flight.LightSlot >= 0 && _lights != null)
            _lights.Leg(flight.LightSlot, flight.Position, AimPoint(ref flight.Aim));
    }

    /// <summary>The point a bolt is flying to, re-read every frame for whatever it is tracking. A node
    /// resolves to a bone or a hook, which <see cref="AimPoint"/> measures where the mesh is drawn.</summary>
    Aim AimAt(GameObject target, string node)
    {
        Aim aim = new() { Object = target, NodeName = node, Bone = -1 };
        Resolve(ref aim);
        return aim;
    }

    void Resolve(ref Aim aim)
    {
        // Resolving starts clean, so a target that lost its node falls back to the point above the
        // object.
        aim.Model = null;
        aim.Node = null;
        aim.Bone = -1;
        if (aim.Object is not { } target || aim.NodeName.Length == 0)
            return;
        if (target is CreatureObject)
        {
            foreach (CreatureView view in _area.Creatures)
                if (ReferenceEquals(view.Core, target))
                {
                    AnimatedModel? body = view.Visual.Visual;
                    int bone = body != null && GodotObject.IsInstanceValid(body) ? body.FindBone(aim.NodeName) : -1;
                    if (bone >= 0)
                    {
                        aim.Model = body;
                        aim.Bone = bone;
                    }
                    // The creature was found, so the search ends here even without the bone; the
                    // point above it is used.
                    return;
                }
            return;
        }
        if (_area.Loader.InteractableFor(target) is not { } interactable)
            return;
        Node3D subject = interactable.Visual;
        if (!GodotObject.IsInstanceValid(subject))
            return;                 // deleted: the aim falls back to the object's position
        // A bone on the subject itself wins over any hook with the same name.
        if (subject is AnimatedModel unified && unified.FindBone(aim.NodeName) is int unifiedBone && unifiedBone >= 0)
        {
            aim.Model = unified;
            aim.Bone = unifiedBone;
        }
        else
        {
            // The subject may be built without an animated model, so its nodes are searched inside it.
            foreach (Node child in subject.FindChildren("*", recursive: true, owned: false))
                if (child is AnimatedModel bones && bones.FindBone(aim.NodeName) is int found && found >= 0)
                {
                    aim.Model = bones;
                    aim.Bone = found;
                    return;
                }
            // FindHook is tried only when no model inside the subject declares the node as a bone.
            aim.Node = ModelBuilder.FindHook(subject, aim.NodeName);
        }
    }

    /// <summary>Where the aim is right now: the bone's live pose when it has one, then the standalone
    /// node, and last a point above the object. Re-resolved when its model was freed.</summary>
    Vector3 AimPoint(ref Aim aim)
    {
        if (aim.Object == null)
            return aim.Point;
        // A freed model is resolved again, which can pick up a rebuilt visual of the same object.
        if (aim.Model != null && !GodotObject.IsInstanceValid(aim.Model))
            Resolve(ref aim);
        Godot.Vector3? global = null;
        if (aim.Model is { } model && model.IsInsideTree())
            global = model.Skeleton.GlobalTransform * model.Skeleton.GetBoneGlobalPose(aim.Bone).Origin;
        else if (aim.Node is { } node && GodotObject.IsInstanceValid(node) && node.IsInsideTree())
            global = node.GlobalPosition;
        // Positions are measured in the area root's space, which is game space, matching Muzzle
        // and the flight positions.
        if (global is { } g && GodotObject.IsInstanceValid(_area.Root))
            return GameSpace.N(_area.Root.ToLocal(g));
        // No node resolved: a point above the object.
        return aim.Object.Position + new Vector3(0, 0, 1.25f);
    }

    Vector3 Muzzle(CreatureObject attacker, bool leftHand)
    {
        AnimatedModel? visual = _area.Loader.ViewOf(attacker)?.Visual.Visual;
        // Only the firing hand's hook is tried; without one the shot leaves from the attacker's
        // position.
        if (visual != null && (leftHand ? Hook(visual, "lbullet", "lhand")
                                         : Hook(visual, "rbullet", "rhand")) is { } hook)
        {
            Godot.Vector3 local = _area.Root.ToLocal(hook);
            return new Vector3(local.X, local.Y, local.Z);
        }
        return attacker.Position;
    }

    /// <summary>The bullet node: a bone of the skeleton when it has one, else the bullet hook on the
    /// weapon attached to the hand.</summary>
    static Godot.Vector3? Hook(AnimatedModel visual, string bulletNode, string hand)
    {
        int bone = visual.FindBone(bulletNode);
        if (bone >= 0)
            return visual.Skeleton.GlobalTransform * visual.Skeleton.GetBoneGlobalPose(bone).Origin;
        if (visual.GetAttachment(hand) is { } weapon
            && ModelBuilder.FindNode(weapon, "bullethook") is { } bullet)
            return bullet.GlobalPosition;
        return null;
    }

    static Basis Along(Vector3 direction)
    {
        // A direction too short to normalise gives the identity basis below instead of a
        // degenerate one.
        Godot.Vector3 axis = GameSpace.V(direction).Normalized();
        if (axis.LengthSquared() < 1e-6f)
            return Basis.Identity;
        // Any perpendicular will do: the mesh turns about its own axis.
        Godot.Vector3 up = axis.Cross(new Godot.Vector3(0, 0, 1));
        // Travel straight along game Z is parallel to the reference axis, so X serves as the
        // perpendicular.
        if (up.LengthSquared() < 1e-6f)
            up = new Godot.Vector3(1, 0, 0);
        up = up.Normalized();
        Godot.Vector3 side = up.Cross(axis).Normalized();
        return new Basis(up, axis, side);   // columns: perpendicular, travel, and their cross
    }

    void PlaySound(string resRef, Vector3 at, SoundGroup group)
    {
        if (!GodotObject.IsInstanceValid(_area.Root))
            return;
        // A missing sample is cached as null too, so a name that cannot be read is looked up only
        // once.
        if (!_sounds.TryGetValue(resRef, out SoundFile? sound))
            _sounds[resRef] = sound = _data.TryReadSample(resRef);
        Samples.PlayOneShot3D(_area.Root, sound, GameSpace.V(at), _mixer, group, 127, resRef);
    }

    /// <summary>Built models kept for reuse between firings, keyed by the model they were built from.</summary>
    ModelPool? _pool;

    sealed class Flight
    {
        public Flight(BoltFired bolt, string modelName, StaticModel model, string? impactSound)
        {
            Bolt = bolt;
            ModelName = modelName;
            Model = model;
            ImpactSound = impactSound;
            Leg = 1;
            LightSlot = -1;
        }

        public BoltFired Bolt { get; }

        public string ModelName { get; }
        public StaticModel Model { get; }
        public string? ImpactSound { get; }

        public Aim Aim;
        public int Leg;           // 1: aimed at its mark, 2: the leg after a turn
        public float TimeLeft;
        public Vector3 Position;
        public Vector3 Previous;  // where this frame started
        public bool Arrived;
        public int LightSlot;     // its light slot, else -1
    }

    /// <summary>What a bolt flies toward now. The point is measured each frame, so the bolt tracks a
    /// target that moves during the flight.</summary>
    struct Aim
    {
        public GameObject? Object;    // the tracked object, or null for a fixed point
        public string NodeName;
        public AnimatedModel? Model;
        public int Bone;              // a declared node in the target's skeleton...
        public Node3D? Node;          // ...or a standalone hook scene, per ModelBuilder.FindHook
        public Vector3 Point;         // the fixed point when there is no object
    }
}
