using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// An optional table mapping a spell to a parent spell, used on K1 data when
// the TSL power rules are switched on.
public static class K1SpellParents
{
    /// <summary>
    /// The table is optional: when it is absent, ParentOf returns the spell unchanged.
    /// </summary>
    public const string Table = "k1spellparents";

    /// <summary>
    /// This applies only to non-TSL data with the TSL power-rules feature on.
    /// </summary>
    public static bool Applies(GameData data) => !data.IsTsl && data.Features.TslPowerRules;

    public static int ParentOf(GameData data, int spell)
    {
        if (spell >= 0 && Applies(data) && data.TryGet2DA(Table) is { } table)
        {
            // The table needs both a spell and a k1spell column, or no mapping takes place.
            int spellColumn = table.ColumnIndex("spell"), parentColumn = table.ColumnIndex("k1spell");
            if (spellColumn >= 0 && parentColumn >= 0)
                for (int row = 0; row < table.RowCount; row++)
                    if (table.GetInt(row, spellColumn) == spell && table.GetInt(row, parentColumn) is { } parent && parent >= 0)
                        return parent;
        }
        return spell;
    }

    // a missing program, or one without function information, takes the
    // table's parent; any other program keeps the spell as it is
    public static int ForProgram(GameData data, NcsProgram? program, int spell)
        => program is { Functions: not null }
            ? spell : ParentOf(data, spell);
}
