using System.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Microsoft.Win32;

namespace Pelbenia.Core.Install;

/// <summary>
/// Finds installed KOTOR games. Windows reads the registry (Steam's SteamPath, GOG's path by game id,
/// and the retail installers' keys); macOS and Linux read each Steam library's
/// <c>appmanifest_&lt;appid&gt;.acf</c>. Either way the same invariant applies: a folder counts only when
/// it is really the game (it holds <c>chitin.key</c>); a <c>steamassets</c> subfolder or a folder inside
/// an app bundle's <c>Contents</c> folder that holds it is taken as the game folder.
/// </summary>
public sealed class InstallDetector
{
    public const string SteamAppK1 = "32370"; // Steam AppID for KOTOR 1
    public const string SteamAppTsl = "208580"; // Steam AppID for KOTOR 2
    public const string GogIdK1 = "1207666283"; // GOG game id for KOTOR 1
    public const string GogIdTsl = "1421404581"; // GOG game id for KOTOR 2

    private readonly IRegistryReader _registry;
    private readonly IReadOnlyList<string> _steamFolders;
    private readonly Func<IEnumerable<string>> _otherFolders;

    public InstallDetector(IRegistryReader? registry = null, IReadOnlyList<string>? steamFolders = null,
        IReadOnlyList<string>? otherFolders = null)
    {
        _registry = registry ?? WindowsRegistryReader.Instance;
        _steamFolders = steamFolders ?? DefaultSteamFolders();
        // Wrapped in a lambda so both forms are enumerated afresh on each Detect. The default
        // therefore rescans the folders and reruns Spotlight every time.
        _otherFolders = otherFolders == null ? DefaultOtherFolders : () => otherFolders;
    }

    /// <summary>
    /// Folders worth checking that are not the registry's: the conventional game folders under the
    /// user's home and, on macOS, the application folders and any folder Spotlight knows holds a
    /// <c>chitin.key</c>. Detect reads only the ones that turn out to be a game: opening one is harmless,
    /// and every hit is verified against <c>chitin.key</c>.
    /// </summary>
    public static IEnumerable<string> DefaultOtherFolders()
    {
        if (OperatingSystem.IsWindows())
        {
            yield break; // Windows installs are in the registry, which the reader covers.
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var parents = new List<string> { Path.Combine(home, "Games") };
        if (OperatingSystem.IsMacOS())
        {
            parents.AddRange(new[] { "/Applications", Path.Combine(home, "Applications") });
        }
        foreach (var parent in parents) // one folder deep is where a game is usually unpacked
        {
            string[] folders;
            // A parent that is missing or unreadable contributes nothing and the others are still
            // listed.
            try { folders = Directory.Exists(parent) ? Directory.GetDirectories(parent) : []; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Ordinal order keeps the candidates, and thus the detection result, stable between
            // runs.
            foreach (var folder in folders.Order(StringComparer.Ordinal)) { yield return folder; }
        }

        // Spotlight finds a chitin.key by name wherever it sits. Candidates that are not real installs
        // are harmless, because Detect reads only the ones holding chitin.key.
        if (OperatingSystem.IsMacOS())
        {
            foreach (var key in Spotlight("kMDItemFSName == 'chitin.key'c"))
            {
                var folder = Path.GetDirectoryName(key);
                // GetDirectoryName gives null for a root path, which has no folder to offer.
                if (folder != null) { yield return folder; }
            }
        }
    }

    /// <summary>
    /// What <c>mdfind</c> answers for a query. Spotlight asks its index and reads no file. On a Mac
    /// without an index, when the search cannot be started, or when it does not finish within three
    /// seconds, the list is empty.
    /// </summary>
    private static List<string> Spotlight(string query)
    {
        var paths = new List<string>();
        try
        {
            using var search = Process.Start(new ProcessStartInfo("/usr/bin/mdfind", [query])
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            if (search == null) { return paths; }
            // Reading stdout starts before the wait so a long answer cannot fill the pipe and
            // stall mdfind until the timeout. The read is started once and only awaited after
            // exit.
            var output = search.StandardOutput.ReadToEndAsync();
            // The three-second limit keeps a slow Spotlight index from holding up Detect. On
            // timeout the process is killed and any partial output is dropped.
            if (!search.WaitForExit(3000))
            {
                search.Kill();
                return paths;
            }
            // Empty lines, such as the trailing newline, are dropped and each path is trimmed.
            foreach (var line in output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                paths.Add(line);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
        return paths;
    }

    // The Steam library folders, resolved of symlink and directory junction. On Linux Steam's folder is
    // often a symlink to the one it really uses, and a game listed under the link is still the same game.
    public static IReadOnlyList<string> DefaultSteamFolders()
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows the Steam folder comes from the registry's SteamPath instead.
            return Array.Empty<string>();
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // .steam/steam and .local/share/Steam are usually links to the same folder, so the list is
        // deduplicated after resolution and the folder is probed only once.
        return (OperatingSystem.IsMacOS()
            ? new[] { Path.Combine(home, "Library", "Application Support", "Steam") }
            : new[] { Path.Combine(home, ".steam", "steam"), Path.Combine(home, ".local", "share", "Steam"),
               Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam") }) // flatpak
            .Where(Directory.Exists)
            .Select(RealFolder)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    // The folder itself when it is unreadable: the caller sees the game folder is missing and says
    // why, which beats it falling out of the detection.
    private static string RealFolder(string folder)
    {
        try
        {
            // The trailing separator is trimmed so "…/Steam/" and "…/Steam" are one entry after
            // Distinct.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            // Passing true follows a chain of links to its final target. A folder that is not a
            // link yields null and is kept as is.
            FileSystemInfo? info = new DirectoryInfo(full).ResolveLinkTarget(true);
            return info != null ? Path.TrimEndingDirectorySeparator(info.FullName) : full;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return folder; }
    }

    /// <summary>
    /// Any value other than TSL maps to the KOTOR 1 app.
    /// </summary>
    public static string SteamAppId(GameKind game) => game == GameKind.TSL ? SteamAppTsl : SteamAppK1;

    public IReadOnlyList<DetectedInstall> Detect()
    {
        var found = new List<DetectedInstall>();
        // The first source to add a folder keeps it, so the order below sets precedence: Steam,
        // then GOG, then retail, then other folders.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // a folder is detected once

        // Where Steam lives, then each of its library folders holding the game.
        var steamRoots = new List<string>();
        var root = _registry.CurrentUser(@"Software\Valve\Steam", "SteamPath");
        // The registry's Steam folder is probed before the default folders.
        if (root != null) { steamRoots.Add(root); }
        steamRoots.AddRange(_steamFolders);
        foreach (var steamRoot in steamRoots)
        {
            foreach (var game in new[] { GameKind.K1, GameKind.TSL })
            {
                foreach (var install in SteamInstalls(steamRoot, SteamAppId(game)))
                {
                    // A Steam app folder may keep the game in a subfolder; GameFolder picks
                    // whichever one holds chitin.key.
                    Add(game, InstallSource.Steam, GameFolder(install));
                }
            }
        }

        // GOG's installer, the retail installers, and any other folder worth checking.
        Add(GameKind.K1, InstallSource.Gog, _registry.LocalMachine32(@"SOFTWARE\GOG.com\Games\" + GogIdK1, "path"));
        Add(GameKind.TSL, InstallSource.Gog, _registry.LocalMachine32(@"SOFTWARE\GOG.com\Games\" + GogIdTsl, "path"));
        Add(GameKind.K1, InstallSource.Retail, _registry.LocalMachine32(@"SOFTWARE\BioWare\SW\KOTOR", "Path"));
        Add(GameKind.TSL, InstallSource.Retail, _registry.LocalMachine32(@"SOFTWARE\LucasArts\KotOR2", "Path"));
        foreach (var folder in _otherFolders())
        {
            var inner = GameFolder(folder);
            // Other folders carry no game tag, so the game is read from the folder's contents.
            if (IdentifyGame(inner) is { } game)
            {
                Add(game, InstallSource.Folder, inner);
            }
        }
        return found;

        void Add(GameKind want, InstallSource source, string? path)
        {
            // A missing or blank registry value means that source has nothing to add.
            if (string.IsNullOrWhiteSpace(path)) { return; }
            string full;
            try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return; }
            // seen.Add runs only after the folder proved to be the wanted game. A folder rejected
            // under one game's lookup is therefore still free to be added under the other.
            if (IdentifyGame(full) != want || !seen.Add(full))
            {
                return;
            }
            // The stored path is the full path with no trailing separator, the same form used for
            // the duplicate check.
            found.Add(new DetectedInstall(want, source, full));
        }
    }

    /// <summary>
    /// Each installed copy: the library folders are Steam's own list, and the app's folder is read
    /// from its <c>appmanifest_&lt;appId&gt;.acf</c>.
    /// </summary>
    public static IEnumerable<string> SteamInstalls(string steamPath, string appId)
    {
        foreach (var library in SteamLibraries(steamPath))
        {
            // Each name is matched regardless of case, so "SteamApps" is found on a case-sensitive
            // file system.
            var steamApps = PathUtil.ResolveCaseInsensitive(library, "steamapps");
            if (steamApps == null) { continue; }
            var manifest = PathUtil.ResolveCaseInsensitive(steamApps, $"appmanifest_{appId}.acf");
            if (manifest == null) { continue; }
            string? installDir;
            try { installDir = AppManifestInstallDir(File.ReadAllText(manifest)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { continue; }
            if (installDir == null) { continue; }
            var folder = PathUtil.ResolveCaseInsensitive(steamApps, $"common/{installDir}");
            if (folder != null && Directory.Exists(folder)) { yield return folder; }
        }
    }

    /// <summary>The Steam library folders: the install's, then each entry of its libraryfolders.vdf.</summary>
    public static IReadOnlyList<string> SteamLibraries(string steamPath)
    {
        // The Steam folder itself is always the first library, with '/' turned into the platform
        // separator.
        var libraries = new List<string> { steamPath.Replace('/', Path.DirectorySeparatorChar) };
        var vdf = PathUtil.ResolveCaseInsensitive(steamPath, "steamapps/libraryfolders.vdf");
        if (vdf == null) { return libraries; }
        try
        {
            foreach (var path in LibraryFolders(File.ReadAllText(vdf)))
            {
                // An entry naming the install's own folder is not probed twice. Separator and case
                // differences do not count, so "C:/Steam/" matches "c:\steam".
                if (!libraries.Any(l => SamePath(l, path))) { libraries.Add(path); }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        return libraries;
    }

    /// <summary>The library folders a libraryfolders.vdf lists.</summary>
    public static IReadOnlyList<string> LibraryFolders(string vdfText)
    {
        var root = Vdf.Parse(vdfText)["libraryfolders"];
        var folders = new List<string>();
        if (root == null) { return folders; }
        foreach (var (key, entry) in root.Children)
        {
            // Only numerically keyed entries are library folders. Any other key at this level is
            // skipped.
            if (!int.TryParse(key, out _)) { continue; }
            // A library entry is either a plain string naming the folder or a block whose "path"
            // child names it. Both forms are accepted.
            var path = entry.Value ?? entry.Get("path");
            if (!string.IsNullOrWhiteSpace(path)) { folders.Add(path); }
        }
        return folders;
    }

    /// <summary>The <c>common/</c> folder a Steam app is installed in, from its manifest.</summary>
    public static string? AppManifestInstallDir(string acfText)
    {
        return Vdf.Parse(acfText)["AppState"]?.Get("installdir");
    }

    private static bool SamePath(string a, string b)
    {
        // Both sides are turned to backslashes so mixed separators compare equal. The comparison
        // ignores case on every platform.
        return string.Equals(Path.TrimEndingDirectorySeparator(a.Replace('/', '\\')),
            Path.TrimEndingDirectorySeparator(b.Replace('/', '\\')), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder to treat as the game: the folder itself, its <c>steamassets</c> subfolder, or a folder
    /// inside an <c>.app</c> bundle's <c>Contents</c> folder, whichever holds <c>chitin.key</c>.
    /// </summary>
    public static string GameFolder(string folder)
    {
        // A missing folder comes back unchanged, and IdentifyGame later rejects it.
        if (!Directory.Exists(folder) || PathUtil.ResolveCaseInsensitive(folder, "chitin.key") != null)
        {
            return folder;
        }
        // A copy that keeps the game files in a steamassets subfolder.
        var steamAssets = PathUtil.ResolveCaseInsensitive(folder, "steamassets");
        if (steamAssets != null && Directory.Exists(steamAssets) && PathUtil.ResolveCaseInsensitive(steamAssets, "chitin.key") != null)
        {
            return steamAssets;
        }
        try
        {
            // The bundle folder itself, or the bundles directly inside the folder.
            IEnumerable<string> bundles = folder.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? [folder]
                : Directory.EnumerateDirectories(folder, "*.app").Order(StringComparer.Ordinal);
            foreach (var bundle in bundles)
            {
                var contentsDir = PathUtil.ResolveCaseInsensitive(bundle, "Contents");
                if (contentsDir == null) { continue; }
                foreach (var inner in Directory.EnumerateDirectories(contentsDir).Order(StringComparer.Ordinal))
                {
                    if (PathUtil.ResolveCaseInsensitive(inner, "chitin.key") != null)
                    {
                        return inner;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return folder;
    }

    public static GameKind? IdentifyGame(string folder)
    {
        // chitin.key must be present before the game is told apart. Without it the folder is not
        // an install at all.
        if (!Directory.Exists(folder) || PathUtil.ResolveCaseInsensitive(folder, "chitin.key") == null)
        {
            return null;
        }
        return GameInstall.DetectGame(folder);
    }
}
