/*
 * Presents the General tab's options as typed properties over a shared GameOptions store, each
 * reading or writing one schema key as bool, int or float. Some keys are exposed read-only, and
 * MainMenuLook spreads one value across four keys. The default methods write either fixed values
 * through the properties or each key's schema default. FeedbackKeysOf chooses the nine or the
 * first six feedback toggles by game, and SetFeedbackDefaults resets only that chosen set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Game;

/// <summary>
/// The General options tab's settings, one property per key of the options schema.
/// </summary>
public sealed class GameSettings(GameOptions o)
{
    /// <summary>
    /// Stored as a plain int with no range check here; SetGameplayDefaults writes 1 for the normal
    /// level.
    /// </summary>
    public int Difficulty { get => o.GetInt(OptionsSchema.DifficultyLevel); set => o.Set(OptionsSchema.DifficultyLevel, value); }

    public bool AutoLevelUpNpcs { get => o.GetBool(OptionsSchema.AutoLevelUpNpcs); set => o.Set(OptionsSchema.AutoLevelUpNpcs, value); }

    public bool MouseLook { get => o.GetBool(OptionsSchema.MouseLook); set => o.Set(OptionsSchema.MouseLook, value); }

    public bool AutoSave { get => o.GetBool(OptionsSchema.AutoSave); set => o.Set(OptionsSchema.AutoSave, value); }

    public bool ReverseMinigameYAxis { get => o.GetBool(OptionsSchema.ReverseMinigameYAxis); set => o.Set(OptionsSchema.ReverseMinigameYAxis, value); }

    public bool CombatMovement { get => o.GetBool(OptionsSchema.CombatMovement); set => o.Set(OptionsSchema.CombatMovement, value); }

    public int MouseSensitivity { get => o.GetInt(OptionsSchema.MouseSensitivity); set => o.Set(OptionsSchema.MouseSensitivity, value); }

    /// <summary>
    /// Kept as an int rather than a bool, so any stored integer passes through unchanged instead of
    /// collapsing to true or false.
    /// </summary>
    public int EnableMouseTeleporting { get => o.GetInt(OptionsSchema.EnableMouseTeleporting); set => o.Set(OptionsSchema.EnableMouseTeleporting, value); }

    public bool ReverseMouseButtons { get => o.GetBool(OptionsSchema.ReverseMouseButtons); set => o.Set(OptionsSchema.ReverseMouseButtons, value); }

    public bool HideUnequippable { get => o.GetBool(OptionsSchema.HideUnequippable); set => o.Set(OptionsSchema.HideUnequippable, value); }

    public bool TutorialPopups { get => o.GetBool(OptionsSchema.TutorialPopups); set => o.Set(OptionsSchema.TutorialPopups, value); }

    public bool Subtitles { get => o.GetBool(OptionsSchema.Subtitles); set => o.Set(OptionsSchema.Subtitles, value); }

    public bool MiniMap { get => o.GetBool(OptionsSchema.MiniMap); set => o.Set(OptionsSchema.MiniMap, value); }

    public bool FloatingNumbers { get => o.GetBool(OptionsSchema.FloatingNumbers); set => o.Set(OptionsSchema.FloatingNumbers, value); }

    public bool StatusSummary { get => o.GetBool(OptionsSchema.StatusSummary); set => o.Set(OptionsSchema.StatusSummary, value); }

    public bool UseSmallFonts { get => o.GetBool(OptionsSchema.UseSmallFonts); set => o.Set(OptionsSchema.UseSmallFonts, value); }

    public bool HideInGameGui { get => o.GetBool(OptionsSchema.HideInGameGui); set => o.Set(OptionsSchema.HideInGameGui, value); }

    public bool EnableTooltips { get => o.GetBool(OptionsSchema.EnableTooltips); set => o.Set(OptionsSchema.EnableTooltips, value); }

    public float KeyboardCameraDps { get => o.GetFloat(OptionsSchema.KeyboardCameraDps); set => o.Set(OptionsSchema.KeyboardCameraDps, value); }

    public float KeyboardCameraAcceleration { get => o.GetFloat(OptionsSchema.KeyboardCameraAcceleration); set => o.Set(OptionsSchema.KeyboardCameraAcceleration, value); }

    public float KeyboardCameraDeceleration { get => o.GetFloat(OptionsSchema.KeyboardCameraDeceleration); set => o.Set(OptionsSchema.KeyboardCameraDeceleration, value); }

    /// <summary>
    /// Like EnableMouseTeleporting, an int, so values other than 0 and 1 survive a read and write.
    /// </summary>
    public int EnableScreenShot { get => o.GetInt(OptionsSchema.EnableScreenShot); set => o.Set(OptionsSchema.EnableScreenShot, value); }

    public bool GuisInScreenShot { get => o.GetBool(OptionsSchema.GuisInScreenShot); set => o.Set(OptionsSchema.GuisInScreenShot, value); }

    /// <summary>Read-only here.</summary>
    public int EnableCheats => o.GetInt(OptionsSchema.EnableCheats);

    /// <summary>Reads the key again from the store.</summary>
    public int RereadEnableCheats() => o.Reread(OptionsSchema.EnableCheats);

    /// <summary>Read-only here.</summary>
    public bool EnableReleaseLogging => o.GetBool(OptionsSchema.EnableReleaseLogging);

    /// <summary>Read-only here.</summary>
    public bool DisableMovies => o.GetBool(OptionsSchema.DisableMovies);

    /// <summary>Read-only here.</summary>
    public int GameCompleted => o.GetInt(OptionsSchema.GameCompleted);

    /// <summary>Read-only here.</summary>
    public int UnlockedPlanetSongs => o.GetInt(OptionsSchema.UnlockedPlanetSongs);

    public int CurSithLord { get => o.GetInt(OptionsSchema.CurSithLord); set => o.Set(OptionsSchema.CurSithLord, value); }

    /// <summary>
    /// Composed from four separate keys: gender, appearance type, body variation and texture
    /// variation.
    /// </summary>
    public MainMenuLook MainMenuLook
    {
        // Arguments are passed in constructor order, so reordering them would swap the fields of
        // the built value.
        get => new(o.GetInt(OptionsSchema.PcGender), o.GetInt(OptionsSchema.AppearanceType), o.GetInt(OptionsSchema.BodyVariation), o.GetInt(OptionsSchema.TextureVariation));
        // The four keys are written one after another with separate o.Set calls, so a reader
        // between calls could see a mixed look.
        set { o.Set(OptionsSchema.PcGender, value.Gender); o.Set(OptionsSchema.AppearanceType, value.AppearanceType); o.Set(OptionsSchema.BodyVariation, value.BodyVariation); o.Set(OptionsSchema.TextureVariation, value.TextureVariation); }
    }

    /// <summary>
    /// Maps to the ReverseIngameYAxis key, which is distinct from the minigame key behind
    /// ReverseMinigameYAxis.
    /// </summary>
    public bool ReverseMouseYAxis { get => o.GetBool(OptionsSchema.ReverseIngameYAxis); set => o.Set(OptionsSchema.ReverseIngameYAxis, value); }

    /// <summary>Writes the reverse-mouse-buttons key to disk at once.</summary>
    public bool WriteReverseMouseButtons(bool value) => o.WriteNow(OptionsSchema.ReverseMouseButtons, value ? 1 : 0);

    /// <summary>
    /// Restores the gameplay defaults: normal difficulty, NPC auto-levelling,
    /// mouse look and minigame Y reversal off, auto-save and combat movement
    /// on, and the camera keys at their schema defaults.
    /// </summary>
    public void SetGameplayDefaults()
    {
        // These fixed values go through the properties, so each one is a normal o.Set on its key.
        Difficulty = 1;
        AutoLevelUpNpcs = false;
        MouseLook = false;
        AutoSave = true;
        ReverseMinigameYAxis = false;
        CombatMovement = true;
        // This key takes its default from o.DefaultOf, while the three pad and camera keys below
        // read each key's Default directly.
        o.Set(OptionsSchema.ReverseIngameYAxis, o.DefaultOf(OptionsSchema.ReverseIngameYAxis));
        o.Set(OptionsSchema.PadInvertCameraY, OptionsSchema.PadInvertCameraY.Default);
        o.Set(OptionsSchema.DisableVerticalCamera, OptionsSchema.DisableVerticalCamera.Default);
        o.Set(OptionsSchema.ScreenEdgeTurning, OptionsSchema.ScreenEdgeTurning.Default);
    }

    /// <summary>Restores the mouse sensitivity default and turns button reversal off.</summary>
    public void SetMouseDefaults()
    {
        // The schema default is cast to int because the property is an int, so any fractional part
        // is dropped.
        MouseSensitivity = (int)OptionsSchema.MouseSensitivity.Default;
        ReverseMouseButtons = false;
    }

    /// <summary>
    /// The order matters: TslFeedbackKeys keeps the first six, so HideInGameGui, UseSmallFonts and
    /// EnableTooltips appear only in the full list.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> FeedbackKeys =
    [
        OptionsSchema.HideUnequippable, OptionsSchema.TutorialPopups, OptionsSchema.Subtitles,
        OptionsSchema.MiniMap, OptionsSchema.FloatingNumbers, OptionsSchema.StatusSummary,
        OptionsSchema.HideInGameGui, OptionsSchema.UseSmallFonts, OptionsSchema.EnableTooltips,
    ];

    /// <summary>
    /// Static initializers run in textual order, so FeedbackKeys is already set here; moving this
    /// line above it would call Take on null and throw.
    /// </summary>
    public static readonly IReadOnlyList<OptionKey> TslFeedbackKeys = [.. FeedbackKeys.Take(6)];

    /// <summary>The feedback keys shown for <paramref name="game"/>: all nine, or the first six on TSL.</summary>
    public static IReadOnlyList<OptionKey> FeedbackKeysOf(GameKind game) => game == GameKind.TSL ? TslFeedbackKeys : FeedbackKeys;

    /// <summary>
    /// Like the autopause wrapper, this accepts any OptionKey, not only the feedback keys.
    /// </summary>
    public bool Get(OptionKey key) => o.GetBool(key);
    public void Set(OptionKey key, bool value) => o.Set(key, value);

    /// <summary>Restores the feedback keys of <paramref name="game"/> to their schema defaults.</summary>
    public void SetFeedbackDefaults(GameKind game = GameKind.K1)
    {
        // With the K1 default, or any game other than TSL, all nine keys are reset; with TSL, only
        // the first six are reset and the last three keep their values.
        foreach (OptionKey k in FeedbackKeysOf(game))
            o.Set(k, k.Default);
    }
}
