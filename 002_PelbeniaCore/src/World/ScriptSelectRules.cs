using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

// One parsed ai_styles/ai_styles_player row: the label, name_strref,
// description_strref and aistate cells.
public sealed record AiScriptRow(string Label, int NameStrRef, int DescriptionStrRef, int AiState);

// The player's AI-style selection over ai_styles_player.2da: the rows are read
// once, the current style is marked when the page opens, and the chosen row's
// aistate is stored on the creature.
public static class ScriptSelectRules
{
    /// <summary>
    /// Row index that has no reference in this file.
    /// </summary>
    public const int TutorialRow = 10;

    // Every data row's label, name_strref, description_strref and aistate.
    public static IReadOnlyList<AiScriptRow> Rows(TwoDATable? table)
    {
        // A missing table gives an empty list, so Open selects nothing and Accept always fails.
        if (table == null) return [];
        var rows = new List<AiScriptRow>(table.RowCount);
        // Missing cells read as "" or 0, so a row with no aistate matches style 0.
        for (int row = 0; row < table.RowCount; row++)
            rows.Add(new AiScriptRow(table.GetString(row, "label") ?? "",
                table.GetInt(row, "name_strref") ?? 0, table.GetInt(row, "description_strref") ?? 0,
                table.GetInt(row, "aistate") ?? 0));
        return rows;
    }

    // Marks every row whose aistate equals the creature's style; the selection
    // is the last such row.
    public static (bool[] Enabled, int? Selected) Open(IReadOnlyList<AiScriptRow> rows, ushort style)
    {
        var enabled = new bool[rows.Count];
        int? selected = null;
        for (int i = 0; i < rows.Count; i++)
        {
            // Later rows overwrite the selection, so when several rows share the style, the last
            // one is selected. Even so, all matching rows stay enabled.
            if (rows[i].AiState != style) continue;
            enabled[i] = true;
            selected = i;
        }
        // Selected stays null when no row matches, and every flag stays false.
        return (enabled, selected);
    }

    // Stores the selected row's aistate as the creature's AI style.
    public static bool Accept(CreatureObject creature, IReadOnlyList<AiScriptRow> rows, int selected)
    {
        // An out-of-range index or a destroyed creature leaves the style unchanged and returns
        // false.
        if (creature == null || creature.Destroyed || selected < 0 || selected >= rows.Count) return false;
        // The cast keeps the low 16 bits, so a negative or oversized aistate wraps instead of
        // failing.
        creature.AiStyle = (ushort)rows[selected].AiState;
        return true;
    }
}
