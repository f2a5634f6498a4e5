/*
 * Applies a TSLPatcher ini's [2DAList] section. Each listed table is read from the patch state's
 * override copy, or else from tslpatchdata, and may be rebased by Mod Merger. It is then unpacked
 * into a mutable Table, and its ChangeRow, AddRow, CopyRow and AddColumn directives run in order.
 * Finally the table is packed back and written to override. A TslEditException is reported and
 * work goes on with the next directive or table, while a TslPatchException is handed to
 * context.Refuse. All directives of one table share the same Table and memory slots, so later ones
 * see earlier rows, columns and 2DAMEMORY values.
 */
using System.Globalization;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// TSLPatcher's [2DAList]: change rows, add rows, copy rows, add columns.
/// </summary>
internal static class TslTwoDAPatcher
{
    /// <summary>
    /// Working copy of one table. Labels and Rows are parallel by index, and each row array must
    /// hold exactly one cell per entry in Columns.
    /// </summary>
    private sealed class Table
    {
        public List<string> Columns = [];
        public List<string> Labels = [];
        public List<string[]> Rows = [];

        /// <summary>
        /// Case-insensitive name lookup that returns -1 when the column is missing, which every
        /// caller turns into an error.
        /// </summary>
        public int Column(string name) => Columns.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static void Apply(TslPatchContext context)
    {
        // With no [2DAList] section, no table is touched.
        var list = context.Ini.Section("2DAList");
        if (list == null) return;
        foreach (var (key, file, _) in TslPatchContext.FileKeys(list, "2DAList", "Table"))
        {
            try { ApplyTable(context, key, file); }
            catch (TslEditException e) { context.Report.Error(file + ": " + e.Message); }
            catch (TslPatchException e) { context.Refuse(e); }
        }
    }

    private static void ApplyTable(TslPatchContext context, string key, string file)
    {
        var registers = context.Section(file, "[2DAList] " + key);
        // A table is usually only ever worked on, never shipped whole.
        var (data, source) = context.State.Read("override", file) is { } made
            ? (made, "override")
            : (context.DataFile(file) is { } in_ ? File.ReadAllBytes(in_) : null, "tslpatchdata");
        if (data == null) throw new TslEditException("not in override or tslpatchdata");
        // Reading from override first means a second entry for the same file edits the result of
        // the first rather than starting over from tslpatchdata.
        var source_table = TwoDATable.Read(data, context.Game);
        context.Report.Info($"{file}: from {source}");
        // Mod Merger's merges wait until the table exists - here, when its edits run.
        var merger = context.Merge;
        if (merger != null && merger.Merges(file))
            source_table = merger.Base(file, source_table, context.Report.Info);
        var table = new Table
        {
            Columns = source_table.Columns.ToList(),
            Labels = source_table.RowLabels.ToList(),
        };
        // Cells is flat and row-major, so row i is the slice starting at i * column count. With 3
        // columns, row 2 is cells 6 to 8.
        for (var i = 0; i < source_table.RowCount; i++)
            table.Rows.Add(source_table.Cells.Skip(i * source_table.Columns.Count).Take(source_table.Columns.Count).ToArray());
        // Each entry pairs a directive key with the name of the ini section that holds its
        // settings.
        foreach (var (dir, mod) in registers.Entries)
        {
            // "ChangeRow0", "ChangeRow1", ...: a section may be used more than once.
            var action = dir.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            try
            {
                // An address that does not parse is not Pelbenia's to work around.
                switch (action.ToLowerInvariant())
                {
                    case "changerow": ChangeRow(context, file, table, context.Section(mod, $"[{file}] {dir}")); break;
                    case "addrow": AddRow(context, file, table, context.Section(mod, $"[{file}] {dir}"), copy: false); break;
                    case "copyrow": AddRow(context, file, table, context.Section(mod, $"[{file}] {dir}"), copy: true); break;
                    case "addcolumn": AddColumn(context, file, table, context.Section(mod, $"[{file}] {dir}")); break;
                    // An unknown directive is refused rather than reported, and it is not counted
                    // as an edit.
                    default: throw new TslPatchException($"[{file}] has a key Pelbenia doesn't know: {dir}");
                }
                // Counted only when the directive finished without throwing.
                context.Report.Count("2da.edits");
            }
            catch (TslEditException e)
            { context.Report.Error($"{file} {dir} ({mod}): {e.Message}"); }
            catch (TslPatchException e)
            { context.Refuse(e); }
        }
        // Flattening back relies on every row having exactly Columns.Count cells, which AddColumn
        // keeps true by extending every row.
        var cells = new string[table.Rows.Count * table.Columns.Count];
        for (var i = 0; i < table.Rows.Count; i++) table.Rows[i].CopyTo(cells, i * table.Columns.Count);
        var written = new TwoDATable(table.Columns, table.Labels, cells, null, true, context.Game);
        // Storing the result under override is what a later entry for the same file reads at the
        // top of this method.
        context.State.Write("override", file, written.WriteBinary());
        context.Report.Count("2da.tables");
    }

    /// <summary>
    /// These keys address rows or store memories rather than naming columns, so SetCells skips
    /// them.
    /// </summary>
    private static bool IsSpecial(string key) =>
        key.Equals("RowIndex", StringComparison.OrdinalIgnoreCase)
        || key.Equals("RowLabel", StringComparison.OrdinalIgnoreCase)
        || key.Equals("LabelIndex", StringComparison.OrdinalIgnoreCase)
        || key.Equals("ExclusiveColumn", StringComparison.OrdinalIgnoreCase)
        || key.Equals("NewRowLabel", StringComparison.OrdinalIgnoreCase)
        || IsMemoryKey(key);

    private static bool IsMemoryKey(string key) => key.StartsWith("2DAMEMORY", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first addressing key present wins in the order RowIndex, RowLabel, LabelIndex, and the
    /// others are ignored. It returns -1 only when the caller does not require a row.
    /// </summary>
    private static int FindRow(Table table, IniSection op, bool required)
    {
        if (op.Get("RowIndex") is { } raw_i)
        {
            // RowIndex must be an integer from 0 to Count-1. With 10 rows, "10" is rejected.
            if (!int.TryParse(raw_i, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) || i < 0 || i >= table.Rows.Count)
                throw new TslEditException($"no row {raw_i} (the table has {table.Rows.Count})");
            return i;
        }
        if (op.Get("RowLabel") is { } label)
        {
            var i = table.Labels.FindIndex(l => l.Equals(label, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new TslEditException("no row labelled " + label);
            return i;
        }
        if (op.Get("LabelIndex") is { } cell)
        {
            // LabelIndex matches the value of a column named "label", not the row label, and
            // compares it exactly.
            var label_column = table.Column("label");
            if (label_column < 0) throw new TslEditException("LabelIndex on a table without a label column");
            var i = table.Rows.FindIndex(r => r[label_column] == cell);
            if (i < 0) throw new TslEditException("no row whose label is " + cell);
            return i;
        }
        if (required) throw new TslEditException("no RowIndex, RowLabel or LabelIndex");
        return -1;
    }

    private static string CellValue(TslPatchContext context, Table table, int column, string value)
    {
        if (value == "****") return "";
        if (value.Equals("high()", StringComparison.OrdinalIgnoreCase))
        {
            // One past the highest value in the column.
            var highest = -1L;
            foreach (var r in table.Rows)
                if (long.TryParse(r[column], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > highest) highest = n;
            return (highest + 1).ToString(CultureInfo.InvariantCulture);
        }
        // Any value that is neither "****" nor high() is resolved through context.Value.
        return context.Value(value);
    }

    private static void SetCells(TslPatchContext context, string file, Table table, int row, IniSection op)
    {
        foreach (var (key, value) in op.Entries)
        {
            if (IsSpecial(key)) continue;
            var column = table.Column(key);
            // Cells written earlier by the same directive stay written when a later key names a
            // missing column.
            if (column < 0) throw new TslEditException("no column " + key);
            table.Rows[row][column] = CellValue(context, table, column, value);
        }
    }

    private static void Remember(TslPatchContext context, Table table, int row, IniSection op)
    {
        foreach (var (key, value) in op.Entries)
        {
            if (!IsMemoryKey(key)) continue;
            // The suffix must be plain digits, since NumberStyles.None rejects signs and spaces.
            // "2DAMEMORY3" gives slot 3.
            if (!int.TryParse(key["2DAMEMORY".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var memory))
                throw new TslPatchException($"[{op.Name}] has a key Pelbenia doesn't know: {key}");
            string stored;
            if (value.Equals("RowIndex", StringComparison.OrdinalIgnoreCase)) stored = row.ToString(CultureInfo.InvariantCulture);
            else if (value.Equals("RowLabel", StringComparison.OrdinalIgnoreCase)) stored = table.Labels[row];
            else
            {
                // Any value other than RowIndex or RowLabel names a column. Remember runs after
                // SetCells, so it stores the row's new value.
                var column = table.Column(value);
                if (column < 0) throw new TslEditException($"{key}={value}: not RowIndex, RowLabel or a column");
                stored = table.Rows[row][column];
            }
            context.SetMemory(memory, stored);
            // The value is kept both for later token resolution through the context and in the
            // report.
            context.Report.Memory[memory] = stored;
        }
    }

    private static void ChangeRow(TslPatchContext context, string file, Table table, IniSection op)
    {
        var row = FindRow(table, op, required: true);
        SetCells(context, file, table, row, op);
        Remember(context, table, row, op);
        context.Report.Info($"{file}: row {row} changed ({op.Name})");
    }

    private static void AddRow(TslPatchContext context, string file, Table table, IniSection op, bool copy)
    {
        string[] cells;
        // CopyRow clones its source so edits never alter the copied row, while AddRow starts with
        // all cells empty.
        if (copy) cells = (string[])table.Rows[FindRow(table, op, required: true)].Clone();
        else cells = Enumerable.Repeat("", table.Columns.Count).ToArray();
        // ExclusiveColumn: if a row already has that value here, change it instead.
        if (op.Get("ExclusiveColumn") is { } exclusive)
        {
            var column = table.Column(exclusive);
            if (column < 0) throw new TslEditException("no column " + exclusive + " (ExclusiveColumn)");
            // The value to match is the op's own value for that column, or the copied row's value
            // for CopyRow. A plain AddRow that gives no value skips the exclusivity check.
            var wanted = op.Get(exclusive) is { } given ? CellValue(context, table, column, given) : copy ? cells[column] : null;
            if (wanted != null)
            {
                // The first row whose cell equals the value exactly is the one changed.
                var existing = table.Rows.FindIndex(r => r[column] == wanted);
                if (existing >= 0)
                {
                    // In this case no label is added and nothing goes into RowsAdded.
                    SetCells(context, file, table, existing, op);
                    Remember(context, table, existing, op);
                    context.Report.Info($"{file}: row {existing} already has {exclusive} {wanted}, changed instead of added ({op.Name})");
                    return;
                }
            }
        }
        // The new row always goes at the end, so its index is the old row count.
        var row = table.Rows.Count;
        // CopyRow reads its label from NewRowLabel because RowLabel already locates the source row
        // in FindRow.
        var label_key = copy ? "NewRowLabel" : "RowLabel";
        // Without a label key the label is the index as text. A table of 10 rows gets label "10".
        var label = op.Get(label_key) is { } raw
            ? raw.Equals("high()", StringComparison.OrdinalIgnoreCase) ? HighLabel(table) : context.Value(raw)
            : row.ToString(CultureInfo.InvariantCulture);
        table.Labels.Add(label);
        table.Rows.Add(cells);
        // The row is appended before SetCells, so a high() cell here also scans the new row's own
        // copied or empty value.
        SetCells(context, file, table, row, op);
        Remember(context, table, row, op);
        context.Report.RowsAdded.Add(new TslRowAdded(file, row, label));
        context.Report.Info($"{file}: row {row} added ({op.Name})");
    }

    /// <summary>"high()" in row labels: one past the highest numeric label.</summary>
    private static string HighLabel(Table table)
    {
        // Non-numeric labels are ignored. Labels "0", "1", "foo" and "4" give "5".
        var highest = -1L;
        foreach (var l in table.Labels)
            if (long.TryParse(l, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > highest) highest = n;
        return (highest + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static void AddColumn(TslPatchContext context, string file, Table table, IniSection op)
    {
        // ColumnLabel is required, and a name already present, compared case-insensitively, is
        // rejected.
        var name = op.Get("ColumnLabel") ?? throw new TslEditException("AddColumn without ColumnLabel");
        if (table.Column(name) >= 0) throw new TslEditException("column " + name + " already exists");
        // "****" in a default is an empty cell; anything else resolves like a row's.
        var default_value = op.Get("DefaultValue") is { } raw_default ? raw_default == "****" ? "" : context.Value(raw_default) : "";
        table.Columns.Add(name);
        // Each row is replaced by a new array one cell longer, which keeps every row aligned with
        // Columns.
        for (var i = 0; i < table.Rows.Count; i++)
            table.Rows[i] = [.. table.Rows[i], default_value];
        var column = table.Columns.Count - 1;
        // I<index> or L<label>: a value for one row.
        foreach (var (key, value) in op.Entries)
        {
            if (key.Equals("ColumnLabel", StringComparison.OrdinalIgnoreCase)
                || key.Equals("DefaultValue", StringComparison.OrdinalIgnoreCase)) continue;
            int row;
            // "I4" targets row index 4, while "Lfoo" finds the label "foo" case-insensitively. An
            // unknown label yields -1, which is caught below. Keys like "Ifoo" are refused as
            // unknown.
            if (key[0] is 'I' or 'i' && int.TryParse(key[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var index)) row = index;
            else if (key[0] is 'L' or 'l')
                row = table.Labels.FindIndex(l => l.Equals(key[1..], StringComparison.OrdinalIgnoreCase));
            else throw new TslPatchException($"[{op.Name}] has a key Pelbenia doesn't know: {key}");
            if (row < 0 || row >= table.Rows.Count) throw new TslEditException(key + ": no such row");
            // Values resolve like row cells, so high() scans the new column, defaults included.
            table.Rows[row][column] = CellValue(context, table, column, value);
        }
        context.Report.Info($"{file}: column {name} added ({op.Name})");
    }
}
