namespace Pelbenia.Core.Install;

/// <summary>
/// What a file in a KOTOR install is, by where it sits: the game's data folders and root data files, its
/// executables, its ini files, its save folders, and everything else.
/// </summary>
public static class InstallFiles
{
    private static readonly HashSet<string> DataDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "data", "texturepacks", "modules", "rims", "lips",
        "streamwaves", "streamvoice", "streamsounds", "streammusic", "movies", "override",
    };

    private static readonly HashSet<string> DataFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "chitin.key", "dialog.tlk", "patch.erf",
    };

    private static readonly HashSet<string> SaveDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "saves", "cloudsaves",
    };

    /// <summary>
    /// The extensions of files that are executables or code loaded by them.
    /// </summary>
    private static readonly HashSet<string> ExeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".asi", ".com", ".bat", ".cmd",
    };

    private static readonly HashSet<string> GameInis = new(StringComparer.OrdinalIgnoreCase)
    {
        "swkotor.ini", "swkotor2.ini",
    };

    /// <summary>
    /// The data folders the game reads.
    /// </summary>
    public static IReadOnlyCollection<string> DataFolders
        => DataDirs;

    public static bool IsExecutable(string path)
    {
        // Both separators are normalised, so the last part is the file name whichever separator
        // the path uses.
        var parts = path.Replace('\\', '/').Split('/');
        return ExeExtensions.Contains(Path.GetExtension(parts[^1]));
    }

    public static InstallFileClass Classify(string relativePath)
    {
        var parts = relativePath.Split('/', '\\');
        var name = parts[^1];
        // Executables are classed Exe wherever they sit, even inside a data or save folder.
        if (IsExecutable(name)) return InstallFileClass.Exe;
        // A root file is data only if it is one of the named data files. Only the two game ini
        // files count as ini.
        if (parts.Length == 1)
        {
            if (DataFiles.Contains(name)) return InstallFileClass.Data;
            return GameInis.Contains(name) ? InstallFileClass.Ini : InstallFileClass.Other;
        }

        if (DataDirs.Contains(parts[0]))
        {
            // Inside a data folder an installer's own leftovers stay in the "other" bucket rather than being
            // counted as release data.
            if (IsInstallerJunk(parts)) return InstallFileClass.Other;
            return InstallFileClass.Data;
        }

        return SaveDirs.Contains(parts[0]) ? InstallFileClass.Save : InstallFileClass.Other;
    }

    /// <summary>
    /// The leftovers an installer leaves behind, recognised by where they sit: a <c>.log</c> file, or anything
    /// below a <c>backup</c> folder inside a top folder (<c>Override/backup/20260420_075501.rar</c>).
    /// </summary>
    private static bool IsInstallerJunk(string[] parts)
    {
        if (parts[^1].EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return true;
        // Only folders between the top folder and the file count. So "override/backup/x.rar" is
        // junk, while a file named "backup" is not.
        for (var i = 1; i < parts.Length - 1; i++)
        {
            if (parts[i].Equals("backup", StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    public static string Name(InstallFileClass c) => c.ToString().ToLowerInvariant();

    /// <summary> Whether a file belongs to the `override` folder, whatever its spelling. </summary>
    public static bool IsInOverride(string relativePath)
    {
        // The separator must come after at least one character. A bare name, or a path that starts
        // with a separator, is never in override.
        var at = relativePath.IndexOfAny(['/', '\\']);
        return at > 0 && relativePath.AsSpan(0, at).Equals("override", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every file under <paramref name="root"/>: the path inside it (with '/'), the size and the full path,
    /// sorted by path, not case-sensitively. Inaccessible entries are skipped.
    /// </summary>
    public static List<(string Path, long Size, string Full)> Enumerate(string root)
    {
        root = Path.GetFullPath(root);
        var files = new List<(string Path, long Size, string Full)>();
        // AttributesToSkip None includes hidden and system files, which the default options would
        // skip.
        var walk = new DirectoryInfo(root)
            .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = true });
        foreach (var f in walk)
        {
            var rel = Path.GetRelativePath(root, f.FullName).Replace('\\', '/');
            files.Add((rel, f.Length, f.FullName));
        }

        // The sort ignores case only, so two paths that differ just by case have no fixed order
        // between them.
        files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path));
        return files;
    }
}
