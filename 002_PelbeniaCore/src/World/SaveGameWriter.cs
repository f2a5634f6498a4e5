/*
 * Builds a save in two steps. Collect gathers the archive entries (module states, inventory, NPC
 * records, factions, pelbenia.res) and the loose savenfo, PARTYTABLE and GLOBALVARS files. Finish
 * then puts one time into both savenfo.res and pelbenia.res, packs the entries into SAVEGAME.sav
 * and adds the picture. Write, WritePcAutosave and Prepare hand the collected files to
 * PreparedSave, which commits them to a folder, while Build finishes them at once in memory. The
 * read methods load the TSL party table, the dialog locks and the message views back into a
 * campaign, the reverse of what PartyTableOf, DialogLocks and Messages write.
 */
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// Writes the running game as a save folder in the original's form - savenfo.res,
/// PARTYTABLE.res, GLOBALVARS.res, SAVEGAME.sav and Screen.tga - with Pelbenia's own
/// pelbenia.res inside the archive, and reads back the parts of a save only Pelbenia writes.
/// </summary>
public static class SaveGameWriter
{
    /// <summary>pelbenia.res's Version: the repairs a load runs are gated below it.</summary>
    public const int Version = MissedPrecognitionRepair.FixedInVersion;

    /// <summary>Side of the save's picture.</summary>
    public const int ScreenSize = 256;

    /// <summary>The labels of the status summary's fields a TSL party table carries.</summary>
    private const string StatusSummaryMark = "DISPLAYSPENDING";

    // ---------- names and stamps ----------

    /// <summary>A slot's folder name: the quicksave, the autosave, else "Game" and the slot less one.</summary>
    public static string FolderName(int slot) => slot switch
    {
        0 => "000000 - QUICKSAVE",
        1 => "000001 - AUTOSAVE",
        _ => $"{slot:D6} - Game{slot - 1}",
    };

    /// <summary>A time as savenfo's TIMESTAMP: a file time, 100 ns since 1601.</summary>
    public static ulong Timestamp(DateTime time) => (ulong)time.ToFileTime();

    /// <summary>A TIMESTAMP as local time.</summary>
    public static DateTime FromTimestamp(ulong stamp) => DateTime.FromFileTime((long)stamp);

    /// <summary>
    /// Whether pelbenia.res was written with this savenfo: the same TIMESTAMP (or both none) and
    /// the same LASTMODULE. The original re-saving the folder leaves a stale copy that fails this.
    /// </summary>
    public static bool StampMatches(GffStruct pelbenia, GffStruct info)
        => pelbenia.Contains("StampTime") == info.Contains("TIMESTAMP")
            && pelbenia.GetInteger("StampTime") == info.GetInteger("TIMESTAMP")
            && string.Equals(pelbenia.GetString("StampModule"), info.GetString("LASTMODULE"), StringComparison.OrdinalIgnoreCase);

    /// <summary>The name a save files the player under: TSL's pcname, else the player's name.</summary>
    public static string PcNameFor(GameWorld world)
    {
        // Outside TSL the name comes from SaveCharacterName. In TSL the campaign's PcName is first
        // refreshed from the live player when there is one, and it is returned even when there is
        // none.
        if (!world.IsTsl) return SaveCharacterName.ForWorld(world);
        if (world.Player is { } player) world.Campaign.FillPcName(player);
        return world.Campaign.PcName;
    }

    /// <summary>
    /// Why the module can't be saved now, null when it can: one modulesave.2da leaves out, a
    /// conversation, a load under way. An autosave is taken between modules, where no
    /// conversation runs.
    /// </summary>
    public static string? RefuseReason(GameWorld world, string module, bool autosave)
    {
        // The checks run in order and the first one that fails names the reason; an autosave
        // waives only the conversation check.
        if (world.Player is null) return "no player";
        if (!ModuleSave.IncludeInSave(world.Data, module)) return $"modulesave.2da leaves {module} out";
        if (world.Loading || world.LoadingFromSave || world.Campaign.PendingLoad != null) return "a module is loading";
        return !autosave && world.Conversation != null ? "a conversation is running" : null;
    }

    // ---------- reading what Pelbenia writes ----------

    /// <summary>PT_DISABLEREGEN; every save version writes it the same.</summary>
    public static bool ReadDisableRegen(GffStruct partyTable, int version) => partyTable.GetInt("PT_DISABLEREGEN") != 0;

    /// <summary>
    /// TSL's own party table parts: the player's name, the regeneration switch, the stealth in
    /// dialogue, the puppets; returns the table when it carries the status summary, else null.
    /// </summary>
    public static GffStruct? ReadTslPartyTable(Campaign campaign, GffStruct partyTable, SaveGame save, int baseItemRows)
    {
        // A save without pelbenia.res or without its Version counts as the newest version,
        // int.MaxValue.
        var version = save.Gff("pelbenia", ResourceType.Res)?.GetInt("Version") ?? int.MaxValue;
        campaign.PcName = partyTable.GetString("PT_PCNAME");
        campaign.Party.DisableHealthRegen = ReadDisableRegen(partyTable, version);
        campaign.KeepStealthInDialog = partyTable.GetInt("BrKeepStealthDlg");
        // The puppet list is replaced rather than merged, so puppets from an earlier load don't
        // remain.
        campaign.Puppets.Clear();
        campaign.Puppets.AddRange(partyTable.GetList("PT_PUPPETS").Select(p => p.GetInt("PT_PUPPET_ID")));
        var available = partyTable.GetList("PT_AVAIL_PUPS");
        // At most PuppetSlots entries are read, and a missing PT_PUP_SELECT defaults to 1. A
        // slot's UTC is taken only when the archive holds availpup{slot}.
        for (int slot = 0; slot < Math.Min(available.Count, Campaign.PuppetSlots); slot++)
        {
            campaign.AvailablePuppets[slot] = ((byte)available[slot].GetInt("PT_PUP_AVAIL"), (byte)available[slot].GetInt("PT_PUP_SELECT", 1));
            if (save.Gff($"availpup{slot}", ResourceType.Utc) is { } puppet)
                campaign.PuppetFiles[slot] = puppet;
        }
        // The table is handed back only when it has the DISPLAYSPENDING label, which marks the
        // status summary's fields.
        return partyTable.Contains(StatusSummaryMark) ? partyTable : null;
    }

    /// <summary>The dialog locks pelbenia.res keeps, empty without it.</summary>
    public static List<(DialogLock Lock, uint ObjectId)> ReadDialogLocks(GffStruct? pelbenia)
        => pelbenia?.GetList("DialogLocks").Select(l => ((DialogLock)l.GetInt("Lock"), (uint)l.GetInteger("ObjectId"))).ToList() ?? [];

    /// <summary>A message view pelbenia.res keeps; null where it keeps none.</summary>
    public static List<FeedbackMessage>? ReadMessageList(GffStruct? pelbenia, string label, bool combat)
        => pelbenia?.GetField(label) is null ? null
            : pelbenia.GetList(label).Select(m => new FeedbackMessage(m.GetString("Text"), (uint)m.GetInteger("Category"),
                m.GetInt("Red") != 0, combat)).ToList();

    // ---------- the picture ----------

    /// <summary>The part of a frame the picture is taken from: the largest centred 4:3 region.</summary>
    public static (int X, int Y, int Width, int Height) ScreenCrop(int width, int height)
    {
        // w and h form the largest 4:3 box that fits the frame. For 1920x1080, w = min(1920, 1440)
        // = 1440 and h = min(1080, 1440) = 1080, so the offset is (240, 0); integer division keeps
        // the box inside the frame.
        int w = Math.Min(width, height * 4 / 3), h = Math.Min(height, width * 3 / 4);
        return ((width - w) / 2, (height - h) / 2, w, h);
    }

    /// <summary>
    /// A frame's interleaved RGB bytes as the save's picture: the crop area-averaged into
    /// <see cref="ScreenSize"/> square, interleaved RGB, top row first.
    /// </summary>
    public static byte[] ScreenFromFrame(byte[] rgb, int width, int height)
    {
        var (ox, oy, cw, ch) = ScreenCrop(width, height);
        var shot = new byte[ScreenSize * ScreenSize * 3];
        // sx and sy are source pixels per output pixel, so output pixel (x, y) covers the source
        // rectangle from x*sx to (x+1)*sx and from y*sy to (y+1)*sy.
        double sx = (double)cw / ScreenSize, sy = (double)ch / ScreenSize;
        for (int y = 0; y < ScreenSize; y++)
            for (int x = 0; x < ScreenSize; x++)
            {
                double x0 = x * sx, x1 = (x + 1) * sx, y0 = y * sy, y1 = (y + 1) * sy;
                Span<double> sum = stackalloc double[3];
                // Every source pixel touching that rectangle adds its colour weighted by its
                // overlap area wx*wy, so edge pixels that lie partly inside get fractional weight.
                for (int py = (int)Math.Floor(y0); py < (int)Math.Ceiling(y1); py++)
                {
                    double wy = Math.Min(y1, py + 1) - Math.Max(y0, py);
                    // The overlap is zero when a bound lands exactly on a pixel edge; those pixels
                    // are skipped.
                    if (wy <= 0) continue;
                    for (int px = (int)Math.Floor(x0); px < (int)Math.Ceiling(x1); px++)
                    {
                        double wx = Math.Min(x1, px + 1) - Math.Max(x0, px);
                        if (wx <= 0) continue;
                        // The crop offsets are added back so that crop coordinates index the full
                        // frame's row-major RGB bytes.
                        int at = ((oy + py) * width + ox + px) * 3;
                        for (int c = 0; c < 3; c++) sum[c] += rgb[at + c] * wx * wy;
                    }
                }
                // Dividing by the full area sx*sy turns the weighted sum into a mean. A 1024x768
                // crop gives sx = 4 and sy = 3, so each output pixel is a 4x3 block with weight 1
                // per pixel, divided by 12.
                for (int c = 0; c < 3; c++)
                    shot[(y * ScreenSize + x) * 3 + c] = (byte)Math.Clamp(Math.Round(sum[c] / (sx * sy)), 0, 255);
            }
        return shot;
    }

    /// <summary>The picture as Screen.tga: uncompressed 24-bit BGR, top row first.</summary>
    private static byte[] Tga(byte[] rgb)
    {
        // The 18-byte TGA header comes first. Byte 2 = 2 means uncompressed true colour. Bytes
        // 12–15 are width and height little-endian (256 is 0x00, 0x01). Byte 16 is 24 bits per
        // pixel, and byte 17's 0x20 puts the origin top-left so rows run top first; the other
        // header bytes stay zero.
        var tga = new byte[18 + rgb.Length];
        tga[2] = 2;
        tga[12] = ScreenSize & 0xFF; tga[13] = ScreenSize >> 8;
        tga[14] = ScreenSize & 0xFF; tga[15] = ScreenSize >> 8;
        tga[16] = 24;
        tga[17] = 0x20;
        // Each RGB triple is written reversed, because TGA stores blue, green, red.
        for (int i = 0; i + 2 < rgb.Length; i += 3)
        {
            tga[18 + i] = rgb[i + 2];
            tga[18 + i + 1] = rgb[i + 1];
            tga[18 + i + 2] = rgb[i];
        }
        return tga;
    }

    // ---------- writing ----------

    /// <summary>Writes a new save in the folder's next free Game slot and returns its folder.</summary>
    public static string Write(GameWorld world, string module, string savesFolder, string name)
    {
        // SlotsIn lists the slots already present and NewSlot picks a free one. When there is
        // none, this throws before anything is built or written.
        var slot = SaveList.NewSlot(SaveList.SlotsIn(savesFolder))
            ?? throw new InvalidOperationException("every save slot is taken");
        var folder = SaveSlotFolders.ForWrite(savesFolder, slot, SaveCampaign.ForWorld(world), world.Data.Tlk, world.Data.Install.Game);
        // The slot serves both as SAVENUMBER and as the Save screen slot noted in the files.
        var files = Collect(world, module, name, null, slot, slot);
        // Commit writes the files stamped with the current time and returns the folder that the
        // function gives it.
        return new PreparedSave(files, DateTime.Now, () => folder).Commit();
    }

    /// <summary>Writes the player autosave of a module transition in the campaign's autosave folder and returns it.</summary>
    public static string WritePcAutosave(GameWorld world, PcAutosaveTransition work, string savesFolder, byte[]? screen,
        Action<int>? progress = null)
    {
        // An autosave is numbered 1 for both values, which also makes Info reset the autosave
        // timer. It has an empty name, and Collect records the transition's destination as the
        // last module.
        var folder = SaveSlotFolders.ForAutosave(savesFolder, SaveCampaign.ForWorld(world), world.Data.Tlk, world.Data.Install.Game);
        var files = Collect(world, world.ModuleName, "", work, 1, 1);
        return new PreparedSave(files, DateTime.Now, () => folder) { Screen = screen }.Commit(progress);
    }

    /// <summary>
    /// A save built in memory now and written later by <see cref="PreparedSave.Commit"/>: numbered
    /// <paramref name="number"/>, for the folder <paramref name="folder"/> gives at the commit.
    /// </summary>
    public static PreparedSave Prepare(GameWorld world, string module, string name, Func<string> folder, int number)
        => new(Collect(world, module, name, null, number, number), DateTime.Now, folder);

    /// <summary>
    /// The save's files in memory, finished with the given time (none: no TIMESTAMP) and picture.
    /// </summary>
    public static SaveFiles Build(GameWorld world, string module, string name, byte[]? screen = null,
        DateTime? timestamp = null, PcAutosaveTransition? autosave = null, int number = 0, int campaignSlot = 0)
    {
        // Without a timestamp, Finish leaves both TIMESTAMP and StampTime unset.
        var files = Collect(world, module, name, autosave, number, campaignSlot);
        Finish(files, timestamp, screen, null);
        return files;
    }

    /// <summary>Stamps the files with the time, packs SAVEGAME.sav and adds the picture.</summary>
    public static void FinishFiles(SaveFiles files, DateTime now, byte[]? screen, Action<int>? progress)
        => Finish(files, now, screen, progress);

    /// <summary>
    /// Reads savenfo.res and pelbenia.res back and gives both the same time so that StampMatches
    /// pairs them later, then packs the archive. Progress reports 10, then 10–90 across the
    /// entries, then 95.
    /// </summary>
    private static void Finish(SaveFiles files, DateTime? time, byte[]? screen, Action<int>? progress)
    {
        var info = GffFile.Read(files.Files["savenfo.res"]);
        // pelbenia.res may be absent from the entries; then only savenfo is stamped.
        var pelbenia = files.Entries.FirstOrDefault(e => e.ResRef == "pelbenia" && e.Type == ResourceType.Res);
        var stamp = pelbenia is null ? null : GffFile.Read(pelbenia.Data);
        if (time is { } at)
        {
            info.Root.Set("TIMESTAMP", GffFieldType.DWord64, Timestamp(at));
            stamp?.Root.Set("StampTime", GffFieldType.DWord64, Timestamp(at));
        }
        files.Files["savenfo.res"] = info.Write();
        if (pelbenia is not null)
            files.Entries[files.Entries.IndexOf(pelbenia)] = pelbenia with { Data = stamp!.Write() };
        progress?.Invoke(10);
        // Packing happens after the stamp so SAVEGAME.sav holds the stamped pelbenia.res. Entry
        // index+1 of count maps onto 10..90, and Math.Max guards an empty list; 4 entries report
        // 30, 50, 70 and 90.
        files.Files["SAVEGAME.sav"] = ErfWriter.Write("SAV ", files.Entries, time,
            (index, count) => progress?.Invoke(10 + 80 * (index + 1) / Math.Max(1, count)));
        // Without a picture, Screen.tga is left out.
        if (screen is not null)
            files.Files["Screen.tga"] = Tga(screen);
        progress?.Invoke(95);
    }

    /// <summary>Every file of the save but the archive, and the archive's entries; not yet stamped.</summary>
    private static SaveFiles Collect(GameWorld world, string module, string name, PcAutosaveTransition? autosave,
        int number, int campaignSlot)
    {
        var data = world.Data;
        var campaign = world.Campaign;
        var game = data.Install.Game;
        // An autosave records its destination as the last module; every other save records the
        // module passed in.
        var lastModule = autosave?.Destination ?? module;
        var files = new SaveFiles();

        // The live module's state joins those kept from earlier visits, in place of a kept one.
        var live = ModuleSave.IncludeInSave(data, module) ? ModuleSave.Write(world, module) : null;
        // A kept state is skipped, comparing names case-insensitively, only when it belongs to the
        // live module and a live state was written. If modulesave.2da leaves the module out, its
        // kept state still goes in.
        foreach (var (resRef, state) in campaign.ModuleStates)
            if (live is null || !resRef.Equals(module, StringComparison.OrdinalIgnoreCase))
                files.Entries.Add(new ErfEntry(resRef, ResourceType.Sav, state.Sav));
        // The live state is added after all the kept ones.
        if (live is not null)
            files.Entries.Add(new ErfEntry(module, ResourceType.Sav, live.Sav));

        var player = world.Player;
        // Destroyed items are dropped, and each kept item's StructType is its index in the list.
        var items = new GffList(InventoryRules.PartyItems(world).Where(i => !i.Destroyed)
            .Select((item, index) => { var s = ModuleSave.InventoryEntry(world, item); s.StructType = (uint)index; return s; }));
        // The wrapped list is the same GffList that inventory.res is written from next, so this
        // call runs before that write.
        if (player is not null && !world.IsTsl && !campaign.Party.PlayerSwappedOut)
        {
            var marked = new GffStruct(0).Set("ItemList", GffFieldType.List, items);
            ModuleSave.AddSecondSetEntries(world, player, marked);
        }
        // The root struct type uint.MaxValue is the same as the other top-level structs built
        // here.
        files.Entries.Add(new ErfEntry("inventory", ResourceType.Res,
            new GffFile("INV ", new GffStruct(uint.MaxValue).Set("ItemList", GffFieldType.List, items)).Write(data.TextPage)));

        // Each party NPC's record: the live creature's, else the one kept from its last capture.
        for (int slot = 0; slot < PartyTable.SlotCapacity; slot++)
        {
            // A live, undestroyed NPC is written fresh: as a party member entry when it is in the
            // party or controlled, else as an NPC entry. Otherwise the record kept in
            // campaign.Npcs is used, and a slot with neither is left out.
            var entry = campaign.Party.EntryOf(slot);
            GffStruct? record = world.NpcObject(slot) is { Destroyed: false } npc
                ? campaign.Party.Members.Contains(slot) || slot == campaign.Party.ControlledNpc
                    ? ModuleSave.PartyMemberEntry(world, npc, entry?.JoiningXP ?? 0)
                    : ModuleSave.PartyNpcEntry(world, npc, entry?.JoiningXP ?? 0)
                : campaign.Npcs.GetValueOrDefault(slot)?.Source;
            if (record is not null)
                files.Entries.Add(new ErfEntry($"availnpc{slot}", ResourceType.Utc, new GffFile("UTC ", record).Write(data.TextPage)));
        }
        // A swapped-out player is saved as pc.utc from the campaign's kept copy.
        if (campaign.Party.PlayerSwappedOut && campaign.SwappedOutPlayer is { } swapped)
            files.Entries.Add(new ErfEntry("pc", ResourceType.Utc, new GffFile("UTC ", swapped).Write(data.TextPage)));
        if (world.IsTsl)
            foreach (var (slot, puppet) in campaign.PuppetFiles)
                files.Entries.Add(new ErfEntry($"availpup{slot}", ResourceType.Utc, new GffFile("UTC ", puppet).Write(data.TextPage)));
        files.Entries.Add(new ErfEntry("repute", ResourceType.Fac, new GffFile("FAC ", Reputation(campaign.FactionMatrix)).Write(data.TextPage)));

        // pelbenia.res carries the version, the last module that StampMatches compares, the
        // campaign clock and the dialog locks; Finish adds StampTime later.
        var pelbenia = new GffStruct(uint.MaxValue)
            .Set("Version", GffFieldType.Int, Version)
            .Set("StampModule", GffFieldType.String, lastModule)
            .Set("CampaignClock", GffFieldType.Double, world.CampaignTime)
            .Set("DialogLocks", GffFieldType.List, DialogLocks(world));
        Mods.ModSaveRecord.Write(pelbenia, data.Resources.Patcher);
        Install.InstallSaveRecord.Write(pelbenia, data.Install.Fingerprint);
        // Message views are kept here only outside TSL; TSL writes its combat list into
        // PARTYTABLE.res instead.
        if (!world.IsTsl)
            pelbenia.Set("CombatView", GffFieldType.List, Messages(world.Messages.Combat))
                .Set("FeedbackView", GffFieldType.List, Messages(world.Messages.NonCombatFeedback));
        files.Entries.Add(new ErfEntry("pelbenia", ResourceType.Res, new GffFile("BRO ", pelbenia).Write(data.TextPage)));

        // These three files sit beside the archive, not inside it, and Finish reads savenfo back
        // to stamp it.
        files.Files["savenfo.res"] = new GffFile("NFO ", Info(world, lastModule, name, autosave, number)).Write(data.TextPage);
        files.Files["PARTYTABLE.res"] = new GffFile("PT  ", PartyTableOf(world)).Write(data.TextPage);
        files.Files["GLOBALVARS.res"] = new GffFile("GVT ", Globals(data, campaign.Globals)).Write(data.TextPage);
        // pifo.ifo is written only for an autosave with a player, as one player entry marked
        // primary.
        if (autosave is not null && player is not null)
        {
            var pifo = new GffStruct(uint.MaxValue).Set("Mod_PlayerList", GffFieldType.List,
                new GffList([ModuleSave.PlayerEntry(world, player).Set("Mod_IsPrimaryPlr", GffFieldType.Byte, (byte)1)]));
            files.Files["pifo.ifo"] = new GffFile("IFO ", pifo).Write(data.TextPage);
        }
        // The count of .sav entries is the number of module states in the archive.
        files.Notes.Add($"{files.Entries.Count(e => e.Type == ResourceType.Sav)} module states, last module {lastModule}, the Save screen's slot {campaignSlot}");
        return files;
    }

    /// <summary>savenfo.res: the name, place, time played and who is in the party.</summary>
    private static GffStruct Info(GameWorld world, string lastModule, string name, PcAutosaveTransition? autosave, int number)
    {
        var campaign = world.Campaign;
        // An autosave (number 1) restarts the ten-minute timer: its played time is the last autosave's.
        if (number == 1) Autosave.SetElapsed(campaign, 0);
        // The portraits are the player, then party members in member order, three at most. A
        // missing creature or texture gives an empty name, and padding makes exactly three.
        var portraits = new[] { world.Player }.Concat(campaign.Party.Members.Select(world.NpcObject))
            .Select(c => c is null ? "" : ObjectAppearance.PortraitTexture(world.Data, c) ?? "").Take(3).ToList();
        while (portraits.Count < 3) portraits.Add("");
        var info = new GffStruct(uint.MaxValue)
            .Set("AREANAME", GffFieldType.String, world.Area?.Name ?? "")
            .Set("LASTMODULE", GffFieldType.String, lastModule)
            .Set("TIMEPLAYED", GffFieldType.DWord, campaign.PlayedSeconds)
            .Set("CHEATUSED", GffFieldType.Byte, campaign.CheatUsed)
            .Set("SAVEGAMENAME", GffFieldType.String, name)
            .Set("GAMEPLAYHINT", GffFieldType.Byte, campaign.GamePlayHintCounter)
            .Set("STORYHINT", GffFieldType.Byte, campaign.StoryHintCounter)
            .Set("PORTRAIT0", GffFieldType.ResRef, portraits[0])
            .Set("PORTRAIT1", GffFieldType.ResRef, portraits[1])
            .Set("PORTRAIT2", GffFieldType.ResRef, portraits[2])
            .Set("LIVECONTENT", GffFieldType.Byte, (byte)0)
            .Set("PCNAME", GffFieldType.String, PcNameFor(world))
            .Set("SAVENUMBER", GffFieldType.Int, number)
            .Set(SaveCampaign.Label, GffFieldType.String, campaign.CampaignId)
            .Set(SaveDifficulty.Label, GffFieldType.Byte, SaveDifficulty.Of(world.Data.Options))
            .Set(Autosave.LastAutosaveLabel, GffFieldType.Int, campaign.LastAutosavePlayedSeconds);
        // Each counter in StoryHintCounters gets its own STORYHINTn byte beside the single
        // STORYHINT.
        for (int counter = 0; counter < campaign.StoryHintCounters.Length; counter++)
            info.Set($"STORYHINT{counter}", GffFieldType.Byte, campaign.StoryHintCounters[counter]);
        if (autosave is not null)
        {
            // The autosave's game time is the module clock's snapshot at the current world time.
            var time = world.ModuleClock.Snapshot(ModuleClock.WorldMs(world.Time));
            var parameters = new GffStruct(0)
                .Set("STARTWAYPOINT", GffFieldType.String, autosave.Waypoint)
                .Set("LOADMUSIC", GffFieldType.String, autosave.LoadMusic)
                .Set("TIME_YEAR", GffFieldType.DWord, (uint)time.Year).Set("TIME_MONTH", GffFieldType.Byte, (byte)time.Month)
                .Set("TIME_DAY", GffFieldType.Byte, (byte)time.Day).Set("TIME_HOUR", GffFieldType.Byte, (byte)time.Hour)
                .Set("TIME_MINUTE", GffFieldType.Byte, (byte)time.Minute).Set("TIME_SECOND", GffFieldType.Byte, (byte)time.Second)
                .Set("TIME_MILLISECOND", GffFieldType.Word, (ushort)time.Millisecond)
                .Set("STATUSSUMMARY", GffFieldType.Struct, autosave.StatusSummary);
            // At most six movies are kept, numbered MOVIE1 to MOVIE6.
            for (int i = 0; i < Math.Min(6, autosave.Movies.Count); i++)
                parameters.Set($"MOVIE{i + 1}", GffFieldType.String, autosave.Movies[i]);
            // PCAUTOSAVE = 1 marks the save as a transition autosave that carries these
            // parameters.
            info.Set("PCAUTOSAVE", GffFieldType.Byte, (byte)1).Set("AUTOSAVEPARAMS", GffFieldType.Struct, parameters);
        }
        return info;
    }

    /// <summary>PARTYTABLE.res: the party, its money, pazaak, journal, and the messages waiting.</summary>
    private static GffStruct PartyTableOf(GameWorld world)
    {
        var campaign = world.Campaign;
        var party = campaign.Party;
        var game = world.Data.Install.Game;
        var player = world.Player;
        // PT_IS_LEADER is 1 only for the member whose slot equals LeaderSlot. Gold falls back to
        // the campaign's player record, then to 0, and PT_PLAYEDMINUTES rounds down, so 125
        // seconds gives 2.
        var table = new GffStruct(uint.MaxValue)
            .Set("PT_MEMBERS", GffFieldType.List, new GffList(party.Members.Select(slot => new GffStruct(0)
                .Set("PT_MEMBER_ID", GffFieldType.Int, slot).Set("PT_IS_LEADER", GffFieldType.Byte, (byte)(party.LeaderSlot == slot ? 1 : 0)))))
            .Set("PT_NUM_MEMBERS", GffFieldType.Byte, (byte)party.Members.Count)
            .Set("PT_CONTROLLED_NP", GffFieldType.Int, party.ControlledNpc)
            .Set("PT_SOLOMODE", GffFieldType.Byte, (byte)(party.SoloMode ? 1 : 0))
            .Set("PT_CHEAT_USED", GffFieldType.Byte, campaign.CheatUsed)
            .Set("PT_XP_POOL", GffFieldType.Int, party.XpPool)
            .Set("PT_AISTATE", GffFieldType.Int, party.AiStyle)
            .Set("PT_GOLD", GffFieldType.DWord, (uint)(player?.Gold ?? campaign.Player?.Gold ?? 0))
            .Set("PT_ITEM_COMPONEN", GffFieldType.DWord, (uint)(player?.Components ?? 0))
            .Set("PT_ITEM_CHEMICAL", GffFieldType.DWord, (uint)(player?.Chemicals ?? 0))
            .Set("PT_FOLLOWSTATE", GffFieldType.Int, party.FollowState)
            .Set("PT_LAST_GUI_PNL", GffFieldType.Int, party.LastGuiPanel)
            .Set("PT_PLAYEDSECONDS", GffFieldType.DWord, campaign.PlayedSeconds)
            .Set("PT_PLAYEDMINUTES", GffFieldType.DWord, campaign.PlayedSeconds / 60);
        // The game's slot count, grown to a higher slot a mod used.
        int slots = party.ScreenSlots(game);
        // A slot gets AVAIL = 1 when it is listed in Available, and SELECT = 1 only when it is
        // also Selectable.
        table.Set("PT_AVAIL_NPCS", GffFieldType.List, new GffList(Enumerable.Range(0, slots).Select(slot => new GffStruct(0)
            .Set("PT_NPC_AVAIL", GffFieldType.Byte, (byte)(party.Available.ContainsKey(slot) ? 1 : 0))
            .Set("PT_NPC_SELECT", GffFieldType.Byte, (byte)(party.Available.TryGetValue(slot, out var npc) && npc.Selectable ? 1 : 0)))));
        // Influence is written only for TSL, with one entry for each of InfluenceSlots.
        if (game == GameKind.TSL)
            table.Set("PT_INFLUENCE", GffFieldType.List, new GffList(Enumerable.Range(0, PartyTable.InfluenceSlots)
                .Select(slot => new GffStruct(0).Set("PT_NPC_INFLUENCE", GffFieldType.Int, party.GetInfluence(slot)))));
        // Card counts beyond the game's number of card kinds are not written.
        int kinds = game == GameKind.TSL ? PartyTable.TslPazaakCardKinds : PartyTable.PazaakCardKinds;
        table.Set("PT_PAZAAKCARDS", GffFieldType.List, new GffList(party.PazaakCards.Take(kinds)
            .Select(count => new GffStruct(0).Set("PT_PAZAAKCOUNT", GffFieldType.Int, count))));
        var sideDeck = new GffList(party.SideDeck.Select(card => new GffStruct(0).Set("PT_PAZSIDECARD", GffFieldType.Int, card)));
        // The side deck list passes through WriteForfeitState before it is set on the table.
        campaign.WriteForfeitState(sideDeck, game);
        table.Set("PT_PAZSIDELIST", GffFieldType.List, sideDeck);
        // The planet mask is cast unchecked, so bit 31 comes out as a negative int.
        table.Set("GlxyMap", GffFieldType.Struct, new GffStruct(0)
            .Set("GlxyMapNumPnts", GffFieldType.Int, PartyTable.GalaxyMapPlanets)
            .Set("GlxyMapPlntMsk", GffFieldType.Int, unchecked((int)party.GalaxyMapPlanetMask))
            .Set("GlxyMapSelPnt", GffFieldType.Int, party.GalaxyMapSelected));
        var multipliers = world.Data.BaseItemCostMultipliers;
        // Rows run from 0 to the highest key, with gaps filled by 1. Keys {0, 3} give four rows:
        // m[0], 1, 1, m[3]; no multipliers gives an empty list.
        int rows = multipliers.Count == 0 ? 0 : multipliers.Keys.Max() + 1;
        table.Set("PT_COST_MULT_LIS", GffFieldType.List, new GffList(Enumerable.Range(0, rows).Select(row => new GffStruct(0)
            .Set("PT_COST_MULT_VAL", GffFieldType.Float, multipliers.GetValueOrDefault(row, 1f)))));
        // Tutorial i is bit i % 8 of byte i / 8, least significant first.
        var tutorials = new byte[campaign.TutorialsShown.Where(t => t >= 0).Select(t => t / 8 + 1).DefaultIfEmpty(0).Max()];
        // The array is sized to the byte of the highest index. Tutorials 3 and 10 give two bytes,
        // 0x08 and 0x04; negative indexes are ignored, and none at all gives an empty array.
        foreach (var shown in campaign.TutorialsShown.Where(t => t >= 0))
            tutorials[shown / 8] |= (byte)(1 << (shown % 8));
        table.Set("PT_TUT_WND_SHOWN", GffFieldType.Binary, tutorials);
        // Each journal entry keeps its tag, state, and the day and milliseconds of its stamp.
        table.Set("JNL_Entries", GffFieldType.List, new GffList(campaign.Journal.Entries.Select(e => new GffStruct(0)
            .Set("JNL_PlotID", GffFieldType.String, e.Tag).Set("JNL_State", GffFieldType.Int, e.State)
            .Set("JNL_Date", GffFieldType.DWord, e.Stamp.Day).Set("JNL_Time", GffFieldType.DWord, e.Stamp.Ms))));
        table.Set("JNL_SortOrder", GffFieldType.Int, (int)campaign.Journal.SortOrder);
        var messages = world.Messages;
        // The colour byte is 1 for a red message, else 0.
        table.Set("PT_FB_MSG_LIST", GffFieldType.List, new GffList(messages.Feedback.Select(m => new GffStruct(0)
            .Set("PT_FB_MSG_MSG", GffFieldType.String, m.Text).Set("PT_FB_MSG_TYPE", GffFieldType.DWord, m.Category)
            .Set("PT_FB_MSG_COLOR", GffFieldType.Byte, (byte)(m.Red ? 1 : 0)))));
        table.Set("PT_DLG_MSG_LIST", GffFieldType.List, new GffList(messages.Dialog.Select(m => new GffStruct(0)
            .Set("PT_DLG_MSG_MSG", GffFieldType.String, m.Text).Set("PT_DLG_MSG_SPKR", GffFieldType.String, m.Speaker))));
        if (game == GameKind.TSL)
        {
            table.Set("PT_COM_MSG_LIST", GffFieldType.List, new GffList(messages.Combat.Select(m => new GffStruct(0)
                .Set("PT_COM_MSG_MSG", GffFieldType.String, m.Text).Set("PT_COM_MSG_TYPE", GffFieldType.DWord, m.Category)
                .Set("PT_COM_MSG_COOR", GffFieldType.Byte, (byte)(m.Red ? 1 : 0)))));
            // PT_PUP_AVAIL and PT_PUP_SELECT take each AvailablePuppets pair's Control and AI, the
            // same pair that ReadTslPartyTable fills back in.
            table.Set("PT_PCNAME", GffFieldType.String, PcNameFor(world))
                .Set("PT_DISABLEREGEN", GffFieldType.Byte, (byte)(party.DisableHealthRegen ? 1 : 0))
                .Set("PT_PUPPETS", GffFieldType.List, new GffList(campaign.Puppets.Select(p => new GffStruct(0).Set("PT_PUPPET_ID", GffFieldType.Int, p))))
                .Set("PT_AVAIL_PUPS", GffFieldType.List, new GffList(campaign.AvailablePuppets.Select(p => new GffStruct(0)
                    .Set("PT_PUP_AVAIL", GffFieldType.Byte, p.Control).Set("PT_PUP_SELECT", GffFieldType.Byte, p.AI))));
            // StatusSummary writes its own fields, and ReadTslPartyTable later detects them by the
            // DISPLAYSPENDING label.
            world.StatusSummary.WriteTo(table, game);
            // Written only when set, last.
            if (campaign.KeepStealthInDialog != 0)
                table.Set("BrKeepStealthDlg", GffFieldType.Int, campaign.KeepStealthInDialog);
        }
        return table;
    }

    /// <summary>GLOBALVARS.res: every declared global, each kind in its own pair of lists.</summary>
    private static GffStruct Globals(GameData data, GlobalVariables globals)
    {
        var declared = GlobalVariables.Declarations(data);
        // Names are matched to their declared type case-insensitively and deduplicated in
        // first-seen order. That order sets each value's index in the binary fields.
        List<string> Of(string type) => declared.Where(d => d.Type.Equals(type, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        GffList Names(List<string> names) => new(names.Select(n => new GffStruct(0).Set("Name", GffFieldType.String, n)));
        var booleans = Of("Boolean");
        // Boolean bits go most significant first: index 0 is 0x80 of byte 0.
        var bits = new byte[(booleans.Count + 7) / 8];
        for (int i = 0; i < booleans.Count; i++)
            if (globals.GetBoolean(booleans[i])) bits[i / 8] |= (byte)(0x80 >> (i % 8));
        // Each number is stored as one byte, so the cast below keeps only the low 8 bits: 300
        // becomes 44.
        var numbers = Of("Number");
        var locations = Of("Location");
        // Each location takes 24 bytes: six 4-byte floats, position X, Y, Z then facing X, Y, Z,
        // in the machine's byte order.
        var places = new byte[locations.Count * 24];
        for (int i = 0; i < locations.Count; i++)
        {
            var (position, facing) = globals.GetLocation(locations[i]);
            float[] values = [position.X, position.Y, position.Z, facing.X, facing.Y, facing.Z];
            for (int v = 0; v < values.Length; v++)
                BitConverter.TryWriteBytes(places.AsSpan(i * 24 + v * 4), values[v]);
        }
        var strings = Of("String");
        // Strings are stored as a list of structs rather than as a binary field, one per name in
        // the same order.
        return new GffStruct(uint.MaxValue)
            .Set("CatBoolean", GffFieldType.List, Names(booleans)).Set("ValBoolean", GffFieldType.Binary, bits)
            .Set("CatNumber", GffFieldType.List, Names(numbers))
            .Set("ValNumber", GffFieldType.Binary, numbers.Select(n => (byte)globals.GetNumber(n)).ToArray())
            .Set("CatLocation", GffFieldType.List, Names(locations)).Set("ValLocation", GffFieldType.Binary, places)
            .Set("CatString", GffFieldType.List, Names(strings))
            .Set("ValString", GffFieldType.List, new GffList(strings.Select(n => new GffStruct(0).Set("String", GffFieldType.String, globals.GetString(n)))));
    }

    /// <summary>repute.fac: the factions and every pair's standing.</summary>
    private static GffStruct Reputation(FactionMatrix matrix)
    {
        var rows = matrix.ToRows();
        var reps = new GffList();
        // Each entry of each row gives one entry, with the row as FactionID1 and the column as
        // FactionID2, so 3 rows of 3 give 9 entries.
        for (int from = 0; from < rows.Length; from++)
            for (int to = 0; to < rows[from].Length; to++)
                reps.Add(new GffStruct(0).Set("FactionID1", GffFieldType.DWord, (uint)from)
                    .Set("FactionID2", GffFieldType.DWord, (uint)to).Set("FactionRep", GffFieldType.DWord, (uint)rows[from][to]));
        // The faction list has one entry per row, each with parent uint.MaxValue, an empty name
        // and global 0.
        return new GffStruct(uint.MaxValue)
            .Set("FactionList", GffFieldType.List, new GffList(rows.Select((_, index) => new GffStruct(0)
                .Set("FactionParentID", GffFieldType.DWord, uint.MaxValue).Set("FactionName", GffFieldType.String, "")
                .Set("FactionGlobal", GffFieldType.Word, (ushort)0))))
            .Set("RepList", GffFieldType.List, reps);
    }

    /// <summary>The dialog locks the creatures hold.</summary>
    private static GffList DialogLocks(GameWorld world)
    {
        var locks = new GffList();
        foreach (var creature in world.Objects.OfType<CreatureObject>().Where(c => !c.Destroyed))
        {
            // Destroyed creatures are skipped, and a creature can give two entries, one for each
            // lock it holds; ReadDialogLocks reads them back as (lock, id) pairs.
            if (!world.CanTurnInDialog(creature))
                locks.Add(new GffStruct(0).Set("Lock", GffFieldType.Byte, (byte)DialogLock.Orientation).Set("ObjectId", GffFieldType.DWord, creature.Id));
            if (!world.CanHeadFollowInDialog(creature))
                locks.Add(new GffStruct(0).Set("Lock", GffFieldType.Byte, (byte)DialogLock.HeadFollow).Set("ObjectId", GffFieldType.DWord, creature.Id));
        }
        return locks;
    }

    /// <summary>A message view as pelbenia.res keeps it.</summary>
    private static GffList Messages(IEnumerable<FeedbackMessage> messages)
        => new(messages.Select(m => new GffStruct(0).Set("Text", GffFieldType.String, m.Text)
            .Set("Category", GffFieldType.DWord, m.Category).Set("Red", GffFieldType.Byte, (byte)(m.Red ? 1 : 0))));
}
