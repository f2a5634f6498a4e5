using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Game;

/// <summary>The stacked effect indicators drawn beside a party portrait.</summary>
public static class HudEffectPips
{
    public const int LeaderCap = 9;
    public const int SmallCap = 5;

    /// <summary>Counts good and bad effects: nothing unless status is 0; each icon row whose
    /// effecticon.2da column "good" holds a value counts as good when nonzero, bad otherwise.
    /// iconRows holds one effecticon row per effect.</summary>
    public static (int Good, int Bad) Count(int status, System.Collections.Generic.IReadOnlyList<int> iconRows, TwoDATable effectIcon)
    {
        if (status != 0)
            return (0, 0);
        int goodColumn = effectIcon.ColumnIndex("good");
        int good = 0, bad = 0;
        // Rows whose "good" cell has no value count as neither good nor bad, so Good + Bad can be
        // less than iconRows.Count.
        for (int i = 0; i < iconRows.Count; i++)
        {
            var value = effectIcon.GetInt(iconRows[i], goodColumn);
            if (!value.HasValue)
                continue;
            if (value.GetValueOrDefault() != 0)
                good++;
            else
                bad++;
        }
        return (good, bad);
    }

    /// <summary>Writes the pip tops into ys[0..] for count pips (capped per slot) and returns how
    /// many were placed. Up to four pips are centred on labelY; more are stacked from the portrait
    /// top (inc) or bottom.</summary>
    public static int Place(bool leader, bool inc, int count, int labelY, int portraitHeight, int pipSize, Span<int> ys)
    {
        // Leader caps at LeaderCap (9); the small slot caps at SmallCap (5).
        int n = Math.Min(count, leader ? LeaderCap : SmallCap);
        // A zero or negative count places nothing and leaves ys untouched. ys needs room for up to
        // 9 entries for the leader and 5 for the small slot.
        if (n <= 0)
            return 0;
        if (n <= 4)
        {
            // Up to four pips are centred on labelY: spacing 10 for the leader, 5 for the small slot.
            int spacing = leader ? 10 : 5;
            int half = spacing >> 1;
            for (int j = 0; j < n; j++)
                ys[j] = inc ? labelY - half * (n - 1) + j * spacing : labelY + half * (n - 1) - j * spacing;
            return n;
        }

        // Larger stacks get tighter leader spacing so they fit the portrait. For example, 9 pips
        // at a step of 5 span 40 pixels.
        int heightStep = leader
            ? n switch { 5 => 10, 6 => 8, 7 => 7, 8 => 6, _ => 5 }
            : 5;
        // The && binds to the whole pattern (n is 7 or 8), so this holds only for a leader with 7
        // or 8 pips.
        bool alternate = leader && n is 7 or 8;
        // Stacks start 1 pixel inside the portrait, at the top or bottom edge, and grow inward.
        int top = inc ? 1 : portraitHeight - pipSize - 1;
        int gap = 0;
        for (int j = 0; j < n; j++)
        {
            ys[j] = inc ? top + gap : top - gap;
            gap += heightStep;
            // For 7 or 8 leader pips, one extra pixel is added after the first and third pips. For
            // example, with n=7 and step 7, the gaps are 0, 8, 15, 23, 30, 37, 44.
            if (alternate && (j == 0 || j == 2))
                gap++;
        }
        return n;
    }
}
