using System.Numerics;

namespace Pelbenia.Core.Formats.Gff;

/// <summary>A single GFF field. Value types: ints, floats, 64-bit ints, strings, binary, <see cref="GffStruct"/>/<see cref="GffList"/> (nested), or a vector.</summary>
public sealed class GffField
{
    /// <summary>Maximum field label length (NUL-padded to 16 bytes in the container).</summary>
    public const int MaxLabelLength = 16;

    public GffField(string label, GffFieldType type, object value)
    {
        // Labels must fit the 16-byte slot the writer emits; longer ones would be cut off on save.
        if (label.Length > MaxLabelLength)
            throw new ArgumentException($"GFF label '{label}' exceeds {MaxLabelLength} characters.", nameof(label));
        Type clr = GffFieldTypes.ClrType(type);
        // Exact type match, not assignability: a Byte field given an int is rejected because the
        // writer casts Value straight to the type it expects.
        if (value.GetType() != clr)
            throw new ArgumentException($"GFF {type} field '{label}' requires {clr.Name}, got {value.GetType().Name}.", nameof(value));
        Label = label;
        Type = type;
        Value = value;
    }

    /// <summary>
    /// Used by the reader, which already produces the right CLR types and must accept labels as
    /// stored, so no checks are made.
    /// </summary>
    internal GffField(GffFieldType type, string label, object value)
    {
        Label = label;
        Type = type;
        Value = value;
    }

    public string Label { get; }
    public GffFieldType Type { get; }
    public object Value { get; }

    public override string ToString() => $"{Label} ({Type}) = {Value}";
}

/// <summary>An ordered list of nested GFF structs.</summary>
public sealed class GffList : List<GffStruct>
{
    public GffList() { }
    public GffList(IEnumerable<GffStruct> items) : base(items) { }
}
