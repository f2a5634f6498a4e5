/*
 * Serializes a GffFile to GFF V3.2 bytes in two passes. WriteStruct, WriteField, WriteList and
 * WriteComplex walk the tree depth-first, appending entries to in-memory tables for structs,
 * fields, labels, field data, field indices and list indices. Each call returns the index or byte
 * offset that its parent stores. Assemble then lays these tables out after the 56-byte header and
 * derives each block offset from the sizes before it.
 */
using System.Buffers.Binary;
using System.Text;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.Gff;

/// <summary>Writes GFF3 (V3.2) documents.</summary>
internal sealed class GffWriter
{
    private const int HeaderSize = 56;

    private readonly TextCodePage? _page;
    /// <summary>
    /// These entries mirror the 12-byte on-disk records that Assemble writes verbatim.
    /// </summary>
    private readonly List<(uint structType, uint dataOrOffset, uint fieldCount)> _structs = new();
    private readonly List<(uint type, uint labelIndex, uint dataOrOffset)> _fields = new();
    private readonly List<string> _labels = new();
    /// <summary>
    /// A label shared by many fields is stored once, at its first-seen index.
    /// </summary>
    private readonly Dictionary<string, uint> _labelIndex = new(StringComparer.Ordinal);
    private readonly MemoryStream _fieldData = new();
    private readonly BinaryWriter _fieldDataWriter;
    private readonly List<uint> _fieldIndices = new();
    private readonly List<uint> _listIndices = new();

    private GffWriter(TextCodePage? page)
    {
        _page = page;
        _fieldDataWriter = new BinaryWriter(_fieldData, KotorEncoding.Default, leaveOpen: true);
    }

    public static byte[] Write(GffFile file, TextCodePage? page = null)
    {
        var writer = new GffWriter(page);
        writer.WriteStruct(file.Root);
        return writer.Assemble(file.FileType);
    }

    private byte[] Encode(string text) =>
        _page?.Encode(text) ?? KotorEncoding.Default.GetBytes(text);

    private uint WriteStruct(GffStruct s)
    {
        uint index = (uint)_structs.Count;
        // Reserving the slot before recursing gives structs pre-order indices, so the root lands
        // at 0, where the reader starts.
        _structs.Add(default); // reserved; filled once fields are written

        var fieldIndices = new uint[s.Fields.Count];
        for (int i = 0; i < fieldIndices.Length; i++)
            fieldIndices[i] = WriteField(s.Fields[i]);

        uint dataOrOffset;
        // Field indices are gathered first and appended together, because nested structs add their
        // own indices in between; this keeps each struct's run contiguous.
        switch (fieldIndices.Length)
        {
            case 0:
                // The reader never reads this value when the count is zero.
                dataOrOffset = uint.MaxValue;
                break;
            case 1:
                // A single field is referenced directly by index, matching the reader's one-field
                // branch.
                dataOrOffset = fieldIndices[0];
                break;
            default:
                // The offset is in bytes, e.g. three indices already stored give 12.
                dataOrOffset = (uint)(_fieldIndices.Count * 4);
                _fieldIndices.AddRange(fieldIndices);
                break;
        }
        _structs[(int)index] = (s.StructType, dataOrOffset, (uint)fieldIndices.Length);
        return index;
    }

    private uint WriteField(GffField field)
    {
        uint index = (uint)_fields.Count;
        // Reserved for the same reason as in WriteStruct: fields of nested structs take later
        // indices.
        _fields.Add(default);

        // Signed values are reinterpreted bitwise, e.g. Short -1 becomes 0x0000FFFF. Struct stores
        // the child's index, List its list-block offset, and the rest their field-data offset.
        uint dataOrOffset = field.Type switch
        {
            GffFieldType.Byte => (byte)field.Value,
            GffFieldType.Char => unchecked((byte)(sbyte)field.Value),
            GffFieldType.Word => (ushort)field.Value,
            GffFieldType.Short => unchecked((ushort)(short)field.Value),
            GffFieldType.DWord => (uint)field.Value,
            GffFieldType.Int => unchecked((uint)(int)field.Value),
            GffFieldType.Float => BitConverter.SingleToUInt32Bits((float)field.Value),
            GffFieldType.Struct => WriteStruct((GffStruct)field.Value),
            GffFieldType.List => WriteList((GffList)field.Value),
            _ => WriteComplex(field)
        };
        _fields[(int)index] = ((uint)field.Type, LabelIndex(field.Label), dataOrOffset);
        return index;
    }

    private uint WriteList(GffList list)
    {
        // Returns the byte offset of this list's count word within the list-index block.
        uint offset = (uint)(_listIndices.Count * 4);
        _listIndices.Add((uint)list.Count);
        int at = _listIndices.Count;
        // The slots are reserved before recursing, so lists written by the child structs land
        // after them. Starting empty, a two-item list takes words 0 to 2; a one-item list in its
        // first struct then takes words 3 and 4, offset 12.
        _listIndices.AddRange(new uint[list.Count]);
        for (int i = 0; i < list.Count; i++)
            _listIndices[at + i] = WriteStruct(list[i]);
        return offset;
    }

    /// <summary>Writes a field whose data lives in the field data blob, returning its offset.</summary>
    private uint WriteComplex(GffField field)
    {
        // The offset is relative to the field-data block; Assemble places that block.
        uint offset = (uint)_fieldData.Position;
        var w = _fieldDataWriter;
        // The switch goes by the value's CLR type. field.Type only separates String from ResRef
        // and StrRef from other uint values, which reach the throw.
        switch (field.Value)
        {
            case ulong v: w.Write(v); break;
            case long v: w.Write(v); break;
            case double v: w.Write(v); break;
            case string v when field.Type == GffFieldType.String:
            {
                byte[] bytes = Encode(v);
                w.Write((uint)bytes.Length);
                w.Write(bytes);
                break;
            }
            // Any non-String string field is a ResRef with a one-byte length, hence the 255-byte
            // limit.
            case string v: // ResRef
            {
                byte[] bytes = Encode(v);
                if (bytes.Length > 255)
                    throw new InvalidDataException($"ResRef '{v}' on '{field.Label}' is too long.");
                w.Write((byte)bytes.Length);
                w.Write(bytes);
                break;
            }
            case LocString loc:
            {
                // Each substring uses the page when given, otherwise its language's encoding (id /
                // 2), as the reader decodes it.
                var subs = loc.Substrings
                    .Select(kv => (id: kv.Key, bytes: _page?.Encode(kv.Value)
                        ?? KotorEncoding.ForLanguage(kv.Key / 2).GetBytes(kv.Value)))
                    .ToList();
                // The size excludes itself: 8 for StringRef and count, plus 8 + length per
                // substring, e.g. one 2-byte substring gives 18.
                w.Write((uint)(8 + subs.Sum(s => 8 + s.bytes.Length)));
                w.Write(loc.StringRef);
                w.Write((uint)subs.Count);
                foreach (var (id, bytes) in subs)
                {
                    w.Write((uint)id);
                    w.Write((uint)bytes.Length);
                    w.Write(bytes);
                }
                break;
            }
            case byte[] v:
                w.Write((uint)v.Length);
                w.Write(v);
                break;
            case System.Numerics.Vector4 v:
                w.Write(v.X); w.Write(v.Y); w.Write(v.Z); w.Write(v.W);
                break;
            case System.Numerics.Vector3 v:
                w.Write(v.X); w.Write(v.Y); w.Write(v.Z);
                break;
            case uint v when field.Type == GffFieldType.StrRef:
                // The reader skips this size word and reads the value after it.
                w.Write(4u);
                w.Write(v);
                break;
            default:
                throw new InvalidDataException($"Cannot write GFF {field.Type} field '{field.Label}'.");
        }
        return offset;
    }

    private uint LabelIndex(string label)
    {
        if (!_labelIndex.TryGetValue(label, out uint index))
        {
            index = (uint)_labels.Count;
            _labels.Add(label);
            _labelIndex[label] = index;
        }
        return index;
    }

    private byte[] Assemble(string fileType)
    {
        // Flushed so the stream's Length covers all field data before offsets are derived.
        _fieldDataWriter.Flush();

        uint structOffset = HeaderSize;
        // Each block starts where the previous one ends: 12 bytes per struct or field, 16 per
        // label and 4 per index.
        uint fieldOffset = structOffset + (uint)(_structs.Count * 12);
        uint labelOffset = fieldOffset + (uint)(_fields.Count * 12);
        uint fieldDataOffset = labelOffset + (uint)(_labels.Count * 16);
        uint fieldIndicesOffset = fieldDataOffset + (uint)_fieldData.Length;
        uint listIndicesOffset = fieldIndicesOffset + (uint)(_fieldIndices.Count * 4);

        int total = (int)listIndicesOffset + _listIndices.Count * 4;
        using var output = new MemoryStream(total);
        using var w = new BinaryWriter(output);

        // The type is padded with spaces or truncated to four characters, e.g. "UTC" becomes "UTC
        // ".
        w.Write(Encoding.ASCII.GetBytes(fileType.PadRight(4)[..4]));
        w.Write(Encoding.ASCII.GetBytes("V3.2"));
        // Structs, fields and labels give entry counts here; the last three blocks give byte
        // sizes.
        w.Write(structOffset);
        w.Write((uint)_structs.Count);
        w.Write(fieldOffset);
        w.Write((uint)_fields.Count);
        w.Write(labelOffset);
        w.Write((uint)_labels.Count);
        w.Write(fieldDataOffset);
        w.Write((uint)_fieldData.Length);
        w.Write(fieldIndicesOffset);
        w.Write((uint)(_fieldIndices.Count * 4));
        w.Write(listIndicesOffset);
        w.Write((uint)(_listIndices.Count * 4));

        foreach (var (structType, dataOrOffset, fieldCount) in _structs)
        {
            w.Write(structType);
            w.Write(dataOrOffset);
            w.Write(fieldCount);
        }
        foreach (var (type, labelIndex, dataOrOffset) in _fields)
        {
            w.Write(type);
            w.Write(labelIndex);
            w.Write(dataOrOffset);
        }
        // Each label is one NUL-padded 16-byte entry.
        foreach (string label in _labels)
        {
            // The zero-filled array leaves shorter labels NUL-padded.
            var entry = new byte[16];
            Encoding.ASCII.GetBytes(label.AsSpan(), entry);
            w.Write(entry);
        }
        // GetBuffer may be longer than the data, so only Length bytes are copied.
        w.Write(_fieldData.GetBuffer(), 0, (int)_fieldData.Length);
        foreach (uint v in _fieldIndices)
            w.Write(v);
        foreach (uint v in _listIndices)
            w.Write(v);

        w.Flush();
        return output.ToArray();
    }
}
