/*
 * Builds a Godot scene for one area of a game module and keeps the built visuals in step with the
 * game objects behind them. Loading boots the area, then builds the rooms in two passes: templates
 * and walkmeshes first, then nodes. Between those passes a light-field build starts on a worker
 * task, and it is joined only after every instance's visual has been spawned. Models come from one
 * name-keyed cache that also reads and feeds the world's cache, and clips come from per-animation
 * caches. Spawned objects are recorded in lookup tables keyed by core object and by collider
 * instance id, which the returned LoadedArea and later calls use for picking, interaction and
 * rebuilds. Creature bodies, heads, held items and alignment textures are rebuilt in place as
 * equipment and alignment change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scene;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Pelbenia.Game.World;

/// <summary>
/// Brings an area module into the scene: every instance the module's GIT file declares,
/// the visual models its templates point at, and the animations those models carry.
/// </summary>
public sealed partial class AreaLoader
{
    private readonly GameData _data;
    private readonly GameWorld _world;
    private readonly ModelBuilder _builder;
    private readonly ModelAnimations _animations;
    /// <summary>
    /// The clip name creatures play on spawn. The value "pause1" lets SpawnCreature ask the combat
    /// rules for a clip when a world exists.
    /// </summary>
    private readonly string _creatureAnimation;
    /// <summary>
    /// Set from the module boot and handed on to the returned LoadedArea.
    /// </summary>
    private AreaWalkmesh? _walkmesh;
    /// <summary>
    /// Null until LoadEntryArea runs. Several builds read a null area as "not in an area" and fall
    /// back to preview shading, skip ghost looks and force sight, or refuse to build.
    /// </summary>
    private AreaInfo? _area;
    /// <summary>
    /// Built during the room pass. BuildRoomLamps passes it into the lamp view, so it must exist
    /// before the lamps are built.
    /// </summary>
    private EmissiveLightDriver? _emissiveLights;
    private RoomLampView? _roomLamps;
    /// <summary>
    /// Filled by BuildEmissiveLights and read by RoomLampInputsFor. The emissive lights must
    /// therefore be built first.
    /// </summary>
    private HashSet<MdlNode>? _glowingRoomNodes;
    /// <summary>
    /// The model behind the most recent spawn. SpawnVisual resets it, each Spawn method sets it,
    /// and SpawnVisual reads it afterwards for the culling box and the lamp glow inputs.
    /// </summary>
    private MdlModel? _spawnedModel;
    private RoomTextureLevels? _levels;
    /// <summary>
    /// Turns true when the light-field join ends, whether or not the join succeeded. From then on
    /// ApplyLevels writes levels at once instead of queuing them.
    /// </summary>
    private bool _levelsJoined;
    /// <summary>
    /// Case-insensitive, and it also caches failed loads as null, so a missing model is read and
    /// warned about only once per loader.
    /// </summary>
    private readonly Dictionary<string, MdlModel?> _models = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One AnimationClip per source animation, shared by every model that resolves to the same
    /// animation.
    /// </summary>
    private readonly Dictionary<MdlAnimation, AnimationClip> _clips = new();
    /// <summary>
    /// Kept apart from _clips because a mine's "activate" clip is rebuilt with its explosion placed
    /// at the mine. The same source animation therefore yields a different clip here.
    /// </summary>
    private readonly Dictionary<MdlAnimation, AnimationClip> _mineClips = new();
    private readonly List<string> _warnings = new();
    private readonly List<Door> _doors = new();
    private readonly List<Interactable> _interactables = new();
    /// <summary>
    /// Maps a pick collider's Godot instance id to the object it stands for.
    /// </summary>
    private readonly Dictionary<ulong, GameObject> _byCollider = new();
    /// <summary>
    /// One interactable per core object. OnObjectDestroyed and ReplaceCreatureVisual use it to find
    /// what to tear down or rebind.
    /// </summary>
    private readonly Dictionary<GameObject, Interactable> _byCore = new();
    private readonly Dictionary<GameObject, AnimatedModel> _objectModels = new();
    private readonly Dictionary<GameObject, Node3D> _placeableVisuals = new();
    private readonly Dictionary<GameObject, Placeable> _placeableViews = new();
    private readonly List<PickBody> _pickBodies = new();
    private readonly List<CreatureView> _creatures = new();
    /// <summary>
    /// Holds only the first view registered per core, which is the one ViewOf returns and the one
    /// that follows equipment changes.
    /// </summary>
    private readonly Dictionary<GameObject, CreatureView> _viewByCore = new();
    private readonly List<RoomCullNode> _cullNodes = new();
    /// <summary>
    /// A scratch list that SpawnPlaceable fills with a static build's meshes. It is cleared before
    /// and after each use.
    /// </summary>
    private readonly List<GeometryInstance3D> _staticMeshes = new();
    /// <summary>
    /// Object meshes whose level was asked for before the light field was joined, with the centre
    /// each level is read at.
    /// </summary>
    private readonly List<(Vector3 Centre, List<GeometryInstance3D> Instances)> _pendingLevels = new();
    /// <summary>
    /// Tone per room texture index. A null tone is cached too, so each texture is measured at most
    /// once.
    /// </summary>
    private readonly Dictionary<int, float?> _roomTones = new();
    /// <summary>
    /// Detect-pose bounds per mine model. A null result is cached as well.
    /// </summary>
    private readonly Dictionary<MdlModel, (Vector3, Vector3)?> _detectBounds = new();

    /// <summary>
    /// Meta key set on room nodes and on animated-part holders, with the room's model name as its
    /// value.
    /// </summary>
    public static readonly StringName RoomMeta = "pelbenia_room";

    public MaterialFactory Materials => _builder.Materials;

    private AreaLoader(GameData data, GameWorld world, string creatureAnimation)
    {
        // The constructor only builds the model builder and copies options. Nothing is loaded
        // until a Load or Create call runs.
        _data = data;
        _world = world;
        _creatureAnimation = creatureAnimation;
        // The texture cache, the material factory and the model builder form one chain over the
        // module's resources. All builds from this loader share its textures and materials.
        _builder = new ModelBuilder(new MaterialFactory(new TextureCache(data.Resources)));
        _builder.Materials.CanopyGlass = data.Options.Pelbenia.CanopyGlass;
        // The Compatibility render path always takes the original water, whatever the option says.
        _builder.Materials.Water = RenderPath.Compatibility ? WaterMode.Original : data.Options.Pelbenia.Water;
        // RoundSaberBlade.Mode is a static setting, so every loader built later overwrites it for
        // all blades.
        RoundSaberBlade.Mode = data.Options.Pelbenia.LightsaberBlades;
        // Supermodel lookups go through LoadModel, so animation chains share this loader's model
        // cache and its warnings.
        _animations = new ModelAnimations(name => LoadModel(name));
        // Referenced models are built with their own "default" clip, resolved through the
        // placeable rules, which fall back to the root's default.
        _builder.References = new ReferencedModelBuilder(_builder, name => LoadModel(name),
            model => ResolvePlaceableClip(model, "default"));
    }

    /// <summary>A loader for viewing models rather than running an area: no game state behind it,
    /// so nothing bound to one is built.</summary>
    public static AreaLoader ModelsOnly(GameData data) => new(data, null!, creatureAnimation: "pause1");

    public static LoadedArea Load(GameData data, GameWorld world, string moduleName,
        string? creatureAnimation = null, Action<int>? progress = null)
    {
        // The module's resources must be loaded before the loader exists, because every texture
        // and model read goes through data.Resources.
        using (Profiler.Scope("Load.Area.Resources")) data.Resources.LoadModule(data.Install, moduleName);
        // A null creatureAnimation becomes "pause1". SpawnCreature then asks the combat rules for
        // each creature's clip.
        var loader = new AreaLoader(data, world, creatureAnimation ?? "pause1");
        return loader.LoadEntryArea(moduleName, progress);
    }

    /// <summary>A creature instance's body visual, built from its own appearance. Null when the
    /// appearance can't be resolved.</summary>
    public Creature? CreateCreature(CreatureObject core) => CreateCreature(core, handItems: true);

    /// <summary>The same creature build, minus the hand items: a creature preview.</summary>
    public Creature? CreatePreviewCreature(CreatureObject core) => CreateCreature(core, handItems: false);

    /// <summary>As <see cref="CreateCreature(CreatureObject)"/>, but rebuilding over an existing instance, which may
    /// be null.</summary>
    public Creature? CreateCreature(CreatureObject core, Creature? previous) => CreateCreature(core, handItems: true, previous);

    private Creature? CreateCreature(CreatureObject core, bool handItems, Creature? previous = null)
    {
        // Resolves the appearance from the creature's own rows and equipment. When the rows can't
        // be resolved, nothing is built.
        var appearance = ObjectAppearance.ForCreature(_data, core);
        if (appearance == null) return null;
        return CreateCreature(core, appearance, handItems, previous);
    }

    /// <summary>
    /// A creature's body visual built from a resolved appearance rather than computed from the instance.
    /// </summary>
    public Creature? CreateCreature(CreatureObject core, ObjectModel appearance, bool handItems = true,
        Creature? previous = null)
    {
        var body = LoadModel(appearance.Model);
        if (body == null)
        {
            // The message depends on the situation. A rebuild keeps the previous body, a hand-item
            // build draws nothing, and a preview shows an empty model. LogOnce keeps each message
            // from repeating.
            _data.LogOnce($"creature {core.Tag}: body model '{appearance.Model}' (appearance.2da row {appearance.AppearanceRow}) can't be " +
                $"loaded; {(previous != null ? "its previous body stays" : handItems ? "it isn't drawn" : "the preview shows no model")}");
            return null;
        }
        var headModel = appearance.HeadModel;
        // The head is loaded only when the body has a "headhook" node to hang it on. Otherwise
        // head stays null even when the appearance names a head model.
        var head = headModel != null && body.FindNode("headhook") != null
            ? LoadModel(headModel) : null;
        // A rebuild over the same rows and head keeps the previous alignment texture state
        var previousAppearance = previous?.Appearance;
        // The previous alignment state carries over only when the previous build had an appearance
        // and a head, a head was loaded now, and the appearance row, head row and head model name
        // (case-insensitive) all match. Any other case starts a fresh state for the new head.
        var alignment = previousAppearance != null && previous!.Head != null && head != null &&
                        previousAppearance.AppearanceRow == appearance.AppearanceRow &&
                        previousAppearance.HeadRow == appearance.HeadRow &&
                        string.Equals(previousAppearance.HeadModel, appearance.HeadModel, StringComparison.OrdinalIgnoreCase)
            ? previous.Alignment.AfterBodyRebuild()
            : AlignmentTextureState.ForNewHead(head != null);
        // The alignment state decides whether this alignment value opens a pass at all. The
        // outfits row is looked up only inside an open pass.
        var aligned = alignment.Open(core.GoodEvil);
        var outfitStep = aligned ? OutfitStepFor(core, appearance) : null;
        // Alignment textures are applied only when the pass is open, no outfit step with Stop is
        // reached, and the head part of the state accepts whether a head exists.
        if (aligned && (outfitStep is not { Stop: true }) && alignment.HeadPart(head != null))
            alignment.Apply(AlignmentTexturesFor(appearance, core.GoodEvil));
        // Previews and builds outside an area take the preview scope. Holograms and ghosts take
        // none.
        var shading = CreatureShading(core, handItems);
        // The body takes the alignment body texture when one was applied, else the appearance's
        // own body texture. Its environment map may be overridden by the area default.
        var visual = _builder.BuildAnimated(body, alignment.BodyTexture ?? appearance.BodyTexture,
            ObjectAppearance.EnvMapOverride(appearance.EnvMap, _area?.DefaultEnvMap), null, true, shading,
            null, default, false, true);
        (Vector3, Vector3)? headBounds = null;
        AnimatedModel? headVisual = null;
        Godot.Node3D? headHookInstance = null;
        // Head bounds, the head visual and the head hook are set only when both a head model and
        // the body's "headhook" attachment exist.
        if (head != null && visual.GetAttachment("headhook") is Godot.Node3D hook)
        {
            headBounds = head.ComputeRestBounds();
            headVisual = _builder.BuildAnimated(head, alignment.HeadTexture, null, null, true, shading,
                null, default, false, true);
            hook.AddChild(headVisual);
            var headClips = HeadClips(head);
            // The head resolves its own clips through HeadClips as base clips with no stunt model.
            // An unresolved name gives a null binding.
            headVisual.ResolveOwnClip = name => headClips(name, true, null) is { } own ? new ClipBinding(own.Clip, own.Scale) : null;
            // The head visual is registered as a follower of the body visual.
            visual.AddFollower(headVisual);
            // The head-slot item's hook is one of the head model's own nodes
            var hookNode = HeadItems.HookNode(head);
            // The attachment is looked up on the built head visual by the hook node's name.
            if (hookNode != null) headHookInstance = headVisual.GetAttachment(hookNode.Name);
        }
        // The body's clips resolve through the creature rule, which falls back to the root
        // default. A preview gets no weapons, default hand items, no pending outfit row and no
        // trace core.
        Creature created = new(visual, name => ResolveClip(body, name, true), core.PersonalSpace)
        {
            Weapons = handItems ? AttachWeapons(visual, core) : new List<StaticModel>(),
            HandItems = handItems ? ShownHands(core) : default,
            HeadBounds = headBounds,
            Appearance = appearance,
            Head = headVisual,
            HeadItemHook = headHookInstance,
            Alignment = alignment,
            OutfitRowPending = handItems ? outfitStep?.Row : null,
            TraceCore = handItems && Creature.Tracing ? core : null,
        };
        // Runs after construction because it reads HeadItemHook and Appearance from the built
        // creature. With no hook, it only records a null head item name.
        SyncHeadItem(created, core, shading);
        // A hologram wins over the ghost look. GhostHaze yields a haze only for in-area,
        // non-preview builds when ghost looks are enabled.
        if (handItems && core.Hologram)
            created.SetHologram(_builder.Materials, false);
        else if (GhostHaze(core, handItems) is { } haze)
            created.SetHologram(_builder.Materials, true, haze);
        // Force sight applies only to in-area, non-preview creatures. SyncForceSight itself also
        // requires the TSL game.
        if (handItems && _area != null) SyncForceSight(core, created);
        return created;
    }

    /// <summary>
    /// Builds a creature spawn look with its held items parented onto its visual, then frees it again.
    /// False when there is no area or the body model can't be loaded.
    /// </summary>
    internal bool PrepareSpawnLook(SpawnLook look)
    {
        // Builds a full creature look off-scene and frees it again before returning. Every model
        // read along the way stays in this loader's cache and the world's.
        var appearance = look.Appearance;
        if (_area == null || LoadModel(appearance.Model) is not { } body) return false;
        // A hologram look builds without shading. Every other look takes the creature scope, since
        // an area is required here.
        var shading = look.Hologram ? ObjectShadingScope.None : ObjectShadingScope.Creature;
        var headModel = appearance.HeadModel;
        var head = headModel != null && body.FindNode("headhook") != null ? LoadModel(headModel) : null;
        var alignment = AlignmentTextureState.ForNewHead(head != null);
        // Always starts a fresh alignment state and uses Pass rather than the Open/HeadPart pair.
        // No outfits step is consulted.
        if (alignment.Pass(look.GoodEvil, head != null))
            alignment.Apply(AlignmentTexturesFor(appearance, look.GoodEvil));
        var visual = _builder.BuildAnimated(body, alignment.BodyTexture ?? appearance.BodyTexture,
            ObjectAppearance.EnvMapOverride(appearance.EnvMap, _area.DefaultEnvMap), null, true, shading,
            null, default, false, true);
        if (head != null)
        {
            // Here the head is parented straight onto the body visual rather than onto its
            // "headhook" attachment.
            visual.AddChild(_builder.BuildAnimated(head, alignment.HeadTexture, null, null, true, shading,
                null, default, false, true));
            // The head item is built only when the head model has a hook node and the item model
            // loads.
            if (look.HeadItem is { } headItemName && HeadItems.HookNode(head) != null &&
                LoadModel(headItemName) is { } headItem)
                visual.AddChild(_builder.Build(headItem, shading: shading));
        }
        // Right hand first, then left. A hand with no name or an unloadable model is skipped.
        foreach (var weapon in new[] { look.RightHand, look.LeftHand })
            if (weapon != null && LoadModel(weapon) is { } weaponModel)
                visual.AddChild(_builder.Build(weaponModel, shading: shading, heldItem: true));
        // Freed at once rather than queued, because the look was never added to the tree.
        visual.Free();
        return true;
    }

    /// <summary>The body's shading scope: holograms and ghosts take none, other in-area creatures the creature
    /// scope, previews and creatures outside an area the preview scope.</summary>
    private ObjectShadingScope CreatureShading(CreatureObject core, bool handItems)
    {
        // Preview scope wins over holograms and ghosts whenever there is no area or no hand items.
        if (!handItems || _area == null) return ObjectShadingScope.Preview;
        return core.Hologram || DrawsAsGhost(core, handItems)
            ? ObjectShadingScope.None
            : ObjectShadingScope.Creature;
    }

    /// <summary>Whether the creature is drawn in the ghost look: its appearance row yields a haze.</summary>
    private bool DrawsAsGhost(CreatureObject core, bool handItems) => GhostHaze(core, handItems) != null;

    /// <summary>The ghost haze for the creature's appearance row, when ghost looks apply at all.</summary>
    private float? GhostHaze(CreatureObject core, bool handItems)
    {
        // Null outside an area, for previews, or when ghost looks are globally off. Otherwise the
        // haze comes from the appearance table, the optional brotorghosts table and the creature's
        // appearance type.
        if (!handItems || _area == null || !GhostLook.Enabled) return null;
        return GhostLook.Haze(_data.Get2DA("appearance"), _data.TryGet2DA("brotorghosts"), core.AppearanceType);
    }

    /// <summary>This appearance row's and head's alignment textures at the given alignment.</summary>
    private AlignmentTextureSet AlignmentTexturesFor(ObjectModel appearance, int goodEvil) =>
        ObjectAppearance.AlignmentTextures(_data, _data.Install.Game, appearance.AppearanceRow,
            appearance.HeadRow, appearance.Armoured, appearance.BodyVariation, goodEvil);

    /// <summary>The outfits row and stop flag the creature's alignment reaches, null when none is set.</summary>
    private OutfitStep? OutfitStepFor(CreatureObject core, ObjectModel appearance) =>
        OutfitRows.Step(OutfitRows.For(_data), core.Tag, appearance.Armoured, appearance.BodyVariation,
            core.GoodEvil, core.AppearanceType);

    /// <summary>Re-applies the alignment textures when the creature's alignment has changed since the last
    /// pass, and the outfits row when one is reached. The body model is left alone.</summary>
    public void SyncAlignment(CreatureObject core, Creature creature)
    {
        // An outfits row recorded at creation is consumed on the first sync. If it names another
        // appearance type, the appearance is changed permanently and this pass ends without
        // touching textures.
        if (creature.OutfitRowPending is { } row)
        {
            creature.OutfitRowPending = null;
            if (row != core.AppearanceType)
            {
                _world.ChangeAppearancePermanently(core, row);
                return;
            }
        }
        var state = creature.Alignment;
        // Nothing to do when the state has no pending pass and the alignment value is the one last
        // applied.
        if (!state.Pending && core.GoodEvil == state.LastGoodEvil) return;
        var appearance = creature.Appearance;
        // Both the stored appearance and a live body visual are required, since the visual may
        // already have been freed by a rebuild.
        if (appearance == null || !GodotObject.IsInstanceValid(creature.Visual)) return;
        // The alignment value must open a pass, as it does in the creature build.
        if (!state.Open(core.GoodEvil)) return;
        // Outfits first: a Stop step ends the pass
        if (OutfitStepFor(core, appearance) is { } outfit)
        {
            if (outfit.Row is { } newRow) _world.ChangeAppearancePermanently(core, newRow);
            if (outfit.Stop) return;
        }
        var head = creature.Head;
        // A head that was freed counts as no head model for the head part of the state.
        var hasHeadModel = head != null && GodotObject.IsInstanceValid(head);
        if (!state.HeadPart(hasHeadModel)) return;
        // A false result from Apply ends the pass before any retexture.
        if (!state.Apply(AlignmentTexturesFor(appearance, core.GoodEvil))) return;
        if (_world.Trace)
            _world.Log($"[trace] {core}: alignment textures at GoodEvil {core.GoodEvil}: head {state.HeadTexture ?? "own"}, body {state.BodyTexture ?? "normal"}");
        // A null head texture is passed through as is. The body falls back to the appearance's own
        // body texture when no alignment body texture is set.
        _builder.Retexture(creature.Head, state.HeadTexture);
        _builder.Retexture(creature.Visual, state.BodyTexture ?? appearance.BodyTexture);
    }

    /// <summary>Updates a creature's force sight look when its alignment or race has changed since the last pass.</summary>
    public void SyncForceSight(CreatureObject core, Creature creature)
    {
        // Force sight looks are built only for the TSL game, and never for holograms.
        if (!IsTsl || creature.Hologram) return;
        // The (GoodEvil, Race) pair last applied is cached on the creature. The look is rebuilt
        // only when either value changes and the visual is still live.
        if (creature.ForceSightFor == (core.GoodEvil, core.Race) || !GodotObject.IsInstanceValid(creature.Visual)) return;
        // Recorded before the look is set, so a repeat call with the same pair returns early.
        creature.ForceSightFor = (core.GoodEvil, core.Race);
        var look = ForceSightScene.CreatureLook(core.Race);
        // Only the aura look takes a colour, from the alignment. Other looks pass a default
        // colour.
        var aura = look == ForceSightLook.Aura ? ForceSightScene.AuraColor(core.GoodEvil) : default;
        creature.Visual.SetForceSightLook(look, aura, _builder.Materials);
    }

    private bool IsTsl => _data.Install.Game == GameKind.TSL;

    /// <summary>
    /// With tweak colour on, the colour gets alpha 1. Otherwise the zero vector is passed as the
    /// default.
    /// </summary>
    private static Vector4 TweakColour(SituatedObject core) =>
        core.UseTweakColor ? new Vector4(ForceSightScene.TweakColor(core.TweakColor), 1f) : default;

    /// <summary>The creature's shown hand items, built and hung on its hand hooks.</summary>
    private List<StaticModel> AttachWeapons(AnimatedModel visual, CreatureObject core)
    {
        // Builds at most two weapons, right hand then left. A slot is skipped when no item is
        // shown there, the item has no weapon model, the model fails to load, or the body lacks
        // the hand hook.
        var weapons = new List<StaticModel>();
        foreach (var (slot, hookName) in new[] { (InventorySlots.RightWeapon, "rhand"), (InventorySlots.LeftWeapon, "lhand") })
        {
            if (KeptHands.Shown(core, slot) is not { } item) continue;
            var modelName = ItemRules.WeaponModel(_world, item);
            if (modelName == null || LoadModel(modelName) is not { } model) continue;
            if (visual.GetAttachment(hookName) is not { } hook) continue;
            // Held items take the in-area creature shading scope, whatever the body's own build
            // used.
            var weapon = new StaticModel(model, _builder.Build(model, shading: CreatureShading(core, true), heldItem: true));
            hook.AddChild(weapon.Root);
            weapons.Add(weapon);
            // Each weapon gets its blade, round blade, trail and saber light. The blade and the
            // trail run on the world clock.
            LightsaberBlade.Attach(weapon, item, () => _world.Time);
            RoundSaberBlade.Attach(weapon, _builder.Materials);
            SaberTrailMesh.Attach(weapon, _builder.Materials, () => _world.Time);
            SaberLightView.Attach(weapon, _builder.Materials);
        }
        return weapons;
    }

    /// <summary>Hangs the creature's head item on the head's hook, replacing the previous one when it changed.</summary>
    private void SyncHeadItem(Creature creature, CreatureObject core, ObjectShadingScope shading)
    {
        // The head item name is resolved only when the creature has a head hook and a stored
        // appearance. Otherwise it is null, which removes any item already hung.
        var modelName = creature.HeadItemHook != null && creature.Appearance is { } appearance
            ? HeadItems.ModelName(_data, core, appearance)
            : null;
        // The comparison is case-insensitive and counts two nulls as equal. An unchanged name
        // leaves the current item alone.
        if (string.Equals(modelName, creature.HeadItemModel, StringComparison.OrdinalIgnoreCase)) return;
        if (creature.HeadItem is { } old)
        {
            // The old item is cleared first, then detached and queued for freeing if its root is
            // still valid.
            creature.HeadItem = null;
            if (GodotObject.IsInstanceValid(old.Root))
            {
                old.Root.GetParent()?.RemoveChild(old.Root);
                old.Root.QueueFree();
            }
        }
        // The name is recorded before the load. A name whose model fails to load is therefore not
        // retried by a later sync with the same name.
        creature.HeadItemModel = modelName;
        if (modelName == null || LoadModel(modelName) is not { } model) return;
        var headItem = new StaticModel(model, _builder.Build(model, shading: shading));
        creature.HeadItemHook!.AddChild(headItem.Root);
        // The head item plays its "default" clip, looping.
        headItem.Play("default", true, false);
        creature.HeadItem = headItem;
        if (_world != null && _world.Trace)
            ConsoleLog.Print($"[trace] {_world.Time:0.000}s {core}: head item {modelName} hung");
    }

    /// <summary>
    /// Right hand first, then left, matching the order AttachWeapons hangs them.
    /// </summary>
    private static (ItemObject?, ItemObject?) ShownHands(CreatureObject core) =>
        (KeptHands.Shown(core, InventorySlots.RightWeapon), KeptHands.Shown(core, InventorySlots.LeftWeapon));

    /// <summary>Rebuilds a creature's head item and hand items in place. False when the creature's appearance
    /// has changed, so the body itself needs a rebuild.</summary>
    public bool SwapWeapons(Creature creature, CreatureObject core)
    {
        // Returns false when there is no stored appearance, when the body visual has been freed,
        // or when a freshly resolved appearance differs from the stored one under ObjectModel's
        // equality. FollowEquipment then rebuilds the whole body.
        if (creature.Appearance == null || !GodotObject.IsInstanceValid(creature.Visual)
            || ObjectAppearance.ForCreature(_data, core) != creature.Appearance) return false;
        var previousHeadItem = creature.HeadItem;
        SyncHeadItem(creature, core, CreatureShading(core, true));
        // The pick is invalidated only when the head item object was replaced or removed.
        if (!ReferenceEquals(creature.HeadItem, previousHeadItem)) InteractableFor(core)?.Pick?.Invalidate();
        var hands = ShownHands(core);
        // Kept hands must be active and both shown items must be the very same objects as before
        // for the hand models to stay.
        if (KeptHands.Active(core) && ReferenceEquals(hands.Item1, creature.HandItems.Item1)
            && ReferenceEquals(hands.Item2, creature.HandItems.Item2))
        {
            if (_world.Trace)
                ConsoleLog.Print($"[trace] {_world.Time:0.000}s {core}: hand models kept ({hands.Item1?.Tag}, {hands.Item2?.Tag})");
            return true;
        }
        // Every old weapon still valid is detached and queued for freeing before the new set is
        // built.
        foreach (var weapon in creature.Weapons)
        {
            if (!GodotObject.IsInstanceValid(weapon.Root)) continue;
            weapon.Root.GetParent()?.RemoveChild(weapon.Root);
            weapon.Root.QueueFree();
        }
        creature.Weapons = AttachWeapons(creature.Visual, core);
        creature.HandItems = hands;
        if (_world.Trace)
            ConsoleLog.Print($"[trace] {_world.Time:0.000}s {core}: hand models swapped ({hands.Item1?.Tag}, {hands.Item2?.Tag})");
        // The pick is invalidated because the shape it tests has changed with the new weapons.
        InteractableFor(core)?.Pick?.Invalidate();
        return true;
    }

    /// <summary>A bare body for an appearance, with no head, items or instance behind it.</summary>
    public Creature? CreateBody(ObjectModel appearance)
    {
        // A body with no head, no items and no creature state behind it, so its personal space is
        // 0.
        var model = LoadModel(appearance.Model);
        if (model == null) return null;
        // Built with the body texture and an environment map, but with no shading scope or
        // alignment state. Clips resolve through the creature rule.
        return new Creature(_builder.BuildAnimated(model, appearance.BodyTexture,
                ObjectAppearance.EnvMapOverride(appearance.EnvMap, _area?.DefaultEnvMap), null, true),
            clip => ResolveClip(model, clip, true), 0f);
    }

    /// <summary>An unlit animated model by name, or null when it can't be loaded.</summary>
    public Creature? CreateAnimated(string name)
    {
        var model = LoadModel(name);
        if (model == null) return null;
        // Clips resolve through the plain lookup, without the creature root-default fallback.
        return new Creature(_builder.BuildAnimated(model), clip => ResolveClip(model, clip, false), 0f);
    }

    /// <summary>The held model of a thrown item, with its blade and light effects.</summary>
    public StaticModel? BuildThrownItem(ItemObject item)
    {
        // A thrown item takes the same weapon model as a held one. Its effects run on the world
        // clock, and it adds a saber light.
        var name = ItemRules.WeaponModel(_world, item);
        if (name == null) return null;
        var model = BuildItemModel(name, () => _world.Time, heldItem: true);
        if (model != null) SaberLightView.Attach(model, _builder.Materials);
        return model;
    }

    /// <summary>A model the module doesn't place, for viewing, or null when it can't be loaded.</summary>
    public StaticModel? BuildModel(string name)
    {
        var model = LoadModel(name);
        // No clock and no blade effects, only the built model.
        return model == null ? null : new StaticModel(model, _builder.Build(model));
    }

    /// <summary>A held item for viewing rather than in an area, its effects on the engine clock.</summary>
    public StaticModel? BuildItemModel(string name) => BuildItemModel(name, () => Godot.Time.GetTicksUsec() / 1e6);

    /// <summary>A held item model plus its blade and trail effects: <paramref name="trailClock"/> is the clock
    /// the item's effects run on.</summary>
    private StaticModel? BuildItemModel(string name, Func<double> trailClock, bool heldItem = false)
    {
        var model = LoadModel(name);
        if (model == null) return null;
        // Only the round blade and the trail are attached here. The saber light is added by
        // BuildThrownItem alone.
        var visual = new StaticModel(model, _builder.Build(model, heldItem: heldItem));
        RoundSaberBlade.Attach(visual, _builder.Materials);
        SaberTrailMesh.Attach(visual, _builder.Materials, trailClock);
        return visual;
    }

    /// <summary>The model for the body a creature is dressed in.</summary>
    private MdlModel? BodyModel(CreatureObject core)
    {
        (int BaseItem, int TextureVariation)? armor = core.Equipment.TryGetValue(InventorySlots.Body, out var piece)
            ? (piece.BaseItem, piece.TextureVariation) : null;
        // The body slot's base item and texture variation stand for the armour, or null when the
        // slot is empty. The result feeds the culling box and the pick colliders, not the visual
        // build.
        var appearance = ObjectAppearance.ForCreature(_data, core.AppearanceType, core.TextureVariation, armor,
            core.DuplicatingHead, core.UseBackupHead);
        return appearance == null ? null : LoadModel(appearance.Model);
    }

    // ---- the module's instances ----

    private LoadedArea LoadEntryArea(string moduleName, Action<int>? progress)
    {
        var resources = _data.Resources;
        // Before any object is spawned, so a destruction during the load is seen
        _world.Destroyed += OnObjectDestroyed;
        var started = System.Diagnostics.Stopwatch.StartNew();
        // Room loops and the mini game are left out of the boot. Room loops start in
        // StartRoomLoops, and the mini game loads later through boot.LoadMiniGame.
        var boot = ModuleBoot.LoadArea(_world, moduleName, roomLoops: false, miniGame: false);
        var module = boot.Info;
        string areaName = module.AreaName;
        var are = boot.Are;
        // The area is stored on the loader here, before any room or object is built, so later
        // builds count as in-area.
        var area = _area = boot.Area;
        var layout = boot.Layout;
        var git = boot.Git;
        var objects = boot.Objects;
        _walkmesh = boot.Walkmesh;
        var saved = boot.Saved;
        // Logged only when the module state came from a saved game.
        if (saved != null) ConsoleLog.Print($"module state: {moduleName} rebuilt from its module .sav ({saved.Sav.Length} bytes, {objects.Count} objects) in {started.Elapsed.TotalMilliseconds:0.0} ms");

        // The root's basis turns game space into Godot space. Every child is placed with a
        // FrameOrder slot.
        var root = FrameOrder.Place(new Node3D { Name = areaName, Basis = GameSpace.RootRotation }, FrameOrder.AreaRoot);
        // Lighting pauses with the world and updates per room.
        var lighting = new SceneLighting
        {
            Name = "Lighting",
            UpdatesRooms = true,
            Ambient = area.DynamicAmbientColor,
            Paused = () => _world.IsPaused,
        };
        root.AddChild(FrameOrder.Place(lighting, FrameOrder.Lighting));
        root.AddChild(FrameOrder.Place(TextureAnimator.For(_builder.Materials, () => _world.IsPaused), FrameOrder.TextureAnimator));

        var roomsNode = new Node3D { Name = "Rooms" };
        var objectsNode = new Node3D { Name = "Objects" };
        root.AddChild(FrameOrder.Place(roomsNode, FrameOrder.Rooms));
        root.AddChild(FrameOrder.Place(objectsNode, FrameOrder.Objects));
        if (BuildSun(area) is { } sun)
            root.AddChild(FrameOrder.Place(sun, FrameOrder.Sun));

        // This profiler scope spans both room passes and is disposed by hand before the objects
        // phase.
        var phase = Profiler.Scope("Load.Area.Rooms");
        var walkmeshes = new List<BwmFile>();
        // Indexed like layout.Rooms, with null where a room has no walkmesh.
        var roomWalk = new BwmFile?[layout.Rooms.Count];
        // Each room's template and model are kept between this pass and the next, where the light
        // field's inputs are gathered over everything at once.
        var roomModels = new List<(string Model, MdlModel? Template, Vector3 Position)>(layout.Rooms.Count);
        var roomNodes = new List<Node3D?>(layout.Rooms.Count);
        // Each room's footprint box, where its model defines one
        var roomBoxes = new List<(Vector3 Min, Vector3 Max)?>(layout.Rooms.Count);
        // Each animated room's loop node map, aligned with roomNodes
        var footprintMeshes = new Dictionary<MdlNode, Node3D>?[layout.Rooms.Count];
        // Reference counters are summed per room. The builder's count of built references is taken
        // now, so the log can report how many this area added.
        int emittingReferences = 0, totalReferences = 0;
        var builtReferences = _builder.References?.Built ?? 0;
        // Animated references built during the room pass are collected here and later set to hold
        // their pose while undrawn.
        if (_builder.References != null) { _builder.References.Animated.Clear(); _builder.References.CollectAnimated = true; }
        // First pass: only templates and walkmeshes are read, so the light-field inputs can be
        // gathered over all rooms at once.
        for (int i = 0; i < layout.Rooms.Count; i++)
        {
            var room = layout.Rooms[i];
            MdlModel? template;
            using (Profiler.Scope("Load.Area.Rooms.Mdl")) template = LoadModel(room.Model);
            using (Profiler.Scope("Load.Area.Rooms.Wok"))
            {
                var wkBytes = resources.TryRead(new ResourceId(room.Model, ResourceType.Wok));
                if (wkBytes != null) walkmeshes.Add(roomWalk[i] = BwmFile.Read(wkBytes));
            }
            roomModels.Add((room.Model, template, room.Position));
        }
        // The visibility file is optional. Without one, vis stays null and room sight and
        // visibility are built from null.
        var visBytes = resources.TryRead(new ResourceId(areaName, ResourceType.Vis));
        var vis = visBytes != null
            ? VisFile.Parse(visBytes, layout.Rooms.Select(r => r.Model))
            : null;
        Task<LightFieldResult>? lightFieldTask = null;
        double dt;
        using (Profiler.Scope("Load.Area.LightField.Gather"))
        {
            // The inputs are gathered here; the field itself is built on a worker
            var gatherTimer = System.Diagnostics.Stopwatch.StartNew();
            var surfaces = _data.Get2DA("surfacemat");
            // A surface material counts as walkable when its "walk" column in surfacemat is
            // exactly "1". Texture names are lowercased before lookup.
            var inputs = LightFieldInputs.Gather(
                roomModels.Select(r => (r.Template!, r.Position)).ToList(),
                name => _builder.Materials.Textures.Get(name.ToLowerInvariant())?.Data,
                roomWalk!,
                material => surfaces.GetString(material, "walk") == "1",
                RoomSight.FromVis(layout.Rooms.Select(r => r.Model).ToList(), vis),
                area.DynamicAmbientColor);
            // The worker runs while the rooms and the objects are built on this thread. The task
            // is joined near the end of the load.
            lightFieldTask = Task.Run(() => LightFieldBuild.Run(inputs));
            dt = gatherTimer.Elapsed.TotalMilliseconds;
        }
        // Second pass: builds each room's node, its animated part and its box. Progress is
        // reported only on the rooms LoadScreen selects.
        for (int i = 0; i < layout.Rooms.Count; i++)
        {
            if (progress != null && LoadScreen.ReportsRoom(i, layout.Rooms.Count))
                progress(LoadScreen.RoomProgress(i, layout.Rooms.Count));
            var room = layout.Rooms[i];
            var template = roomModels[i].Template;
            var roomBuild = Profiler.Scope("Load.Area.Rooms.Build");
            Node3D? roomNode = null;
            (Vector3 Min, Vector3 Max)? roomBox = null;
            if (template != null)
            {
                // Only the named part of an animated template moves: the rest is permanent placed scene
                var (animatedPart, droppedParts) = VisBoxes.AnimatedParts(template, room.Model);
                // Only rooms with an animated part classify their materials for the field,
                // counting the template's own animations.
                if (animatedPart != null) _builder.Materials.ClassifyForField(template, template.Animations, true);
                roomNode = _builder.Build(template, null, true, true, false, animatedPart,
                    droppedParts: droppedParts);
                if (droppedParts.Count > 0)
                    ConsoleLog.Print($"room {room.Model}: {droppedParts.Count} earlier {VisBoxes.AnimatedPartName(room.Model)} dropped with their subtrees " +
                        $"({string.Join(", ", droppedParts.SelectMany(d => d.Children).Select(c => c.Name))}; animation.md 15 \"Only the animated part moves\" 6)");
                // The room node is shifted by the room's position in game space, on top of
                // whatever placement its root already carries.
                roomNode.Position += GameSpace.V(room.Position);
                roomNode.SetMeta(RoomMeta, room.Model);
                roomNode.SetMeta(SceneLighting.RoomLightsMeta, room.Model);
                MarkStaticModels(roomNode);
                roomsNode.AddChild(roomNode);
                // A loop node map is kept only for templates with animations. Rooms without
                // animations store null, as do rooms without a template.
                footprintMeshes[i] = template.Animations.Count > 0
                    ? LoopNodeMap(ModelBuilder.MapNodes(template, roomNode), template, animatedPart)
                    : null;
                // A split moves the animated part into a holder beside the room node. Its meshes
                // get levels, which are queued, since the light field is not joined yet.
                var animated = SplitAnimatedPart(template, room.Model, room.Position, animatedPart, roomNode);
                if (animated is { } split)
                {
                    roomsNode.AddChild(split.Holder);
                    QueueRoomPartLevels(split.Holder);
                }
                // With a split, the template root maps to the new anchor. Without one, the root
                // entry is dropped from the map.
                if (footprintMeshes[i] is { } map)
                {
                    if (animated is { } moved) map[template.Root] = moved.Part;
                    else map.Remove(template.Root);
                }
                // A room with no footprint box is marked as sky region, and so is its animated
                // holder if it has one.
                roomBox = VisBoxes.RoomBox(template, room.Model, room.Position);
                if (roomBox == null)
                {
                    roomNode.SetMeta("region_sky", true);
                    if (animated is { } unboxed) unboxed.Holder.SetMeta("region_sky", true);
                }
                var (emitting, total) = ReferenceNodes.InRoom(template, room.Model);
                emittingReferences += emitting; totalReferences += total;
            }
            roomBuild.Dispose();
            // Null node and box entries keep both lists aligned with layout.Rooms.
            roomNodes.Add(roomNode);
            roomBoxes.Add(roomBox);
        }
        // Loops start before the emissive lights because those read which clips are playing. The
        // emissive lights are built before the lamps because they fill _glowingRoomNodes, which
        // RoomLampInputsFor reads as an argument.
        var cullLoops = StartRoomLoops(roomModels, roomNodes, footprintMeshes);
        HookRoomAnimations(layout, roomModels, roomNodes, footprintMeshes, cullLoops);
        using (Profiler.Scope("Load.Area.EmissiveLights"))
            root.AddChild(FrameOrder.Place(_emissiveLights = BuildEmissiveLights(roomModels, footprintMeshes, cullLoops, lighting), FrameOrder.EmissiveLights));
        using (Profiler.Scope("Load.Area.RoomLamps"))
            root.AddChild(FrameOrder.Place(_roomLamps =
                BuildRoomLamps(roomNodes, roomBoxes, layout, vis, lighting, RoomLampInputsFor(roomModels)), FrameOrder.RoomLamps));
        if (_builder.References is { } referenceBuilder)
        {
            // Room-pass references are told to hold their pose when undrawn. Collection is then
            // switched off, so later object builds don't add to the list.
            foreach (var animated in referenceBuilder.Animated)
                animated.HoldPoseWhenUndrawn();
            referenceBuilder.Animated.Clear();
            referenceBuilder.CollectAnimated = false;
        }
        if (emittingReferences + totalReferences > 0)
            ConsoleLog.Print($"room references: {emittingReferences} under animated parts, " +
                $"{totalReferences} static; {(_builder.References?.Built ?? 0) - builtReferences} model instances built (animation.md 22)");
        var (measuredRooms, fixedRooms, fixIndices) = _builder.Materials.RoomOrderSummary;
        ConsoleLog.Print($"room draw order: {fixedRooms} of {measuredRooms} room materials ranked from the first blended one, " +
            $"{fixIndices} priorities; {_builder.Materials.OpaqueRoomMaterials} near-opaque drawn opaque (lighting.md Q2a.8), " +
            $"{_builder.Materials.CutoutRoomMaterials} cutouts with prepass depth (Q2a.9)");
        phase.Dispose();

        phase = Profiler.Scope("Load.Area.Objects");
        int spawnedObjects = 0, shownObjects = 0;
        // Rooms plus every spawned door and placeable wrapper form the furniture roots.
        var furnitureRoots = new List<Node3D> { roomsNode };
        foreach (var (instance, core) in objects)
        {
            // Returns the culling wrapper around the visual, or null when the object has no visual
            // or its build threw.
            var visualNode = SpawnVisual(instance, core);
            if (visualNode is { } spawned)
            {
                objectsNode.AddChild(spawned);
                if (core is DoorObject or PlaceableObject) furnitureRoots.Add(spawned);
            }
            // The object stage rises with the count of spawned objects. Progress is reported only
            // when the stage goes up.
            int shown = LoadScreen.ObjectStage(++spawnedObjects, objects.Count);
            if (progress != null && shown > shownObjects) progress(LoadScreen.ObjectProgress(shown));
            shownObjects = shown;
        }

        // With no objects, the loop reports nothing, so the final object stage is reported
        // directly.
        if (progress != null && objects.Count == 0) progress(LoadScreen.ObjectProgress(14));
        phase.Dispose();

        using var rest = Profiler.Scope("Load.Area.Rest");
        MiniGameView? miniGame = null;
        // A mini game, when the module has one, builds its models unshaded and uses the blended
        // material.
        if (boot.LoadMiniGame() is { } game)
        {
            miniGame = new MiniGameView();
            root.AddChild(FrameOrder.Place(miniGame, FrameOrder.MiniGame));
            miniGame.Initialize(game, model => _builder.Build(model, null, false, false, true),
                _builder.Materials.Blended);
        }
        GrassField? grass = null;
        using (Profiler.Scope("Load.Area.Grass"))
        {
            // Grass settings come from the area file and the surface materials. A grass field is
            // built only when the settings enable any grass.
            var grassSettings = GrassSettings.Read(are.Root, _data.Get2DA("surfacemat"), _data.Install.Game);
            if (grassSettings.Any)
            {
                grass = GrassField.Build(grassSettings, roomModels.Select(r => (r.Template, r.Position)).ToList());
                ConsoleLog.Print($"grass: {grass.Patches.Count} patches, {grass.Blades} blades ({grassSettings.Texture}, density {grassSettings.Density}, quad {grassSettings.QuadSize})");
            }
        }
        // The walkmesh debug layer covers every room walkmesh and starts hidden.
        var debugLayer = WalkmeshDebug.Build(walkmeshes, _data.Get2DA("surfacemat"));
        debugLayer.Visible = false;
        root.AddChild(FrameOrder.Place(debugLayer, FrameOrder.WalkmeshDebug));
        LightFieldView? lightField = null;
        using (Profiler.Scope("Load.Area.LightField.Join"))
        {
            var joinTimer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Blocks until the worker ends. GetResult rethrows the task's own exception, which
                // the catch below logs before the load goes on without a light field.
                var result = lightFieldTask!.GetAwaiter().GetResult();
                var wallTime = joinTimer.Elapsed.TotalMilliseconds;
                lightField = new LightFieldView(result, wallTime);
                root.AddChild(FrameOrder.Place(lightField, FrameOrder.LightField));
                using (Profiler.Scope("Load.Area.ObjectLevels"))
                {
                    // Objects built before the join queued their levels; they're applied now
                    var levelsTimer = System.Diagnostics.Stopwatch.StartNew();
                    // Levels become available and the joined flag is set before the queue is
                    // drained. ApplyLevels therefore writes directly while the snapshot is
                    // applied.
                    _levels = result.Levels;
                    _levelsJoined = true;
                    // A snapshot is taken and the queue is cleared first, so the drain loop never
                    // adds back into the list it reads.
                    var pending = _pendingLevels.ToArray();
                    _pendingLevels.Clear();
                    foreach (var (centre, instances) in pending)
                        ApplyLevels(centre, instances);
                    ConsoleLog.Print("object levels: " + $"{pending.Length} objects, {_roomTones.Count} room textures measured, " +
                        $"{levelsTimer.Elapsed.TotalMilliseconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms");
                }
                var (eye, far, _, fit) = lightField.Times;
                var fog = lightField.Volume;
                var lfStats = lightField.Stats;
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                    $"light field: {fog.Width}x{fog.Height} cells of {fog.CellSize:0.#} m x {fog.Layers} layers, " +
                    $"{lfStats.Probes} probes ({lfStats.ProbesWithData} with data, {lfStats.GrownProbes} grown, {lfStats.AmbientProbes} ambient), {lfStats.Samples} samples, " +
                    $"{fog.GpuBytes / 1048576.0:0.00} MB; worker {eye:0} ms + pack {far:0} ms, " +
                    $"main thread gather {dt:0.0} ms + wait {wallTime:0.0} ms + upload {fit:0.0} ms"));
            }
            catch (Exception failure)
            {
                ConsoleLog.Print($"light field: not built ({failure.GetType().Name}: {failure.Message})");
            }
            // Set again after the try, so a failed build also stops queuing. Later levels then
            // read a null _levels and write the zero level.
            _levelsJoined = true;
            _pendingLevels.Clear();
        }
        // The room count counts only rooms that got a node. The object count is the number of
        // wrappers under the objects node.
        return new LoadedArea(root, debugLayer, _walkmesh, _world, module, area, git, _doors, _interactables,
            _byCollider, _pickBodies, _creatures, moduleName, areaName,
            roomNodes.Count(n => n != null),
            objectsNode.GetChildCount(),
            this,
            lighting,
            _warnings)
        {
            RoomPick = RoomPickGeometry.Build(roomModels),
            Ground = new GroundSurface(roomModels.Select(r => (r.Template, r.Position))),
            Grass = grass is { Patches.Count: > 0 } ? grass : null,
            RoomNodes = roomNodes,
            FurnitureRoots = furnitureRoots,
            MiniGame = miniGame,
            Visibility = new RoomVisibility(layout.Rooms.Select(r => r.Model).ToList(), roomBoxes, vis),
            LightField = lightField,
        };
    }

    /// <summary>
    /// The built nodes of an animated room model's loop nodes, keyed by their source nodes.
    /// </summary>
    private static Dictionary<MdlNode, Node3D> LoopNodeMap(Dictionary<MdlNode, Node3D> all,
        MdlModel model, MdlNode? part)
    {
        // Keeps only the loop nodes that have a built node in the full map.
        var map = new Dictionary<MdlNode, Node3D>();
        foreach (var node in VisBoxes.LoopNodes(model, part))
            if (all.TryGetValue(node, out var n)) map[node] = n;
        return map;
    }

    /// <summary>
    /// Splits an animated room model's animated part into its own holder: the part's node is reparented,
    /// with its accumulated transform, under an anchor carrying the room node's transform, inside a holder
    /// placed at the room's position. Returns the holder and the anchor; null when there is no part or the
    /// part is the room node itself.
    /// </summary>
    private static (Node3D Holder, Node3D Part)? SplitAnimatedPart(MdlModel model, string roomName,
        Vector3 roomPosition, MdlNode? part, Node3D roomNode)
    {
        // Returns null when there is no part, the part has no built node, or the part's node is
        // the room node itself.
        if (part == null || !ModelBuilder.MapNodes(model, roomNode).TryGetValue(part, out var node)
            || ReferenceEquals(node, roomNode)) return null;
        // The part's transform is composed upward through every ancestor below the room node. For
        // example, a part at (1,0,0) under a parent at (0,2,0) ends up with a local transform at
        // (1,2,0) relative to the room node.
        var local = node.Transform;
        for (Node? parent = node.GetParent(); parent is Node3D d && !ReferenceEquals(d, roomNode); parent = parent.GetParent())
            local = d.Transform * local;
        // The node is detached before its transform is replaced, so its on-screen pose relative to
        // the room stays the same once it is re-parented under the anchor.
        node.GetParent()!.RemoveChild(node);
        node.Transform = local;
        // The holder sits at the room's position, the same offset the room node was shifted by.
        var holder = new Node3D { Name = roomName + "_animated", Position = GameSpace.V(roomPosition) };
        holder.SetMeta(RoomMeta, roomName);
        // Marked as a lit model carrying the model radius, and as a carrier of static lights.
        holder.SetMeta("pelbenia_lit_model", model.Radius);
        holder.SetMeta(SceneLighting.StaticLightsMeta, true);
        var anchor = new Node3D { Name = model.Root.Name, Transform = roomNode.Transform };
        // The anchor takes the room node's basis and the part of its position left after the
        // holder's offset. That is the room root's own placement, so holder, anchor and part
        // rebuild the room node's frame.
        anchor.Transform = new Transform3D(roomNode.Basis, roomNode.Position - holder.Position);
        holder.AddChild(anchor);
        anchor.AddChild(node);
        return (holder, anchor);
    }

    // ---- room lamps ----

    public RoomLampView? RoomLamps => _roomLamps;

    /// <summary>Builds the lamp view over each room's lamp-shaded meshes, each list carrying its own room index.</summary>
    private RoomLampView? BuildRoomLamps(List<Node3D?> roomNodes,
        List<(Vector3 Min, Vector3 Max)?> boxes,
        LytFile lyt, VisFile? vis, SceneLighting lighting, RoomLampInputs inputs)
    {
        // One list per room, left empty where the room has no node, so the room indices line up
        // with the visibility data.
        var rooms = new List<GeometryInstance3D>[roomNodes.Count];
        for (int i = 0; i < roomNodes.Count; i++)
        {
            rooms[i] = new List<GeometryInstance3D>();
            if (roomNodes[i] is { } node) CollectRoomLampMeshes(node, rooms[i]);
        }
        var visibility = new RoomVisibility(lyt.Rooms.Select(r => r.Model).ToList(), boxes, vis);
        return new RoomLampView(lighting, _emissiveLights, rooms, visibility, inputs);
    }

    /// <summary>Gathers every mesh taking room lamps, anywhere in the subtree.</summary>
    private static void CollectRoomLampMeshes(Node node, List<GeometryInstance3D> into)
    {
        // Collects meshes at every depth, including meshes under animated-part holders only if
        // they are in the given subtree.
        if (node is MeshInstance3D mesh && TakesRoomLamps(mesh))
            into.Add(mesh);
        foreach (var child in node.GetChildren())
            CollectRoomLampMeshes(child, into);
    }

    /// <summary>A mesh takes its room's lamp set when its override or any of its surfaces' materials is room-lamp shaded.</summary>
    private static bool TakesRoomLamps(MeshInstance3D mesh)
    {
        // When an override material is set, it alone decides. The surface materials are not
        // checked.
        if (mesh.MaterialOverride != null) return MaterialFactory.IsRoomLampShaded(mesh.MaterialOverride);
        var owner = mesh.Mesh;
        if (owner == null) return false;
        // Any one surface with a room-lamp material is enough.
        for (int i = 0; i < owner.GetSurfaceCount(); i++)
            if (MaterialFactory.IsRoomLampShaded(mesh.GetActiveMaterial(i))) return true;
        return false;
    }

    public EmissiveLightDriver? EmissiveLights => _emissiveLights;

    private EmissiveLightDriver BuildEmissiveLights(
        List<(string Model, MdlModel? Template, Vector3 Position)> models,
        Dictionary<MdlNode, Node3D>?[] maps, RoomLoopModels?[] loops,
        SceneLighting lighting)
    {
        // Each room with the clips its loops are playing
        var rooms = new List<(string Model, MdlModel Template, Vector3 Position,
            IReadOnlyList<MdlAnimation> Playing)>();
        // Rooms without a template are left out, so indices in the room list no longer match the
        // models list. Matched sources find their room again by model name.
        for (int i = 0; i < models.Count; i++)
        {
            if (models[i].Template is not { } template) continue;
            var playable = new List<MdlAnimation>();
            // Playing clip names are matched to the template's animations case-insensitively. A
            // name the template lacks is dropped.
            if (loops[i] is { } loop)
                foreach (var (clip, _) in loop.Playing)
                    if (template.Animations.FirstOrDefault(a =>
                        a.Name.Equals(clip, StringComparison.OrdinalIgnoreCase)) is { } animation)
                        playable.Add(animation);
            rooms.Add((models[i].Model, template, models[i].Position, playable));
        }
        var textures = _builder.Materials.Textures;
        var lightmaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Plan also fills the lightmap set, which is handed to the driver.
        var plan = Pelbenia.Core.Lighting.EmissiveLights.Plan(rooms, name => textures.Get(name.ToLowerInvariant())?.Data, lightmaps);
        var sources = new List<(EmissiveSource Plan, GeometryInstance3D? Node, TextureAnimation? Condition)>(plan.Count);
        foreach (var match in plan)
        {
            // A frame-keyed source resolves no node; a light source's node resolves in its own room's map
            var sourceIndex = models.FindIndex(m => m.Model == match.Room);
            GeometryInstance3D? node = null;
            // A light source needs a geometry node in its room's loop node map. A source with no
            // room, map or geometry entry is skipped.
            if (match.FrameLevels == null)
            {
                if (sourceIndex < 0) continue;
                if (maps[sourceIndex] is not { } map ||
                    !map.TryGetValue(match.Node, out var mapped) || mapped is not GeometryInstance3D geometry)
                    continue;
                node = geometry;
            }
            // A frame-keyed source needs its texture's animation, or it is skipped
            var condition = match.FrameLevels != null
                ? textures.Get(match.Node.Mesh.Texture0.ToLowerInvariant())?.Animation
                : null;
            if (match.FrameLevels != null && condition == null) continue;
            sources.Add((match, node, condition));
        }
        // The glowing set is every planned source node, plus every node with a keyed pulse among
        // each room's playing clips.
        _glowingRoomNodes = new HashSet<MdlNode>(plan.Select(p => p.Node));
        foreach (var (_, template, _, playing) in rooms)
            _glowingRoomNodes.UnionWith(Pelbenia.Core.Lighting.EmissiveLights.KeyedPulses(template, playing).Keys);
        return new EmissiveLightDriver(lighting, sources, lightmaps);
    }

    /// <summary>The lamp view's inputs: each distinct lightmap's texture data, decoded once here, and the
    /// glowing room nodes.</summary>
    private RoomLampInputs RoomLampInputsFor(
        List<(string Model, MdlModel? Template, Vector3 Position)> models)
    {
        // Each distinct lightmap name (case-insensitive) is decoded once, even when many meshes
        // share it.
        var textures = _builder.Materials.Textures;
        var measurements = new Dictionary<string, TextureData?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, template, _) in models)
        {
            if (template == null) continue;
            foreach (var node in template.NodeList)
            {
                var mesh = node.Mesh;
                // Only lightmapped meshes with a second texture contribute.
                if (mesh == null || !mesh.Lightmapped || !mesh.HasTexture1) continue;
                if (!measurements.ContainsKey(mesh.Texture1))
                    measurements[mesh.Texture1.ToLowerInvariant()] = textures.Get(mesh.Texture1.ToLowerInvariant())?.Data;
            }
        }
        // A null glowing set is replaced by an empty one.
        return new RoomLampInputs(models.Select(m => (m.Template!, m.Position)).ToList(),
            measurements, _glowingRoomNodes ?? new HashSet<MdlNode>());
    }

    /// <summary>
    /// Starts every animated room model's loops, as the world picks them from the model's clips, each on
    /// its own model instance over the room's nodes.
    /// </summary>
    private RoomLoopModels?[] StartRoomLoops(List<(string Model, MdlModel? Template, Vector3 Position)> models,
        List<Node3D?> nodes, Dictionary<MdlNode, Node3D>?[] maps)
    {
        // Stays null for rooms without a template, animations or built node. BuildEmissiveLights
        // and the room animation handler treat those rooms as having no loops.
        var loops = new RoomLoopModels?[models.Count];
        for (int i = 0; i < models.Count; i++)
        {
            var template = models[i].Template;
            if (template == null || template.Animations is not { Count: > 0 } || nodes[i] is not { } node) continue;
            var names = new string[template.Animations.Count];
            for (int j = 0; j < names.Length; j++)
                names[j] = template.Animations[j].Name;
            var loop = loops[i] = new RoomLoopModels();
            // The world picks which of the template's clips start. Each one plays looping on its
            // own StaticModel over the room's shared nodes and loop node map.
            foreach (var clip in _world.StartRoomLoops(models[i].Model, names))
            {
                var visual = new StaticModel(template, node, maps[i]);
                visual.Play(clip, true, false);
                loop.Playing.Add((clip, visual));
            }
        }
        return loops;
    }

    /// <summary>
    /// A room model's loop controls, playing for the life of the loaded area: a stop of every playing
    /// loop, a raise of one loop to the top, and a start that resumes the last stopped loop or
    /// begins a new one.
    /// </summary>
    private void HookRoomAnimations(LytFile lyt, List<(string Model, MdlModel? Template, Vector3 Position)> models,
        List<Node3D?> nodes, Dictionary<MdlNode, Node3D>?[] maps, RoomLoopModels?[] rooms)
    {
        // The handler stays subscribed for the life of the world. It finds the first room whose
        // model name matches case-insensitively.
        _world.RoomAnimationRequested += (room, clip, change) =>
        {
            int index = 0;
            while (index < lyt.Rooms.Count && !lyt.Rooms[index].Model.Equals(room, StringComparison.OrdinalIgnoreCase)) index++;
            // A change is ignored when the room is unknown, has no template, no loop set or no
            // live node, or when the change is None.
            if (index == lyt.Rooms.Count || models[index].Template is not { } template
                || rooms[index] is not { } loop || nodes[index] is not { } node
                || !GodotObject.IsInstanceValid(node) || change == RoomLoopChange.None) return;
            string stopped = "";
            // Every playing loop is stopped and pushed onto the stopped list in playing order. The
            // last one pushed is the first one a later start resumes.
            if (change.StopAll)
            {
                var names = new string[loop.Playing.Count];
                for (int i = 0; i < names.Length; i++)
                {
                    var (name, visual) = loop.Playing[i];
                    names[i] = name;
                    visual.Stop();
                    loop.Stopped.Add(visual);  // kept so a later start resumes them
                }
                stopped = string.Join(", ", names);
                loop.Playing.Clear();
            }
            // Raise indexes the playing list, and the raised loop moves to its end, the top. For
            // example, playing [a, b, c] with Raise 0 becomes [b, c, a].
            if (change.Raise >= 0)
            {
                var raised = loop.Playing[change.Raise];
                loop.Playing.RemoveAt(change.Raise);
                loop.Playing.Add(raised);
                raised.Item2.Raise();
            }
            // A start resumes the most recently stopped visual with the requested clip. Only when
            // none is stopped does it build a fresh one over the room's nodes.
            if (change.Start is { } started)
            {
                StaticModel visual;
                if (loop.Stopped.Count > 0)  // the last stopped loop's own visual resumes
                {
                    var stack = loop.Stopped;
                    visual = stack[^1];
                    loop.Stopped.RemoveAt(stack.Count - 1);
                    visual.Raise();
                }
                else visual = new StaticModel(template, node, maps[index]);
                visual.Play(started, true, false);
                loop.Playing.Add((started, visual));
            }
            // A raise is logged as the clip kept on top. Any other change is described by the
            // world, with the names stopped.
            ConsoleLog.Print("room " + room + ": " + (change.Raise >= 0 ? clip + " kept, on top" : GameWorld.DescribeRoomChange(change, stopped)));
        };
    }

    // ---- culling ----

    /// <summary>The culling nodes built here.</summary>
    public IReadOnlyList<RoomCullNode> CullNodes => _cullNodes;

    /// <summary>
    /// Parents an object's visual under a fresh culling node and returns the node for the caller to add.
    /// A creature without a given model is culled by its body model.
    /// </summary>
    public RoomCullNode WrapForCulling(GameObject? core, Node3D visual, MdlModel? model)
    {
        // A creature passed with no model is culled by its body model, from its current rows and
        // armour.
        model ??= (core as CreatureObject) is { } creature ? BodyModel(creature) : null;
        // Without a model, or when the model's classification is filed by position, the wrapper is
        // bare, and its box centre is zero.
        bool bare = model == null || VisBoxes.FiledByPosition(model.Classification);
        var centre = bare ? Vector3.Zero : BoxCentre(model!);
        var wrapper = new RoomCullNode
        {
            Name = $"Vis_{visual.Name}",
            Core = core,
            BoxCentre = centre,
            Bare = bare,
            Flyer = model != null && VisBoxes.AlwaysDrawn(model.Classification),
        };
        wrapper.AddChild(visual);
        _cullNodes.Add(wrapper);
        return wrapper;
    }

    /// <summary>Instance box centres, by model.</summary>
    private readonly Dictionary<MdlModel, Vector3> _boxCentres = new();

    private Vector3 BoxCentre(MdlModel model)
    {
        // Computed once per model and then reused by every wrapper and interactable.
        if (!_boxCentres.TryGetValue(model, out var value))
            _boxCentres[model] = value = VisBoxes.InstanceBoxCentre(model);
        return value;
    }

    /// <summary>Reapplies the world's sun light override to the sun's lights whenever it changes.</summary>
    private sealed partial class SunOverrideWatch : Node
    {
        private readonly GameWorld _world;
        private readonly ModelLight[] _lights;
        private (Vector3 Ambient, Vector3 Diffuse)? _applied;
        public SunOverrideWatch(GameWorld world, ModelLight[] lights) { _world = world; _lights = lights; }
        /// <summary>
        /// Polls every frame. Colours are set only when the override changes to a non-null value,
        /// so clearing the override leaves the last colours in place.
        /// </summary>
        public override void _Process(double delta)
        {
            var current = _world.SunLightOverride;
            if (current == _applied) return;
            _applied = _world.SunLightOverride;
            if (_applied is { } colors) ColourSun(_lights, colors);
        }
    }

    /// <summary>
    /// The area's sun model, placed far off, its lights coloured by the area's sun colours and
    /// following the world's sun light override.
    /// </summary>
    private Node3D? BuildSun(AreaInfo area)
    {
        // No sun is built when the sun model can't be loaded.
        if (LoadModel("gidy_sun") is not { } gizmo) return null;
        var node = _builder.Build(gizmo);
        // A fixed far-off position, in the root's frame.
        node.Position = new Godot.Vector3(4000, 4500, 7000);
        node.SetMeta(SceneLighting.StaticLightsMeta, true);
        // Every ModelLight anywhere under the sun node is found, including nodes it doesn't own.
        var lights = node.FindChildren("*", owned: false).OfType<ModelLight>().ToArray();
        ColourSun(lights, area.SunLight);
        node.AddChild(new SunOverrideWatch(_world, lights) { Name = "SunOverride" });
        return node;
    }

    /// <summary>Colours the sun's ambient and diffuse lights.</summary>
    private static void ColourSun(ModelLight[] lights, (Vector3 Ambient, Vector3 Diffuse) colors)
    {
        foreach (var light in lights)
        {
            // Lights are matched by name, case-insensitively. Lights with other names keep their
            // colour.
            if (light.Light.Name.Equals("gidy_sun_amb", StringComparison.OrdinalIgnoreCase))
                light.Light.Color = colors.Ambient;
            else if (light.Light.Name.Equals("gidy_sun_diff", StringComparison.OrdinalIgnoreCase))
                light.Light.Color = colors.Diffuse;
        }
    }

    /// <summary>
    /// Spawns an instance's visual, wrapped for culling. Returns null when it has none or its build failed.
    /// </summary>
    private Node3D? SpawnVisual(GitObject instance, GameObject core)
    {
        // Reset so a spawn that sets no model cannot leave the previous spawn's model behind.
        _spawnedModel = null;
        int lightSlot = 0;
        try
        {
            // Only trap triggers, and only floor items that are on the floor, get visuals. Other
            // kinds yield null.
            Node3D? spawned = core switch
            {
                CreatureObject creature => SpawnCreature(creature),
                DoorObject door => SpawnDoor(instance, door),
                PlaceableObject placed => SpawnPlaceable(instance, placed),
                TriggerObject { IsTrap: true } mine => SpawnMine(mine),
                ItemObject floorItem => SpawnFloorItem(floorItem, out lightSlot),
                _ => null,
            };
            if (spawned == null) return null;
            // The name joins kind, tag and the id in hex.
            spawned.Name = $"{instance.Kind}_{core.Tag}_{core.Id:X}";
            spawned.SetMeta("region_object", (long)core.Id);
            if (core is DoorObject or PlaceableObject) MarkStaticModels(spawned, true);
            // A door's or placeable's model adds its glows to the room lamps' pending inputs, at
            // the object's position and facing.
            if (core is DoorObject or PlaceableObject && _spawnedModel is { } placedModel)
                _roomLamps?.PendingInputs?.AddObjectGlows(placedModel, core.Position, core.Facing);
            if (core is ItemObject item)
            {
                // Floor items take their position and rotation from the floor item rules. The
                // rotation depends on the rotate-on-ground value set by SpawnFloorItem.
                spawned.Position = GameSpace.V(FloorItems.ModelPosition(_world, item));
                spawned.Quaternion = GameSpace.Q(FloorItems.ModelRotation(item.Facing, lightSlot));
            }
            else
            {
                // Traps are placed at their model position. Every other object is placed at its
                // core position.
                Vector3 position = core is TriggerObject trigger ? trigger.ModelPosition : core.Position;
                spawned.Position = GameSpace.V(position);
                // Facing turns the visual about Z, inside the root's game-to-Godot basis.
                spawned.Rotation = new Godot.Vector3(0, 0, core.Facing);
                // Placeables follow later facing changes while their visual is still live.
                if (core is PlaceableObject)
                    core.FacingChanged += turned =>
                    {
                        if (GodotObject.IsInstanceValid(spawned)) spawned.Rotation = new Godot.Vector3(0, 0, turned.Facing);
                    };
            }
            // Creatures pass no model, so WrapForCulling uses the body model. Other objects are
            // culled by the model their spawn recorded.
            return WrapForCulling(core, spawned, core is CreatureObject ? null : _spawnedModel);
        }
        catch (Exception ex)
        {
            // Any exception from a spawn becomes a warning naming the kind and template, and the
            // object is left without a visual.
            _warnings.Add($"{instance.Kind} '{instance.TemplateResRef}': {ex.Message}");
            return null;
        }
    }

    /// <summary>Spawns a creature under <paramref name="parent"/> and returns its view.</summary>
    public CreatureView AddCreature(CreatureObject core, Node3D parent, bool underLoad)
    {
        // An under-load spawn starts its first clip from rest.
        var spawnedNode = SpawnCreature(core, fromRest: underLoad);
        // Returns null when the creature can't be built, even though the return type is not
        // nullable.
        if (spawnedNode == null) return null!;
        spawnedNode.Name = $"Creature_{core.Tag}_{core.Id:X}";
        spawnedNode.Position = GameSpace.V(core.Position);
        spawnedNode.Rotation = new Godot.Vector3(0, 0, core.Facing);
        parent.AddChild(WrapForCulling(core, spawnedNode, null));
        // SpawnCreature has just appended this creature's view, so it is the list's last entry.
        var view = _creatures[^1];
        view.UpdatePerceived();
        CreatureViewAdded?.Invoke(view);
        return view;
    }

    public Node3D? AddPlaceable(PlaceableObject core, Node3D parent)
    {
        var instance = new GitObject(GitObjectKind.Placeable, core.TemplateResRef, core.Tag,
            core.Position, core.Facing, new GffStruct(0));
        var spawned = SpawnVisual(instance, core);
        if (spawned == null) return null;
        parent.AddChild(spawned);
        return spawned;
    }

    /// <summary>A floor item's model at its instance position.</summary>
    public Node3D? AddFloorItem(ItemObject core, Node3D parent)
    {
        // Built the same way as for placeables. SpawnVisual positions floor items through the
        // floor item rules.
        var instance = new GitObject(GitObjectKind.Item, core.TemplateResRef, core.Tag,
            core.Position, core.Facing, new GffStruct(0));
        var spawned = SpawnVisual(instance, core);
        if (spawned == null) return null;
        parent.AddChild(spawned);
        return spawned;
    }

    private Node3D? SpawnFloorItem(ItemObject core, out int rotateOnGround)
    {
        // Set before any early return, so the out value is defined on failure.
        rotateOnGround = 0;
        // Nothing is spawned unless the item is on the floor, the floor item rules give it a look,
        // and its model loads.
        if (!core.IsOnFloor || FloorItems.Look(_data, core) is not { } look
            || LoadModel(look.Model) is not { } model) return null;
        rotateOnGround = look.RotateOnGround;
        // A part environment map starts from "DEFAULT", which the area's default environment map
        // may override. Only then is the animated build used, since it is the one that takes an
        // environment map.
        string? bodyEnvMap = look.PartEnvMap ? ObjectAppearance.EnvMapOverride("DEFAULT", _area?.DefaultEnvMap) : null;
        Node3D visual = bodyEnvMap != null
            ? _builder.BuildAnimated(model, null, bodyEnvMap)
            : _builder.Build(model);
        // The visual is hidden when its item is destroyed. The handler stays subscribed.
        _world.Destroyed += obj => { if (ReferenceEquals(obj, core) && GodotObject.IsInstanceValid(visual)) visual.Visible = false; };
        _spawnedModel = model;
        return visual;
    }

    // ---- disposal: an object destroyed during play stops being interactable ----

    private void OnObjectDestroyed(GameObject obj)
    {
        // Only objects registered as interactables are touched. Their pick bodies stay in the pick
        // list.
        if (!_byCore.TryGetValue(obj, out var interactable)) return;
        _interactables.Remove(interactable);
        if (interactable.PickCollider is { } collider)
        {
            // The collider is removed from the lookup, and set to collision layer 0 if it still
            // exists, so rays no longer hit it.
            _byCollider.Remove(collider.GetInstanceId());
            if (GodotObject.IsInstanceValid(collider)) collider.CollisionLayer = 0;
        }
    }

    // ---- the loaded objects' visuals ----

    /// <summary>
    /// The animated visual of a creature, door, mine or animated placeable in the loaded module. Null for
    /// static placeables and unloaded objects.
    /// </summary>
    public AnimatedModel? ObjectModel(GameObject core)
    {
        // A visual that has been freed counts as no visual.
        return _objectModels.TryGetValue(core, out var model) && GodotObject.IsInstanceValid(model) ? model : null;
    }

    /// <summary>A placeable's spawned visual, static or animated, while it is valid.</summary>
    public Node3D? PlaceableVisual(GameObject core) =>
        _placeableVisuals.TryGetValue(core, out var visual) && GodotObject.IsInstanceValid(visual) ? visual : null;

    /// <summary>An animated placeable's view, while its visual is valid.</summary>
    public Placeable? PlaceableView(GameObject core) =>
        _placeableViews.TryGetValue(core, out var view) && GodotObject.IsInstanceValid(view.Visual) ? view : null;

    public Interactable? InteractableFor(GameObject core) => _byCore.GetValueOrDefault(core);

    public void AddPickBody(PickBody body)
    {
        // Duplicates are ignored, so a body is tested only once per pick.
        if (!_pickBodies.Contains(body)) _pickBodies.Add(body);
    }

    public void RemovePickBody(PickBody body) => _pickBodies.Remove(body);

    /// <summary>Fades a corpse out and stops it being picked.</summary>
    public void RetireCorpse(CorpseFade fade)
    {
        // Only a fade with a positive duration is logged.
        if (fade.Duration > 0f)
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                $"body fades out: {fade.Corpse} after {fade.Delay:0.##} s over {fade.Duration:0.##} s"));
        var pick = InteractableFor(fade.Corpse)?.Pick;
        // Picking is disabled at once, before any fade starts.
        if (pick != null) pick.Disabled = true;
        // Every view of the corpse fades. The pick's alpha follows the view, and the last matching
        // view wins.
        foreach (var view in _creatures)
        {
            if (!ReferenceEquals(view.Core, fade.Corpse)) continue;
            view.FadeOut(fade.Delay, fade.Duration);
            if (pick != null) pick.Alpha = () => view.Alpha;
        }
    }

    public void AddView(CreatureView view)
    {
        // A view added from outside is registered and announced the same way as a spawned one.
        AddToViews(view);
        CreatureViewAdded?.Invoke(view);
    }

    private void AddToViews(CreatureView view)
    {
        // Every view goes into the creature list, while only the first view per core follows that
        // core's equipment.
        _creatures.Add(view);
        // The first view registered for a core is the one ViewOf returns, and the one that follows
        // its equipment and appearance.
        if (_viewByCore.TryAdd(view.Core, view)) view.Core.EquipmentChanged += FollowEquipment;
    }

    public CreatureView? ViewOf(GameObject? obj) =>
        obj != null && _viewByCore.TryGetValue(obj, out var view) ? view : null;

    public Creature? CreatureOf(GameObject? obj) => ViewOf(obj)?.Visual;

    public void Unload()
    {
        // Unsubscribes each followed core and forgets the views, so equipment changes after unload
        // don't rebuild anything.
        foreach (var view in _viewByCore.Values) view.Core.EquipmentChanged -= FollowEquipment;
        _viewByCore.Clear();
    }

    public event Action<CreatureView>? CreatureViewAdded;

    /// <summary>Makes a creature interactable, unless it already is.</summary>
    public void AddInteractable(CreatureObject core, Creature creature)
    {
        // A creature that already has an interactable is left as it is. The check is a linear scan
        // of the list.
        if (_interactables.Any(i => ReferenceEquals(i.Core, core))) return;
        RegisterCreature(core, creature);
    }

    private void RegisterCreature(CreatureObject core, Creature creature)
    {
        // A creature has no use points. Its radius is its personal space.
        var interactable = new Interactable(InteractableKind.Creature, core, creature.Visual,
            Array.Empty<Vector3>(), core.CreaturePersonalSpace);
        // The body model supplies the collider bounds. The pick tests the creature's current
        // models each time.
        Register(interactable, BodyModel(core), () => PickBody.CreatureModels(creature));
    }

    public event Action<CreatureObject, Creature>? CreatureVisualReplaced;

    /// <summary>Moves a creature's interaction and pick targets onto its rebuilt visual.</summary>
    public void ReplaceCreatureVisual(CreatureObject core, Creature rebuilt)
    {
        // Listeners hear of the rebuild first, even when no interactable needs rebinding.
        CreatureVisualReplaced?.Invoke(core, rebuilt);
        core.ResetPathClipEase();
        var visual = rebuilt.Visual;
        // Stops here when the core has no interactable or the interactable already points at this
        // visual.
        if (!_byCore.TryGetValue(core, out var interactable) || ReferenceEquals(interactable.Visual, visual)) return;
        interactable.Pick?.Rebind(() => PickBody.CreatureModels(rebuilt));
        // The old collider is unmapped and disabled before the interactable rebinds, because the
        // new visual gets a collider of its own.
        if (interactable.PickCollider is { } collider)
        {
            _byCollider.Remove(collider.GetInstanceId());
            if (GodotObject.IsInstanceValid(collider)) collider.CollisionLayer = 0;
        }
        interactable.Rebind(visual);
        // A destroyed creature, or one whose body model has no rest bounds, gets no new collider.
        if (!core.Destroyed && BodyModel(core)?.ComputeRestBounds() is { } bounds)
            _byCollider[interactable.AddPickCollider(bounds.Item1, bounds.Item2).GetInstanceId()] = core;
    }

    /// <summary>Swaps a creature's head and hand items in place, or rebuilds its body over the old one when its
    /// appearance changed.</summary>
    private void FollowEquipment(CreatureObject core)
    {
        // An in-place swap is tried first. A full rebuild runs only when SwapWeapons reports a
        // changed appearance or a freed visual.
        if (ViewOf(core) is not { } view || SwapWeapons(view.Visual, core)) return;
        var old = view.Visual.Visual;
        // The rebuild passes the old creature, so alignment state carries over when the rows and
        // head match.
        if (!GodotObject.IsInstanceValid(old) || CreateCreature(core, view.Visual) is not { } rebuilt) return;
        view.Visual = rebuilt;
        ReplaceCreatureVisual(core, rebuilt);
        // The player's controller puts its rebuilt body in place itself; any other takes the old one's place here.
        if (rebuilt.Visual.GetParent() != null) return;
        // The rebuilt body takes the old body's parent and name, and the old one is queued for
        // freeing.
        old.GetParent()?.AddChild(rebuilt.Visual);
        rebuilt.Visual.Name = old.Name;
        old.QueueFree();
    }

    private Node3D? SpawnCreature(CreatureObject core, bool fromRest = true)
    {
        var creature = CreateCreature(core);
        if (creature == null) return null;
        creature.Visual.FirstClipFromRest = fromRest;
        // A loader animation other than "pause1", or a missing world, plays as given. Otherwise
        // the combat rules pick the clip, falling back to "pause1".
        var clip = _creatureAnimation != "pause1" || _world == null
            ? _creatureAnimation
            : CombatRules.Clip(_world, core, 10000) ?? "pause1";
        // The clip loops.
        creature.Play(clip, true, false, 1f, false);
        AddToViews(new CreatureView(core, creature, _creatureAnimation));
        // The view is registered before the interactable, so ViewOf works for listeners of both.
        RegisterCreature(core, creature);
        return creature.Visual;
    }

    public Node3D? AddMine(TriggerObject core, Node3D parent)
    {
        // Uses the trigger's source struct, or an empty one when it has none.
        var instance = new GitObject(GitObjectKind.Trigger, core.TemplateResRef, core.Tag,
            core.Position, core.Facing, core.Source ?? new GffStruct(0));
        var spawned = SpawnVisual(instance, core);
        if (spawned == null) return null;
        parent.AddChild(spawned);
        return spawned;
    }

    private Node3D? SpawnMine(TriggerObject core)
    {
        // A trap without a loadable model gets no visual.
        var model = LoadModel(core.TrapModel);
        if (model == null) return null;
        var visual = _builder.BuildAnimated(model, null, null, null, true);
        // The mine is lit as an effect, not as a placed model.
        SceneLighting.MarkEffect(visual);
        // Bounds come from the pose at the detect clip's start when there is a detect clip.
        // Otherwise the rest bounds are used, which may be null.
        var detect = ResolvePlaceableClip(model, "detect");
        var bounds = detect != null ? DetectBounds(model, detect) : model.ComputeRestBounds();
        var interactable = new Interactable(InteractableKind.Mine, core, visual, Array.Empty<Vector3>(), FootprintRadius(bounds));
        // No model is passed, so Register adds no collider. The mine's collider is built here from
        // the detect bounds instead.
        Register(interactable, null, () => [(visual, model)]);
        if (bounds is { } box)
        {
            var collider = interactable.AddPickCollider(box.Item1, box.Item2);
            // The collider starts on collision layer 0, and it is mapped to the mine at once.
            collider.CollisionLayer = 0;
            _byCollider[collider.GetInstanceId()] = core;
            // The pick geometry answers only for the mine's own model, posed within the detect
            // box.
            interactable.Pick!.Geometry = m => ReferenceEquals(m, model) ? ModelPickGeometry.ForPose(model, box) : null;
        }
        // The mine view resolves clips through the mine rules, so "activate" plays the explosion
        // at the mine.
        visual.AddChild(new MineView(core, visual, interactable.Pick, name => ResolveMineClip(model, name)));
        _objectModels[core] = visual;
        _spawnedModel = model;
        return visual;
    }

    private Node3D? SpawnPlaceable(GitObject instance, PlaceableObject core)
    {
        // A placeable that isn't a body bag needs a template, its own source or a UTP read. A
        // missing template is recorded as a warning by Template.
        if (!core.IsBodyBag && (core.Source ?? Template(instance, ResourceType.Utp)) is null) return null;
        var placeables = _data.Get2DA("placeables");
        // The model name comes from the placeables table's "modelname" column at the template's
        // appearance row.
        var modelName = placeables.GetString(core.Template.Appearance, "modelname");
        if (modelName == null || LoadModel(modelName) is not { } model) return null;
        var template = core.Template;
        // Only non-static placeables with at least one clip anywhere in their supermodel chain are
        // built animated.
        bool animated = !template.Static && HasAnyClip(model);
        AnimatedModel? animatedVisual = null;
        Node3D visual;
        var tint = ObjectTint.For(core.UseTweakColor, core.TweakColor);
        // Placeables ask for a field with the door flag off.
        var field = ObjectTint.FieldFor(false, tint);
        _builder.Materials.ClassifyForField(model, ChainClips(model), true);
        // Levels are read at the placeable's centre, derived from its position.
        var centre = ObjectShading.PlaceableCentre(core.Position);
        if (animated)
        {
            visual = animatedVisual = _builder.BuildAnimated(model, null, null, null, true,
                ObjectShadingScope.None, tint, field, true);
            animatedVisual.FirstClipFromRest = true;
            // Levels go to every built mesh. Before the join they are queued.
            ApplyLevels(centre, animatedVisual.BuiltMeshes.Select(b => b.Instance));
            if (IsTsl && core.UseTweakColor)
                animatedVisual.SetForceSightLook(ForceSightScene.PlaceableLook(true), TweakColour(core), _builder.Materials);
        }
        else
        {
            // A static build collects its meshes into the scratch list for levels and force sight,
            // then the list is cleared again.
            _staticMeshes.Clear();
            visual = _builder.Build(model, null, false, false, false, null, ObjectShadingScope.None,
                _staticMeshes, tint, field, null, true);
            ApplyLevels(centre, _staticMeshes);
            if (IsTsl && core.UseTweakColor)
                ForceSightDrawing.AddStatic(_staticMeshes.OfType<MeshInstance3D>().ToList(),
                    ForceSightScene.PlaceableLook(true), TweakColour(core), _builder.Materials);
            _staticMeshes.Clear();
        }
        _placeableVisuals[core] = visual;
        // Every placeable gets a view object. Only animated ones are kept in the model and view
        // tables.
        var placeable = new Placeable(core, animatedVisual, clip => ResolvePlaceableClip(model, clip), _world);
        if (animatedVisual != null)
        {
            _objectModels[core] = animatedVisual;
            _placeableViews[core] = placeable;
        }
        // The flag is shared by both handlers. Once a fade starts, a later destroy doesn't hide
        // the visual, so the fade can play out.
        bool fading = false;
        _world.PlaceableFading += fade =>
        {
            if (!ReferenceEquals(fade.Placeable, core) || fading || !GodotObject.IsInstanceValid(visual)) return;
            fading = true;
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                $"placeable fades out: {core} after {fade.Delay:0.##} s over {fade.Duration:0.##} s"));
            // The fade node is attached to the visual it fades and runs on the world's clock,
            // after the delay.
            visual.AddChild(new ObjectFade(visual, _world, fade.Duration, false, fade.Delay));
        };
        _world.Destroyed += obj =>
        {
            if (ReferenceEquals(obj, core) && !fading && GodotObject.IsInstanceValid(visual)) visual.Visible = false;
        };
        // An undrawn placeable stays hidden until it is shown, and is not shown once destroyed.
        if (!core.Drawn)
        {
            visual.Visible = false;
            core.Shown += _ =>
            {
                if (GodotObject.IsInstanceValid(visual) && !core.Destroyed) visual.Visible = true;
            };
        }
        // The camera stops at the placeable when its appearance row's "hitcheck" is exactly 1. A
        // missing value counts as 0.
        bool stopsCamera = placeables.GetInt(core.Template.Appearance, "hitcheck").GetValueOrDefault() == 1;
        // Only useable, non-static placeables become interactables, with use points from the
        // walkmesh builder. Others get a plain pick body that may ignore static hits.
        if (template.Useable && !template.Static)
        {
            var usePoints = AreaWalkmeshBuilder.PlaceableUsePoints(_data, instance, modelName);
            var interactable = new Interactable(InteractableKind.Placeable, core, visual, usePoints, FootprintRadius(model))
            {
                Placeable = placeable,
                BoxCentre = BoxCentre(model),
            };
            Register(interactable, model, () => [(visual, model)]);
            interactable.Pick!.StopsCamera = stopsCamera;
        }
        else
        {
            bool ignoresStaticHits = placeables.GetInt(core.Template.Appearance, "ignorestatichitcheck").GetValueOrDefault() == 1;
            _pickBodies.Add(new PickBody(core, null, () => [(visual, model)], ignoresStaticHits) { StopsCamera = stopsCamera });
        }
        _spawnedModel = model;
        return visual;
    }

    /// <summary>Every clip of the model and its supermodel chain.</summary>
    private List<MdlAnimation> ChainClips(MdlModel model)
    {
        var clips = new List<MdlAnimation>();
        // The model first, then each supermodel in the animation chain's order.
        foreach (var link in _animations.Chain(model))
            clips.AddRange(link.Animations);
        return clips;
    }

    private bool HasAnyClip(MdlModel model)
    {
        // Stops at the first link that has any clip.
        foreach (var link in _animations.Chain(model))
            if (link.Animations.Count > 0) return true;
        return false;
    }

    private ClipBinding? ResolvePlaceableClip(MdlModel model, string name)
    {
        // Uses the lookup with the root-default fallback, as creatures do.
        var resolved = _animations.FindWithRootDefault(model, name);
        if (resolved == null) return null;
        if (!_clips.TryGetValue(resolved.Animation, out var clip))
            _clips[resolved.Animation] = clip = new AnimationClip(resolved.Animation);
        // The binding carries the position scale between this model and the one the clip was found
        // in.
        return new ClipBinding(clip, _animations.PositionScale(model, resolved));
    }

    /// <summary>A mine's clips; its "activate" clip plays the explosion at the mine.</summary>
    private ClipBinding? ResolveMineClip(MdlModel model, string name)
    {
        // Any clip other than "activate" resolves as it would for a placeable.
        if (!name.Equals("activate", StringComparison.OrdinalIgnoreCase)) return ResolvePlaceableClip(model, name);
        var resolved = _animations.FindWithRootDefault(model, name);
        if (resolved == null) return null;
        if (!_mineClips.TryGetValue(resolved.Animation, out var clip))
            _mineClips[resolved.Animation] = clip = new AnimationClip(MineExplosion.AtTheMine(model, resolved.Animation));
        return new ClipBinding(clip, _animations.PositionScale(model, resolved));
    }

    /// <summary>Marks every lit model node in the subtree as carrying static lights, and placed objects' as
    /// carrying object lights too.</summary>
    private static void MarkStaticModels(Node node, bool placed = false)
    {
        // Only nodes marked as lit models are tagged. Their whole subtree is still searched.
        if (node.HasMeta("pelbenia_lit_model"))
        {
            node.SetMeta(SceneLighting.StaticLightsMeta, true);
            if (placed) node.SetMeta(SceneLighting.ObjectLightsMeta, true);
        }
        foreach (var child in node.GetChildren())
            MarkStaticModels(child, placed);
    }

    // ---- object lighting levels ----

    /// <summary>The room texture levels, null until the light field has been joined.</summary>
    public RoomTextureLevels? Levels => _levels;

    /// <summary>Any object's spawned visual, animated or a placeable's static one.</summary>
    public Node3D? ObjectVisual(GameObject core)
    {
        // An animated model is returned first. A placeable's visual is the fallback.
        if (_objectModels.TryGetValue(core, out var model)) return model;
        return _placeableVisuals.TryGetValue(core, out var node) ? node : null;
    }

    /// <summary>The level for a model instance standing at this centre; null before the join.</summary>
    public float? LevelAt(Vector3 centre)
    {
        // Null before the join, and after a failed light-field build, since _levels then stays
        // null.
        return _levels?.Level(centre, RoomTone, 3f);
    }

    /// <summary>
    /// A room texture's tone, measured once and cached.
    /// </summary>
    private float? RoomTone(int texture)
    {
        // A cached tone, including a null one, is returned without measuring again.
        if (_roomTones.TryGetValue(texture, out var tone)) return tone;
        var name = _levels!.Textures[texture];
        // The texture's own alpha tells the material's TXI data whether alpha means transparency
        // before the tone is taken.
        return _roomTones[texture] = _builder.Materials.ToneOf(name,
            _builder.Materials.Textures.GetMaterialTxi(name)
                .AlphaIsTransparency(_builder.Materials.Textures.Get(name)?.HasAlpha == true));
    }

    /// <summary>
    /// Writes the level at <paramref name="centre"/> into the instances carrying an object-field material;
    /// before the light field is joined they are queued instead.
    /// </summary>
    private void ApplyLevels(Vector3 centre, IEnumerable<GeometryInstance3D> instances)
    {
        List<GeometryInstance3D>? carriers = null;
        // Only live mesh instances whose first surface material is an object-field material carry
        // a level.
        foreach (var geometry in instances) if (GodotObject.IsInstanceValid(geometry))
        {
            if (geometry is MeshInstance3D { Mesh: { } mesh } && mesh.GetSurfaceCount() > 0
                && _builder.Materials.IsObjectField(mesh.SurfaceGetMaterial(0))) (carriers ??= new()).Add(geometry);
        }
        // With no carriers, nothing is queued or written.
        if (carriers == null) return;
        if (!_levelsJoined) { _pendingLevels.Add((centre, carriers)); return; }
        // The level is written as (level, 1, 0, 0), or as zero when there is no level. For
        // example, a level of 0.6 gives (0.6, 1, 0, 0).
        var level = LevelAt(centre) is { } value ? new Godot.Vector4(value, 1f, 0, 0) : Godot.Vector4.Zero;
        foreach (var geometry in carriers) InstanceUniforms.Set(geometry, ObjectFieldShading.LevelParam, level);
    }

    /// <summary>Applies levels to each mesh under an animated room part's holder, at the mesh's centre in room space.</summary>
    private void QueueRoomPartLevels(Node3D holder)
    {
        // One reusable one-element array. ToArray hands each call its own copy.
        var single = new GeometryInstance3D[1];
        void Walk(Node node, Transform3D toRooms)
        {
            foreach (var child in node.GetChildren())
            {
                if (child is not Node3D child3D) continue;
                var transform = toRooms * child3D.Transform;
                if (child3D is MeshInstance3D { Mesh: { } mesh } meshInstance)
                {
                    // The mesh's bounding-box centre is carried through the accumulated
                    // transforms, from the holder's own transform down, into the rooms node's
                    // space.
                    var centre = transform * mesh.GetAabb().GetCenter();
                    single[0] = meshInstance;
                    ApplyLevels(new Vector3(centre.X, centre.Y, centre.Z), single.ToArray());
                }
                Walk(child3D, transform);
            }
        }
        // The walk starts from the holder's transform, so centres include the room position.
        Walk(holder, holder.Transform);
    }

    private Node3D? SpawnDoor(GitObject instance, DoorObject core)
    {
        // Uses the door's source template when present, else reads its UTD.
        var template = core.Source ?? Template(instance, ResourceType.Utd);
        if (template == null || ObjectAppearance.ForDoor(_data, template) is not { } appearance
            || LoadModel(appearance.Model) is not { } model) return null;
        var tint = ObjectTint.For(core.UseTweakColor, core.TweakColor);
        var field = ObjectTint.FieldFor(true, tint);
        _builder.Materials.ClassifyForField(model, ChainClips(model), false);
        // DoorModel.InTransSubtree is passed only for doors that aren't area transitions.
        // Transition doors pass null.
        var visual = _builder.BuildAnimated(model, null, null,
            core.IsAreaTransition ? null : DoorModel.InTransSubtree, true,
            ObjectShadingScope.None, tint, field);
        // Every door gets a force sight look in TSL, with its tweak colour when it uses one.
        if (IsTsl)
            visual.SetForceSightLook(ForceSightScene.DoorLook(core.UseTweakColor), TweakColour(core), _builder.Materials);
        // Door clips resolve through the plain lookup, without the creature root default.
        var door = new Door(core, visual, name => ResolveClip(model, name, false));
        _doors.Add(door);
        _objectModels[core] = visual;
        _world.Destroyed += obj =>
        {
            if (ReferenceEquals(obj, core) && GodotObject.IsInstanceValid(visual)) visual.Visible = false;
        };
        // Non-static doors become interactables, using their footprint use points or their own
        // position. Static doors get a plain pick body and a pick box on layer 2 when their model
        // has rest bounds.
        if (!core.Template.Static)
        {
            var interactable = new Interactable(InteractableKind.Door, core, visual,
                core.Footprints?.UsePoints ?? [core.Position], FootprintRadius(model))
            {
                Door = door,
                BoxCentre = BoxCentre(model),
            };
            Register(interactable, model, () => [(visual, model)]);
        }
        else
        {
            _pickBodies.Add(new PickBody(core, null, () => [(visual, model)], false));
            if (model.ComputeRestBounds() is { } bounds)
                _byCollider[Interactable.AddBox(visual, "Pick", 2u, bounds.Item1, bounds.Item2).GetInstanceId()] = core;
        }
        _spawnedModel = model;
        return visual;
    }

    private void Register(Interactable interactable, MdlModel? model, Func<IEnumerable<(Node3D, MdlModel)>> pickModels)
    {
        // A collider is added only for a model with rest bounds, and it is mapped to the core.
        if (model?.ComputeRestBounds() is { } bounds)
        {
            var collider = interactable.AddPickCollider(bounds.Item1, bounds.Item2);
            _byCollider[collider.GetInstanceId()] = interactable.Core;
        }
        // The pick body is tied to the interactable, registered for picking, and the interactable
        // is indexed by its core.
        interactable.Pick = new PickBody(interactable.Core, interactable, pickModels, false);
        _pickBodies.Add(interactable.Pick);
        _interactables.Add(interactable);
        _byCore[interactable.Core] = interactable;
    }

    private static float FootprintRadius(MdlModel model) => FootprintRadius(model.ComputeRestBounds());

    /// <summary>Half the larger horizontal extent of the bounds, at least 0.3; 0.5 without bounds.</summary>
    private static float FootprintRadius((Vector3 Min, Vector3 Max)? bounds)
    {
        // Without bounds the radius is 0.5. Otherwise it is half the larger of the X and Y
        // extents, never below 0.3. For example, a 2 by 1 box gives 1, and a 0.4 by 0.2 box gives
        // 0.3.
        if (bounds is not { } box) return 0.5f;
        return MathF.Max(0.3f, MathF.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) / 2f);
    }

    /// <summary>A mine model's bounds posed at its detect clip's start, falling back to its rest bounds.</summary>
    private (Vector3, Vector3)? DetectBounds(MdlModel model, ClipBinding clip)
    {
        // Computed once per model. A failed pose falls back to the rest bounds.
        if (!_detectBounds.TryGetValue(model, out var bounds))
            _detectBounds[model] = bounds = PoseBounds.Compute(model, clip.Clip, 0f, clip.PositionScale) ?? model.ComputeRestBounds();
        return bounds;
    }

    private GffStruct? Template(GitObject obj, ResourceType type)
    {
        var file = _data.TryReadGff(obj.TemplateResRef, type);
        // A missing template adds a warning, and the caller gets null.
        if (file == null) _warnings.Add($"{obj.Kind} template '{obj.TemplateResRef}' not found.");
        return file?.Root;
    }

    /// <summary>The head's clip resolver: a stunt model's own clip first, then the head's clip (base clips
    /// falling back to its default), cached per name.</summary>
    private Func<string, bool, MdlModel?, (AnimationClip Clip, float Scale)?> HeadClips(MdlModel head)
    {
        // Two caches are kept, since the same name may resolve with or without the default
        // fallback.
        var bases = new Dictionary<string, (AnimationClip, float)?>(StringComparer.OrdinalIgnoreCase);
        var overlays = new Dictionary<string, (AnimationClip, float)?>(StringComparer.OrdinalIgnoreCase);
        return (name, baseClip, stunt) =>
        {
            // A stunt model's own clip wins and is never cached, because it depends on the stunt
            // model.
            if (stunt != null && ResolveClip(stunt, name, false) is { } stuntClip)
                return (stuntClip.Clip, stuntClip.PositionScale);
            var cache = baseClip ? bases : overlays;
            if (cache.TryGetValue(name, out var cached)) return cached;
            // The head clip uses the creature lookup. Only base clips fall back to the head's
            // "default". Null results are cached too.
            var clip = ResolveClip(head, name, true) ?? (baseClip ? ResolveClip(head, "default", false) : null);
            return cache[name] = clip == null ? null : (clip.Clip, clip.PositionScale);
        };
    }

    private ClipBinding? ResolveClip(MdlModel model, string name, bool creature)
    {
        // Creature lookups fall back to the root default and others don't. Either way the clip
        // object is shared through _clips.
        var resolved = creature ? _animations.FindWithRootDefault(model, name) : _animations.Find(model, name);
        if (resolved == null) return null;
        if (!_clips.TryGetValue(resolved.Animation, out var clip))
            _clips[resolved.Animation] = clip = new AnimationClip(resolved.Animation);
        return new ClipBinding(clip, _animations.PositionScale(model, resolved));
    }

    /// <summary>A model by name: this loader's cache, then the world's, then read and shared. Failures are
    /// cached as null and recorded as warnings.</summary>
    private MdlModel? LoadModel(string modelName)
    {
        // The loader's own cache comes first, including null entries for failed loads.
        if (_models.TryGetValue(modelName, out var model)) return model;
        // Without a world, the world cache is skipped and the model is read directly.
        if (_world == null || !_world.TryGetCachedModel(modelName, out model))
        {
            try
            {
                using (Profiler.Scope("Mdl.Read"))
                {
                    model = ModelLoader.Load(_data.Resources, modelName);
                    // A missing model becomes null with a warning. A reader exception does the
                    // same, with its message.
                    if (model == null) _warnings.Add($"Model '{modelName}' not found.");
                }
            }
            catch (Exception ex)
            {
                _warnings.Add($"Model '{modelName}': {ex.Message}");
                model = null;
            }
            // The result, including null, is shared with the world so other loaders reuse it.
            _world?.ShareModel(modelName, model);
        }
        _models[modelName] = model;
        return model;
    }

    /// <summary>This loader's texture cache.</summary>
    internal TextureCache Textures => _builder.Materials.Textures;

    /// <summary>This loader's resource system.</summary>
    internal ResourceManager Resources => _data.Resources;

    /// <summary>The game the loaded data belongs to.</summary>
    internal GameKind Game => _data.Install.Game;

    /// <summary>Whether a model is already loaded under this loader or cached by the world.</summary>
    internal bool TryCachedModel(string modelName, out MdlModel? model) =>
        _models.TryGetValue(modelName, out model) || (_world != null && _world.TryGetCachedModel(modelName, out model));

    /// <summary>Records a model already built elsewhere, so a later <see cref="LoadModel"/> for the same name reuses it.</summary>
    internal void PrimeModel(string modelName, MdlModel model)
    {
        // A name already cached here or in the world is never replaced.
        if (TryCachedModel(modelName, out _)) return;
        _world?.ShareModel(modelName, model);
        _models[modelName] = model;
    }

    /// <summary>
    /// A creature's body parts with their override textures, following the creature build's own appearance
    /// pass: the body, the head, the head item and the shown hand items. Empty when the appearance can't be
    /// resolved.
    /// </summary>
    internal List<SpawnViewPart> ViewParts(CreatureObject core)
    {
        List<SpawnViewPart> parts = new();
        // Follows the creature build's alignment pass, but the head is listed whenever the
        // appearance names a head model.
        var appearance = ObjectAppearance.ForCreature(_data, core);
        if (appearance == null) return parts;
        var hasHead = appearance.HeadModel != null;
        var alignment = AlignmentTextureState.ForNewHead(hasHead);
        // The same gates as the creature build: an open pass, no Stop outfit step, and a head part
        // that accepts whether a head exists.
        if (alignment.Open(core.GoodEvil) && (OutfitStepFor(core, appearance) is not { Stop: true }) && alignment.HeadPart(hasHead))
            alignment.Apply(AlignmentTexturesFor(appearance, core.GoodEvil));
        parts.Add(new SpawnViewPart(appearance.Model, alignment.BodyTexture ?? appearance.BodyTexture, true));
        if (appearance.HeadModel is { } headModel)
            parts.Add(new SpawnViewPart(headModel, alignment.HeadTexture, true));
        if (HeadItems.ModelName(_data, core, appearance) is { } headItem)
            parts.Add(new SpawnViewPart(headItem, null, false));
        foreach (var slot in new[] { 4, 5 })
            if (KeptHands.Shown(core, slot) is { } item && ItemRules.WeaponModel(_world, item) is { } weapon)
                parts.Add(new SpawnViewPart(weapon, null, false));
        return parts;
    }

    /// <summary>A room's playing loops and the stopped ones a later start resumes.</summary>
    private sealed class RoomLoopModels
    {
        /// <summary>
        /// The order is significant: the last entry is the loop on top, and a raise moves a loop to
        /// the end.
        /// </summary>
        public List<(string, StaticModel)> Playing { get; } = new();
        /// <summary>
        /// Used as a stack. A start resumes the most recently stopped visual first.
        /// </summary>
        public List<StaticModel> Stopped { get; } = new();
    }
}
