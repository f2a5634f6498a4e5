/*
 * Exercises the options store against a temporary folder made for each test and deleted by
 * Dispose. Install ini text is written with InstallIni, and Open makes a store whose user folder
 * is "user" under that directory, so reopening reads back whatever the last store wrote. The tests
 * cover creating the file, the points that save it, handlers run before a write, value limits,
 * immediate writes, rereads, display and shadow rules, and an install opened read-only.
 */
using Pelbenia.Core.Game;
using Xunit;

namespace Pelbenia.Core.Tests.Game;

public sealed class OptionsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbenia-options-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string InstallIni(string text)
    {
        string path = Path.Combine(_dir, "install.ini");
        File.WriteAllText(path, text);
        return path;
    }

    private GameOptions Open(GameKind game = GameKind.K1, string? ini = null) =>
        GameOptions.Open(Path.Combine(_dir, "user"), game, ini);

    [Fact]
    public void OpeningMakesPelbeniasFileFromTheInstallsIni()
    {
        // Only Difficulty Level is set; AutoSave is left to its default.
        string ini = InstallIni("[Game Options]\r\nDifficulty Level=2\r\n");

        GameOptions first = Open(ini: ini);
        Assert.True(first.Created);
        Assert.True(File.Exists(first.Path));
        Assert.Equal(2, first.Game.Difficulty);
        // Keys the ini lacks read as their defaults.
        Assert.True(first.Game.AutoSave);

        // The file now exists, so a second open reads it and does not create it again.
        Assert.False(Open(ini: ini).Created);
    }

    [Fact]
    public void OnlyTheSavePointsWriteTheFile()
    {
        GameOptions options = Open(ini: InstallIni("[Game Options]\r\nDifficulty Level=2\r\n"));
        options.Game.Difficulty = 0;
        options.Pelbenia.ShowFps = true;

        // Back is not a save point, so a fresh open still reads the ini's 2. LoadGame then writes
        // both changed values.
        Assert.False(OptionsSavePoints.Reached(options, OptionsEvent.Back));
        Assert.Equal(2, Open().Game.Difficulty);

        Assert.True(OptionsSavePoints.Reached(options, OptionsEvent.LoadGame));
        GameOptions reopened = Open();
        Assert.Equal(0, reopened.Game.Difficulty);
        Assert.True(reopened.Pelbenia.ShowFps);
    }

    [Fact]
    public void TheSavingHandlerRunsBeforeTheWrite()
    {
        GameOptions options = Open(GameKind.TSL);
        // The handler's change lands in the file, so Saving fires before the write.
        options.Saving += () => options.Game.CurSithLord = 1;

        options.SaveOptions();

        Assert.Equal(1, Open(GameKind.TSL).Game.CurSithLord);
    }

    [Fact]
    public void TheInterfaceLanguageIsWrittenWithTheOtherOptions()
    {
        GameOptions options = Open();
        options.Set(OptionsSchema.InterfaceLanguage, 2);

        options.SaveOptions();

        Assert.Equal(2, Open().Pelbenia.InterfaceLanguageChoice);
    }

    [Fact]
    public void ValuesAreKeptToTheirKind()
    {
        GameOptions options = Open();
        // A byte keeps its low eight bits; a three-level key keeps 0 and 1 and sends the rest to 2.
        options.Game.Difficulty = 258;
        options.Graphics.ForceSpeed = (SpeedBlurMode)5;

        Assert.Equal(2, options.Game.Difficulty);
        // 5 is no speed blur level, so it is kept to the top one, Pelbenia.
        Assert.Equal(SpeedBlurMode.Pelbenia, options.Graphics.ForceSpeed);
    }

    [Fact]
    public void PlanetSongsAreWrittenAtOnceAndOnlyForTsl()
    {
        GameOptions options = Open(GameKind.TSL);
        // Each unlock is in the file without calling SaveOptions. The K1 call leaves the value
        // alone, so 8 comes from the two TSL planets.
        PlanetSongs.UnlockFor(options, GameKind.TSL, "301nar");
        PlanetSongs.UnlockFor(options, GameKind.TSL, "950cor");
        PlanetSongs.UnlockFor(options, GameKind.K1, "401dxn");

        Assert.Equal(8, Open(GameKind.TSL).Game.UnlockedPlanetSongs);
    }

    [Fact]
    public void CheatsAreReadAgainFromTheFile()
    {
        GameOptions running = Open();
        // Unset means the file holds no cheats key yet.
        Assert.Equal(GameOption.Unset, running.Game.RereadEnableCheats());

        // Another writer, such as the launcher, turns them on behind the running store's back.
        Assert.True(Open().WriteNow(OptionsSchema.EnableCheats, 1));

        // The running store keeps its cached 0 until it rereads the key, which then gives On.
        Assert.Equal(0, running.Game.EnableCheats);
        Assert.Equal(GameOption.On, running.Game.RereadEnableCheats());
    }

    [Fact]
    public void KeyBindingsAreSavedAndReadAsTheirLowByte()
    {
        // Only the low byte of 0x141 is kept, 0x41. An unbound key reads as null.
        Assert.True(Open().Keymapping.Write(5, null, 0x141));

        Assert.Equal(0x41, Open().Keymapping.Get(5));
        Assert.Null(Open().Keymapping.Get(6));
    }

    [Fact]
    public void TheDisplayModeFallsBackToWhatTheGameAllows()
    {
        GameOptions options = Open();
        // With nothing written, the mode is 800 × 600 at 60.
        Assert.Equal((800, 600, 60), options.Graphics.DisplayMode);

        // 1024 × 768 is kept, but a refresh of 100 is read back as 60.
        Assert.True(options.Graphics.WriteDisplayMode(1024, 768, 100));
        Assert.Equal((1024, 768, 60), Open().Graphics.DisplayMode);

        // 1024 × 600 falls back to 800 × 600 while the refresh of 75 stands.
        options.Graphics.WriteDisplayMode(1024, 600, 75);
        Assert.Equal((800, 600, 75), options.Graphics.DisplayMode);
    }

    [Fact]
    public void ShadowLevelsComposeTheShadowKeys()
    {
        GraphicsSettings graphics = Open().Graphics;

        graphics.ShadowsLevel = ShadowsLevel.High;
        // High turns on both the shadow and soft-shadow keys.
        Assert.True(graphics.Shadows && graphics.SoftShadows);
        Assert.Equal(ShadowsLevel.High, graphics.ShadowsLevel);

        // Shadows off also drop the soft shadows and the Pelbenia style.
        graphics.ToggleShadows();
        Assert.Equal(ShadowsLevel.Off, graphics.ShadowsLevel);
        // Turning shadows back on alone gives Low, since the soft shadows stay off.
        graphics.Shadows = true;
        Assert.Equal(ShadowsLevel.Low, graphics.ShadowsLevel);
    }

    [Fact]
    public void ChoicesMatchTheNearestValueAndWrap()
    {
        GameOptions options = Open();
        options.Set(OptionsSchema.FrameRateLimit, 90);
        // 60 and 120 are equally near; the lower index wins.
        Assert.Equal(2, options.Pelbenia.GetChoice(OptionsSchema.FrameRateLimit));

        // Stepping back from the first choice wraps to Cornered.
        options.Pelbenia.StepChoice(OptionsSchema.TargetWidget, -1);
        Assert.Equal(TargetWidgetMode.Cornered, options.Pelbenia.TargetWidget);
    }

    [Fact]
    public void TheInstallsIniAloneIsReadButNeverWritten()
    {
        string root = Path.Combine(_dir, "game");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, GameOptions.FileName(GameKind.K1)), "[Sound Options]\r\nMusic Volume=40\r\n");
        // FromInstall reads the game folder's own ini, so Path is null. A write fails, and no user
        // folder is made.
        GameOptions options = GameOptions.FromInstall(GameInstall.Open(root, GameKind.K1));

        Assert.Null(options.Path);
        Assert.Equal(40, options.Sound.MusicVolume);
        Assert.False(options.WriteNow(OptionsSchema.MusicVolume, 10));
        Assert.False(Directory.Exists(Path.Combine(_dir, "user")));
    }
}
