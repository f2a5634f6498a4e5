using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>K1 companions' feats and powers as data. K1 binds a companion to the PLAYER
/// (subrace 7) — the reference grants his bond feats outright and offers his power as the
/// whole selection, on every rule set though it is written for K1 (OFFLINE-RULES,
/// Fringing.kc:2620–2687). TSL's player is subrace 5 or 6 and the bond gives nothing, so
/// the K1 rule must not reach a TSL save; the gate is the rule set AND the edition.</summary>
public static class CompanionGrants
{
    /// <summary>The bond tables themselves — also the rawfile-sweep's one-list seam.</summary>
    public const string BondTable = "k1bondfeats";
    public const string PowerTable = "k1companionpowers", FeatColumn = "feat";

    /// <summary>
    /// The rule needs both a non-TSL edition and the TSL feat rules switched on; either one alone
    /// leaves every list empty.
    /// </summary>
    public static bool Applies(GameData data) => !data.IsTsl && data.Features.TslFeatRules;

    /// <summary>The bond's feats for a companion, in order, each once.</summary>
    public static List<int> BondFeats(GameData data, string tag)
    {
        var found = new List<int>();
        // A missing tag, a rule that does not apply, or a missing table each give an empty list
        // rather than an error.
        if (string.IsNullOrEmpty(tag) || !Applies(data) || data.TryGet2DA(BondTable) is not { } t) return found;
        int col = t.ColumnIndex(FeatColumn);
        if (col < 0) return found;
        // Feat ids are checked against the row count of the feat table, so ids outside it, and
        // negative ids, are dropped.
        int total = data.Get2DA(FeatColumn).RowCount;
        for (int r = 0; r < t.RowCount; r++)
            if (t.RowLabels[r].Equals(tag, StringComparison.OrdinalIgnoreCase)
                && t.GetInt(r, col) is { } f && f >= 0 && f < total && !found.Contains(f)) found.Add(f);
        return found;
    }

    /// <summary>The powers the companion's table gives him at exactly this total level.</summary>
    public static List<int> PowersAt(GameData data, string tag, int totalLevel)
        => Powers(data, tag, totalLevel, totalLevel);

    /// <summary>Everything the table has given at or below a total level — a companion who
    /// joins later missed the rows that passed without him.</summary>
    public static List<int> PowersThrough(GameData data, string tag, int totalLevel)
        => Powers(data, tag, 1, totalLevel);

    private static List<int> Powers(GameData data, string tag, int fromLevel, int toLevel)
    {
        var found = new List<int>();
        if (string.IsNullOrEmpty(tag) || !Applies(data) || data.TryGet2DA(PowerTable) is not { } t) return found;
        int tagC = t.ColumnIndex("tag"), spellC = t.ColumnIndex("spell"), levelC = t.ColumnIndex("level");
        // The table needs all three columns; if any one is missing, no powers are given.
        if (tagC < 0 || spellC < 0 || levelC < 0) return found;
        for (int r = 0; r < t.RowCount; r++)
            if (t.GetString(r, tagC) is { } rowTag && rowTag.Equals(tag, StringComparison.OrdinalIgnoreCase)
                && t.GetInt(r, spellC) is { } spell && t.GetInt(r, levelC) is { } lvl
                && lvl >= fromLevel && lvl <= toLevel && LevelRules.PowerExists(data, spell) && !found.Contains(spell)) found.Add(spell);
        return found;
    }
}
