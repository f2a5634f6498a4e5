/*
 * Maps each GFF field type constant to the managed type its field value carries, throwing for an
 * unknown constant, and defines a whole GFF document as a four-character file type plus a root
 * struct. Reading and writing hand the bytes and an optional text code page to GffReader and
 * GffWriter.
 */
using System.Numerics;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Formats.Gff;

internal static class GffFieldTypes
{
    /// <summary>The managed type a <see cref="GffField.Value"/> carries for a given type constant.</summary>
    public static Type ClrType(GffFieldType type) => type switch
    {
        GffFieldType.Byte => typeof(byte),
        GffFieldType.Char => typeof(sbyte),
        GffFieldType.Word => typeof(ushort),
        GffFieldType.Short => typeof(short),
        GffFieldType.DWord => typeof(uint),
        GffFieldType.Int => typeof(int),
        GffFieldType.DWord64 => typeof(ulong),
        GffFieldType.Int64 => typeof(long),
        GffFieldType.Float => typeof(float),
        GffFieldType.Double => typeof(double),
        GffFieldType.String => typeof(string),
        GffFieldType.ResRef => typeof(string),
        GffFieldType.LocString => typeof(LocString),
        GffFieldType.Binary => typeof(byte[]),
        GffFieldType.Struct => typeof(GffStruct),
        GffFieldType.List => typeof(GffList),
        GffFieldType.Orientation => typeof(Vector4),
        GffFieldType.Vector => typeof(Vector3),
        GffFieldType.StrRef => typeof(uint),
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown GFF field type."),
    };
}

/// <summary>
/// A complete GFF document: a four-character file type (<c>AR  </c>, <c>GIT </c>, <c>DLG </c>, …)
/// and the root struct.
/// </summary>
public sealed class GffFile
{
    public GffFile(string fileType, GffStruct? root = null)
    {
        // Pads short types with spaces and cuts long ones to four characters: "AR" becomes "AR  "
        // and "DLGXY" becomes "DLGX".
        FileType = fileType.PadRight(4).Substring(0, 4);
        // Without a root, a new GffStruct is built with uint.MaxValue as its argument.
        Root = root ?? new GffStruct(uint.MaxValue);
    }

    public string FileType { get; set; }

    public GffStruct Root { get; }

    /// <summary>
    /// The page argument is passed on unchanged, null included.
    /// </summary>
    public static GffFile Read(byte[] data, TextCodePage? page = null) => GffReader.Read(data, page);

    public byte[] Write(TextCodePage? page = null) => GffWriter.Write(this, page);
}
