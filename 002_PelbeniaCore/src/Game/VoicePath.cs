namespace Pelbenia.Core.Game;

/// <summary>
/// Where a voice-over line lives. The names carry no folder - a game paths them itself.
///
/// <para>
/// TSL splits the bare resref this way: the first three characters are the prefix
/// (<c>gbl</c>, <c>avo</c>, <c>000</c> or a number), then a folder of the characters after it
/// without the last three, then the name itself. Names of six characters or fewer get only
/// the prefix folder.
/// </para>
///
/// <para>
/// K1 is the same move on a different convention - only 16-character lines starting with
/// <c>N</c> (and not <c>N_</c>) fan out, over a five-character and a six-character folder.
/// Every other game is treated as TSL.
/// </para>
/// </summary>
public static class VoicePath
{
    /// <summary>The folder under the game root that holds the voice-over files.</summary>
    public static string Folder(GameKind game) => game == GameKind.K1 ? "streamwaves" : "streamvoice";

    /// <summary>The game's path for a bare sound name; the name comes back unchanged if it has no folder.</summary>
    public static string Of(string name, GameKind game) => game == GameKind.K1 ? OfK1(name) : OfTsl(name);

    /// <summary>
    /// Example: a 16-character name starting "N" gives name[1..6] / name[6..12] / name, so
    /// characters 1-5 and 6-11 become the two folders.
    /// </summary>
    private static string OfK1(string name) =>
        name.Length == 16 && char.ToUpperInvariant(name[0]) == 'N' && name[1] != '_'
            ? $"{name.Substring(1, 5)}/{name.Substring(6, 6)}/{name}"
            : name;

    private static string OfTsl(string name)
    {
        // Names shorter than three characters have no prefix to split off.
        if (name.Length < 3) return name;
        var prefix = name.Substring(0, 3);
        // The case of "gbl" and "avo" is ignored, but "000" must match exactly; any other prefix
        // counts only if its leading number is above zero.
        if (!prefix.Equals("gbl", StringComparison.OrdinalIgnoreCase)
            && !prefix.Equals("avo", StringComparison.OrdinalIgnoreCase)
            && prefix != "000" && Atoi(prefix) <= 0) return name;
        // Example: "avo12345xyz" (11 characters) gives "avo/12345/avo12345xyz"; the middle folder
        // is Length - 6 characters from index 3.
        return name.Length > 6 ? $"{prefix}/{name.Substring(3, name.Length - 6)}/{name}" : $"{prefix}/{name}";
    }

    // atoi(), entry by entry - take the leading number, or 0 for none.
    private static int Atoi(string text)
    {
        // Skips leading white space, then one optional sign; a prefix such as "-12" reads as -12
        // and so is rejected.
        var i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        var sign = i < text.Length && text[i] == '-';
        if (i < text.Length && (text[i] == '+' || text[i] == '-')) i++;
        var n = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i]))
        {
            // Digits are limited to three by the callers, so n cannot overflow.
            n = n * 10 + (text[i] - '0');
            i++;
        }
        return sign ? -n : n;
    }
}
