namespace Pelbenia.Core.Install;

/// <summary>Classification and enumeration of the files an install check and a backup consider —
/// one definition shared by every caller rather than private copies that could drift.</summary>
public static class InstallFiles
{
    /// <summary>Folders under the game folder that hold game data (`override` counts too).</summary>
    private static readonly HashSet<string> DataDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "data", "texturepacks", "modules", "rims", "lips",
        "streamwaves", "streamvoice", "streamsounds", "streammusic",
        "movies", "override",
    };

    private static readonly HashSet<string> DataFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "chitin.key", "dialog.tlk", "patch.erf",
    };

    private static readonly HashSet<string> SaveDirs = new(StringComparer.OrdinalIgnoreCase) { "saves", "cloudsaves" };

    /// <summary>Extensions of files the platform would run.</summary>
    private static readonly HashSet<string> ExeExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".asi", ".com", ".bat", ".cmd" };

    /// <summary>Game INIs at the game folder's top level.</summary>
    private static readonly HashSet<string> GameInis =
        new(StringComparer.OrdinalIgnoreCase) { "swkotor.ini", "swkotor2.ini" };

    /// <summary>The folders under the game folder that count as game data.</summary>
    public static IReadOnlyCollection<string> DataFolders => DataDirs;

    /// <summary>True if `path`'s final component is a file the platform would actually run.</summary>
    public static bool IsExecutable(string path)
    {
        // Both separators are split so Windows- and Unix-style paths yield the same final name.
        string[] parts = path.Replace('\\', '/').Split('/');
        return ExeExtensions.Contains(Path.GetExtension(parts[^1]));
    }

    /// <summary>Which tracked category one game-folder-relative path belongs to. Each file ends
    /// up in exactly one category: executables anywhere, then top-level data files and INIs,
    /// then files under a data folder (including `override/`), then saves.</summary>
    /// <remarks>
    /// Log files and anything inside a `backup` folder within a data folder are records of what
    /// an installer did rather than game data, and are classified Other.
    /// </remarks>
    public static InstallFileClass Classify(string relativePath)
    {
        // Order decides the category: an .exe inside override is Exe, not Data.
        string[] parts = relativePath.Split('/', '\\');
        string fileName = parts[^1];
        if (IsExecutable(fileName))
        {
            return InstallFileClass.Exe;
        }
        // A top-level file can only be a data file, an INI or Other; folder checks need at least
        // two parts.
        if (parts.Length == 1)
        {
            if (DataFiles.Contains(fileName))
            {
                return InstallFileClass.Data;
            }
            return GameInis.Contains(fileName) ? InstallFileClass.Ini : InstallFileClass.Other;
        }
        if (DataDirs.Contains(parts[0]))
        {
            return IsInstallerJunk(parts) ? InstallFileClass.Other : InstallFileClass.Data;
        }
        return SaveDirs.Contains(parts[0]) ? InstallFileClass.Save : InstallFileClass.Other;
    }

    /// <summary>
    /// Only middle folders are searched for backup, so a top-level data folder named backup is not
    /// excluded and a file named backup is not either.
    /// </summary>
    private static bool IsInstallerJunk(string[] parts)
        => parts[^1].EndsWith(".log", StringComparison.OrdinalIgnoreCase)
           || parts[1..^1].Any(p => p.Equals("backup", StringComparison.OrdinalIgnoreCase));

    /// <summary><see cref="InstallFileClass"/>'s own word, lowercased.</summary>
    public static string Name(InstallFileClass category) => category.ToString().ToLowerInvariant();

    /// <summary>True if `relativePath` lies under an `override` folder at the top level. Paths
    /// without a first folder component (empty or starting with a separator) are not.</summary>
    public static bool IsInOverride(string relativePath)
    {
        int end = relativePath.IndexOfAny(['/', '\\']);
        // end > 0 rules out both a bare file name and a leading separator; a bare "override" with
        // no separator is also not inside it.
        return end > 0 && relativePath.AsSpan(0, end).Equals("override", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every file under `root`, recursively: its `/`-joined relative path, its size,
    /// and its full path, ordered case-insensitively by relative path. Hidden and system files
    /// are included; inaccessible ones are skipped.</summary>
    public static List<(string RelativePath, long Size, string FullPath)> Enumerate(string root)
    {
        root = Path.GetFullPath(root);
        var files = new List<(string RelativePath, long Size, string FullPath)>();
        foreach (FileInfo file in new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
        }))
        {
            files.Add((Path.GetRelativePath(root, file.FullName).Replace('\\', '/'), file.Length, file.FullName));
        }
        // Case-insensitive ordering gives the same listing on every file system regardless of its
        // own sort order.
        files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath));
        return files;
    }
}
