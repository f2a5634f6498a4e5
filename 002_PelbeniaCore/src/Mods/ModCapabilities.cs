using System;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods;

// The vocabulary a mod declares its required capabilities from: the launcher
// knows each word and says whether it holds, so a mod whose asked-for word does
// not hold can be left out.
public static class ModCapabilities
{
    // The TSL installer was chosen or the game is TSL; the install's language is English.
    public const string TslInstall = "tsl-install";
    public const string EnglishInstall = "english-install";

    private static readonly string[] Known = { TslInstall, EnglishInstall };

    /// <summary>
    /// Matching uses string equality, so it is case-sensitive, and a null name matches nothing and
    /// returns false.
    /// </summary>
    public static bool IsKnown(string name) => Array.IndexOf(Known, name) >= 0;

    /// <summary>
    /// Unknown names fall through to the raw name itself, so a mod's requirement always has some
    /// display text even when the launcher has no translation key for it.
    /// </summary>
    public static string Describe(string name) => name switch
    {
        TslInstall => Strings.T("launcher.mod_requirements.tsl_install"),
        EnglishInstall => Strings.T("launcher.mod_requirements.english_install"),
        _ => name,
    };

    // A capability holds per the chosen game and installs, so the launcher can
    // check the mod list against them.
    public static Func<string, bool> For(GameKind game, bool tslInstallChosen, int? installLanguage = null) =>
        name => name switch
        {
            TslInstall => game == GameKind.TSL || tslInstallChosen,
            // Language 0 is English.
            EnglishInstall => installLanguage == 0,
            _ => false,
        };

    // A check under which no capability holds.
    public static bool None(string name) => false;
}
