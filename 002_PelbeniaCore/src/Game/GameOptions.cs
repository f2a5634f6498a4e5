using Pelbenia.Core.IO;

namespace Pelbenia.Core.Game;

/// <summary>
/// The options file: every key of <see cref="OptionsSchema"/> read off an ini, changed in memory, and
/// written back at the save points. Pelbenia keeps its own copy in the user directory, first filled
/// from the install's ini; without one the install's ini is read and nothing is written.
/// </summary>
public sealed class GameOptions
{
    /// <summary>The values by <see cref="OptionKey.Index"/>; null where the ini holds none and the key has no default.</summary>
    private readonly double?[] _values = new double?[OptionsSchema.All.Count];

    /// <summary>The file the values were read from: <see cref="Path"/>, or the install's ini when there is none.</summary>
    private readonly string? _readPath;

    private GameOptions(GameKind game, IniFile ini, string? path, string? readPath, bool created)
    {
        GameKind = game;
        Ini = ini;
        Path = path;
        _readPath = readPath;
        Created = created;
        foreach (OptionKey key in OptionsSchema.All)
            _values[key.Index] = key.Read(ini.Get(key.Section, key.Key), game);
        Game = new GameSettings(this);
        Autopause = new AutopauseSettings(this);
        Graphics = new GraphicsSettings(this);
        Sound = new SoundSettings(this);
        MoviesShown = new MoviesShownSettings(this);
        Keymapping = new KeymappingSettings(this);
        Pelbenia = new PelbeniaSettings(this);
    }

    public GameKind GameKind { get; }

    /// <summary>The ini as it stands in memory.</summary>
    public IniFile Ini { get; }

    /// <summary>Pelbenia's options file, or null when the install's ini is only read.</summary>
    public string? Path { get; }

    /// <summary>Whether opening made the file.</summary>
    public bool Created { get; }

    public GameSettings Game { get; }
    public AutopauseSettings Autopause { get; }
    public GraphicsSettings Graphics { get; }
    public SoundSettings Sound { get; }
    public MoviesShownSettings MoviesShown { get; }
    public KeymappingSettings Keymapping { get; }
    public PelbeniaSettings Pelbenia { get; }

    /// <summary>A key's value changed.</summary>
    public event Action<OptionKey>? Changed;

    /// <summary>Raised at each save point before the values are written.</summary>
    public event Action? Saving;

    /// <summary>The game's own ini file name.</summary>
    public static string FileName(GameKind game) => game == GameKind.TSL ? "swkotor2.ini" : "swkotor.ini";

    /// <summary>The game's folder in the user directory.</summary>
    public static string Folder(GameKind game) => game == GameKind.TSL ? "TSL" : "K1";

    /// <summary>Pelbenia's options file for the game.</summary>
    public static string FilePath(string userDir, GameKind game) => System.IO.Path.Combine(userDir, Folder(game), FileName(game));

    /// <summary>Pelbenia's own saves folder for the game.</summary>
    public static string SavesFolder(string userDir, GameKind game) => System.IO.Path.Combine(userDir, Folder(game), "saves");

    /// <summary>The install's ini, read only.</summary>
    public static GameOptions FromInstall(GameInstall install)
    {
        string? ini = PathUtil.ResolveCaseInsensitive(install.RootPath, FileName(install.Game));
        return new GameOptions(install.Game, IniFile.Load(ini), null, ini, false);
    }

    /// <summary>Pelbenia's options file for the install's game, made from the install's ini when missing.</summary>
    public static GameOptions Open(string userDir, GameInstall install) =>
        Open(userDir, install.Game, PathUtil.ResolveCaseInsensitive(install.RootPath, FileName(install.Game)));

    /// <summary>Pelbenia's options file for the game; when there is none it is made from <paramref name="installIni"/>.</summary>
    public static GameOptions Open(string userDir, GameKind game, string? installIni)
    {
        string path = FilePath(userDir, game);
        if (File.Exists(path))
            return new GameOptions(game, IniFile.Load(path), path, path, false);
        IniFile ini = IniFile.Load(installIni);
        ini.Save(path);
        return new GameOptions(game, ini, path, path, true);
    }

    /// <summary>The value, or null where the ini holds none and the key has no default.</summary>
    public double? Get(OptionKey key) => _values[key.Index];

    /// <summary>The key's default in this game.</summary>
    public double DefaultOf(OptionKey key) => key.DefaultFor(GameKind);

    public int GetInt(OptionKey key) => (int)(Get(key) ?? DefaultOf(key));

    public bool GetBool(OptionKey key) => (Get(key) ?? DefaultOf(key)) != 0;

    public float GetFloat(OptionKey key) => (float)(Get(key) ?? DefaultOf(key));

    /// <summary>Sets the value in memory, normalised to its kind; written at the next save point.</summary>
    public void Set(OptionKey key, double value)
    {
        double v = key.Normalize(value);
        if (_values[key.Index] == v)
            return;
        _values[key.Index] = v;
        Changed?.Invoke(key);
    }

    public void Set(OptionKey key, bool value) => Set(key, value ? 1 : 0);

    /// <summary>Sets the value and writes it to the file at once; false when it could not be written.</summary>
    public bool WriteNow(OptionKey key, double value)
    {
        Set(key, value);
        Ini.Set(key.Section, key.Key, key.Format(_values[key.Index]!.Value));
        try
        {
            if (Path is null)
                return false;
            Save();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Reads the key again from the file on disk; <see cref="GameOption.Unset"/> when the file holds none.</summary>
    public int Reread(OptionKey key)
    {
        string? text;
        try { text = IniFile.Load(_readPath).Get(key.Section, key.Key); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { text = Ini.Get(key.Section, key.Key); }
        if (text is null)
            return GameOption.Unset;
        Set(key, key.Read(text, GameKind)!.Value);
        return GetInt(key);
    }

    /// <summary>Writes the ini as it stands to <see cref="Path"/>; nothing without a file.</summary>
    public void Save()
    {
        if (Path is not null)
            Ini.Save(Path);
    }

    /// <summary>
    /// A save point: the game's keys in the order it writes them, the extended keys, TSL's main-menu
    /// keys in TSL, then the [Pelbenia] keys, and the file saved. False when the file could not be written.
    /// </summary>
    public bool SaveOptions()
    {
        Saving?.Invoke();
        IEnumerable<OptionKey> keys = OptionsSchema.SaveOrder.Concat(OptionsSchema.ExtendedKeys);
        if (GameKind == GameKind.TSL)
            keys = keys.Concat(OptionsSchema.TslMainMenuKeys);
        foreach (OptionKey key in keys.Concat(OptionsSchema.PelbeniaKeys))
            if (Get(key) is { } value)
                Ini.Set(key.Section, key.Key, key.Format(value));
        try
        {
            Save();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
