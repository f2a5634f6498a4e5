namespace Pelbenia.Core.Mods;

/// <summary>
/// One entry in a named list, matched by its cell values, optionally
/// nested within another entry.
/// </summary>
public sealed record ModListEntry(
    string List,
    IReadOnlyDictionary<string, object> Where)
{
    /// <summary>
    /// The entry this one is nested in; null at the top level.
    /// </summary>
    public ModListEntry? Within { get; init; }
    /// <summary>
    /// Nested entries print outermost first, such as "outer[a=1]/inner[b=2]".
    /// </summary>
    public override string ToString() =>
        $"{(Within is null ? "" : Within + "/")}{List}[{string.Join(", ", Where.Select(w => $"{w.Key}={w.Value}"))}]";
}
