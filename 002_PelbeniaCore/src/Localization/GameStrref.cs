namespace Pelbenia.Core.Localization;

/// <summary>
/// One game-shipped English string with both games' <c>dialog.tlk</c> references, so a line the launcher shows
/// for the current game is the game's own wording; the games number their lines differently.
/// </summary>
public readonly record struct GameStrRef(int K1, int Tsl, string English)
{
    /// <summary>The same reference in both games.</summary>
    public GameStrRef(int both, string english) : this(both, both, english)
    {
    }

    /// <summary>The reference this game's table carries it under.</summary>
    public int For(bool tsl) => tsl ? Tsl : K1;
}

/// <summary>
/// Resolves game-shipped English strings to the current game's own wording. The host sets
/// <see cref="Use"/> to the open game's table; without one, the English stands.
/// </summary>
public static class GameStrings
{
    /// <summary>
    /// Set once by the host and shared by every caller in the process.
    /// </summary>
    private static Func<int, string>? _lookup;
    private static bool _tsl;

    public static void Use(Func<int, string>? lookup, bool tsl)
    {
        // The game flag is set before the lookup, so the lookup is never paired with the old
        // game's numbering.
        _tsl = tsl;
        _lookup = lookup;
    }

    public static string Get(GameStrRef word)
    {
        // A single table serves both games, so the reference has to be picked for whichever game
        // is open.
        var reference = word.For(_tsl);
        var translated = _lookup?.Invoke(reference);
        // A missing table, or a lookup that returns null or an empty string, falls back to the
        // English text.
        return translated is { Length: > 0 } ? translated : word.English;
    }
}
