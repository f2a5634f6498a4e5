using System.Numerics;

namespace Pelbenia.Core.Formats.Gff;

/// <summary>
/// One struct's fields, named, so schemas address them by label rather than index. A duplicate
/// label keeps its first occurrence.
/// </summary>
public sealed class GffFieldLookup
{
    private readonly Dictionary<string, GffField> _fields = new(StringComparer.Ordinal);

    public GffFieldLookup Of(GffStruct s)
    {
        _fields.Clear();
        for (var i = 0; i < s.Fields.Count; i++)
        {
            // TryAdd keeps the first field with a label and ignores later duplicates.
            _fields.TryAdd(s.Fields[i].Label, s.Fields[i]);
        }

        return this;
    }

    public GffField? GetField(string label) => _fields.GetValueOrDefault(label);

    public bool Contains(string label) => _fields.ContainsKey(label);

    /// <summary>The field's integer, widened, or <paramref name="fallback"/> when absent or text.</summary>
    public long GetInteger(string label, long fallback = 0) => GffStruct.Integer(GetField(label), fallback);

    /// <summary>
    /// The widened value is truncated to 32 bits without a range check.
    /// </summary>
    public int GetInt(string label, int fallback = 0) => (int)GetInteger(label, fallback);

    /// <summary>Reads the nonzero convention, not just the value 1.</summary>
    public bool GetBool(string label, bool fallback = false) => GetInteger(label, fallback ? 1 : 0) != 0;

    public float GetFloat(string label, float fallback = 0f) => GffStruct.Float(GetField(label), fallback);

    /// <summary>
    /// A field holding a non-string value returns the fallback, not its text.
    /// </summary>
    public string GetString(string label, string fallback = "") => GetField(label)?.Value as string ?? fallback;

    /// <summary>The field's CExoLocString, or <see langword="null"/> when absent or another type.</summary>
    public LocString? GetLocString(string label) => GetField(label)?.Value as LocString;

    /// <summary>The struct list, empty but never null so callers can enumerate unconditionally.</summary>
    public GffList GetList(string label) => GetField(label)?.Value as GffList ?? new GffList();

    public Vector3 GetVector(string label) => GetField(label)?.Value is Vector3 v ? v : Vector3.Zero;
}
