using Pelbenia.Core.Formats.Gui;

namespace Pelbenia.Core.Game;

/// <summary>
/// The K1→TSL string-reference table for the options screens, and the names of the options dialogs.
/// </summary>
public static class OptionsStrings
{
    /// <summary>
    /// K1 strref → TSL strref. A <c>null</c> value means the string has no TSL strref.
    /// </summary>
    private static readonly Dictionary<int, int?> Tsl = new()
    {
        [48006] = null,
        [48537] = 136314,
        [48572] = null,
        [48010] = null,
        [48012] = null,
        [48014] = 48697,
        [48213] = 48699,
        [49117] = 48704,
        [48416] = 48705,
        [48214] = 48706,
        [48013] = 48721,
        [48450] = 48722,
        [47967] = 48707,
        [47951] = 48708,
        [47955] = 48709,
        [47953] = 48711,
        [47965] = 48712,
        [47971] = 48713,
        [47957] = 48714,
        [47961] = 48715,
        [47969] = 48716,
        [47996] = 48738,
        [47997] = 48739,
        [47999] = 48741,
        [49124] = 48744,
        [49125] = 48745,
        [49079] = 49002,
        [49080] = 49003,
        [49081] = 49004,
        [49082] = 49005,
        [49083] = 49006,
        [49071] = 48720,
        [49072] = 48723,
        [49070] = 48710,
        [48144] = 48724,
        [49061] = null,
        [49065] = null,
        [49062] = null,
        [49066] = null,
        [49115] = null,
        [49114] = null,
    };

    /// <summary>
    /// Resolves a K1 strref for the given game: on TSL, a key in the table gives its entry (which may be
    /// <c>null</c>); otherwise the K1 strref is returned unchanged.
    /// </summary>
    public static int? StrRef(GameKind game, int k1StrRef)
        => game == GameKind.TSL && Tsl.TryGetValue(k1StrRef, out var tsl) ? tsl : k1StrRef;

    /// <summary>
    /// A dialog's layout name for the given game.
    /// </summary>
    public static string GuiName(GameKind game, string k1Name) => GuiLayoutNames.For(game, k1Name);

    /// <summary>
    /// The K1 names of the options dialogs (see <see cref="GuiName"/>).
    /// </summary>
    public static IEnumerable<string> GuiNames => K1Guis;

    // The options dialogs, by their K1 names.
    private static readonly string[] K1Guis =
    {
        "optionsmain", "optionsingame", "optgameplay", "optmouse", "optkeymapping",
        "optkeyentry", "optfeedback", "optautopause", "optgraphics", "optgraphicsadv",
        "optresolution", "optsound",
    };
}
