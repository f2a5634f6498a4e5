/*
 * Builds SSF files by hand and checks that slots are read from the table offset onward. The None
 * marker and an out-of-range slot both give null, and an offset past the end is refused.
 */
using System.Buffers.Binary;
using System.Text;
using Pelbenia.Core.Formats.Ssf;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class SsfFileTests {
    [Fact]
    public void ReadsTheSlotsAfterTheTableOffset() {
        // A table at offset 16 (four padding bytes skipped), two slots and a short tail.
        var data = new byte[16 + 8 + 2];
        Encoding.ASCII.GetBytes("SSF V1.1").CopyTo(data, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), 16);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), 42);
        // None marks a slot that has no string.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(20), SsfFile.None);

        var ssf = SsfFile.Read(data);

        // The two trailing bytes are too short for a slot, so only two slots are read.
        Assert.Equal(2, ssf.Entries.Count);
        Assert.Equal(42u, ssf.StrRef(0));
        Assert.Null(ssf.StrRef(1));
        Assert.Null(ssf.StrRef(-1));
        // Writing and reading again keeps the same slot values.
        Assert.Equal(ssf.Entries, SsfFile.Read(ssf.Write()).Entries);
    }

    [Fact]
    public void RefusesAnOffsetOutsideTheFile() {
        var data = new byte[12];
        Encoding.ASCII.GetBytes("SSF V1.1").CopyTo(data, 0);
        // Offset 13 lies past the end of the 12-byte file.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), 13);
        Assert.Throws<InvalidDataException>(() => SsfFile.Read(data));
    }
}
