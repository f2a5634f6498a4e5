using System.Numerics;

namespace Pelbenia.Core.Formats.Gff;

/// <summary>An in-memory GFF struct: a struct type with an ordered set of labelled fields.</summary>
public sealed class GffStruct
{
    private readonly List<GffField> _fields;

    /// <summary>Creates an empty struct. The type defaults to 0.</summary>
    public GffStruct(uint structType = 0) : this(structType, 0) { }

    internal GffStruct(uint structType, int capacity)
    {
        StructType = structType;
        _fields = new List<GffField>(capacity);
    }

    /// <summary>The struct's type id.</summary>
    public uint StructType { get; set; }

    /// <summary>Fields in document order.</summary>
    public IReadOnlyList<GffField> Fields => _fields;

    /// <summary>Returns the field with the given label, or <c>null</c> if absent.</summary>
    public GffField? GetField(string label)
    {
        foreach (var field in _fields)
            if (field.Label == label)
                return field;
        return null;
    }

    /// <summary>Whether a field with this label exists (typed or not).</summary>
    public bool Contains(string label) => GetField(label) != null;

    /// <summary>Sets a typed field, replacing any existing field with the same label (in place, keeping order).
    /// Throws <see cref="ArgumentException"/> when <paramref name="value"/> is not the CLR type the field type requires.</summary>
    public GffStruct Set(string label, GffFieldType type, object value)
    {
        var field = new GffField(label, type, value);
        // Only the first field with the label is replaced; Remove, by contrast, removes every
        // match.
        int index = _fields.FindIndex(f => f.Label == label);
        if (index >= 0)
            _fields[index] = field;
        else
            _fields.Add(field);
        return this;
    }

    /// <summary>Removes the field with the given label. Returns whether one was present.</summary>
    public bool Remove(string label) => _fields.RemoveAll(f => f.Label == label) > 0;

    /// <summary>
    /// Skips label de-duplication so a parsed file keeps any repeated labels and its exact field
    /// order.
    /// </summary>
    internal void AddRaw(GffField field) => _fields.Add(field);

    // ---------------------------------------------------------------------
    // Typed accessors — field value when present with the expected type,
    // otherwise the fallback.
    // ---------------------------------------------------------------------

    /// <summary>The field's value as <typeparamref name="T"/>, or <paramref name="fallback"/> when the field is absent or a different type.</summary>
    public T Get<T>(string label, T fallback) =>
        GetField(label)?.Value is T typed ? typed : fallback;

    /// <summary>An integer field (any integer type) as a signed 64-bit value, or <paramref name="fallback"/> when absent or not an integer.</summary>
    public long GetInteger(string label, long fallback = 0) =>
        Integer(GetField(label), fallback);

    /// <summary>
    /// A ulong above long.MaxValue wraps to a negative value here.
    /// </summary>
    internal static long Integer(GffField? field, long fallback) => field?.Value switch
    {
        byte v => v,
        sbyte v => v,
        ushort v => v,
        short v => v,
        uint v => v,
        int v => v,
        ulong v => unchecked((long)v),
        long v => v,
        _ => fallback
    };

    /// <summary>
    /// Wider values are truncated to 32 bits, not clamped.
    /// </summary>
    public int GetInt(string label, int fallback = 0) => (int)GetInteger(label, fallback);

    /// <summary>
    /// The fallback is converted to 0 or 1 first, so an absent or non-integer field returns the
    /// fallback unchanged.
    /// </summary>
    public bool GetBool(string label, bool fallback = false) => GetInteger(label, fallback ? 1 : 0) != 0;

    /// <summary>A Float or Double field as a float, or <paramref name="fallback"/> when absent or not a number.</summary>
    public float GetFloat(string label, float fallback = 0) => Float(GetField(label), fallback);

    internal static float Float(GffField? field, float fallback) => field?.Value switch
    {
        float v => v,
        double v => (float)v,
        _ => fallback
    };

    public string GetString(string label, string fallback = "") => Get(label, fallback);

    public LocString? GetLocString(string label) => Get<LocString?>(label, null);

    public GffStruct? GetStruct(string label) => Get<GffStruct?>(label, null);

    /// <summary>
    /// A new empty list is returned when the field is missing; adding to it changes nothing in the
    /// struct.
    /// </summary>
    public GffList GetList(string label) => Get(label, new GffList());

    public Vector3 GetVector(string label) => Get(label, Vector3.Zero);

    public Vector4 GetOrientation(string label) => Get(label, Vector4.Zero);
}
