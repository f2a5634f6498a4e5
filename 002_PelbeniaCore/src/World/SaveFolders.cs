using Pelbenia.Core.IO;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>
/// The set of folders Pelbenia reads and writes saves in.
///
/// <para>
/// <see cref="Write"/> comes first and is the <i>write target</i>: every save Pelbenia creates,
/// copies or imports lands there. <see cref="Other"/>, when there is one, is read as well, and so
/// are the saves folders of installed mods.
/// </para>
/// </summary>
public sealed record SaveFolders(string Write, string? Other, SavesLocation Location)
{
    /// <summary>
    /// Folders of installed mods that already contain a <c>saves</c> folder — found at the scan.
    /// </summary>
    public IReadOnlyList<string> ModSaves { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether the chosen location is the install's own saves folder.
    /// </summary>
    public bool WritesInstall => Location == SavesLocation.Original;

    public bool HasSaves => All.Any(f => SaveList.Folders(f).Count > 0);

    /// <summary>The folder a save called <paramref name="name"/> is in — a bare file name or a full path.</summary>
    public string? Find(string name)
    {
        // An existing path wins before any root is searched, so a relative name that happens to
        // exist under the working directory is returned as a full path.
        if (Directory.Exists(name))
        {
            return Path.GetFullPath(name);
        }

        foreach (string root in All)
        {
            // A root that does not exist yet, such as a write folder never created, is skipped
            // rather than listed.
            if (!Directory.Exists(root))
            {
                continue;
            }

            // An exact folder name in an earlier root beats a " - " match in that root and any
            // match in later roots.
            string byFolder = Path.Combine(root, name);
            if (Directory.Exists(byFolder))
            {
                return byFolder;
            }

            // A save folder may also be matched by the name after its " - " separator.
            foreach (string folder in SaveList.Folders(root))
            {
                string folderName = Path.GetFileName(folder);
                int dash = folderName.IndexOf(" - ", StringComparison.Ordinal);
                // Only a separator after the first character counts, and the match is on
                // everything after the first " - ", ignoring case.
                if (dash > 0
                    && folderName[(dash + 3)..].Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return folder;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Every folder that could hold a save: <see cref="Write"/> first, <see cref="Other"/>
    /// next when there is one, then each installed mod's.
    /// </summary>
    public IReadOnlyList<string> All => Other is null
        ? [Write, .. ModSaves]
        : [Write, Other, .. ModSaves];

    /// <summary>
    /// Pelbenia's own folder and the install's: the chosen one becomes <see cref="Write"/>, the other
    /// <see cref="Other"/>. Mod folders already listed are dropped.
    /// </summary>
    public static SaveFolders For(
        string pelbeniaSaves,
        string? installSaves,
        SavesLocation location,
        IEnumerable<string>? modSaves = null)
    {
        // Without an install folder the location is forced to Pelbenia whatever was asked, so
        // WritesInstall can only be true when an install folder exists.
        SaveFolders folders = installSaves is null
            ? new SaveFolders(pelbeniaSaves, null, SavesLocation.Pelbenia)
            : location == SavesLocation.Original
                ? new SaveFolders(installSaves, pelbeniaSaves, location)
                : new SaveFolders(pelbeniaSaves, installSaves, SavesLocation.Pelbenia);

        if (modSaves is null)
        {
            return folders;
        }

        // Write and Other are seeded first, so a mod folder that resolves to either of them, or
        // repeats an earlier mod folder, is dropped. Order is kept.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { Key(folders.Write) };
        if (folders.Other is { } other)
        {
            seen.Add(Key(other));
        }

        return folders with { ModSaves = modSaves.Where(f => seen.Add(Key(f))).ToList() };
    }

    /// <summary>
    /// The <c>saves</c> folder of each mod folder in <paramref name="mods"/> — the content folders
    /// whose <c>saves</c> exists right now, in mod order, duplicates dropped.
    /// </summary>
    /// <remarks>
    /// <c>saves</c> is matched case-insensitively. A mod is read at the moment of the scan.
    /// </remarks>
    public static IReadOnlyList<string> ModSavesOf(IEnumerable<Mod> mods)
    {
        List<string> folders = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (Mod mod in mods)
        {
            foreach (string content in mod.ContentFolders)
            {
                // A content folder without a saves folder, or whose saves folder was already
                // listed under another spelling or mod, adds nothing.
                if (PathUtil.ResolveCaseInsensitive(content, "saves") is { } saves
                    && Directory.Exists(saves)
                    && seen.Add(Key(saves)))
                {
                    folders.Add(saves);
                }
            }
        }

        return folders;
    }

    /// <summary>
    /// The install's saves folder: the existing spelling of <c>saves</c> when there is one, otherwise
    /// <c>saves</c> under the install.
    /// </summary>
    public static string InstallSaves(string installRoot)
    {
        if (PathUtil.ResolveCaseInsensitive(installRoot, "saves") is { } existing && Directory.Exists(existing))
        {
            return existing;
        }

        return Path.Combine(installRoot, "saves");
    }

    /// <summary>
    /// Whether a save can land in the folder in question — either it exists and a file can be
    /// created there, or its parent does, so the folder can be made.
    /// </summary>
    public static bool CanWrite(string savesFolder)
    {
        // A folder not yet made is judged by its parent. A root path has no parent and gives
        // false.
        string? folder = Directory.Exists(savesFolder) ? savesFolder : Path.GetDirectoryName(savesFolder);
        if (folder is null || !Directory.Exists(folder))
        {
            return false;
        }

        // A fresh name per call keeps the probe from clashing with a real file or with another
        // check running at the same time.
        string probe = Path.Combine(folder, $".pelbenia-write-check-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>A separator-normalised key for a folder path.</summary>
    internal static string Key(string folder) => Path.GetFullPath(folder).TrimEnd('\\', '/');
}
