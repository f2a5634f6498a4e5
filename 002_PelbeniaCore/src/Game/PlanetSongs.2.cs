namespace Pelbenia.Core.Game;

/// <summary>The planet-song bits the options keep for unlocked planets: bit n is set once a TSL
/// module whose name starts with the digit n has been entered.</summary>
public static class PlanetSongs
{
    /// <summary>
    /// Bits 0 to 10 all set; a module starting with digit n only ever reaches bits 0 to 9.
    /// </summary>
    public const int All = 0x7FF;

    /// <summary>Sets every planet-song bit.</summary>
    public static void UnlockAll(GameOptions options) =>
        options.WriteNow(OptionsSchema.UnlockedPlanetSongs, (double)All);

    /// <summary>Unlocks the module's planet song, TSL only; 950cor unlocks nothing.</summary>
    public static void UnlockFor(GameOptions options, GameKind game, string module)
    {
        if (game != GameKind.TSL || module.Length == 0 || !char.IsAsciiDigit(module[0])
            || module.Equals("950cor", System.StringComparison.OrdinalIgnoreCase))
            return;
        int mask = options.Game.UnlockedPlanetSongs;
        // Module "3xyz" gives bit 1 << 3 = 8.
        int bit = 1 << (module[0] - '0');
        // Writes only when the bit is new, so re-entering an unlocked planet costs no options
        // write.
        if ((mask & bit) == 0)
            options.WriteNow(OptionsSchema.UnlockedPlanetSongs, mask | bit);
    }
}
