/*
 * Records describing edits to tables in resource files, each naming its target File: a row to add,
 * a row change with prior and new cells, columns to add, and a table filled from another
 * resource's rows. Only Takes holds logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods;

public abstract record ModTableEdit(ResourceId File);

public sealed record ModRowAdd(ResourceId File, IReadOnlyDictionary<string, string> Cells) : ModTableEdit(File)
{
    public string? RowLabel { get; init; }
}

public sealed record ModRowChange(ResourceId File, int Row,
    IReadOnlyDictionary<string, string> Was, IReadOnlyDictionary<string, string> Set) : ModTableEdit(File)
{
    public IReadOnlyDictionary<string, string>? If { get; init; }

    public IReadOnlyList<IReadOnlyDictionary<string, string>>? WasAny { get; init; }
}

public sealed record ModColumnAdd(ResourceId File, IReadOnlyList<string> Columns) : ModTableEdit(File);

public sealed record ModTableFrom(ResourceId File, ResourceId Source, ModFromRows Rows)
    : ModTableEdit(File)
{
    public bool ByLabel { get; init; }

    /// <summary>
    /// Each collection defaults to empty, so an unset one needs no null check.
    /// </summary>
    public IReadOnlyList<int> Listed { get; init; } = Array.Empty<int>();

    public IReadOnlySet<int> Keep { get; init; } = new HashSet<int>();

    public IReadOnlySet<int> LeaveOut { get; init; } = new HashSet<int>();

    public IReadOnlySet<int> Disabled { get; init; } = new HashSet<int>();

    public IReadOnlyList<string> Strings { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Scripts { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    public bool TslWins { get; init; }

    /// <summary>
    /// An empty Columns list takes every column; otherwise matching ignores case, so Columns
    /// ["Name"] takes "name" but not "label".
    /// </summary>
    public bool Takes(string column) => Columns.Count == 0 || Columns.Contains(column, StringComparer.OrdinalIgnoreCase);
}
