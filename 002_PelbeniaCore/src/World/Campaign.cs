/*
 * Holds one campaign's state in memory between the running world and save files. That state covers
 * globals, party, journal, factions, per-module saved states, player and NPC snapshots, party
 * items, hint counters, puppets and played time. FromSave builds a Campaign from a loaded
 * SaveGame, runs version-gated repairs while collecting notes, and leaves a SaveLoadPlan in
 * PendingLoad for the code that applies the load. Capture copies live GameWorld state back in, and
 * StoreModule serializes the module being left into ModuleStates. Played time is a stored total
 * plus an open session start, measured against the shared static PlayedClock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Ui;
namespace Pelbenia.Core.World;
public sealed class Campaign
{
    /// <summary>
    /// Both labels are used for reading and writing the same side-deck entry, so ReadForfeitState
    /// and WriteForfeitState stay in step.
    /// </summary>
    public const string ForfeitViolationLabel = "FORFEITVIOL";
    public const string ForfeitConditionsLabel = "FORFEITCONDS";

    /// <summary>
    /// Game data given at construction; it feeds globals, the journal, the lazily built faction
    /// matrix, module-save rules, TLK lookups and the TSL checks.
    /// </summary>
    private readonly GameData _data;

    // The violation note and the count, pinned to the last side-deck entry
    internal void ReadForfeitState(GffStruct partyTable, GameKind game)
    {
        // Only TSL saves carry these fields; for other games both properties keep whatever they
        // already held.
        if (game != GameKind.TSL) return;
        var side = partyTable.GetList("PT_PAZSIDELIST");
        if (side is null || side.Count == 0) return;
        // The index is min(count, 10) - 1: with 3 entries it reads index 2, with 14 entries index
        // 9.
        var card = side[Math.Min(side.Count, 10) - 1];
        LastForfeitViolation = card.GetInt(ForfeitViolationLabel);
        ForfeitConditions = card.GetInt(ForfeitConditionsLabel);
    }
    internal void WriteForfeitState(GffList sideDeck, GameKind game)
    {
        // Writes onto the final struct of the given list, so call it after the side-deck list is
        // fully built; an empty list or a non-TSL game writes nothing.
        if (game != GameKind.TSL || sideDeck.Count == 0) return;
        sideDeck[^1].Set(ForfeitViolationLabel, GffFieldType.Int, LastForfeitViolation)
                    .Set(ForfeitConditionsLabel, GffFieldType.Int, ForfeitConditions);
    }
    public int ForfeitConditions { get; set; }

    public int LastForfeitViolation { get; set; }

    /// <summary>
    /// ModuleStates and AreaFog compare keys case-insensitively, so resrefs differing only in case
    /// share one entry. StoryHintCounters has ten slots for the STORYHINT0..9 keys read in
    /// FromSave. AvailablePuppets starts with one (0, 1) pair per puppet slot. NextEffectId starts
    /// at 1.
    /// </summary>
    public Campaign(GameData data)
    {
        _data = data;
        Globals = new GlobalVariables(_data);
        Party = new PartyTable(_data.Install.Game);
        Journal = new QuestJournal(_data);
        CustomTokens = [];
        TutorialsShown = [];
        StoryHintCounters = new byte[10];
        ModuleStates = new(StringComparer.OrdinalIgnoreCase);
        Menu = new InGameMenuState();
        PartyInventory = [];
        Npcs = [];
        AreaFog = new(StringComparer.OrdinalIgnoreCase);
        NextEffectId = 1;
        PcName = "";
        CampaignId = SaveCampaign.NewId();
        SwoopTimes = new uint[3];
        Puppets = [];
        AvailablePuppets = [(0, 1), (0, 1), (0, 1)];
        PuppetFiles = [];
    }
    public int LastPazaakResult { get; set; }

    public GlobalVariables Globals { get; }

    public PartyTable Party { get; }

    public QuestJournal Journal { get; }

    public FactionMatrix FactionMatrix
    {
        // Built from game data on first read unless FromSave or a caller has already set one, for
        // example from the save's repute file.
        get => _factions ??= new FactionMatrix(_data);
        set => _factions = value;
    }
    private FactionMatrix? _factions;

    public Dictionary<int, string> CustomTokens { get; }

    /// <summary>
    /// Holds tutorial indexes decoded from the PT_TUT_WND_SHOWN bit field in FromSave.
    /// </summary>
    public HashSet<int> TutorialsShown { get; }

    public byte GamePlayHintCounter { get; set; }

    public byte StoryHintCounter { get; set; }

    public byte[] StoryHintCounters { get; }

    public Dictionary<string, ModuleState> ModuleStates { get; }
    /// <summary>
    /// Writes the module being left only when ModuleSave includes it; a null Write result leaves
    /// any earlier state untouched. If the target module names a delete group, every stored module
    /// in that group is then removed, which can include the one just written. Returns the new state
    /// only if it survived both steps. Example: leaving "a" for "b" with both in group G writes
    /// "a", then removes it, and returns null.
    /// </summary>
    public ModuleState? StoreModule(GameWorld world, string module, string target)
    {
        ModuleState? keptState = null;
        if (ModuleSave.IncludeInSave(_data, module))
        {
            var state = ModuleSave.Write(world, module);
            if (state is not null) ModuleStates[module] = keptState = state;
        }
        var group = ModuleSave.DeleteGroupOnEnter(_data, target);
        if (group is not null)
        {
            // The keys are copied first because entries are removed from the dictionary inside the
            // loop.
            foreach (var name in ModuleStates.Keys.ToList())
            {
                if (!string.Equals(ModuleSave.SaveGroup(_data, name), group,
                    StringComparison.OrdinalIgnoreCase)) continue;
                ModuleStates.Remove(name);
                if (ReferenceEquals(name, module)) keptState = null;
            }
        }
        // Returns null when nothing was written or the written state was removed again.
        return keptState is not null && ModuleStates.ContainsValue(keptState)
            ? keptState : null;
    }
    public InventoryFilter? InventoryFilter { get; set; }

    public InGameMenuState Menu { get; }

    public List<ItemState> PartyInventory { get; }

    public CreatureState? Player { get; set; }
    public uint? PlayerRecordId { get; set; }

    public GffStruct? SwappedOutPlayer { get; set; }

    public Dictionary<int, CreatureState> Npcs { get; }

    public Dictionary<string, AreaFogState> AreaFog { get; }

    public double Clock { get; set; }

    public CalendarSnapshot? TimeSnapshot { get; set; }

    public long NextEffectId { get; set; }

    /// <summary>
    /// Takes the campaign clock, a calendar snapshot and the current area's fog map, keyed by the
    /// area's template resref.
    /// </summary>
    public void Capture(GameWorld world)
    {
        Clock = world.CampaignTime;
        TimeSnapshot = world.ModuleClock.Snapshot(ModuleClock.WorldMs(world.Time));
        if (world.Map is { } map && world.Area?.TemplateResRef is { Length: > 0 } template)
            AreaFog[world.Area.TemplateResRef] = map.Save();
        // PlayerRecordId is taken even for a destroyed player, but the Player snapshot below only
        // for a living one, so a destroyed player leaves the previous snapshot in place.
        if (world.Player is { } recorded) PlayerRecordId = recorded.Id;
        if (world.Player is { Destroyed: false } player)
        {
            Player = CreatureState.Of(player);
            // While an NPC controls the party, the player's own save entry is rebuilt here and its
            // gold, components and chemicals copied separately; the second-set entries are added
            // for non-TSL games only.
            if (Party.PlayerSwappedOut)
            {
                Player.Source = ModuleSave.PlayerEntry(world, player);
                if (!world.IsTsl) ModuleSave.AddSecondSetEntries(world, player, Player.Source);
                Player.Gold = player.Gold;
                Player.Components = player.Components;
                Player.Chemicals = player.Chemicals;
            }
        }
        // Party items are rebuilt from scratch on every capture rather than merged.
        PartyInventory.Clear();
        PartyInventory.AddRange(InventoryRules.PartyItems(world).Select(ItemState.Of));
        NextEffectId = world.NextEffectId;
        // NPC actions are cleared before the 32 NPC slots below are snapshotted.
        world.ClearNpcActionsForTransition();
        // Empty slots are skipped and keep any earlier Npcs entry. Party members and the
        // controlled NPC get a party-member entry, others a party-NPC entry, each with the party
        // entry's JoiningXP or 0.
        for (var slot = 0; slot < 32; slot++)
        {
            if (world.NpcObject(slot) is not { } npc) continue;
            var state = CreatureState.Of(npc);
            var entry = Party.EntryOf(slot);
            if (entry is not null) state.Template = entry.TemplateResRef;
            state.Source = Party.Members.Contains(slot) || slot == Party.ControlledNpc
                ? ModuleSave.PartyMemberEntry(world, npc, entry?.JoiningXP ?? 0)
                : ModuleSave.PartyNpcEntry(world, npc, entry?.JoiningXP ?? 0);
            Npcs[slot] = state;
        }
        world.SaveAllPupStates(true);
    }

    public string PcName { get; set; }

    public string CampaignId { get; set; }
    public int LastAutosavePlayedSeconds { get; set; }
    public int LastSaveScreenSlot { get; set; }
    public void MarkCheatUsed() => CheatUsed = 1;
    public byte CheatUsed { get; set; }

    public uint[] SwoopTimes { get; }

    public int KeepStealthInDialog { get; set; }
    public const int MaxPartyPuppets = 2;
    public const int PuppetSlots = 3;
    public const int FollowLeaderActionId = 61;

    public List<int> Puppets { get; }

    public (byte Control, byte AI)[] AvailablePuppets { get; }

    public SortedDictionary<int, GffStruct> PuppetFiles { get; }
    /// <summary>
    /// TSL only, and only while PcName is still empty, so the first filled name sticks. A
    /// swapped-out player's name comes from the stored struct resolved through the TLK; otherwise
    /// it uses the creature's name parts or its plain name.
    /// </summary>
    public void FillPcName(CreatureObject player)
    {
        if (!_data.IsTsl || PcName.Length > 0) return;
        if (Party.PlayerSwappedOut && SwappedOutPlayer is { } swapped)
            PcName = JoinName(swapped.GetLocString("FirstName")?.Resolve(_data.Tlk) ?? "",
                swapped.GetLocString("LastName")?.Resolve(_data.Tlk) ?? "");
        else if (player.NameParts is var (first, last))
            PcName = JoinName(first, last);
        else PcName = player.Name;
    }
    /// <summary>
    /// Example: ("Jo", "Kel") gives "Jo Kel"; ("Jo", "") gives "Jo" with no trailing space.
    /// </summary>
    public static string JoinName(string first, string last)
    {
        return last.Length > 0 ? $"{first} {last}" : first;
    }

    public SaveLoadPlan? PendingLoad { get; set; }
    /// <summary>
    /// Seconds from the Stopwatch timestamp; it is static and settable, so every campaign reads the
    /// same clock.
    /// </summary>
    public static Func<double> PlayedClock { get; set; } =
        static () => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    /// <summary>
    /// Stored seconds plus time since the session start, with a negative gap counted as 0, then
    /// rounded and clamped to the uint range. Example: stored 100, start 50.0, clock 62.6 gives
    /// 112.6, which rounds to 113. The setter changes only the stored part, so an open session
    /// keeps adding its elapsed time on top.
    /// </summary>
    public uint PlayedSeconds
    {
        get => PlayedSessionStart is { } started
            ? (uint)Math.Clamp(Math.Round(StoredPlayedSeconds + Math.Max(0.0, PlayedClock() - started)), 0.0, uint.MaxValue)
            : StoredPlayedSeconds;
        set => StoredPlayedSeconds = value;
    }
    public uint StoredPlayedSeconds { get; set; }
    public double? PlayedSessionStart { get; set; }
    public void StartPlayedSession(double? at = null) => PlayedSessionStart = at ?? PlayedClock();
    /// <summary>
    /// Folds the elapsed time into the stored total and restarts the open session at the current
    /// clock, so later reads do not count the same seconds twice. Continuing the example, stored
    /// becomes 113 and the start becomes 62.6.
    /// </summary>
    public uint FoldPlayedTime()
    {
        StoredPlayedSeconds = PlayedSeconds;
        if (PlayedSessionStart is not null) PlayedSessionStart = PlayedClock();
        return StoredPlayedSeconds;
    }

    /// <summary>
    /// The controlled slot and the player creature are checked before any state is built, and an
    /// InvalidDataException is thrown on failure. Repairs add text to notes, which end up in
    /// PendingLoad.Notes.
    /// </summary>
    public static Campaign FromSave(GameData data, SaveGame save)
    {
        var controlled = save.PartyTable.GetInt("PT_CONTROLLED_NP", -1);
        if (controlled is not -1 and (< 0 or >= 32))
            throw new InvalidDataException(
                $"The save's controlled NPC slot {controlled} (PT_CONTROLLED_NP) is outside 0..31.");
        var player = save.PlayerCreature
            ?? throw new InvalidDataException("The save has no player (Mod_PlayerList of " + save.LastModule + ").");

        var campaign = new Campaign(data) { CampaignId = SaveCampaign.Read(save.Info) };
        var notes = new List<string>();
        var partyTable = save.PartyTable;
        campaign.Party.ControlledNpc = controlled;
        campaign.SwappedOutPlayer = save.SwappedOutPlayer;
        if (controlled != -1 && campaign.SwappedOutPlayer is null)
            notes.Add(
                $"NPC slot {controlled} is the player (PT_CONTROLLED_NP) but the save has no pc.utc: switching back is impossible");
        var sav = save.Gff("pelbenia", ResourceType.Res);
        // A save without the pelbenia resource counts as the newest version, so none of the
        // version-gated repairs run on it.
        var saveVersion = sav?.GetInt("Version") ?? int.MaxValue;
        // The upgrade-level repair runs only for TSL saves below version 5. Item counts from the
        // creatures and the inventory add up in repairedItems and produce one party note at the
        // end.
        var repairUpgrades = saveVersion < 5 && data.IsTsl;
        var repairedItems = 0;
        if (repairUpgrades)
        {
            repairedItems += StaleUpgradeLevelRepair.Repair(data, player);
            if (campaign.SwappedOutPlayer is { } swapped)
                repairedItems += StaleUpgradeLevelRepair.Repair(data, swapped);
        }
        var unlockedWeapons = new List<(string CreatureTag, GffStruct Item)>();
        // Collects weapons taken out of locked slots along with their creature's tag; they are
        // appended to the party items further down. It runs on the player, the swapped-out player
        // and each saved NPC.
        void repair(GffStruct creature)
        {
            foreach (var locked in LockedWeaponSlotRepair.Repair(data, creature))
                unlockedWeapons.Add((creature.GetString("Tag"), locked));
        }
        repair(player);
        if (campaign.SwappedOutPlayer is { } pcSlot) repair(pcSlot);

        ReadGlobals(campaign.Globals, save.Globals);
        // The repair targets the swapped-out player struct when an NPC is in control and that
        // struct exists, and the loaded player creature otherwise.
        if (MissedForceChainRepair.Repair(
                campaign.Globals,
                (controlled != -1 ? campaign.SwappedOutPlayer : null) ?? player))
        {
            notes.Add(
                "the main character gets Force Chain (205): Kreia joined without it");
        }

        var party = campaign.Party;
        var available = partyTable.GetList("PT_AVAIL_NPCS");

        // The template is the lowercased TemplateResRef, or the Tag when that is empty. Slots past
        // PT_AVAIL_NPCS or flagged unavailable get only an Npcs entry. Available slots also get a
        // PartyNpc, which counts as selectable unless PT_NPC_SELECT is 0.
        for (var slot = 0; slot < 32; slot++)
        {
            if (save.AvailableNpc(slot) is not { } saved) continue;
            if (repairUpgrades) repairedItems += StaleUpgradeLevelRepair.Repair(data, saved);
            repair(saved);
            var template = (saved.GetString("TemplateResRef")
                switch { { Length: > 0 } value => value, _ => saved.GetString("Tag") }).ToLowerInvariant();
            if (slot >= available.Count || available[slot].GetInt("PT_NPC_AVAIL") == 0)
            {
                campaign.Npcs[slot] = new CreatureState { Template = template, Tag = saved.GetString("Tag"), Source = saved };
                continue;
            }
            party.Available[slot] = new PartyNpc(slot, template)
            {
                Selectable = available[slot].GetInt("PT_NPC_SELECT", 1) != 0,
                JoiningXP = saved.GetInt("JoiningXP"),
            };
            campaign.Npcs[slot] = new CreatureState
            { Template = template, Tag = saved.GetString("Tag"), Source = saved };
        }

        var partyLeader = -1;
        // At most two members are taken and repeated ids are skipped. In non-TSL games, an id that
        // is not available but has saved NPC data is kept as a cleared member with its template
        // and JoiningXP. The last flagged leader wins.
        foreach (var memberSlot in partyTable.GetList("PT_MEMBERS"))
        {
            var id = memberSlot.GetInt("PT_MEMBER_ID");
            var k1Cleared = !party.Available.ContainsKey(id) && !data.IsTsl && campaign.Npcs.ContainsKey(id);
            if (!party.Available.ContainsKey(id) && !k1Cleared) continue;
            if (party.Members.Count >= 2 || party.Members.Contains(id)) continue;
            if (k1Cleared)
                party.ClearedMembers[id] = new PartyNpc(id, campaign.Npcs[id].Template)
                { JoiningXP = campaign.Npcs[id].Source?.GetInt("JoiningXP") ?? 0 };
            party.Members.Add(id);
            if (memberSlot.GetInt("PT_IS_LEADER") != 0) partyLeader = id;
        }

        party.SoloMode = partyTable.GetInt("PT_SOLOMODE") != 0;
        campaign.CheatUsed = (byte)partyTable.GetInt("PT_CHEAT_USED");

        GffStruct? tslPazaak = null;
        // The returned struct is the StatusSummary fallback in PendingLoad.
        if (data.IsTsl)
            tslPazaak = SaveGameWriter.ReadTslPartyTable(
                campaign, partyTable, save, data.TryGet2DA("baseitems")?.RowCount ?? 0);
        party.LoadInfluence(partyTable);
        party.XpPool = partyTable.GetInt("PT_XP_POOL");
        party.AiStyle = partyTable.GetInt("PT_AISTATE");
        var pazaak = partyTable.GetList("PT_PAZAAKCARDS");
        // Only as many counts as PazaakCards holds are read; a count field of any type other than
        // Int reads as 0.
        for (var card = 0; card < Math.Min(pazaak.Count, party.PazaakCards.Length); card++)
        {
            var count = pazaak[card].GetField("PT_PAZAAKCOUNT");
            party.PazaakCards[card] = count is { Type: GffFieldType.Int }
                ? pazaak[card].GetInt("PT_PAZAAKCOUNT")
                : 0;
        }
        var sideList = partyTable.GetList("PT_PAZSIDELIST");
        // The first ten side-deck entries are read, and an entry without a card reads as -1.
        for (var slot = 0; slot < Math.Min(sideList.Count, 10); slot++)
            party.SideDeck[slot] = sideList[slot].GetInt("PT_PAZSIDECARD", -1);
        campaign.ReadForfeitState(partyTable, data.Install.Game);
        if (save.PartyTable.GetStruct("GlxyMap") is { } map)
            party.LoadGalaxyMap(
                (uint)map.GetInteger("GlxyMapNumPnts"), (uint)map.GetInteger("GlxyMapPlntMsk"),
                map.GetInt("GlxyMapSelPnt", -1));
        party.FollowState = partyTable.GetInt("PT_FOLLOWSTATE");
        party.LastGuiPanel = partyTable.GetInt("PT_LAST_GUI_PNL");
        // Multipliers are written into the shared game data by row index. A value of 1 removes the
        // override, and rows past the list's end are not touched.
        foreach (var (entry, row) in partyTable.GetList("PT_COST_MULT_LIS").Select((value, index) => (value, index)))
        {
            var value = entry.GetFloat("PT_COST_MULT_VAL", 1f);
            if (value != 1f) data.BaseItemCostMultipliers[row] = value;
            else data.BaseItemCostMultipliers.Remove(row);
        }
        // Bits are read least-significant first: byte 0 bit 0 is tutorial 0, and byte 1 holding
        // 0x04 marks tutorial 10.
        var tut = partyTable.Get("PT_TUT_WND_SHOWN", Array.Empty<byte>());
        for (var index = 0; index < tut.Length * 8; index++)
            if ((tut[index / 8] & (1 << (index % 8))) != 0) campaign.TutorialsShown.Add(index);
        // Falls back to minutes times 60, so 90 minutes gives 5400 seconds; the setter fills only
        // the stored total and opens no session.
        campaign.PlayedSeconds = (uint)partyTable.GetInteger(
            "PT_PLAYEDSECONDS", partyTable.GetInteger("PT_PLAYEDMINUTES") * 60);
        campaign.LastAutosavePlayedSeconds = Autosave.LastAutosaveOnLoad(
            save, campaign.PlayedSeconds, data.Tlk, data.Install.Game);

        foreach (var entry in partyTable.GetList("JNL_Entries"))
            campaign.Journal.Load(
                entry.GetString("JNL_PlotID"), entry.GetInt("JNL_State"),
                new JournalStamp((uint)entry.GetInteger("JNL_Date"), (uint)entry.GetInteger("JNL_Time")));
        // Only the low two bits are kept, so the sort value is always 0..3.
        campaign.Journal.SortOrder = (JournalSort)(partyTable.GetInt("JNL_SortOrder") & 3);

        // Each repair is gated on its own version threshold, so an older save runs every repair
        // newer than it.
        var healStaleStatic = saveVersion < 2;
        var healStaleHitPoints = saveVersion < 3;
        if (saveVersion < 4 && StalePazaakCardsRepair.Repair(party.PazaakCards))
            notes.Add($"party: the base pazaak cards (2 x +1..+5) added (a Pelbenia save from before pazaak)");

        // When the module matches LastModule case-insensitively, LastModule's spelling is used for
        // notes and state names. The repairs are chained, each taking the previous output. A
        // throwaway probe counts queued events and objects with action lists. The stored state is
        // built separately from the same payload and keyed by the module's own resref.
        foreach (var module in save.ModuleSaves)
        {
            var resRef = module.ResRef.Equals(save.LastModule, StringComparison.OrdinalIgnoreCase)
                ? save.LastModule
                : module.ResRef;
            var payload = module.Data;
            if (healStaleStatic)
            {
                payload = StaleStaticRepair.Repair(data, resRef, payload, out var repaired);
                if (repaired > 0)
                    notes.Add($"{resRef}: {repaired} placeables' stale Static cleared (a Pelbenia save from before 616d638d)");
            }
            if (healStaleHitPoints)
            {
                payload = StaleHitPointsRepair.Repair(payload, out var repaired);
                if (repaired > 0)
                    notes.Add($"{resRef}: {repaired} doors' and placeables' CurrentHP clamped to HP (a Pelbenia save from before door hit points)");
            }
            if (repairUpgrades)
            {
                payload = StaleUpgradeLevelRepair.Repair(data, payload, out var repaired);
                if (repaired > 0)
                    notes.Add($"{resRef}: {repaired} items' UpgradeLevel taken from their UTI (a Pelbenia save from before b23f9493)");
            }
            var probe = new ModuleState(resRef, payload) { Page = data.TextPage };
            var pendingEvents = probe.Ifo.Root.GetList("EventQueue").Count;
            var state = new ModuleState(resRef, payload) { PendingEvents = pendingEvents, Page = data.TextPage };
            campaign.ModuleStates[module.ResRef] = state;
            var scripted = ModuleSave.ListOrder.Sum(list =>
                probe.Git.Root.GetList(list).Count(o => o.GetList("ActionList").Count > 0));
            // Only modules other than the one being loaded get this note, and only when they carry
            // queued work.
            if (!resRef.Equals(save.LastModule, StringComparison.OrdinalIgnoreCase)
                && (pendingEvents > 0 || scripted > 0))
                notes.Add($"{resRef}: {pendingEvents} pending events and {scripted} objects' action lists kept in its .sav for a revisit");
        }

        // Without a repute.fac, the matrix stays unset and is built from game data on first read.
        if (save.Gff("repute", ResourceType.Fac) is { } fac)
            campaign.FactionMatrix = FactionMatrix.ReadFac(fac, data.TryGet2DA("repute"));
        campaign.GamePlayHintCounter = (byte)save.Info.GetInt("GAMEPLAYHINT");
        campaign.StoryHintCounter = (byte)save.Info.GetInt("STORYHINT");
        // A missing STORYHINTn key keeps the counter's current value, which is 0 on a fresh
        // campaign.
        for (var counter = 0; counter < 10; counter++)
            campaign.StoryHintCounters[counter] = (byte)(save.Info.GetInt(
                $"STORYHINT{counter}",
                campaign.StoryHintCounters[counter]));

        if (save.Gff("inventory", ResourceType.Res) is { } items)
        {
            // The repair runs on the inventory struct before its items are converted, so the
            // converted items carry repaired values.
            if (repairUpgrades) repairedItems += StaleUpgradeLevelRepair.Repair(data, items);
            campaign.PartyInventory.AddRange(items.GetList("ItemList").Select(ItemState.FromSaved));
        }
        foreach (var (tag, weapon) in unlockedWeapons)
        {
            campaign.PartyInventory.Add(ItemState.FromSaved(weapon));
            notes.Add($"{tag}: {weapon.GetString("Tag")} taken out of a weapon slot its appearance locks, into the party's items (a Pelbenia save from before the lock)");
        }
        if (repairedItems > 0)
            notes.Add($"party: {repairedItems} items' UpgradeLevel taken from their UTI (a Pelbenia save from before b23f9493)");

        // SourceId is kept only for normal saves that store an ObjectId. Components and chemicals
        // are capped at 999,999,999 before the int cast. The name is the first substring of
        // FirstName, or empty.
        var appearance = AreaPopulator.Merge(null, player);
        var normal = save.Kind == SaveKind.Normal;
        campaign.Player = new CreatureState
        {
            Source = appearance,
            SourceId = normal && player.Contains("ObjectId") ? (uint)player.GetInteger("ObjectId") : null,
            Gold = (int)partyTable.GetInteger("PT_GOLD"),
            Components = (int)Math.Min(partyTable.GetInteger("PT_ITEM_COMPONEN"), 999_999_999),
            Chemicals = (int)Math.Min(partyTable.GetInteger("PT_ITEM_CHEMICAL"), 999_999_999),
            Name = player.GetLocString("FirstName")?.Substrings.Values.FirstOrDefault() ?? "",
        };
        party.KeepSoloOnPlacement = normal;
        // For non-normal saves the leader slot goes straight into the party; normal saves carry it
        // only in the load plan.
        if (!normal)
        {
            party.LeaderSlot = partyLeader;
        }

        var parameters = save.Info.GetStruct("AUTOSAVEPARAMS");

        // The lookup is case-insensitive, so LastModule finds its state whatever the spelling.
        var lastState = campaign.ModuleStates.TryGetValue(save.LastModule, out var loaded) ? loaded : null;
        var ifo = lastState?.Ifo.Root;
        // Non-normal saves with AUTOSAVEPARAMS use its TIME_* fields; otherwise the last module's
        // IFO start time is used. If neither exists, TimeSnapshot stays null.
        if (!normal && parameters is { } areaTransitionParams)
            campaign.TimeSnapshot = new CalendarSnapshot(
                (int)areaTransitionParams.GetInteger("TIME_YEAR"),
                areaTransitionParams.GetInt("TIME_MONTH"), areaTransitionParams.GetInt("TIME_DAY"),
                areaTransitionParams.GetInt("TIME_HOUR"), areaTransitionParams.GetInt("TIME_MINUTE"),
                areaTransitionParams.GetInt("TIME_SECOND"), areaTransitionParams.GetInt("TIME_MILLISECOND"));
        else if (ifo is not null)
            campaign.TimeSnapshot = new CalendarSnapshot(
                (int)ifo.GetInteger("Mod_StartYear"), ifo.GetInt("Mod_StartMonth"),
                ifo.GetInt("Mod_StartDay"), ifo.GetInt("Mod_StartHour"), ifo.GetInt("Mod_StartMinute"),
                ifo.GetInt("Mod_StartSecond"), ifo.GetInt("Mod_StartMiliSec"));
        // Only a finite, non-negative stored clock is accepted; NaN, infinity, negative or missing
        // values give 0.
        campaign.Clock = save.PelbeniaData?.Get<double>("CampaignClock", 0d) is
            { } stored and ( >= 0 and < double.PositiveInfinity) ? stored : 0;
        // Movies come from MOVIE1..MOVIE6 with empty names dropped. StatusSummary prefers the
        // autosave parameters over the TSL party-table struct.
        campaign.PendingLoad = new SaveLoadPlan
        {
            Kind = save.Kind,
            Module = save.LastModule,
            LeaderSlot = partyLeader,
            StartWaypoint = parameters?.GetString("STARTWAYPOINT") ?? "",
            Movies = Enumerable.Range(1, 6)
                .Select(index => parameters?.GetString($"MOVIE{index}") ?? "")
                .Where(value => value.Length > 0).ToList(),
            LoadMusic = parameters?.GetString("LOADMUSIC") ?? "",
            StatusSummary = parameters?.GetStruct("STATUSSUMMARY") ?? tslPazaak,
            DialogLocks = SaveGameWriter.ReadDialogLocks(save.PelbeniaData),
        };
        campaign.PendingLoad.Notes.AddRange(notes);
        // Feedback and dialog messages are copied in saved order; a nonzero colour field sets the
        // flag.
        foreach (var entry in partyTable.GetList("PT_FB_MSG_LIST"))
            campaign.PendingLoad.FeedbackMessages.Add(new FeedbackMessage(
                entry.GetString("PT_FB_MSG_MSG"), (uint)entry.GetInteger("PT_FB_MSG_TYPE", 128),
                entry.GetInt("PT_FB_MSG_COLOR") != 0, false));
        foreach (var entry in partyTable.GetList("PT_DLG_MSG_LIST"))
            campaign.PendingLoad.DialogMessages.Add(new DialogMessage(
                entry.GetString("PT_DLG_MSG_MSG"), entry.GetString("PT_DLG_MSG_SPKR")));
        // TSL stores combat messages in the party table; other games read them, and the feedback
        // view, from the Pelbenia data.
        if (data.IsTsl)
            foreach (var entry in partyTable.GetList("PT_COM_MSG_LIST"))
                campaign.PendingLoad.CombatMessages.Add(new FeedbackMessage(
                    entry.GetString("PT_COM_MSG_MSG"), (uint)entry.GetInteger("PT_COM_MSG_TYPE", 268435456),
                    entry.GetInt("PT_COM_MSG_COOR") != 0, true));
        else if (SaveGameWriter.ReadMessageList(
                     save.PelbeniaData, "CombatView", true) is { } combat)
        {
            // For non-TSL games the feedback view is read only when a combat list was found.
            campaign.PendingLoad.CombatMessages.AddRange(combat);
            campaign.PendingLoad.FeedbackView = SaveGameWriter.ReadMessageList(
                save.PelbeniaData, "FeedbackView", false);
        }

        return campaign;
    }

    /// <summary>
    /// Each category pairs its label list with its value store by index and stops at whichever runs
    /// out first, so extra labels or values are ignored.
    /// </summary>
    public static void ReadGlobals(GlobalVariables globals, GffStruct gvt)
    {
        var booleanLabels = gvt.GetList("CatBoolean");
        var booleans = gvt.Get<byte[]>("ValBoolean", []);
        // Booleans are packed most-significant bit first: index 0 is 0x80 of byte 0, and index 9
        // is 0x40 of byte 1.
        for (var index = 0; index < booleanLabels.Count && index / 8 < booleans.Length; index++)
            globals.SetBoolean(booleanLabels[index].GetString("Name"),
                (booleans[index / 8] & (0x80 >> (index % 8))) != 0);
        var numberLabels = gvt.GetList("CatNumber");
        var numbers = gvt.Get<byte[]>("ValNumber", []);
        // Each number is one byte read as signed, so 0xFF gives -1.
        for (var index = 0; index < numberLabels.Count && index < numbers.Length; index++)
            globals.SetNumber(numberLabels[index].GetString("Name"), (sbyte)numbers[index]);
        var locationLabels = gvt.GetList("CatLocation");
        var locations = gvt.Get<byte[]>("ValLocation", []);
        var location = 0;
        // Each location is a 24-byte record of six floats: the first vector from floats 0..2, the
        // second from floats 3..5.
        float floatAt(int value) => BitConverter.ToSingle(locations, location * 24 + (value * 4));
        // A record is read only when all 24 of its bytes are present.
        for (; location < locationLabels.Count && (location + 1) * 24 <= locations.Length; location++)
            globals.SetLocation(locationLabels[location].GetString("Name"),
                new Vector3(floatAt(0), floatAt(1), floatAt(2)),
                new Vector3(floatAt(3), floatAt(4), floatAt(5)));
        var strings = gvt.GetList("CatString");
        var values = gvt.GetList("ValString");
        for (var index = 0; index < strings.Count && index < values.Count; index++)
            globals.SetString(strings[index].GetString("Name"), values[index].GetString("String"));
    }
}
