using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.World;

/// <summary>
/// Which of a slot's several folders a campaign's saves live in, and so where the next write
/// to that slot goes.
/// </summary>
public static class SaveSlotFolders
{
    /// <summary>How many autosave folders a campaign keeps by default.</summary>
    public const int AutosavesKept = 3;

    /// <summary>
    /// The loadable folder of this slot that belongs to the campaign, null where there is none.
    /// </summary>
    public static string? Find(string savesFolder, int slot, string key, TlkFile? tlk, GameKind game)
    {
        foreach (var (folder, group, _) in SlotFolders(savesFolder, slot, tlk, game))
        {
            if (group == key && Loadable(folder))
            {
                return folder;
            }
        }
        return null;
    }

    /// <summary>
    /// The folder a write to this slot lands in: the campaign's own folder, else one that belongs
    /// to no campaign, else the plain slot folder where it is free, else the first free numbered
    /// sibling.
    /// </summary>
    public static string ForWrite(string savesFolder, int slot, string key, TlkFile? tlk, GameKind game)
    {
        var plain = Path.Combine(savesFolder, SaveGameWriter.FolderName(slot));
        if (key.Length == 0)
        {
            // No campaign to claim a folder for, so the write goes to the plain slot folder.
            return plain;
        }

        // Listed once so both passes below see the same snapshot of the slot.
        var folders = SlotFolders(savesFolder, slot, tlk, game);
        foreach (var (folder, group, _) in folders)
        {
            if (group == key)
            {
                return folder;
            }
        }
        // Corrupt and unloadable folders count as ownerless, so a write may reclaim them.
        foreach (var (folder, group, _) in folders)
        {
            if (group.Length == 0)
            {
                return folder;
            }
        }

        if (!Directory.Exists(plain))
        {
            return plain;
        }
        // Starts at 2, so the first sibling of a taken plain folder is named with " 2".
        for (var copy = 2; true; copy++)
        {
            var numbered = $"{plain} {copy}";
            if (!Directory.Exists(numbered))
            {
                return numbered;
            }
        }
    }

    /// <summary>
    /// Every folder of a slot, the plain-named one first, with the campaign it belongs to (`""`
    /// where its save is corrupt or not loadable) and its timestamp.
    /// </summary>
    private static List<(string folder, string group, ulong timestamp)> SlotFolders(string savesFolder, int slot, TlkFile? tlk, GameKind game)
    {
        var plain = SaveGameWriter.FolderName(slot);
        var intact = new List<(string, string, ulong)>();

        // Plain folder first, then by name ignoring case, so the first-match searches are
        // deterministic across file systems.
        foreach (var folder in SaveList.Folders(savesFolder)
            .Where(f => SaveList.SlotOf(Path.GetFileName(f)) == slot)
            .OrderBy(f => string.Equals(Path.GetFileName(f), plain, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
        {
            var entry = SaveList.ReadEntry(folder, SaveSource.Pelbenia, tlk, deriveNames: true, game);
            // A folder without a save file loses its group, so neither Find nor ForWrite claims it
            // for a campaign.
            intact.Add((folder, entry.Corrupt || !Loadable(folder) ? "" : entry.Group, entry.Timestamp));
        }
        return intact;
    }

    /// <summary>
    /// This campaign's autosave folders, newest first.
    /// </summary>
    public static List<string> Autosaves(string savesFolder, string key, TlkFile? tlk, GameKind game)
    {
        if (key.Length == 0)
        {
            return new List<string>();
        }
        // Autosaves live only in slot 1 and its numbered siblings.
        return SlotFolders(savesFolder, 1, tlk, game)
            .Where(f => f.group == key)
            .OrderByDescending(f => f.timestamp)
            .Select(f => f.folder)
            .ToList();
    }

    /// <summary>
    /// The folder an autosave lands in, after making room for it.
    ///
    /// Where more than one is kept, the newest autosave is moved aside to a free numbered folder
    /// and the write takes its place. Autosaves beyond the kept count are deleted.
    /// </summary>
    public static string ForAutosave(string savesFolder, string key, TlkFile? tlk, GameKind game, int keep = AutosavesKept)
    {
        var all = Autosaves(savesFolder, key, tlk, game);
        if (all.Count == 0)
        {
            return ForWrite(savesFolder, 1, key, tlk, game);
        }

        // Below 1 the list has nothing left and `Skip`/`Take` arithmetic goes negative.
        keep = Math.Max(1, keep);

        // The list is newest first, so the first entry is the most recent autosave.
        var lead = all[0];                          // newest
        // With keep 3 and five autosaves, the last three of the list come after the first two and
        // are the surplus.
        var stale = all.Skip(keep - 1).ToList();    // the folders beyond what is kept
        // With keep 1 nothing is moved aside, and the newest is overwritten in place.
        if (keep > 1)
        {
            try
            {
                Directory.Move(lead, FreeNumbered(savesFolder, slot: 1));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Where the newest cannot be moved aside, the oldest surplus folder takes the
                // write and the rest are cleared.
                var resume = stale.Count > 0 ? stale[^1] : FreeNumbered(savesFolder, slot: 1);
                // All but the last surplus folder go, since that last one is the folder being
                // reused for the write.
                foreach (var folder in stale.Take(Math.Max(0, stale.Count - 1)))
                {
                    TryDelete(folder);
                }
                return resume;
            }
        }

        // Clear the folders beyond what is kept.
        foreach (var folder in stale)
        {
            // With keep 1 the surplus starts at the newest itself, which must survive as the write
            // target.
            if (folder != lead)
            {
                TryDelete(folder);
            }
        }
        // Once moved aside, this path is free again, so the write recreates it under the newest
        // autosave's name.
        return lead;
    }

    private static string FreeNumbered(string savesFolder, int slot)
    {
        var plain = Path.Combine(savesFolder, SaveGameWriter.FolderName(slot));
        for (var copy = 2; true; copy++)
        {
            var numbered = $"{plain} {copy}";
            // A file of the same name would also block a later Directory.Move, so it is skipped
            // too.
            if (!Directory.Exists(numbered) && !File.Exists(numbered))
            {
                return numbered;
            }
        }
    }

    private static void TryDelete(string folder)
    {
        // Only ever an autosave folder, so the loss is one rolled-past autosave rather than a campaign.
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        // A folder left behind costs nothing; aborting the save strands the player on the old one.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool Loadable(string folder) => File.Exists(PathUtil.FileIn(folder, "SAVEGAME.sav"));
}
