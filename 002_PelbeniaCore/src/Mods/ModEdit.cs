using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods;

/// <summary>
/// One field edit: a write of plain cell values at a node of a source
/// file. Set maps field to a native literal of the column's type
/// ("3" for Int32, "1.0", not "1.0f").
/// </summary>
public sealed record ModEdit(
    ResourceId File,
    string Node,
    IReadOnlyDictionary<string, object> Set)
{
    /// <summary>
    /// The list entry the edit applies to, when it names one.
    /// </summary>
    public ModListEntry? Entry { get; init; }
    /// <summary>
    /// Which item the edit applies to, when it names one.
    /// </summary>
    public string? Item { get; init; }

    /// <summary>
    /// The named list the edit applies to, when it names one.
    /// </summary>
    public string? List { get; init; }

    /// <summary>
    /// The conditions under which the edit applies.
    /// </summary>
    public IReadOnlyDictionary<string, object>? If { get; init; }

    /// <summary>
    /// The language the edit applies to, when it names one.
    /// </summary>
    public int? Language { get; init; }
}
