/*
 * Builds the live area's game objects from a module's GIT instances and their UT* blueprints, and
 * also builds creatures, placeables, stores, waypoints and the player for script spawns, previews,
 * transient NPCs and save loads. Populate first copies module and area settings from the IFO, ARE
 * and GIT structs onto the world, then passes each GIT instance to Create. Create picks a builder
 * for the kind, stores the blueprint merged with the instance as the object's Source, settles
 * position and facing against the walkmesh, and stamps the area id on the object and everything it
 * carries. With a saved module state, Populate wraps this work in ModuleSave.BeginRestore,
 * RestoreArea, BeginObjects and EndRestore, and Create rebuilds each object from its saved struct.
 * Builders that honour a saved id set world.ForcedId before the object is added and clear it right
 * after, so later objects get ordinary ids.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>Creates game objects from a module's GIT instances, merging each with its UT* template.</summary>
public static class AreaPopulator
{
    /// <summary>The label a template carries its base NPC alignment under. Prefix only; GFF labels cap at 16 bytes</summary>
    public const string BaseAlignmentLabel = "BaseCNPCAlignmen";

    /// <summary>The label set on NPCs that must update even when far away. Prefix only; GFF labels cap at 16 bytes</summary>
    public const string ForceAlwaysUpdateLabel = "ForceAlwaysUpdat";

    /// <summary>The Race row for Human</summary>
    public const int HumanRace = 6;

    /// <summary>The class TSL gives the player when none is named</summary>
    public const int TslDefaultPlayerClass = 3;

    /// <summary>The area id an object outside any area carries</summary>
    private const uint NoAreaId = 0x7F000000;

    /// <summary>Reads the TSL-only creature fields a template or save carries; a field the struct lacks keeps the creature's current value</summary>
    internal static void ReadTslCarriedFields(CreatureObject creature, GffStruct s)
    {
        // PlayerCreated is written only when the struct has the field. The other fields pass the
        // creature's current value as their fallback, so a missing label leaves that value
        // unchanged.
        if (s.GetField("PlayerCreated") is not null) creature.PlayerCreated = s.GetInt("PlayerCreated");
        creature.CurrentForm = s.GetInt("CurrentForm", creature.CurrentForm);
        creature.BlindSpot = s.GetFloat("BlindSpot", creature.BlindSpot);
        // The lookup must use the 16-byte truncated constant rather than the full word, because
        // the shorter string is the label that is stored.
        creature.ForceAlwaysUpdate = s.GetBool(ForceAlwaysUpdateLabel, creature.ForceAlwaysUpdate);
        creature.WillNotRender = s.GetBool("WillNotRender", creature.WillNotRender);
        creature.Confused = s.GetBool("Confused", creature.Confused);
        creature.AssignedPup = s.GetInt("AssignedPup", creature.AssignedPup);
        creature.FuryDamageBonus = s.GetInt("FuryDamageBonus", creature.FuryDamageBonus);
    }

    /// <summary>Sets up the module and its live area and creates a game object for each GIT instance; with a saved module state,
    /// <see cref="ModuleSave.RestoreArea"/> restores the area and <see cref="ModuleSave.RestoreObject"/> each object</summary>
    public static Dictionary<GitObject, GameObject> Populate(GameWorld world, ModuleInfo module, GffFile ifo, GffFile are,
        GitFile git, ModuleState? saved = null)
    {
        // Module-level setup comes from the IFO root: module scripts, the module clock, the stored
        // IFO root and the module object's tag. The clock must load here because the music night
        // state below reads it.
        world.Module.LoadScripts(ifo.Root);
        world.LoadModuleClock(ifo.Root);
        world.ModuleIfoSource = ifo.Root;
        world.Retag(world.Module, ifo.Root.GetString("Mod_Tag"));

        // The GIT root is stored before any saved-state branch, so the restore steps that follow
        // can reach it through the world.
        world.AreaGitSource = git.Root;
        if (saved is not null)
        {
            // BeginRestore runs before the area object exists. The saved ARE bytes are kept on the
            // world in place of anything read from the module.
            ModuleSave.BeginRestore(world, ifo.Root);
            world.AreaAreBytes = saved.Are;
        }

        // SetArea hands the factory the id it allocated. The name resolves through the talk table
        // and becomes empty when ARE has no Name locstring. TemplateResRef is the module's area
        // resref.
        var area = world.SetArea(id => new GameObject(id, ObjectKind.Area, are.Root.GetString("Tag"))
        {
            Name = are.Root.GetLocString("Name")?.Resolve(world.Data.Tlk) ?? "", TemplateResRef = module.AreaName
        });
        area.LoadScripts(are.Root);

        // Path points come from a PTH resource named like the area. When that resource is missing
        // the world keeps null.
        world.PathPoints = world.Data.TryReadGff(module.AreaName, ResourceType.Pth) is { } pth ? PthFile.Read(pth) : null;

        // A RestrictMode carried by the GIT takes priority. ARE's value is used only when the GIT
        // has none.
        world.RestrictMode = git.RestrictMode ?? are.Root.GetInt("RestrictMode");
        world.AreaUnescapable = are.Root.GetInt("Unescapable") != 0;
        world.AreaDisableTransit = are.Root.GetInt("DisableTransit") != 0;
        // Cameras are keyed by Id, and a repeated id keeps its first camera in GIT order, while
        // DialogCameraCount counts every entry. For example, ids 1, 1, 2 give two static cameras
        // and a count of 3.
        world.StaticCameras = git.Cameras.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        world.DialogCameraCount = git.Cameras.Count;
        world.StealthXP.Enabled = are.Root.GetBool("StealthXPEnabled");
        world.StealthXP.Max = (uint)are.Root.GetInteger("StealthXPMax");
        // Current falls back to Max when ARE lacks the field and is then capped at Max. With Max
        // 100, a stored 150 gives 100 and an absent field also gives 100.
        world.StealthXP.Current = Math.Min((uint)are.Root.GetInteger("StealthXPCurrent", world.StealthXP.Max), world.StealthXP.Max);
        world.StealthXP.Loss = (uint)are.Root.GetInteger("StealthXPLoss");
        world.ModListenCheck = are.Root.GetInt("ModListenCheck");

        world.AreaFlags = are.Root.GetInt("Flags");
        // Room names are matched case-insensitively. TryAdd keeps the rating of the first room
        // with a given name, and later duplicates are ignored.
        var ratings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var room in are.Root.GetList("Rooms"))
            ratings.TryAdd(room.GetString("RoomName"), room.GetInt("ForceRating"));
        world.RoomForceRatings = ratings;

        world.Weather = AreaWeather.FromAre(world, are.Root);
        // On a save load, the weather state stored in the saved GIT overrides the ARE defaults
        // before EnterArea starts the area's weather.
        if (saved is not null) world.Weather.Restore(git.Root);
        world.Weather.EnterArea();

        // The map exists only when AreaMapInfo.Read returns info. Explored fog saved in the
        // campaign under this area's name is then applied to it.
        world.Map = AreaMapInfo.Read(are.Root, module.AreaName, world.Data.Resources, world.Data.Install.Game) is { } map
            ? new AreaMap(map) : null;
        if (world.Map is { } live && world.Campaign.AreaFog.TryGetValue(module.AreaName, out var fog)) live.Restore(fog);

        world.Music = new Audio.AreaMusic(Audio.MusicTables.FromData(world.Data), git.AreaAudio, world.Random);
        // Night music is chosen from the module clock state loaded at the start of this method.
        world.Music.SetNight(Audio.AreaMusic.IsNightState(world.ModuleClock.State));

        if (saved is not null)
        {
            // The missing saved fields are filled first, so the area restore and every per-object
            // restore after it see the completed fields.
            FillMissingSavedFields(world, module.AreaName, git);
            ModuleSave.RestoreArea(world, area, ifo.Root, git.Root);
            ModuleSave.BeginObjects(world, saved);
        }
        // Instances whose builder returns null are left out of the result, such as a missing
        // blueprint or an unknown kind. The map can therefore hold fewer entries than git.Objects.
        var created = new Dictionary<GitObject, GameObject>();
        foreach (var instance in git.Objects)
        {
            var obj = Create(world, instance, area.Id, saved: saved);
            if (obj is not null) created[instance] = obj;
        }
        // EndRestore runs only after every object has been created and restored.
        if (saved is not null) ModuleSave.EndRestore(world, saved, ifo.Root);
        return created;
    }

    /// <summary>Fills the runtime fields a save left unset from the module's own GIT instances or their templates;
    /// the module's GIT is read once, when first needed</summary>
    private static void FillMissingSavedFields(GameWorld world, string area, GitFile git)
    {
        // The module's GIT is loaded lazily. The read flag also remembers a failed load, so a
        // missing resource is not looked up again on each callback.
        GffStruct? moduleGit = null;
        bool read = false;
        var result = SavedFieldFill.Apply(world.Data, git.Root, () =>
        {
            if (!read)
            {
                read = true;
                moduleGit = world.Data.TryReadGff(area, ResourceType.Git)?.Root;
            }
            return moduleGit;
        });

        // The trace line is written only when the fill changed something or found objects with no
        // GIT instance or template.
        if (world.Trace && (result.Fields > 0 || result.Unmatched > 0))
            world.Log($"[trace] saved field fill: {area}: {result.Fields} fields on {result.Objects} objects "
                + $"from their GIT instance or template, {result.Unmatched} objects without one (SavedFieldFill)");
    }

    /// <summary>
    /// Builds one object from a GIT instance and returns null when its builder does. With runtime
    /// true, the walkmesh snapping below is skipped, which script spawns rely on so they keep the
    /// exact position they were given. With saved set, the instance's Data is the saved struct, and
    /// it is used whole in place of a blueprint.
    /// </summary>
    internal static GameObject? Create(GameWorld world, GitObject instance, uint areaId, bool runtime = false,
        ModuleState? saved = null)
    {
        var data = world.Data;
        GameObject? created;
        GffStruct? template = null;
        // a save carries each live object's run-time state whole
        if (saved is not null)
        {
            var source = instance.Data;
            // The saved ObjectId is reused when it is nonzero and still free; otherwise ForcedId
            // stays null and the world picks an id. The template resref comes from the save's own
            // table, and an unknown id gives an empty resref, which the instance copy then
            // carries.
            uint objectId = (uint)source.GetInteger("ObjectId");
            var resRef = saved.Templates.GetValueOrDefault(objectId, "");
            instance = instance with { TemplateResRef = resRef };
            world.ForcedId = objectId is not 0 && !world.IdTaken(objectId) ? objectId : null;
            // Every saved builder is given the saved struct as its source. The creature also takes
            // the tag from the GIT instance, while stores and floor items read the instance
            // directly.
            created = instance.Kind switch
            {
                GitObjectKind.Creature => Creature(world, resRef, instance.Tag, source),
                GitObjectKind.Door => Door(world, instance, source, saved: true),
                GitObjectKind.Placeable => Placeable(world, instance, source, savedObject: true),
                GitObjectKind.Trigger => Trigger(world, instance, source),
                GitObjectKind.Encounter => Encounter(world, instance, source, saved: true),
                GitObjectKind.Sound => AreaPopulatorSounds.Create(world, instance, source),
                GitObjectKind.Waypoint => Waypoint(world, instance),
                GitObjectKind.Store => StoreRules.FromSave(world, instance.Data, resRef),
                GitObjectKind.Item => FloorItems.FromGit(world, instance, true, areaId),
                _ => null,
            };
            // ForcedId is cleared whether or not a builder ran, so it cannot leak into the next
            // object created.
            world.ForcedId = null;
        }
        else
        {
            switch (instance.Kind)
            {
                case GitObjectKind.Creature:
                    template = data.TryReadGff(instance.TemplateResRef, ResourceType.Utc)?.Root;
                    // Creature tags go through ModuleGitTag, which for creatures resolves to the
                    // blueprint's Tag.
                    created = template is null ? null : Creature(world, instance.TemplateResRef, ModuleGitTag(data.Install.Game, instance.Kind, instance.Data, template), template);
                    break;
                case GitObjectKind.Door:
                    template = data.TryReadGff(instance.TemplateResRef, ResourceType.Utd)?.Root;
                    created = template is null ? null : Door(world, instance, template);
                    break;
                case GitObjectKind.Placeable:
                    template = data.TryReadGff(instance.TemplateResRef, ResourceType.Utp)?.Root;
                    created = template is null ? null : Placeable(world, instance, template);
                    break;
                case GitObjectKind.Trigger:
                    template = data.TryReadGff(instance.TemplateResRef, ResourceType.Utt)?.Root;
                    // Triggers and encounters are built even when the blueprint is missing:
                    // Trigger falls back to an empty struct, and Encounter logs the problem and
                    // returns null.
                    created = Trigger(world, instance, template);
                    break;
                case GitObjectKind.Encounter:
                    template = data.TryReadGff(instance.TemplateResRef, ResourceType.Ute)?.Root;
                    created = Encounter(world, instance, template, saved: false);
                    break;
                case GitObjectKind.Sound:
                    template = data.TryReadGff(instance.TemplateResRef, ResourceType.Uts)?.Root;
                    created = template is null ? null : AreaPopulatorSounds.Create(world, instance, template);
                    break;
                case GitObjectKind.Waypoint:
                    created = Waypoint(world, instance);
                    break;
                case GitObjectKind.Store:
                    // A store's blueprint resref is read from the instance's ResRef field, not
                    // from TemplateResRef. The template found here is used only to build the
                    // merged Source below.
                    template = instance.Data.Contains("ResRef") ? data.TryReadGff(instance.Data.GetString("ResRef"), ResourceType.Utm)?.Root : null;
                    created = StoreRules.FromGit(world, instance);
                    break;
                case GitObjectKind.Item:
                    template = data.TryReadGff(instance.TemplateResRef, ResourceType.Uti)?.Root;
                    created = template is null ? null : FloorItems.FromGit(world, instance, false, areaId);
                    break;
                default:
                    created = null;
                    break;
            }
        }

        if (created is null) return null;

        // A saved object keeps its saved struct as Source. A fresh one gets the blueprint with the
        // instance fields laid over it.
        created.Source = saved is not null ? instance.Data : Merge(template, instance.Data);
        created.Position = instance.Position;
        // Trigger facing is computed by TriggerFacing; all other kinds take the instance's facing.
        created.Facing = created is TriggerObject ? TriggerFacing(instance.Data, saved is not null) : instance.Facing;
        if (!runtime && world.Walkmesh is { } mesh)
        {
            var p = new Vector2(instance.Position.X, instance.Position.Y);
            // A waypoint is moved only when a floor is found beneath it; otherwise it keeps its
            // authored position, because the creature branch never applies to it.
            if (created.Kind == ObjectKind.Waypoint && mesh.TryFindFloor(p, instance.Position.Z, out var floor))
                // a waypoint belongs on the floor beneath it
                created.Position = instance.Position with { Z = floor };
            else if (created is CreatureObject c)
                // a creature steps to a free, walkable point near its authored one
                created.Position = world.SafeLocation(instance.Position, c.Size, c, 20f, true);
        }

        // Items held by the object get the same area id as their owner.
        created.AreaId = areaId;
        foreach (var it in Contents(created)) it.AreaId = areaId;
        // The footprint is attached only after the position and facing above are final, because it
        // is built from them.
        if (created is PlaceableObject placeable) AttachFootprint(world, placeable);
        // The saved restore runs last, after id, Source, position and area id are all in place.
        if (saved is not null) ModuleSave.RestoreObject(world, created, instance.Data, true, true);
        return created;
    }

    /// <summary>Merges instance overrides onto the blueprint; both are flat gff structs, and an overridden field keeps its blueprint slot (stable layout).
    /// With no blueprint the instance alone makes up the struct</summary>
    internal static GffStruct Merge(GffStruct? template, GffStruct instance)
    {
        // The merged struct takes the instance's struct type. Template fields are copied in order
        // and instance fields are then set over them. For example, a template [Tag, Name, Plot]
        // with an instance [Plot, X] gives [Tag, Name, Plot with the instance value, X].
        var merged = new GffStruct(instance.StructType);
        foreach (var f in template?.Fields ?? [])
            merged.AddRaw(f);
        foreach (var f in instance.Fields)
            merged.Set(f.Label, f.Type, f.Value);
        return merged;
    }

    private static GameObject? Waypoint(GameWorld world, GitObject instance)
    {
        var data = instance.Data;
        // A map note counts only when HasMapNote is nonzero and a MapNote field exists. Without
        // one, MapNoteEnabled is false and MapNote is empty.
        var note = data.GetInt("HasMapNote") != 0 && data.Contains("MapNote");
        var waypoint = world.Add(id => new GameObject(id, ObjectKind.Waypoint, instance.Tag)
        {
            Name = data.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "",
            TemplateResRef = instance.TemplateResRef,
            HasMapNote = note,
            MapNoteEnabled = note && data.GetInt("MapNoteEnabled") != 0,
            MapNote = note ? data.GetLocString("MapNote")?.Resolve(world.Data.Tlk) ?? "" : "",
        });
        return waypoint;
    }

    /// <summary>Links the placeable to its settled footprint and attaches the footprint on the area walkmesh; called once an instance's
    /// <see cref="GameObject.Position"/> and <see cref="GameObject.Facing"/> settle, by both load paths</summary>
    internal static void AttachFootprint(GameWorld world, PlaceableObject placeable)
    {
        // Use points are computed with or without a walkmesh. Only the footprint needs a mesh to
        // attach to.
        placeable.UsePoints = AreaWalkmeshBuilder.PlaceableUsePoints(world.Data, placeable.Model,
            placeable.Position, placeable.Facing);

        if (world.Walkmesh is not { } mesh) return;
        placeable.AttachFootprint(mesh, AreaWalkmeshBuilder.AddPlaceable(world.Data, mesh,
            placeable.Model, placeable.Position, placeable.Facing));
    }

    private static CreatureObject Creature(GameWorld world, string templateResRef, string tag, GffStruct utc, bool player = false)
    {
        // The movement row picked from the UTC is used twice: to look up walk and run rates for
        // the appearance, and to store the creature's MovementRate row.
        var template = CreatureTemplate.Read(utc, world.Data);
        var appearance = utc.GetInt("Appearance_Type");
        int row = ObjectAppearance.MovementRate(utc);
        var movement = ObjectAppearance.Movement(world.Data, appearance, row);
        var creature = world.Add(id => new CreatureObject(id, tag)
        {
            IsPC = player,
            Name = template.Name, NameParts = (template.FirstName, template.LastName),
            TemplateResRef = templateResRef,
            AppearanceType = appearance,
            TextureVariation = utc.GetInt("TextureVar", 1),
            UseBackupHead = utc.GetInt("UseBackupHead") != 0,
            DuplicatingHead = utc.GetInt("DuplicatingHead", 255),
            MovementRate = ObjectAppearance.MovementRow(world.Data, appearance, row),
            WalkRate = movement.WalkRate, RunRate = movement.RunRate, Immobile = movement.Immobile,
            WalkLoopDistance = movement.WalkLoopDistance, RunLoopDistance = movement.RunLoopDistance,
            StealthWalkRate = movement.StealthWalkRate,
            Presentation =
            {
                HeadArc = ObjectAppearance.HeadArc(world.Data, appearance),
                HeadColumns = ObjectAppearance.HeadLook(world.Data, appearance),
                GroundTilts = ObjectAppearance.GroundTilt(world.Data, appearance),
            },
            Size = ObjectAppearance.Collision(world.Data, appearance),
        });

        creature.Gold = utc.GetInt("Gold");
        creature.Components = utc.GetInt("ItemComponent");
        creature.Chemicals = utc.GetInt("Chemicals");
        creature.Experience = utc.GetInt("Experience");
        creature.Gender = utc.GetInt("Gender");
        if (player) world.Data.SetTalkGender(creature.Gender);
        creature.PortraitId = utc.GetInt("PortraitId", -1);

        // The order of these labels sets the index into Abilities, from Str at 0 to Cha at 5. A
        // missing ability defaults to 10.
        string[] abilities = ["Str", "Dex", "Con", "Int", "Wis", "Cha"];
        for (int i = 0; i < abilities.Length; i++)
            creature.Abilities[i] = utc.GetInt(abilities[i], 10);

        var skills = utc.GetList("SkillList");
        // At most eight skill ranks are read. Extra list entries are ignored, and a shorter list
        // leaves the remaining slots as they were.
        for (int i = 0; i < Math.Min(skills.Count, 8); i++)
            creature.Skills[i] = skills[i].GetInt("Rank");

        // UnionWith means a feat listed twice is held only once.
        creature.Feats.UnionWith(utc.GetList("FeatList").Select(f => f.GetInt("Feat")));

        creature.GoodEvil = utc.GetInt("GoodEvil", 50);
        if (world.IsTsl)
        {
            // -1 marks the field unset: the base alignment falls back to GoodEvil
            int baseAlignment = utc.GetInt(BaseAlignmentLabel, -1);
            // For example, an absent field gives -1, so the base alignment takes GoodEvil, such as
            // 50. A stored 120 is clamped to 100, and -5 is clamped to -1.
            creature.BaseAlignment = Math.Clamp(baseAlignment == -1 ? creature.GoodEvil : baseAlignment, -1, 100);
        }
        creature.SoundSet = utc.GetInt("SoundSetFile");
        creature.SkillPoints = utc.GetInt("SkillPoints");
        creature.AiStyle = (ushort)utc.GetInt("AIState");
        // BrAiStyle replaces AIState only when the template has that field and TslPartyStyles is
        // active for this data.
        if (utc.Contains("BrAiStyle") && TslPartyStyles.Active(world.Data))
            creature.AiStyle = (ushort)utc.GetInt("BrAiStyle");
        creature.NaturalArmor = utc.GetInt("NaturalAC");
        creature.Faction = template.Faction;
        creature.Conversation = template.Conversation;
        creature.Classes.AddRange(utc.GetList("ClassList").Select(c => (c.GetInt("Class"), c.GetInt("ClassLevel"))));
        // HitDice is the total of all class levels. For example, classes (3, 4) and (5, 2) give 6.
        creature.HitDice = creature.Classes.Sum(c => c.Item2);
        creature.BaseHitPoints = utc.GetInt("HitPoints");
        creature.BaseForcePoints = utc.GetInt("ForcePoints");

        // Known powers are stored per class from that class's KnownList0. A class with an empty
        // list gets no entry, which leaves any existing entry for it as it was.
        foreach (var clazz in utc.GetList("ClassList"))
        {
            var powers = clazz.GetList("KnownList0").Select(s => s.GetInt("Spell")).ToList();
            if (powers.Count > 0) creature.KnownPowers[clazz.GetInt("Class")] = powers;
        }

        creature.SpecialAbilities.AddRange(utc.GetList("SpecAbilityList").Select(SpecialAbility.Read));

        creature.SubRace = utc.GetInt("SubraceIndex");
        creature.Race = utc.GetInt("Race");
        creature.ChallengeRating = utc.GetFloat("ChallengeRating");
        if (world.IsTsl)
        {
            creature.MultiplierSet = utc.GetInt("MultiplierSet");
            creature.BonusForcePoints = utc.GetInt("BonusForcePoints");
            creature.Hologram = utc.GetInt("Hologram") != 0;
            creature.PCLevelAtSpawn = utc.GetInt("PCLevelAtSpawn");
            ReadTslCarriedFields(creature, utc);
        }
        else if (TslRules.LevelCap(world.Data))
        {
            creature.MultiplierSet = utc.GetInt("MultiplierSet");
            creature.PCLevelAtSpawn = utc.GetInt("PCLevelAtSpawn");
        }
        // names the template lacks keep their field defaults
        if (!world.IsTsl && Forms.Kept(world.Data))
            creature.CurrentForm = utc.GetInt("CurrentForm", creature.CurrentForm);

        // Only the player gets detect mode 1 and a level history read from LvlStatList.
        if (player)
        {
            creature.DetectMode = 1;
            creature.LevelHistory.AddRange(utc.GetList("LvlStatList").Select(LevelRecord.Read));
        }
        // Items are loaded before hit and force points. When a current value is absent, it
        // defaults to the matching base value read earlier.
        ItemRules.LoadTemplateItems(world, creature, utc);
        LevelRules.LoadPoints(world.Data, creature, utc.GetInt("CurrentHitPoints", creature.BaseHitPoints),
            utc.GetInt("CurrentForce", creature.BaseForcePoints));

        // The player gets a fixed perception row, and other creatures read PerceptionRange with a
        // fallback of 11.
        creature.PerceptionRow = player ? 12 : utc.GetInt("PerceptionRange", 11);

        creature.SaveBonuses = (utc.GetInt("fortbonus"), utc.GetInt("refbonus"), utc.GetInt("willbonus"));

        creature.Plot = utc.GetInt("Plot") != 0;
        creature.BodyBagRow = utc.GetInt("BodyBag");
        creature.MinOneHP = utc.GetInt("Min1HP") != 0;
        creature.PartyInteract = utc.GetInt("PartyInteract") != 0;
        // UTC's NotReorienting, inverted
        creature.Reorienting = utc.GetInt("NotReorienting") == 0;
        creature.IgnoreCrePath = utc.GetInt("IgnoreCrePath") != 0;
        // Scripts are loaded last, after every other field has been set from the UTC.
        creature.LoadScripts(utc);
        return creature;
    }

    /// <summary>Spawns a blueprint creature into the live area for script-driven spawns; an optional loader applies state before the spawn is raised</summary>
    public static CreatureObject? SpawnCreature(GameWorld world, string templateResRef, Vector3 position, float facing,
        Action<CreatureObject>? load = null)
    {
        var utc = world.Data.TryReadGff(templateResRef, ResourceType.Utc);
        if (utc is null) return null;
        // Unlike Create, a script-spawned creature takes its tag from the blueprint and the raw
        // blueprint as Source, and it is placed exactly where asked with no walkmesh snap.
        var creature = Creature(world, templateResRef, utc.Root.GetString("Tag"), utc.Root);
        creature.Source = utc.Root;
        creature.Position = position;
        creature.Facing = facing;
        creature.AreaId = world.Area?.Id ?? NoAreaId;
        // The loader runs before contents get their area id, so items it adds also get the
        // creature's area.
        load?.Invoke(creature);
        foreach (var item in Contents(creature)) item.AreaId = creature.AreaId;
        world.RaiseSpawned(creature);
        if (load is null)
        {
            // without a loader the spawn script fires now and the first heartbeat follows on the next update
            world.FireFirstSpawn(creature);
            if (!creature.Destroyed) world.FirstHeartbeatOnNextUpdate(creature);
        }
        else
            world.SpawnOnFirstUpdate(creature);
        return creature;
    }

    /// <summary>A spawning creature's collision size, for choosing a free point; the default size when the blueprint is missing</summary>
    public static CollisionSize CreatureSize(GameWorld world, string templateResRef)
    {
        var utc = world.Data.TryReadGff(templateResRef, ResourceType.Utc);
        // Collision size is looked up from the blueprint's Appearance_Type alone, without building
        // a creature.
        return utc is null ? CollisionSize.Default : ObjectAppearance.Collision(world.Data, utc.Root.GetInt("Appearance_Type"));
    }

    /// <summary>Spawns a blueprint placeable into the live area for script-driven spawns</summary>
    public static PlaceableObject? SpawnPlaceable(GameWorld world, string templateResRef, Vector3 position, float facing)
    {
        var utp = world.Data.TryReadGff(templateResRef, ResourceType.Utp);
        if (utp is null) return null;
        // The synthetic instance has an empty tag and an empty struct, so the merged Source is the
        // blueprint's fields alone and the tag comes from the UTP. With runtime true the walkmesh
        // snap is skipped, but Create still attaches the footprint.
        var instance = new GitObject(GitObjectKind.Placeable, templateResRef, "", position, facing, new GffStruct(0));
        var placeable = Create(world, instance, world.Area?.Id ?? NoAreaId, runtime: true) as PlaceableObject;
        if (placeable is null) return null;
        world.RaiseSpawned(placeable);
        return placeable;
    }

    /// <summary>Spawns a blueprint store into the live area for script-driven spawns</summary>
    public static StoreObject? SpawnStore(GameWorld world, string templateResRef, Vector3 position, float facing)
    {
        // Stores do not go through Create. Position, Source and area id are set here, and Source
        // comes from a separate read of the UTM blueprint.
        var store = StoreRules.Load(world, templateResRef);
        if (store is null) return null;
        store.Position = position;
        store.Facing = facing;
        store.Source = world.Data.TryReadGff(templateResRef, ResourceType.Utm)?.Root;
        store.AreaId = world.Area?.Id ?? NoAreaId;
        foreach (var item in store.Inventory) item.AreaId = store.AreaId;
        return store;
    }

    /// <summary>Spawns a blueprint waypoint into the live area for script-driven spawns</summary>
    public static GameObject? SpawnWaypoint(GameWorld world, string templateResRef, Vector3 position, float facing)
    {
        var utw = world.Data.TryReadGff(templateResRef, ResourceType.Utw);
        if (utw is null) return null;
        // The UTW root serves as the instance data, so Waypoint reads the name and map note from
        // the blueprint. With no template set for waypoints, Source becomes a copy of those
        // fields.
        var instance = new GitObject(GitObjectKind.Waypoint, templateResRef, utw.Root.GetString("Tag"), position, facing, utw.Root);
        return Create(world, instance, world.Area?.Id ?? NoAreaId, runtime: true);
    }

    /// <summary>Creates a creature from its blueprint for a preview, the creature and its items marked destroyed; null if the blueprint is missing</summary>
    public static CreatureObject? PreviewCreature(GameWorld world, string templateResRef)
    {
        var utc = world.Data.TryReadGff(templateResRef, ResourceType.Utc);
        if (utc is null) return null;
        var creature = Creature(world, templateResRef, utc.Root.GetString("Tag"), utc.Root);
        // The preview is marked destroyed together with its items, so it does not act as a live
        // object.
        creature.Destroyed = true;
        foreach (var item in Contents(creature)) item.Destroyed = true;
        return creature;
    }

    /// <summary>Rebuilds a transient NPC outside any area from its blueprint and applies the given state over its defaults; null if the blueprint is missing</summary>
    internal static CreatureObject? TransientNpc(GameWorld world, string templateResRef, CreatureState? state)
    {
        var utc = world.Data.TryReadGff(templateResRef, ResourceType.Utc);
        if (utc is null) return null;
        var creature = Creature(world, templateResRef, utc.Root.GetString("Tag"), utc.Root);
        creature.Source = utc.Root;
        // A transient NPC belongs to no area, whatever area is currently live.
        creature.AreaId = NoAreaId;
        state?.ApplyTo(world, creature);
        return creature;
    }

    /// <summary>Marks a transient creature and its items gone</summary>
    internal static void DropTransient(CreatureObject creature)
    {
        creature.Destroyed = true;
        foreach (var item in Contents(creature)) item.Destroyed = true;
    }

    /// <summary>Builds a creature from its template for a temporary spawn; null if the blueprint is missing</summary>
    public static CreatureObject? TemporaryCreature(GameWorld world, string templateResRef)
    {
        var utc = world.Data.TryReadGff(templateResRef, ResourceType.Utc);
        if (utc is null) return null;
        return Creature(world, templateResRef, utc.Root.GetString("Tag"), utc.Root);
    }

    /// <summary>Destroys a temporary creature's items, then the creature</summary>
    public static void DestroyTemporary(GameWorld world, CreatureObject creature)
    {
        // The contents are copied to a list first, so each item is destroyed from a fixed
        // snapshot. Items go before the creature itself.
        foreach (var item in Contents(creature).ToList())
            world.Destroy(item);
        world.Destroy(creature);
    }

    /// <summary>A creature restored from a saved struct; it takes the given id when that id is free</summary>
    public static CreatureObject SavedCreature(GameWorld world, GffStruct s,
        uint? id = null, bool player = false, bool ordinaryId = false)
    {
        // A saved id is honoured only when it is nonzero and free. A player loaded without
        // ordinaryId falls back to ForceCharacterId when no saved id applies.
        world.ForcedId = id is not null and not 0 && !world.IdTaken(id.Value) ? id : null;
        if (player && !ordinaryId && world.ForcedId is null) world.ForceCharacterId();
        var tag = s.GetString("Tag");
        // Non-player creatures get their lowercased tag as the template resref, so "Bastila"
        // becomes "bastila". The player gets an empty resref.
        var resRef = player ? "" : tag.ToLowerInvariant();
        var creature = Creature(world, resRef, tag, s, player);
        world.ForcedId = null;
        creature.Source = s;
        creature.AreaId = world.Area?.Id ?? NoAreaId;
        foreach (var item in Contents(creature)) item.AreaId = creature.AreaId;
        // When the save says the window heartbeat clears, the player's restore skips the step the
        // fourth argument controls, and the creature and struct are kept for deferred handling.
        var windowHeartbeat = player && world.LoadingFromSave && ModuleSave.WindowHeartbeatClears(s);
        if (player && !ordinaryId) world.LoadingPlayer = creature;
        // LoadingPlayer marks the player for the duration of its restore only. The finally block
        // clears it even if RestoreObject throws.
        try { ModuleSave.RestoreObject(world, creature, s, player && !windowHeartbeat, false); }
        finally { world.LoadingPlayer = null; }
        if (windowHeartbeat)
            world.DeferredPlayerActions = (creature, s);
        // Both flags are reset after the restore, so the restored creature has not yet fired its
        // spawn script and has no autobalance pending.
        creature.SpawnScriptFired = false;
        creature.AutobalancePending = false;
        return creature;
    }

    /// <summary>The player restored from a save; becomes the world's player</summary>
    public static CreatureObject SavedPlayer(GameWorld world, GffStruct s, uint? id, int gold, int components = 0, int chemicals = 0)
    {
        // The player's gold and crafting counts come from the arguments and override anything the
        // saved struct set.
        var player = SavedCreature(world, s, id, player: true);
        player.Gold = gold;
        player.Components = components;
        player.Chemicals = chemicals;
        world.Player = player;
        // The spawn script is deferred to the first update, as it is for a newly built player.
        world.SpawnOnFirstUpdate(player);
        return player;
    }

    /// <summary>A saved creature spawned into the live area at the given position and facing</summary>
    public static CreatureObject SpawnSavedCreature(GameWorld world, GffStruct s, Vector3 position, float facing)
    {
        var creature = SavedCreature(world, s);
        creature.Position = position;
        creature.Facing = facing;
        world.RaiseSpawned(creature);
        world.SpawnOnFirstUpdate(creature);
        return creature;
    }

    /// <summary>Restores the player from a creature state: from its saved struct when it carries one, else as a new player with the state applied</summary>
    public static CreatureObject RestorePlayer(GameWorld world, CreatureState state)
    {
        // A state that carries its saved struct is rebuilt through SavedPlayer, keeping the saved
        // id, gold and crafting counts.
        if (state.Source is GffStruct source)
            return SavedPlayer(world, source, state.SourceId, state.Gold, state.Components, state.Chemicals);
        // The first class in the state is passed, or 0 when there is none. Because 0 is a value
        // rather than null, DefaultPlayerClass is not applied in that case.
        var player = Player(world, state.Appearance, state.Name,
            state.Classes.Count > 0 ? state.Classes[0].Item1 : 0, state.Gender);
        state.ApplyTo(world, player);
        return player;
    }

    /// <summary>The class a new player starts with when none is named: <see cref="TslDefaultPlayerClass"/> in TSL, 0 otherwise</summary>
    public static int DefaultPlayerClass(GameData data) => data.IsTsl ? TslDefaultPlayerClass : 0;

    /// <summary>Creates the player creature for the install's game</summary>
    public static CreatureObject Player(GameWorld world, int appearance, string name = "Player", int? classId = null,
        int gender = 0)
    {
        // A null classId means the default: TslDefaultPlayerClass for TSL and 0 otherwise.
        if (world.IsTsl)
            return TslPlayer(world, appearance, name, classId ?? DefaultPlayerClass(world.Data), gender);
        return K1Player(world, appearance, name, classId ?? 0, gender);
    }

    /// <summary>TSL start: a new character built from the class's quick template</summary>
    private static CreatureObject TslPlayer(GameWorld world, int appearance, string name, int classId, int gender)
    {
        var player = NewPlayerCreature(world, appearance, name);
        // The quick template fills abilities, skills, feats, powers and level history, which are
        // then copied onto the player.
        var character = new NewCharacter(world.Data, new ClassSlot(0, classId, gender, 0, 0), ObjectAppearance.PlayerPortrait(world.Data, appearance));
        character.ApplyQuickTemplate();
        var state = character.ToCreatureState();
        state.Abilities.CopyTo(player.Abilities, 0);
        state.Skills.CopyTo(player.Skills, 0);
        player.SkillPoints = state.SkillPoints;
        player.Feats.UnionWith(state.Feats);
        foreach (var (cls, powers) in state.KnownPowers) player.KnownPowers[cls] = [.. powers];
        player.Gender = gender;
        player.PortraitId = ObjectAppearance.PlayerPortrait(world.Data, appearance);
        player.Classes.Add((classId, 1));
        player.HitDice = 1;
        player.LevelHistory.AddRange(state.LevelHistory);
        // Maximum hit and force points are computed only after class, hit dice and history are in
        // place, and both current values start full.
        player.MaxHitPoints = LevelRules.MaxHitPoints(world.Data, player);
        player.CurrentHitPoints = player.MaxHitPoints;
        player.MaxForcePoints = LevelRules.MaxForcePoints(world.Data, player);
        player.CurrentForcePoints = player.MaxForcePoints;
        return FinishPlayer(world, player);
    }

    private static CreatureObject NewPlayerCreature(GameWorld world, int appearance, string name)
    {
        var movement = ObjectAppearance.Movement(world.Data, appearance, 0);
        // The character id is reserved before Add, so the new player takes it. Movement comes from
        // row 0 of the appearance.
        world.ForceCharacterId();
        return world.Add(id => new CreatureObject(id, "")
        {
            Name = name,
            NameParts = (name, ""), IsPC = true,
            AppearanceType = appearance,
            MovementRate = 0,
            WalkRate = movement.WalkRate, RunRate = movement.RunRate, Immobile = movement.Immobile,
            WalkLoopDistance = movement.WalkLoopDistance, RunLoopDistance = movement.RunLoopDistance,
            StealthWalkRate = movement.StealthWalkRate,
            Presentation =
            {
                HeadArc = ObjectAppearance.HeadArc(world.Data, appearance),
                HeadColumns = ObjectAppearance.HeadLook(world.Data, appearance),
                GroundTilts = ObjectAppearance.GroundTilt(world.Data, appearance),
            },
            Size = ObjectAppearance.Collision(world.Data, appearance),
            Race = HumanRace,
            DetectMode = 1,
        });
    }

    private static CreatureObject K1Player(GameWorld world, int appearance, string name, int classId, int gender)
    {
        var player = NewPlayerCreature(world, appearance, name);
        // Index 3 is the Int slot and index 2 the Con slot, in the ability order Creature uses.
        // Recommended skills depend on Int, and first-level hit points depend on Con.
        var abilities = CharacterRules.RecommendedAbilities(world, classId);
        abilities.CopyTo(player.Abilities, 0);
        var skills = CharacterRules.RecommendedSkills(world, classId, abilities[3]);
        skills.CopyTo(player.Skills, 0);
        player.CurrentHitPoints = player.MaxHitPoints = CharacterRules.FirstLevelHitPoints(world.Data, classId, abilities[2]);
        player.Gender = gender;
        player.PortraitId = ObjectAppearance.PlayerPortrait(world.Data, appearance);
        player.Classes.Add((classId, 1));
        player.HitDice = 1;
        // the class's feats granted at creation, recorded on the level-one history record as well
        var classFeats = CharacterCreation.FeatsGrantedAtCreation(world.Data, classId, 1).ToList();
        player.LevelHistory.Add(new LevelRecord
        {
            Class = classId, HitDie = LevelRules.HitDie(world.Data, classId),
            ForceDie = LevelRules.ForceDie(world.Data, classId), SkillRanks = [.. player.Skills],
            Feats = [.. classFeats],
        });
        player.Feats.UnionWith(classFeats);
        var powers = LevelRules.ClassLevelPowers(world.Data, player.Classes);
        // Powers are recorded only when the class grants some at level one, both on the creature
        // and on the last history record.
        if (powers is { Count: > 0 })
        {
            player.KnownPowers[classId] = powers;
            player.LevelHistory[^1].Powers = [.. powers];
        }
        return FinishPlayer(world, player);
    }

    private static CreatureObject FinishPlayer(GameWorld world, CreatureObject player)
    {
        // Every new or restored-from-state player shares this finish: fixed perception row, player
        // scripts, current area, talk gender, world player, and a spawn deferred to the first
        // update.
        player.PerceptionRow = 12;
        foreach (var (slot, resRef) in PlayerScripts)
            player.Scripts[slot] = resRef;
        player.AreaId = world.Area?.Id ?? NoAreaId;
        world.Data.SetTalkGender(player.Gender);
        world.Player = player;
        world.SpawnOnFirstUpdate(player);
        return player;
    }

    private static DoorObject Door(GameWorld world, GitObject instance, GffStruct utd, bool saved = false)
    {
        var template = DoorTemplate.Read(utd, world.Data);
        // A saved door takes the tag stored in its saved struct. A fresh one resolves its tag
        // through ModuleGitTag.
        var door = world.Add(id => new DoorObject(id, DoorTag(world, instance, utd, saved))
        {
            Name = template.Name,
            TemplateResRef = instance.TemplateResRef,
            Template = template,
            Link = TransitionLink.Read(instance.Data),
            LinkTarget = TransitionLink.ReadTarget(instance.Data),
            // read from the instance, not the template
            TransitionDestination = instance.Data.GetLocString("TransitionDestin")?.Resolve(world.Data.Tlk) ?? "",
            Conversation = template.Conversation,
        });

        // State is set before the footprints are built, because AddDoor reads door.OpenState to
        // build the walkmesh pieces.
        door.InitializeState(template.Locked, DoorTemplate.InitialOpenState(utd));

        // A door with no appearance entry gets no model and no footprint.
        if (ObjectAppearance.ForDoor(world.Data, utd) is { } appearance)
        {
            door.Model = appearance.Model;
            door.Footprint = AreaWalkmeshBuilder.DoorFootprint(world.Data, appearance.Model, instance.Position, instance.Facing);
            if (world.Walkmesh is { } mesh)
                door.AttachFootprints(mesh, AreaWalkmeshBuilder.AddDoor(world.Data, mesh, instance, appearance.Model, door.OpenState));
        }

        door.Faction = utd.GetInt("Faction");
        // The second argument is true only for fresh doors, which separates them from saved ones
        // in how hit points load.
        door.LoadHitPoints(utd, !saved);
        world.ApplyHardness(door);
        door.LoadScripts(utd);
        world.LoadObjectTrap(door, utd);
        door.LoadTint(instance.Data);
        return door;
    }

    private static PlaceableObject Placeable(GameWorld world, GitObject instance, GffStruct utp, bool savedObject = false)
    {
        // The saved flag is passed on, so the template reader can handle a saved struct
        // differently from a blueprint.
        var template = PlaceableTemplate.Read(utp, world.Data, savedObject);
        // The placeable's tag always comes from the struct it was built from: the UTP for a fresh
        // object, or the saved struct for a saved one.
        var placeable = world.Add(id => new PlaceableObject(id, utp.GetString("Tag"))
        {
            Name = template.Name,
            TemplateResRef = instance.TemplateResRef,
            Template = template,
            Conversation = utp.GetString("Conversation"),
            PartyInteract = utp.GetInt("PartyInteract") != 0,
            IsBodyBag = utp.GetBool("IsBodyBag"),
            IsCorpse = utp.GetBool("IsCorpse"),
            Description = utp.GetLocString("Description")?.Resolve(world.Data.Tlk) ?? "",
        });

        placeable.Locked = template.Locked;
        placeable.IsOpen = template.Open;
        // a placeable with no appearance row keeps an empty model
        placeable.Model = ObjectAppearance.ForPlaceable(world.Data, utp)?.Model ?? "";
        ItemRules.LoadTemplateItems(world, placeable, utp);
        placeable.Faction = utp.GetInt("Faction");
        placeable.LoadHitPoints(utp, false);
        world.ApplyHardness(placeable);
        placeable.LoadScripts(utp);
        world.LoadObjectTrap(placeable, utp);
        placeable.LoadTint(instance.Data);
        // footprint and walkmesh hook attach once the final position settles
        return placeable;
    }

    /// <summary>A trigger's facing: a saved trigger's comes from its orientation vector, a fresh one's is zero</summary>
    internal static float TriggerFacing(GffStruct instance, bool saved) =>
        saved ? GitFile.FacingFromVector(instance.GetFloat("XOrientation"), instance.GetFloat("YOrientation")) : 0;

    /// <summary>Creates a trigger from its template, or from an empty struct when the template is missing</summary>
    internal static TriggerObject Trigger(GameWorld world, GitObject instance, GffStruct? utt)
    {
        // A missing template gives an empty struct, so the tag, type and name come out empty,
        // while the shape and transition destination still come from the instance.
        var source = utt ?? new GffStruct(0);
        var trigger = world.Add(id => new TriggerObject(id, source.GetString("Tag"))
        {
            TemplateResRef = instance.TemplateResRef,
            Area = new TriggerArea(instance),
            Type = source.GetInt("Type"),
            Name = source.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "",
            TransitionDestination = instance.Data.GetLocString("TransitionDestin")?.Resolve(world.Data.Tlk) ?? "",
        });
        trigger.LoadScripts(source);
        world.LoadTrap(trigger, source);
        return trigger;
    }

    internal static EncounterObject? Encounter(GameWorld world, GitObject instance, GffStruct? template, bool saved)
    {
        // An encounter with no template is logged and skipped, even on the saved path.
        if (template is null)
        {
            world.Log($"Encounter template {instance.TemplateResRef} doesn't exist.");
            return null;
        }

        // Settings and scripts come from the saved struct on a save load, and from the template
        // otherwise. A fresh instance without its own Geometry takes both its shape and its
        // position (XPosition, YPosition, ZPosition) from the template; in every other case the
        // instance supplies both.
        var source = saved ? instance.Data : template;
        var geometrySource = !saved && !instance.Data.Contains("Geometry") ? template : instance.Data;
        var position = ReferenceEquals(geometrySource, template) && !saved
            ? new Vector3(template.GetFloat("XPosition"), template.GetFloat("YPosition"), template.GetFloat("ZPosition"))
            : instance.Position;

        string tag = source.GetString("Tag");
        // A Geometry list that is present but empty rejects the encounter, while a missing
        // Geometry list does not.
        if (geometrySource.Contains("Geometry") && geometrySource.GetList("Geometry").Count == 0)
        {
            world.Log("Problem loading encounter with tag '" + tag + "'. It has geometry, but no vertices.");
            return null;
        }

        var encounter = world.Add(id => new EncounterObject(id, tag)
        {
            TemplateResRef = instance.TemplateResRef,
        });

        encounter.LoadSettings(world, source);
        encounter.LoadScripts(source);
        encounter.LoadGeometry(geometrySource, position);
        // the template's spawn points serve instances that carry none of their own
        encounter.LoadSpawnPoints(saved || instance.Data.Contains("SpawnPointList") ? instance.Data : template);
        // Run-time encounter state is loaded only from a saved struct.
        if (saved)
            encounter.LoadRunTime(instance.Data);
        return encounter;
    }

    /// <summary>
    /// A creature's contents are its inventory plus its equipped items. Kinds other than creature,
    /// placeable and store carry nothing.
    /// </summary>
    private static IEnumerable<ItemObject> Contents(GameObject obj) => obj switch
    {
        CreatureObject c => c.Inventory.Concat(c.Equipment.Values),
        PlaceableObject p => p.Inventory,
        StoreObject s => s.Inventory,
        _ => [],
    };

    /// <summary>
    /// In TSL, a door takes the GIT entry's Tag when the entry has one. Waypoints always take the
    /// entry's tag, and every other case uses the template's Tag, or an empty string when there is
    /// no template.
    /// </summary>
    internal static string ModuleGitTag(GameKind game, GitObjectKind kind, GffStruct entry, GffStruct? template) => kind switch
    {
        GitObjectKind.Door when game == GameKind.TSL && entry.Contains("Tag") => entry.GetString("Tag"),
        GitObjectKind.Waypoint => entry.GetString("Tag"),
        _ => template?.GetString("Tag") ?? "",
    };

    /// <summary>
    /// The saved path uses the Tag stored in the saved struct passed as utd, and ignores the GIT
    /// entry.
    /// </summary>
    internal static string DoorTag(GameWorld world, GitObject instance, GffStruct utd, bool saved) => saved
        ? utd.GetString("Tag")
        : ModuleGitTag(world.Data.Install.Game, GitObjectKind.Door, instance.Data, utd);

    /// <summary>The player creature's script slots and the script each runs</summary>
    public static readonly IReadOnlyList<(string Slot, string Resref)> PlayerScripts =
    [
        ("ScriptHeartbeat", "k_hen_heartbt01"), ("ScriptOnNotice", "k_hen_percept01"),
        ("ScriptSpellAt", "k_def_spellat01"), ("ScriptAttacked", "k_hen_attacked01"),
        ("ScriptDamaged", "k_def_damage01"), ("ScriptDisturbed", ""),
        ("ScriptEndRound", "k_hen_combend01"), ("ScriptDialogue", "k_hen_dialogue01"),
        ("ScriptSpawn", "k_hen_spawn01"), ("ScriptRested", ""),
        ("ScriptDeath", ""), ("ScriptUserDefine", "k_def_userdef01"),
        ("ScriptOnBlocked", "k_def_blocked01"), ("ScriptEndDialogu", ""),
    ];
}
