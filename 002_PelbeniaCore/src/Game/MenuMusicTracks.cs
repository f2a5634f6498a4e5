using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Game;

/// <summary>The music tracks of the menus: K1's main menu and character creation
/// tracks, TSL's main menu track, and TSL's character creation track, which comes
/// from the <c>classsel</c> row of <c>loadscreens</c>.</summary>
public static class MenuMusicTracks
{
    public const string K1MainMenu = "mus_theme_cult",
        K1CharacterCreation = "mus_theme_rep",
        Tsl = "mus_sion";
    public const string TslClassSelectionLoadScreen = "classsel";
    public const float TslCreationFadeSeconds = 0.5f, TslPlayWaitSeconds = 0.75f;

    public static string MainMenu(GameKind game) => game == GameKind.TSL ? Tsl : K1MainMenu;

    /// <summary>
    /// For TSL the track comes from the classsel row, or from the DEFAULT row when there is none. A
    /// missing table or empty value falls back to DefaultMusic. The result is lowercased; K1's
    /// track is fixed and not looked up.
    /// </summary>
    public static string CharacterCreation(GameKind game, TwoDATable? loadScreens) => game switch
    {
        GameKind.TSL => (loadScreens is null
            ? LoadScreen.DefaultMusic
            : LoadScreen.Music(loadScreens, TslClassSelectionLoadScreen))
            .ToLowerInvariant(),
        _ => K1CharacterCreation
    };
}
