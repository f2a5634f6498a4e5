using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

/// <summary>
/// One object in the area as the player sees it: the core's object paired with the node that
/// draws it. The core decides; the client draws and offers the core's own action.
/// </summary>
public sealed class Interactable
{
    /// <summary>Collision layer of the invisible picking volume.</summary>
    public const uint PickLayer = 2;

    public Interactable(InteractableKind kind, GameObject core, Node3D visual,
        IReadOnlyList<Vector3> usePoints, float radius)
    {
        Kind = kind;
        Core = core;
        Visual = visual;
        UsePoints = usePoints;
        Radius = radius;
    }

    public InteractableKind Kind { get; }
    public GameObject Core { get; }

    /// <summary>The node this interactable draws.</summary>
    public Node3D Visual { get; private set; }

    /// <summary>The invisible static box on <see cref="PickLayer"/> the cursor ray tests; null until
    /// one is added.</summary>
    public StaticBody3D PickCollider { get; private set; }

    /// <summary>Physical pick proxy, when the object has one.</summary>
    public PickBody Pick { get; set; }

    public string Tag => Core.Tag;
    /// <summary>
    /// An empty core name falls back to the tag.
    /// </summary>
    public string Name => Core.Name.Length > 0 ? Core.Name : Core.Tag;

    /// <summary>Approach points in world space.</summary>
    public IReadOnlyList<Vector3> UsePoints { get; }
    public float Radius { get; }

    /// <summary>The core's door half; null for everything that is not one.</summary>
    public Door Door { get; init; }
    /// <summary>The core's placeable half; null for everything that is not one.</summary>
    public Placeable Placeable { get; init; }

    public System.Numerics.Vector3 Position => Core.Position;

    /// <summary>False once the core has destroyed it.</summary>
    public bool Valid => !Core.Destroyed;

    /// <summary>Whether a cursor pass may resolve to it.</summary>
    public bool Selectable => Valid && (Core is not TriggerObject trigger
        ? Kind == InteractableKind.Creature
            ? Core.World is not { } w || (w.PerceivedByPlayer(Core) && !w.BodyHeld((CreatureObject)Core))
            : Action != InteractionAction.None
        : trigger.World?.Leader is not { } leader
            ? false
            : Targeting.IsCandidate(trigger, leader));

    /// <summary>Action the core arbitrates for this object when it is the target.</summary>
    public InteractionAction Action => Core switch
    {
        DoorObject d => InteractionRules.ForDoor(d.Template, d.Locked, d.CommittedOpenState != 0),
        PlaceableObject p => InteractionRules.ForPlaceable(p, p.World?.InRestrictMode == true),
        CreatureObject c => TargetPresentation.CreatureAction(c),
        // A trap offers the disable verb to a leader who has the skill.
        TriggerObject { IsTrap: true } trap when trap.World is { } twTrap && twTrap.Leader is { } leader
            && CharacterRules.HasSkill(twTrap, leader, Skill.Demolitions)
            => trap.TrapHostileToPlayer ? InteractionAction.DisableMine : InteractionAction.RecoverMine,
        _ => InteractionAction.None,
    };

    /// <summary>Adds the picking volume the area generator could not know how large to be.</summary>
    public StaticBody3D AddPickCollider(Vector3 min, Vector3 max)
    {
        // Assigning replaces the reference but leaves any earlier pick box in the tree.
        return PickCollider = AddBox(Visual, "Pick", PickLayer, min, max);
    }

    /// <summary>Re-binds to a rebuilt visual.</summary>
    public void Rebind(Node3D visual)
    {
        // Clearing the collider, the cached bounds and the look search makes them measure the new
        // visual; the old collider is not removed here.
        Visual = visual;
        PickCollider = null;
        _restBounds = null;
        _lookResolved = false;
    }

    /// <summary>A static box on the given collision layer, sized and placed like mass geometry.</summary>
    public static StaticBody3D AddBox(Node3D parent, string name, uint layer, Vector3 min, Vector3 max)
    {
        Vector3 size = max - min;
        // Mask 0 means the box detects nothing itself; it only exists to be hit on its layer.
        var body = new StaticBody3D { Name = name, CollisionLayer = layer, CollisionMask = 0 };
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Godot.Vector3(
                MathF.Max(size.X, 0.3f), MathF.Max(size.Y, 0.3f), MathF.Max(size.Z, 0.3f)) },
            Position = GameSpace.V((min + max) / 2),
        });
        parent.AddChild(body);
        return body;
    }

    /// <summary>Centre of the object's box in the visual's own space, when known; the look point
    /// falls back to it.</summary>
    public Vector3? BoxCentre { get; init; }

    /// <summary>Point the cursor cues anchor to: a creature's head, a corpse's root, else the object's
    /// look-at hook; then a trigger's position, the box centre or the centre of the bounds.</summary>
    public Godot.Vector3? LookPoint()
    {
        // A freed visual or one out of the tree has no usable global transform, so there is no
        // point.
        if (!GodotObject.IsInstanceValid(Visual) || !Visual.IsInsideTree())
            return null;
        if (!_lookResolved)
        {
            // Set before the search so a visual with none of the nodes is searched once, not on
            // every call.
            _lookResolved = true;
            string[] nodes = Core switch
            {
                CreatureObject => CreatureNodes,
                PlaceableObject { IsCorpse: true } => CorpseNodes,
                _ => HookNodes,
            };
            (_lookModel, _lookBone, _lookHook) = FindReticleNode(Visual, nodes);
        }
        // A cached model freed since resolving falls through to the hook and later fallbacks; the
        // search is not run again until Rebind.
        if (_lookModel is not null && GodotObject.IsInstanceValid(_lookModel))
            return _lookModel.Skeleton.GlobalTransform * _lookModel.Skeleton.GetBoneGlobalPose(_lookBone).Origin;
        if (_lookHook is not null && GodotObject.IsInstanceValid(_lookHook))
            return _lookHook.GlobalPosition;
        // Triggers use their client position ahead of the box centre and bounds.
        if (Core is TriggerObject t)
            return GameSpace.ToGodot(t.ClientPosition);
        if (BoxCentre is { } box)
            return Visual.GlobalTransform * GameSpace.V(box);
        var bounds = Bounds();
        if (bounds is null)
            return null;
        return bounds.Value.GetCenter();
    }

    /// <summary>Nodes a selection cue attaches to, best first. The point is below the first node
    /// that resolves anywhere in the model, not below the first model that has any of them.</summary>
    private static readonly string[] CreatureNodes = ["head_g", "rootdummy"];
    /// <summary>The corpse's own marks first.</summary>
    private static readonly string[] CorpseNodes = ["rootdummy", "lookathook"];
    private static readonly string[] HookNodes = ["lookathook"];

    /// <summary>The resolved look point: the model and bone it follows, or a plain hook node, and
    /// whether the search has happened.</summary>
    private bool _lookResolved;
    private Rendering.AnimatedModel _lookModel;
    private int _lookBone;
    private Godot.Node3D _lookHook;

    /// <summary>The cue point of a bare visual: a creature's head or root, else any object's
    /// look-at hook; null when the model has none of them.</summary>
    public static Godot.Vector3? ReticlePoint(Godot.Node3D visual, bool creature)
    {
        if (!GodotObject.IsInstanceValid(visual) || !visual.IsInsideTree())
            return null;
        var (model, bone, hook) = FindReticleNode(visual, creature ? CreatureNodes : HookNodes);
        // Without a model the hook may also be null, which gives null.
        if (model is null)
            return hook?.GlobalPosition;
        return model.Skeleton.GlobalTransform * model.Skeleton.GetBoneGlobalPose(bone).Origin;
    }

    /// <summary>Where a creature's name floats: a fixed height above its origin, higher for the two
    /// tall companions; null for everything that is not a creature.</summary>
    public Godot.Vector3? NamePoint()
    {
        // Non-creatures and detached visuals get no name point.
        if (Core is not CreatureObject creature || !GodotObject.IsInstanceValid(Visual) || !Visual.IsInsideTree())
            return null;
        // These two tags get 2.0 above the origin, every other creature 1.75.
        bool small = creature.Tag.Equals("zaalbar", StringComparison.OrdinalIgnoreCase)
            || creature.Tag.Equals("hk47", StringComparison.OrdinalIgnoreCase);
        return Visual.GlobalPosition + Godot.Vector3.Up * (small ? 2.0f : 1.75f);
    }

    /// <summary>The object's extent in world space, from its skeleton where it has one (a skinned
    /// body's own mesh AABB is rest-pose and rides at its feet). Cached: the rest composite is fixed
    /// for a visual's lifetime.</summary>
    private System.Nullable<Aabb> _restBounds;

    private Aabb? Bounds()
    {
        if (!GodotObject.IsInstanceValid(Visual) || !Visual.IsInsideTree())
            return null;
        Rendering.AnimatedModel model = Visual as Rendering.AnimatedModel
            ?? Visual.FindChildren("*").OfType<Rendering.AnimatedModel>().FirstOrDefault();
        Godot.Skeleton3D skeleton = model?.Skeleton;
        if (skeleton is not null && skeleton.GetBoneCount() > 0)
        {
            // The box starts as a zero-size point at bone 0 and grows only by Expand, so a
            // one-bone skeleton yields a zero-size box at that bone.
            var result = new Aabb(skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(0).Origin, Godot.Vector3.Zero);
            for (int index = 1; index < skeleton.GetBoneCount(); index++)
                result = result.Expand(skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index).Origin);
            return result;
        }
        // Visible meshes measured once relative to the visual's origin, then carried along with it.
        if (_restBounds is { } rest)
            return new Aabb(rest.Position + Visual.GlobalPosition, rest.Size);
        Aabb? stacked = null;
        // The visual itself is put first so a visual that is a mesh counts too; when it is not,
        // the prepended null is skipped by the Visible check.
        foreach (var mesh in Visual.FindChildren("*", "MeshInstance3D").OfType<Godot.MeshInstance3D>().Prepend(Visual as Godot.MeshInstance3D))
        {
            if (mesh is not { Visible: true })
                continue;
            Aabb box = mesh.GlobalTransform * mesh.GetAabb();
            stacked = stacked is { } merged ? merged.Merge(box) : box;
        }
        // The cache stores the offset from the visual's origin, not world space, so a moved but
        // not rotated visual reuses it; rotation or animation of the meshes after the first
        // measure is not reflected until Rebind clears it.
        Aabb composite = stacked is { } world
            ? new Aabb(world.Position - Visual.GlobalPosition, world.Size)
            : new Aabb(new Godot.Vector3(-0.3f, 0, -0.3f), new Godot.Vector3(0.6f, 1.8f, 0.6f));
        _restBounds = composite;
        return new Aabb(composite.Position + Visual.GlobalPosition, composite.Size);
    }

    private static (Rendering.AnimatedModel Model, int Bone, Godot.Node3D Hook) FindReticleNode(Godot.Node3D visual, string[] nodes)
    {
        var skeletons = visual.FindChildren("*").OfType<Rendering.AnimatedModel>().ToList();
        if (visual is Rendering.AnimatedModel root)
            skeletons.Insert(0, root);
        // Names are the outer loop, so a later model's head_g beats the first model's rootdummy.
        foreach (var name in nodes)
        {
            foreach (var model in skeletons)
            {
                int bone = model.FindBone(name);
                if (bone >= 0)
                    return (model, bone, null);
            }
            // Plain nodes are searched only when the visual holds no skinned model at all; with
            // any skinned model present a hook that is not a bone is never found.
            if (skeletons.Count == 0)
                if (ModelBuilder.FindNode(visual, name) is { } found)
                    return (null, 0, found);
        }
        return (null, 0, null);
    }

    /// <summary>World position of a named node: a bone of the visual's skinned model or of one below
    /// it, else a plain node of that name; null when the model has neither.</summary>
    public static Godot.Vector3? NodePoint(Godot.Node3D visual, string node)
    {
        if (!GodotObject.IsInstanceValid(visual) || !visual.IsInsideTree())
            return null;
        // The pattern binds bone only when FindBone returns zero or more, so -1 falls through.
        if (visual is Rendering.AnimatedModel model && model.FindBone(node) is var bone and >= 0)
            return model.Skeleton.GlobalTransform * model.Skeleton.GetBoneGlobalPose(bone).Origin;
        foreach (var sub in visual.FindChildren("*").OfType<Rendering.AnimatedModel>())
        {
            int found = sub.FindBone(node);
            if (found >= 0)
                return sub.Skeleton.GlobalTransform * sub.Skeleton.GetBoneGlobalPose(found).Origin;
        }
        var dummy = ModelBuilder.FindNode(visual, node);
        // Null when neither a bone nor a plain node has that name.
        return dummy is null ? null : dummy.GlobalPosition;
    }
}
