using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbenia.Core.World;

/// <summary>A scenario document (scenarios/&lt;game&gt;/NAME.jsonc): a module to start in, the
/// player, the party, the campaign's globals and journal, and changes to the area's objects.
/// Written by <see cref="Capture"/> or from an original save; read back by <see cref="Load"/>.</summary>
public sealed class Scenario
{
    public string Description { get; set; } = "";
    /// <summary>K1 | TSL.</summary>
    public string Game { get; set; } = "K1";
    public string Module { get; set; } = "";
    /// <summary>A waypoint tag to arrive at; empty for the module's entry.</summary>
    public string? Spawn { get; set; }
    /// <summary>x, y and the facing in degrees; null for the arrival point.</summary>
    public float[]? Position { get; set; }
    public ScenarioPlayer Player { get; set; } = new();
    public ScenarioParty Party { get; set; } = new();
    /// <summary>Global booleans, numbers and strings by name.</summary>
    public Dictionary<string, JsonElement> Globals { get; set; } = new();
    /// <summary>Quest states by plot tag.</summary>
    public Dictionary<string, int> Journal { get; set; } = new();
    /// <summary>When each quest was received: day, milliseconds.</summary>
    public Dictionary<string, uint[]> JournalStamps { get; set; } = new();
    public int? JournalSortOrder { get; set; }
    public bool? SoloMode { get; set; }
    public bool DisableHealthRegen { get; set; }
    /// <summary>Companion influence by party slot; null when none is set.</summary>
    public Dictionary<int, int>? Influence { get; set; }
    /// <summary>The faction matrix by rows; null keeps the game's.</summary>
    public List<int[]>? Reputation { get; set; }
    public List<ScenarioObject> Objects { get; set; } = new();
    /// <summary>
    /// The object list is the area's whole state, as a save holds it: objects of the listed kinds
    /// that no entry names are gone, and the module starts as from a save.
    /// </summary>
    public bool ExactObjects { get; set; }
    /// <summary>The area's restrict mode; null keeps the area's own.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RestrictMode { get; set; }

    /// <summary>The player's class: Class as a class number or a class name, else the first of
    /// Classes; null when the scenario names none.</summary>
    [JsonIgnore]
    public int? PlayerClass => Player.Class is not { } name
        ? Player.Classes.FirstOrDefault()?.Class
        : int.TryParse(name, out var id) ? id
        : ClassNames.TryGetValue(name, out id) ? id : null;

    private static readonly Dictionary<string, int> ClassNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["soldier"] = 0, ["scout"] = 1, ["scoundrel"] = 2, ["guardian"] = 3, ["consular"] = 4, ["sentinel"] = 5,
    };

    /// <summary>The names a scenario gives the equipment slots, by inventory slot. The second
    /// weapon set has none.</summary>
    public static readonly IReadOnlyDictionary<string, int> SlotNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["head"] = 0, ["body"] = 1, ["hands"] = 3, ["right"] = 4, ["left"] = 5,
        ["leftarm"] = 7, ["rightarm"] = 8, ["implant"] = 9, ["belt"] = 10,
    };

    private const string ModuleTag = "$module", AreaTag = "$area";

    /// <summary>Reads a scenario file; comments and trailing commas are allowed.</summary>
    public static Scenario Load(string path)
        => JsonSerializer.Deserialize(File.ReadAllText(path), Reading.Scenario)
           ?? throw new InvalidDataException($"{path}: no scenario");

    public string ToJson() => JsonSerializer.Serialize(this, Writing.Scenario);

    private static readonly ScenarioJson Reading = new(new JsonSerializerOptions
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    });

    private static readonly ScenarioJson Writing = new(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>The campaign's state: globals, journal, reputation and the party table.</summary>
    public void ApplyToCampaign(Campaign campaign)
    {
        foreach (var (name, value) in Globals)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True or JsonValueKind.False:
                    campaign.Globals.SetBoolean(name, value.GetBoolean());
                    break;
                case JsonValueKind.Number:
                    campaign.Globals.SetNumber(name, value.GetInt32());
                    break;
                case JsonValueKind.String:
                    campaign.Globals.SetString(name, value.GetString()!);
                    break;
            }
        }
        foreach (var (tag, state) in Journal)
        {
            JournalStamp? stamp = JournalStamps.TryGetValue(tag, out var at) && at.Length >= 2 ? new JournalStamp(at[0], at[1]) : null;
            campaign.Journal.SetEntryState(tag, state, true, stamp);
        }
        if (JournalSortOrder is { } order) campaign.Journal.SortOrder = (JournalSort)order;
        if (Reputation != null) campaign.FactionMatrix = FactionMatrix.FromRows(Reputation);

        var party = campaign.Party;
        foreach (var (slot, template) in Party.Available)
        {
            var flags = Party.Npcs.GetValueOrDefault(slot);
            party.Available[slot] = new PartyNpc(slot, template) { MinOneHP = flags?.MinOneHP, Plot = flags?.Plot };
        }
        foreach (var slot in Party.Members)
            if (!party.Members.Contains(slot)) party.Members.Add(slot);
        if (Influence != null)
            foreach (var (slot, influence) in Influence) party.StoreInfluence(slot, influence);
        if (SoloMode is { } solo) party.SoloMode = solo;
        party.DisableHealthRegen = DisableHealthRegen;
    }

    /// <summary>The object changes, before the module starts; with <see cref="ExactObjects"/> the
    /// objects of the listed kinds that no entry names are destroyed.</summary>
    public void ApplyToArea(GameWorld world)
    {
        if (RestrictMode is { } mode) world.SetRestrictMode(mode);
        var named = new HashSet<GameObject>();
        foreach (var change in Objects)
        {
            if (Find(world, change) is not { } obj)
            {
                world.Log($"scenario: no {change.Kind} '{change.Tag}' #{change.Nth} here");
                continue;
            }
            named.Add(obj);
            Apply(world, obj, change);
        }
        if (!ExactObjects) return;
        var kinds = Objects.Select(o => KindOf(o.Kind)).OfType<ObjectKind>().ToHashSet();
        foreach (var obj in world.Objects.Where(o => kinds.Contains(o.Kind) && !named.Contains(o)
                     && !(o is CreatureObject { IsPC: true })).ToList())
            world.Destroy(obj);
    }

    /// <summary>Each object's RunScript, with the object as its caller.</summary>
    public void RunObjectScripts(GameWorld world)
    {
        foreach (var change in Objects)
            if (change.RunScript is { Length: > 0 } script && Find(world, change) is { } obj)
                world.RunScript(script, obj.Id);
    }

    /// <summary>The player's sheet, purse, inventory and equipment over a fresh player.</summary>
    public void ApplyToPlayer(GameWorld world, CreatureObject player)
    {
        var p = Player;
        foreach (var item in p.Inventory)
            if (item.Create(world) is { } made) ItemRules.AddToInventory(made, player);
        foreach (var (name, item) in p.Equipment)
        {
            if (!SlotNames.TryGetValue(name, out var slot))
            {
                world.Log($"scenario: no equipment slot '{name}'");
                continue;
            }
            // An item that doesn't fit its slot is kept in the inventory.
            if (item.Create(world) is { } made && !ItemRules.Equip(world, player, made, slot, false, false))
                ItemRules.AddToInventory(made, player);
        }
        if (p.Appearance is { } appearance) player.AppearanceType = appearance;
        if (p.Portrait is { } portrait) player.PortraitId = portrait;
        if (p.Gender is { } gender) player.Gender = gender;
        // By position: Str, Dex, Con, Int, Wis, Cha.
        if (p.Abilities is { } abilities)
            for (int i = 0; i < abilities.Length && i < player.Abilities.Length; i++) player.Abilities[i] = abilities[i];
        if (p.Skills is { } skills)
            for (int i = 0; i < skills.Length && i < player.Skills.Length; i++) player.Skills[i] = skills[i];
        if (p.Feats is { } feats)
        {
            player.Feats.Clear();
            player.Feats.UnionWith(feats);
        }
        if (p.Alignment is { } alignment) player.GoodEvil = alignment;
        if (p.SoundSet is { } soundSet) player.SoundSet = soundSet;
        if (p.SkillPoints is { } skillPoints) player.SkillPoints = skillPoints;
        if (p.AiStyle is { } aiStyle) player.AiStyle = (ushort)aiStyle;
        if (p.StealthMode is { } stealth) player.StealthMode = stealth;
        if (p.MinOneHP is { } minOneHP) player.MinOneHP = minOneHP;
        if (p.Plot is { } plot) player.Plot = plot;
        if (p.Classes.Count > 0)
        {
            player.Classes.Clear();
            player.Classes.AddRange(p.Classes.Select(c => (c.Class, c.Level)));
            player.HitDice = p.Classes.Sum(c => c.Level);
            // Known powers are kept by the class's position in the class list.
            player.KnownPowers.Clear();
            for (int i = 0; i < p.Classes.Count; i++) player.KnownPowers[i] = p.Classes[i].Powers.ToList();
        }
        if (p.Levels.Count > 0)
        {
            player.LevelHistory.Clear();
            player.LevelHistory.AddRange(p.Levels.Select(r => r.Clone()));
        }
        if (p.BaseHitPoints is { } baseHitPoints) player.BaseHitPoints = baseHitPoints;
        if (p.BaseForcePoints is { } baseForcePoints) player.BaseForcePoints = baseForcePoints;
        if (p.BonusForcePoints is { } bonusForcePoints) player.BonusForcePoints = bonusForcePoints;
        // The maximum goes first, so the current points aren't held against the old one.
        if (p.MaxHitPoints is { } maxHitPoints) player.MaxHitPoints = maxHitPoints;
        if (p.HitPoints is { } hitPoints) player.CurrentHitPoints = hitPoints;
        if (p.ForcePoints is { } forcePoints) player.CurrentForcePoints = forcePoints;
        if (p.Experience is { } experience) player.Experience = experience;
        if (p.Gold is { } gold) player.Gold = gold;
        if (p.Components is { } components) player.Components = components;
        if (p.Chemicals is { } chemicals) player.Chemicals = chemicals;
        if (p.Scripts != null)
            foreach (var (slot, script) in p.Scripts) player.Scripts[slot] = script;
    }

    /// <summary>Hands the lead to the scenario's leader, once the party stands in the area.</summary>
    public void ApplyLeader(GameWorld world)
    {
        if (Party.Leader != PartyTable.PlayerSlot && !world.SetPartyLeader(Party.Leader))
            world.Log($"scenario: party slot {Party.Leader} can't lead");
    }

    /// <summary>The live game as a scenario: the player, the party, the campaign's state and every
    /// creature, placeable, door and trigger of the area, so the object list is exact.</summary>
    public static Scenario Capture(GameWorld world, string module, string game)
    {
        var campaign = world.Campaign;
        var scenario = new Scenario { Game = game, Module = module, Description = $"Snapshot of {module}", ExactObjects = true };
        foreach (var (name, value) in campaign.Globals.Booleans)
            if (value) scenario.Globals[name] = JsonSerializer.SerializeToElement(true);
        foreach (var (name, value) in campaign.Globals.Numbers)
            if (value != 0) scenario.Globals[name] = JsonSerializer.SerializeToElement(value);
        foreach (var (name, value) in campaign.Globals.Strings)
            if (value.Length > 0) scenario.Globals[name] = JsonSerializer.SerializeToElement(value);
        foreach (var entry in campaign.Journal.Entries)
        {
            scenario.Journal[entry.Tag] = entry.State;
            // An entry never stamped holds day and time at uint.MaxValue.
            if (entry.Stamp.Day != uint.MaxValue) scenario.JournalStamps[entry.Tag] = [entry.Stamp.Day, entry.Stamp.Ms];
        }
        scenario.JournalSortOrder = (int)campaign.Journal.SortOrder;
        scenario.Reputation = [.. campaign.FactionMatrix.ToRows()];

        var party = campaign.Party;
        foreach (var (slot, npc) in party.Available)
        {
            scenario.Party.Available[slot] = npc.TemplateResRef;
            scenario.Party.Npcs[slot] = world.NpcObject(slot) is { } live
                ? new ScenarioNpc { MinOneHP = live.MinOneHP, Plot = live.Plot }
                : new ScenarioNpc { MinOneHP = npc.MinOneHP, Plot = npc.Plot };
        }
        scenario.Party.Members.AddRange(party.Members);
        scenario.Party.Leader = party.LeaderSlot;
        scenario.SoloMode = party.SoloMode;
        scenario.DisableHealthRegen = party.DisableHealthRegen;
        for (int slot = 0; slot < PartyTable.InfluenceSlots; slot++)
            if (party.GetInfluence(slot) != PartyTable.InfluenceUnset)
                (scenario.Influence ??= new())[slot] = party.GetInfluence(slot);
        scenario.RestrictMode = world.RestrictMode;

        if (world.Player is { } player)
        {
            scenario.Player = CapturePlayer(world, player);
            var at = (world.Leader ?? player);
            scenario.Position = [at.Position.X, at.Position.Y, at.Facing * 180f / MathF.PI];
        }

        if (Locals(world.Module, ModuleTag) is { } byModule) scenario.Objects.Add(byModule);
        if (world.Area is { } area && Locals(area, AreaTag) is { } byArea) scenario.Objects.Add(byArea);
        foreach (var obj in world.Objects.Where(o => o.Kind is ObjectKind.Creature or ObjectKind.Placeable
                     or ObjectKind.Door or ObjectKind.Trigger && !world.IsPartyMember(o)).ToList())
        {
            var change = Locals(obj, obj.Tag) ?? new ScenarioObject { Tag = obj.Tag };
            change.Kind = obj.Kind.ToString().ToLowerInvariant();
            // Nth counts the same-tag objects before this one, as Find reads it back.
            while (world.FindByTag(obj.Tag, change.Nth) is { } before && before != obj) change.Nth++;
            switch (obj)
            {
                case CreatureObject creature:
                    change.Position = [creature.Position.X, creature.Position.Y, creature.Facing * 180f / MathF.PI];
                    change.HitPoints = creature.CurrentHitPoints;
                    change.Faction = creature.Faction;
                    change.DetectMode = creature.DetectMode;
                    change.MinOneHP = creature.MinOneHP;
                    change.Plot = creature.Plot;
                    break;
                case PlaceableObject placeable:
                    change.Locked = placeable.Locked;
                    change.Open = placeable.IsOpen;
                    if (placeable.Inventory.Count > 0)
                        change.Inventory = placeable.Inventory.Where(i => !i.Destroyed).Select(i => ScenarioItem.Of(world, i)).ToList();
                    change.HitPoints = placeable.CurrentHitPoints;
                    change.Plot = placeable.Plot;
                    change.MinOneHP = placeable.MinOneHP;
                    break;
                case DoorObject door:
                    change.Locked = door.Locked;
                    change.Open = door.IsOpen;
                    change.HitPoints = door.CurrentHitPoints;
                    change.Plot = door.Plot;
                    change.MinOneHP = door.MinOneHP;
                    break;
            }
            scenario.Objects.Add(change);
        }
        return scenario;
    }

    private static ScenarioPlayer CapturePlayer(GameWorld world, CreatureObject player)
    {
        var p = new ScenarioPlayer
        {
            Class = player.Classes.Count > 0 ? $"{player.Classes[0].Class}" : null,
            Appearance = player.DisguisedFrom ?? player.AppearanceType,
            Portrait = player.PortraitId,
            Gender = player.Gender,
            Abilities = (int[])player.Abilities.Clone(),
            Skills = (int[])player.Skills.Clone(),
            Feats = player.Feats.Order().ToList(),
            Alignment = player.GoodEvil,
            SoundSet = player.SoundSet,
            SkillPoints = player.SkillPoints,
            AiStyle = player.AiStyle,
            StealthMode = player.StealthMode ? true : null,
            MinOneHP = player.MinOneHP ? true : null,
            Plot = player.Plot ? true : null,
            HitPoints = player.CurrentHitPoints,
            MaxHitPoints = player.MaxHitPoints,
            ForcePoints = player.CurrentForcePoints,
            BaseHitPoints = player.BaseHitPoints,
            BaseForcePoints = player.BaseForcePoints,
            BonusForcePoints = player.BonusForcePoints,
            Classes = player.Classes.Select((c, i) => new ScenarioClass
            {
                Class = c.Class,
                Level = c.Level,
                Powers = player.KnownPowers.TryGetValue(i, out var powers) ? powers.ToList() : new(),
            }).ToList(),
            Levels = player.LevelHistory.Select(r => r.Clone()).ToList(),
            Experience = player.Experience,
            Gold = world.GoldOf(player),
            Components = world.ComponentsOf(player),
            Chemicals = world.ChemicalsOf(player),
            Inventory = InventoryRules.PartyItems(world).Select(i => ScenarioItem.Of(world, i)).ToList(),
            Scripts = new Dictionary<string, string>(player.Scripts, StringComparer.Ordinal),
        };
        foreach (var (name, slot) in SlotNames)
            if (player.Equipment.TryGetValue(slot, out var worn) && !worn.Destroyed)
                p.Equipment[name] = ScenarioItem.Of(world, worn);
        return p;
    }

    /// <summary>An object's locals as an entry, or null when none is set.</summary>
    private static ScenarioObject? Locals(GameObject obj, string tag)
    {
        if (obj.LocalBooleans.Count + obj.LocalNumbers.Count == 0) return null;
        return new ScenarioObject
        {
            Tag = tag,
            LocalBooleans = new Dictionary<int, bool>(obj.LocalBooleans),
            LocalNumbers = new Dictionary<int, int>(obj.LocalNumbers),
        };
    }

    private static ObjectKind? KindOf(string? kind) => Enum.TryParse<ObjectKind>(kind, true, out var parsed) ? parsed : null;

    /// <summary>The module or area for their tags, else the Nth live object with the tag, when its
    /// kind is the entry's (or the entry names none).</summary>
    private static GameObject? Find(GameWorld world, ScenarioObject change)
    {
        if (change.Tag == ModuleTag) return world.Module;
        if (change.Tag == AreaTag) return world.Area;
        var obj = world.FindByTag(change.Tag, change.Nth);
        return obj != null && (string.IsNullOrEmpty(change.Kind) || KindOf(change.Kind) == obj.Kind) ? obj : null;
    }

    private static void Apply(GameWorld world, GameObject obj, ScenarioObject change)
    {
        foreach (var (index, value) in change.LocalBooleans) obj.LocalBooleans[index] = value;
        foreach (var (index, value) in change.LocalNumbers) obj.LocalNumbers[index] = value;
        if (change.Position is { Length: >= 2 } at)
        {
            obj.Position = new Vector3(at[0], at[1], obj.Position.Z);
            if (at.Length >= 3) obj.Facing = at[2] * MathF.PI / 180f;
        }
        switch (obj)
        {
            case CreatureObject creature:
                if (change.HitPoints is { } hitPoints) creature.CurrentHitPoints = hitPoints;
                if (change.Faction is { } faction) creature.Faction = faction;
                if (change.DetectMode is { } detectMode) creature.DetectMode = detectMode;
                if (change.MinOneHP is { } minOneHP) creature.MinOneHP = minOneHP;
                if (change.Plot is { } plot) creature.Plot = plot;
                if (change.Inventory is { } carried) Refill(world, creature, creature.Inventory, carried);
                break;
            case PlaceableObject placeable:
                Situated(placeable, change);
                if (change.Faction is { } placeableFaction) placeable.Faction = placeableFaction;
                if (change.Locked is { } placeableLocked) placeable.Locked = placeableLocked;
                if (change.Open is { } placeableOpen) placeable.IsOpen = placeableOpen;
                if (change.Inventory is { } contents) Refill(world, placeable, placeable.Inventory, contents);
                break;
            case DoorObject door:
                Situated(door, change);
                if (change.Faction is { } doorFaction) door.Faction = doorFaction;
                if (change.Locked is { } doorLocked) door.Locked = doorLocked;
                if (change.Open is { } doorOpen && door.IsOpen != doorOpen) door.SetAtOnce(doorOpen ? 1 : 0);
                break;
        }
        if (change.Destroy) world.Destroy(obj);
    }

    private static void Situated(SituatedObject obj, ScenarioObject change)
    {
        if (change.HitPoints is { } hitPoints) obj.CurrentHitPoints = hitPoints;
        if (change.MinOneHP is { } minOneHP) obj.MinOneHP = minOneHP;
        if (change.Plot is { } plot) obj.Plot = plot;
    }

    /// <summary>A listed inventory replaces the object's whole.</summary>
    private static void Refill(GameWorld world, GameObject owner, List<ItemObject> inventory, List<ScenarioItem> items)
    {
        foreach (var item in inventory.ToList()) world.Destroy(item);
        inventory.Clear();
        foreach (var item in items)
            if (item.Create(world) is { } made) ItemRules.AddToInventory(made, owner);
    }
}
