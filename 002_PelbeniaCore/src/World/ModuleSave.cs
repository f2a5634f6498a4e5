using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// A module's state as a save keeps it: the .sav archive of its module.ifo, its area's .are and
/// .git, written from the live world; the creature and item structs a save carries; and the
/// restore of that state onto the objects a rebuilt area creates.
/// </summary>
public static class ModuleSave
{
    /// <summary>The GIT's object lists, in the order <see cref="Game.GitFile"/> reads them.</summary>
    public static IReadOnlyList<string> ListOrder { get; } =
    [
        "Creature List", "Door List", "Placeable List", "WaypointList", "TriggerList",
        "SoundList", "StoreList", "Encounter List", "List",
    ];

    /// <summary>The object id that names no object.</summary>
    private const uint NoObject = 0x7F000000;

    /// <summary>The disguise effect's type.</summary>
    private const int DisguiseEffect = 62;

    /// <summary>The label a K1 second-set item entry carries its slot under.</summary>
    private const string WeaponSetLabel = "BrWeaponSet";

    // ---------- modulesave.2da ----------

    /// <summary>A modulesave.2da cell of the module's row; null without the table, the row or the column, or for a blank cell.</summary>
    private static string? Cell(GameData data, string module, string column)
    {
        TwoDATable? table;
        try { table = data.TryGet2DA("modulesave"); }
        catch (InvalidDataException) { return null; }
        int row = table?.FindRow(module) ?? -1;
        if (row < 0 || table!.ColumnIndex(column) < 0) return null;
        var value = table.GetString(row, column);
        return string.IsNullOrEmpty(value) || value == "****" ? null : value;
    }

    /// <summary>Whether the module's state goes into a save: yes unless its modulesave.2da row says 0.</summary>
    public static bool IncludeInSave(GameData data, string module) => Cell(data, module, "includeinsave") != "0";

    /// <summary>The save group the module's state belongs to, or null.</summary>
    public static string? SaveGroup(GameData data, string module) => Cell(data, module, "savegroup");

    /// <summary>The save group whose stored states entering the module discards: its own, when its row asks for it.</summary>
    public static string? DeleteGroupOnEnter(GameData data, string target)
        => Cell(data, target, "deletegrouponenter") is { } flag && flag != "0" ? SaveGroup(data, target) : null;

    // ---------- writing ----------

    /// <summary>
    /// The live module as a save entry: module.ifo with the player, the area's .are as loaded and
    /// a .git of every stored object. Null while no module is loaded.
    /// </summary>
    public static ModuleState? Write(GameWorld world, string module)
    {
        if (world.ModuleIfoSource is not { } ifoSource || world.AreaGitSource is not { } gitSource
            || world.Area is not { } area)
            return null;
        var page = world.Data.TextPage;
        var ifo = Copy(ifoSource, ifoSource.StructType);
        // Events are not carried, so a stale queue from an earlier load is not replayed.
        ifo.Remove("EventQueue");
        var players = new GffList();
        if (world.Player is { Destroyed: false } player)
            players.Add(PlayerEntry(world, player).Set("Mod_IsPrimaryPlr", GffFieldType.Byte, (byte)1));
        ifo.Set("Mod_PlayerList", GffFieldType.List, players);
        ifo.Set("Mod_Effect_NxtId", GffFieldType.DWord64, (ulong)world.NextEffectId)
            .Set("Mod_IsSaveGame", GffFieldType.Byte, (byte)1);
        var time = world.ModuleClock.Snapshot(ModuleClock.WorldMs(world.Time));
        ifo.Set("Mod_StartYear", GffFieldType.DWord, (uint)time.Year).Set("Mod_StartMonth", GffFieldType.Byte, (byte)time.Month)
            .Set("Mod_StartDay", GffFieldType.Byte, (byte)time.Day).Set("Mod_StartHour", GffFieldType.Byte, (byte)time.Hour)
            .Set("Mod_StartMinute", GffFieldType.Word, (ushort)time.Minute).Set("Mod_StartSecond", GffFieldType.Word, (ushort)time.Second)
            .Set("Mod_StartMiliSec", GffFieldType.Word, (ushort)time.Millisecond);
        Common(world, world.Module, ifo);

        var git = Copy(gitSource, gitSource.StructType);
        var lists = ListOrder.ToDictionary(l => l, _ => new GffList());
        var state = new List<(uint Id, string Template)>();
        foreach (var obj in world.Objects.Where(o => IsStored(world, o)))
        {
            var (list, entry) = ObjectEntry(world, obj);
            lists[list].Add(entry);
            state.Add((obj.Id, obj.TemplateResRef));
        }
        foreach (var (list, entries) in lists)
            git.Set(list, GffFieldType.List, entries);
        git.Set("SWVarTable", GffFieldType.Struct, Locals(area))
            .Set("CurrentWeather", GffFieldType.Byte, world.Weather.CurrentWeather)
            .Set("WeatherStarted", GffFieldType.Byte, world.Weather.WeatherStarted ? (byte)1 : (byte)0);

        var areaName = area.TemplateResRef;
        var sav = ErfWriter.Write("SAV ",
        [
            new ErfEntry("module", ResourceType.Ifo, new GffFile("IFO ", ifo).Write(page)),
            new ErfEntry(areaName, ResourceType.Are, world.AreaAreBytes ?? []),
            new ErfEntry(areaName, ResourceType.Git, new GffFile("GIT ", git).Write(page)),
        ]);
        var written = new ModuleState(module, sav) { Page = page };
        foreach (var (id, template) in state)
            written.Templates[id] = template;
        return written;
    }

    /// <summary>
    /// Whether the object goes into its module's .git: a live object of the area, other than the
    /// player, the party's creatures and the items a holder carries.
    /// </summary>
    public static bool IsStored(GameWorld world, GameObject obj)
    {
        if (obj.Destroyed || obj.Kind is ObjectKind.Area or ObjectKind.Module) return false;
        if (obj is CreatureObject c)
            return c != world.Player && !c.IsPC && !world.Party.Available.Keys.Any(slot => world.NpcObject(slot) == c);
        // Only an item lying on the floor is a .git object; a carried one goes with its holder.
        return obj is not ItemObject item || item.OnFloor;
    }

    /// <summary>The .git list and entry of a stored object.</summary>
    private static (string List, GffStruct Entry) ObjectEntry(GameWorld world, GameObject obj)
    {
        switch (obj)
        {
            case CreatureObject c:
                return ("Creature List", CreatureEntry(world, c, 4));
            case DoorObject d:
            {
                var s = Situated(world, d, 8);
                s.Set("OpenState", GffFieldType.Byte, (byte)d.OpenState).Set("Locked", GffFieldType.Byte, d.Locked ? (byte)1 : (byte)0)
                    .Set("Faction", GffFieldType.DWord, (uint)d.Faction);
                return ("Door List", s);
            }
            case PlaceableObject p:
            {
                var s = Situated(world, p, 9);
                s.Set("Open", GffFieldType.Byte, p.IsOpen ? (byte)1 : (byte)0).Set("Locked", GffFieldType.Byte, p.Locked ? (byte)1 : (byte)0)
                    .Set("Faction", GffFieldType.DWord, (uint)p.Faction)
                    .Set("ItemList", GffFieldType.List, Items(world, p.Inventory));
                return ("Placeable List", s);
            }
            case StoreObject store:
            {
                var s = Placed(world, store, 11);
                s.Set("ItemList", GffFieldType.List, Items(world, store.Inventory));
                return ("StoreList", s);
            }
            case ItemObject item:
                return ("List", Placed(world, item, 0, InventoryEntry(world, item)));
            default:
                var list = obj.Kind switch
                {
                    ObjectKind.Waypoint => "WaypointList",
                    ObjectKind.Trigger => "TriggerList",
                    ObjectKind.Sound => "SoundList",
                    ObjectKind.Encounter => "Encounter List",
                    _ => "Placeable List",
                };
                return (list, Placed(world, obj, 0));
        }
    }

    /// <summary>A door's or placeable's entry: X/Y/Z and Bearing, and its hit points.</summary>
    private static GffStruct Situated(GameWorld world, SituatedObject obj, uint structType)
    {
        var s = Copy(obj.Source, structType);
        s.Set("X", GffFieldType.Float, obj.Position.X).Set("Y", GffFieldType.Float, obj.Position.Y)
            .Set("Z", GffFieldType.Float, obj.Position.Z).Set("Bearing", GffFieldType.Float, obj.Facing)
            .Set("HP", GffFieldType.Short, (short)obj.HitPoints).Set("CurrentHP", GffFieldType.Short, (short)obj.CurrentHitPoints);
        Common(world, obj, s);
        return s;
    }

    /// <summary>An entry placed by X/Y/ZPosition and an orientation vector.</summary>
    private static GffStruct Placed(GameWorld world, GameObject obj, uint structType, GffStruct? from = null)
    {
        var fields = new SaveFields(from ?? obj.Source, structType);
        foreach (var field in (from ?? obj.Source)?.Fields ?? [])
            fields.Struct.Set(field.Label, field.Type, field.Value);
        fields.Position(obj.Position, obj.Facing);
        Common(world, obj, fields.Struct);
        return fields.Struct;
    }

    /// <summary>What every saved object carries: its id, tag, template, scripts, locals, effects and actions.</summary>
    private static void Common(GameWorld world, GameObject obj, GffStruct s)
    {
        s.Set("ObjectId", GffFieldType.DWord, obj.Id).Set("Tag", GffFieldType.String, obj.Tag)
            .Set("TemplateResRef", GffFieldType.ResRef, obj.TemplateResRef);
        foreach (var (slot, script) in obj.Scripts)
            s.Set(slot, GffFieldType.ResRef, script);
        s.Set("SWVarTable", GffFieldType.Struct, Locals(obj));
        s.Set("EffectList", GffFieldType.List, new GffList(obj.Effects.Where(CarriedEffect.Kept)
            .Select(e => EffectForm.Write(world, e, 2))));
        s.Set("ActionList", GffFieldType.List, new GffList(obj.Actions
            .Select(a => a.Save(world)).OfType<SavedAction>().Select(a => a.Write(world))));
    }

    /// <summary>The object's locals: booleans 32 to a BitArray entry, lowest bit first, numbers one to a ByteArray entry.</summary>
    private static GffStruct Locals(GameObject obj)
    {
        var bits = new uint[obj.LocalBooleans.Where(kv => kv.Value).Select(kv => kv.Key / 32 + 1).DefaultIfEmpty(0).Max()];
        foreach (var (index, set) in obj.LocalBooleans)
            if (set && index >= 0) bits[index / 32] |= 1u << (index % 32);
        var bytes = new byte[obj.LocalNumbers.Where(kv => kv.Value != 0).Select(kv => kv.Key + 1).DefaultIfEmpty(0).Max()];
        foreach (var (index, value) in obj.LocalNumbers)
            if (index >= 0 && value != 0) bytes[index] = (byte)value;
        return new GffStruct(0)
            .Set("BitArray", GffFieldType.List, new GffList(bits.Select(b => new GffStruct(0).Set("Variable", GffFieldType.DWord, b))))
            .Set("ByteArray", GffFieldType.List, new GffList(bytes.Select(b => new GffStruct(0).Set("Variable", GffFieldType.Byte, b))));
    }

    /// <summary>Item instance entries, each with its index as struct type.</summary>
    private static GffList Items(GameWorld world, IEnumerable<ItemObject> items)
        => new(items.Where(i => !i.Destroyed).Select((item, index) => InventoryEntry(world, item).WithType((uint)index)));

    private static GffStruct WithType(this GffStruct s, uint structType)
    {
        s.StructType = structType;
        return s;
    }

    /// <summary>An item as a save's instance: its source's fields with the live state over them.</summary>
    public static GffStruct InventoryEntry(GameWorld world, ItemObject item)
    {
        var s = Copy(item.Source, 0);
        // An instance entry names its template by TemplateResRef, never by InventoryRes.
        s.Remove("InventoryRes");
        s.Remove("EquippedRes");
        s.Set("ObjectId", GffFieldType.DWord, item.Id).Set("Tag", GffFieldType.String, item.Tag)
            .Set("TemplateResRef", GffFieldType.ResRef, item.TemplateResRef)
            .Set("BaseItem", GffFieldType.Int, item.BaseItem)
            .Set("StackSize", GffFieldType.Word, (ushort)item.StackSize)
            .Set("Charges", GffFieldType.Byte, (byte)item.Charges).Set("MaxCharges", GffFieldType.Byte, (byte)item.MaxCharges)
            .Set("Plot", GffFieldType.Byte, Flag(item.Plot)).Set("Identified", GffFieldType.Byte, Flag(item.Identified))
            .Set("Stolen", GffFieldType.Byte, Flag(item.Stolen)).Set("Dropable", GffFieldType.Byte, Flag(item.Dropable))
            .Set("NonEquippable", GffFieldType.Byte, Flag(item.NonEquippable)).Set("NewItem", GffFieldType.Byte, Flag(item.NewItem))
            .Set("Infinite", GffFieldType.Byte, Flag(item.Infinite))
            .Set("Upgrades", GffFieldType.DWord, (uint)item.Upgrades)
            .Set("ModelVariation", GffFieldType.Byte, (byte)item.ModelVariation)
            .Set("BodyVariation", GffFieldType.Byte, (byte)item.BodyVariation)
            .Set("TextureVar", GffFieldType.Byte, (byte)item.TextureVariation)
            .Set("AddCost", GffFieldType.DWord, (uint)item.AddCost)
            .Set("PropertiesList", GffFieldType.List, new GffList(item.Properties.Select(p => new GffStruct(0)
                .Set("PropertyName", GffFieldType.Word, (ushort)p.Property).Set("Subtype", GffFieldType.Word, (ushort)p.Subtype)
                .Set("CostTable", GffFieldType.Byte, (byte)p.CostTable).Set("CostValue", GffFieldType.Word, (ushort)p.CostValue)
                .Set("Param1", GffFieldType.Byte, (byte)p.Param1).Set("Param1Value", GffFieldType.Byte, (byte)p.Param1Value)
                .Set("Useable", GffFieldType.Byte, Flag(p.Useable))
                .Set("UpgradeType", GffFieldType.Byte, (byte)p.UpgradeType).Set("PropUpgrade", GffFieldType.Byte, (byte)p.PropUpgrade))));
        if (world.IsTsl)
        {
            s.Set("UpgradeLevel", GffFieldType.Byte, (byte)item.UpgradeLevel);
            // All six slots, -1 where empty, so row 0 is not lost.
            for (int i = 0; i < item.UpgradeSlots.Length; i++)
                s.Set($"UpgradeSlot{i}", GffFieldType.Int, item.UpgradeSlots[i]);
        }
        s.Set("SWVarTable", GffFieldType.Struct, Locals(item));
        return s;
    }

    private static byte Flag(bool value) => value ? (byte)1 : (byte)0;

    /// <summary>The player as a save's Mod_PlayerList entry.</summary>
    public static GffStruct PlayerEntry(GameWorld world, CreatureObject player) => CreatureEntry(world, player, 0);

    /// <summary>The swapped-out player's own record, kept while an NPC is driven in their place.</summary>
    public static GffStruct SwappedPlayerEntry(GameWorld world, CreatureObject player)
    {
        var s = CreatureEntry(world, player, 0);
        if (!world.IsTsl) AddSecondSetEntries(world, player, s);
        return s;
    }

    /// <summary>A party member's availnpcN.utc: its creature with the experience it joined with.</summary>
    public static GffStruct PartyMemberEntry(GameWorld world, CreatureObject creature, int joiningXp)
    {
        var s = PartyNpcEntry(world, creature, joiningXp);
        if (!world.IsTsl) AddSecondSetEntries(world, creature, s);
        return s;
    }

    /// <summary>A party NPC's availnpcN.utc, with the id it holds now for the load's remap.</summary>
    public static GffStruct PartyNpcEntry(GameWorld world, CreatureObject creature, int joiningXp)
        => CreatureEntry(world, creature, 0).Set("JoiningXP", GffFieldType.DWord, (uint)joiningXp)
            .Set("BrObjectId", GffFieldType.DWord, creature.Id);

    /// <summary>A puppet's AVAILPUPn.utc.</summary>
    public static GffStruct PuppetEntry(GameWorld world, CreatureObject creature) => CreatureEntry(world, creature, 0);

    /// <summary>
    /// K1: each item of the second weapon set as an ordinary ItemList entry marked with its slot,
    /// appended to the creature's record.
    /// </summary>
    public static void AddSecondSetEntries(GameWorld world, CreatureObject creature, GffStruct record)
    {
        var list = record.GetList("ItemList");
        foreach (var (slot, item) in creature.Equipment.Where(e => InventorySlots.IsSecondSet(e.Key) && !e.Value.Destroyed))
            list.Add(InventoryEntry(world, item).WithType((uint)list.Count).Set(WeaponSetLabel, GffFieldType.Byte, (byte)slot));
        record.Set("ItemList", GffFieldType.List, list);
    }

    /// <summary>The second-set slot a K1 item entry is marked with, or null.</summary>
    public static int? SecondSetSlot(GffStruct? item)
        => item is not null && item.Contains(WeaponSetLabel) && InventorySlots.IsSecondSet(item.GetInt(WeaponSetLabel))
            ? item.GetInt(WeaponSetLabel) : null;

    /// <summary>
    /// A disguised creature's own appearance: Appearance_Type where the record carries a disguise
    /// effect that puts the other one on again; null for a creature not disguised.
    /// </summary>
    public static int? SavedTrueAppearance(GffStruct creature)
        => creature.GetList("EffectList").Any(e => e.GetInt("Type") == DisguiseEffect)
            ? creature.GetInt("Appearance_Type") : null;

    /// <summary>A creature's record: its source's fields with the live creature over them.</summary>
    private static GffStruct CreatureEntry(GameWorld world, CreatureObject c, uint structType)
    {
        var fields = new SaveFields(c.Source, structType);
        foreach (var field in c.Source?.Fields ?? [])
            fields.Struct.Set(field.Label, field.Type, field.Value);
        var s = fields.Struct;
        if (c.NameParts is var (first, last) && !s.Contains("FirstName"))
        {
            var firstName = new LocString();
            firstName.Substrings[0] = first;
            var lastName = new LocString();
            lastName.Substrings[0] = last;
            s.Set("FirstName", GffFieldType.LocString, firstName).Set("LastName", GffFieldType.LocString, lastName);
        }
        fields.Position(c.Position, c.Facing);
        // The stored points leave out what the world adds on top; a load adds it back.
        int hitPoints = c.CurrentHitPoints - (c.MaxHitPoints - c.BaseHitPoints);
        int force = c.CurrentForcePoints - (c.MaxForcePoints - c.BaseForcePoints);
        // The true appearance: a disguise comes back with its effect.
        s.Set("Appearance_Type", GffFieldType.Word, (ushort)(c.DisguisedFrom ?? c.AppearanceType))
            .Set("Gender", GffFieldType.Byte, (byte)c.Gender).Set("PortraitId", GffFieldType.Word, (ushort)c.PortraitId)
            .Set("TextureVar", GffFieldType.Byte, (byte)c.TextureVariation)
            .Set("GoodEvil", GffFieldType.Byte, (byte)c.GoodEvil).Set("SoundSetFile", GffFieldType.Word, (ushort)c.SoundSet)
            .Set("SkillPoints", GffFieldType.Word, (ushort)c.SkillPoints).Set("AIState", GffFieldType.Word, c.AiStyle)
            .Set("NaturalAC", GffFieldType.Byte, (byte)c.NaturalArmor).Set("FactionID", GffFieldType.Word, (ushort)c.Faction)
            .Set("Conversation", GffFieldType.ResRef, c.Conversation)
            .Set("HitPoints", GffFieldType.Short, (short)c.BaseHitPoints).Set("CurrentHitPoints", GffFieldType.Short, (short)hitPoints)
            .Set("MaxHitPoints", GffFieldType.Short, (short)c.MaxHitPoints)
            .Set("ForcePoints", GffFieldType.Short, (short)c.BaseForcePoints).Set("CurrentForce", GffFieldType.Short, (short)force)
            .Set("MaxForcePoints", GffFieldType.Short, (short)c.MaxForcePoints)
            .Set("Experience", GffFieldType.DWord, (uint)c.Experience).Set("Gold", GffFieldType.DWord, (uint)c.Gold)
            .Set("SubraceIndex", GffFieldType.Byte, (byte)c.SubRace).Set("Race", GffFieldType.Byte, (byte)c.Race)
            .Set("ChallengeRating", GffFieldType.Float, c.ChallengeRating)
            .Set("PerceptionRange", GffFieldType.Byte, (byte)c.PerceptionRow)
            .Set("fortbonus", GffFieldType.Short, (short)c.SaveBonuses.Fortitude)
            .Set("refbonus", GffFieldType.Short, (short)c.SaveBonuses.Reflex)
            .Set("willbonus", GffFieldType.Short, (short)c.SaveBonuses.Will)
            .Set("Plot", GffFieldType.Byte, Flag(c.Plot)).Set("Min1HP", GffFieldType.Byte, Flag(c.MinOneHP))
            .Set("PartyInteract", GffFieldType.Byte, Flag(c.PartyInteract)).Set("BodyBag", GffFieldType.Byte, (byte)c.BodyBagRow)
            .Set("NotReorienting", GffFieldType.Byte, Flag(!c.Reorienting)).Set("IgnoreCrePath", GffFieldType.Byte, Flag(c.IgnoreCrePath));
        string[] abilities = ["Str", "Dex", "Con", "Int", "Wis", "Cha"];
        for (int i = 0; i < abilities.Length; i++)
            s.Set(abilities[i], GffFieldType.Byte, (byte)c.Abilities[i]);
        s.Set("SkillList", GffFieldType.List, new GffList(c.Skills.Select(r => new GffStruct(0).Set("Rank", GffFieldType.Byte, (byte)r))));
        s.Set("FeatList", GffFieldType.List, new GffList(c.Feats.Order().Select(f => new GffStruct(1).Set("Feat", GffFieldType.Word, (ushort)f))));
        // A negative or repeated class is dropped: a reader deletes a creature that has one.
        var classes = new GffList();
        foreach (var (cls, level) in c.Classes.Where(x => x.Item1 >= 0).DistinctBy(x => x.Item1))
        {
            var entry = new GffStruct(2).Set("Class", GffFieldType.Int, cls).Set("ClassLevel", GffFieldType.Short, (short)level);
            if (c.KnownPowers.TryGetValue(cls, out var powers) && powers.Count > 0)
                entry.Set("KnownList0", GffFieldType.List, new GffList(powers.Select(p => new GffStruct(3).Set("Spell", GffFieldType.Word, (ushort)p))));
            classes.Add(entry);
        }
        s.Set("ClassList", GffFieldType.List, classes);
        s.Set("SpecAbilityList", GffFieldType.List, new GffList(c.SpecialAbilities.Select(a => a.Write(4))));
        if (c.IsPC || c.LevelHistory.Count > 0)
            s.Set("LvlStatList", GffFieldType.List, new GffList(c.LevelHistory.Select(r => r.Write())));
        if (c.Archetype?.Length > 0)
            s.Set("BrArchetype", GffFieldType.String, c.Archetype);
        if (world.IsTsl)
        {
            s.Set(AreaPopulator.BaseAlignmentLabel, GffFieldType.Int, c.BaseAlignment)
                .Set("MultiplierSet", GffFieldType.Byte, (byte)c.MultiplierSet)
                .Set("BonusForcePoints", GffFieldType.Short, (short)c.BonusForcePoints)
                .Set("Hologram", GffFieldType.Byte, Flag(c.Hologram)).Set("PCLevelAtSpawn", GffFieldType.Byte, (byte)c.PCLevelAtSpawn)
                .Set("CurrentForm", GffFieldType.Int, c.CurrentForm).Set("FuryDamageBonus", GffFieldType.Int, c.FuryDamageBonus)
                .Set("AssignedPup", GffFieldType.Int, c.AssignedPup);
        }
        s.Set("ItemComponent", GffFieldType.DWord, (uint)c.Components).Set("Chemicals", GffFieldType.DWord, (uint)c.Chemicals);
        var inventory = new GffList(c.Inventory.Where(i => !i.Destroyed).Select((item, index) => InventoryEntry(world, item).WithType((uint)index)));
        s.Set("ItemList", GffFieldType.List, inventory);
        // Each equipped item under its slot's bit; K1's second set goes with the ItemList instead.
        s.Set("Equip_ItemList", GffFieldType.List, new GffList(c.Equipment
            .Where(e => !e.Value.Destroyed && (world.IsTsl || !InventorySlots.IsSecondSet(e.Key)))
            .OrderBy(e => e.Key).Select(e => InventoryEntry(world, e.Value).WithType(1u << e.Key))));
        Common(world, c, s);
        return s;
    }

    /// <summary>A shallow copy of a struct's fields under another struct type.</summary>
    private static GffStruct Copy(GffStruct? source, uint structType)
    {
        var copy = new GffStruct(structType);
        foreach (var field in source?.Fields ?? [])
            copy.AddRaw(field);
        return copy;
    }

    // ---------- restoring ----------

    /// <summary>Opens a module restore: the world starts with its exact objects, and the module's locals and effect-id counter come back from the IFO.</summary>
    public static void BeginRestore(GameWorld world, GffStruct ifo)
    {
        world.RestoredFromSave = true;
        world.RaiseNextEffectId(ifo.GetInteger("Mod_Effect_NxtId"));
        Locals(world.Module, ifo);
    }

    /// <summary>The area's own saved state: its locals, from the saved GIT's root.</summary>
    public static void RestoreArea(GameWorld world, GameObject area, GffStruct ifo, GffStruct git)
    {
        Locals(area, git);
    }

    /// <summary>
    /// Before the objects are made: the templates of the saved ids, read from the .git's entries
    /// and their items, so each rebuilt object and item names its template again.
    /// </summary>
    public static void BeginObjects(GameWorld world, ModuleState saved)
    {
        void note(GffStruct s)
        {
            var id = (uint)s.GetInteger("ObjectId");
            if (id != 0 && s.GetString("TemplateResRef") is { Length: > 0 } template)
                saved.Templates.TryAdd(id, template);
            foreach (var list in new[] { "ItemList", "Equip_ItemList" })
                foreach (var item in s.GetList(list))
                    note(item);
        }
        foreach (var list in ListOrder)
            foreach (var entry in saved.Git.Root.GetList(list))
                note(entry);
        world.RestoringTemplates = saved.Templates;
    }

    /// <summary>Closes the restore: the template map is dropped and the saved player's list stays with the IFO.</summary>
    public static void EndRestore(GameWorld world, ModuleState saved, GffStruct ifo)
    {
        world.RestoringTemplates = null;
    }

    /// <summary>
    /// What a rebuilt object takes from its saved struct beyond what its kind's loader read:
    /// its locals, its effects and, when asked, its action queue. A module object's effects come
    /// back here; a party creature's with its actions only once the party stands.
    /// </summary>
    public static void RestoreObject(GameWorld world, GameObject obj, GffStruct s, bool actions, bool moduleObject)
    {
        Locals(obj, s);
        RestoreEffects(world, obj, s);
        if (actions) RestoreActions(world, obj, s);
        if (!moduleObject && (uint)s.GetInteger("BrObjectId", s.GetInteger("ObjectId")) is var savedId
            && savedId != 0 && savedId != obj.Id)
            (world.SavedIdRemap ??= [])[savedId] = obj;
    }

    /// <summary>Reads an item's or object's SWVarTable into its locals.</summary>
    public static void RestoreLocals(GameObject obj, GffStruct s) => Locals(obj, s);

    private static void Locals(GameObject obj, GffStruct s)
    {
        if (s.GetStruct("SWVarTable") is not { } table) return;
        var bits = table.GetList("BitArray");
        for (int i = 0; i < bits.Count; i++)
        {
            var word = (uint)bits[i].GetInteger("Variable");
            for (int bit = 0; bit < 32; bit++)
                if ((word & (1u << bit)) != 0) obj.LocalBooleans[i * 32 + bit] = true;
        }
        var bytes = table.GetList("ByteArray");
        for (int i = 0; i < bytes.Count; i++)
            if (bytes[i].GetInt("Variable") is var value && value != 0) obj.LocalNumbers[i] = value;
    }

    /// <summary>The saved effects, a temporary one's expiry taken from its module-clock stamp.</summary>
    private static void RestoreEffects(GameWorld world, GameObject obj, GffStruct s)
    {
        var carried = new List<CarriedEffect>();
        foreach (var entry in s.GetList("EffectList"))
        {
            var effect = EffectForm.Read(entry);
            double expires = 0;
            if (effect.DurationType == EffectDuration.Temporary
                && EffectForm.PoisonTime(world, entry.GetInt("ExpireDay"), entry.GetInt("ExpireTime")) is { } at)
                expires = at - world.CampaignTime + world.Time;
            carried.Add(new CarriedEffect(effect, world.TimeOrigin + expires, world.TimeOrigin + world.Time,
                world.TimeOrigin + world.Time));
        }
        world.RestoreEffects(obj, carried, true);
    }

    /// <summary>The saved queue: a DoCommand whose situation reads back runs its closure again; every
    /// other node is kept as it was read until it is resolved.</summary>
    private static void RestoreActions(GameWorld world, GameObject obj, GffStruct s)
    {
        foreach (var entry in s.GetList("ActionList"))
        {
            var node = SavedAction.Read(entry);
            obj.Actions.AddLast(node.ActionId == 37 && node.Situation(0) is { } situation
                && ScriptSituations.Read(world, situation, obj.Id) is { } closure
                ? new DoCommandAction(closure) { GroupId = node.Group, Saved = node }
                : new UnresolvedAction(node) { GroupId = node.Group, Saved = node });
        }
    }

    /// <summary>Whether the player's saved heartbeat window had run out: its queue waits until the party stands.</summary>
    public static bool WindowHeartbeatClears(GffStruct s) => s.GetList("ActionList").Count > 0;

    /// <summary>The player's queue that waited for the party.</summary>
    public static void RestoreDeferredPlayerActions(GameWorld world)
    {
        if (world.DeferredPlayerActions is not var (player, s)) return;
        world.DeferredPlayerActions = null;
        if (!player.Destroyed) RestoreActions(world, player, s);
    }

    /// <summary>A party member's saved queue, put back once the member stands.</summary>
    public static void RestorePartyMemberActions(GameWorld world, CreatureObject member, GffStruct saved, string source, string note)
    {
        RestoreActions(world, member, saved);
        if (saved.GetList("ActionList").Count > 0)
            world.RestoreReport.Add($"{source}: {saved.GetList("ActionList").Count} actions {note}");
    }

    /// <summary>
    /// Once the party stands: each saved action's object parameters that named a party creature
    /// by its old id name it by its new one.
    /// </summary>
    public static void ResolveAfterParty(GameWorld world, IReadOnlyList<GameObject> objects)
    {
        if (world.SavedIdRemap is not { Count: > 0 } remap) return;
        foreach (var obj in objects)
        {
            for (var node = obj.Actions.First; node is not null; node = node.Next)
            {
                if (node.Value is not UnresolvedAction unresolved) continue;
                var saved = unresolved.SavedNode;
                if (!saved.Parameters.Any(p => p.Value is uint id && remap.ContainsKey(id))) continue;
                var parameters = saved.Parameters.Select(p => p.Value is uint id && remap.TryGetValue(id, out var now)
                    ? ActionParameter.Object(now.Id) : p).ToList();
                var resolved = new SavedAction(saved.ActionId, saved.Group, parameters) { Extra = saved.Extra };
                node.Value = new UnresolvedAction(resolved) { GroupId = unresolved.GroupId, Saved = resolved };
            }
        }
    }

    /// <summary>
    /// The round's links between objects, once every saved object stands: an action aimed at an
    /// object no longer there is dropped.
    /// </summary>
    public static void ResolveRoundLinks(GameWorld world, bool loading)
    {
        foreach (var obj in world.Objects.ToList())
        {
            for (var node = obj.Actions.First; node is not null;)
            {
                var next = node.Next;
                if (node.Value is UnresolvedAction action && action.TargetObject is var target && target != NoObject
                    && world.Get(target) is null)
                {
                    obj.Actions.Remove(node);
                    if (loading) world.RestoreReport.Add($"{obj}: saved action 0x{action.ActionId:X2} dropped, its target {target:X} is gone");
                }
                node = next;
            }
        }
    }
}
