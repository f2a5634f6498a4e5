using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>
/// One object's pick proxy: the drawn models a cursor ray, the camera, a lens flare or a bolt is
/// tested against (<see cref="PickPart"/>s), built from the models the object shows now and built
/// again after <see cref="Invalidate"/> or <see cref="Rebind"/>.
/// </summary>
public sealed class PickBody
{
    private Func<IEnumerable<(Node3D Root, MdlModel Model)>> _models;
    private List<PickPart>? _parts;
    private Func<MdlModel, ModelPickGeometry?>? _geometry;

    /// <param name="core">The game object picked through the body; null for a visual with none.</param>
    /// <param name="owner">The interactable the body belongs to, or null.</param>
    /// <param name="models">The roots and models the object draws now.</param>
    /// <param name="ignoresStaticHits">Whether a cast passes a non-selectable placeable by.</param>
    public PickBody(GameObject? core, Interactable? owner, Func<IEnumerable<(Node3D Root, MdlModel Model)>> models,
        bool ignoresStaticHits)
    {
        Core = core;
        Owner = owner;
        _models = models;
        IgnoreStaticHitcheck = ignoresStaticHits;
    }

    public GameObject? Core { get; }
    public Interactable? Owner { get; }
    public bool IgnoreStaticHitcheck { get; }

    /// <summary>Whether the camera's casts stop at the body (a placeable's hitcheck of 1).</summary>
    public bool StopsCamera { get; set; }

    /// <summary>Set when the object can no longer be picked: a retired corpse, a mine going off.</summary>
    public bool Disabled { get; set; }

    /// <summary>The object's drawn alpha, while it fades; null when it is drawn whole.</summary>
    public Func<float>? Alpha { get; set; }

    /// <summary>The pick geometry to use for a model instead of its own, or null to build the model's own.</summary>
    public Func<MdlModel, ModelPickGeometry?>? Geometry
    {
        get => _geometry;
        set
        {
            _geometry = value;
            Invalidate();
        }
    }

    /// <summary>Disabled, or faded out of sight.</summary>
    public bool FadedOut => Disabled || (Alpha?.Invoke() ?? 1f) <= 0f;

    /// <summary>Drawn too faintly for a ray to stop at (below <see cref="WorldPick.MinAlpha"/>).</summary>
    public bool RayTransparent => (Alpha?.Invoke() ?? 1f) < WorldPick.MinAlpha;

    /// <summary>Whether the camera's casts test the body.</summary>
    public bool TestedByCamera => StopsCamera && !FadedOut;

    /// <summary>Whether the body can block a lens flare.</summary>
    public bool InFlareCast => !FadedOut && !RayTransparent && Core is not { Destroyed: true };

    /// <summary>The body's pick parts, built on first use.</summary>
    public IReadOnlyList<PickPart> Parts => _parts ??= Build();

    /// <summary>The models changed (an item put on or taken off): the parts are built again on next use.</summary>
    public void Invalidate() => _parts = null;

    /// <summary>Points the body at other models, such as a creature's rebuilt visual.</summary>
    public void Rebind(Func<IEnumerable<(Node3D Root, MdlModel Model)>> models)
    {
        _models = models;
        Invalidate();
    }

    private List<PickPart> Build()
    {
        var parts = new List<PickPart>();
        foreach (var (root, model) in _models())
        {
            // A root already freed has nothing left to pick.
            if (root is null || !GodotObject.IsInstanceValid(root)) continue;
            if (PickPart.Of(root, model, false, Core!, _geometry?.Invoke(model)) is { } part) parts.Add(part);
        }
        return parts;
    }

    /// <summary>
    /// Where along the game-space segment the body's posed boxes are first crossed, as a fraction
    /// of it (the nearest crossed part's centre projected onto the segment); null when none is.
    /// </summary>
    public float? BodyBoxHit(System.Numerics.Vector3 from, System.Numerics.Vector3 to)
    {
        if (FadedOut) return null;
        var start = GameSpace.ToGodot(from);
        var end = GameSpace.ToGodot(to);
        var along = end - start;
        float? nearest = null;
        foreach (var part in Parts)
        {
            if (!part.BoxHit(start, end)) continue;
            var length = along.LengthSquared();
            var t = length > 0f ? Math.Clamp((part.PoseSphere().Center - start).Dot(along) / length, 0f, 1f) : 0f;
            if (nearest is null || t < nearest) nearest = t;
        }
        return nearest;
    }

    /// <summary>The creature's body, head, held items and head item, as drawn now.</summary>
    public static IEnumerable<(Node3D Root, MdlModel Model)> CreatureModels(Creature creature)
    {
        yield return (creature.Visual, creature.Visual.Model);
        if (creature.Head is { } head) yield return (head, head.Model);
        foreach (var weapon in creature.Weapons) yield return (weapon.Root, weapon.Model);
        if (creature.HeadItem is { } item) yield return (item.Root, item.Model);
    }
}
