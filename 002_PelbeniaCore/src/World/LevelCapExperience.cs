/*
 * Scales experience awards by per-source percentages and round-up steps read from a 2DA. This
 * applies only outside TSL with the TslLevelCap feature on; otherwise awards pass through
 * unchanged. ScaleAward applies Percent and then RoundUp, and both find their row through FindRow.
 */
namespace Pelbenia.Core.World;

using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

public static class LevelCapExperience
{
    public const string Table = "k1levelcapxp";

    public const string PercentColumn = "percent";

    public const string RoundUpColumn = "roundup";

    public const string ModulesColumn = "modules";

    public static bool Applies(GameData data) => !data.IsTsl && data.Features.TslLevelCap;

    /// <summary>
    /// Returns the first row whose label equals the source name, ignoring case. When a modules
    /// column exists, a non-null cell limits the row to modules starting with one of its
    /// '|'-separated prefixes, so row order decides between a module-specific row and a general
    /// one. Returns -1 when nothing matches.
    /// </summary>
    public static int FindRow(TwoDATable table, XpSource source, string? module)
    {
        string label = source.ToString();
        int modules = table.ColumnIndex(ModulesColumn);
        for (int row = 0; row < table.RowCount; row++)
        {
            if (!table.RowLabels[row].Equals(label, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (modules >= 0)
            {
                string? cell = table.GetString(row, modules);
                if (cell is not null && !ListsPrefixOf(cell, module))
                {
                    continue;
                }
            }

            return row;
        }

        return -1;
    }

    private static bool ListsPrefixOf(string cell, string? module)
    {
        // Without a module name, a prefix-restricted row never matches.
        if (string.IsNullOrEmpty(module))
        {
            return false;
        }

        foreach (string prefix in cell.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (module.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static int Percent(GameData data, XpSource source, string? module = null)
    {
        TwoDATable? table = Applies(data) ? data.TryGet2DA(Table) : null;
        if (table is null)
        {
            return 100;
        }

        int row = FindRow(table, source, module);
        // A missing row, a blank cell or a negative percentage all fall back to 100.
        return row >= 0 && table.GetInt(row, PercentColumn) is { } percent && percent >= 0 ? percent : 100;
    }

    public static bool Scaled(XpSource source) => source is
        XpSource.Quest or XpSource.Faction or XpSource.Assign or XpSource.Module or XpSource.Skill or
        XpSource.Persuade or XpSource.Deceive;

    /// <summary>
    /// Non-scaled sources and non-positive amounts pass through unchanged. The product is taken in
    /// long and capped at int.MaxValue, and integer division truncates before rounding: 250 at 30%
    /// gives 75, which a step of 50 rounds up to 100.
    /// </summary>
    public static int ScaleAward(GameData data, int amount, XpSource source, string? module = null)
    {
        if (!Scaled(source) || amount <= 0)
        {
            return amount;
        }

        int percent = Percent(data, source, module);
        int scaled = percent == 100
            ? amount
            : (int)Math.Min(int.MaxValue, (long)amount * percent / 100);
        return RoundUp(data, scaled, source, module);
    }

    public static int RoundUpStep(GameData data, XpSource source, string? module = null)
    {
        TwoDATable? table = Applies(data) ? data.TryGet2DA(Table) : null;
        if (table is null || table.ColumnIndex(RoundUpColumn) < 0)
        {
            return 1;
        }

        int row = FindRow(table, source, module);
        // A step of 1 or less, a blank cell or a missing row means no rounding.
        return row >= 0 && table.GetInt(row, RoundUpColumn) is { } step && step > 1 ? step : 1;
    }

    public static int RoundUp(GameData data, int amount, XpSource source, string? module = null)
    {
        if (amount <= 0)
        {
            return amount;
        }

        int step = RoundUpStep(data, source, module);
        if (step <= 1)
        {
            return amount;
        }

        // Rounds up to the next multiple of step, computed in long so that amounts near
        // int.MaxValue do not wrap.
        long rounded = ((long)amount + step - 1) / step * step;
        return (int)Math.Min(int.MaxValue, rounded);
    }

    /// <summary>
    /// Kill experience skips the Scaled check and the rounding, and keeps its fractional part.
    /// </summary>
    public static double ScaleKill(GameData data, double amount, string? module = null)
    {
        int percent = Percent(data, XpSource.Kill, module);
        return percent == 100 ? amount : amount * percent / 100d;
    }
}
