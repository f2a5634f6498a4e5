using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// The Save and Load screen's contents (K1_ExtAdded.md &sect;&sect;3.4-3.6): the list of save
    /// folders, which of them a mode offers, and what each row reads as once its `savenfo.res`
    /// labels are read. A folder with no readable `savenfo.res` reads as an empty row, and a folder
    /// holding a `CORRUPT` file as a corrupt one.
    /// </summary>
    public static class SaveList
    {
        /// <summary>tlk 1590 "New Save", the Save screen's stamped row (savegame.dlg: 99).</summary>
        public const int NewSlotStrRef = 1590;

        /// <summary>tlk 1593 "Autosave", savegame.dlg's string 85 (84 is the TSL string).</summary>
        public const int AutoSaveStrRef = 1593;

        /// <summary>tlk 1588 "Save", the Save screen's caption (savegame.dlg string 87).</summary>
        public const int SaveTitleStrRef = 1588;

        /// <summary>tlk 1585 "Load", the Load screen's caption (savegame.dlg string 89).</summary>
        public const int LoadTitleStrRef = 1585;

        /// <summary>tlk 1587 "Save", the cartouche captioning the editbox (savegame.dlg string 122).</summary>
        public const int SaveButtonStrRef = 1587;

        /// <summary>tlk 1589 "Load", the cartouche captioning the editbox on Load (savegame.dlg string 127).</summary>
        public const int LoadButtonStrRef = 1589;

        /// <summary>
        /// tlk 1591 "Overwrite" (savegame.dlg 119; 83 in the TSL dialog): the Save row's button, in
        /// place of `SaveButtonStrRef`, on an occupied slot.
        /// </summary>
        public const int OverwriteStrRef = 1591;

        /// <summary>
        /// tlk 1592 "Delete" (savegame.dlg 140; 91 in the TSL dialog): the Save and Load screens'
        /// delete button on a row that is not read-only.
        /// </summary>
        public const int DeleteStrRef = 1592;

        /// <summary>tlk 32155 "Load in Game", the prompt's third option (savegame.dlg string 2308).</summary>
        public const int LoadInGameStrRef = 32155;

        /// <summary>
        /// tlk 42490 "Only fifteen games can be saved. Continue?", the prompt behind the Save row
        /// when no slot is left (savegame.dlg string 2027).
        /// </summary>
        public const int MaxSavesStrRef = 42490;

        /// <summary>
        /// tlk 42491 "The Game must be loaded in order to be saved...." (savegame.dlg string 2028):
        /// the ::2028 prompt the engine's Save handler opens.
        /// </summary>
        public const int NoSavesStrRef = 42491;

        /// <summary>The marker the engine appends when the folder is this install's Saves\ folder.</summary>
        public const string OriginalMarker = " (original)";

        /// <summary>The marker appended when the folder is a Pelbenia saves folder.</summary>
        public const string PelbeniaMarker = " (Pelbenia)";

        /// <summary>The engine's save block size, in bytes (an empty save is six blocks).</summary>
        public const int BlockBytes = 16384;

        /// <summary>The blocks the Save screen's new-save cartouche reserves.</summary>
        public const int NewSlotBlocks = 1600;

        /// <summary>The blocks `GlobalVarOptions` trades for an options GFF this install lacks.</summary>
        public const int NoOptionsBlocks = 2;

        /// <summary>
        /// The name a row shows (K1_ExtAdded.md &sect;3.6.3): the name the save recorded at its
        /// save, else the exe's marker - "Corrupt Save" for a save the recorded outcome marks
        /// corrupt, "Old SaveGame" for one that records no name - each in the game's own language
        /// at `page`.
        /// </summary>
        public static string NameOf(SaveEntry entry, TextCodePage page = null)
        {
            // A recorded name wins even when empty; only an absent SAVEGAMENAME falls through to
            // the marker, and a corrupt row is built with a null name so it always shows the
            // corrupt marker.
            return entry.SavedName ?? ExeWords.OnPage(page,
                entry.Corrupt ? () => ExeWords.CorruptSave : () => ExeWords.OldSaveGame);
        }

        /// <summary>The suffix the row's name carries (K1_ExtAdded.md &sect;3.5.6): none for a writable folder.</summary>
        public static string Marker(SaveEntry entry)
        {
            if (!entry.ReadOnly) return "";
            // Install and mod saves both read as the original install's; every other read-only
            // source gets the Pelbenia marker.
            return entry.Source is SaveSource.Install or SaveSource.Mod ? OriginalMarker : PelbeniaMarker;
        }

        /// <summary>
        /// The slot a folder name leads with (K1_ExtAdded.md &sect;3.4.2): the engine's `atoi` - the
        /// blanks, then the digits up to the first non-digit or once the value passes a billion. 0 for
        /// a name a programmatic save left without digits, which sorts first.
        /// </summary>
        public static int SlotOf(string folderName)
        {
            // Only the part before the first " - " is scanned, so digits in the save's title never
            // reach the slot.
            var dash = folderName.IndexOf(" - ", StringComparison.Ordinal);
            var lead = dash >= 0 ? folderName[..dash] : folderName;
            var slot = 0;
            var i = 0;
            while (i < lead.Length && lead[i] == ' ') i++;
            // The bound is checked before each digit, so the value can pass a billion by one more
            // digit; "9999999999" reads 999999999 then 9999999990? No: the check at 999999999
            // passes and the next step overflows int, so names that long wrap.
            while (i < lead.Length && char.IsAsciiDigit(lead[i]) && slot <= 1_000_000_000)
            {
                // "  12 - Endar" gives 1 then 12; "12a" stops at 'a' with 12.
                slot = slot * 10 + (lead[i] - '0');
                i++;
            }
            return slot;
        }

        /// <summary>
        /// The immediate subfolders of a saves root, in the engine's `FindFiles` order: an
        /// ordinal sort of the lower-cased names (K1_ExtAdded.md &sect;3.4.1).
        /// </summary>
        public static IReadOnlyList<string> Folders(string root)
        {
            if (root == null || !Directory.Exists(root)) return Array.Empty<string>();
            try
            {
                // Lower-casing before an ordinal sort keeps the order independent of the host's
                // culture and of case, so "Game2" and "game10" sort as the engine lists them.
                return Directory.GetDirectories(root)
                    .OrderBy(f => Path.GetFileName(f).ToLowerInvariant(), StringComparer.Ordinal)
                    .ToList();
            }
            // A held or unreadable saves root gives no rows.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
        }

        /// <summary>
        /// One folder's row (K1_ExtAdded.md &sect;&sect;3.5.1, 3.5.4): `savenfo.res`'s labels,
        /// the time in seconds, and the `CHEATUSED` flags the build reads (&sect;3.5.5); a name not
        /// given reads empty. `tlk` gives the hero's name its fallback where names are derived.
        /// </summary>
        public static SaveEntry ReadEntry(string folder, SaveSource source, TlkFile tlk = null, bool deriveNames = false,
            GameKind game = GameKind.K1, SaveNameIndex names = null, TextCodePage page = null)
        {
            page ??= SaveCharacterName.PageOf(tlk);
            // Trailing separators are trimmed first, else GetFileName returns empty and the slot
            // reads 0.
            var slot = SlotOf(Path.GetFileName(folder.TrimEnd('\\', '/')));
            var flags = SaveRowFlags.Existing;
            // A CORRUPT marker wins over any savenfo.res present; the row keeps only its slot,
            // folder and file stamp, and its name is null so NameOf shows the corrupt marker.
            if (File.Exists(PathUtil.FileIn(folder, "CORRUPT")))
                return new SaveEntry(slot, folder, flags | SaveRowFlags.Corrupt, source, "", 0, null,
                    "", "", "", "", "", FileStamp(folder), "", null, "", 0);

            GffStruct info;
            try
            {
                // A missing file, a held file or a malformed GFF all fall to the empty row below
                // rather than failing the whole list.
                info = GffFile.Read(File.ReadAllBytes(PathUtil.FileIn(folder, "savenfo.res")), page).Root;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException
                or UnauthorizedAccessException or ArgumentException)
            {
                info = null;
            }
            if (info == null)
                return new SaveEntry(slot, folder, flags, source, "", 0, null,
                    "", "", "", "", "", FileStamp(folder), "", null, "", 0);

            // TSL keeps a modded bit beside the cheat bit; K1 reads any value as cheating.
            var cheat = info.GetInt("CHEATUSED", 0);
            // In TSL, CHEATUSED 2 alone marks the save modded without marking it cheated; in K1
            // the same value reads as cheating.
            if (game == GameKind.TSL)
            {
                if ((cheat & 1) != 0) flags |= SaveRowFlags.CheatUsed;
                if ((cheat & 2) != 0) flags |= SaveRowFlags.Modded;
            }
            else if (cheat != 0)
                flags |= SaveRowFlags.CheatUsed;
            if (info.GetInt("REBOOTAUTOSAVE", 0) != 0) flags |= SaveRowFlags.RebootAutosave;
            if (info.GetInt("PCAUTOSAVE", 0) != 0) flags |= SaveRowFlags.PcAutosave;

            // TIMEPLAYED is cast to uint, so a negative stored value wraps to a large count rather
            // than reading as zero.
            var entry = new SaveEntry(slot, folder, flags, source,
                info.GetString("AREANAME", ""),
                (uint)info.GetInteger("TIMEPLAYED", 0L),
                info.Contains("SAVEGAMENAME") ? info.GetString("SAVEGAMENAME", "") : null,
                "", "", "",
                info.GetString("SCREENSHOT", ""),
                info.GetString("LASTMODULE", ""),
                info.Contains("TIMESTAMP") ? (ulong)info.GetInteger("TIMESTAMP", 0L) : FileStamp(folder),
                deriveNames ? SaveCharacterName.For(folder, info, tlk, game, names, page) : info.GetString("PCNAME", ""),
                SaveDifficulty.Read(info),
                SaveCampaign.Read(info),
                info.GetInt("TLKTABLEGENDER", 0));

            // A live-content bit whose LIVEn name is empty marks the save as missing that content.
            var live = info.GetInt("LIVECONTENT", 0);
            // Only the low six bits are checked, matching LIVE1 to LIVE6; the first missing one
            // returns at once, and that row keeps empty portraits.
            for (var i = 0; i < 6; i++)
                if ((live & 1 << i) != 0 && info.GetString($"LIVE{i + 1}", "").Length == 0)
                    return entry with { Flags = flags | SaveRowFlags.MissingLiveContent };

            return entry with
            {
                Portrait0 = info.GetString("PORTRAIT0", ""),
                Portrait1 = info.GetString("PORTRAIT1", ""),
                Portrait2 = info.GetString("PORTRAIT2", ""),
            };
        }

        /// <summary>
        /// The rows a mode offers: the writable root's saves newest first; on Save only its numbered
        /// ones, led by the new-save cartouche; on Load followed by the other root's saves, newest
        /// first, and each distinct mod root's saves by slot, all read-only.
        /// </summary>
        public static List<SaveEntry> Build(SaveLoadMode mode, string pelbeniaRoot, string installRoot, TlkFile tlk = null,
            bool deriveNames = false, GameKind game = GameKind.K1, SaveNameIndex names = null, int parallelism = 0,
            SavesLocation location = SavesLocation.Pelbenia, IReadOnlyList<string> modRoots = null, TextCodePage page = null)
        {
            // Whichever location is writable, its folders are always read from pelbeniaRoot and the
            // other location's from installRoot.
            var (writeSource, otherSource) = location != SavesLocation.Original
                ? (SaveSource.Pelbenia, SaveSource.Install)
                : (SaveSource.Install, SaveSource.Pelbenia);
            var rows = NewestFirst(ReadEntries(Folders(pelbeniaRoot), writeSource, tlk, deriveNames, game, names, parallelism, page)
                .Select(e => e with { ReadOnly = false }));

            if (mode == SaveLoadMode.Save)
            {
                // Slots 0 and 1 are the quicksave and autosave, which the Save screen never offers
                // to overwrite.
                var numbered = rows.Where(e => e.Slot >= 2).ToList();
                // With all 998 numbered slots taken, the cartouche gets slot -1.
                var newSlot = NewSlot(numbered.Select(r => r.Slot)).GetValueOrDefault(-1);
                // A null folder is what makes this row the new-save cartouche.
                numbered.Insert(0, new SaveEntry(newSlot, null, default, writeSource, "", 0, "",
                    "", "", "", "", "", 0, "", null, "", 0) { ReadOnly = false });
                return numbered;
            }

            // The same folder named twice is read once.
            if (installRoot != null && pelbeniaRoot != null && string.Equals(
                    Path.GetFullPath(installRoot).TrimEnd('\\', '/'),
                    Path.GetFullPath(pelbeniaRoot).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                installRoot = null;

            // A null installRoot yields no folders, so a root matching the writable one adds
            // nothing here.
            rows.AddRange(NewestFirst(ReadEntries(Folders(installRoot), otherSource, tlk, deriveNames, game, names, parallelism, page)
                .Select(e => e with { ReadOnly = true })));
            if (modRoots == null) return rows;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both loaded roots are marked seen so a mod root naming either of them is not listed
            // again as mod saves.
            foreach (var root in new[] { pelbeniaRoot, installRoot })
                if (root != null) seen.Add(SaveFolders.Key(root));
            foreach (var modRoot in modRoots)
            {
                // HashSet.Add returns false on a repeat, so each mod root is read once however
                // often it is named.
                if (!seen.Add(SaveFolders.Key(modRoot))) continue;
                rows.AddRange(ReadEntries(Folders(modRoot), SaveSource.Mod, tlk, deriveNames, game, names, parallelism, page)
                    .Select(e => e with { ReadOnly = true })
                    .OrderBy(e => e.Slot));
            }
            return rows;
        }

        /// <summary>The rows a mode offers from a resolved set of save folders.</summary>
        public static List<SaveEntry> Build(SaveLoadMode mode, SaveFolders folders, TlkFile tlk = null,
            bool deriveNames = false, GameKind game = GameKind.K1, SaveNameIndex names = null, int parallelism = 0,
            TextCodePage page = null)
            => Build(mode, folders.Write, folders.Other, tlk, deriveNames, game, names, parallelism,
                folders.Location, folders.ModSaves, page);

        /// <summary>Reads the folders in parallel, keeping their order.</summary>
        private static IEnumerable<SaveEntry> ReadEntries(IReadOnlyList<string> folders, SaveSource source, TlkFile tlk,
            bool deriveNames, GameKind game, SaveNameIndex names, int parallelism, TextCodePage page)
        {
            // AsOrdered keeps results in folder order despite parallel reads, so the later sorts
            // see a stable input.
            var query = folders.AsParallel().AsOrdered();
            // A parallelism of 0 or less leaves PLINQ's own default.
            if (parallelism > 0) query = query.WithDegreeOfParallelism(parallelism);
            return query.Select(f => ReadEntry(f, source, tlk, deriveNames, game, names, page));
        }

        /// <summary>Rows by descending timestamp, ties by slot.</summary>
        public static List<SaveEntry> NewestFirst(IEnumerable<SaveEntry> rows)
            => rows.OrderByDescending(r => r.Timestamp).ThenBy(r => r.Slot).ToList();

        /// <summary>
        /// A folder's fallback timestamp: the write time of its `savenfo.res`, else of the folder;
        /// 0 before 1602 or where it cannot be read.
        /// </summary>
        public static ulong FileStamp(string folder)
        {
            try
            {
                var info = PathUtil.FileIn(folder, "savenfo.res");
                var time = File.Exists(info) ? File.GetLastWriteTime(info) : Directory.GetLastWriteTime(folder);
                // Write times before 1602 read as 0, so such saves sort last among newest-first
                // rows.
                return time.Year < 1602 ? 0 : SaveGameWriter.Timestamp(time);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return 0;
            }
        }

        /// <summary>
        /// The slot a new save takes: one above the highest numbered slot (at least 2), else the
        /// smallest free one up to 999; null when all are taken.
        /// </summary>
        public static int? NewSlot(IEnumerable<int> slots)
        {
            var used = slots.Where(s => s >= 2).ToHashSet();
            // The next slot follows the highest one, not the first gap: slots {2, 5} give 6; only
            // past 999 are gaps reused.
            var next = Math.Max(2, used.Count == 0 ? 0 : used.Max() + 1);
            if (next <= 999) return next;
            for (var slot = 2; slot <= 999; slot++)
                if (!used.Contains(slot)) return slot;
            return null;
        }

        /// <summary>The slots the folders under <paramref name="root"/> lead with.</summary>
        public static IEnumerable<int> SlotsIn(string root)
            => Folders(root).Select(f => SlotOf(Path.GetFileName(f)));

        /// <summary>A row's whole shown text: the modded prefix, then the row body.</summary>
        public static string RowText(SaveEntry entry, Func<int, string> tlk, SaveStrings strings, TextCodePage page = null)
            => ModdedPrefix(entry, page) + RowBody(entry, tlk, strings, page);

        /// <summary>
        /// The display row's optional modded-save prefix (SAVE_FOLDERS.md &sect;16): localized text at
        /// a row marked modded, empty at any other row and at the new-save cartouche.
        /// </summary>
        /// <param name="page">The game's own page, when the caller has it.</param>
        public static string ModdedPrefix(SaveEntry entry, TextCodePage page = null)
        {
            static string Make() => Strings.T("menu.saveload.modded_prefix");

            if ((entry.Flags & SaveRowFlags.Modded) == 0 || entry.IsNewSlot) return "";
            if (page == null) return Make();
            return Strings.ForPage(page, Make);
        }

        internal static string RowBody(SaveEntry entry, Func<int, string> tlk, SaveStrings strings, TextCodePage page = null)
        {
            if (entry.IsNewSlot) return tlk(NewSlotStrRef);
            // Rows number from the slot less one, so slot 2 reads as game 1.
            var number = (entry.Slot - 1).ToString(CultureInfo.InvariantCulture);
            string text;
            switch (entry.Slot)
            {
                // The quicksave's and autosave's bare row (K1_ExtAdded.md &sect;3.5.7): "Autosave[ - hh:mm]".
                case 0: case 1:
                    // Slot 0 takes the game's quicksave string; slot 1 always takes the shared
                    // autosave string.
                    text = tlk(entry.Slot == 0 ? strings.QuickSave : AutoSaveStrRef)
                        + (strings.TimeInRow ? TimeText(entry, tlk, strings) : "");
                    break;
                default:
                    text = strings.TimeInRow
                        ? Tokens(tlk(strings.GameRow), number, Hours(entry), Minutes(entry), NameOf(entry, page))
                        : Tokens(tlk(strings.GameRow), number, NameOf(entry, page));
                    break;
            }
            // The marker goes ahead of the row's first " - " or line break.
            if (Marker(entry) is { Length: > 0 } marker)
            {
                var dash = text.IndexOf(" - ", StringComparison.Ordinal);
                var line = text.IndexOf('\n');
                // "Game 3 - Endar" with marker " (Pelbenia)" becomes "Game 3 (Pelbenia) - Endar";
                // without a dash or line break the marker goes at the end.
                var at = dash >= 0 && (line < 0 || dash < line) ? dash : line >= 0 ? line : text.Length;
                text = text.Insert(at, marker);
            }
            return text;
        }

        /// <summary>
        /// Row 3's time label alone (K1_ExtAdded.md &sect;3.5.7): the hours and minutes put into the
        /// game's time string, empty for the new-save cartouche.
        /// </summary>
        public static string TimeText(SaveEntry entry, Func<int, string> tlk, SaveStrings strings)
            => entry.IsNewSlot ? "" : Tokens(tlk(strings.RowTime), Hours(entry), Minutes(entry));

        /// <summary>Row 3's hours at the engine's own pad-free %d ("8").</summary>
        private static string Hours(SaveEntry entry)
            => (entry.TimePlayed / 3600).ToString(CultureInfo.InvariantCulture);

        /// <summary>Row 3's minutes within the hour, unpadded.</summary>
        private static string Minutes(SaveEntry entry)
            => (entry.TimePlayed / 60 % 60).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Substitutes what the engine's tokenizer does (dm_formatstring.nss &sect;17
        /// `TokenizeString`): each "&lt;CUSTOMn&gt;" becomes the n-th of <paramref name="values"/>.
        /// </summary>
        public static string Tokens(string text, params string[] values)
        {
            for (var i = 0; i < values.Length; i++)
                text = text.Replace($"<CUSTOM{i}>", values[i], StringComparison.Ordinal);
            return text;
        }

        /// <summary>
        /// Splits a save's <c>AREANAME</c> ("Location - Name") around its first '-': the location ends
        /// one character before it, the description starts two after it. No separator leaves the whole
        /// text as the location; a text too short to reach past the separator yields no description.
        /// </summary>
        public static (string Location, string Description) SplitAreaName(string areaName)
        {
            var dash = areaName.IndexOf('-');
            if (dash < 0) return (areaName, "");
            // Assumes one character, normally a space, before the dash: "Taris - Upper City" gives
            // "Taris" and "Upper City".
            var location = dash > 0 ? areaName[..(dash - 1)] : "";
            // A dash at the very end, or with one character after it, gives an empty description
            // instead of an out-of-range slice.
            var description = (dash + 2) <= areaName.Length ? areaName[(dash + 2)..] : "";
            return (location, description);
        }

        /// <summary>
        /// The right-hand description block for <paramref name="entry"/> in its <paramref name="mode"/>
        /// (ACTIVE_GAME.md &sect;SD): the new-save notice for a new-save slot or a corrupt save, and the
        /// area, cheat and screenshot text and the party portraits otherwise.
        /// <paramref name="tlk"/> reads 1590.
        /// </summary>
        public static SaveSidePanel Side(SaveEntry entry, SaveLoadMode mode, Func<int, string> tlk, TextCodePage page = null)
        {
            // The live notice fits a save selected at the loader only (K1_ExtAdded.md §4.2.2).
            var liveNotice = mode == SaveLoadMode.Load
                && (entry.Flags & SaveRowFlags.MissingLiveContent) != 0;
            // A corrupt save shows the same notice as the cartouche; the flag after it is set only
            // for a row with no folder on disk.
            if (entry.IsNewSlot || entry.Corrupt)
                return new(
                    Planet: "", Area: "", CentrePortrait: "", LeftPortrait: "", RightPortrait: "",
                    ScreenFile: null, ScreenTexture: "", ScreenText: tlk(NewSlotStrRef),
                    false, false, !entry.Exists, liveNotice);
            var (location, description) = SplitAreaName(entry.AreaName);
            var autosave = (entry.Flags & (SaveRowFlags.RebootAutosave | SaveRowFlags.PcAutosave)) != 0;
            var cheat = (entry.Flags & SaveRowFlags.CheatUsed) != 0;
            return new(
                Planet: location, Area: description,
                CentrePortrait: entry.Portrait0, LeftPortrait: entry.Portrait1, RightPortrait: entry.Portrait2,
                // An autosave shows its screenshot caption; only a manual save's thumbnail shows.
                ScreenFile: autosave ? null : PathUtil.FileIn(entry.Folder, "Screen.tga"),
                ScreenTexture: autosave ? entry.Screenshot : "",
                ScreenText: cheat ? ExeWords.OnPage(page, static () => ExeWords.CheatUsed) : "",
                cheat, entry.Deletable, false, liveNotice);
        }

        // ---------- buttons (ACTIVE_GAME.md §SD) ----------

        /// <summary>
        /// The blocks writing one more save would leave short (ACTIVE_GAME.md &sect;SD: 1600 blocks,
        /// 2 more where the install's options GFF is absent, less the free blocks), else 0.
        /// </summary>
        public static long DiskShortfall(long freeBytes, bool optionsMissing)
        {
            var required = NewSlotBlocks + (optionsMissing ? NoOptionsBlocks : 0);
            // Negative free space counts as none; free bytes are floored to whole blocks, so 16383
            // free bytes count as 0 blocks and the shortfall is 1600.
            return Math.Max(0, required - Math.Max(0L, freeBytes) / BlockBytes);
        }

        /// <summary>
        /// The shortfall's prompt figure: the engine's own `"%0.3f"` of the blocks in decimal
        /// megabytes (ACTIVE_GAME.md &sect;SD), invariant-culture regardless of locale.
        /// </summary>
        public static string ShortfallMegabytes(long blocks)
            => (blocks * (double)BlockBytes * 1e-6).ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// The slot the confirmed Save will write through (ACTIVE_GAME.md &sect;SD): a numbered row
        /// names its own, the new-save cartouche the smallest above the two reserved that `usedSlots`
        /// do not hold.
        /// </summary>
        public static int? TargetSlot(SaveEntry row, IEnumerable<int> usedSlots)
        {
            // A row already on a numbered slot keeps it even if usedSlots holds it; only the
            // cartouche and slots 0, 1 or out of range search.
            if (row.Slot is >= 2 and <= 999) return row.Slot;
            var used = usedSlots.ToHashSet();
            // Unlike NewSlot this takes the lowest gap: used {2, 5} gives 3.
            for (var slot = 2; slot <= 999; slot++)
                if (!used.Contains(slot)) return slot;
            return null;                                    // every slot occupied: no slot to write.
        }

        /// <summary>
        /// The Save screen's editbox seed when its caption opens (ACTIVE_GAME.md &sect;SD): the
        /// existing name for a numbered row, blank for the new-save cartouche. `page` names the
        /// game's page when the caller has it; without it the read follows the installed table.
        /// </summary>
        public static string InitialName(SaveEntry row, TextCodePage page = null)
            => row.IsNewSlot ? "" : NameOf(row, page);

        /// <summary>
        /// The joystick focus a Load that removed folder <paramref name="index"/> lands on (ACTIVE_GAME.md
        /// &sect;SD; engine: `SetUpMenus`): that index clamped into the shortened list, or -1 for an
        /// empty one.
        /// </summary>
        public static int AfterDelete(int index, int count) => count > 0 ? Math.Clamp(index, 0, count - 1) : -1;

        /// <summary>A keypad step's target (ACTIVE_GAME.md &sect;SD): <paramref name="direction"/> from
        /// the selection, wrapping at both ends; -1 for an empty list, 0 off the selection.</summary>
        public static int Step(int selected, int direction, int count)
        {
            if (count <= 0) return -1;
            if (selected < 0 || selected >= count) return 0;
            // Adding count before the second modulo keeps a negative step positive: selected 0,
            // direction -1, count 5 gives 4.
            return ((selected + direction) % count + count) % count;
        }
    }

    /// <summary>
    /// The Save and Load screens' save-name box (ACTIVE_GAME.md &sect;SD): limit 16, no filter, no
    /// multiline, keyboard only, two keys edit - Backspace and Delete truncate; any other code above
    /// 31 appends its one character.
    /// </summary>
    public static class SaveNameBox
    {
        /// <summary>The editbox limit (ACTIVE_GAME.md &sect;SD).</summary>
        public const int MaxLength = 16;

        /// <summary>
        /// One accepted keystroke (ACTIVE_GAME.md &sect;SD): Backspace (8) or Delete (127) drops the
        /// last character, leaving an empty text as it is; a text at the limit, a character below 32,
        /// or a code the game's character set does not hold accepts nothing; else the one character
        /// appends.
        /// </summary>
        public static string Type(string text, int code, TextCodePage page = null)
        {
            if (code is 8 or 127)
                return text.Length > 0 ? text[..^1] : text;
            // With no page every code of 32 or more is accepted; at the limit even a valid
            // character is dropped, but deletion still works.
            if (code < 32 || text.Length >= MaxLength || page?.Holds(code) == false)
                return text;
            // ConvertFromUtf32 may yield two chars for a code above U+FFFF, so such a text can
            // reach 17 chars.
            return text + char.ConvertFromUtf32(code);
        }

        /// <summary>
        /// The text the editbox shows while its caption owns it (ACTIVE_GAME.md &sect;SD): the name
        /// and the single "_" after it.
        /// </summary>
        public static string Shown(string text) => text + "_";
    }

    /// <summary>
    /// The tlk string references the display row carries, per game (ACTIVE_GAME.md &sect;SD;
    /// NEW_GAME_SCREEN.md &sect;8), and whether row 3 carries the time played.
    /// </summary>
    public sealed record SaveStrings(
        int QuickSave, int RowTime, int GameRow, int DiskSpace, bool TimeInRow)
    {
        /// <summary>K1's row strings (ACTIVE_GAME.md &sect;SD): 47991, 48205, 48519, 47989; row 3
        /// carries the time played.</summary>
        public static readonly SaveStrings K1 = new(47991, 48205, 48519, 47989, TimeInRow: true);
        /// <summary>The TSL row strings (ACTIVE_GAME.md &sect;SD): 48752, 48755, 1594, 48754; the exe
        /// drops the time from row 3 in TSL.</summary>
        public static readonly SaveStrings Tsl = new(48752, 48755, 1594, 48754, TimeInRow: false);

        /// <summary>The row's strings for <paramref name="game"/> (ACTIVE_GAME.md &sect;SD).</summary>
        public static SaveStrings For(GameKind game) => game == GameKind.TSL ? Tsl : K1;
    }
}
