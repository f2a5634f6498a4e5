/*
 * Builds the Godot scene of a module's entry area and the visuals of the objects placed in it.
 * Load first loads the module's resources, then LoadEntryArea boots the area, reads each room's
 * model and walkmesh, hands the gathered inputs to a worker task that bakes the light field,
 * builds the rooms with their loops and lighting, spawns the objects, and joins the bake last.
 * Every model read goes through LoadModel and its per-area cache, while clips, pick lists and
 * object maps fill as things spawn. Ambient levels for object meshes queue until the bake is
 * joined and apply directly after that.
 */
using Pelbenia.Core.Animation;
using Pelbenia.Core.Diagnostics;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using Pelbenia.Core.Formats.Gff;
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
using System.Collections.Generic;
using System.Linq;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Pelbenia.Game.World;

public sealed partial class AreaLoader
{
    /// <summary>
    /// Meta key that holds the room's model name. It is set on each built room node and on the
    /// holder of a split-off animated part, so either one can be traced back to its room.
    /// </summary>
    public static readonly StringName RoomMeta = "pelbenia_room";
    /// <summary>Models read for this area, misses included, so asking twice reads once.</summary>
    private readonly Dictionary<string, MdlModel?> _models = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One AnimationClip per model animation, shared by ResolveClip and ResolvePlaceableClip, so a
    /// door, a creature and a placeable that resolve the same animation all play off one clip
    /// object.
    /// </summary>
    private readonly Dictionary<MdlAnimation, AnimationClip> _clips = new();
    /// <summary>
    /// Mine explosion clips, kept apart from _clips so the rebuilt "activate" clip built for a mine
    /// does not replace the plain clip that other users of the same animation get.
    /// </summary>
    private readonly Dictionary<MdlAnimation, AnimationClip> _mineClips = new();
    private readonly GameData _data;
    private readonly GameWorld? _world;
    private readonly ModelBuilder _builder;
    private readonly ModelAnimations _animations;
    /// <summary>
    /// Messages about missing templates and models and failed spawns; loading carries on past them,
    /// and the list goes to the LoadedArea.
    /// </summary>
    private readonly List<string> _warnings = new();
    private readonly List<Door> _doors = new();
    /// <summary>Everything clicks are routed through, <see cref="Door"/>s included.</summary>
    private readonly List<Interactable> _interactables = new();
    /// <summary>Bodies that take part in picking, interactable or not.</summary>
    private readonly List<PickBody> _pickBodies = new();
    /// <summary>
    /// Every creature view in spawn order. AddCreature reads the last entry right after
    /// SpawnCreature has added it.
    /// </summary>
    private readonly List<CreatureView> _creatures = new();
    /// <summary>
    /// The first view added for each core (AddToViews uses TryAdd), which ViewOf and CreatureOf
    /// look up.
    /// </summary>
    private readonly Dictionary<GameObject, CreatureView> _viewByCore = new();
    /// <summary>
    /// Maps a pick collider's Godot instance id back to its game object, so a physics hit can name
    /// the object. Entries are removed on destruction and when a creature's collider is replaced.
    /// </summary>
    private readonly Dictionary<ulong, GameObject> _byCollider = new();
    /// <summary>
    /// Each core's interactable. OnObjectDestroyed uses it to pull the object out of the click
    /// list, and SwapWeapons and ReplaceCreatureVisual use it to reach the pick body.
    /// </summary>
    private readonly Dictionary<GameObject, Interactable> _byCore = new();
    /// <summary>The running visual of each non-creature object, so that object animations
    /// can drive it.</summary>
    private readonly Dictionary<GameObject, AnimatedModel> _objectModels = new();
    /// <summary>The visual of each placeable spawned here, animated or not, so a
    /// move or a turn can reach it long after the area loaded.</summary>
    private readonly Dictionary<GameObject, Node3D> _placeableVisuals = new();
    /// <summary>The handle for each animated placeable's visual.</summary>
    private readonly Dictionary<GameObject, Placeable> _placeableViews = new();

    /// <summary>
    /// The model of the object being spawned. SpawnVisual sets it to null, each Spawn* method sets
    /// it when it builds a model, and SpawnVisual then reads it for the cull box and the object's
    /// glows.
    /// </summary>
    private MdlModel? _spawnedModel;
    /// <summary>
    /// Tone per room texture index, filled lazily by RoomTone. A null tone is cached as well, so
    /// each texture is measured only once.
    /// </summary>
    private readonly Dictionary<int, float?> _roomTones = new();
    /// <summary>
    /// Pose box per mine model. A null box is stored too, and TryGetValue finds it, so a model
    /// without bounds is not measured again.
    /// </summary>
    private readonly Dictionary<MdlModel, (Vector3, Vector3)?> _detectBounds = new();
    private readonly List<RoomCullNode> _cullNodes = new();
    private readonly Dictionary<MdlModel, Vector3> _boxCentres = new();
    /// <summary>
    /// Set from the baked light field when it is joined. It stays null if the bake failed, and
    /// LevelAt then returns null.
    /// </summary>
    private RoomTextureLevels? _levels;
    /// <summary>
    /// False until the light-field join, whether or not the bake succeeded. ApplyLevels queues
    /// while this is false and applies directly afterwards.
    /// </summary>
    private bool _levelsJoined;
    /// <summary>
    /// Scratch list that SpawnPlaceable reuses for a static build's meshes. It is cleared before
    /// and after each use.
    /// </summary>
    private readonly List<GeometryInstance3D> _staticMeshes = new();
    /// <summary>
    /// Object-field meshes that spawned before the join, each with the point its level will be
    /// measured at. They are replayed once the bake is joined.
    /// </summary>
    private readonly List<(Vector3 Centre, List<GeometryInstance3D> Meshes)> _pendingLevels = new();
    /// <summary>
    /// The clip that spawned creatures start with. SpawnCreature only swaps in the combat rules'
    /// clip when this is "pause1".
    /// </summary>
    private readonly string _creatureAnimation;
    private AreaWalkmesh? _walkmesh;
    /// <summary>
    /// Null until LoadEntryArea boots the area. While it is null, creature builds take standalone
    /// shading and have no ghost haze or force sight.
    /// </summary>
    private AreaInfo? _area;
    private EmissiveLightDriver? _emissiveLights;
    private RoomLampView? _roomLamps;
    /// <summary>
    /// Filled by BuildEmissiveLights and read by RoomLampInputsFor, so the emissive lights have to
    /// be built before the room lamp inputs are gathered.
    /// </summary>
    private HashSet<MdlNode>? _glowingRoomNodes;

    private AreaLoader(GameData data, GameWorld? world, string creatureAnimation)
    {
        _data = data;
        _world = world;
        _creatureAnimation = creatureAnimation;
        // The builder reads its models' textures from the game resources. Its materials get the
        // canopy glass and water options, and the compatibility renderer forces GlyphV1 water.
        _builder = new ModelBuilder(new(new(data.Resources), data.Install.Game))
        {
            Materials =
            {
                CanopyGlass = data.Options.Pelbenia.CanopyGlass,
                // The compatibility renderer keeps the simplest water.
                Water = RenderPath.Compatibility ? WaterMode.GlyphV1 : data.Options.Pelbenia.Water
            }
        };
        // Mode is set on the RoundSaberBlade type itself, so the option reaches every round blade
        // attached afterwards, not only this loader's.
        RoundSaberBlade.Mode = data.Options.Pelbenia.LightsaberBlades;
        // The animation lookup is handed LoadModel, so any model it reads to find clips comes
        // through the same per-area cache.
        _animations = new ModelAnimations(LoadModel);
        // Referenced models are read through the same cache, and each gets its "default" clip
        // through the placeable resolver, which shares _clips.
        _builder.References = new ReferencedModelBuilder(_builder, LoadModel, model => ResolvePlaceableClip(model, "default"));
    }

    /// <summary>For tooling with no running game: no world, so placeables play unconditionally.</summary>
    public static AreaLoader ModelsOnly(GameData data) => new(data, null, "pause1");

    /// <summary>The builder's materials.</summary>
    public MaterialFactory Materials => _builder.Materials;

    /// <summary>
    /// The creature clip defaults to "pause1" when none is given. Progress receives the load
    /// screen's room and object progress values.
    /// </summary>
    public static LoadedArea Load(GameData data, GameWorld world, string moduleName,
        string? creatureAnimation = null, Action<int>? progress = null)
    {
        // The module's resources are loaded before anything reads models or templates from them.
        using (Profiler.Scope("Load.Area.Resources")) data.Resources.LoadModule(data.Install, moduleName);
        var loader = new AreaLoader(data, world, creatureAnimation ?? "pause1");
        return loader.LoadEntryArea(moduleName, progress);
    }

    /// <summary>A creature's body, weapons and head, from the game's own tables.</summary>
    public Creature? CreateCreature(CreatureObject core) => CreateCreature(core, true, null);

    /// <summary>The heads screen's creature: just a body to turn round, with none of the
    /// weapons the world needs.</summary>
    public Creature? CreatePreviewCreature(CreatureObject core) => CreateCreature(core, false);

    /// <summary>Another build of the same creature, keeping the alignment textures it already
    /// wears where body and head are unchanged.</summary>
    public Creature? CreateCreature(CreatureObject core, Creature? previous) => CreateCreature(core, true, previous);

    /// <summary>
    /// Returns null when the creature has no resolvable appearance row.
    /// </summary>
    private Creature? CreateCreature(CreatureObject core, bool handItems, Creature? previous = null)
    {
        var appearance = ObjectAppearance.ForCreature(_data, core);
        if (appearance is null) return null;
        return CreateCreature(core, appearance, handItems, previous);
    }

    /// <summary>As <see cref="CreateCreature(CreatureObject)"/>, but from an appearance
    /// already resolved.</summary>
    public Creature? CreateCreature(CreatureObject core, ObjectModel appearance,
        bool handItems = true, Creature? previous = null)
    {
        // Without a body model there is no creature. The head model is loaded only when the body
        // has a "headhook" node to hang it on.
        var model = LoadModel(appearance.Model);
        if (model is null) return null;
        var headModel = appearance.HeadModel is not null && model.FindNode("headhook") is not null
            ? LoadModel(appearance.HeadModel) : null;
        // A head untouched by a rebuild keeps the textures it arrived with.
        var alignment = previous?.Appearance is { } before && previous.Head is not null && headModel is not null
            && before.AppearanceRow == appearance.AppearanceRow
            && before.HeadRow == appearance.HeadRow
            && string.Equals(before.HeadModel, appearance.HeadModel, StringComparison.OrdinalIgnoreCase)
                ? previous.Alignment.AfterBodyRebuild() : AlignmentTextureState.ForNewHead(headModel is not null);
        // A handmaiden disguise decides the first look, not whatever alignment it carried.
        var startingDisguise = ObjectAppearance.HandmaidenDisguise(_data.Install.Game, core.Tag,
            appearance.Armoured, appearance.BodyVariation, core.GoodEvil, core.AppearanceType);
        // Alignment textures go on at build time unless a handmaiden disguise says to stop. Pass
        // is told whether a head exists.
        if (startingDisguise is not { Stop: true } && alignment.Pass(core.GoodEvil, headModel is not null))
            alignment.Apply(AlignmentTexturesFor(appearance, core.GoodEvil));
        // The same shading scope is used for the body, the head and, through SyncHeadItem, the
        // head item.
        var shading = CreatureShading(core, handItems);
        var visual = _builder.BuildAnimated(model, alignment.BodyTexture ?? appearance.BodyTexture,
            ObjectAppearance.EnvMapOverride(appearance.EnvMap, _area?.DefaultEnvMap), cullSubtree: null, restPose: true, shading);
        (Vector3 Min, Vector3 Max)? headBounds = null;
        AnimatedModel? head = null;
        Node3D? headItemHook = null;
        // The head is built only when both the head model and the body's headhook attachment
        // exist. Otherwise head, headBounds and headItemHook stay null.
        if (headModel is not null)
            if (visual.GetAttachment("headhook") is { } hook)
            {
                headBounds = headModel.ComputeRestBounds();
                head = _builder.BuildAnimated(headModel, alignment.HeadTexture, restPose: true, shading: shading);
                hook.AddChild(head);
                // The head is a child of the hook and is also registered as a follower of the
                // body.
                visual.AddFollower(head);
                // A head that names its item socket gets its showpiece there.
                if (HeadItems.HookNode(headModel) is { } hookNode)
                    headItemHook = head.GetAttachment(hookNode.Name);
            }
        // Clips resolve with creature set to true, so a missing clip can fall back through
        // FindWithRootDefault.
        var creature = new Creature(visual, name => ResolveClip(model, name, creature: true), core.PersonalSpace)
        {
            Weapons = handItems ? AttachWeapons(visual, core) : new List<StaticModel>(),
            HandItems = handItems ? ShownHands(core) : (null, null),
            HeadBounds = headBounds,
            Appearance = appearance,
            Head = head,
            HeadItemHook = headItemHook,
            Alignment = alignment,
            HandmaidenPending = handItems && startingDisguise is not null,
            // The trace follows an equipped creature too, so a picture can name its items.
            TraceCore = handItems && Creature.Tracing ? core : null
        };
        // Runs right after the build, so the head item is hung or cleared according to the head
        // row.
        SyncHeadItem(creature, core, shading);
        // A hologram draws as one; otherwise a ghost row's haze applies.
        if (handItems && core.Hologram) creature.SetHologram(_builder.Materials, false, 0f);
        else if (GhostHaze(core, handItems) is { } haze) creature.SetHologram(_builder.Materials, true, haze);
        // Force sight is only set up for world creatures once the area is known.
        if (handItems && _area is not null) SyncForceSight(core, creature);
        return creature;
    }

    /// <summary>The lighting a creature's models take: none for holograms and ghosts in the
    /// world, the creature's own otherwise, and the standalone kind outside an area.</summary>
    private ObjectShadingScope CreatureShading(CreatureObject core, bool handItems) =>
        !handItems || _area is null ? ObjectShadingScope.Standalone
        : core.Hologram || DrawsAsGhost(core, handItems) ? ObjectShadingScope.None
        : ObjectShadingScope.Personal;

    /// <summary>
    /// Returns null outside the world, before the area is booted, or while GhostLook is disabled.
    /// Otherwise the haze comes from the appearance table and the optional ghost table.
    /// </summary>
    private float? GhostHaze(CreatureObject core, bool handItems)
    {
        if (!handItems || _area is null || !GhostLook.Enabled) return null;
        return GhostLook.Haze(_data.Get2DA("appearance"), _data.TryGet2DA("brotorghosts"), core.AppearanceType);
    }

    /// <summary>The body row's textures at this alignment.</summary>
    private AlignmentTextureSet AlignmentTexturesFor(ObjectModel appearance, int goodEvil)
        => ObjectAppearance.AlignmentTextures(_data, _data.Install.Game, appearance.AppearanceRow,
            appearance.HeadRow, appearance.Armoured, appearance.BodyVariation, goodEvil);

    /// <summary>Brings a creature's textures level with its alignment.</summary>
    public void SyncAlignment(CreatureObject core, Creature creature)
    {
        // The common case returns at once: no pending handmaiden check, no pending alignment state
        // and an unchanged GoodEvil.
        var state = creature.Alignment;
        if (!creature.HandmaidenPending && !state.Pending && core.GoodEvil == state.LastGoodEvil) return;
        // Cleared before the remaining checks, so the pending disguise is looked at only on this
        // call.
        creature.HandmaidenPending = false;
        var appearance = creature.Appearance;
        // A model never resolved keeps its own textures, and a destroyed creature takes its visual with it.
        if (appearance is null || !GodotObject.IsInstanceValid(creature.Visual)) return;
        var startingDisguise = ObjectAppearance.HandmaidenDisguise(_data.Install.Game, core.Tag, appearance.Armoured,
            appearance.BodyVariation, core.GoodEvil, core.AppearanceType);
        if (startingDisguise is { } began)
        {
            // A disguise that names a row hands it to the world. A disguise marked Stop ends the
            // sync with the current textures left as they are.
            if (began.Row is { } row) _world!.ApplyAlignmentDisguise(core, row);
            if (began.Stop) return;
        }
        var head = creature.Head;
        // Pass is told whether a live head exists. A freed head counts as no head.
        if (!state.Pass(core.GoodEvil, head is not null && GodotObject.IsInstanceValid(head))) return;
        // When Apply reports false, nothing is retextured.
        if (!state.Apply(AlignmentTexturesFor(appearance, core.GoodEvil))) return;
        if (_world is { Trace: true } world)
            world.Log($"[trace] {core}: alignment textures at GoodEvil {core.GoodEvil}: "
                + $"head {state.HeadTexture ?? "own"}, body {state.BodyTexture ?? "normal"}");
        // A null head texture leaves the head with its own textures ("own" in the trace). A null
        // body texture falls back to the appearance's texture.
        _builder.Retexture(creature.Head, state.HeadTexture);
        _builder.Retexture(creature.Visual, state.BodyTexture ?? appearance.BodyTexture);
    }

    /// <summary>Gives a creature the force-sight look of its alignment and race, once per change.</summary>
    public void SyncForceSight(CreatureObject core, Creature creature)
    {
        // TSL only, and never for holograms. ForceSightFor remembers the last (GoodEvil, Race)
        // pair, so an unchanged pair costs nothing.
        if (!IsTsl || creature.Hologram
            || creature.ForceSightFor == (core.GoodEvil, core.Race)
            || !GodotObject.IsInstanceValid(creature.Visual)) return;
        // The pair is stored before the look is applied, so the next call with the same pair
        // returns early.
        creature.ForceSightFor = (core.GoodEvil, core.Race);
        var look = ForceSightScene.CreatureLook(core.Race);
        // Only the DarkSide look takes an aura colour from GoodEvil. Other looks get the default
        // colour.
        creature.Visual.SetForceSightLook(look, look is ForceSightLook.DarkSide ? ForceSightScene.AuraColor(core.GoodEvil) : default, _builder.Materials);
    }

    private bool IsTsl => _data.Install.Game is GameKind.Tsl;

    /// <summary>Its tweak colour, all three channels when it is set.</summary>
    private static Vector4 TweakColour(SituatedObject core)
        => core.UseTweakColor ? new Vector4(ForceSightScene.TweakColor(core.TweakColor), 1) : default;

    /// <summary>The hands' weapon models, from the items shown in each hand slot.</summary>
    private List<StaticModel> AttachWeapons(AnimatedModel visual, CreatureObject core)
    {
        // The right hand is attached before the left. A slot is skipped when it shows no item, the
        // item has no weapon model, the model fails to load or the body lacks the hook bone.
        var weapons = new List<StaticModel>();
        foreach (var (slot, hook) in new[] { (InventorySlot.RightHand, "rhand"), (InventorySlot.LeftHand, "lhand") })
        {
            var item = KeptHands.Shown(core, slot);
            if (item is null || ItemRules.WeaponModel(_world!, item) is not { } modelName) continue;
            var model = LoadModel(modelName);
            if (model is null) continue;
            if (visual.GetAttachment(hook) is not { } bone) continue;

            // A creature's weapon catches the creature's own lighting.
            var weapon = new StaticModel(model, _builder.Build(model, shading: CreatureShading(core, true), followsHolder: true), null);
            bone.AddChild(weapon.Root);
            weapons.Add(weapon);
            // The world is captured in a local so that the blade and trail clocks read world time,
            // which can pause, rather than engine time.
            var world = _world!;
            LightsaberBlade.Attach(weapon, item, () => world.Time);
            RoundSaberBlade.Attach(weapon, _builder.Materials);
            SaberTrailMesh.Attach(weapon, _builder.Materials, () => world.Time);
            SaberLightView.Attach(weapon, _builder.Materials);
        }
        return weapons;
    }

    /// <summary>The model hung on the head's item hook for the head row, or none while the row
    /// names no model.</summary>
    private void SyncHeadItem(Creature creature, CreatureObject core, ObjectShadingScope shading)
    {
        // The item name is null when the head has no item hook or the creature has no appearance.
        var modelName = creature.HeadItemHook is not null && creature.Appearance is { } appearance
            ? HeadItems.ModelName(_data, core, appearance) : null;
        // The comparison ignores case and also matches null against null, so an unchanged or
        // still-missing item does nothing.
        if (string.Equals(modelName, creature.HeadItemModel, StringComparison.OrdinalIgnoreCase)) return;
        // The old item is detached from its hook before it is queued for freeing, so the hook does
        // not keep it until the end of the frame.
        if (creature.HeadItem is { } previous)
        {
            creature.HeadItem = null;
            if (GodotObject.IsInstanceValid(previous.Root))
            {
                previous.Root.GetParent()?.RemoveChild(previous.Root);
                previous.Root.QueueFree();
            }
        }
        // The name is recorded even when the model fails to load, so later syncs with the same row
        // do not try to load it again.
        creature.HeadItemModel = modelName;
        if (modelName is null || LoadModel(modelName) is not { } model) return;
        // A showpiece catches the creature's own lighting too.
        var item = new StaticModel(model, _builder.Build(model, shading: shading), null);
        creature.HeadItemHook!.AddChild(item.Root);
        // A showpiece plays its "default" clip as soon as it is hung.
        item.Play("default");
        creature.HeadItem = item;
        if (_world is { Trace: true })
            ConsoleLog.Print($"[trace] {_world.Time:0.000}s {core}: head item {modelName} hung");
    }

    /// <summary>The items shown in each hand.</summary>
    private static (ItemObject? RightHand, ItemObject? LeftHand) ShownHands(CreatureObject core)
        => (KeptHands.Shown(core, InventorySlot.RightHand), KeptHands.Shown(core, InventorySlot.LeftHand));

    /// <summary>Brings a creature's hand models level with its shown items. False when the body
    /// is no longer current.</summary>
    public bool SwapWeapons(Creature creature, CreatureObject core)
    {
        // False means the creature's appearance now differs from the one this body was built for,
        // or the body is gone. The caller must then rebuild the body rather than swap hands.
        if (creature.Appearance is null || !GodotObject.IsInstanceValid(creature.Visual)
            || ObjectAppearance.ForCreature(_data, core) != creature.Appearance) return false;
        var previousPiece = creature.HeadItem;
        SyncHeadItem(creature, core, CreatureShading(core, true));
        // A new or removed head item changes the creature's shape, so its pick projection is
        // marked stale.
        if (!ReferenceEquals(creature.HeadItem, previousPiece))
            InteractableFor(core)?.Pick?.Invalidate(); // a new visual, a stale projection
        var shown = ShownHands(core);
        // When the kept-hands state is active and both shown items are the same ones as before,
        // the existing weapon models stay.
        if (KeptHands.Active(core) && (shown.RightHand, shown.LeftHand) == creature.HandItems)
        {
            if (_world is { Trace: true } kept)
                ConsoleLog.Print($"[trace] {kept.Time:0.000}s {core}: hand models kept "
                    + $"({shown.RightHand?.Tag}, {shown.LeftHand?.Tag})");
            return true;
        }
        // The old models leave with the items that put them up.
        foreach (var weapon in creature.Weapons)
            if (GodotObject.IsInstanceValid(weapon.Root))
            {
                weapon.Root.GetParent()?.RemoveChild(weapon.Root);
                weapon.Root.QueueFree();
            }
        // The hands are rebuilt from scratch by AttachWeapons, and the items they stand for are
        // recorded for the next comparison.
        creature.Weapons = AttachWeapons(creature.Visual, core);
        creature.HandItems = shown;
        if (_world is { Trace: true } trace)
            ConsoleLog.Print($"[trace] {_world.Time:0.000}s {core}: hand models swapped "
                + $"({shown.RightHand?.Tag}, {shown.LeftHand?.Tag})");
        // A different body under the same pick rays; the next pick recasts.
        InteractableFor(core)?.Pick?.Invalidate();
        return true;
    }

    /// <summary>The bare body of an appearance, at rest, with no hands or head.</summary>
    public Creature? CreateBody(ObjectModel appearance)
    {
        // Built at rest with no shading scope and a personal space of 0. Clips resolve as for a
        // creature.
        var model = LoadModel(appearance.Model);
        if (model is null) return null;
        return new Creature(
            _builder.BuildAnimated(model, appearance.BodyTexture, ObjectAppearance.EnvMapOverride(appearance.EnvMap, _area?.DefaultEnvMap), cullSubtree: null, restPose: true, shading: ObjectShadingScope.None),
            clip => ResolveClip(model, clip, creature: true), 0f);
    }

    /// <summary>A creature model on its own, with no appearance row behind it.</summary>
    public Creature? CreateAnimated(string name)
    {
        // No appearance row, so there are no body textures and no rest pose, and clips resolve
        // without the creature fallback.
        var model = LoadModel(name);
        if (model is null) return null;
        return new Creature(_builder.BuildAnimated(model, restPose: false, shading: ObjectShadingScope.None), clip => ResolveClip(model, clip, creature: false), 0f);
    }

    /// <summary>A thrown item's weapon model, with its saber blade, trail and light.</summary>
    public StaticModel? BuildThrownItem(ItemObject item)
    {
        // Returns null when the item has no weapon model. The blade trail follows world time, and
        // the model follows its holder's lighting.
        if (ItemRules.WeaponModel(_world!, item) is not { } modelName) return null;
        var world = _world!;
        var model = BuildItemModel(modelName, () => world.Time, true);
        if (model is not null) SaberLightView.Attach(model, _builder.Materials);
        return model;
    }

    /// <summary>A bare model, for models with no placement of their own.</summary>
    public StaticModel? BuildModel(string name)
    {
        // A plain build with the builder's defaults and no blades or trails attached.
        var model = LoadModel(name);
        return model is null ? null : new StaticModel(model, _builder.Build(model), null);
    }

    /// <summary>An item model with its saber blade and trail, timed by the engine clock.</summary>
    public StaticModel? BuildItemModel(string name) => BuildItemModel(name, () => Godot.Time.GetTicksUsec() / 1_000_000.0);

    /// <param name="heldItem">Whether the item's model follows its holder's lighting.</param>
    private StaticModel? BuildItemModel(string name, Func<double>? trailClock, bool heldItem = false)
    {
        // Missing models give null. The build takes no shading scope of its own, and the round
        // blade and trail are attached to every item built here.
        var model = LoadModel(name);
        if (model is null) return null;
        var spawn = new StaticModel(model, _builder.Build(model, shading: ObjectShadingScope.None, followsHolder: heldItem), null);
        RoundSaberBlade.Attach(spawn, _builder.Materials);
        SaberTrailMesh.Attach(spawn, _builder.Materials, trailClock);
        return spawn;
    }

    /// <summary>
    /// The body model an appearance picks. An equipped armour's base item and texture variation go
    /// into the choice. Pick colliders and cull boxes are sized from it.
    /// </summary>
    private MdlModel? BodyModel(CreatureObject core)
    {
        (int, int)? body = core.Equipment.TryGetValue(InventorySlot.Armor, out var armour)
            ? (armour.BaseItem, armour.TextureVariation) : null;
        var appearance = ObjectAppearance.ForCreature(_data, core.AppearanceType, core.TextureVariation, body,
            core.DuplicatingHead, core.UseBackupHead);
        return appearance is null ? null : LoadModel(appearance.Model);
    }

    /// <summary>Boots the module's area and builds its rooms, objects and lighting.</summary>
    private LoadedArea LoadEntryArea(string moduleName, Action<int>? progress)
    {
        var resources = _data.Resources;
        // Destruction removes the object from the area's pick lists.
        _world!.Destroyed += OnObjectDestroyed;

        var bootTimer = Stopwatch.StartNew();
        var booted = ModuleBoot.LoadArea(_world, moduleName, false, false);
        var module = booted.Info;
        // _area and _walkmesh are set here, before any creature is built, so creature shading and
        // env maps see the area.
        var area = _area = booted.Area;
        _walkmesh = booted.Walkmesh;
        // Only a module rebuilt from a saved state logs its size and time.
        if (booted.Saved is { } saved)
            ConsoleLog.Print($"module state: {moduleName} rebuilt from its module .sav ({saved.Sav.Length} bytes, {booted.Objects.Count} objects) in {bootTimer.Elapsed.TotalMilliseconds:0.0} ms");

        // The area root carries the game-to-Godot rotation. Its children, each placed through
        // FrameOrder, inherit it.
        var root = FrameOrder.Place(new Node3D { Name = module.AreaName, Basis = GameSpace.RootRotation }, 1210);
        var lighting = new SceneLighting
        {
            Name = "Lighting", UpdatesRooms = true,
            // The level every unlit surface was authored to read at.
            Ambient = area.DynamicAmbientColor,
            Paused = () => _world!.IsPaused
        };
        var roomRoot = new Node3D { Name = "Rooms" };
        var objectRoot = new Node3D { Name = "Objects" };
        root.AddChild(FrameOrder.Place(lighting, 3010));
        // Animated textures: one materials-wide pass, not per room.
        root.AddChild(FrameOrder.Place(TextureAnimator.For(_builder.Materials, () => _world!.IsPaused), 1000));
        root.AddChild(FrameOrder.Place(roomRoot, 1010));
        root.AddChild(FrameOrder.Place(objectRoot, 1020));
        if (BuildSun(area) is { } sun)
            root.AddChild(FrameOrder.Place(sun, 1030));

        // Closed by hand once the room pass ends, because the scope spans several statements and
        // blocks.
        var phase = Profiler.Scope("Load.Area.Rooms");
        var walkmeshes = new List<BwmFile>();
        // Indexed like the layout's rooms, with null for a room without a walkmesh. The flat list
        // holds only the walkmeshes found, for the debug mesh.
        var walkmeshesByRoom = new BwmFile?[booted.Layout.Rooms.Count];
        var roomModels = new List<(string Name, MdlModel? Model, Vector3 Position)>(booted.Layout.Rooms.Count);
        var roomNodes = new List<Node3D?>(booted.Layout.Rooms.Count);
        var boxes = new List<(Vector3 Min, Vector3 Max)?>(booted.Layout.Rooms.Count);
        // Per room, null unless the room model has animations. It is filled during the build pass
        // and read by the loops, emissive lights and animation hook.
        var roomMaps = new Dictionary<MdlNode, Node3D>?[booted.Layout.Rooms.Count];
        // Referenced models under animated parts and static ones, counted over all rooms.
        int bareRefs = 0, doneRefs = 0, referenceBase = _builder.References?.Built ?? 0;
        // Animated reference loops built during the room pass are collected, so that after the
        // pass they can be set to hold their pose while undrawn.
        if (_builder.References is { } referencing)
        {
            referencing.Animated.Clear();
            referencing.CollectAnimated = true;
        }
        // First pass: all room models and walkmeshes are read before the bake inputs are gathered,
        // because the gather needs every room at once.
        for (int i = 0; i < booted.Layout.Rooms.Count; i++)
        {
            var r = booted.Layout.Rooms[i];
            using (Profiler.Scope("Load.Area.Rooms.Mdl"))
                roomModels.Add((r.Model, LoadModel(r.Model), r.Position));
            using (Profiler.Scope("Load.Area.Rooms.Wok"))
                if (resources.TryRead(new(r.Model, ResourceType.Wok)) is { } wokBytes)
                    walkmeshes.Add(walkmeshesByRoom[i] = BwmFile.Read(wokBytes));
        }
        // The precomputed visibility file is optional. Without it, visFile stays null for room
        // sight, lamps and visibility.
        var precomputed = resources.TryRead(new(module.AreaName, ResourceType.Vis));
        var visFile = precomputed is null ? null : VisFile.Parse(precomputed, booted.Layout.Rooms.Select(r => r.Model));
        Task<LightFieldResult> lightBaking;
        double idleGatherMs;
        using (Profiler.Scope("Load.Area.LightField.Gather"))
        {
            var idleWatch = Stopwatch.StartNew();
            var surfaces = _data.Get2DA("surfacemat");
            // A surface material counts as walkable when its "walk" column reads exactly "1".
            bool isWalkable(int material) => surfaces.GetString(material, "walk") == "1";
            // Gathering runs on the calling thread, including texture reads through the materials.
            // Only the gathered inputs go to the worker task.
            var inputs = LightFieldInputs.Gather(roomModels.Select(r => (r.Model!, r.Position)).ToList(),
                name => _builder.Materials.Textures.Get(name.ToLowerInvariant())?.Data,
                walkmeshesByRoom!, isWalkable,
                RoomSight.FromVis(roomModels.Select(r => r.Name).ToList(), visFile),
                area.DynamicAmbientColor);
            // The bake runs off the main thread while the rooms and objects build. Its result is
            // awaited only at the join near the end.
            lightBaking = Task.Run(() => LightFieldBuild.Run(inputs));
            idleGatherMs = idleWatch.Elapsed.TotalMilliseconds;
        }

        // Second pass, the actual build. Progress is reported only for the rooms LoadScreen picks
        // out.
        for (int r = 0; r < booted.Layout.Rooms.Count; r++)
        {
            if (progress is not null && LoadScreen.ReportsRoom(r, booted.Layout.Rooms.Count))
                progress(LoadScreen.RoomProgress(r, booted.Layout.Rooms.Count));
            var room = booted.Layout.Rooms[r];
            var model = roomModels[r].Model;
            var buildRoom = Profiler.Scope("Load.Area.Rooms.Build");
            Node3D? roomNode = null;
            (Vector3 Min, Vector3 Max)? roomBox = null;
            if (model is not null)
            {
                // The room's animated part, if any, and the earlier parts the build drops.
                var (part, dropped) = VisBoxes.AnimatedParts(model, room.Model);
                // A room with an animated part has its materials classified for the field with its
                // animations taken into account.
                if (part is not null) _builder.Materials.ClassifyForField(model, model.Animations, true);
                roomNode = _builder.Build(model, null, true, true, false, part, ObjectShadingScope.None, null, null, default, dropped);
                if (dropped.Count > 0)
                    ConsoleLog.Print($"room {room.Model}: {dropped.Count} earlier "
                        + $"{VisBoxes.AnimatedPartName(room.Model)} dropped with their subtrees "
                        + $"({string.Join(", ", dropped.SelectMany(c => c.Children).Select(c => c.Name))}); "
                        + "animation.md 15 \"Only the animated part moves\" 6)");
                // The build's own offset is kept, and the room's layout position is added to it.
                roomNode.Position += GameSpace.V(room.Position);
                roomNode.SetMeta(RoomMeta, room.Model);
                roomNode.SetMeta(SceneLighting.RoomLightsMeta, room.Model);
                // Rooms are marked with static lights only. The object-lights flag is for placed
                // doors and placeables.
                MarkStaticModels(roomNode);
                roomRoot.AddChild(roomNode);

                // Looping room animations address the build's nodes by model node.
                var roomByName = roomMaps[r] = model.Animations.Count > 0 ? LoopNodeMap(ModelBuilder.MapNodes(model, roomNode), model, part) : null;
                var split = SplitAnimatedPart(model, room.Model, room.Position, part, roomNode);
                if (split is { } parts)
                {
                    roomRoot.AddChild(parts.Holder);
                    // The split part's meshes get ambient levels measured at their own centres,
                    // since they are no longer under the room node.
                    QueueRoomPartLevels(parts.Holder);
                }
                if (roomByName is not null)
                {
                    // With a split, loops that drive the model root move the split subtree.
                    // Without one, the root entry is dropped so that no loop moves the room node
                    // itself.
                    if (split is { } moved) roomByName[model.Root] = moved.Subtree;
                    else roomByName.Remove(model.Root);
                }
                roomBox = VisBoxes.RoomBox(model, room.Model, room.Position);
                // A room without a vis box shows unconditionally.
                if (roomBox is null)
                {
                    // "region_sky" marks a node as shown unconditionally. The split-off holder is
                    // marked the same way so that it shows with its room.
                    roomNode.SetMeta("region_sky", true);
                    split?.Holder.SetMeta("region_sky", true);
                }
                // Counts the room's references under its animated part and elsewhere, added up
                // over all rooms for the log.
                var (bareRoom, litRoom) = ReferenceNodes.InRoom(model, room.Model);
                bareRefs += bareRoom; doneRefs += litRoom;
            }
            buildRoom.Dispose();
            // Every room gets an entry, null when its model is missing, so indices stay aligned
            // with the layout's rooms.
            roomNodes.Add(roomNode);
            boxes.Add(roomBox);
        }

        // Loops start before the animation hook is set up, so the hook's stop, raise and start
        // requests find each room's playing handles.
        var roomLoops = StartRoomLoops(roomModels, roomNodes, roomMaps!);
        HookRoomAnimations(booted.Layout, roomModels, roomNodes, roomMaps!, roomLoops);

        using (Profiler.Scope("Load.Area.EmissiveLights"))
            root.AddChild(FrameOrder.Place(_emissiveLights = BuildEmissiveLights(roomModels, roomMaps!, roomLoops, lighting), 1040));
        using (Profiler.Scope("Load.Area.RoomLamps"))
            root.AddChild(FrameOrder.Place(_roomLamps = BuildRoomLamps(roomNodes, boxes, booted.Layout, visFile, lighting, RoomLampInputsFor(roomModels)), 1050));
        if (_builder.References is { } collecting)
        {
            // Every animated reference loop collected during the room pass holds its pose while
            // undrawn. Collection then stops, so later object builds are not gathered.
            foreach (var loop in collecting.Animated) loop.HoldPoseWhenUndrawn();
            collecting.Animated.Clear();
            collecting.CollectAnimated = false;
        }
        if (bareRefs + doneRefs > 0)
            ConsoleLog.Print($"room references: {bareRefs} under animated parts, {doneRefs} static; "
                + $"{(_builder.References?.Built ?? 0) - referenceBase} model instances built (animation.md 22)");
        var (roomMaterials, firstBlended, priorities) = _builder.Materials.RoomOrderSummary;
        ConsoleLog.Print($"room draw order: {firstBlended} of {roomMaterials} room materials ranked from the first blended one, {priorities} priorities; {_builder.Materials.OpaqueRoomMaterials} near-opaque drawn opaque (lighting.md Q2a.8), {_builder.Materials.CutoutRoomMaterials} cutouts with prepass depth (Q2a.9)");
        phase.Dispose();

        phase = Profiler.Scope("Load.Area.Objects");
        int objectSeen = 0, objectStep = 0;
        // The room root plus the visual of each spawned door and placeable. It goes to the
        // LoadedArea as FurnitureRoots.
        var furnitureRoots = new List<Node3D> { roomRoot };
        foreach (var (instance, core) in booted.Objects)
        {
            var visual = SpawnVisual(instance, core);
            if (visual is not null)
            {
                objectRoot.AddChild(visual);
                if (core is DoorObject or PlaceableObject) furnitureRoots.Add(visual);
            }
            // The object pass ticks the bar only at a new stage.
            int step = LoadScreen.ObjectStage(++objectSeen, booted.Objects.Count);
            if (progress is not null && step > objectStep) progress(LoadScreen.ObjectProgress(step));
            objectStep = step;
        }
        // No spawnable objects: the closing tick still shows.
        if (progress is not null && booted.Objects.Count == 0) progress(LoadScreen.ObjectProgress(14));
        phase.Dispose();

        using var rest = Profiler.Scope("Load.Area.Rest");
        // The area's mini-game comes up with it.
        MiniGameView? miniGame = null;
        // LoadMiniGame returns null for an area without a mini-game. Its models are built through
        // the same builder.
        if (booted.LoadMiniGame() is { } miniGameWorld)
        {
            miniGame = new MiniGameView();
            root.AddChild(FrameOrder.Place(miniGame, 1060));
            miniGame.Initialize(miniGameWorld, model => _builder.Build(model, null, false, false, true), _builder.Materials.Blended);
        }
        GrassField? grass = null;
        using (Profiler.Scope("Load.Area.Grass"))
            if (GrassSettings.Read(booted.Are.Root, _data.Get2DA("surfacemat"), _data.Install.Game) is { } settings
                && settings.Any)
            {
                grass = GrassField.Build(settings, roomModels.Select(r => (r.Model!, r.Position)).ToList());
                ConsoleLog.Print($"grass: {grass.Patches.Count} patches, {grass.Blades} blades " + $"({settings.Texture}, density {settings.Density}, quad {settings.QuadSize})");
            }
        var walkmeshDebug = WalkmeshDebug.Build(walkmeshes, _data.Get2DA("surfacemat"));
        // The walkmesh debug mesh is built for every area but starts hidden.
        walkmeshDebug.Visible = false;
        root.AddChild(FrameOrder.Place(walkmeshDebug, 1070));
        // The light field baked on the worker is joined last, with the object levels it measured.
        LightFieldView? lightField = null;
        using (Profiler.Scope("Load.Area.LightField.Join"))
        {
            var joinTimer = Stopwatch.StartNew();
            try
            {
                // This blocks until the worker finishes. A fault in the bake is rethrown here,
                // caught below, and logged, and the area loads without a light field.
                var baked = lightBaking.GetAwaiter().GetResult();
                var waitMs = joinTimer.Elapsed.TotalMilliseconds;
                lightField = new LightFieldView(baked, waitMs);
                root.AddChild(FrameOrder.Place(lightField, 1080));
                using (Profiler.Scope("Load.Area.ObjectLevels"))
                {
                    var levelWatch = Stopwatch.StartNew();
                    // The joined flag is set before the deferred list is replayed, so ApplyLevels
                    // applies the levels instead of queueing them again.
                    _levels = baked.Levels;
                    _levelsJoined = true;
                    // The queue is copied out and cleared before the replay, so the list is not
                    // changed while it is being walked.
                    var deferred = _pendingLevels.ToArray();
                    _pendingLevels.Clear();
                    foreach (var (centre, meshes) in deferred) ApplyLevels(centre, meshes);
                    ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                        $"object levels: {deferred.Length} objects, {_roomTones.Count} room textures measured, {levelWatch.Elapsed.TotalMilliseconds:0.0} ms"));
                }
                var (worker, pack, _, upload) = lightField.Times;
                var fit = lightField.Volume;
                var stats = lightField.Stats;
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                    $"light field: {fit.Width}x{fit.Height} cells of {fit.CellSize:0.#} m x {fit.Layers} layers, " +
                    $"{stats.Probes} probes ({stats.ProbesWithData} with data, {stats.GrownProbes} grown, {stats.AmbientProbes} ambient), " +
                    $"{stats.Samples} samples, " +
                    $"{fit.GpuBytes / 1048576.0:0.00} MB; " +
                    $"worker {worker:0} ms + pack {pack:0} ms, " +
                    $"main thread gather {idleGatherMs:0.0} ms + wait {waitMs:0.0} ms + upload {upload:0.0} ms"));
            }
            catch (Exception ex) { ConsoleLog.Print($"light field: not built ({ex.GetType().Name}: {ex.Message})"); }
            // Repeated after the try so that a failed bake also ends the queueing. Later spawns
            // then get a zero level, because LevelAt returns null with no levels.
            _levelsJoined = true;
            _pendingLevels.Clear();
        }

        // The room count includes only rooms that were built, and the object count is the object
        // root's direct children.
        return new LoadedArea(root, walkmeshDebug, _walkmesh!, _world, module, area, booted.Git,
            _doors, _interactables, _byCollider, _pickBodies, _creatures, moduleName, module.AreaName,
            roomNodes.Count(n => n is not null), objectRoot.GetChildCount(), this, lighting, _warnings)
        {
            RoomPick = RoomPickGeometry.Build(roomModels),
            Ground = new(roomModels.Select(r => (r.Model!, r.Position))),
            Grass = grass?.Patches?.Count > 0 ? grass : null, RoomNodes = roomNodes, FurnitureRoots = furnitureRoots, MiniGame = miniGame,
            Visibility = new RoomVisibility(booted.Layout.Rooms.Select(r => r.Model).ToList(), boxes, visFile),
            LightField = lightField
        };
    }

    /// <summary>The built nodes of a room's looping nodes, by model node.</summary>
    private static Dictionary<MdlNode, Node3D> LoopNodeMap(Dictionary<MdlNode, Node3D> all, MdlModel model, MdlNode? part)
    {
        // Only the loop nodes VisBoxes picks for the model and part are kept. Nodes that were not
        // built are left out.
        var map = new Dictionary<MdlNode, Node3D>();
        foreach (var node in VisBoxes.LoopNodes(model, part))
            if (all.TryGetValue(node, out var built)) map[node] = built;
        return map;
    }

    /// <summary>Moves a room's animated part out under its own holder, keeping its place in the room;
    /// null when there is no such part.</summary>
    private static (Node3D Holder, Node3D Subtree)? SplitAnimatedPart(MdlModel model, string roomName, Vector3 roomPosition,
        MdlNode? part, Node3D roomNode)
    {
        // Returns null when there is no animated part, the part was not built, or the part is the
        // room node itself, since the room node cannot be split from itself.
        if (part is null || !ModelBuilder.MapNodes(model, roomNode).TryGetValue(part, out var partNode)
            || ReferenceEquals(partNode, roomNode)) return null;
        // The transforms from the part up to the room node (not included) are multiplied together.
        // For part P under A under the room, toRoom = A.Transform * P.Transform, so P stays where
        // it was in the room's frame.
        var toRoom = partNode.Transform;
        for (var parent = partNode.GetParent() as Node3D; parent is not null && !ReferenceEquals(parent, roomNode); parent = parent.GetParent() as Node3D)
            toRoom = parent.Transform * toRoom;
        partNode.GetParent().RemoveChild(partNode);
        partNode.Transform = toRoom;
        // The holder sits at the room's layout position, like the room node's layout offset.
        var holder = new Node3D { Name = roomName + "_animated", Position = GameSpace.V(roomPosition) };
        holder.SetMeta(RoomMeta, roomName);
        // The holder takes the lit-model meta with the model radius, so it is lit as a static
        // model like the room.
        holder.SetMeta("pelbenia_lit_model", model.Radius);
        holder.SetMeta(SceneLighting.StaticLightsMeta, true);
        var rootTransform = roomNode.Transform;
        // The subtree copies the room node's transform, with its origin taken relative to the
        // holder. Holder position plus subtree origin then equals the room node's position, so the
        // part does not move on screen.
        rootTransform.Origin = roomNode.Position - holder.Position;
        var subtree = new Node3D { Name = model.Root.Name };
        subtree.Transform = rootTransform;
        holder.AddChild(subtree);
        subtree.AddChild(partNode);
        return (holder, subtree);
    }

    /// <summary>The area's measured texture levels.</summary>
    public RoomTextureLevels? Levels => _levels;

    /// <summary>The visual node an object spawned here drives.</summary>
    public Node3D? ObjectVisual(GameObject core) => _objectModels.TryGetValue(core, out var animated) ? animated : _placeableVisuals.GetValueOrDefault(core);

    /// <summary>Walks a model build once and flags its lit models, so the per-frame tint takes
    /// their handles with no per-frame tests.</summary>
    private static void MarkStaticModels(Node node, bool placed = false)
    {
        // Any node carrying the lit-model meta gets the static-lights flag. Placed objects (placed
        // true) also get the object-lights flag. The walk covers the whole subtree.
        if (node.HasMeta("pelbenia_lit_model"))
        {
            node.SetMeta(SceneLighting.StaticLightsMeta, true);
            if (placed) node.SetMeta(SceneLighting.ObjectLightsMeta, true);
        }
        foreach (var child in node.GetChildren()) MarkStaticModels(child, placed);
    }

    /// <summary>The measured ambient level at a point in this area.</summary>
    public float? LevelAt(Vector3 centre) => _levels?.Level(centre, RoomTone, 3f);

    /// <summary>The tone a room texture reads at, measured once per texture.</summary>
    private float? RoomTone(int texture)
    {
        // Cached per texture index, including null tones.
        if (_roomTones.TryGetValue(texture, out var tone)) return tone;
        var name = _levels!.Textures[texture];
        // A texture counts as transparent when its TXI says alpha means transparency for a texture
        // with alpha, and the texture's own alpha flag decides when the texture is missing.
        var transparent = _builder.Materials.Textures.GetMaterialTxi(name)
            .AlphaIsTransparency(_builder.Materials.Textures.Get(name)?.HasAlpha ?? false);
        return _roomTones[texture] = _builder.Materials.ToneOf(name, transparent);
    }

    /// <summary>Applies the area's measured ambient level once the off-thread measurement has been joined;
    /// spawns before that wait in <see cref="_pendingLevels"/>.</summary>
    private void ApplyLevels(Vector3 centre, IEnumerable<GeometryInstance3D> instances)
    {
        // Only live meshes whose first surface uses an object-field material take a level. When
        // there are none, nothing is queued or set.
        List<GeometryInstance3D>? fields = null;
        foreach (var mesh in instances)
            if (GodotObject.IsInstanceValid(mesh) && mesh is MeshInstance3D
                { Mesh: { } surfaced } && surfaced.GetSurfaceCount() > 0
                && _builder.Materials.IsObjectField(surfaced.SurfaceGetMaterial(0)))
                (fields ??= new List<GeometryInstance3D>()).Add(mesh);
        if (fields is null) return;
        // Before the join, the filtered meshes wait in the queue with their centre.
        if (!_levelsJoined) { _pendingLevels.Add((centre, fields)); return; }
        // The level goes in x with y set to 1. With no measurement, all four components are zero.
        var level = LevelAt(centre) is { } measured ? new Godot.Vector4(measured, 1f, 0f, 0f) : Godot.Vector4.Zero;
        foreach (var mesh in fields) mesh.SetInstanceShaderParameter(ObjectFieldShading.LevelParam, level);
    }

    /// <summary>Measures each mesh of a split-off room part at its own centre in the rooms' frame.</summary>
    private void QueueRoomPartLevels(Node3D holder)
    {
        // Each mesh's transform into the rooms' frame is built up recursively, starting from the
        // holder's own transform.
        void Walk(Node node, Transform3D toRooms)
        {
            foreach (var child in node.GetChildren())
                if (child is Node3D part)
                {
                    var toParent = toRooms * part.Transform;
                    if (part is MeshInstance3D { Mesh: { } mesh } instance)
                    {
                        // The mesh's AABB centre is taken into the rooms' frame, and the level is
                        // measured at that point.
                        var c = toParent * mesh.GetAabb().GetCenter();
                        ApplyLevels(new(c.X, c.Y, c.Z), new GeometryInstance3D[] { instance });
                    }
                    Walk(part, toParent);
                }
        }
        Walk(holder, holder.Transform);
    }

    private Node3D? SpawnDoor(GitObject instance, DoorObject core)
    {
        // The door's own source is preferred, then its UTD template. Without either, no visual is
        // made.
        var template = core.Source ?? Template(instance, ResourceType.Utd);
        if (template is null) return null;
        var appearance = ObjectAppearance.ForDoor(_data, template);
        var model = appearance is null ? null : LoadModel(appearance.Model);
        if (model is null) return null;
        var tint = ObjectTint.For(_data.Install.Game, core.UseTweakColor, core.TweakColor);
        var tintField = ObjectTint.FieldFor(true, tint);
        // The door's materials are classified against every clip in its model chain.
        _builder.Materials.ClassifyForField(model, ChainClips(model), false);
        // Area transition doors keep their transition subtrees; other doors cull them.
        var visual = _builder.BuildAnimated(model,
            cullSubtree: core.IsAreaTransition ? null : (Func<MdlNode, bool>)DoorModel.InTransSubtree,
            restPose: true, shading: ObjectShadingScope.None, tintUniform: tint, tintField: tintField);
        // TSL doors take the force-sight door look, with the tweak colour when it is used.
        if (IsTsl) visual.SetForceSightLook(ForceSightScene.DoorLook(core.UseTweakColor), TweakColour(core), _builder.Materials);
        var door = new Door(core, visual, name => ResolveClip(model, name, creature: false));
        _doors.Add(door);
        _objectModels[core] = visual;
        // A destroyed door's visual goes.
        _world!.Destroyed += obj => { if (ReferenceEquals(obj, core) && GodotObject.IsInstanceValid(visual)) visual.Visible = false; };
        // Non-static doors become interactables with use points and a footprint, falling back to
        // the door's position. Static doors get only a pick body and a pick box mapped back to the
        // door.
        if (!core.Template.Static)
            Register(new(InteractableKind.Door, core, visual, core.Footprints?.UsePoints ?? new[] { core.Position }, FootprintRadius(model))
            {
                Door = door,
                BoxCentre = BoxCentre(model)
            }, model, () => [(visual, model)]);
        else
        {
            _pickBodies.Add(new(core, null, () => [(visual, model)]));
            if (model.ComputeRestBounds() is (var min, var max)) _byCollider[Interactable.AddBox(visual, "Pick", 2, min, max).GetInstanceId()] = core;
        }
        // Read by SpawnVisual for the cull box and the door's glows.
        _spawnedModel = model;
        return visual;
    }

    /// <summary>Registers an interactable and its collider for picking.</summary>
    private void Register(Interactable interactable, MdlModel? model, Func<IEnumerable<(Node3D Visual, MdlModel Model)>> pickModels)
    {
        // A rest-box collider is added only when a model is given and has bounds. Mines pass null
        // and add their own.
        if (model?.ComputeRestBounds() is (var min, var max))
        {
            var body = interactable.AddPickCollider(min, max);
            _byCollider[body.GetInstanceId()] = interactable.Core;
        }
        // The projections of its models, bound to the current visual.
        interactable.Pick = new(interactable.Core, interactable, pickModels);
        _pickBodies.Add(interactable.Pick);
        _interactables.Add(interactable);
        _byCore[interactable.Core] = interactable;
    }

    private static float FootprintRadius(MdlModel model) => FootprintRadius(model.ComputeRestBounds());

    /// <summary>Half the larger horizontal extent of a box, at least 0.3; 0.5 with no box.</summary>
    private static float FootprintRadius((Vector3 Min, Vector3 Max)? bounds) => bounds is (var min, var max)
        ? MathF.Max(0.3f, MathF.Max(max.X - min.X, max.Y - min.Y) / 2f) : 0.5f;

    private GffStruct? Template(GitObject obj, ResourceType type)
    {
        var file = _data.TryReadGff(obj.TemplateResRef, type);
        // A missing template is recorded as a warning, and the caller gets null and skips the
        // object.
        if (file is null) _warnings.Add($"{obj.Kind} template '{obj.TemplateResRef}' not found.");
        return file?.Root;
    }

    private ClipBinding? ResolveClip(MdlModel model, string name, bool creature)
    {
        // Creatures use the lookup with the root default fallback, and doors and bare models use
        // the plain one. The clip is shared per animation, and the binding carries the position
        // scale for this model.
        var resolved = creature ? _animations.FindWithRootDefault(model, name) : _animations.Find(model, name);
        if (resolved is null) return null;
        if (!_clips.TryGetValue(resolved.Animation, out var clip)) _clips[resolved.Animation] = clip = new(resolved.Animation);
        return new(clip, _animations.PositionScale(model, resolved));
    }

    /// <summary>Reads a model once per area, shared with the world's cache where there is one.</summary>
    private MdlModel? LoadModel(string modelName)
    {
        // A hit returns the cached value, including a cached null, so a missing model is looked up
        // only once per area.
        if (_models.TryGetValue(modelName, out var model)) return model;
        // The world's cache is checked next, and it fills model on a hit. Without a world, only
        // the resources are read.
        if (_world is null || !_world.TryGetCachedModel(modelName, ref model))
        {
            try
            {
                using (Profiler.Scope("Mdl.Read"))
                {
                    model = ModelLoader.Load(_data.Resources, modelName);
                    if (model is null) _warnings.Add($"Model '{modelName}' not found.");
                }
            }
            catch (Exception ex)
            {
                // A read that throws is treated like a missing model. The message is kept and
                // loading carries on.
                _warnings.Add($"Model '{modelName}': {ex.Message}");
                model = null;
            }
            // Whatever was read, null included, is shared with the world's cache so other loaders
            // can skip the read.
            _world?.ShareModel(modelName, model);
        }
        _models[modelName] = model;
        return model;
    }
}
