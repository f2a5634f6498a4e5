using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.World;

/// <summary>
/// Moves a folder's saves out of it, and names a save for a slot that may already be taken.
/// </summary>
/// <remarks>
/// <para>
/// The older saves are carried to another folder. A collision is resolved by giving the incoming
/// save another name: the save already there is kept. Nothing is removed from the original folder
/// until its save has been copied, so an interrupted move loses nothing.
/// </para>
/// </remarks>
public static class SaveMigration
{
    /// <summary><c>true</c> when the folder holds at least one save.</summary>
    public static bool HasSaves(string pelbeniaSaves) => SaveList.Folders(pelbeniaSaves).Count > 0;

    /// <summary>
    /// The folder name each one of <paramref name="sources"/> should be given when moved in next to
    /// <paramref name="existing"/>: its own name when its slot is free, the reserved slot's name
    /// (numbered on a clash) for slots 0 and 1, or a free slot otherwise. <c>""</c> where there is
    /// no slot left. Pure, so the collision rule can be pinned without an install.
    /// </summary>
    public static List<string> TargetNames(IReadOnlyList<string> sources, IEnumerable<string> existing)
    {
        // Existing names and the slots they use are both tracked, and each name handed out is
        // added to both, so later sources in the same call never get a name or slot given to an
        // earlier one.
        HashSet<string> taken = new(existing, StringComparer.OrdinalIgnoreCase);
        HashSet<int> used = taken.Select(SaveList.SlotOf).ToHashSet();
        List<string> names = new();
        foreach (string source in sources)
        {
            int slot = SaveList.SlotOf(source);
            string name;
            // Slots 0 and 1 always take the reserved folder name. A clash adds " 2", " 3" and so
            // on rather than moving to a free slot. For example, if the reserved name and
            // "<reserved> 2" are both taken, the third one gets "<reserved> 3".
            if (slot is 0 or 1)
            {
                // Reserved slots keep their folder name, with a number appended while it is taken.
                string reserved = SaveGameWriter.FolderName(slot);
                name = reserved;
                for (int clash = 2; taken.Contains(name); clash++)
                {
                    name = $"{reserved} {clash}";
                }
            }
            else if (!used.Contains(slot)
                && !taken.Contains(source)
                && slot >= 2)
            {
                name = source;
            }
            else if (SaveList.NewSlot(used) is { } free && free >= 0)
            {
                name = SaveGameWriter.FolderName(free);
            }
            else
            {
                // An empty entry keeps names aligned by index with sources. Move relies on that
                // alignment.
                names.Add("");
                continue;
            }

            taken.Add(name);
            used.Add(SaveList.SlotOf(name));
            names.Add(name);
        }

        return names;
    }

    /// <summary>
    /// Moves every save folder of <paramref name="from"/> into <paramref name="to"/> and removes it
    /// from <paramref name="from"/> once copied.
    /// </summary>
    /// <remarks>
    /// Saves leave oldest first: a save that fails to copy is skipped rather than aborting the rest,
    /// and is not deleted. Returns one entry per save, with <see cref="Moved.Error"/> set for those
    /// it left behind.
    /// </remarks>
    public static List<Moved> Move(string from, string to)
    {
        // Oldest first, with slot order breaking ties, so that when free slots are handed out,
        // older saves are served first.
        var ordered = SaveList.Folders(from)
            .Select(f => (folder: f, stamp: Stamp(f)))
            .OrderBy(s => s.stamp)
            .ThenBy(s => SaveList.SlotOf(Path.GetFileName(s.folder)))
            .Select(s => s.folder)
            .ToList();

        List<Moved> results = new();
        // An empty source folder returns before the target folder is created.
        if (ordered.Count == 0)
        {
            return results;
        }

        Directory.CreateDirectory(to);
        // Every name is chosen before any copy. A copy that later fails still holds its name, so
        // no later save can take it.
        IReadOnlyList<string> names = TargetNames(
            ordered.Select(f => Path.GetFileName(f)).ToList(),
            SaveList.Folders(to).Select(f => Path.GetFileName(f)));
        for (int i = 0; i < ordered.Count; i++)
        {
            string source = ordered[i];
            if (names[i].Length == 0)
            {
                results.Add(new Moved(source, null, "no free slot"));
                continue;
            }

            string target = Path.Combine(to, names[i]);
            bool copied = false;
            try
            {
                // Copying never overwrites. If the target name is already there from an earlier
                // partial copy, this throws, and the source is kept.
                CopyFolder(source, target);
                // A save given a different slot gets its stored SAVENUMBER changed to match.
                int fromSlot = SaveList.SlotOf(Path.GetFileName(source));
                int number = SaveList.SlotOf(names[i]);
                // The stored number is only changed when the slot number changed, so a reserved
                // save that only got a " 2" suffix keeps its stored number.
                if (fromSlot != number)
                {
                    RenumberSaveNumber(target, fromSlot, number);
                }

                // The source is deleted only after the copy and the renumber succeed. If the
                // delete fails part way, the outcome is reported from whether the source still
                // exists.
                copied = true;
                Directory.Delete(source, recursive: true);
                results.Add(new Moved(source, target, null));
            }
            catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException or InvalidDataException)
            {
                // A copy that failed half way must not be mistaken for a saved one.
                if (!copied && Directory.Exists(target) && Directory.Exists(source))
                {
                    try { Directory.Delete(target, recursive: true); }
                    catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
                    {
                        // The source is still there; the partial copy is left as it is.
                    }
                }

                results.Add(new Moved(
                    source,
                    Directory.Exists(source) ? null : target,
                    exception.Message));
            }
        }

        return results;
    }

    /// <summary>The time a save was made — falling back to the folder's file time.</summary>
    private static ulong Stamp(string folder)
    {
        SaveEntry entry = SaveList.ReadEntry(folder, SaveSource.Pelbenia, null, deriveNames: false, GameKind.K1, null, null);
        // A zero timestamp means none was read, so the folder's file time is used instead.
        return entry.Timestamp != 0 ? entry.Timestamp : SaveList.FileStamp(folder);
    }

    /// <summary>
    /// Copies one save folder into <paramref name="dir"/> under its own name. Returns where it
    /// went; throws when the name is already taken there, since overwriting a save silently would
    /// be worse than refusing.
    /// </summary>
    public static string CopyInto(string folder, string dir)
    {
        // Trailing separators are trimmed first so a path ending in "/" still yields its last
        // folder name.
        string target = Path.Combine(dir, Path.GetFileName(Path.GetFullPath(folder).TrimEnd('\\', '/')));
        if (Directory.Exists(target))
        {
            throw new IOException($"'{target}' exists");
        }

        CopyFolder(folder, target);
        return target;
    }

    /// <summary>Copies a folder and everything under it, without overwriting any file.</summary>
    private static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: false);
        }

        foreach (string folder in Directory.GetDirectories(source))
        {
            CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }

    /// <summary>
    /// Rewrites a carried save's SAVENUMBER to the slot its folder was given, but only where the
    /// stored number is <paramref name="oldSlot"/>.
    /// </summary>
    private static void RenumberSaveNumber(string folder, int oldSlot, int newSlot)
    {
        string savenfo = PathUtil.FileIn(folder, "savenfo.res");
        if (!File.Exists(savenfo))
        {
            return;
        }

        GffFile info = GffFile.Read(File.ReadAllBytes(savenfo), null);
        // A number that does not match the old slot is left alone. A missing savenfo.res or field
        // leaves the save untouched.
        if (!info.Root.Contains("SAVENUMBER") || info.Root.GetInt("SAVENUMBER", 0) != oldSlot)
        {
            return;
        }

        info.Root.Set("SAVENUMBER", GffFieldType.DWord, (uint)newSlot);
        File.WriteAllBytes(savenfo, info.Write(null));
    }

    /// <summary>One save's fate.</summary>
    public sealed record Moved(string From, string? To, string? Error);
}
