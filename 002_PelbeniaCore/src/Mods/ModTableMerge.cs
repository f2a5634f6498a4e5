/*
 * Builds a merged TwoDATable from three tables, following the rules of a ModTableFrom edit. The
 * three tables are found (the table being changed), vanilla (the baseline used to tell which of
 * found's cells were changed) and foreign (the source of new rows and columns). Problem checks the
 * edit against the tables, and CandidateRows lists the foreign rows a given edit would bring in.
 * Merge picks one strategy by the edit's row mode, and each strategy builds rows through the
 * private Builder. Builder asks a per-column delegate for each cell and returns the row array, so
 * OnTop or OnTsl can then overwrite cells with found's values. Foreign cells pass through map
 * before they are stored, and choices worth a maintainer's attention are reported as text through
 * the note callback.
 */
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Mods;

public static class ModTableMerge
{
    /// <summary>
    /// Collects a new table row by row. The columns are fixed at construction, each row holds one
    /// cell per column, and Build flattens the rows into the row-major cell array that TwoDATable
    /// takes.
    /// </summary>
    private sealed class Builder
    {
        private List<string> _columns;

        private readonly List<string> _labels;

        private readonly List<string> _cells;

        /// <summary>
        /// Maps a column name to its position, ignoring case. When names repeat with different
        /// case, the first position wins: for columns label, Name and name, "NAME" maps to 1.
        /// </summary>
        private readonly Dictionary<string, int> _index;

        private readonly List<string[]> _rows;

        public Builder(List<string> columns)
        {
            _columns = columns;
            _labels = new List<string>();
            _cells = new List<string>();
            // Grouping before ToDictionary stops a repeated name from throwing a duplicate-key
            // error.
            _index = columns.Select((string c, int i) => new
            {
                c,
                i
            }).GroupBy(p => p.c, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);
            _rows = new List<string[]>();
        }

        /// <summary>
        /// Returns -1 for an unknown name, and callers test for a value below zero.
        /// </summary>
        public int ColumnIndex(string column)
        {
            if (!_index.TryGetValue(column, out var value))
            {
                return -1;
            }
            return value;
        }

        /// <summary>
        /// Calls cell once per column, in order, before returning, so callers' delegates that
        /// capture a loop variable read the current row. The returned array is the one stored in
        /// _rows, so later writes to it change the built table.
        /// </summary>
        public string[] Add(string label, Func<string, string> cell)
        {
            string[] row = new string[_columns.Count];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = cell(_columns[i]);
            }
            _labels.Add(label);
            _rows.Add(row);
            return row;
        }

        /// <summary>
        /// Copies each row of table by column name. Builder columns the table lacks get "", and
        /// "****" cells become "" through Raw.
        /// </summary>
        public void AddAll(TwoDATable table)
        {
            for (int r = 0; r < table.RowCount; r++)
            {
                int row = r;
                Add(table.RowLabels[r], (string c) => table.ColumnIndex(c) switch
                {
                    var index when index < 0 => "",
                    var index => ModTableMerge.Raw(table, row, index),
                });
            }
        }

        /// <summary>
        /// Appends the rows to _cells in order, so the flat array is row-major. The result takes
        /// like's default value and game and is marked as not binary.
        /// </summary>
        public TwoDATable Build(TwoDATable like)
        {
            foreach (string[] row in _rows)
            {
                _cells.AddRange(row);
            }
            return new TwoDATable(_columns, _labels, _cells.ToArray(), like.DefaultValue, isBinary: false, like.Game);
        }
    }

    /// <summary>
    /// Cells are stored row-major: with 3 columns, row 2 column 1 is at 2*3+1 = 7. "****" is read
    /// as "", so a starred cell and an empty cell compare equal everywhere below.
    /// </summary>
    internal static string Raw(TwoDATable table, int row, int column)
    {
        string cell = table.Cells[row * table.Columns.Count + column];
        if (!(cell == "****"))
        {
            return cell;
        }
        return "";
    }

    /// <summary>
    /// Gives "" for a row past the end or an unknown column instead of indexing out of range, so
    /// callers can read a row the other table may lack.
    /// </summary>
    internal static string Raw(TwoDATable table, int row, string column)
    {
        int index;
        return (row >= table.RowCount || (index = table.ColumnIndex(column)) < 0) ? "" : Raw(table, row, index);
    }

    /// <summary>
    /// Reads the cell in the column named label, not RowLabels, and gives "" when that column or
    /// row is absent.
    /// </summary>
    private static string? Label(TwoDATable table, int row)
    {
        return Raw(table, row, "label");
    }

    public static bool IsDisabledLabel(string label)
    {
        return label.StartsWith("XXX", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when both tables have the row, foreign's label cell starts with XXX and vanilla's
    /// doesn't. A row already disabled in vanilla doesn't count.
    /// </summary>
    private static bool DisabledThere(TwoDATable vanilla, TwoDATable foreign, int row)
    {
        if (row < vanilla.RowCount && row < foreign.RowCount && IsDisabledLabel(Label(foreign, row) ?? ""))
        {
            return !IsDisabledLabel(Label(vanilla, row) ?? "");
        }
        return false;
    }

    /// <summary>
    /// Returns the first problem as a message, or null when there is none. AddColumns only needs
    /// its columns in foreign, since they are added to found. Other modes need each column in both
    /// tables. Listed also needs each listed row in both tables with equal label cells, so the rows
    /// taken line up.
    /// </summary>
    public static string? Problem(ModTableFrom edit, TwoDATable found, TwoDATable foreign)
    {
        // In every mode, the Strings and Scripts columns must exist in foreign.
        foreach (string column in edit.Strings.Concat(edit.Scripts))
        {
            if (foreign.ColumnIndex(column) < 0)
            {
                return $"tsl:{edit.Source} has no column {column}";
            }
        }
        if (edit.Rows == ModFromRows.AddColumns)
        {
            string missing = edit.Columns.FirstOrDefault((string c) => foreign.ColumnIndex(c) < 0);
            if (missing != null)
            {
                return $"tsl:{edit.Source} has no column {missing}";
            }
            return null;
        }
        foreach (string column in edit.Columns)
        {
            if (foreign.ColumnIndex(column) < 0)
            {
                return $"tsl:{edit.Source} has no column {column}";
            }
            if (found.ColumnIndex(column) < 0)
            {
                return $"{edit.File} has no column {column}";
            }
        }
        if (edit.Rows != ModFromRows.Listed)
        {
            return null;
        }
        foreach (int row in edit.Listed)
        {
            if (row >= foreign.RowCount)
            {
                return $"tsl:{edit.Source} has no row {row}";
            }
            if (row >= found.RowCount)
            {
                return $"{edit.File} has no row {row}";
            }
            if (!string.Equals(Label(found, row), Label(foreign, row), StringComparison.OrdinalIgnoreCase))
            {
                return $"{edit.File} row {row} label is \"{Label(found, row)}\", TSL's is \"{Label(foreign, row)}\"";
            }
        }
        return null;
    }

    /// <summary>
    /// A lazy iterator that yields the foreign row indexes the edit would take, without building
    /// anything.
    /// </summary>
    public static IEnumerable<int> CandidateRows(ModTableFrom edit, TwoDATable vanilla, TwoDATable foreign)
    {
        switch (edit.Rows)
        {
            case ModFromRows.All:
                // All: each foreign row except those in Keep or LeaveOut.
                for (int r = 0; r < foreign.RowCount; r++)
                {
                    if (!edit.Keep.Contains(r) && !edit.LeaveOut.Contains(r))
                    {
                        yield return r;
                    }
                }
                break;
            case ModFromRows.Missing:
                if (edit.ByLabel)
                {
                    // By label, foreign's RowLabels are matched against vanilla's, ignoring case.
                    // LeaveOut isn't consulted in this branch.
                    HashSet<string> labels = new(vanilla.RowLabels, StringComparer.OrdinalIgnoreCase);
                    for (int r = 0; r < foreign.RowCount; r++)
                    {
                        if (!labels.Contains(foreign.RowLabels[r]))
                        {
                            yield return r;
                        }
                    }
                }
                else
                {
                    // By index, only rows past vanilla's end are taken: with 100 vanilla rows and
                    // 110 foreign rows, rows 100 to 109, less LeaveOut.
                    for (int r = vanilla.RowCount; r < foreign.RowCount; r++)
                    {
                        if (!edit.LeaveOut.Contains(r))
                        {
                            yield return r;
                        }
                    }
                }
                break;
            case ModFromRows.Listed:
                {
                    // Listed rows past foreign's end are dropped, and the rest come in listed
                    // order.
                    foreach (int row in edit.Listed.Where((int r) => r < foreign.RowCount))
                    {
                        yield return row;
                    }
                    break;
                }
        }
    }

    public static TwoDATable Merge(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign, Func<string, string, string> map, Action<string> note, Func<string, string, string>? asWritten = null)
    {
        // When no asWritten is given, found cells are compared against the same mapped form that
        // is stored.
        asWritten ??= map;
        // Computed once here and passed to the by-index strategies, which use it on every row past
        // vanilla's end.
        bool holds = HoldsMerge(edit, found, vanilla, foreign);
        return edit.Rows switch
        {
            ModFromRows.All => MergeAll(edit, found, vanilla, foreign, map, asWritten, holds, note),
            ModFromRows.Missing => edit.ByLabel ? MissingByLabel(edit, found, vanilla, foreign, map, note) : MissingByIndex(edit, found, vanilla, foreign, map, asWritten, holds, note),
            ModFromRows.AddColumns => AddColumns(edit, found, foreign, map, note),
            _ => MergeListed(edit, found, vanilla, foreign, map, note),
        };
    }

    /// <summary>
    /// Keeps each of found's rows and columns and appends the edit's columns that found lacks. A
    /// new column is filled from foreign's row at the same index only when the label cells agree.
    /// </summary>
    private static TwoDATable AddColumns(ModTableFrom edit, TwoDATable found, TwoDATable foreign, Func<string, string, string> map, Action<string> note)
    {
        List<string> columns = found.Columns.ToList();
        List<string> added = new();
        foreach (string column in edit.Columns)
        {
            // The existing column is found case-insensitively, and its cells are left untouched.
            if (found.ColumnIndex(column) >= 0)
            {
                note($"{edit.File}: column {column} is there already (a K1 mod's): its cells are kept");
                continue;
            }
            columns.Add(column);
            added.Add(column);
        }
        Builder builder = new(columns);
        List<int> unmatched = new List<int>();
        for (int i = 0; i < found.RowCount; i++)
        {
            int r = i;
            // A row matches only when foreign has that index and both label cells are equal
            // ignoring case. Otherwise the new columns stay "" for that row.
            bool matches = i < foreign.RowCount && string.Equals(Label(found, i), Label(foreign, i), StringComparison.OrdinalIgnoreCase);
            if (!matches)
            {
                unmatched.Add(i);
            }
            builder.Add(found.RowLabels[i], delegate (string c)
            {
                int foundIndex = found.ColumnIndex(c);
                if (foundIndex < 0)
                {
                    int foreignIndex;
                    if (!matches || (foreignIndex = foreign.ColumnIndex(c)) < 0)
                    {
                        return "";
                    }
                    string value = Raw(foreign, r, foreignIndex);
                    return map(c, value);
                }
                return Raw(found, r, foundIndex);
            });
        }
        // A note is made only when a column was added and at least one row didn't line up.
        if (unmatched.Count > 0 && added.Count > 0)
        {
            note($"{edit.File}: rows {string.Join(", ", unmatched)} aren't TSL's row of that index (a K1 mod's, or past TSL's end): " + "their " + string.Join(", ", added) + " cells are left empty");
        }
        return builder.Build(found);
    }

    /// <summary>
    /// True for All and for Missing by index. These are the modes where a foreign row lands at its
    /// own index.
    /// </summary>
    public static bool PlacesRowsByIndex(ModTableFrom edit)
    {
        if (edit.Rows == ModFromRows.All)
        {
            return true;
        }
        if (edit.Rows != ModFromRows.Missing)
        {
            return false;
        }
        return !edit.ByLabel;
    }

    /// <summary>
    /// Tells whether found already carries most of foreign's rows past vanilla's end at their own
    /// indexes. For example, with 100 vanilla rows and 110 foreign rows, at least 6 of rows 100 to
    /// 109 must match.
    /// </summary>
    public static bool HoldsMerge(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign)
    {
        // Without rows past vanilla's end in foreign, there is nothing to hold, and an empty
        // vanilla gives no baseline.
        if (!PlacesRowsByIndex(edit) || vanilla.RowCount == 0 || foreign.RowCount <= vanilla.RowCount)
        {
            return false;
        }
        int tally = 0;
        // Only rows past vanilla's end that both found and foreign have are counted.
        for (int i = vanilla.RowCount; i < found.RowCount && i < foreign.RowCount; i++)
        {
            if (IsTslRowThere(found, foreign, i))
            {
                tally++;
            }
        }
        // The count must be strictly more than half: 5 of 10 rows gives 10 > 10, which is false.
        return tally * 2 > foreign.RowCount - vanilla.RowCount;
    }

    private static bool IsTslRowThere(TwoDATable found, TwoDATable foreign, int row)
    {
        // An empty label never matches, so two blank label cells don't pass as the same row.
        if (row < found.RowCount && row < foreign.RowCount && Label(found, row) is string label && label.Length > 0)
        {
            return string.Equals(label, Label(foreign, row), StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Output columns are foreign's in foreign's order, followed by found's columns that foreign
    /// lacks. Rows run to the longer of found and foreign, and each row falls into one of the cases
    /// below.
    /// </summary>
    private static TwoDATable MergeAll(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign, Func<string, string, string> map, Func<string, string, string> asWritten, bool holds, Action<string> note)
    {
        List<string> columns = foreign.Columns.ToList();
        foreach (string column in found.Columns)
        {
            if (!columns.Contains(column, StringComparer.OrdinalIgnoreCase))
            {
                columns.Add(column);
            }
        }
        Builder builder = new(columns);
        int end = Math.Max(foreign.RowCount, found.RowCount);
        
        int row;
        
        for (row = 0; row < end; row++)
        {
            // The row is in both vanilla and found, so found's cells can be compared with the
            // baseline.
            if (row < vanilla.RowCount && row < found.RowCount)
            {
                bool disabled = DisabledThere(vanilla, foreign, row);
                if (disabled && !edit.Disabled.Contains(row) && !edit.Keep.Contains(row) && !edit.LeaveOut.Contains(row))
                {
                    note($"{edit.File} row {row}: TSL disabled it (\"{Label(foreign, row)}\") and the mod hasn't followed it: K1's row \"{Label(found, row)}\" kept");
                }
                // Found's row stands when it is kept, left out, absent from foreign, or disabled
                // by foreign without the edit accepting that. In that case, columns found lacks
                // take foreign's mapped cell when foreign has the row.
                if (edit.Keep.Contains(row) || edit.LeaveOut.Contains(row) || row >= foreign.RowCount || (disabled && !edit.Disabled.Contains(row)))
                {
                    builder.Add(found.RowLabels[row], delegate (string c)
                    {
                        int index = found.ColumnIndex(c);
                        if (index < 0)
                        {
                            int foreignIndex;
                            if (row >= foreign.RowCount || (foreignIndex = foreign.ColumnIndex(c)) < 0)
                            {
                                return "";
                            }
                            string value = Raw(foreign, row, foreignIndex);
                            return map(c, value);
                        }
                        return Raw(found, row, index);
                    });
                }
                else
                {
                    // Otherwise foreign's mapped row goes in first, and found's differing cells
                    // are then written over it.
                    string[] cells = builder.Add(foreign.RowLabels[row], delegate (string c)
                    {
                        int index = foreign.ColumnIndex(c);
                        if (index < 0)
                        {
                            return "";
                        }
                        string value = Raw(foreign, row, index);
                        return map(c, value);
                    });
                    // When holds is true, found is compared against foreign through OnTsl;
                    // otherwise it is compared against vanilla through OnTop. When the edit
                    // accepts foreign's disabling, dropped is true and found's cells are only
                    // reported.
                    if (holds)
                    {
                        OnTsl(edit, found, vanilla, foreign, row, builder, cells, asWritten, labelOnly: false, edit.Disabled.Contains(row), note);
                    }
                    else
                    {
                        OnTop(edit, found, vanilla, foreign, row, builder, cells, edit.Disabled.Contains(row), note);
                    }
                }
            }
            else if (row < found.RowCount && holds && IsTslRowThere(found, foreign, row))
            {
                bool leaveOut = edit.LeaveOut.Contains(row);
                // A left-out row becomes a placeholder with only foreign's label cell. labelOnly
                // makes OnTsl compare found against that blank row.
                string[] cells = ((!leaveOut) ? builder.Add(foreign.RowLabels[row], delegate (string c)
                {
                    int index = foreign.ColumnIndex(c);
                    if (index < 0)
                    {
                        return "";
                    }
                    string value = Raw(foreign, row, index);
                    return map(c, value);
                }) : builder.Add(foreign.RowLabels[row], (string c) => string.Equals(c, "label", StringComparison.OrdinalIgnoreCase) ? (Label(foreign, row) ?? "") : ""));
                OnTsl(edit, found, vanilla, foreign, row, builder, cells, asWritten, leaveOut, dropped: false, note);
            }
            else if (row < found.RowCount)
            {
                // This found row past the baseline doesn't match foreign's row there, so found's
                // row is kept and foreign's row at that index is not taken. Columns only foreign
                // has stay "".
                if (row < foreign.RowCount && !edit.LeaveOut.Contains(row))
                {
                    note(Clash(edit, row, Label(found, row) ?? "", Label(foreign, row) ?? ""));
                }
                builder.Add(found.RowLabels[row], delegate (string c)
                {
                    int index = found.ColumnIndex(c);
                    if (index < 0)
                    {
                        return "";
                    }
                    return Raw(found, row, index);
                });
            }
            else if (edit.LeaveOut.Contains(row))
            {
                builder.Add(foreign.RowLabels[row], (string c) => string.Equals(c, "label", StringComparison.OrdinalIgnoreCase) ? (Label(foreign, row) ?? "") : "");
            }
            else
            {
                builder.Add(foreign.RowLabels[row], delegate (string c)
                {
                    int index = foreign.ColumnIndex(c);
                    if (index < 0)
                    {
                        return "";
                    }
                    string value = Raw(foreign, row, index);
                    return map(c, value);
                });
            }
        }
        return builder.Build(found);
    }

    private static string Clash(ModTableFrom edit, int row, string modLabel, string tslLabel)
    {
        // Builds the note text for a found row that occupies an index where foreign has a
        // different row.
        return $"{edit.File} row {row}: a K1 mod's row \"{modLabel}\" sits past K1's end, where the merge puts TSL's \"{tslLabel}\": " + "the mod's row is kept and TSL's left out (installer.md \"Policy for conflicts\" 6)";
    }

    /// <summary>
    /// Expects row to be within both vanilla and found. For each column the edit takes, found's
    /// cell is written over foreign's when it differs from vanilla's (ignoring case), unless
    /// TslWins or dropped. Columns vanilla lacks are copied from found unless dropped.
    /// </summary>
    private static void OnTop(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign, int row, Builder builder, string[] cells, bool dropped, Action<string> note)
    {
        List<string> changes = new List<string>();
        for (int c = 0; c < found.Columns.Count; c++)
        {
            string column = found.Columns[c];
            string mine = Raw(found, row, c);
            if (!edit.Takes(column))
            {
                continue;
            }
            // Both callers build with every found column, so target is never negative here.
            int target = builder.ColumnIndex(column);
            int k1Index = vanilla.ColumnIndex(column);
            if (k1Index < 0)
            {
                if (!dropped)
                {
                    cells[target] = mine;
                }
                continue;
            }
            string k1 = Raw(vanilla, row, k1Index);
            string tsl = Raw(foreign, row, column);
            // A found cell equal to vanilla's was left unchanged, so foreign's cell stays without
            // a note.
            if (!string.Equals(mine, k1, StringComparison.OrdinalIgnoreCase))
            {
                // With TslWins, foreign's cell is left in place and the difference is recorded
                // only when found's and foreign's cells disagree.
                if (edit.TslWins)
                {
                    if (!string.Equals(mine, tsl, StringComparison.OrdinalIgnoreCase))
                    {
                        changes.Add($"{column} TSL's \"{tsl}\" over the mod's \"{mine}\" (K1's \"{k1}\")");
                    }
                }
                else
                {
                    changes.Add(Change(column, mine, tsl, k1));
                    if (!dropped)
                    {
                        cells[target] = mine;
                    }
                }
            }
        }
        // TslWins gets a note of its own, while other changes go through NoteChanges, which says
        // nothing for an empty list.
        if (edit.TslWins && changes.Count > 0)
        {
            note($"{edit.File} row {row} (\"{Label(vanilla, row)}\"): TSL's cells win over a K1 mod's: {string.Join(", ", changes)}");
        }
        else
        {
            NoteChanges(edit, vanilla, row, changes, dropped, note);
        }
    }

    /// <summary>
    /// Compares each found cell with the form asWritten gives foreign's cell. On a match, the
    /// stored mapped value stays; otherwise found's value is written (unless dropped) and recorded.
    /// Unlike OnTop, this ignores the edit's Takes.
    /// </summary>
    private static void OnTsl(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign, int row, Builder builder, string[] cells, Func<string, string, string> asWritten, bool labelOnly, bool dropped, Action<string> note)
    {
        List<string> changes = new List<string>();
        for (int c = 0; c < found.Columns.Count; c++)
        {
            string column = found.Columns[c];
            string mine = Raw(found, row, c);
            int target = builder.ColumnIndex(column);
            int tslIndex = foreign.ColumnIndex(column);
            // For a column foreign lacks, found's cell is copied without a note.
            if (tslIndex < 0)
            {
                if (!dropped)
                {
                    cells[target] = mine;
                }
                continue;
            }
            string tsl = Raw(foreign, row, tslIndex);
            // For a placeholder row, cells outside the label column are compared against "", so
            // any non-empty found cell there is written and reported.
            string tslWritten = ((labelOnly && !string.Equals(column, "label", StringComparison.OrdinalIgnoreCase)) ? "" : asWritten(column, tsl));
            if (!string.Equals(mine, tslWritten, StringComparison.OrdinalIgnoreCase))
            {
                int k1Index;
                // Vanilla's value is added to the message only when vanilla has both the row and
                // the column.
                changes.Add((row >= vanilla.RowCount || (k1Index = vanilla.ColumnIndex(column)) < 0) ? ($"{column} \"{mine}\" over TSL's \"{tsl}\"") : Change(column, mine, tsl, Raw(vanilla, row, k1Index)));
                if (!dropped)
                {
                    cells[target] = mine;
                }
            }
        }
        // The note takes the row's label from vanilla when the row is inside it, and from foreign
        // otherwise.
        NoteChanges(edit, (row >= vanilla.RowCount) ? foreign : vanilla, row, changes, dropped, note);
    }

    private static string Change(string column, string mine, string tsl, string k1)
    {
        // The long form, with vanilla's value, is used only when foreign and vanilla disagree
        // ignoring case.
        if (!string.Equals(tsl, k1, StringComparison.OrdinalIgnoreCase))
        {
            return $"{column} \"{mine}\" over TSL's \"{tsl}\" (written against K1's \"{k1}\")";
        }
        return $"{column} \"{mine}\" (TSL's and K1's \"{k1}\")";
    }

    private static void NoteChanges(ModTableFrom edit, TwoDATable labels, int row, List<string> changes, bool dropped, Action<string> note)
    {
        if (changes.Count != 0)
        {
            note((!dropped) ? $"{edit.File} row {row} (\"{Label(labels, row)}\"): a K1 mod's cells on TSL's row: {string.Join(", ", changes)}" : $"{edit.File} row {row} (\"{Label(labels, row)}\"): TSL disabled the row, so a K1 mod's cells there are left out: {string.Join(", ", changes)}");
        }
    }

    /// <summary>
    /// Keeps found's rows in place, then appends foreign's rows from found's end onwards at their
    /// own indexes. Columns come from found, or from foreign when found has none, so foreign-only
    /// columns are dropped.
    /// </summary>
    private static TwoDATable MissingByIndex(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign, Func<string, string, string> map, Func<string, string, string> asWritten, bool holds, Action<string> note)
    {
        Builder builder = new((found.Columns.Count > 0) ? found.Columns.ToList() : foreign.Columns.ToList());
        for (int i = 0; i < found.RowCount; i++)
        {
            int r = i;
            // Past vanilla's end, a found row matching foreign's becomes foreign's row, with
            // found's differences written over it.
            if (i >= vanilla.RowCount && i < foreign.RowCount && holds && IsTslRowThere(found, foreign, i))
            {
                string[] cells = builder.Add(foreign.RowLabels[i], delegate (string c)
                {
                    int index = foreign.ColumnIndex(c);
                    if (index < 0)
                    {
                        return "";
                    }
                    string value = Raw(foreign, r, index);
                    return map(c, value);
                });
                OnTsl(edit, found, vanilla, foreign, i, builder, cells, asWritten, labelOnly: false, dropped: false, note);
                continue;
            }
            // A found row past vanilla's end that doesn't match foreign is kept, and the clash is
            // noted.
            if (i >= vanilla.RowCount && i < foreign.RowCount)
            {
                note(Clash(edit, i, Label(found, i) ?? "", Label(foreign, i) ?? ""));
            }
            builder.Add(found.RowLabels[i], delegate (string c)
            {
                int index = found.ColumnIndex(c);
                if (index < 0)
                {
                    return "";
                }
                return Raw(found, r, index);
            });
        }
        // For example, with 105 found rows and 110 foreign rows, rows 105 to 109 are appended, and
        // left-out ones become label-only placeholders.
        for (int j = found.RowCount; j < foreign.RowCount; j++)
        {
            int r = j;
            builder.Add(foreign.RowLabels[j], edit.LeaveOut.Contains(j) ? ((string c) => string.Equals(c, "label", StringComparison.OrdinalIgnoreCase) ? (Label(foreign, r) ?? "") : "") : delegate (string c)
            {
                int index = foreign.ColumnIndex(c);
                if (index < 0)
                {
                    return "";
                }
                string value = Raw(foreign, r, index);
                return map(c, value);
            });
        }
        return builder.Build(found);
    }

    private static TwoDATable MissingByLabel(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign, Func<string, string, string> map, Action<string> note)
    {
        // Copies found whole, then appends each foreign row whose RowLabels value found lacks,
        // ignoring case. Appended rows land after found's rows, so their indexes can differ from
        // foreign's.
        Builder builder = new((found.Columns.Count > 0) ? found.Columns.ToList() : foreign.Columns.ToList());
        builder.AddAll(found);
        HashSet<string> modLabels = new(found.RowLabels, StringComparer.OrdinalIgnoreCase);
        HashSet<string> k1Labels = new(vanilla.RowLabels, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < foreign.RowCount; i++)
        {
            string label = foreign.RowLabels[i];
            if (!modLabels.Contains(label))
            {
                builder.Add(label, delegate (string c)
                {
                    int index = foreign.ColumnIndex(c);
                    if (index < 0)
                    {
                        return "";
                    }
                    // Add runs this delegate before returning, so the captured loop variable i is
                    // still this row.
                    string value = Raw(foreign, i, index);
                    return map(c, value);
                });
            }
            else if (!k1Labels.Contains(label))
            {
                // This assumes FindRow finds the label, since modLabels holds it.
                note($"{edit.File} row {label}: a K1 mod's row \"{Label(found, found.FindRow(label))}\" has an id TSL's \"{Label(foreign, i)}\" has too: the mod's row is kept and TSL's isn't taken");
            }
        }
        return builder.Build(found);
    }

    /// <summary>
    /// Keeps found's columns and rows. Listed rows take the columns the edit takes from foreign,
    /// and OnTop then puts back found's cells that differ from vanilla. Listed rows past found's
    /// end are not added.
    /// </summary>
    private static TwoDATable MergeListed(ModTableFrom edit, TwoDATable found, TwoDATable vanilla, TwoDATable foreign, Func<string, string, string> map, Action<string> note)
    {
        Builder builder = new(found.Columns.ToList());
        for (int i = 0; i < found.RowCount; i++)
        {
            if (!edit.Listed.Contains(i))
            {
                builder.Add(found.RowLabels[i], delegate (string c)
                {
                    int index = found.ColumnIndex(c);
                    // Builder columns are found's own, so index is never negative.
                    return Raw(found, i, index);
                });
                continue;
            }
            string[] cells = builder.Add(found.RowLabels[i], delegate (string c)
            {
                int foreignIndex;
                // Columns the edit doesn't take, or that foreign lacks, keep found's cell.
                if (edit.Takes(c) && (foreignIndex = foreign.ColumnIndex(c)) >= 0)
                {
                    string value = Raw(foreign, i, foreignIndex);
                    return map(c, value);
                }
                int index = found.ColumnIndex(c);
                return Raw(found, i, index);
            });
            // Rows past vanilla's end have no baseline, so foreign's taken cells stand without a
            // note.
            if (i < vanilla.RowCount)
            {
                OnTop(edit, found, vanilla, foreign, i, builder, cells, dropped: false, note);
            }
        }
        return builder.Build(found);
    }
}
