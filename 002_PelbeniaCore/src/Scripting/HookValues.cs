using System.Reflection;

namespace Pelbenia.Core.Scripting;

/// <summary>Marks a field as being named where a person works with the values.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class HookLabelAttribute(string label) : Attribute
{
    public string Label => label;
}

/// <summary>The set of named values a numeric input or output is limited to.</summary>
public sealed record HookEnum(string Id, string Title, IReadOnlyList<(int Value, string Label)> Values,
    bool Table = false)
{
    public const int MostInline = 6;

    /// <summary>
    /// Up to six values count as short enough to list one per row.
    /// </summary>
    public bool Inline => Values.Count <= MostInline;

    /// <summary>The rows of a value table, two per row unless it is inline.</summary>
    public IReadOnlyList<(int Value, string Label)?[]> TableRows
    {
        get
        {
            if (Inline)
                return Values.Select(v => new (int, string)?[] { v }).ToList();
            // Long lists fill the left column first: seven values give four rows, with value 3
            // beside value 7 and the last right cell null.
            int rows = (Values.Count + 1) / 2;
            return Enumerable.Range(0, rows).Select(r =>
                new (int, string)?[] { Values[r], r + rows < Values.Count ? Values[r + rows] : null }).ToList();
        }
    }

    /// <summary>Every named value, for where a table is rendered as one line.</summary>
    public string InlineText => string.Join(", ",
        Values.Select(v => $"{v.Value} {v.Label}"));

    /// <summary>
    /// Only public static fields that carry HookLabel are listed, sorted by value, so unlabelled
    /// enum members stay out of the table.
    /// </summary>
    public static HookEnum Of<T>(string id, string title, bool table = true) where T : struct, Enum
        => new(id, title, typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Where(f => f.GetCustomAttribute<HookLabelAttribute>() is not null)
                .Select(f => (Convert.ToInt32(f.GetValue(null)), f.GetCustomAttribute<HookLabelAttribute>()!.Label))
                .OrderBy(v => v.Item1).ToList(), table);
}
