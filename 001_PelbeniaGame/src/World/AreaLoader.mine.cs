/*
 * Builds the visuals of trap mines and placeables and resolves the clips they play. AddMine turns
 * a trigger added at runtime into a placement record and sends it through SpawnVisual like a
 * loaded one. A mine is picked by the box of its detect pose, and its "activate" clip is rebuilt
 * at the mine and kept in a cache of its own. A placeable is built animated or static depending on
 * its template and clips, gets its ambient level, and follows the world's fade, destroy and show
 * events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Animation;
using Godot;
using Pelbenia.Core;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

public sealed partial class AreaLoader
{
    /// <summary>A mine added after loading, placed like a loaded one.</summary>
    public Node3D? AddMine(TriggerObject core, Node3D parent)
    {
        // A trigger with no source record gets an empty GFF struct as the instance's record.
        var instance = new GitObject(GitObjectKind.Trigger, core.TemplateResRef, core.Tag, core.Position, core.Facing,
            core.Source ?? new GffStruct(0));
        var visual = SpawnVisual(instance, core);
        if (visual is null) return null;
        parent.AddChild(visual);
        return visual;
    }

    /// <summary>Trap mines, which carry their own model.</summary>
    private Node3D? SpawnMine(TriggerObject core)
    {
        // The model comes from the trap itself; if the model is missing, the trap has no visual.
        if (LoadModel(core.TrapModel) is not { } model) return null;
        var visual = _builder.BuildAnimated(model, restPose: true, shading: ObjectShadingScope.None);
        // The mine's visual is flagged as an effect for scene lighting.
        SceneLighting.MarkEffect(visual);
        // The box of the detect pose, or the rest pose's when the model has no detect clip.
        var detect = ResolvePlaceableClip(model, "detect");
        // The detect pose's box when the model has a detect clip, otherwise the rest pose's box.
        // This box sizes both the footprint and the click body.
        var bounds = detect is not null ? DetectBounds(model, detect) : model.ComputeRestBounds();
        // A mine has no use points.
        var mine = new Interactable(InteractableKind.Mine, core, visual, [], FootprintRadius(bounds));
        // Registered without a model, so Register adds no rest-pose collider; the detect-pose
        // collider below takes its place.
        Register(mine, null, () => [(visual, model)]);
        if (bounds is (var boxMin, var boxMax))
        {
            // The click body is on no collision layer.
            var body = mine.AddPickCollider(boxMin, boxMax);
            // Collision layer 0 keeps the click body out of movement and physics contacts. It is
            // still reachable through _byCollider.
            body.CollisionLayer = 0;
            _byCollider[body.GetInstanceId()] = core;
            // Picking the mine's own model uses geometry posed to the detect box. Any other model
            // gets null.
            mine.Pick.Geometry = m => ReferenceEquals(m, model) ? ModelPickGeometry.ForPose(model, (boxMin, boxMax)) : null;
        }
        visual.AddChild(new MineView(core, visual, mine.Pick, name => ResolveMineClip(model, name)));
        _objectModels[core] = visual;
        _spawnedModel = model;
        return visual;
    }

    private Node3D? SpawnPlaceable(GitObject instance, PlaceableObject core)
    {
        // A body bag needs no template of its own.
        if (!core.IsBodyBag && (core.Source ?? Template(instance, ResourceType.Utp)) is null) return null;
        var templates = _data.Get2DA("placeables");
        // The model name is the "modelname" column of the placeables table, at the template's
        // appearance row.
        var appearance = templates.GetString(core.Template.Appearance, "modelname");
        var model = appearance is null ? null : LoadModel(appearance);
        if (model is null) return null;
        var state = core.Template;
        // A placeable is animated only when it is not static and some model in its chain has
        // clips.
        var animated = !state.Static && HasAnyClip(model);
        AnimatedModel? animatedVisual = null;
        var placeableTint = ObjectTint.For(_data.Install.Game, core.UseTweakColor, core.TweakColor);
        var placeableTintField = ObjectTint.FieldFor(false, placeableTint);
        _builder.Materials.ClassifyForField(model, ChainClips(model), true);
        // Measured at the point PlaceableCentre derives from its position, not at the mesh
        // centres.
        var placeableCentre = ObjectShading.PlaceableCentre(core.Position); // the point its ambient level is measured at
        Node3D visual;
        if (animated)
        {
            visual = animatedVisual = _builder.BuildAnimated(model, restPose: true, shading: ObjectShadingScope.None, tintUniform: placeableTint, tintField: placeableTintField, offeredAllLights: true);
            // The first clip is set to start from the rest pose.
            animatedVisual.FirstClipFromRest = true;
            ApplyLevels(placeableCentre, animatedVisual.BuiltMeshes.Select(b => b.Instance));
            if (IsTsl && core.UseTweakColor)
                animatedVisual.SetForceSightLook(ForceSightScene.PlaceableLook(true), TweakColour(core), _builder.Materials);
        }
        else
        {
            // The static build fills the scratch list with its meshes, which then take the ambient
            // level and, on TSL, the force-sight look.
            _staticMeshes.Clear();
            visual = _builder.Build(model, tintUniform: placeableTint, tintField: placeableTintField, collected: _staticMeshes, offeredAllLights: true);
            ApplyLevels(placeableCentre, _staticMeshes);
            if (IsTsl && core.UseTweakColor)
                ForceSightDrawing.AddStatic(_staticMeshes.OfType<MeshInstance3D>().ToList(), ForceSightScene.PlaceableLook(true), TweakColour(core), _builder.Materials);
            _staticMeshes.Clear();
        }
        _placeableVisuals[core] = visual; // every spawned placeable, so script actions can reach it
        // A handle is made for static placeables too, with a null visual, but only animated ones
        // are stored for PlaceableView.
        var view = new Placeable(core, animatedVisual, name => ResolvePlaceableClip(model, name), _world!);
        if (animatedVisual is not null)
        {
            _objectModels[core] = animatedVisual;
            _placeableViews[core] = view;
        }
        // The world asks for a placeable's fade with its delay and duration.
        var fading = false;
        _world!.PlaceableFading += fade =>
        {
            if (fade.Placeable != core || fading || !GodotObject.IsInstanceValid(visual)) return;
            fading = true;
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"placeable fades out: {core} after {fade.Delay:0.##} s over {fade.Duration:0.##} s"));
            visual.AddChild(new ObjectFade(visual, _world, fade.Duration, false, fade.Delay));
        };
        // A destroyed placeable is hidden unless it is fading out.
        _world.Destroyed += obj => { if (ReferenceEquals(obj, core) && !fading && GodotObject.IsInstanceValid(visual)) visual.Visible = false; };
        // Not drawn: hidden until it is shown.
        if (!core.Drawn) { visual.Visible = false; core.Shown += _ => { if (GodotObject.IsInstanceValid(visual) && !core.Destroyed) visual.Visible = true; }; }
        // A "hitcheck" of 1 makes the placeable's pick body stop the camera.
        bool opensCamera = templates.GetInt(core.Template.Appearance, "hitcheck") == 1;
        // Only useable, non-static placeables become interactables. The rest get a plain pick
        // body, flagged from the "ignorestatichitcheck" column.
        if (state.Useable && !state.Static)
        {
            var useBits = AreaWalkmeshBuilder.PlaceableUsePoints(_data, instance, appearance!);
            var placeableInteractable = new Interactable(InteractableKind.Placeable, core, visual, useBits, FootprintRadius(model))
            {
                Placeable = view,
                BoxCentre = BoxCentre(model)
            };
            Register(placeableInteractable, model, () => [(visual, model)]);
            placeableInteractable.Pick.StopsCamera = opensCamera;
        }
        else
            _pickBodies.Add(new(core, null, () => [(visual, model)],
                templates.GetInt(core.Template.Appearance, "ignorestatichitcheck") == 1) { StopsCamera = opensCamera });
        _spawnedModel = model;
        return visual;
    }

    /// <summary>
    /// All animations of every model in the chain, in chain order.
    /// </summary>
    private List<MdlAnimation> ChainClips(MdlModel model)
    {
        var all = new List<MdlAnimation>();
        foreach (var m in _animations.Chain(model)) all.AddRange(m.Animations);
        return all;
    }

    /// <summary>
    /// True as soon as any model in the chain has at least one animation.
    /// </summary>
    private bool HasAnyClip(MdlModel model)
    {
        foreach (var m in _animations.Chain(model))
            if (m.Animations.Count > 0) return true;
        return false;
    }

    /// <summary>A placeable's clip shares the area's clip cache, so a clip shared with
    /// a door drives off one track set.</summary>
    private ClipBinding? ResolvePlaceableClip(MdlModel model, string name)
    {
        // Placeables always use the lookup with the root default fallback, and the clip comes from
        // the area-wide cache.
        if (_animations.FindWithRootDefault(model, name) is not { } resolved) return null;
        if (!_clips.TryGetValue(resolved.Animation, out var clip)) _clips[resolved.Animation] = clip = new(resolved.Animation);
        return new(clip, _animations.PositionScale(model, resolved));
    }

    private ClipBinding? ResolveMineClip(MdlModel model, string name)
    {
        // Only "activate", matched without regard to case, gets the explosion clip. Every other
        // name resolves like a placeable's.
        if (!name.Equals("activate", StringComparison.OrdinalIgnoreCase))
            return ResolvePlaceableClip(model, name);
        // The explosion clip is built at the mine, once per animation.
        var a = _animations;
        if (a.FindWithRootDefault(model, name) is not { } resolved) return null;
        if (!_mineClips.TryGetValue(resolved.Animation, out var clip))
            _mineClips[resolved.Animation] = clip = new(MineExplosion.AtTheMine(model, resolved.Animation));
        return new(clip, a.PositionScale(model, resolved));
    }

    /// <summary>The box of a model at its detect clip's first frame, or at rest, once per model.</summary>
    private (Vector3, Vector3)? DetectBounds(MdlModel model, ClipBinding clip)
    {
        // Measured at the clip's first frame with the clip's position scale. When no pose box
        // results, the rest box is used. Null results are cached too.
        if (!_detectBounds.TryGetValue(model, out var bounds))
            _detectBounds[model] = bounds = PoseBounds.Compute(model, clip.Clip, 0f, clip.PositionScale) ?? model.ComputeRestBounds();
        return bounds;
    }
}
