using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;
using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Core.Game;

/// <summary>
/// A game installation as the program reads it: its folder and game, the mod folders laid over its
/// data folders, the talk table and the code page its text is in, and the TSL installation beside it.
/// Each With method gives a changed copy.
/// </summary>
public sealed class GameInstall
{
    /// <summary>The game's data folders a mod may carry its own copy of.</summary>
    public static readonly IReadOnlySet<string> ModDataFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "modules", "rims", "lips", "movies", "texturepacks",
        "streammusic", "streamsounds", "streamwaves", "streamvoice",
    };

    private bool? _textPageDetected;

    private GameInstall(string root, GameKind game, Func<string, bool>? filter, InstallFingerprint? fingerprint)
    {
        RootPath = root;
        Game = game;
        FileFilter = filter;
        Fingerprint = fingerprint;
    }

    private GameInstall Copy() => new(RootPath, Game, FileFilter, Fingerprint)
    {
        ModFolders = ModFolders,
        TslInstallPath = TslInstallPath,
        TslModFolders = TslModFolders,
        TextCodePageChoice = TextCodePageChoice,
    };

    /// <summary>
    /// Opens the installation at <paramref name="path"/>, the game folder or its modules folder.
    /// The game is told from the folder when not given.
    /// </summary>
    /// <param name="filter">Which of the install's files may be read; null for all.</param>
    public static GameInstall Open(string path, GameKind? game = null, Func<string, bool>? filter = null,
        InstallFingerprint? fingerprint = null)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"The game folder '{path}' does not exist.");
        string root = path;
        if (PathUtil.ResolveCaseInsensitive(root, "chitin.key") is null
            && Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root)) is { } parent
            && PathUtil.ResolveCaseInsensitive(parent, "chitin.key") is not null)
            root = parent;
        return new GameInstall(root, game ?? DetectGame(root), filter, fingerprint);
    }

    /// <summary>Which game a folder holds: by its executable, else by TSL's voice folder.</summary>
    public static GameKind DetectGame(string folder)
    {
        if (PathUtil.ResolveCaseInsensitive(folder, SteamLaunch.ExeName(GameKind.TSL)) is not null) return GameKind.TSL;
        if (PathUtil.ResolveCaseInsensitive(folder, SteamLaunch.ExeName(GameKind.K1)) is not null) return GameKind.K1;
        return PathUtil.ResolveCaseInsensitive(folder, VoicePath.Folder(GameKind.TSL)) is { } voice && Directory.Exists(voice)
            ? GameKind.TSL : GameKind.K1;
    }

    /// <summary>The language of the <c>dialog.tlk</c> in a game folder, or null when there is none.</summary>
    public static int? DialogLanguageAt(string path) => TlkFile.LanguageOf(PathUtil.ResolveCaseInsensitive(path, "dialog.tlk"));

    public string RootPath { get; }
    public GameKind Game { get; }
    public Func<string, bool>? FileFilter { get; }
    public InstallFingerprint? Fingerprint { get; private set; }

    /// <summary>The mod folders in load order; a later one ranks over an earlier one.</summary>
    public IReadOnlyList<string> ModFolders { get; private set; } = [];

    /// <summary>The TSL installation read beside this one, or null.</summary>
    public string? TslInstallPath { get; private set; }

    /// <summary>The TSL installation's own mod folders.</summary>
    public IReadOnlyList<string> TslModFolders { get; private set; } = [];

    /// <summary>The text-encoding option's value: a code page, or 0 for Auto.</summary>
    public int TextCodePageChoice { get; private set; }

    public GameInstall WithMods(IReadOnlyList<string> folders)
    {
        GameInstall copy = Copy();
        copy.ModFolders = folders;
        return copy;
    }

    public GameInstall WithFingerprint(InstallFingerprint? fingerprint)
    {
        GameInstall copy = Copy();
        copy.Fingerprint = fingerprint;
        return copy;
    }

    /// <summary>With the TSL installation to read beside this one, and that installation's mod folders.</summary>
    public GameInstall WithTslInstall(string? path, IReadOnlyList<string>? modFolders = null)
    {
        GameInstall copy = Copy();
        copy.TslInstallPath = path;
        copy.TslModFolders = modFolders ?? [];
        return copy;
    }

    /// <summary>With the text-encoding option's value.</summary>
    public GameInstall WithTextCodePage(int choice)
    {
        GameInstall copy = Copy();
        copy.TextCodePageChoice = choice;
        return copy;
    }

    public string ChitinKeyPath => PathUtil.ResolveCaseInsensitive(RootPath, "chitin.key") ?? Path.Combine(RootPath, "chitin.key");

    public string OverridePath => PathUtil.ResolveCaseInsensitive(RootPath, "override") ?? Path.Combine(RootPath, "override");

    /// <summary>The installed modules folder, or null when there is none.</summary>
    public string? ModulesPath => PathUtil.ResolveCaseInsensitive(RootPath, "modules") is { } modules && Directory.Exists(modules) ? modules : null;

    /// <summary>The game's executable, or null when the folder has none.</summary>
    public string? ExecutablePath => PathUtil.ResolveCaseInsensitive(RootPath, SteamLaunch.ExeName(Game)) is { } exe && File.Exists(exe) ? exe : null;

    /// <summary>The talk table read: the highest-ranked Workshop item's <c>dialog.tlk</c>, else the installation's.</summary>
    public string DialogTlkPath => WorkshopDialogTlk ?? PathUtil.ResolveCaseInsensitive(RootPath, "dialog.tlk") ?? Path.Combine(RootPath, "dialog.tlk");

    /// <summary>Whether <see cref="DialogTlkPath"/> is a Workshop item's.</summary>
    public bool TalkTableFromWorkshop => WorkshopDialogTlk is not null;

    private string? WorkshopDialogTlk => ModFolders.Reverse()
        .Where(WorkshopLibrary.IsItemFolder)
        .Select(folder => PathUtil.ResolveCaseInsensitive(folder, "dialog.tlk"))
        .FirstOrDefault(File.Exists);

    /// <summary>The installation's <c>dialogf.tlk</c>, or null when there is none.</summary>
    public string? FemaleDialogTlkPath => PathUtil.ResolveCaseInsensitive(RootPath, "dialogf.tlk") is { } path && File.Exists(path) ? path : null;

    /// <summary>The language id of <see cref="DialogTlkPath"/>.</summary>
    public int? DialogLanguage => TlkFile.LanguageOf(DialogTlkPath);

    /// <summary>The code page the game's text is in: the chosen one, the detected one, else the talk table language's.</summary>
    public TextCodePage TextPage =>
        TextCodePage.Choosable(TextCodePageChoice) ? TextCodePage.ForCodePage(TextCodePageChoice)
        : TextPageDetected ? TextCodePage.ForCodePage(1251)
        : TextCodePage.ForLanguage(DialogLanguage);

    /// <summary>
    /// Whether the talk table, though its language is not a Cyrillic one, holds Cyrillic text: more
    /// of its string bytes are 1251's letters (0xC0 and up) than ASCII letters.
    /// </summary>
    public bool TextPageDetected => _textPageDetected ??= DetectCyrillic();

    private bool DetectCyrillic()
    {
        if (TextCodePage.ForLanguage(DialogLanguage).CodePage == 1251 || !File.Exists(DialogTlkPath))
            return false;
        byte[] data;
        try { data = File.ReadAllBytes(DialogTlkPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        // The strings start where the header's offset says.
        int start = data.Length >= 20 ? (int)Math.Clamp(BitConverter.ToUInt32(data, 16), 0u, (uint)data.Length) : data.Length;
        long ascii = 0, high = 0;
        for (int i = start; i < data.Length; i++)
        {
            byte b = data[i];
            if (b >= 0xC0) high++;
            else if (b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z') ascii++;
        }
        return high > ascii;
    }

    /// <summary>Whether the filter lets the file be read.</summary>
    public bool IsVisible(string path) => FileFilter?.Invoke(path) ?? true;

    /// <summary>The folder named <paramref name="folder"/> in each mod folder that has one, highest-ranked first.</summary>
    public IEnumerable<string> ModDataFolders(string folder) => ModFolders.Reverse()
        .Select(mod => PathUtil.ResolveCaseInsensitive(mod, folder))
        .Where(dir => dir is not null && Directory.Exists(dir))!;

    /// <summary>The installation's own file or folder at a relative path, or null when it is missing or filtered out.</summary>
    public string? ResolveInstalled(string relativePath) =>
        PathUtil.ResolveCaseInsensitive(RootPath, relativePath) is { } path && (!File.Exists(path) || IsVisible(path)) ? path : null;

    /// <summary>Every copy of a file: the mods' in rank order, then the installation's.</summary>
    public IReadOnlyList<string> ResolveStacked(string relativePath)
    {
        List<string> found = [];
        string[] parts = relativePath.Split(['/', '\\'], 2);
        if (parts.Length == 2 && ModDataFolderNames.Contains(parts[0]))
            foreach (string dir in ModDataFolders(parts[0]))
                if (PathUtil.ResolveCaseInsensitive(dir, parts[1]) is { } file && File.Exists(file))
                    found.Add(file);
        if (ResolveInstalled(relativePath) is { } installed)
            found.Add(installed);
        return found;
    }

    /// <summary>The file or folder that counts at a relative path: a mod's copy before the installation's.</summary>
    public string? Resolve(string relativePath) => ResolveStacked(relativePath) is { Count: > 0 } found ? found[0] : null;

    /// <summary>The module names, from the installation's modules folder and the mods', sorted.</summary>
    public IReadOnlyList<string> ListModules()
    {
        List<string> files = ModDataFolders("modules").SelectMany(dir => Directory.EnumerateFiles(dir)).ToList();
        if (ModulesPath is { } installed)
            files.AddRange(Directory.EnumerateFiles(installed).Where(IsVisible));
        return files
            .Select(file => (Name: Path.GetFileNameWithoutExtension(file), Extension: Path.GetExtension(file)))
            .Where(f => f.Extension.Equals(".mod", StringComparison.OrdinalIgnoreCase)
                || f.Extension.Equals(".rim", StringComparison.OrdinalIgnoreCase) && !f.Name.EndsWith("_s", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
