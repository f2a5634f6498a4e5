namespace Pelbenia.Core.Mods.TslPatcher;

using System;
using System.Collections.Generic;
using System.IO;
using Formats.Erf;
using Resources;

/// Puts the files [InstallList] names into their destinations: a folder, or an archive.
internal static class TslInstallList {
    /// Every entry of [InstallList], in the file's own order: the key names the section listing the files, the value the destination. A destination that doesn't parse refuses the entry; a file that can't be installed is reported and the rest go on.
    public static void Apply(TslPatchContext context) {
        var section = context.Ini.Section("InstallList");
        if (section is null) return;
        foreach (var folder in section.Entries) {
            try {
                // A destination that fails to parse throws TslPatchException, which refuses the
                // whole entry before its file section is looked up.
                var destination = TslDestination.Parse(folder.Value);
                var files = context.Ini.Section(folder.Key);
                if (files is null) {
                    context.Report.Warn($"[InstallList] {folder.Key}={folder.Value} has no section [{folder.Key}]");
                    continue;
                }
                // FolderKeys is lazy, so a `!` key refuses the entry only when reached; files
                // listed before it are already installed.
                foreach (var (_, name, replace) in FolderKeys(files)) {
                    // Only TslEditException is caught per file; a TslPatchException still refuses
                    // the whole entry.
                    try { Install(context, destination, name, replace); } catch (TslEditException e) { context.Report.Error($"{name} into {destination}: {e.Message}"); }
                }
            } catch (TslPatchException e) { context.Refuse(e); }
        }
    }

    /// A section's entries in the order they appear: the key, the file name, and whether the destination is replaced. A key starting with `!` refuses.
    internal static IEnumerable<(string Key, string Name, bool Replace)> FolderKeys(IniSection section) {
        foreach (var (key, name) in section.Entries) {
            if (key.StartsWith('!')) throw new TslPatchException($"[{section.Name}] has a key Pelbenia doesn't know: {key}");
            yield return (key, name, IsReplaceKey(key));
        }
    }

    /// Whether a key replaces what is already there: any key starting with "Replace", in any case.
    internal static bool IsReplaceKey(string key) => key.StartsWith("Replace", StringComparison.OrdinalIgnoreCase);

    /// One file from tslpatchdata into one place. .tlk and .exe files are never installed.
    private static void Install(TslPatchContext context, TslDestination destination, string name, bool replace) {
        var extension = Path.GetExtension(name).ToLowerInvariant();
        // Extension compares lowercased, so "DIALOG.TLK" is skipped too; the message shows the
        // name's own casing.
        if (extension is ".tlk" or ".exe") { context.Report.Warn($"{name}: TSLPatcher never installs a {Path.GetExtension(name)} file; skipped"); return; }
        var source = context.DataFile(name) ?? throw new TslEditException("not in tslpatchdata");
        Place(context, destination, name, replace, source, null, "install");
    }

    /// Puts one file into one destination: as its own file outside an archive, as a resource inside one. Without `replace` a file already there is left as it is. The content is `data` when given, otherwise the file at `copyFrom`.
    internal static void Place(TslPatchContext context, TslDestination destination, string name, bool replace, string? copyFrom, byte[]? data, string counter) {
        if (destination.Archive is null) {
            // Outside an archive, a file only counts as present when State reports it; the skip is
            // counted under "<counter>.skipped".
            if (!replace && context.State.Exists(destination.Folder, name)) { context.Report.Warn($"{name} is already in {destination}; left as it is (File, not Replace)"); context.Report.Count(counter + ".skipped"); return; }
            if (data is null) context.State.Copy(destination.Folder, name, copyFrom!); else context.State.Write(destination.Folder, name, data);
            context.Report.Info($"{name}: {(data is null ? "copied" : "written")} to {destination}");
            context.Report.Count(counter + ".files");
            return;
        }

        // Name is resolved before the archive is opened, so a name an archive can't hold fails
        // even when the archive is missing.
        var id = ArchiveId(context, name, destination);
        var erf = context.State.Archive(destination) ?? throw new TslEditException($"{destination} doesn't exist");
        var present = erf.IndexOf(id) >= 0;
        if (present && !replace) { context.Report.Warn($"{name} is already in {destination}; left as it is (File, not Replace)"); context.Report.Count(counter + ".skipped"); return; }
        // Data wins over copyFrom; callers must pass at least one, since copyFrom is used without
        // a null check.
        Insert(erf, id, data ?? File.ReadAllBytes(copyFrom!));
        context.Report.Info($"{name}: {(present ? "replaced in" : "added to")} {destination}");
        context.Report.Count(counter + ".inserted");
    }

    /// The name as it goes into an archive: as it is when the name without its extension fits in 16 characters; otherwise cut to 16, trailing spaces dropped, the extension kept, and said. A name that isn't a resource name an archive can hold refuses.
    public static ResourceId ArchiveId(TslPatchContext context, string name, TslDestination destination) {
        var stem = Path.GetFileNameWithoutExtension(name);
        if (stem.Length > 16) {
            // Example: "very_long_texture_name.tga" keeps "very_long_textur" plus ".tga". TrimEnd
            // stops a cut landing on spaces from leaving a padded name.
            if (!ResourceId.TryParseFileName(stem[..16].TrimEnd() + Path.GetExtension(name), out var truncated)) throw new TslEditException("isn't a resource name an archive can hold");
            context.Report.Warn($"{name} into {destination}: the name is longer than an archive's 16 characters, so it goes in as {truncated} (as HoloPatcher cuts it)");
            context.Report.Count("install.truncated");
            return truncated;
        }
        if (!ResourceId.TryParseFileName(name, out var id)) throw new TslEditException("isn't a resource name an archive can hold");
        return id;
    }

    /// Puts a resource into an archive: replaces one with the same name and type in place, keeping its stored name, otherwise adds it.
    public static void Insert(PendingArchive archive, ResourceId id, byte[] data) {
        var index = archive.IndexOf(id);
        // A replaced entry keeps the ResRef stored in the archive, so its original casing
        // survives; only type and data change.
        ErfEntry entry = new(index >= 0 ? archive.Entries[index].ResRef : id.ResRef, id.Type, data);
        if (index >= 0) archive.Entries[index] = entry; else archive.Entries.Add(entry);
    }
}
