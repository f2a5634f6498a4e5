using System.Globalization;
using Pelbenia.Core;
using Pelbenia.Core.Animation;
using Godot;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

public sealed partial class AreaLoader
{
    private Node3D? SpawnVisual(GitObject instance, GameObject core)
    {
        try
        {
            // Reset so a spawn that fails early cannot leave the previous object's model to be
            // used for culling or glows.
            _spawnedModel = null;
            // Only floor items set this; the model turn they lie at.
            var rotateOnGround = 0;
            var actual = core switch
            {
                CreatureObject creature => SpawnCreature(creature),
                DoorObject door => SpawnDoor(instance, door),
                PlaceableObject placeable => SpawnPlaceable(instance, placeable),
                TriggerObject { IsTrap: true } trap => SpawnMine(trap),
                ItemObject floorItem => SpawnFloorItem(floorItem, out rotateOnGround),
                _ => null
            };
            // Object kinds with no visual, and failed spawns, return null and are not added.
            if (actual is null) return null;

            // The id is shown in hex.
            actual.Name = $"{instance.Kind}_{core.Tag}_{core.Id:X}";
            // Scripted show/hide addresses a room's objects by this id.
            actual.SetMeta("region_object", (long)core.Id);
            // Doors and placeables are flagged as placed lit models.
            if (core is DoorObject or PlaceableObject) MarkStaticModels(actual, true);
            // A placed object's own glows join the room lamps.
            if (core is DoorObject or PlaceableObject && _spawnedModel is { } placedModel)
                _roomLamps?.PendingInputs?.AddObjectGlows(placedModel, core.Position, core.Facing);
            if (core is ItemObject item)
            {
                // Floor items are placed by FloorItems, with the turn from their look.
                actual.Position = GameSpace.V(FloorItems.ModelPosition(_world!, item));
                actual.Quaternion = GameSpace.Q(FloorItems.ModelRotation(item.Facing, rotateOnGround));
            }
            else
            {
                // A trigger's model sits at its own model position, not its trigger position.
                actual.Position = GameSpace.V(core is TriggerObject trigger ? trigger.ModelPosition : core.Position);
                // A facing is a turn about the Z axis.
                actual.Rotation = new(0, 0, core.Facing);

                // A placeable's turn reaches its visual as it happens.
                if (core is PlaceableObject)
                    core.FacingChanged += turned =>
                    {
                        if (GodotObject.IsInstanceValid(actual))
                            actual.Rotation = new(0, 0, turned.Facing);
                    };
            }
            // Creatures pass no model, so the wrapper takes the box from their body model.
            return WrapForCulling(core, actual, core is CreatureObject ? null : _spawnedModel);
        }
        catch (Exception ex)
        {
            // Any exception becomes a warning and the object is skipped.
            _warnings.Add($"{instance.Kind} '{instance.TemplateResRef}': {ex.Message}");
            return null;
        }
    }

    /// <summary>Puts a creature spawned at runtime into the area under the given parent.</summary>
    public CreatureView? AddCreature(CreatureObject core, Node3D parent, bool underLoad)
    {
        // underLoad decides whether the first clip blends in from the rest pose.
        var actual = SpawnCreature(core, underLoad);
        if (actual is null) return null;
        actual.Name = $"Creature_{core.Tag}_{core.Id:X}";
        actual.Position = GameSpace.V(core.Position);
        actual.Rotation = new(0, 0, core.Facing);
        parent.AddChild(WrapForCulling(core, actual, null));
        // SpawnCreature adds its view last, so the last view is this creature's.
        var view = _creatures[^1];
        // The perception state is updated before listeners hear of the view.
        view.UpdatePerceived();
        CreatureViewAdded?.Invoke(view);
        return view;
    }

    /// <summary>Announces a creature view added after loading.</summary>
    public event Action<CreatureView>? CreatureViewAdded;

    /// <summary>A placeable created at runtime, placed like a loaded one.</summary>
    public Node3D? AddPlaceable(PlaceableObject core, Node3D parent)
    {
        var instance = new GitObject(GitObjectKind.Placeable, core.TemplateResRef, core.Tag,
            core.Position, core.Facing, new GffStruct(0));
        // Same path as loaded placeables, with an empty source struct.
        if (SpawnVisual(instance, core) is not { } visual) return null;
        parent.AddChild(visual);
        return visual;
    }

    /// <summary>An item created at runtime on the floor.</summary>
    public Node3D? AddFloorItem(ItemObject core, Node3D parent)
    {
        var instance = new GitObject(GitObjectKind.Item, core.TemplateResRef, core.Tag,
            core.Position, core.Facing, new GffStruct(0));
        if (SpawnVisual(instance, core) is not { } visual) return null;
        parent.AddChild(visual);
        return visual;
    }

    /// <summary>Floor items are one static model each, not placeables; the look gives the
    /// turn the model lies at.</summary>
    private Node3D? SpawnFloorItem(ItemObject core, out int rotateOnGround)
    {
        rotateOnGround = 0;
        // Only items on the floor with a look and a loaded model get a visual.
        if (core.IsOnFloor && FloorItems.Look(_data, core) is { } look && LoadModel(look.Model) is { } model)
        {
            rotateOnGround = look.RotateOnGround;
            // Models whose parts take the area's environment map are built animated with it.
            var envMap = look.PartEnvMap ? ObjectAppearance.EnvMapOverride("DEFAULT", _area?.DefaultEnvMap) : null;
            var visual = envMap is not null
                ? _builder.BuildAnimated(model, envMapTexture: envMap, restPose: false, shading: ObjectShadingScope.None)
                : _builder.Build(model, shading: ObjectShadingScope.None);
            // A destroyed item is hidden, not removed.
            _world!.Destroyed += obj => { if (ReferenceEquals(obj, core) && GodotObject.IsInstanceValid(visual)) visual.Visible = false; };
            _spawnedModel = model;
            return visual;
        }
        return null;
    }

    private void OnObjectDestroyed(GameObject obj)
    {
        // Objects that were never interactable are ignored.
        if (!_byCore.TryGetValue(obj, out var body)) return;
        _interactables.Remove(body);
        if (body.PickCollider is { } collider)
        {
            // The collider leaves the lookup, and its layer is cleared so it stops taking hits.
            _byCollider.Remove(collider.GetInstanceId());
            // The body's own collision clears too.
            if (GodotObject.IsInstanceValid(collider)) collider.CollisionLayer = 0;
        }
    }

    /// <summary>The running animated visual of an object, which object animations drive.</summary>
    public AnimatedModel? ObjectModel(GameObject core) =>
        _objectModels.TryGetValue(core, out var model) && GodotObject.IsInstanceValid(model) ? model : null;

    /// <summary>Every spawned placeable's visual, animated or not, so a move or turn can reach
    /// one after the area loaded.</summary>
    public Node3D? PlaceableVisual(GameObject core) =>
        _placeableVisuals.TryGetValue(core, out var visual) && GodotObject.IsInstanceValid(visual) ? visual : null;

    /// <summary>An animated placeable's handle.</summary>
    public Placeable? PlaceableView(GameObject core) =>
        _placeableViews.TryGetValue(core, out var view) && GodotObject.IsInstanceValid(view.Visual) ? view : null;

    /// <summary>An object's interactable, if it has one.</summary>
    public Interactable? InteractableFor(GameObject core) => _byCore.GetValueOrDefault(core);

    /// <summary>Adds or removes a body from the pick list.</summary>
    public void AddPickBody(PickBody body) { if (!_pickBodies.Contains(body)) _pickBodies.Add(body); }
    public void RemovePickBody(PickBody body) => _pickBodies.Remove(body);

    /// <summary>A corpse fades and goes; its pick body is disabled and follows the fade.</summary>
    public void RetireCorpse(CorpseFade fade)
    {
        // Only fades with a duration are logged.
        if (fade.Duration > 0)
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"body fades out: {fade.Corpse} after {fade.Delay:0.##} s over {fade.Duration:0.##} s"));
        var body = InteractableFor(fade.Corpse)?.Pick;
        // Disabled at once, so the corpse stops taking picks while it fades.
        if (body is not null) body.Disabled = true;
        foreach (var view in _creatures)
            if (ReferenceEquals(view.Core, fade.Corpse))
            {
                view.FadeOut(fade.Delay, fade.Duration);
                // The pick body follows the view's fading alpha.
                if (body is not null) body.Alpha = () => view.Alpha;
            }
    }

    /// <summary>A creature view added from outside the load, announced to listeners.</summary>
    public void AddView(CreatureView view)
    {
        AddToViews(view);
        CreatureViewAdded?.Invoke(view);
    }

    private void AddToViews(CreatureView view)
    {
        _creatures.Add(view);
        // TryAdd: a second view of the same object keeps the first one in the lookup.
        _viewByCore.TryAdd(view.Core, view);
    }

    /// <summary>The view of any live object.</summary>
    public CreatureView? ViewOf(GameObject? obj)
        => obj is not null && _viewByCore.TryGetValue(obj, out var view) ? view : null;

    /// <summary>The shown body of any live creature.</summary>
    public Creature? CreatureOf(GameObject? obj) => ViewOf(obj)?.Visual;

    /// <summary>
    /// Clears only the view lookup; the lists and pick tables stay.
    /// </summary>
    public void Unload() => _viewByCore.Clear();
    /// <summary>Makes a creature clickable again.</summary>
    public void AddInteractable(CreatureObject core, Creature creature)
    {
        // A creature that already has an interactable is not registered again.
        if (_interactables.Any(i => ReferenceEquals(i.Core, core))) return; // already clickable
        RegisterCreature(core, creature);
    }

    private void RegisterCreature(CreatureObject core, Creature creature)
    {
        var interactable = new Interactable(InteractableKind.Creature, core, creature.Visual, [],
            core.CreaturePersonalSpace);
        // The collider box comes from the body model; the pick projects every model the creature
        // shows.
        Register(interactable, BodyModel(core), () => PickBody.CreatureModels(creature));
    }

    /// <summary>A creature's visual rebuilt under the same object. Every projection of the old
    /// models is rebound, never left aimed at removed meshes.</summary>
    public event Action<CreatureObject, Creature>? CreatureVisualReplaced;

    public void ReplaceCreatureVisual(CreatureObject core, Creature rebuilt)
    {
        // Listeners hear before the interactable is rebound.
        CreatureVisualReplaced?.Invoke(core, rebuilt);
        // A rebuilt body starts the path clip's ease again.
        core.ResetPathClipEase();
        var visual = rebuilt.Visual;
        // No interactable, or one already on this visual, means nothing to rebind.
        if (!_byCore.TryGetValue(core, out var interactable) || ReferenceEquals(interactable.Visual, visual))
            return;
        interactable.Pick?.Rebind(() => PickBody.CreatureModels(rebuilt));
        if (interactable.PickCollider is { } old)
        {
            _byCollider.Remove(old.GetInstanceId());
            // The old collider leaves the lookup and its layer is cleared, since its visual has
            // gone.
            if (GodotObject.IsInstanceValid(old)) old.CollisionLayer = 0;
        }
        interactable.Rebind(visual);
        // A destroyed creature gets no new collider.
        if (!core.Destroyed && BodyModel(core)?.ComputeRestBounds() is (var min, var max))
            _byCollider[interactable.AddPickCollider(min, max).GetInstanceId()] = core;
    }

    private Node3D? SpawnCreature(CreatureObject core, bool fromRest = true)
    {
        var creature = CreateCreature(core);
        if (creature is null) return null;
        // Loaded creatures blend from rest by default; AddCreature can turn that off.
        creature.Visual.FirstClipFromRest = fromRest;
        // The default idle gives way to the combat rules' clip where there is one.
        creature.Play(_creatureAnimation == "pause1" && _world is { } world
            ? CombatRules.Clip(world, core, 10000) ?? "pause1"
            : _creatureAnimation);
        // The view is added before the interactable; AddCreature relies on it being the last view.
        AddToViews(new CreatureView(core, creature, _creatureAnimation));
        RegisterCreature(core, creature);
        return creature.Visual;
    }
}
