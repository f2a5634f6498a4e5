using Pelbenia.Core.Formats.Tlk;

namespace Pelbenia.Core.World;

/// <summary>
/// How an alignment shift moves a creature's good-evil value, what feedback it
/// reports, and the running light- and dark-side totals.
/// </summary>
public static class AlignmentRules
{
    /// <summary>The alignment types: 1 neutral, 2 the light side, 3 the dark side.</summary>
    public const int Neutral = 1, LightSide = 2, DarkSide = 3;

    /// <summary>
    /// The feedback line "You moved &lt;CUSTOM0&gt; towards &lt;CUSTOM1&gt;.", with
    /// the intensity words and the side names put into it.
    /// </summary>
    public const uint MovedStrRef = 1471;
    /// <summary>
    /// Talk-table entries for the intensity words and the side names put into the feedback line.
    /// </summary>
    public const uint GreatDealCloserStrRef = 41921;
    public const uint MuchCloserStrRef = 41922;
    public const uint CloserStrRef = 41923;
    public const uint LightSideStrRef = 41924;
    public const uint DarkSideStrRef = 41925;

    /// <summary>The global numbers holding the light- and dark-side totals.</summary>
    public const string LightTotalGlobal = "G_PC_Light_Total";
    public const string DarkTotalGlobal = "G_PC_Dark_Total";

    /// <summary>The global number holding the alignment value itself.</summary>
    public const string AlignValueGlobal = "G_PC_Align_Val";

    /// <summary>The alignment movie script.</summary>
    public const string AlignMovieScript = "k_align_movie";

    /// <summary>
    /// The alignment group of a creature's good-evil value: the dark side up to 40,
    /// neutral from 41 to 59, the light side from 60.
    /// </summary>
    public static int AlignmentGroup(CreatureObject creature)
        => creature.GoodEvil <= 40 ? DarkSide : creature.GoodEvil < 60 ? Neutral : LightSide;

    /// <summary>
    /// The change a shift makes to the good-evil value: the full shift up for the
    /// light side, down for the dark side, and for neutral a move towards 50 that
    /// stops there.
    /// </summary>
    public static int Delta(int goodEvil, int alignment, int shift) => alignment switch
    {
        LightSide => shift,
        DarkSide => -shift,
        Neutral => goodEvil < 51
            ? Math.Min(shift, 50 - goodEvil)
            : -Math.Min(shift, goodEvil - 50),
        _ => 0,
    };

    /// <summary>
    /// The side and amount the feedback reports: a neutral shift reports the light
    /// side below 51 and the dark side from 51, with the shift's magnitude.
    /// </summary>
    public static (int Alignment, int Amount) Feedback(int goodEvil, int alignment, int shift)
        => alignment != Neutral ? (alignment, shift)
            : goodEvil < 51 ? (LightSide, Math.Abs(shift)) : (DarkSide, Math.Abs(shift));

    /// <summary>
    /// The drawn feedback line: "closer" below 5, "much closer" from 5 to 9, "a great
    /// deal closer" from 10, towards the light side or the dark side.
    /// </summary>
    public static string FeedbackLine(TlkFile tlk, int type, int amount)
        => tlk.GetString(MovedStrRef)
            .Replace("<CUSTOM0>", tlk.GetString(amount < 5 ? CloserStrRef
                : amount < 10 ? MuchCloserStrRef : GreatDealCloserStrRef))
            .Replace("<CUSTOM1>", tlk.GetString(type == LightSide ? LightSideStrRef : DarkSideStrRef));

    /// <summary>
    /// What a shift adds to the light- and dark-side totals: neutral credits
    /// whichever way the move went.
    /// </summary>
    public static (int LightAmount, int DarkAmount) TotalAmounts(int alignment, int shift, int delta)
        => alignment switch
        {
            LightSide => (shift, 0),
            DarkSide => (0, shift),
            Neutral => delta > 0 ? (delta, 0) : delta < 0 ? (0, -delta) : (0, 0),
            _ => (0, 0),
        };

    /// <summary>Adds to a total held as a signed byte, pinned at 127.</summary>
    public static int AddToTotal(int current, int amount)
    {
        // The total is read as its signed byte: 200 stored reads as -56.
        sbyte total = (sbyte)current;
        // A total already at the cap is left alone whatever the amount, negative included.
        if (total >= 127) return total;
        // Sums of 128 and up stop at 127; a sum that goes below -128 still wraps through the byte
        // cast.
        return total + amount >= 128 ? 127 : (sbyte)(total + amount);
    }
}
