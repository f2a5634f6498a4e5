namespace Pelbenia.Core.Game;

/// <summary>The StrRefs and GUI names of the stock Options interface as KOTOR 1
/// uses them, with TSL's overrides.</summary>
public static class OptionsStrings
{
  /// <summary>StrRef overrides for TSL; null where TSL has no label. The rest
  /// correspond exactly.</summary>
  private static readonly Dictionary<int, int?> Tsl = new()
  {
    [48006] = null, [48537] = 136314, [48572] = null, [48010] = null, [48012] = null,
    [48014] = 48697, [48213] = 48699, [49117] = 48704, [48416] = 48705, [48214] = 48706,
    [48013] = 48721, [48450] = 48722,
    [47967] = 48707, [47951] = 48708, [47955] = 48709, [47953] = 48711, [47965] = 48712,
    [47971] = 48713, [47957] = 48714, [47961] = 48715, [47969] = 48716,
    [47996] = 48738, [47997] = 48739, [47999] = 48741, [49124] = 48744, [49125] = 48745,
    [49079] = 49002, [49080] = 49003, [49081] = 49004, [49082] = 49005, [49083] = 49006,
    [49071] = 48720, [49072] = 48723, [49070] = 48710, [48144] = 48724,
    [49061] = null, [49065] = null, [49062] = null, [49066] = null, [49115] = null, [49114] = null
  };

  /// <summary>K1 GUI → TSL GUI, by resref, across the Options screens.</summary>
  private static readonly Dictionary<string, string> TslGuis = new(StringComparer.OrdinalIgnoreCase)
  {
    ["optionsmain"] = "optionsmain_p", ["optionsingame"] = "optionsingame_p",
    ["optgameplay"] = "optgameplay_p", ["optmouse"] = "optmouse_p",
    ["optkeymapping"] = "optkeymapping_p", ["optkeyentry"] = "optkeyentry_p",
    ["optfeedback"] = "optfeedback_p", ["optautopause"] = "optautopause_p",
    ["optgraphics"] = "optgraphics_p", ["optgraphicsadv"] = "optgraphicadv_p",
    ["optresolution"] = "optresolution_p", ["optsound"] = "optsound_p",
  };

  /// <summary>The StrRef a label should use: KOTOR 1's own value unless TSL
  /// carries a different one.</summary>
  public static int? StrRef(GameKind game, int k1StrRef) =>
    game == GameKind.TSL && Tsl.TryGetValue(k1StrRef, out var tsl) ? tsl : k1StrRef;

  /// <summary>An Options GUI's resref, translated from KOTOR 1's name.</summary>
  public static string GuiName(GameKind game, string k1Name) =>
    game == GameKind.TSL && TslGuis.TryGetValue(k1Name, out var tsl) ? tsl : k1Name;

  /// <summary>Every Options resref we know of — the keys of <see cref="TslGuis"/>.</summary>
  public static IEnumerable<string> GuiNames => TslGuis.Keys;
}
