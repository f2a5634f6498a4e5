using System.Security.Cryptography;
using System.Text;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Install;

/// <summary>
/// Where the launcher and the Manager keep their state: source list, settings and hash caches.
/// </summary>
public sealed class LauncherPaths
{
    /// <summary>
    /// The flag is stored as given and is not checked against the directory. ForRun derives it, and
    /// it picks where mods and the art cache go.
    /// </summary>
    public LauncherPaths(string userDirectory, bool customUserDirectory)
    {
        UserDirectory = userDirectory;
        CustomUserDirectory = customUserDirectory;
    }

    public string UserDirectory { get; }

    /// <summary>
    /// Whether the user picked the directory: portable mode, the environment or an explicit argument,
    /// which moves mods under that directory instead of the player's Mods folder.
    /// </summary>
    public bool CustomUserDirectory { get; }

    /// <summary>
    /// Precedence runs argument, then PELBENIA_USER_DIR, then portable mode, then %APPDATA%\Pelbenia.
    /// An empty argument or variable counts as absent and falls through.
    /// </summary>
    public static string UserDirectoryFor(string? argument)
    {
        if (argument is { Length: > 0 })
            return argument;
        string? environment = Environment.GetEnvironmentVariable("PELBENIA_USER_DIR");
        if (environment is { Length: > 0 })
            return environment;
        var portable = PortableMode.UserDirectory;
        if (portable is not null)
            return portable;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelbenia");
    }

    /// <summary>
    /// Whether the directory comes from the argument or the environment rather than from the default.
    /// </summary>
    public static bool IsCustomUserDirectory(string? argument) =>
        (argument is { Length: > 0 }) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELBENIA_USER_DIR"));

    /// <summary>
    /// The directories for this run: the argument when given, else the environment, portable mode,
    /// or %APPDATA%\Pelbenia.
    /// </summary>
    public static LauncherPaths ForRun(string? userDirArgument) =>
        new(userDirectory: UserDirectoryFor(userDirArgument),
            customUserDirectory: IsCustomUserDirectory(userDirArgument) || PortableMode.IsOn);

    /// <summary>
    /// These three files always sit directly in the user directory, whichever kind of directory it
    /// is.
    /// </summary>
    public string SourcesFile => Path.Combine(UserDirectory, "sources.json");
    public string SettingsFile => Path.Combine(UserDirectory, "launcher.json");
    public string WorkshopFile => Path.Combine(UserDirectory, "workshop.json");

    /// <summary>
    /// The hash cache for one installation of a game: the game folder is the whole scope, so two
    /// installs of the same game can never read each other's records.
    /// </summary>
    public string HashCache(GameKind game, string folder) =>
        Path.Combine(UserDirectory, GameFolder(game), "inplace-hashes-" + FolderKey(folder) + ".tsv");

    /// <summary>
    /// The path is made absolute, its trailing separator is trimmed and it is lower-cased before
    /// hashing, so "C:\Games\K1\" and "c:\games\k1" give the same key. Only the first 8 hex
    /// characters of the SHA-256 are kept, which is short enough for a file name.
    /// </summary>
    public static string FolderKey(string folder) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)).ToLowerInvariant()))).Substring(0, 8).ToLowerInvariant();

    /// <summary>
    /// Where <paramref name="game"/>'s mods sit: under the player's profile, or under the user
    /// directory when that directory is a custom one.
    /// </summary>
    public string ModsDirectory(GameKind game) => CustomUserDirectory
        ? Path.Combine(UserDirectory, "Mods", GameFolder(game))
        : Path.Combine(PlayerModsRoot, GameFolder(game));

    /// <summary>The mods under the player's profile, where a user directory of the default kind keeps them.</summary>
    public static string PlayerModsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelbenia", "Mods");

    /// <summary>
    /// A new GameSources over sources.json is made on each call. Nothing is cached here.
    /// </summary>
    public GameSources Sources() => new(SourcesFile);

    /// <summary>
    /// The art cache next to this profile's other state: the player's installs keep it in
    /// LocalApplicationData, a custom user directory keeps it under that directory.
    /// </summary>
    public string ArtCacheDirectory => CustomUserDirectory
        ? Path.Combine(UserDirectory, "launcher", "art")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pelbenia", "launcher", "art");

    /// <summary>
    /// Every value other than TSL maps to K1, so each game kind shares the K1 folder unless it is
    /// TSL.
    /// </summary>
    private static string GameFolder(GameKind game) => game == GameKind.TSL ? "TSL" : "K1";
}
