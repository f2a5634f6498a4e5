/*
 * Rebuilds a loaded save through SaveGameWriter, diffs it against the save folder it was loaded
 * from, and then sorts each diff line into an explanation or leaves it unexplained. Compare writes
 * the new save, checks the file list and ERF key lists, and passes each GFF pair through Gff. Gff
 * first normalises both parsed trees (event queues, store order, effect lists) so that changes a
 * load makes on its own don't show, then hands them to GffDiff. MarkTheLoadsSpawn and
 * MarkTheOriginalsNextLoad then append marker suffixes to the lines a load explains. Classify and
 * Unexplained read the resulting dictionary, testing "file | line" text against the rule tables
 * and those markers in a fixed order.
 */
namespace Pelbenia.Core.SaveCheck;

using System.Text;
using System.Text.RegularExpressions;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;

/// <summary>
/// Writes a loaded save again with <see cref="SaveGameWriter"/> (the original's timestamp, module, name and save number) and compares it section by section with the original's save on disk.
/// </summary>
public static class SaveRoundTrip
{
    /// <summary>
    /// Appended to a member's diff line that the load's own respawn of the member explains.
    /// </summary>
    private const string SpawnMark = " (SpawnAvailableNPC at the load)";
    /// <summary>
    /// Appended by MarkTheOriginalsNextLoad, and Classify finds such lines by this exact suffix, so
    /// the two must stay in step.
    /// </summary>
    private const string NextLoadMark = " (the original's next load writes this)";
    /// <summary>
    /// Reason that Classify gives for lines ending in NextLoadMark.
    /// </summary>
    private const string NextLoadReason = "a non-PC's current FP is written as the original's own next load would (world.md \"Non-PC current points on load\": s' = the rule + b − max before the feats)";

    /// <summary>
    /// A load recomputes a member's alignment; the 2005 build's save holds its own.
    /// </summary>
    private const string MemberGoodEvilReason = "a load recomputes a member's alignment; the 2005 build's save holds its own (world.md \"TSL influence and companion alignment\" 8)";

    /// <summary>
    /// Returns the written save and a map from section name ("savenfo.res", "SAVEGAME.sav",
    /// "module.sav/part.Type" or "RESREF.Type") to its diff lines. An empty list means that section
    /// matched. The entries follow the original's sections.
    /// </summary>
    public static (SaveFiles Saved, Dictionary<string, List<string>> Diffs) Compare(SaveSession session, GameWorld world)
    {
        // "ResRef.Type", used to compare the two ERF key lists in order.
        string Key(ErfEntry e) => $"{e.ResRef}.{e.Type}";

        // Files the comparison leaves out on both sides.
        static bool Counts(string n) =>
            !n.Equals("pifo.ifo", StringComparison.OrdinalIgnoreCase)
            && !n.Equals("Screen.tga", StringComparison.OrdinalIgnoreCase)
            && !n.Equals("README.md", StringComparison.OrdinalIgnoreCase);

        // The original's own timestamp; a save whose SAVENFO has none goes in without one.
        var info = session.Save.Info;
        DateTime? timestamp = info.Contains("TIMESTAMP") ? SaveGameWriter.FromTimestamp((ulong)info.GetInteger("TIMESTAMP", 0)) : null;
        // Trailing separators are trimmed so GetFileName returns the folder's own name, e.g.
        // "saves\000012 - Game11\" gives "000012 - Game11" rather than an empty string.
        string folderName = Path.GetFileName(session.Folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Uses the first six characters of the folder name when they parse to 2 or more: "000012 -
        // Game11" gives 12. "000001…" or a non-numeric name falls back to SAVENFO's SAVENUMBER,
        // which is 0 when absent.
        int number = folderName.Length >= 6 && int.TryParse(folderName.AsSpan(0, 6), out int parsed) && parsed >= 2
            ? parsed : info.GetInt("SAVENUMBER", 0);

        // saved.Files maps each file name to its bytes, and every later comparison reads from it.
        var saved = SaveGameWriter.Build(world, session.Save.LastModule, session.Save.Name, null, timestamp, null, number);

        var original = session.Folder;
        var diffs = new Dictionary<string, List<string>>();
        // Both name lists are sorted case-insensitively, so SequenceEqual compares content and not
        // the order from the disk or the dictionary.
        var diskFiles = Directory.GetFiles(original).Select(Path.GetFileName).Where(Counts)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        var savedFiles = saved.Files.Keys.Where(Counts).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        if (!diskFiles.SequenceEqual(savedFiles, StringComparer.OrdinalIgnoreCase))
        {
            // Ours first, then the original's, the same order as every other diff line.
            diffs["(folder)"] = [$"files [{string.Join(", ", savedFiles)}], the original [{string.Join(", ", diskFiles)}]"];
        }

        // These two go through Gff with no load-specific normalisation, only the default effect
        // filtering.
        foreach (var name in new[] { "savenfo.res", "PARTYTABLE.res" })
        {
            diffs[name] = Gff(File.ReadAllBytes(Path.Combine(original, name)), saved.Files[name]);
        }

        // Only the original side is filtered, dropping its undeclared boolean globals before the
        // diff.
        diffs["GLOBALVARS.res"] = Gff(DeclaredGlobalsOnly(world, File.ReadAllBytes(PathUtil.FileIn(original, "GLOBALVARS.res"))), saved.Files["GLOBALVARS.res"]);

        // Both lists keep ERF entry order, which the key-list comparison below depends on.
        var theirs = ErfWriter.Read(File.ReadAllBytes(PathUtil.FileIn(original, "SAVEGAME.sav")));
        var ours = ErfWriter.Read(saved.Files["SAVEGAME.sav"]);
        var keyDiffs = new List<string>();
        // Our "pelbenia" entry is left out before the key lists are compared, since the original
        // never has it; the list printed on a mismatch still shows it.
        if (!theirs.Select(Key).SequenceEqual(ours.Where(e => e.ResRef != "pelbenia").Select(Key)))
        {
            // One line with the full lists. The per-entry comparison below still runs for the
            // entries both sides share.
            keyDiffs.Add($"keys [{string.Join(", ", ours.Select(Key))}], the original [{string.Join(", ", theirs.Select(Key))}]");
        }

        // Effect ids from the module's next effect id on are the load's own.
        diffs["SAVEGAME.sav"] = keyDiffs;
        // Reads Mod_Effect_NxtId from the first Ifo part of a module save. When the field is
        // absent it returns long.MaxValue, which keeps every effect in NormaliseEffects.
        long NextEffectId(byte[] sav)
        {
            var part = ErfWriter.Read(sav).First(e => e.Type == ResourceType.Ifo);
            return GffFile.Read(part.Data).Root.GetInteger("Mod_Effect_NxtId", long.MaxValue);
        }
        var lastSave = session.Save.LastModuleSave;
        // With no last-module save, MaxValue switches off the effect-id cut for the top-level
        // files.
        var nextEffectId = lastSave != null ? NextEffectId(lastSave) : long.MaxValue;

        foreach (var entry in theirs)
        {
            // Matched by type and case-insensitive ResRef, not by position.
            var part = ours.FirstOrDefault(e => e.Type == entry.Type && e.ResRef.Equals(entry.ResRef, StringComparison.OrdinalIgnoreCase));
            if (part == null)
            {
                // A missing top-level entry is already covered by the key-list line.
                continue;
            }
            if (entry.Type == ResourceType.Sav)
            {
                // Only the module the save was made in gets load-specific treatment: its own next
                // effect id, event-queue normalisation for its Ifo, and store ordering plus
                // CurrentForce marking for its Git. Other modules use MaxValue, so their effects
                // are filtered only by type.
                bool last = entry.ResRef.Equals(session.Save.LastModule, StringComparison.OrdinalIgnoreCase);
                long moduleEffectId = last ? NextEffectId(entry.Data) : long.MaxValue;
                var theirSav = ErfWriter.Read(entry.Data);
                var ourSav = ErfWriter.Read(part.Data);
                foreach (var p in theirSav)
                {
                    var o = ourSav.FirstOrDefault(e => e.Type == p.Type && e.ResRef.Equals(p.ResRef, StringComparison.OrdinalIgnoreCase));
                    var key = $"{entry.ResRef}.sav/{p.ResRef}.{p.Type}";
                    if (o == null)
                    {
                        diffs[key] = ["missing"];
                    }
                    else if (p.Type == ResourceType.Are)
                    {
                        // Area files are compared byte for byte and give a single line if any byte
                        // differs.
                        diffs[key] = p.Data.AsSpan().SequenceEqual(o.Data) ? [] : ["bytes differ"];
                    }
                    else
                    {
                        diffs[key] = Gff(p.Data, o.Data, moduleEffectId, last && p.Type == ResourceType.Ifo, last && p.Type == ResourceType.Git ? world : null);
                    }

                    if (o != null && last && p.Type == ResourceType.Git)
                    {
                        // Re-reads the original GIT bytes because Gff changed only its own parsed
                        // copy. Marks are appended to the list already stored in diffs.
                        MarkTheOriginalsNextLoad(world, GffFile.Read(p.Data).Root, diffs[key]);
                    }
                }
            }
            else
            {
                // The original's inventory with the party list as the load leaves it.
                var data = entry.Data;
                if (entry.Type == ResourceType.Res && entry.ResRef.Equals("INVENTORY", StringComparison.OrdinalIgnoreCase))
                {
                    var inventory = GffFile.Read(data);
                    PartyListAtLoad.Rebuild(world, inventory.Root);
                    // Re-serialised so Gff compares the rebuilt inventory. Other entries keep
                    // their raw bytes.
                    data = inventory.Write();
                }

                var key = $"{entry.ResRef}.{entry.Type}";
                // Top-level entries use the last module's next effect id as their cut.
                diffs[key] = Gff(data, part.Data, nextEffectId);

                // Only AVAILNPCn creature files are marked, and the captured number is the party
                // slot. Spawn marks are added first, then CurrentForce marks, each to whichever
                // lines it matches.
                if (entry.Type == ResourceType.Utc && AvailNpcFile.Match(entry.ResRef) is Match member && member.Success)
                {
                    MarkTheLoadsSpawn(world, int.Parse(member.Groups[1].Value), GffFile.Read(data).Root, diffs[key]);
                    MarkTheOriginalsNextLoad(world, GffFile.Read(data).Root, diffs[key]);
                }
            }
        }

        return (saved, diffs);
    }

    /// <summary>
    /// Marks a member's lines that the load's respawn explains: the XP catch-up and, in TSL, the move into the player's faction.
    /// </summary>
    private static void MarkTheLoadsSpawn(GameWorld world, int slot, GffStruct original, List<string> lines)
    {
        // Only slots in the current party are respawned. A member outside it keeps its lines
        // unmarked.
        if (!world.Party.Members.Contains(slot))
        {
            return;
        }

        // A percent of 0 is treated as 100, so the share is the whole pool and 100 / percent below
        // never divides by zero.
        int percent = world.PercentXP(slot);
        if (percent == 0)
        {
            percent = 100;
        }

        // The member's share of the party pool; the actual is allowed a rounding above it.
        int joining = world.Party.Available.TryGetValue(slot, out var p) ? p.JoiningXP : 0;
        // For example, a pool of 10000 at 80 percent gives a share of 8000.
        long pool = world.Party.XpPool, share = pool * percent / 100;
        for (int i = 0; i < lines.Count; i++)
        {
            // A root Experience line: group 1 is ours, group 2 the original's.
            var experience = Regex.Match(lines[i], @"^/Experience: (\d+), the original (\d+)$");
            // Needs the original's stored XP, less JoiningXP, to be below the share, and ours to
            // land near joining + share. For example, joining 500, share 8000 and original 3000:
            // 2500 < 8000, and ours 8501 is 1 off, within 100 / 80 + 1 = 2, so the line is marked.
            bool catchUp = experience.Success
                && original.GetInt("Experience", 0) - joining < share
                && Math.Abs(long.Parse(experience.Groups[1].Value) - joining - share) <= 100 / percent + 1;

            // TSL only: our FactionID equals the player's faction. With no player the prefix
            // becomes "/FactionID: , ", which matches no numeric line.
            bool placed = world.IsTsl && lines[i].StartsWith($"/FactionID: {world.Player?.Faction}, ", StringComparison.Ordinal);
            if (catchUp || placed)
            {
                lines[i] += SpawnMark;
            }
        }
    }

    /// <summary>
    /// Marks CurrentForce lines whose value is what the original's own next load would write.
    /// </summary>
    private static void MarkTheOriginalsNextLoad(GameWorld world, GffStruct original, List<string> lines)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            // Group 1 (ObjectId) is present for GIT creature rows and absent for a UTC root line.
            // Group 2 is our value.
            var match = CurrentForceLine.Match(lines[i]);
            if (!match.Success)
            {
                continue;
            }

            // A creature row's own record, or the file's root.
            var creature = match.Groups[1].Success
                ? original.GetList("Creature List").FirstOrDefault(c => c.GetInteger("ObjectId", 0).ToString() == match.Groups[1].Value) : original;
            // Current points are CurrentForce, else ForcePoints, else 0. The line is marked only
            // when ForceWrittenBackByTheOriginal gives exactly our value. A row whose ObjectId
            // isn't found leaves the line unmarked.
            if (creature != null && LevelRules.ForceWrittenBackByTheOriginal(world.Data, AsStored(world, creature), creature.GetInt("CurrentForce", creature.GetInt("ForcePoints", 0))) == int.Parse(match.Groups[2].Value))
            {
                lines[i] += NextLoadMark;
            }
        }
    }

    /// <summary>
    /// A saved creature record, read back the way the original's load stores it.
    /// </summary>
    private static CreatureObject AsStored(GameWorld world, GffStruct s)
    {
        // Object id 0. Only tag, race, force fields, multiplier set and PC level at spawn are
        // copied here, plus three abilities defaulting to 10 and the class list.
        var c = new CreatureObject(0, s.GetString("Tag")) { World = world, Race = s.GetInt("Race"), BaseForcePoints = s.GetInt("ForcePoints"), BonusForcePoints = s.GetInt("BonusForcePoints"), MultiplierSet = s.GetInt("MultiplierSet"), PCLevelAtSpawn = s.GetInt("PCLevelAtSpawn") };
        c.Abilities[(int)Ability.Wisdom] = s.GetInt("Wis", 10);
        c.Abilities[(int)Ability.Charisma] = s.GetInt("Cha", 10);
        c.Abilities[(int)Ability.Constitution] = s.GetInt("Con", 10);
        c.Classes.AddRange(s.GetList("ClassList").Select(x => (x.GetInt("Class"), x.GetInt("ClassLevel"))));
        return c;
    }

    /// <summary>
    /// Normalises the parsed trees, never the byte arrays, then returns header checks followed by
    /// GffDiff's lines.
    /// </summary>
    private static List<string> Gff(byte[] original, byte[] ours, long effectIdsFrom = long.MaxValue, bool loadedIfo = false, GameWorld? loadedGit = null)
    {
        var theirFile = GffFile.Read(original);
        var ourFile = GffFile.Read(ours);
        // Order matters: the original's queue is cut to written events and ours loses the load's
        // own entries before TheLoadsEventsLast. Its all-matched test then counts against the
        // filtered original queue.
        if (loadedIfo)
        {
            WrittenEventsOnly(theirFile.Root);
            WithoutTheLoadsOwnLeaps(ourFile.Root);
            TheLoadsEventsLast(theirFile.Root, ourFile.Root);
        }

        if (loadedGit != null)
        {
            // Only the original's stores are reordered. Ours are compared as written.
            StoresAsTheirLoadLeavesThem(loadedGit.Data, theirFile.Root);
        }

        var lines = new List<string>();
        if (theirFile.FileType != ourFile.FileType)
        {
            lines.Add($"file type '{ourFile.FileType}', the original '{theirFile.FileType}'");
        }

        // A GFF header holds the file type in bytes 0–3 and the version in bytes 4–7. Only our
        // side is checked.
        if (Encoding.ASCII.GetString(ours, 4, 4) != "V3.2")
        {
            lines.Add("version not V3.2");
        }

        // The original pass fills originalIds, so it must run before ours, whose filter consults
        // it.
        var originalIds = new HashSet<ulong>();
        NormaliseEffects(theirFile.Root, true, effectIdsFrom, originalIds);
        NormaliseEffects(ourFile.Root, false, effectIdsFrom, originalIds);
        // The empty root path makes every GffDiff path start with "/".
        lines.AddRange(GffDiff.Compare(theirFile.Root, ourFile.Root, ""));
        return lines;
    }

    /// <summary>
    /// Keeps the effects a load reads back, in id order; on our side only those below the load's first id or known from the original.
    /// </summary>
    private static void NormaliseEffects(GffStruct s, bool original, long effectIdsFrom, HashSet<ulong> originalIds)
    {
        // Iterates a snapshot because Set replaces the EffectList field during the loop.
        foreach (var field in s.Fields.ToList())
        {
            switch (field.Value)
            {
                case GffStruct child:
                    NormaliseEffects(child, original, effectIdsFrom, originalIds);
                    break;
                case GffList list:
                    if (field.Label == "EffectList")
                    {
                        // Keeps effects with SkipOnLoad 0, Type not 68, and SubType's low three
                        // bits equal to 1 or 2. On our side an effect must also have an id below
                        // the cut or an id the original kept. With a cut of 500, our id 480 stays,
                        // 520 is dropped, and 510 stays if the original has 510.
                        var kept = list
                            .Where(e => e.GetInt("SkipOnLoad", 0) == 0 && e.GetInt("Type", 0) != 68 && (e.GetInt("SubType", 0) & 7) is 1 or 2
                                && (original || e.GetInteger("Id", 0) < effectIdsFrom || originalIds.Contains((ulong)e.GetInteger("Id", 0))))
                            .OrderBy(e => e.GetInteger("Id", 0)).ThenBy(e => e.GetInteger("Type", 0)).ToList();
                        if (original)
                        {
                            // Ids are collected from the whole original file, so an effect the
                            // original holds on another object still counts.
                            originalIds.UnionWith(kept.Select(e => (ulong)e.GetInteger("Id", 0)));
                        }

                        // Sorting by Id then Type removes differences that come only from list
                        // order.
                        s.Set("EffectList", GffFieldType.List, new GffList(kept));
                    }

                    // The recursion walks the list as it was before filtering.
                    foreach (var child in list)
                    {
                        NormaliseEffects(child, original, effectIdsFrom, originalIds);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Keeps only event ids 1, 5, 8 and 11 of the original's queue. It does nothing when there is
    /// no queue.
    /// </summary>
    private static void WrittenEventsOnly(GffStruct ifo)
    {
        if (ifo.Contains("EventQueue"))
        {
            ifo.Set("EventQueue", GffFieldType.List, new GffList(ifo.GetList("EventQueue").Where(e => e.GetInteger("EventId", 0) is 1 or 5 or 8 or 11)));
        }
    }

    private static void WithoutTheLoadsOwnLeaps(GffStruct ifo)
    {
        if (!ifo.Contains("EventQueue"))
        {
            return;
        }

        // For example, Mod_PauseTime 12000 gives 12300. Our EventId 5 entries with EventData Type
        // 103, on Mod_PauseDay at that time, are removed.
        long due = ifo.GetInteger("Mod_PauseTime", 0) + 300;
        ifo.Set("EventQueue", GffFieldType.List, new GffList(ifo.GetList("EventQueue").Where(e =>
            !(e.GetInteger("EventId", 0) == 5
              && e.GetStruct("EventData")?.GetInteger("Type", 0) == 103
              && e.GetInteger("Day", 0) == ifo.GetInteger("Mod_PauseDay", 0)
              && e.GetInteger("Time", 0) == due))));
    }

    /// <summary>
    /// Puts our events that match the original's first, in the original's order, when every one of them is matched.
    /// </summary>
    private static void TheLoadsEventsLast(GffStruct original, GffStruct ours)
    {
        // Identifies an event by day, time, object, event id and instruction pointer, with -1 when
        // there is no EventData.
        static (long, long, long, long, long) EventKey(GffStruct e) =>
            (e.GetInteger("Day", 0), e.GetInteger("Time", 0), e.GetInteger("ObjectId", 0), e.GetInteger("EventId", 0),
             e.GetStruct("EventData")?.GetInteger("InstructionPtr", 0) ?? -1);

        if (!original.Contains("EventQueue") || !ours.Contains("EventQueue"))
        {
            return;
        }

        var rest = ours.GetList("EventQueue").ToList();
        var matched = new List<GffStruct>();
        foreach (var e in original.GetList("EventQueue"))
        {
            // Takes the first still-unmatched event with an equal key, so duplicates each consume
            // one.
            int index = rest.FindIndex(o => EventKey(o) == EventKey(e));
            if (index >= 0)
            {
                matched.Add(rest[index]);
                rest.RemoveAt(index);
            }
        }

        // Only a full match reorders: original [A, B] and ours [X, B, A] become [A, B, X].
        // Otherwise ours keeps its raw order for GffDiff.
        if (matched.Count == original.GetList("EventQueue").Count)
        {
            ours.Set("EventQueue", GffFieldType.List, new GffList(matched.Concat(rest)));
        }
    }

    /// <summary>
    /// Orders each store's items by value, most valuable first, as a load leaves them.
    /// </summary>
    internal static void StoresAsTheirLoadLeavesThem(GameData data, GffStruct git)
    {
        foreach (var store in git.GetList("StoreList"))
        {
            // OrderByDescending is stable, so items of equal value keep their file order. The plot
            // flag goes to StoreRules.Value as a bool.
            var items = store.GetList("ItemList")
                .OrderByDescending(i => StoreRules.Value(data, i.GetInt("BaseItem", 0), i.GetInt("AddCost", 0), i.GetInt("Plot", 0) != 0)).ToList();
            for (int i = 0; i < items.Count; i++)
            {
                // StructType is renumbered 0..n-1 to follow the new order.
                items[i].StructType = (uint)i;
            }

            store.Set("ItemList", GffFieldType.List, new GffList(items));
        }
    }

    /// <summary>
    /// Drops the boolean globals the game doesn't declare, repacking their bits.
    /// </summary>
    private static byte[] DeclaredGlobalsOnly(GameWorld world, byte[] bytes)
    {
        var file = GffFile.Read(bytes);
        var root = file.Root;
        var names = root.GetList("CatBoolean");
        var bits = root.Get<byte[]>("ValBoolean", Array.Empty<byte>());
        // Bits are read most-significant first: name 10 sits in byte 1 under mask 128 >> 2 = 32.
        var declared = names.Select((n, i) => (Name: n, Value: (bits[i / 8] & (128 >> i % 8)) != 0))
            .Where(x => world.Globals.IsDeclared(x.Name.GetString("Name", ""), "Boolean")).ToList();
        if (declared.Count == names.Count)
        {
            // When nothing is dropped, the input bytes are returned without a rewrite.
            return bytes;
        }

        // Holds declared.Count / 8 + 1 bytes, so 10 names take 2.
        var packed = new byte[declared.Count / 8 + 1];
        for (int i = 0; i < declared.Count; i++)
        {
            if (declared[i].Value)
            {
                packed[i / 8] |= (byte)(128 >> i % 8);
            }
        }

        root.Set("CatBoolean", GffFieldType.List, new GffList(declared.Select(x => x.Name)));
        root.Set("ValBoolean", GffFieldType.Binary, packed);
        return file.Write();
    }

    /// <summary>
    /// A next-id counter at or ahead of the original's, or a start second within two of it around the minute.
    /// </summary>
    public static bool Counter(string line)
    {
        var counter = Regex.Match(line, @"/(Mod_Effect_NxtId|Mod_NextObjId0): (\d+), the original (\d+)$");
        if (counter.Success)
        {
            // Passes when ours is at or above the original's value, for either counter.
            return ulong.Parse(counter.Groups[2].Value) >= ulong.Parse(counter.Groups[3].Value);
        }

        var second = Regex.Match(line, @"/Mod_StartSecond: (\d+), the original (\d+)$");
        if (!second.Success)
        {
            return false;
        }

        int apart = Math.Abs(int.Parse(second.Groups[1].Value) - int.Parse(second.Groups[2].Value));
        // Distance is taken around a 60-second wrap: 59 against 1 gives apart 58, min(58, 2) = 2,
        // so it passes.
        return Math.Min(apart, 60 - apart) <= 2;
    }

    /// <summary>
    /// Returns a label with its reason, or null for an unexplained line. Checks run in order and
    /// the first match wins: Accepted, then in TSL AcceptedTsl and member alignment, then
    /// KnownGaps, counters, the two markers, and finally the last module's load rules and scripts.
    /// </summary>
    public static string? Classify(string file, string line, SaveFacts save)
    {
        var text = file + " | " + line;

        foreach (var rule in Accepted)
        {
            var (pattern, reason) = rule;
            if (pattern.IsMatch(text))
            {
                return "accepted: " + reason;
            }
        }

        if (save.Game == GameKind.TSL)
        {
            foreach (var rule in AcceptedTsl)
            {
                var (pattern, reason) = rule;
                if (pattern.IsMatch(text))
                {
                    return "accepted: " + reason;
                }
            }

            // Alignment lines are accepted only for slots listed in save.Members.
            if (MemberGoodEvil.Match(text) is Match alignment && alignment.Success && save.Members.Contains(int.Parse(alignment.Groups[1].Value)))
            {
                return "accepted: " + MemberGoodEvilReason;
            }
        }

        foreach (var rule in KnownGaps)
        {
            var (pattern, reason) = rule;
            if (pattern.IsMatch(text))
            {
                return "known gap: " + reason;
            }
        }

        if (Counter(line))
        {
            return "counter ahead";
        }

        // LoadRules[1] must stay the SpawnMark rule, since its reason is taken by index.
        if (line.EndsWith(SpawnMark, StringComparison.Ordinal))
        {
            return "load rule: " + LoadRules[1].Reason;
        }

        if (line.EndsWith(NextLoadMark, StringComparison.Ordinal))
        {
            return "load rule: " + NextLoadReason;
        }

        // The last module's files carry what the load itself did.
        if (file.StartsWith(save.LastModule + ".sav/", StringComparison.OrdinalIgnoreCase))
        {
            // LoadRules and LoadScripts are matched against the line alone, without the file
            // prefix.
            foreach (var rule in LoadRules)
            {
                var (pattern, reason) = rule;
                if (pattern.IsMatch(line))
                {
                    return "load rule: " + reason;
                }
            }

            foreach (var rule in LoadScripts)
            {
                var (pattern, reason) = rule;
                if (pattern.IsMatch(line))
                {
                    return "load scripts: " + reason;
                }
            }

            // With no Replaced record, one-sided objects stay unexplained.
            if (save.Replaced is { } r)
            {
                // An object present on one side only, which the load's scripts created or destroyed.
                if (OneSidedObject.Match(line) is Match one && one.Success && (one.Groups[2].Value == "extra" ? r.Created : r.Destroyed).Contains(uint.Parse(one.Groups[1].Value)))
                {
                    return "load scripts: the load's scripts replaced this object";
                }
            }
        }

        // Null puts the line into Unexplained's result.
        return null;
    }

    /// <summary>
    /// The diff lines no rule explains, each as "file | line".
    /// </summary>
    public static List<string> Unexplained(Dictionary<string, List<string>> diffs, SaveFacts save) =>
        diffs.SelectMany(kv => kv.Value.Where(line => Classify(kv.Key, line, save) == null).Select(line => kv.Key + " | " + line))
            .ToList();

    /// <summary>
    /// Matches a top-level list row present on one side only: group 1 is its ObjectId, group 2
    /// "extra" (ours only) or "missing".
    /// </summary>
    private static readonly Regex OneSidedObject = new(@"^/[^/\[]+\[ObjectId=(\d+)\]: (extra|missing)\b");

    /// <summary>
    /// Case-insensitive AVAILNPCn ResRef, where group 1 is the party slot.
    /// </summary>
    private static readonly Regex AvailNpcFile = new(@"^availnpc(\d+)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Optional creature-row prefix with ObjectId in group 1, and our CurrentForce value in group
    /// 2.
    /// </summary>
    private static readonly Regex CurrentForceLine = new(@"^(?:/Creature List\[ObjectId=(\d+)\])?/CurrentForce: (-?\d+), the original -?\d+$");

    /// <summary>
    /// Matched against "file | line" for both games, before any other rule.
    /// </summary>
    public static readonly (Regex Pattern, string Reason)[] Accepted =
    [
        (new Regex(@"/CombatInfo/"), "CombatInfo is a cache the original rebuilds on load (14.3.4)"),
        (new Regex(@"/PerceptionList: "), "perception lists aren't kept: everyone re-perceives (14.5)"),
        (new Regex(@"/CombatRoundData/"), "a resumed round writes Pelbenia's fields: no pre-rolled AttackList, neutral DodgeTarget/counters (9.6, 14.5)"),
        (new Regex(@"^AVAILNPC\d+\.Utc \| /ActionList", RegexOptions.IgnoreCase), "a member's saved FollowLeader isn't restored, the joining's own is queued after its restored actions (11.3 \"Fixed in Pelbenia\")"),
        (new Regex(@"^AVAILNPC\d+\.Utc \| /BrObjectId: extra", RegexOptions.IgnoreCase), "Pelbenia-only: the member's id at the save, for saved actions naming it; the original ignores it (11.3 \"Fixed in Pelbenia\", 12.3)"),
        (new Regex(@"Creature List\[ObjectId=\d+\]/Animation: 10000, "), "ambient and looping animation ids aren't kept: 10000, a valid pose (14.3.9)"),
        (new Regex(@"(^AVAILNPC\d+\.Utc \| |/Mod_PlayerList\[0\])/Animation: 10000, the original \d+$", RegexOptions.IgnoreCase), "a stored record's Animation isn't read back: a party member and the player load at 10000, as in the original (research/combat.md 5f.2 item 4 \"Read back only by the saved-creature loader\")"),
        (new Regex(@"(Creature List\[ObjectId=\d+\]/|^AVAILPUP\d\.Utc \| /)[XY]Position: ", RegexOptions.IgnoreCase), "creatures are moved to a safe spot on load (8.16 step 3; a puppet: research/puppets.md 2, 839)"),
        (new Regex(@"(Door|Placeable) List\[ObjectId=\d+\]/EffectList: extra \(ours list of 0\)"), "a script's effect loop took the Hardness resistance off (101PER's PrisonRoomDr, no list in the file); a load makes it again (ApplyHardness): an empty list reads as an absent one (14.3.4)"),
        (new Regex(@"/Mod_StartMiliSec: "), "the calendar's milliseconds follow Pelbenia's world timer (unverified)"),
        (new Regex(@"^PARTYTABLE\.res \| /PT_(GOLD|FB_MSG_LIST)"), "the arrival's party OnSpawns ran (11.5): k_pdan_trask_9 hands Trask random treasure (credits) one time in four"),
        (new Regex(@"^savenfo\.res \| /(TIMESTAMP|PCNAME): extra"), "TSL's TIMESTAMP and PCNAME in both games, for the newest-first list (save-load.md 16.4, 16.7); K1's original reads savenfo by label (12.3)"),
        (new Regex(@"^savenfo\.res \| /(BRDIFFICULTY|BRCAMPAIGN|BRLASTAUTOSAVE): extra"), "Pelbenia's save difficulty, playthrough id and last autosave's played time, both games (save-load.md 15.14.4, 15.14.6, 16.9); the originals read savenfo by label (12.3)"),
        (new Regex(@"^savenfo\.res \| /TLKTABLEGENDER: extra"), "the Polish K1's talk gender, written on every K1 install (research/dialogf-tlk.md 5); the English exe reads savenfo by label (12.3)"),
    ];

    /// <summary>
    /// Matched against "file | line" for TSL saves only, after Accepted.
    /// </summary>
    public static readonly (Regex Pattern, string Reason)[] AcceptedTsl =
    [
        (new Regex(@"^AVAILPUP\d\.Utc \| /ActionList", RegexOptions.IgnoreCase), "a load empties a puppet's queue, as the original's SpawnAvailablePUP does, and the first heartbeat queues the follow again (research/puppets.md 2, 6)"),
        (new Regex(@"^savenfo\.res \| /PORTRAIT[12]: \S+, the original \S+$"), "a load rebuilds the client party's ring (11.13 rule 5)"),
    ];

    /// <summary>
    /// Captures the slot of a member's GoodEvil line. Classify accepts it only in TSL and only for
    /// slots in save.Members.
    /// </summary>
    private static readonly Regex MemberGoodEvil = new(@"^AVAILNPC(\d+)\.Utc \| /GoodEvil: ", RegexOptions.IgnoreCase);

    /// <summary>
    /// Empty here. Classify still walks it after the accepted rules, before the counter check.
    /// </summary>
    public static readonly (Regex Pattern, string Reason)[] KnownGaps = [];

    /// <summary>
    /// Matched against the line alone, only for files inside the last module's save, after
    /// LoadRules.
    /// </summary>
    public static readonly (Regex Pattern, string Reason)[] LoadScripts =
    [
        (new Regex(@"/ActionList: \d+ entries"), "the load's scripts queued actions"),
        (new Regex(@"/EventQueue: \d+ entries"), "the load's scripts posted DelayCommands"),
        (new Regex(@"Creature List\[ObjectId=\d+\]/Animation: \d+, the original 10000$"), "the area OnEnter held an animation (301NAR's k_301_mapenter lays Bik down at every entry)"),
        (new Regex(@"/Mod_PlayerList\[0\]/EffectList: 0 entries, the original 1 \(ours \[\], the original \[62/\d+/0\]\)$"), "the area OnEnter disguised the player again: the saved disguise gives way to one with a new id (104PER's a_104per_enter, the space suit)"),
    ];

    /// <summary>
    /// Matched against the line alone inside the last module's save. Classify also reads entry 1's
    /// reason directly for SpawnMark lines, so the order of entries matters.
    /// </summary>
    public static readonly (Regex Pattern, string Reason)[] LoadRules =
    [
        (new Regex(@"Creature List\[ObjectId=\d+\]/ItemList\[ObjectId=\d+\]/NewItem: 1, the original 0$"), "a creature's saved ItemList enters its repository as new (ReadItemsFromGff, item-properties.md 'AddItem'); the saved 0s are weapons a fight took off (RunUnequip goes back plain)"),
        (new Regex(Regex.Escape(SpawnMark) + "$"), "every member is spawned again at a load: its XP catch-up (level-up.md 13.1) and TSL's move into the player's faction (world.md \"Party table\")"),
    ];
}
