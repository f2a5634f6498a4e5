/*
 * Parses a GFF V3.2 byte array into a tree of GffStruct, GffField and GffList objects. Read checks
 * the header, and the constructor caches the block offsets and decodes every label up front.
 * ReadStruct then recurses from struct 0 through ReadField, which calls back into ReadStruct for
 * Struct fields and into ReadList for List fields. Every read is little-endian through
 * bounds-checked spans, so bad offsets raise exceptions that Read rewraps as InvalidDataException.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.Gff;

/// <summary>Reads GFF3 (V3.2) documents.</summary>
internal sealed class GffReader
{
    /// <summary>
    /// The header is a 4-byte type, a 4-byte version and twelve 32-bit offset or count words.
    /// </summary>
    private const int HeaderSize = 56;
    /// <summary>
    /// Without this bound, a struct or list index that points back at an ancestor would recurse
    /// without end.
    /// </summary>
    private const int MaxDepth = 128;

    private readonly byte[] _data;
    private readonly Encoding _encoding;
    private readonly TextCodePage? _page;

    private readonly uint _structOffset, _structCount;
    private readonly uint _fieldOffset, _fieldCount;
    private readonly uint _fieldDataOffset;
    private readonly uint _fieldIndicesOffset;
    private readonly uint _listIndicesOffset;
    private readonly string[] _labels;

    private GffReader(byte[] data, TextCodePage? page)
    {
        _data = data;
        _page = page;
        // Used for String and ResRef values; labels always decode as ASCII, and LocString
        // substrings choose per language unless a page is given.
        _encoding = page?.Encoding ?? KotorEncoding.Default;
        _structOffset = U32(8);
        _structCount = U32(12);
        _fieldOffset = U32(16);
        _fieldCount = U32(20);
        uint labelOffset = U32(24);
        uint labelCount = U32(28);
        _fieldDataOffset = U32(32);
        _fieldIndicesOffset = U32(40);
        _listIndicesOffset = U32(48);

        _labels = new string[labelCount];
        for (int i = 0; i < labelCount; i++)
        {
            // Label i starts at labelOffset + 16*i. The checked cast turns an out-of-range offset
            // into OverflowException, which Read rewraps.
            _labels[i] = FixedString(checked((int)(labelOffset + i * 16)), 16);
        }
    }

    public static GffFile Read(byte[] data, TextCodePage? page = null)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException("GFF data is shorter than its header.");

        // The file type passes through unvalidated; only the version is checked.
        string fileType = Encoding.ASCII.GetString(data, 0, 4);
        string version = Encoding.ASCII.GetString(data, 4, 4);
        if (version != "V3.2")
            throw new InvalidDataException($"Unsupported GFF version '{version}'.");

        try
        {
            var reader = new GffReader(data, page);
            if (reader._structCount == 0)
                throw new InvalidDataException("GFF has no root struct.");
            return new GffFile(fileType, reader.ReadStruct(0, 0));
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        {
            // Out-of-range spans, array indexes and checked casts all become one
            // InvalidDataException, while InvalidDataException thrown inside passes through
            // unchanged.
            throw new InvalidDataException("GFF data is truncated or has out-of-range offsets.", e);
        }
    }

    private GffStruct ReadStruct(uint index, int depth)
    {
        if (depth > MaxDepth)
            throw new InvalidDataException("GFF struct nesting is too deep (cyclic reference?).");
        if (index >= _structCount)
            throw new InvalidDataException($"GFF struct index {index} out of range.");

        int pos = checked((int)(_structOffset + index * 12));
        uint structType = U32(pos);
        uint dataOrOffset = U32(pos + 4);
        uint fieldCount = U32(pos + 8);

        // Capped at the file's field count so that a corrupt count cannot force a huge
        // preallocation.
        var s = new GffStruct(structType, (int)Math.Min(fieldCount, _fieldCount));
        // With one field, dataOrOffset is that field's index. Otherwise it is a byte offset into
        // the field-index block, e.g. 8 with i = 1 reads at _fieldIndicesOffset + 12. With zero
        // fields it is ignored.
        if (fieldCount == 1)
        {
            s.AddRaw(ReadField(dataOrOffset, depth));
        }
        else
        {
            for (uint i = 0; i < fieldCount; i++)
            {
                uint fieldIndex = U32(checked((int)(_fieldIndicesOffset + dataOrOffset + i * 4)));
                s.AddRaw(ReadField(fieldIndex, depth));
            }
        }
        return s;
    }

    private GffField ReadField(uint index, int depth)
    {
        if (index >= _fieldCount)
            throw new InvalidDataException($"GFF field index {index} out of range.");

        // Each field entry is type, label index, then data or offset; a bad label index throws
        // IndexOutOfRangeException.
        int pos = checked((int)((long)_fieldOffset + index * 12));
        var type = (GffFieldType)U32(pos);
        string label = _labels[(int)U32(pos + 4)];
        uint dataOrOffset = U32(pos + 8);

        long dataPos = (long)_fieldDataOffset + dataOrOffset;
        // A position past int range becomes -1, so any span taken from it throws; inline types
        // never use p.
        int p = dataPos is > int.MaxValue ? -1 : (int)dataPos;

        // Byte through Float are inline and cut to their low bits. String and Binary carry a
        // 4-byte length prefix, and ResRef a 1-byte length read at most 16. StrRef skips a 4-byte
        // size word. Struct and List treat dataOrOffset as a struct index or list-block offset,
        // one level deeper.
        object value = type switch
        {
            GffFieldType.Byte => (byte)dataOrOffset,
            GffFieldType.Char => unchecked((sbyte)(byte)dataOrOffset),
            GffFieldType.Word => (ushort)dataOrOffset,
            GffFieldType.Short => unchecked((short)(ushort)dataOrOffset),
            GffFieldType.DWord => dataOrOffset,
            GffFieldType.Int => unchecked((int)dataOrOffset),
            GffFieldType.Float => BitConverter.UInt32BitsToSingle(dataOrOffset),
            GffFieldType.DWord64 => BinaryPrimitives.ReadUInt64LittleEndian(_data.AsSpan(p, 8)),
            GffFieldType.Int64 => BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(p, 8)),
            GffFieldType.Double => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(p, 8)),
            GffFieldType.String => _encoding.GetString(_data.AsSpan(p + 4, (int)U32(p))),
            GffFieldType.ResRef => _encoding.GetString(_data.AsSpan(p + 1, Math.Min(_data[p], (byte)16))),
            GffFieldType.LocString => ReadLocString(p),
            GffFieldType.Binary => _data.AsSpan(p + 4, (int)U32(p)).ToArray(),
            GffFieldType.Struct => ReadStruct(dataOrOffset, depth + 1),
            GffFieldType.List => ReadList(dataOrOffset, depth + 1),
            GffFieldType.Orientation => new Vector4(F32(p), F32(p + 4), F32(p + 8), F32(p + 12)),
            GffFieldType.Vector => new Vector3(F32(p), F32(p + 4), F32(p + 8)),
            GffFieldType.StrRef => U32(p + 4),
            _ => throw new InvalidDataException($"Unknown GFF field type {(uint)type} on '{label}'.")
        };
        return new GffField(type, label, value);
    }

    private GffList ReadList(uint offset, int depth)
    {
        // The list block holds a 4-byte count followed by that many struct indices.
        int pos = checked((int)((long)_listIndicesOffset + offset));
        uint count = U32(pos);
        var list = new GffList();
        for (int i = 0; i < count; i++)
        {
            uint structIndex = U32(pos + 4 + i * 4);
            // Depth is not raised again, since the List field already added a level.
            list.Add(ReadStruct(structIndex, depth));
        }
        return list;
    }

    private LocString ReadLocString(int pos)
    {
        // The layout is total size (skipped), StringRef, count, then id, length and bytes for each
        // substring.
        var loc = new LocString { StringRef = U32(pos + 4) };
        uint count = U32(pos + 8);
        int p = pos + 12;
        for (int i = 0; i < count; i++)
        {
            int sid = (int)U32(p);
            int length = (int)U32(p + 4);
            // A given page overrides all; otherwise the language is id / 2, e.g. id 3 is language
            // 1, feminine.
            Encoding enc = _page?.Encoding ?? KotorEncoding.ForLanguage(sid / 2);
            // A repeated id overwrites the earlier text.
            loc.Substrings[sid] = enc.GetString(_data.AsSpan(p + 8, length));
            p += 8 + length;
        }
        return loc;
    }

    private uint U32(int pos) => BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(pos, 4));
    private float F32(int pos) => BinaryPrimitives.ReadSingleLittleEndian(_data.AsSpan(pos, 4));

    /// <summary>Reads a NUL-padded ASCII label field.</summary>
    private string FixedString(int pos, int length)
    {
        var span = _data.AsSpan(pos, length);
        // The text ends at the first NUL; a label that fills all 16 bytes has none and is taken
        // whole.
        int nul = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(nul >= 0 ? span[..nul] : span);
    }
}
