using Pelbenia.Core.Audio;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.Game;

/// <summary>
/// Decides which moments on the options screen write the options to disk.
/// </summary>
public static class OptionsSavePoints
{
    /// <summary>True for every row that saves.</summary>
    public static bool Saves(OptionsEvent moment) => moment is not (OptionsEvent.Back or OptionsEvent.ResetToDefaults);

    /// <summary>
    /// Reports the moment and saves when it calls for it.
    /// </summary>
    public static bool Reached(GameOptions options, OptionsEvent moment)
    {
        // Back and ResetToDefaults are the only moments that do not write; every other moment
        // saves, including ones added to OptionsEvent later.
        if (!Saves(moment))
        {
            return false;
        }
        // Saving happens before the method reports true, so a caller that sees true can rely on
        // the options already being written.
        options.SaveOptions();
        return true;
    }
}

/// <summary>
/// A number spinner: a value between <see cref="Min"/> and <see cref="Max"/> stepped with the two
/// arrows. Each bound hides its arrow.
/// </summary>
public sealed class ValuePicker
{
    public ValuePicker(int min, int max, int value)
    {
        Min = min;
        // An inverted range collapses to a single value: with min 5 and max 3, Max becomes 5 and
        // the picker is fixed at 5.
        Max = Math.Max(min, max);
        // The clamp uses the corrected upper bound because Max is not assigned until the previous
        // line. A value of 9 in a 0..4 picker starts at 4.
        Value = Math.Clamp(value, min, Math.Max(min, max));
    }

    public int Min { get; }
    public int Max { get; }
    public int Value { get; private set; }

    /// <summary>Moves by <paramref name="delta"/>; false when already at the end.</summary>
    public bool Step(int delta)
    {
        // A step that would go past an end lands on that end. A delta of zero, or any step taken
        // while already at the bound in its direction, returns false and leaves Value as it is.
        var next = Math.Clamp(Value + delta, Min, Max);
        if (next == Value)
        {
            return false;
        }
        Value = next;
        return true;
    }

    public void Set(int value) => Value = Math.Clamp(value, Min, Max);

    public bool ShowsLeft => Value > Min;
    public bool ShowsRight => Value < Max;

    /// <summary>
    /// The difficulty range stops two below the row count, so 5 rows give values 0..3. With fewer
    /// than 2 rows the range is 0..0.
    /// </summary>
    public static ValuePicker Difficulty(int difficultyRows, int value) => new(0, Math.Max(0, difficultyRows - 2), value);
}

/// <summary>
/// Rules the options hubs share: the clamped steps one spin arrow and one slider apply.
/// </summary>
public static class SliderRules
{
    /// <summary>One arrow's worth of a slider, clamped to its range.</summary>
    public static int Step(int value, int delta, int max) => Math.Clamp(value + delta, 0, max);

    /// <summary>
    /// The value a slider gets once the button is held and the mouse dragged along it, clamped to
    /// its ends.
    /// </summary>
    public static int DragValue(float x, float left, float width, int max)
        => width <= 0f || x <= left ? 0
         : x >= left + width ? max
         : Math.Clamp((int)(max * (x - left) / width), 0, max);
}

/// <summary>
/// The auto-pause sheet's boxes held as the player edits them. Every box commits a bool to its
/// key; Default sets the keys to their defaults and reloads.
/// </summary>
public sealed class AutopauseDraft
{
    private readonly AutopauseSettings _settings;
    /// <summary>
    /// The array is sized from AutopauseSettings.Keys, and slot i always belongs to Keys[i]. Reload
    /// and Commit both depend on that pairing.
    /// </summary>
    private readonly bool[] _boxes = new bool[AutopauseSettings.Keys.Count];

    public AutopauseDraft(AutopauseSettings settings)
    {
        _settings = settings;
        // Reloading in the constructor means the boxes show the stored values from the start, not
        // all false.
        Reload();
    }

    public bool this[OptionKey key]
    {
        get => _boxes[IndexOf(key)];
        set => _boxes[IndexOf(key)] = value;
    }

    public void Toggle(OptionKey key) => this[key] = !this[key];

    public void Reload()
    {
        for (var i = 0; i < _boxes.Length; i++)
        {
            _boxes[i] = _settings.Get(AutopauseSettings.Keys[i]);
        }
    }

    public void Commit()
    {
        for (var i = 0; i < _boxes.Length; i++)
        {
            // Commit writes every box, whether or not it was changed.
            _settings.Set(AutopauseSettings.Keys[i], _boxes[i]);
        }
    }

    /// <summary>Default selected: key defaults, then the sheet re-reads.</summary>
    public void Default()
    {
        // The defaults are written straight to the settings, skipping Commit, and Reload then
        // throws away any unsaved box edits.
        _settings.SetDefaults();
        Reload();
    }

    private static int IndexOf(OptionKey key)
    {
        // This is a linear search that copies the key list on every indexer access. Any key that
        // is not an auto-pause key throws instead of reading another slot.
        var index = AutopauseSettings.Keys.ToList().IndexOf(key);
        return index >= 0 ? index
            : throw new ArgumentException($"{key.Key} is not an auto-pause option", nameof(key));
    }
}

/// <summary>
/// The options hubs' button strips.
/// </summary>
public static class OptionsHubs
{
    /// <summary>The options tab strip.</summary>
    public static readonly IReadOnlyList<(string Tag, int StrRef)> OptionButtons =
    [
        ("BTN_GAMEPLAY", 48006),
        ("BTN_FEEDBACK", 48537),
        ("BTN_AUTOPAUSE", 48572),
        ("BTN_GRAPHICS", 48010),
        ("BTN_SOUND", 48012),
    ];

    /// <summary>
    /// The in-game hub: load and save, the options tabs, then quit.
    /// </summary>
    public static readonly IReadOnlyList<(string Tag, int StrRef)> InGameButtons =
    [
        ("BTN_LOADGAME", 42300),
        ("BTN_SAVEGAME", 42301),
        .. OptionButtons,
        ("BTN_QUIT", 42302),
    ];

    public const int QuitQuestionStrRef = 42348;

    public const int DifficultyDescription = 42265;

    public const string PelbeniaButtonTag = "BTN_PELBENIA";

    public const string PelbeniaButtonText = "Pelbenia";

    public const string ReportButtonTag = "BTN_BROTORREPORT";

    public static string ReportButtonText => Strings.T("options.hub.report");

    public static string ReportButtonDescription => Strings.T("options.hub.report_description");

    /// <summary>
    /// The Pelbenia button's description: its own text, then one line per option group on offer.
    /// </summary>
    public static string PelbeniaButtonDescription(GameKind game, PelbeniaOptionsView view)
    {
        var catalogue = PelbeniaOptionGroups.For(game, view)
            .Select(g => g.DisplayLabel);
        return Strings.T("options.hub.pelbenia_description") + "\n" + string.Join("\n", catalogue);
    }

    public static string PelbeniaScreenTitle => Strings.T("options.hub.pelbenia_title");

    /// <summary>A switch's description: the effect text, prefixed for the switches that need a relaunch.</summary>
    public static string PelbeniaSwitchDescription(OptionKey key) =>
        key.Live ? key.DisplayDescription ?? ""
             : Strings.T("options.common.restart_note", key.DisplayDescription ?? "");
}

/// <summary>
/// The controls and values the hubs' sub-screens share.
/// </summary>
public static class OptionsScreenRows
{
    public const int GrassLevelCount = 3;

    public const int MouseSettingsDescription = 49071;

    public const int KeyMappingDescription = 49072;

    public const int GraphicsAdvancedDescription = 49070;

    public const int MouseSensitivityDescription = 48013;

    public const int ReverseMouseButtonsDescription = 48450;

    public const int BrightnessDescription = 42310;

    public const int ResolutionDescription = 47967;

    public const int ShadowsDescription = 47951;
    public const int GrassDescription = 47955;
    public const int TextureQualityDescription = 47965;
    public const int AntiAliasingDescription = 47971;
    public const int AnisotropyDescription = 47961;
    public const int FrameBufferDescription = 47957;
    public const int SoftShadowsDescription = 47953;
    public const int VSyncDescription = 47969;

    public const int SliderMax = 100;

    /// <summary>
    /// Out-of-range levels are clamped first, so negative levels show as off and anything at 3 or
    /// above shows as High.
    /// </summary>
    public static string GrassLevelName(int level) => Math.Clamp(level, 0, GrassLevelCount - 1) switch
    {
        1 => GameStrings.Get(GameWords.Low),
        2 => GameStrings.Get(GameWords.High),
        _ => Strings.T("options.grass.off"),
    };

    /// <summary>0 when grass is off, 1 at normal distance, 2 at high distance.</summary>
    public static int GrassLevel(GameOptions options) => options.Graphics.Grass
        ? (options.Pelbenia.GrassDistanceHigh ? 2 : 1)
        : 0;

    public static void SetGrassLevel(GameOptions options, int level)
    {
        // Level 0 turns grass off but leaves GrassDistanceHigh as it was, so moving back to a
        // nonzero level writes the distance again.
        options.Graphics.Grass = level > 0;
        if (level > 0)
        {
            // A level of 3 or more sets grass on at normal distance, because only exactly 2
            // selects the high distance.
            options.Pelbenia.GrassDistanceHigh = level == 2;
        }
    }

    /// <summary>The feedback rows for the game, each with its label and description StrRefs.</summary>
    public static IReadOnlyList<(OptionKey Key, int StrRef, int DescriptionStrRef)> FeedbackRows(GameKind game)
    {
        var rows = new List<(OptionKey, int, int)>();
        // Labels are matched to keys by position in FeedbackStrings. If the game has more feedback
        // keys than FeedbackStrings has entries, indexing throws.
        rows.AddRange(GameSettings.FeedbackKeysOf(game)
            .Select((key, i) => (key, FeedbackStrings[i].StrRef, FeedbackStrings[i].DescriptionStrRef)));
        return [.. rows];
    }

    /// <summary>The sound sliders with their labels and StrRefs.</summary>
    public static readonly IReadOnlyList<(string Sli, string Label, int StrRef)> SoundSliders =
    [
        ("SLI_MUSIC", "LBL_MUSIC", 42311),
        ("SLI_VO", "LBL_VO", 42312),
        ("SLI_FX", "LBL_FX", 42313),
        ("SLI_MOVIE", "LBL_MOVIE", 47921),
    ];

    /// <summary>
    /// Any unknown slider tag falls through to the movie volume, both here and in SetSoundVolume.
    /// </summary>
    public static int SoundVolume(SoundSettings sound, string slider) => slider switch
    {
        "SLI_MUSIC" => sound.MusicVolume,
        "SLI_VO" => sound.VoiceoverVolume,
        "SLI_FX" => sound.SoundEffectsVolume,
        _ => sound.MovieVolume,
    };

    public static void SetSoundVolume(SoundSettings sound, string slider, int value)
    {
        switch (slider)
        {
            // The value is stored as given; neither this switch nor SoundVolume clamps it to
            // SliderMax.
            case "SLI_MUSIC": sound.MusicVolume = value; break;
            case "SLI_VO": sound.VoiceoverVolume = value; break;
            case "SLI_FX": sound.SoundEffectsVolume = value; break;
            default: sound.MovieVolume = value; break;
        }
    }

    /// <summary>
    /// The gameplay tab's check boxes, their option keys and label StrRefs.
    /// </summary>
    public static readonly IReadOnlyList<(string Cb, OptionKey Key, int StrRef)> GameplayChecks =
    [
        ("CB_LEVELUP", OptionsSchema.AutoLevelUpNpcs, 42266),
        ("CB_INVERTCAM", OptionsSchema.MouseLook, 48014),
        ("CB_AUTOSAVE", OptionsSchema.AutoSave, 38038),
        ("CB_REVERSE", OptionsSchema.ReverseMinigameYAxis, 48213),
        ("CB_DISABLEMOVE", OptionsSchema.CombatMovement, 42484),
    ];

    /// <summary>The auto-pause tab's check boxes, their option keys and label StrRefs.</summary>
    public static readonly IReadOnlyList<(string Cb, OptionKey Key, int StrRef)> AutopauseChecks =
    [
        ("CB_ENDROUND", OptionsSchema.EndOfCombatRound, 42445),
        ("CB_ENEMYSIGHTED", OptionsSchema.EnemySighted, 42446),
        ("CB_MINESIGHTED", OptionsSchema.MineSighted, 49117),
        ("CB_PARTYKILLED", OptionsSchema.PartyKilled, 42447),
        ("CB_ACTIONMENU", OptionsSchema.ActionMenu, 48416),
        ("CB_TRIGGERS", OptionsSchema.NewTargetSelected, 48214),
    ];

    /// <summary>
    /// The feedback rows' label and description StrRefs, in row order.
    /// </summary>
    public static readonly IReadOnlyList<(int StrRef, int DescriptionStrRef)> FeedbackStrings =
    [
        (42279, 42286),
        (42280, 42287),
        (42281, 42288),
        (42283, 42289),
        (42285, 42291),
        (42450, 42451),
        (49061, 49065),
        (49062, 49066),
        (49115, 49114),
    ];
}

/// <summary>
/// The brightness control as a gamma curve: <c>2 - 1.77 * (brightness / 100)</c>.
/// </summary>
public static class BrightnessCurve
{
    public const int Max = 100;

    public const int Default = 57;

    /// <summary>Gamma at slider zero.</summary>
    public const float GammaAtZero = 2f;

    /// <summary>Gamma lost across the full slider.</summary>
    public const float Range = 1.77f;

    /// <summary>Gamma within this of one is the identity ramp: nothing to bake.</summary>
    public const float IdentityTolerance = 0.01f;

    /// <summary>The gamma for the slider's value: two at 0, down to 0.23 at 100.</summary>
    public static float Gamma(int brightness) => GammaAtZero - Math.Clamp(brightness, 0, Max) / 100f * Range;

    /// <summary>
    /// The tolerance is 0.01 in gamma, which only values close to brightness 57 reach: gamma(57) =
    /// 2 - 0.57 * 1.77 ≈ 0.991.
    /// </summary>
    public static bool IsIdentity(int brightness) => MathF.Abs(Gamma(brightness) - 1f) < IdentityTolerance;

    /// <summary>One ramp entry over the 8-bit value.</summary>
    public static int Apply(int value, float gamma) =>
        (int)(255f * MathF.Pow(Math.Clamp(value, 0, 255) / 255f, gamma));
}

/// <summary>
/// The anti-aliasing picker's sample counts and their StrRefs.
/// </summary>
public static class AntiAliasingPicker
{
    /// <summary>The sample counts offered, zero first.</summary>
    public static readonly IReadOnlyList<int> Supported = [0, 2, 4, 8];

    /// <summary>
    /// Counts 6 and 8 have strings, but 6 is not in Supported, so it only appears when a caller
    /// passes its own supported list.
    /// </summary>
    public static int? StrRef(int samples) => samples switch
    {
        0 => 47996,
        2 => 47997,
        4 => 47999,
        6 => 49124,
        8 => 49125,
        _ => null,
    };

    /// <summary>The next option up, or <c>null</c> when already at the best.</summary>
    public static int? Next(int samples, IReadOnlyList<int>? supported = null) =>
        (supported ?? Supported).Where(s => s > samples).Cast<int?>().Min();

    /// <summary>The next option down, or <c>null</c> when already at the lowest.</summary>
    public static int? Previous(int samples, IReadOnlyList<int>? supported = null) =>
        (supported ?? Supported).Where(s => s < samples).Cast<int?>().Max();
}

/// <summary>
/// The anisotropy picker: 1 is off, doubling up to <see cref="Max"/>.
/// </summary>
public static class AnisotropyPicker
{
    public const int Max = 16;

    /// <summary>Values that have strings.</summary>
    public static int? StrRef(int value) => value switch
    {
        1 => 49079,
        2 => 49080,
        4 => 49081,
        8 => 49082,
        16 => 49083,
        _ => null,
    };

    /// <summary>False at the no-anisotropy floor.</summary>
    public static bool CanStepLeft(int value) => value >= 2;

    /// <summary>
    /// The limit is the smaller of the caller's max and the constant 16. For example, max 32 still
    /// stops at 16.
    /// </summary>
    public static bool CanStepRight(int value, int max = Max) => value < max && value <= Max - 1;

    /// <summary>
    /// Halving never goes below 1, so 1 stays at 1. Zero or negative values come back unchanged.
    /// </summary>
    public static int Left(int value) => value <= 0 ? value : Math.Max(1, value / 2);

    /// <summary>
    /// Doubling 0 gives 1 because of the floor. Values that are not powers of two double as they
    /// are: 3 becomes 6, which has no StrRef.
    /// </summary>
    public static int Right(int value, int max = Max) => value >= max ? value : Math.Max(1, value * 2);

    /// <summary>The filtering level index for this value.</summary>
    public static int GodotLevel(int value) => value >= 4 ? value >= Max ? 4 : value >= 8 ? 3 : 2 : value >= 2 ? 1 : 0;
}

/// <summary>
/// The texture-quality picker: 0 is full, 2 is quarter.
/// </summary>
public static class TextureQualityPicker
{
    public const int Max = 2;

    public static bool CanStepLeft(int value) => value > 0;

    public static bool CanStepRight(int value) => value < 2;

    public static int Step(int value, int delta) => Math.Clamp(value + delta, 0, Max);

    /// <summary>The variant's pack file name, with <c>.erf</c> appended when missing.</summary>
    public static string PackFile(string texture) =>
        texture.EndsWith(".erf", StringComparison.OrdinalIgnoreCase) ? texture : texture + ".erf";
}

/// <summary>
/// The advanced graphics sheet held as the player edits it: the values the settings file writes,
/// the sheet's defaults, and what Back commits.
/// </summary>
public sealed class AdvancedGraphicsDraft
{
    private readonly GraphicsSettings _graphics;
    private readonly PelbeniaSettings? _pelbenia;
    private readonly bool _softShadowsRow;
    private readonly bool _vsyncRow;

    public AdvancedGraphicsDraft(GraphicsSettings graphics, PelbeniaSettings? pelbenia = null,
        bool softShadowsRow = true, bool vsyncRow = true)
    {
        // Reload runs after every field is set, because it reads _graphics and _pelbenia.
        _graphics = graphics; _pelbenia = pelbenia; _softShadowsRow = softShadowsRow; _vsyncRow = vsyncRow;
        Reload();
    }

    public int TextureQuality { get; set; }
    public int AntiAliasing { get; set; }
    public int Anisotropy { get; set; }
    public bool FrameBuffer { get; set; }
    public bool SoftShadows { get; set; }
    public bool VSync { get; set; }
    public bool Smaa { get; set; }

    /// <summary>
    /// Whether committing would change anything: the sheet's values against the settings file's.
    /// </summary>
    public bool HasUnappliedChanges =>
        TextureQuality != Math.Clamp(_graphics.TextureQuality, 0, TextureQualityPicker.Max) ||
        AntiAliasing != _graphics.AntiAliasing ||
        Anisotropy != _graphics.Anisotropy ||
        FrameBuffer != _graphics.FrameBuffer ||
        (_vsyncRow && VSync != _graphics.VSync) ||
        (_softShadowsRow && SoftShadows != _graphics.SoftShadows) ||
        (_pelbenia is not null && Smaa != _pelbenia.Smaa);

    public void Reload()
    {
        TextureQuality = Math.Clamp(_graphics.TextureQuality, 0, TextureQualityPicker.Max);
        AntiAliasing = _graphics.AntiAliasing;
        Anisotropy = _graphics.Anisotropy;
        FrameBuffer = _graphics.FrameBuffer;
        SoftShadows = _graphics.SoftShadows;
        VSync = _graphics.VSync;
        // Without Pelbenia settings, SMAA reads as false and is never compared or committed.
        Smaa = _pelbenia?.Smaa ?? false;
    }

    public void Default()
    {
        // Default changes only the draft. Nothing reaches the settings until Commit.
        FrameBuffer = true; Anisotropy = 1; TextureQuality = 0;
        if (_vsyncRow) VSync = false;
        AntiAliasing = 0;
        if (_softShadowsRow) SoftShadows = true;
        Smaa = false;
    }

    public void Commit()
    {
        _graphics.AntiAliasing = AntiAliasing;
        _graphics.TextureQuality = TextureQuality;
        _graphics.FrameBuffer = FrameBuffer;
        _graphics.Anisotropy = Anisotropy;
        if (_vsyncRow) _graphics.VSync = VSync;
        if (_softShadowsRow)
        {
            _graphics.SoftShadows = SoftShadows;
            // Turning on soft shadows also forces plain shadows on. Turning soft shadows off
            // leaves plain shadows as they were.
            if (SoftShadows) _graphics.Shadows = true;
            // This runs after SoftShadows is written, so it sees the committed value.
            _graphics.DropPelbeniaStyleUnlessSoft();
        }
        if (_pelbenia is not null && _pelbenia.Smaa != Smaa)
        {
            _pelbenia.Smaa = Smaa;
        }
    }
}

/// <summary>
/// One row of the resolution list: a window size, or the last row, the full-screen toggle.
/// </summary>
public sealed record ResolutionRow(int Width, int Height, bool FullScreenToggle = false)
{
    public string Text(bool fullScreen) => FullScreenToggle
        ? (fullScreen ? ExeWords.Windowed : ExeWords.Fullscreen)
        : ExeWords.WindowSize(Width, Height);
}

/// <summary>The resolution picker's list, built from what the driver enumerates.</summary>
public static class ResolutionList
{
    public const int MinWidth = 800;
    public const int MinHeight = 600;

    /// <summary>
    /// The ordinary window sizes offered when the driver reports none.
    /// </summary>
    public static readonly IReadOnlyList<(int Width, int Height)> CommonSizes =
    [
        (800, 600), (1024, 768), (1280, 720), (1280, 800), (1280, 960), (1280, 1024),
        (1366, 768), (1440, 900), (1600, 900), (1600, 1200), (1680, 1050), (1920, 1080),
        (1920, 1200), (2560, 1080), (2560, 1440), (2560, 1600), (3440, 1440), (3840, 2160),
    ];

    /// <summary>
    /// Every mode the driver reports (or the common sizes if it reports none) plus the display's
    /// own size, minus those under the minimums and those wider or taller than the display,
    /// without duplicates, sorted ascending, then the full-screen row.
    /// </summary>
    public static IReadOnlyList<ResolutionRow> Build(
        IEnumerable<(int Width, int Height)> modes, (int Width, int Height) screen)
    {
        var reported = modes.ToList();
        if (reported.Count == 0)
        {
            reported.AddRange(CommonSizes);
        }
        // The display's own size is always a candidate, so that size is offered even when the
        // driver does not list it.
        reported.Add(screen);
        var rows = reported
            .Where(m => m.Width >= MinWidth
                && m.Height >= MinHeight
                && m.Width <= screen.Width && m.Height <= screen.Height)
            .Distinct()
            .OrderBy(m => m.Width)
            .ThenBy(m => m.Height)
            .Select(m => new ResolutionRow(m.Width, m.Height))
            .ToList();
        // The toggle row always comes last and carries 0x0. Current skips it, so it never matches.
        rows.Add(new ResolutionRow(0, 0, FullScreenToggle: true));
        return rows;
    }

    /// <summary>The row whose resolution the settings file currently names; -1 when none.</summary>
    public static int Current(IReadOnlyList<ResolutionRow> rows, int width, int height)
    {
        var index = -1;
        for (var i = 0; i < rows.Count; i++)
        {
            // Because the loop keeps going after a match, the last matching row wins. After
            // Distinct there is at most one match anyway.
            if (!rows[i].FullScreenToggle && rows[i].Width == width && rows[i].Height == height)
            {
                index = i;
            }
        }
        return index;
    }
}
