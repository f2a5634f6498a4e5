using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>One ini a mod runs: its root, its data folder, the ini itself and the namespace it came from.</summary>
public sealed record TslPatchSource(string Root, string DataFolder, string IniPath, string Namespace)
{
    /// <summary>The option this source was chosen under, if any.</summary>
    public string? OptionKey { get; init; }
}

/// <summary>One namespace a mod offers: its key, name, description, data path and ini name.</summary>
public sealed record TslNamespace(string Key, string Name, string Description, string DataPath, string IniName);

/// <summary>
/// Where a changes.ini destination points: a folder under the game root (<see cref="Folder"/>)
/// and, when the last component is an archive, that archive (<see cref="Archive"/>).
/// <see cref="IsOverride"/> is one rule away, not something a caller re-derives with a string compare,
/// and <see cref="Parse"/> is the one place a changes.ini folder string is read. <see cref="ToString"/>
/// is the folder string back, for the log.
/// </summary>
public readonly record struct TslDestination(string Folder, string? Archive)
{
    /// <summary>Whether this is the loose <c>override</c> folder.</summary>
    public bool IsOverride => Archive == null && Folder == "override";

    /// <summary>
    /// One <c>DestinationDirectory</c>, read once: either a folder
    /// (<c>override</c>, <c>modules</c>) or, when the last component is an archive, the
    /// archive to patch in place.
    /// </summary>
    public static TslDestination Parse(string text)
    {
        // Backslashes and slashes are both accepted; empty components and surrounding spaces drop
        // out, so "override\\" and " override " both yield one part.
        var parts = text.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty destination or a leading "." means the game root itself, which TSLPatcher
        // treats as the override folder.
        if (parts.Length == 0 || parts[0] == ".") return new TslDestination("override", null);
        // Any ".." or drive colon in a component is refused, so a destination can never climb out
        // of the game folder.
        if (parts.Any(part => part == ".." || part.Contains(':')))
            throw new TslPatchException("changes.ini names a destination outside the game folder: " + text);
        // Only the first component is lowercased, so "Override" still compares equal to "override"
        // in IsOverride; deeper components keep their case.
        parts[0] = parts[0].ToLowerInvariant();
        string? archive = null;
        switch (Path.GetExtension(parts[^1]).ToLowerInvariant())
        {
            // An archive is recognised by extension alone; the last component is split off as the
            // archive and the rest stays the folder.
            case ".mod" or ".erf" or ".sav" or ".rim":
                archive = parts[^1];
                parts = parts[..^1];
                if (Path.GetExtension(archive).Equals(".rim", StringComparison.OrdinalIgnoreCase))
                    throw new TslPatchException(
                        "changes.ini patches into a RIM (" + text + "), which Pelbenia can't write yet.");
                break;
        }
        // A bare archive name such as "foo.mod" leaves no folder, and is refused rather than
        // guessed.
        if (parts.Length == 0) throw new TslPatchException("changes.ini names an archive outside a folder: " + text);
        // The folder is rejoined with forward slashes, the same separator Key and ToString use, so
        // "modules\\x.mod" keys as "modules" plus "x.mod".
        return new TslDestination(string.Join('/', parts), archive);
    }

    /// <summary>The destination back as a path - the folder, followed by the archive when there is one.</summary>
    public override string ToString() => Archive == null ? Folder : Folder + "/" + Archive;
}

/// <summary>A loose file the patch will write.</summary>
internal sealed class PendingFile(string folder, string name)
{
    public string Folder { get; } = folder;
    public string Name { get; set; } = name;
    /// <summary>Bytes already in hand - a 2DA or a GFF.</summary>
    public byte[]? Data { get; set; }
    /// <summary>The file to copy, verbatim - TSLPatcher's own CopyFile.</summary>
    public string? CopyFrom { get; set; }
    /// <summary>Everything of this file a patch can see - what is in hand, else the file itself.</summary>
    public byte[] Bytes() => Data ?? File.ReadAllBytes(CopyFrom!);
}

/// <summary>One ERF - a MOD or an SAV - a patch can change any number of times before it is written.</summary>
internal sealed class PendingArchive(
    string folder, string name, string fileType, List<ErfEntry> entries)
{
    public string Folder { get; } = folder;
    public string Name { get; } = name;
    public string FileType { get; } = fileType;
    public List<ErfEntry> Entries { get; } = entries;

    public int IndexOf(ResourceId id) => Entries.FindIndex(
        e => e.Type == id.Type && e.ResRef.Equals(id.ResRef, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The patch's working state: pending loose writes and pending archives. Reads look in the
/// pending writes first, then in the mod folders' own files (for <c>override</c>), then resolve
/// through the game's own lookup.
/// </summary>
internal sealed class TslPatchState
{
    private readonly GameInstall _install;
    /// <summary>Every pending file, in the order it was first patched.</summary>
    private readonly Dictionary<string, PendingFile> _files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Every pending archive - the ERFs patches can change any number of times.</summary>
    private readonly Dictionary<string, PendingArchive> _archives = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Each mod folder's own files, resolved once per state - not per request.</summary>
    private readonly List<Dictionary<string, string>> _modAssets = [];

    /// <summary>Mod folders are catalogued last to first, so a later folder's file wins.</summary>
    public TslPatchState(GameInstall install)
    {
        _install = install;
        // Walking the folders from last to first puts the last folder's catalogue at index 0,
        // which BaseFile searches first.
        for (int i = install.ModFolders.Count - 1; i >= 0; i--)
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var (root, search) = Pelbenia.Core.Resources.ModAssetsSource.AssetsOf(install.ModFolders[i]);
            if (Directory.Exists(root))
                // Enumeration of a directory is not defined as sorted - sort once so the
                // first-wins result below cannot shift with the file system.
                foreach (var file in Directory.EnumerateFiles(root, "*", search)
                    .Order(StringComparer.Ordinal))
                    files.TryAdd(Path.GetFileName(file), file);
            // An empty catalogue is still added for a missing folder, so _modAssets keeps one
            // entry per mod folder.
            _modAssets.Add(files);
        }
    }

    public IEnumerable<PendingFile> Files => _files.Values;
    public IEnumerable<PendingArchive> Archives => _archives.Values;
    /// <summary>
    /// Keys are case-insensitive through the dictionaries' comparer, so "Override/A.2da" and
    /// "override/a.2da" are one pending file.
    /// </summary>
    private static string Key(string folder, string name) => folder + "/" + name;

    /// <summary>The file a base-game read resolves to, before anything this patch has written.</summary>
    public string? BaseFile(string folder, string name)
    {
        // Mod folders' own files shadow the game only for override; other folders go straight to
        // the game's lookup.
        if (folder == "override")
            foreach (var assets in _modAssets)
                if (assets.TryGetValue(name, out var catalogued))
                    return catalogued;
        // A lookup result is checked on disk, so a stale or directory path counts as absent.
        if (_install.Resolve(folder == "override" ? "override/" + name : folder + "/" + name)
            is not string resolved || !File.Exists(resolved))
            return null;
        return resolved;
    }

    /// <summary>Whether a file is there to patch - this patch's own work first, else the base game.</summary>
    public bool Exists(string folder, string name) =>
        _files.ContainsKey(Key(folder, name)) || BaseFile(folder, name) != null;

    /// <summary>Read a file: this patch's own work first, else the base game - or nothing if
    /// neither has it.</summary>
    public byte[]? Read(string folder, string name)
    {
        // A staged file always wins over any base file, so repeated patches build on each other.
        if (_files.TryGetValue(Key(folder, name), out var written))
            return written.Bytes();
        var source = BaseFile(folder, name);
        return source == null ? null : File.ReadAllBytes(source);
    }

    /// <summary>
    /// Stage a file with TSLPatcher's own bytes - a 2DA, or a GFF's bytes.
    /// </summary>
    public void Write(string folder, string name, byte[] data)
    {
        var file = Pending(folder, name);
        file.Data = data;
        file.CopyFrom = null;
    }

    /// <summary>
    /// Copy a file verbatim, as `CopyFile` does, dropping any pending archive of the same name.
    /// A later copy simply replaces an earlier one, as a second `File.Copy` would.
    /// </summary>
    public void Copy(string folder, string name, string source)
    {
        // A verbatim copy replaces the whole archive, so edits already staged into it are
        // discarded.
        _archives.Remove(Key(folder, name));
        var file = Pending(folder, name);
        // Data and CopyFrom are kept mutually exclusive; Bytes reads Data first and only falls
        // back to CopyFrom.
        file.Data = null;
        file.CopyFrom = source;
    }

    /// <summary>
    /// The staged file for a name - created empty the first time the name is wanted.
    /// </summary>
    private PendingFile Pending(string folder, string name)
    {
        if (!_files.TryGetValue(Key(folder, name), out var file))
            _files[Key(folder, name)] = file = new PendingFile(folder, name);
        return file;
    }

    /// <summary>
    /// The archive a destination names - decoded the first time the patch set names it.
    /// A pending loose file of that name becomes the archive and keeps its own name.
    /// </summary>
    public PendingArchive? Archive(TslDestination destination)
    {
        // Callers pass only archive destinations; Archive is assumed non-null.
        string key = Key(destination.Folder, destination.Archive!);
        if (_archives.TryGetValue(key, out var existing)) return existing;
        // An archive that is neither staged nor in the game yields null, not an error.
        if (Read(destination.Folder, destination.Archive!) is not { } raw) return null;
        // Eight bytes is the least that can hold the four-byte file type read below.
        if (raw.Length < 8) throw new InvalidDataException($"{destination} is not an ERF.");
        string fileType = System.Text.Encoding.ASCII.GetString(raw, 0, 4);
        // A staged loose file keeps its own spelling of the name, so the written archive does not
        // change case.
        var archive = new PendingArchive(destination.Folder,
            _files.TryGetValue(key, out var loose) ? loose.Name : destination.Archive!,
            fileType, ErfWriter.Read(raw));
        // Once decoded, the archive is tracked only in _archives; the loose entry is dropped so it
        // is not written twice.
        _files.Remove(key);
        _archives[key] = archive;
        return archive;
    }

    /// <summary>
    /// One archive's bytes for an identity.
    /// </summary>
    public byte[]? ReadFromArchive(TslDestination destination, ResourceId id)
    {
        string key = Key(destination.Folder, destination.Archive!);
        if (_archives.TryGetValue(key, out var pending))
        {
            // A decoded archive answers from its staged entries, including edits not yet written.
            int index = pending.IndexOf(id);
            return index < 0 ? null : pending.Entries[index].Data;
        }
        // An archive not yet decoded is read from the patch set's own loose copy when there is one,
        // else from its base file.
        string? source = _files.TryGetValue(key, out var loose) ? loose.CopyFrom : BaseFile(destination.Folder, destination.Archive!);
        if (source is null)
        {
            // With no loose entry and no base file, loose is null and the read gives null.
            byte[]? raw = loose?.Data;
            return raw is null ? null : ReadEntry(ErfWriter.Read(raw), id);
        }
        // The archive on disk is opened per read and disposed at once; nothing is cached until
        // Archive decodes it.
        using var erf = ErfFile.Open(source);
        return erf.TryRead(id);
    }

    /// <summary>One archive's copy of an entry, by identity.</summary>
    private static byte[]? ReadEntry(List<ErfEntry> entries, ResourceId id) =>
        entries.Find(e => e.Type == id.Type && e.ResRef.Equals(id.ResRef, StringComparison.OrdinalIgnoreCase))?.Data;

    /// <summary>Whether the archive a destination names is really there.</summary>
    public bool ArchiveExists(TslDestination destination) =>
        _archives.ContainsKey(Key(destination.Folder, destination.Archive!))
        || Exists(destination.Folder, destination.Archive!);
}
