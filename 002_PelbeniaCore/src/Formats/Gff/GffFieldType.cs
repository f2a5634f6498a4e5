/*
 * Field type codes stored as uint and numbered in declared order, from Byte 0 to StrRef 18.
 */
namespace Pelbenia.Core.Formats.Gff
{
    public enum GffFieldType : uint
    {
        Byte,
        Char,
        Word,
        Short,
        DWord,
        Int,
        DWord64,
        Int64,
        Float,
        Double,
        String,
        ResRef,
        LocString,
        Binary,
        Struct,
        List,
        Orientation,
        Vector,
        StrRef
    }
}
