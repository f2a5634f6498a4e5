/*
 * Turns a save slot folder into a Scenario. Plain GFF files in the folder supply globals and party
 * data, while SAVEGAME.sav and the module save nested in it are opened by copying their bytes to a
 * temporary file. ToScenario drives the whole load. Its local ReadItem and ReadItems share
 * itemTemplates, module and warn, and they are passed to AddAreaState so placeable inventories
 * resolve the same way as the party's. Locals and Flag return null when nothing is set, so absent
 * data stays unset in the scenario.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>
/// Reads a stock save into a <see cref="Scenario"/>. The load-list info comes from <c>savenfo.res</c>,
/// the globals from <c>GLOBALVARS.res</c>, and the party, journal, purse and influence from
/// <c>PARTYTABLE.res</c>. <c>SAVEGAME.sav</c> is an ERF that holds <c>repute.fac</c>,
/// <c>inventory.res</c>, the <c>availnpc*.utc</c> companions and <c>&lt;module&gt;.sav</c>, whose
/// <c>module.ifo</c> carries the player and whose <c>.git</c> carries the area's objects.
/// </summary>
public static class OriginalSave
{
    /// <summary>
    /// A file on disk, a resource name looked up in <paramref name="resources"/>, or an archive path
    /// followed by <c>|</c>-separated entries, each read from inside the one before.
    /// </summary>
    public static byte[] ReadPath(string spec, ResourceManager? resources = null)
    {
        // With no bar the spec is one path or resource name. With bars, the first piece is a file
        // on disk and each later piece names an entry inside the bytes from the step before:
        // "slot/SAVEGAME.sav|area.sav|module.ifo" reads the file, takes area.sav out of it, then
        // module.ifo out of that.
        var parts = spec.Split('|');
        if (parts.Length == 1)
        {
            // A real file wins over a resource of the same name. The resource manager is consulted
            // only when one is given and the spec parses as a resource file name.
            if (File.Exists(spec)) return File.ReadAllBytes(spec);
            if (resources != null && ResourceId.TryParseFileName(spec, out var id)) return resources.Read(id);
            throw new FileNotFoundException($"No file or resource '{spec}'.");
        }
        var data = File.ReadAllBytes(parts[0]);
        foreach (var entry in parts.Skip(1))
            data = ReadEntry(data, entry) ?? throw new FileNotFoundException($"No '{entry}' in the archive.");
        return data;
    }

    /// <summary>One entry of an ERF (save or module pack), by <c>name.ext</c> or <c>resref.type</c>.</summary>
    public static byte[]? ReadEntry(byte[] archive, string entry)
    {
        // The name is checked before any disk work, so a malformed name throws here, while a
        // well-formed name that is not in the archive gives null from TryRead.
        if (!ResourceId.TryParseFileName(entry, out var id)) throw new ArgumentException($"Bad resource name '{entry}'.");
        // ErfFile.Open takes a path, so the in-memory archive is written to a temporary file
        // first. Each call writes its own copy, which means a nested read costs one write per
        // level.
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, archive);
            using var erf = ErfFile.Open(path);
            return erf.TryRead(id);
        }
        finally
        {
            // The finally removes the temporary file even when opening or reading throws; the
            // archive is disposed when the try block ends, before this runs.
            File.Delete(path);
        }
    }

    /// <summary>
    /// Lists the resource ids of an in-memory ERF with the same temporary-file round trip.
    /// AddAreaState uses it to find the .git entry, whose name it does not know in advance.
    /// </summary>
    public static List<ResourceId> Entries(byte[] archive)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, archive);
            using var erf = ErfFile.Open(path);
            // The spread copies the ids into a new list before the archive is disposed.
            return [.. erf.Resources];
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <param name="folder">a save slot folder holding <c>savenfo.res</c> and <c>SAVEGAME.sav</c></param>
    /// <param name="partyTemplate">a template for an <c>availnpc</c> slot whose saved creature names none;
    /// without it the creature's tag is used.</param>
    /// <param name="itemTemplates">item templates looked up by tag; without it an item spawns under
    /// its own UTI tag.</param>
    public static Scenario ToScenario(string folder, string game = "K1", Func<int, string?>? partyTemplate = null,
        ItemTemplateIndex? itemTemplates = null, Action<string>? warn = null, TextCodePage? page = null)
    {
        // From here on warn is not null, which the warn! call in ReadItem relies on.
        warn ??= Console.Error.WriteLine;
        var nfo = Gff(PathUtil.FileIn(folder, "savenfo.res"), page);
        // Lowercased so it matches the nested .sav entry name and the module passed to
        // item-template lookups.
        var module = nfo.GetString("LASTMODULE", "").ToLowerInvariant();
        var scenario = new Scenario
        {
            Game = game,
            Module = module,
            Description = $"From the original save '{Path.GetFileName(folder)}': {nfo.GetString("AREANAME", "")}",
        };

        // Booleans are packed eight to a byte, high bit first; only the set ones are carried.
        var vars = Gff(PathUtil.FileIn(folder, "GLOBALVARS.res"), page);
        // Bit i of the packed bytes belongs to the i-th category name. Name 9, for example, is in
        // byte 9/8 = 1 under mask 0x80 >> 1 = 0x40. Names past the end of the byte array read as
        // unset, and false flags are never stored.
        void GlobalFlags(string categories, string values)
        {
            var names = vars.GetList(categories).Select(s => s.GetString("Name", "")).ToList();
            var octets = vars.Get(values, Array.Empty<byte>());
            for (var i = 0; i < names.Count; i++)
                if (i / 8 < octets.Length && (octets[i / 8] & (0x80 >> (i % 8))) != 0)
                    scenario.Globals[names[i]] = System.Text.Json.JsonSerializer.SerializeToElement(true);
        }
        GlobalFlags("CatBoolean", "ValBoolean");
        // Each number takes one byte, matched to its name by position. The loop stops at the
        // shorter of the two lists, and zero values are not stored.
        var ints = vars.GetList("CatNumber").Select(s => s.GetString("Name", "")).ToList();
        var numbers = vars.Get("ValNumber", Array.Empty<byte>());
        for (var i = 0; i < ints.Count && i < numbers.Length; i++)
            if (numbers[i] != 0) scenario.Globals[ints[i]] = System.Text.Json.JsonSerializer.SerializeToElement((int)numbers[i]);
        // String names and values are paired by position, and empty values are not stored.
        var strings = vars.GetList("CatString").Select(s => s.GetString("Name", "")).ToList();
        var values = vars.GetList("ValString").Select(s => s.GetString("String", "")).ToList();
        for (var i = 0; i < strings.Count && i < values.Count; i++)
            if (values[i].Length > 0) scenario.Globals[strings[i]] = System.Text.Json.JsonSerializer.SerializeToElement(values[i]);

        var save = File.ReadAllBytes(PathUtil.FileIn(folder, "SAVEGAME.sav"));
        var pt = Gff(PathUtil.FileIn(folder, "PARTYTABLE.res"), page);
        var avail = pt.GetList("PT_AVAIL_NPCS");
        // The slot index n is the availnpc file number and also the key in Available and Npcs. A
        // slot that is not flagged available, or has no saved creature, adds nothing.
        for (var n = 0; n < avail.Count; n++)
        {
            if (!avail[n].GetBool("PT_NPC_AVAIL", false)) continue;
            var saved = ReadEntry(save, $"availnpc{n}.utc");
            if (saved == null) continue;
            var npc = GffFile.Read(saved, page).Root;
            var world = npc.GetString("TemplateResRef", "");
            // The template comes from TemplateResRef, then from partyTemplate for the slot, then
            // from the creature's Tag.
            if (world.Length == 0) world = (partyTemplate?.Invoke(n)) ?? npc.GetString("Tag", "");
            scenario.Party.Available[n] = world.ToLowerInvariant();
            scenario.Party.Npcs[n] = new ScenarioNpc { MinOneHP = Flag(npc, "Min1HP"), Plot = Flag(npc, "Plot") };
        }
        // Only ids loaded as available above are kept, so a member whose slot was skipped is left
        // out of Members.
        scenario.Party.Members.AddRange(pt.GetList("PT_MEMBERS").Select(m => m.GetInt("PT_MEMBER_ID", 0))
            .Where(scenario.Party.Available.ContainsKey));
        // The first party member that is marked as leader.
        scenario.Party.Leader = pt.GetList("PT_MEMBERS").Where(m => m.GetInt("PT_IS_LEADER", 0) != 0
            && scenario.Party.Members.Contains(m.GetInt("PT_MEMBER_ID", 0))).Select(m => m.GetInt("PT_MEMBER_ID", 0))
            .DefaultIfEmpty(-1).First();
        scenario.SoloMode = pt.GetInt("PT_SOLOMODE", 0) != 0;
        scenario.DisableHealthRegen = SaveGameWriter.ReadDisableRegen(pt, int.MaxValue);
        var influence = new PartyTable();
        influence.LoadInfluence(pt);
        // Companion ids 0 to 11 are checked, and -1 counts as unset. The dictionary is created
        // only when some id has a value, so a save with none leaves Influence null.
        for (var id = 0; id < 12; id++)
            if (influence.GetInfluence(id) != -1)
            {
                scenario.Influence ??= new Dictionary<int, int>();
                scenario.Influence[id] = influence.GetInfluence(id);
            }

        foreach (var entry in pt.GetList("JNL_Entries"))
        {
            // Entries are keyed by plot id, so a repeated id keeps the last state read. A stamp is
            // recorded when either the date or the time field exists, and the missing one becomes
            // 0.
            var tag = entry.GetString("JNL_PlotID", "");
            scenario.Journal[tag] = entry.GetInt("JNL_State", 0);
            if (entry.Contains("JNL_Date") || entry.Contains("JNL_Time"))
                scenario.JournalStamps[tag] = [(uint)entry.GetInteger("JNL_Date", 0), (uint)entry.GetInteger("JNL_Time", 0)];
        }
        // Left untouched when the party table has no sort order.
        if (pt.Contains("JNL_SortOrder")) scenario.JournalSortOrder = pt.GetInt("JNL_SortOrder", 0);

        var fac = ReadEntry(save, "repute.fac");
        // Reputation is filled only when the save holds repute.fac.
        if (fac != null) scenario.Reputation = [.. FactionMatrix.ReadFac(GffFile.Read(fac, page).Root).ToRows()];

        var player = scenario.Player;
        player.Gold = (int)pt.GetInteger("PT_GOLD");
        // Capped at 999999999 before the cast to int, and left untouched when the field is absent.
        if (pt.Contains("PT_ITEM_COMPONEN")) player.Components = (int)Math.Min(pt.GetInteger("PT_ITEM_COMPONEN", 0), 999999999);
        if (pt.Contains("PT_ITEM_CHEMICAL")) player.Chemicals = (int)Math.Min(pt.GetInteger("PT_ITEM_CHEMICAL", 0), 999999999);
        // Party items go through ReadItems, so an item without a template is resolved by tag or
        // dropped with a warning.
        var inventory = ReadEntry(save, "inventory.res");
        if (inventory != null)
            player.Inventory = ReadItems(GffFile.Read(inventory, page).Root.GetList("ItemList"), "the party inventory");

        GffStruct? pc = null;
        // The module's own save is nested inside SAVEGAME.sav, and the player is the first
        // Mod_PlayerList entry of its module.ifo. If any of these is missing, none of the sheet
        // fields below are set.
        var area = ReadEntry(save, $"{module}.sav");
        if (area != null)
        {
            var ifo = ReadEntry(area, "module.ifo");
            if (ifo != null) pc = GffFile.Read(ifo, page).Root.GetList("Mod_PlayerList").FirstOrDefault();
            if (pc != null)
            {
                var cls = pc.GetList("ClassList").FirstOrDefault();
                // Holds only the first class id, as text, or null when there is no class; the full
                // list goes into Classes below.
                player.Class = cls == null ? null : $"{cls.GetInt("Class", 0)}";
                // The saved true appearance is preferred, and Appearance_Type is the fallback.
                player.Appearance = ModuleSave.SavedTrueAppearance(pc) ?? pc.GetInt("Appearance_Type", 0);
                player.Portrait = pc.GetInt("PortraitId", 0);
                player.Gender = pc.GetInt("Gender", 0);
                // Abilities missing from the sheet read as 10.
                player.Abilities = new[] { "Str", "Dex", "Con", "Int", "Wis", "Cha" }.Select(a => pc.GetInt(a, 10)).ToArray();
                var skills = pc.GetList("SkillList");
                // Skills are taken only when exactly eight entries exist; any other count leaves
                // them unset.
                if (skills != null && skills.Count == 8)
                    player.Skills = skills.Select(s => s.GetInt("Rank", 0)).ToArray();
                player.Feats = pc.GetList("FeatList").Select(f => f.GetInt("Feat", 0)).ToList();
                // An absent GoodEvil reads as 50.
                player.Alignment = pc.GetInt("GoodEvil", 50);
                player.SoundSet = pc.GetInt("SoundSetFile", 0);
                player.SkillPoints = pc.GetInt("SkillPoints", 0);
                // `BrAiStyle` is preferred over the older `AIState`.
                player.AiStyle = (ushort)pc.GetInt(pc.Contains("BrAiStyle") ? "BrAiStyle" : "AIState", 0);
                // These three flags are only ever set to true here; a zero field leaves the
                // existing value alone.
                if (pc.GetInt("StealthMode", 0) != 0) player.StealthMode = true;
                if (pc.GetInt("Min1HP", 0) != 0) player.MinOneHP = true;
                if (pc.GetInt("Plot", 0) != 0) player.Plot = true;
                player.Classes = pc.GetList("ClassList").Select(c => new ScenarioClass
                {
                    Class = c.GetInt("Class", 0),
                    Level = c.GetInt("ClassLevel", 0),
                    Powers = c.GetList("KnownList0").Select(s => s.GetInt("Spell", 0)).ToList(),
                }).ToList();
                player.Levels = pc.GetList("LvlStatList").Select(LevelRecord.Read).ToList();
                player.BaseHitPoints = pc.GetInt("HitPoints", 0);
                player.BaseForcePoints = pc.GetInt("ForcePoints", 0);
                if (pc.Contains("BonusForcePoints")) player.BonusForcePoints = pc.GetInt("BonusForcePoints", 0);
                player.HitPoints = pc.GetInt("CurrentHitPoints", 0);
                player.ForcePoints = pc.GetInt("CurrentForce", 0);
                player.PointsRelative = true;
                player.Experience = pc.GetInt("Experience", 0);
                // Collects every ResRef field whose label starts with "Script", keyed by its exact
                // label.
                player.Scripts = pc.Fields.Where(f => f.Type == GffFieldType.ResRef && f.Label.StartsWith("Script", StringComparison.Ordinal))
                    .ToDictionary(f => f.Label, f => (string)f.Value!, StringComparer.Ordinal);
                // Equipped items are keyed by struct type, one bit per slot.
                foreach (var item in pc.GetList("Equip_ItemList"))
                {
                    // StructType has one bit per slot, so Log2 gives the slot index: 0x10 gives
                    // slot 4, and its name is found by value in Scenario.SlotNames. A slot with no
                    // name, or an item that ReadItem drops, is skipped.
                    var slot = BitOperations.Log2(item.StructType);
                    var name = Scenario.SlotNames.FirstOrDefault(kv => kv.Value == slot).Key;
                    if (name == null) continue;
                    var worn = ReadItem(item, $"the player's {name} slot");
                    if (worn != null) player.Equipment[name] = worn;
                }
                // The orientation is stored as a direction vector; the scenario holds degrees.
                var x = pc.GetFloat("XOrientation");
                var y = pc.GetFloat("YOrientation");
                // The vector becomes an angle in radians, which is then turned into degrees, so
                // π/2 becomes 90.
                var theta = GitFile.FacingFromVector(x, y);
                scenario.Position = [pc.GetFloat("XPosition"), pc.GetFloat("YPosition"), theta * 180f / MathF.PI];
            }
        }

        // The same nested module save is read again, this time for area objects. ReadItems is
        // handed over so placeable contents resolve the same way as the player's.
        var savedSave = ReadEntry(save, $"{module}.sav");
        if (savedSave != null) AddAreaState(scenario, savedSave, ReadItems, page);
        return scenario;

        // An item with a TemplateResRef keeps it, and only its module is looked up. Without one
        // the tag is used: with no index the tag becomes the template, and a hit gives both
        // template and module. A miss logs a warning and returns null, so the item is dropped.
        ScenarioItem? ReadItem(GffStruct item, string owner)
        {
            var template = item.GetString("TemplateResRef", "");
            string? itemModule = null;
            if (template.Length == 0)
            {
                var tag = item.GetString("Tag", "");
                if (itemTemplates == null) template = tag;
                else if (itemTemplates.Find(tag, module) is { } hit) { template = hit.Item1; itemModule = hit.Item2; }
                else
                {
                    warn!($"save2scenario: dropped an item in {owner}: tag '{tag}' has no TemplateResRef and no UTI carries it");
                    return null;
                }
            }
            else itemModule = itemTemplates?.Find(template, module)?.Item2;
            var result = ScenarioItem(item, template);
            result.Module = itemModule;
            // The template is looked up in the item's module, or in the save's module when none
            // was found. With no index it is null.
            result.SetChanges(item, itemTemplates?.Template(template, itemModule ?? module));
            return result;
        }

        // OfType drops the null results of items that could not be resolved.
        List<ScenarioItem> ReadItems(IEnumerable<GffStruct> list, string owner)
            => list.Select(i => ReadItem(i, owner)).OfType<ScenarioItem>().ToList();
    }

    /// <summary>
    /// Module-level locals are added under "$module" and area locals under "$area". ExactObjects is
    /// set only once a .git has actually been read.
    /// </summary>
    private static void AddAreaState(Scenario scenario, byte[] moduleSave,
        Func<IEnumerable<GffStruct>, string, List<ScenarioItem>> items, TextCodePage? page)
    {
        var ifo = ReadEntry(moduleSave, "module.ifo");
        if (ifo != null && Locals(GffFile.Read(ifo, page).Root, "$module", null) is { } byModule) scenario.Objects.Add(byModule);
        // When the archive holds several .git entries, only the first is used.
        var git = Entries(moduleSave).Where(e => e.Type == ResourceType.Git).ToList();
        if (git.Count == 0) return;
        var gitBytes = ReadEntry(moduleSave, $"{git[0].ResRef}.git");
        if (gitBytes == null) return;
        var gitFile = GffFile.Read(gitBytes, page).Root;
        if (Locals(gitFile, "$area", null) is { } byArea) scenario.Objects.Add(byArea);
        scenario.ExactObjects = true;
        var properties = gitFile.GetStruct("AreaProperties");
        // Set only when AreaProperties exists and has the field.
        if (properties != null && properties.Contains("RestrictMode")) scenario.RestrictMode = properties.GetInt("RestrictMode", 0);

        // Tags are not unique, so the occurrences are numbered and matched on position.
        var occurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The lists are walked in a fixed order with one counter shared by all four, and tags are
        // compared without case. Three creatures tagged "guard" get Nth 0, 1 and 2, and a door
        // tagged "Guard" after them gets 3.
        foreach (var (listName, kind) in new[] { ("Creature List", "creature"), ("Placeable List", "placeable"),
                                                 ("Door List", "door"), ("TriggerList", "trigger") })
            foreach (var s in gitFile.GetList(listName))
            {
                var tag = s.GetString("Tag", "");
                occurrences.TryGetValue(tag, out var occurrence);
                occurrences[tag] = occurrence + 1;
                // Every GIT entry adds an object even when it has no locals. Triggers carry only
                // tag, kind, Nth and any locals.
                var change = Locals(s, tag, kind) ?? new ScenarioObject { Tag = tag, Kind = kind };
                change.Nth = occurrence;
                switch (kind)
                {
                    case "creature":
                        // The facing is converted to degrees as for the player. HitPointsRelative
                        // and DetectMode = 1 are set on every creature.
                        change.Position = [s.GetFloat("XPosition"), s.GetFloat("YPosition"),
                            GitFile.FacingFromVector(s.GetFloat("XOrientation"), s.GetFloat("YOrientation")) * 180f / MathF.PI];
                        change.HitPoints = s.GetInt("CurrentHitPoints", 0);
                        change.HitPointsRelative = true;
                        change.DetectMode = 1;
                        change.MinOneHP = Flag(s, "Min1HP");
                        change.Plot = Flag(s, "Plot");
                        break;
                    case "placeable":
                        change.Locked = s.GetBool("Locked", false);
                        change.Open = s.GetBool("Open", false);
                        // Contents are read only when HasInventory is true; otherwise Inventory is
                        // left untouched.
                        if (s.GetBool("HasInventory", false))
                            change.Inventory = items(s.GetList("ItemList"), $"placeable {tag}");
                        DoorOrPlaceableHitPoints(change, s);
                        break;
                    case "door":
                        change.Locked = s.GetBool("Locked", false);
                        // Any nonzero OpenState counts as open.
                        change.Open = s.GetInt("OpenState", 0) != 0;
                        DoorOrPlaceableHitPoints(change, s);
                        break;
                }
                scenario.Objects.Add(change);
            }
    }
    /// <summary>
    /// Shared by doors and placeables. CurrentHP is copied only when present, and Plot and Min1HP
    /// become null when absent.
    /// </summary>
    private static void DoorOrPlaceableHitPoints(ScenarioObject change, GffStruct s)
    {
        if (s.Contains("CurrentHP")) change.HitPoints = s.GetInt("CurrentHP", 0);
        change.Plot = Flag(s, "Plot");
        change.MinOneHP = Flag(s, "Min1HP");
    }
    /// <summary>An object's <c>SWVarTable</c> locals, or null when none of them is set.</summary>
    private static ScenarioObject? Locals(GffStruct s, string tag, string? kind)
    {
        // Without an SWVarTable the object has no locals and null is returned.
        var table = s.GetStruct("SWVarTable");
        if (table == null) return null;
        var result = new ScenarioObject { Tag = tag, Kind = kind };
        var bits = table.GetList("BitArray");
        // Each BitArray entry holds 32 booleans, lowest bit first, unlike the high-bit-first
        // globals: bit 3 of entry 1 is boolean 35.
        for (var i = 0; i < bits.Count; i++)
        {
            var flags = bits[i].GetInteger("Variable", 0);
            for (var r = 0; r < 32; r++)
                if ((flags & (1L << r)) != 0) result.LocalBooleans[i * 32 + r] = true;
        }
        // ByteArray entries map one to one onto number indexes, and zeros are not stored.
        var bytes = table.GetList("ByteArray");
        for (var i = 0; i < bytes.Count; i++)
        {
            var v = bytes[i].GetInt("Variable", 0);
            if (v != 0) result.LocalNumbers[i] = v;
        }
        // Null when nothing is set, so AddAreaState adds no module or area entry and uses a bare
        // object for GIT entries.
        return result.LocalBooleans.Count + result.LocalNumbers.Count > 0 ? result : null;
    }

    /// <summary>
    /// The template is lowercased, and the stack is at least 1, so a zero or negative StackSize
    /// becomes 1. Stolen stays null when the field is absent.
    /// </summary>
    private static ScenarioItem ScenarioItem(GffStruct item, string template) => new()
    {
        Template = template.ToLowerInvariant(),
        Stack = Math.Max(1, item.GetInt("StackSize", 1)),
        Dropable = item.GetInt("Dropable", 0) != 0,
        Stolen = item.Contains("Stolen") ? item.GetBool("Stolen", false) : null,
    };

    /// <summary>
    /// Three-state: null when the field is absent, otherwise whether it is nonzero.
    /// </summary>
    private static bool? Flag(GffStruct creature, string field) => creature.Contains(field) ? creature.GetInt(field, 0) != 0 : null;

    /// <summary>
    /// Reads the whole file, so a missing file throws.
    /// </summary>
    private static GffStruct Gff(string path, TextCodePage? page) => GffFile.Read(File.ReadAllBytes(path), page).Root;
}
