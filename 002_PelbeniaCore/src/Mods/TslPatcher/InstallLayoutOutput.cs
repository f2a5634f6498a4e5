using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// Patches a game folder in place: files land under the spelling the base install already has, what
/// they replace is backed up under the patcher folder, and the log is written there.
/// </summary>
public sealed class InstallLayoutOutput : ITslPatchOutput
{
    public const string LogName = "installlog.txt";
    public const string BackupFolder = "backup";

    /// <summary>
    /// <paramref name="gameRoot"/> must not be the install it is patched from. Backups go under
    /// <paramref name="patcherFolder"/>, in a folder named after <paramref name="when"/>.
    /// </summary>
    public InstallLayoutOutput(string gameRoot, GameInstall baseInstall, string? patcherFolder = null,
        DateTime? when = null)
    {
        // Trailing separators are trimmed so "C:\Game\" and "C:\Game" count as the same install;
        // case is ignored.
        if (Path.GetFullPath(gameRoot).TrimEnd('\\', '/')
            .Equals(Path.GetFullPath(baseInstall.RootPath).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
            throw new TslPatchException("The in-place layout is never written into the install it is patched from.");

        _gameRoot = gameRoot;
        _patcherFolder = patcherFolder;
        _base = baseInstall;
        // With no patcher folder the backup path stays empty, and Backup and Finish then do
        // nothing.
        _backup = patcherFolder == null ? ""
            : Path.Combine(patcherFolder, BackupFolder, (when ?? DateTime.Now).ToString("yyyy-MM-dd_HH.mm.ss"));
        Directory.CreateDirectory(gameRoot);
    }

    private readonly string _gameRoot;
    private readonly string? _patcherFolder;
    private readonly GameInstall _base;
    private readonly string _backup;

    /// <summary>
    /// Every folder of the path with the spelling the base install already has for it, and the whole
    /// path resolved against what already exists under the game folder. Folders that don't exist yet
    /// keep the mod's spelling.
    /// </summary>
    private string PathOf(string folder, string name)
    {
        string combined = Path.Combine(_gameRoot, Spelled(folder).Replace('/', Path.DirectorySeparatorChar));
        // The path is checked against the game folder before any folder is created or any case is
        // resolved.
        if (!Inside(_gameRoot, Path.Combine(combined, name)))
            throw new TslPatchException($"{folder}/{name} lies outside the game folder {_gameRoot}.");

        string destination = Resolve(combined);
        Directory.CreateDirectory(destination);

        // Resolved again with the name so an existing file is overwritten under its own spelling
        // rather than beside it.
        return Resolve(Path.Combine(destination, name));
    }

    /// <summary>Whether <paramref name="path"/> lies under <paramref name="root"/>.</summary>
    private static bool Inside(string root, string path)
    {
        string relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));

        return relative != ".."
               && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
               && !Path.IsPathRooted(relative);
    }

    private string Spelled(string folder)
    {
        string branch = _base.RootPath;
        List<string> parts = [];

        foreach (string part in folder.Split('/'))
        {
            // Each part is looked up under the base install's folder of the same level; the first
            // case-insensitive match supplies the spelling.
            string? spelled = Directory.Exists(branch)
                ? Directory.EnumerateDirectories(branch).Select(Path.GetFileName).FirstOrDefault(n => n!.Equals(part, StringComparison.OrdinalIgnoreCase))
                : null;

            // A fresh top-level "override" becomes "Override"; any other missing part keeps the
            // mod's spelling.
            parts.Add(spelled ?? (parts.Count == 0 && part == "override" ? "Override" : part));
            branch = Path.Combine(branch, parts[^1]);
        }

        return string.Join('/', parts);
    }

    /// <summary>Onto whatever a path names out of the volume's actual spelling: a mod written in lowercase onto the case this machine has.</summary>
    private string Resolve(string path) => PathUtil.ResolveCaseInsensitive(_gameRoot, Path.GetRelativePath(_gameRoot, path)) ?? path;

    /// <summary>What is about to be replaced, copied under the backup folder by its path in the base install (or by name when it lies outside it).</summary>
    private void Backup(string? replaces)
    {
        if (_patcherFolder == null || replaces == null || !File.Exists(replaces)) return;

        string relative = Path.GetRelativePath(_base.RootPath, replaces);
        // A replaced file outside the base install is backed up under its bare name, so two such
        // files with the same name overwrite each other.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) relative = Path.GetFileName(replaces);

        string destination = Path.Combine(_backup, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Copied before the new file replaces it, so the backup always holds the earlier content.
        File.Copy(replaces, destination, true);
    }

    /// <summary>Writes a temporary file beside <paramref name="path"/> and moves it over once whole, so the file is never left half written.</summary>
    private static void Replace(string path, Action<string> write)
    {
        // The temporary file sits in the same folder, so the move stays on one volume.
        string temporary = path + ".pelbenia-tmp";
        write(temporary);
        File.Move(temporary, path, true);
    }

    public void WriteFile(string folder, string name, byte[] data, string replaces)
    {
        Backup(replaces);
        Replace(PathOf(folder, name), t => File.WriteAllBytes(t, data));
    }

    public void CopyFile(string folder, string name, string source, string replaces)
    {
        Backup(replaces);
        Replace(PathOf(folder, name), t => File.Copy(source, t, true));
    }

    public void WriteTlk(TlkChanges changes, string replaces)
    {
        if (changes.IsEmpty) return;

        Backup(replaces);
        // With no replaces the TLK is written as dialog.tlk at the game root; otherwise it keeps
        // the replaced file's name, always at the root.
        string destination = Resolve(Path.Combine(_gameRoot, replaces == null ? "dialog.tlk" : Path.GetFileName(replaces)));
        // A whole .tlk is written here, the base with the patch applied, unlike the overlay of the
        // mod-folder layout.
        byte[] data = TlkFile.Write(changes.LanguageId, changes.Patched());
        Replace(destination, t => File.WriteAllBytes(t, data));
    }

    public void Finish(TslPatchReport report)
    {
        if (_patcherFolder == null) return;
        Directory.CreateDirectory(_patcherFolder);
        File.WriteAllLines(Path.Combine(_patcherFolder, LogName), report.LogLines());
    }
}
