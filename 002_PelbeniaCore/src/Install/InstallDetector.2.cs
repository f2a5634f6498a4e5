using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using System.ComponentModel;
using System.Diagnostics;

namespace Pelbenia.Core.Install;

/// <summary>Where a detected installation came from. Steam is checked first and wins a duplicate.</summary>
public enum InstallSource { Steam, Gog, Retail, Folder }

/// <summary>One installation <see cref="InstallDetector"/> found: what it is, where it lives,
/// and which store it came from.</summary>
/// <param name="Folder">The game folder itself — the one holding <c>chitin.key</c>
/// (<see cref="InstallDetector.GameFolder"/> descends into a bundle or <c>steamassets</c>
/// folder when that is where the game really lives).</param>
public sealed record DetectedInstall(GameKind Game, InstallSource Source, string Folder);

/// <summary>Finds KOTOR/TSL game folders automatically — where Steam, GOG and the retail
/// installers keep them — so nobody has to type a path at all. Never guesses: it only reports
/// a folder whose own <c>chitin.key</c> says which game it is.</summary>
/// <remarks>
/// Sources are checked in order — Steam, then GOG, then the retail installers, then other
/// folders — and a folder found twice is credited to the first source that reported it.
/// </remarks>
public sealed class InstallDetector
{
    /// <summary>Steam's own id for each game.</summary>
    public const string SteamAppK1 = "32370";
    public const string SteamAppTsl = "208580";
    /// <summary>GOG's ids for each game.</summary>
    public const string GogIdK1 = "1207666283";
    public const string GogIdTsl = "1421404581";

    private readonly IRegistryReader _registry;
    private readonly IReadOnlyList<string> _steamFolders;
    private readonly Func<IEnumerable<string>> _otherFolders;

    /// <param name="registry">Windows registry reads — faked in tests; on every other
    /// platform <see cref="WindowsRegistryReader.Instance"/> already finds nothing.</param>
    /// <param name="steamFolders">Candidate Steam install folders, checked in order after the
    /// registry's own Steam path.</param>
    /// <param name="otherFolders">Every other candidate game folder, checked last. Defaults to
    /// <see cref="DefaultOtherFolders"/>: casual folders (<c>~/Games</c>, <c>/Applications</c>…)
    /// and, on macOS, every folder Spotlight knows to hold a <c>chitin.key</c>.</param>
    public InstallDetector(
        IRegistryReader? registry = null,
        IReadOnlyList<string>? steamFolders = null,
        IReadOnlyList<string>? otherFolders = null)
    {
        _registry = registry ?? WindowsRegistryReader.Instance;
        _steamFolders = steamFolders ?? DefaultSteamFolders();
        // A caller's list is wrapped in a lambda so both defaults and supplied folders share one
        // shape; the default stays lazy and is re-enumerated on every Detect call.
        _otherFolders = otherFolders is null ? DefaultOtherFolders : () => otherFolders;
    }

    /// <summary>Casual folders worth searching by default — every subfolder of each, so a game
    /// folder dropped straight into any of them turns up on its own with no setup at all.
    /// <c>~/Games</c> everywhere but Windows, plus <c>/Applications</c> and
    /// <c>~/Applications</c> on macOS, where a Spotlight search for <c>chitin.key</c> adds
    /// the folders holding one.</summary>
    /// <remarks>
    /// Lazily enumerated: <see cref="Detect"/> walks this as it goes, nothing is materialized
    /// into a list first. Windows yields nothing — its installs are found through the registry.
    /// </remarks>
    public static IEnumerable<string> DefaultOtherFolders()
    {
        if (OperatingSystem.IsWindows())
        {
            yield break;
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var casual = new List<string>
        {
            Path.Combine(home, "Games"),
        };
        if (OperatingSystem.IsMacOS())
        {
            casual.AddRange(["/Applications", Path.Combine(home, "Applications")]);
        }

        foreach (string folder in casual)
        {
            string[] children;
            try
            {
                children = Directory.Exists(folder)
                    ? Directory.GetDirectories(folder)
                    : [];
            }
            catch (IOException) // an unreadable casual folder isn't worth dying for
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            // Ordinal sorting keeps the yield order stable across runs, which decides which folder
            // wins a duplicate later.
            foreach (string child in children.Order(StringComparer.Ordinal))
            {
                yield return child;
            }
        }

        if (OperatingSystem.IsMacOS())
        {
            // The trailing c makes the name match case-insensitive, so CHITIN.KEY is found too.
            foreach (string chitin in Spotlight("kMDItemFSName == 'chitin.key'c"))
            {
                // chitin.key sits in the game folder itself.
                if (Path.GetDirectoryName(chitin) is { } parent)
                {
                    yield return parent;
                }
            }
        }
    }

    /// <summary>One Spotlight query's paths (macOS only — the caller checks first). Finds
    /// nothing rather than failing when Spotlight times out or can't be launched at all.
    /// Reads stdout while the process runs, so nothing stalls on a full pipe buffer.</summary>
    private static List<string> Spotlight(string query)
    {
        var found = new List<string>();
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo("/usr/bin/mdfind", [query])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null)
            {
                return found;
            }
            // The read starts before waiting so mdfind can never block on a full stdout pipe while
            // this thread waits for it to exit.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            // Three seconds at most; a hung Spotlight query gives up and yields no folders rather
            // than stalling detection.
            if (!process.WaitForExit(3000))
            {
                // Results from a killed query are discarded even if some arrived, so a partial
                // list is never reported.
                process.Kill();
                return found;
            }
            foreach (string line in stdout.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries
                                                              | StringSplitOptions.TrimEntries))
            {
                found.Add(line);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // No Spotlight — DefaultOtherFolders's casual folders still cover it
        }
        return found;
    }

    /// <summary>Where Steam keeps its own files on Linux and macOS: each OS's well-known
    /// locations that exist. Empty on Windows, where the registry names Steam's folder.</summary>
    /// <remarks>
    /// Each folder is run through <see cref="RealFolder"/> — what the OS actually resolves it
    /// to, not the raw path — so one install reached two ways (for example
    /// <c>~/.steam/steam</c> as a symlink to <c>~/.local/share/Steam</c>) is checked only once.
    /// </remarks>
    public static IReadOnlyList<string> DefaultSteamFolders()
    {
        if (OperatingSystem.IsWindows())
        {
            return []; // the registry (see Detect), not a guess, is where Steam's folder lives here
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] casual = OperatingSystem.IsMacOS()
            ? [Path.Combine(home, "Library", "Application Support", "Steam")]
            :
            [
                Path.Combine(home, ".steam", "steam"),
                Path.Combine(home, ".local", "share", "Steam"),
                Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"), // Flatpak
            ];
        // Symlinked aliases collapse here, e.g. ~/.steam/steam and ~/.local/share/Steam resolving
        // to one folder are scanned once.
        return casual.Where(Directory.Exists)
            .Select(RealFolder)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>What the OS actually resolves <paramref name="folder"/> to — following any
    /// (possibly chained) symlink — or <paramref name="folder"/> unchanged if that can't be
    /// determined. The canonical name this returns is what deduplicates one install reached
    /// two different ways.</summary>
    private static string RealFolder(string folder)
    {
        try
        {
            string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            // returnFinalTarget follows a chain of links to its end; null means the folder is not
            // a link at all.
            FileSystemInfo? target = new DirectoryInfo(full).ResolveLinkTarget(returnFinalTarget: true);
            return target is null
                ? full
                : Path.TrimEndingDirectorySeparator(target.FullName);
        }
        catch (IOException)
        {
            // On failure the raw path is kept, so dedup may miss an alias but the folder is still
            // checked.
            return folder;
        }
        catch (UnauthorizedAccessException)
        {
            return folder;
        }
    }

    /// <summary>Steam's app id for <paramref name="game"/>.</summary>
    public static string SteamAppId(GameKind game)
        => game is GameKind.TSL ? SteamAppTsl : SteamAppK1;

    /// <summary>Searches every known store for an installation of either game, in priority
    /// order (see this class's own remarks) and without ever reporting the same folder twice
    /// (compared case-insensitively).</summary>
    public IReadOnlyList<DetectedInstall> Detect()
    {
        var found = new List<DetectedInstall>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(GameKind game, InstallSource source, string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            string full;
            try
            {
                // Normalising before the seen check makes "X/" and "X" count as the same folder.
                full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return;
            }
            // Order matters: the game check runs first, so a folder holding the other game never
            // reserves its path in seen.
            if (IdentifyGame(full) != game || !seen.Add(full))
            {
                return; // wrong game in this folder, or one we've already reported under a higher-priority source
            }
            found.Add(new DetectedInstall(game, source, full));
        }

        var steamPaths = new List<string?>();
        // Read once and put first, so a registry Steam path outranks every guessed folder.
        string? registrySteam = _registry.CurrentUser(@"Software\Valve\Steam", "SteamPath");
        if (registrySteam is { }) // Windows: authoritative, and not findable any other way on that platform
        {
            steamPaths.Add(registrySteam);
        }
        steamPaths.AddRange(_steamFolders);
        // Each Steam root is tried for both games; the same library reached from two roots is
        // deduplicated by Add.
        foreach (string steam in steamPaths)
        {
            foreach (GameKind game in new[] { GameKind.K1, GameKind.TSL })
            {
                foreach (string folder in SteamInstalls(steam, SteamAppId(game)))
                {
                    Add(game, InstallSource.Steam, GameFolder(folder));
                }
            }
        }

        // GOG and the retail installers record the game folder itself in the registry.
        Add(GameKind.K1, InstallSource.Gog, _registry.LocalMachine32(@"SOFTWARE\GOG.com\Games\" + GogIdK1, "path"));
        // These registry values are read even if empty or absent; Add silently drops null and
        // blank paths.
        Add(GameKind.TSL, InstallSource.Gog, _registry.LocalMachine32(@"SOFTWARE\GOG.com\Games\" + GogIdTsl, "path"));
        Add(GameKind.K1, InstallSource.Retail, _registry.LocalMachine32(@"SOFTWARE\BioWare\SW\KOTOR", "Path"));
        Add(GameKind.TSL, InstallSource.Retail, _registry.LocalMachine32(@"SOFTWARE\LucasArts\KotOR2", "Path"));

        foreach (string folder in _otherFolders())
        {
            string gameFolder = GameFolder(folder);
            // Unlike the store sources, the game here is taken from the folder itself since
            // nothing else says which one it is.
            if (IdentifyGame(gameFolder) is { } game)
            {
                Add(game, InstallSource.Folder, gameFolder);
            }
        }

        return found;
    }

    /// <summary>The install folders Steam records for <paramref name="appId"/> through an
    /// <c>appmanifest_&lt;id&gt;.acf</c> in any of its library folders.</summary>
    public static IEnumerable<string> SteamInstalls(string steamPath, string appId)
    {
        foreach (string library in SteamLibraries(steamPath))
        {
            string? steamapps = PathUtil.ResolveCaseInsensitive(library, "steamapps");
            if (steamapps is null)
            {
                continue;
            }
            string? manifest = PathUtil.ResolveCaseInsensitive(steamapps, $"appmanifest_{appId}.acf");
            if (manifest is null)
            {
                continue;
            }
            string? installDir;
            try
            {
                // A manifest unreadable right now skips just that library rather than ending the
                // whole search.
                installDir = AppManifestInstallDir(File.ReadAllText(manifest));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                continue;
            }
            if (installDir is null)
            {
                continue;
            }
            // `installdir` is a subfolder of `steamapps/common/`, not an absolute path.
            string? common = PathUtil.ResolveCaseInsensitive(steamapps, $"common/{installDir}");
            if (common is not null && Directory.Exists(common))
            {
                yield return common;
            }
        }
    }

    /// <summary>The root library folder plus every other one Steam's own
    /// `steamapps/libraryfolders.vdf` records.</summary>
    public static IReadOnlyList<string> SteamLibraries(string steamPath)
    {
        // The root is always included first, even when no library file exists.
        var libraries = new List<string> { steamPath.Replace('/', Path.DirectorySeparatorChar) };
        string? vdfPath = PathUtil.ResolveCaseInsensitive(steamPath, "steamapps/libraryfolders.vdf");
        if (vdfPath is null)
        {
            return libraries;
        }
        try
        {
            foreach (string path in LibraryFolders(File.ReadAllText(vdfPath)))
            {
                // Duplicates are compared slash- and case-insensitively, since the file may list
                // the root again with different separators.
                if (!libraries.Any(l => SamePath(l, path)))
                {
                    libraries.Add(path);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The root library alone is already enough to find one install; a library file
            // that's unreadable right now isn't worth failing over
        }
        return libraries;
    }

    /// <summary>Library folder paths out of a `libraryfolders.vdf` file's text. Accepts both the
    /// block form — one block per library, its path under `path` — and the older flat form
    /// where the indices map straight to path strings.</summary>
    public static IReadOnlyList<string> LibraryFolders(string vdfText)
    {
        VdfNode? folders = Vdf.Parse(vdfText)["libraryfolders"];
        var paths = new List<string>();
        if (folders is null)
        {
            return paths;
        }
        foreach ((string key, VdfNode node) in folders.Children)
        {
            // Only numeric keys are libraries; anything else under libraryfolders is skipped.
            if (!int.TryParse(key, out _)) // `contentstatsid` and any other non-library sibling
            {
                continue;
            }
            // A bare value is the older flat form; otherwise the block's path entry is used.
            string? path = node.Value ?? node.Get("path");
            if (!string.IsNullOrWhiteSpace(path))
            {
                paths.Add(path);
            }
        }
        return paths;
    }

    /// <summary>One app's `installdir` — the folder name Steam installed it under, relative to
    /// its own library's `steamapps/common/`.</summary>
    public static string? AppManifestInstallDir(string acfText)
        => Vdf.Parse(acfText)["AppState"]?.Get("installdir");

    private static bool SamePath(string a, string b)
        => string.Equals(
            Path.TrimEndingDirectorySeparator(a.Replace('/', '\\')),
            Path.TrimEndingDirectorySeparator(b.Replace('/', '\\')),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The actual game folder for a folder a store pointed at — the one holding
    /// <c>chitin.key</c>.</summary>
    /// <remarks>
    /// - Windows, Proton, GOG and retail: the folder itself.
    /// - Linux native: a `steamassets` subfolder.
    /// - macOS native: a subfolder of a `.app` bundle's `Contents/` — either the folder is the
    ///   bundle itself, or the bundle sits directly inside it.
    /// Otherwise the folder is returned unchanged.
    /// </remarks>
    public static string GameFolder(string folder)
    {
        // A missing folder is returned as is; IdentifyGame then rejects it.
        if (!Directory.Exists(folder) || PathUtil.ResolveCaseInsensitive(folder, "chitin.key") is not null)
        {
            return folder; // already the real shape: Windows, Proton, or GOG/retail's flat folder
        }
        string? assets = PathUtil.ResolveCaseInsensitive(folder, "steamassets");
        if (assets is not null && Directory.Exists(assets)
            && PathUtil.ResolveCaseInsensitive(assets, "chitin.key") is not null)
        {
            return assets; // Linux native
        }
        // macOS native: either already pointed at the .app bundle itself, or at the folder holding it
        try
        {
            // Bundles are checked in ordinal order and the first Contents child holding chitin.key
            // wins.
            IEnumerable<string> bundles = folder.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? [folder]
                : Directory.EnumerateDirectories(folder, "*.app").Order(StringComparer.Ordinal);
            foreach (string bundle in bundles)
            {
                string? contents = PathUtil.ResolveCaseInsensitive(bundle, "Contents");
                if (contents is null)
                {
                    continue;
                }
                foreach (string child in Directory.EnumerateDirectories(contents).Order(StringComparer.Ordinal))
                {
                    if (PathUtil.ResolveCaseInsensitive(child, "chitin.key") is not null)
                    {
                        return child;
                    }
                }
            }
        }
        catch (IOException)
        {
            // unreadable — fall through, the caller's folder name is all we have
        }
        catch (UnauthorizedAccessException)
        {
        }
        return folder;
    }

    /// <summary>Which game <paramref name="folder"/> contains, through
    /// <see cref="GameInstall.DetectGame"/> — null when the folder doesn't exist or holds no
    /// <c>chitin.key</c>.</summary>
    public static GameKind? IdentifyGame(string folder)
    {
        // Checking chitin.key first keeps DetectGame from ever seeing a folder that isn't a game
        // install.
        if (!Directory.Exists(folder) || PathUtil.ResolveCaseInsensitive(folder, "chitin.key") is null)
        {
            return null;
        }
        return GameInstall.DetectGame(folder);
    }
}
