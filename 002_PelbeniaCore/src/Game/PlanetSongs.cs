namespace Pelbenia.Core.Game;

/// <summary>
/// The unlocked planet songs, a bit per planet: a TSL module's bit is its name's leading digit.
/// </summary>
public static class PlanetSongs
{
    /// <summary>Every bit of the block.</summary>
    public const int All = 2047;

    /// <summary>Sets every bit of the block.</summary>
    public static void UnlockAll(GameOptions options)
    {
        options.WriteNow(OptionsSchema.UnlockedPlanetSongs, All);
    }

    /// <summary>
    /// Sets the bit of the planet <paramref name="module"/> leads with, when the saved mask does
    /// not have it: TSL only, for modules named by a leading digit, never for <c>950cor</c>.
    /// </summary>
    public static void UnlockFor(GameOptions options, GameKind game, string module)
    {
        if (game != GameKind.TSL || module.Length == 0 || !char.IsAsciiDigit(module[0]) ||
            module.Equals("950cor", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        int mask = options.Game.UnlockedPlanetSongs;
        // The shift binds after the subtraction, so a leading '3' gives 1 << 3 = 8. Digits 0 to 9
        // give bits up to 512, all inside All.
        int bit = 1 << module[0] - '0';
        // A bit already set causes no write.
        if ((mask & bit) == 0)
        {
            options.WriteNow(OptionsSchema.UnlockedPlanetSongs, mask | bit);
        }
    }
}
