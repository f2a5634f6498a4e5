/*
 * Builds one-bit cursor bitmaps, a minimal PE executable with a resource section, a CUR file and a
 * small sfnt font in memory. It checks cursor decoding to RGBA with hotspot and mask, and the font
 * helpers that rescale the em and shrink advances. The PE and font builders place every directory
 * and table at computed offsets, so the layouts must stay in step with the counts they write.
 */
using System.Buffers.Binary;
using System.Text;
using Pelbenia.Core.Formats.Fonts;
using Pelbenia.Core.Formats.Pe;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class CursorAndFontTests
{
    private static void Le(byte[] data, int at, params uint[] words)
    {
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + i * 4), words[i]);
    }

    /// <summary>A 2x2 one-bit cursor image, bottom row first: white|black over black|white, the top right clear by the mask.</summary>
    private static byte[] Bitmap()
    {
        var bmp = new byte[40 + 8 + 8 + 8];
        // A 40-byte info header gives width 2, one plane and one bit per pixel. The height is 4
        // because the colour rows and the mask rows are stacked, and the palette that follows
        // holds black, then white.
        Le(bmp, 0, 40, 2, 4, 1 | 1u << 16);
        Le(bmp, 40, 0, 0x00FFFFFF);
        // Rows are padded to four bytes: colour rows at 48 and 52, mask rows at 56 and 60,
        // leftmost pixel in the top bit. So 0x40 sets the second pixel and 0x80 the first.
        bmp[48] = 0x40; bmp[52] = 0x80;
        bmp[60] = 0x40;
        return bmp;
    }

    /// <summary>
    /// Top row first after decoding: opaque white, then the masked pixel as all zeros, then opaque
    /// black and opaque white.
    /// </summary>
    private static readonly byte[] Expected = [255, 255, 255, 255, 0, 0, 0, 0, 0, 0, 0, 255, 255, 255, 255, 255];

    /// <summary>A PE file whose .rsrc holds each resource under its own type, id and one language.</summary>
    private static byte[] Pe(params (int Type, int Id, byte[] Data)[] resources)
    {
        // The root directory is a 16-byte header with the id entry count at 14, followed by one
        // 8-byte entry per type. Each resource then takes 64 bytes of subdirectories and data
        // entry, plus its data padded to four bytes.
        int root = 16 + 8 * resources.Length;
        var rsrc = new byte[root + resources.Sum(r => 64 + (r.Data.Length + 3) / 4 * 4)];
        BinaryPrimitives.WriteUInt16LittleEndian(rsrc.AsSpan(14), (ushort)resources.Length);
        int at = root;
        for (int i = 0; i < resources.Length; i++)
        {
            var (type, id, data) = resources[i];
            // The high bit marks an offset to a subdirectory: the name level is at at, the
            // language level at at + 24, and the data entry at at + 48.
            Le(rsrc, 16 + 8 * i, (uint)type, 0x80000000u | (uint)at);
            rsrc[at + 14] = 1;
            Le(rsrc, at + 16, (uint)id, 0x80000000u | (uint)(at + 24));
            rsrc[at + 24 + 14] = 1;
            Le(rsrc, at + 40, 0x409, (uint)(at + 48));
            // Data RVAs count from the section's virtual address 0x1000, which maps to file offset
            // 0x200, where the section is copied.
            Le(rsrc, at + 48, (uint)(0x1000 + at + 64), (uint)data.Length);
            data.CopyTo(rsrc, at + 64);
            at += 64 + (data.Length + 3) / 4 * 4;
        }
        var file = new byte[0x200 + rsrc.Length];
        file[0] = (byte)'M'; file[1] = (byte)'Z';
        // e_lfanew 0x40 points at the PE signature. There is one section, whose header at 0x58
        // follows the 20-byte file header with no optional header.
        Le(file, 0x3C, 0x40, 0x4550);
        file[0x46] = 1;
        Encoding.ASCII.GetBytes(".rsrc").CopyTo(file, 0x58);
        Le(file, 0x58 + 8, (uint)rsrc.Length, 0x1000, (uint)rsrc.Length, 0x200);
        rsrc.CopyTo(file, 0x200);
        return file;
    }

    [Fact]
    public void AnExecutablesGroupCursorGivesItsImageWithHotspotAndMask()
    {
        // Two entries: image 9 isn't in the file, image 5 is.
        var group = new byte[6 + 2 * 14];
        // Type 2 for cursors and two 14-byte entries; each entry's byte 12 gives the resource id.
        group[2] = 2; group[4] = 2;
        group[6 + 12] = 9; group[6 + 14 + 12] = 5;
        // Type 12 holds group cursors and type 1 the cursor images. The image starts with its
        // hotspot, 1 and 0, before the bitmap.
        var exe = Pe((12, 1, group), (1, 5, [1, 0, 0, 0, .. Bitmap()]));

        var resources = PeResources.Read(exe);
        var cursor = WindowsCursor.FromGroup(resources, 1)!;

        Assert.Equal([1], resources.Ids(PeResources.GroupCursor));
        Assert.Equal((2, 2, 1, 0), (cursor.Width, cursor.Height, cursor.HotspotX, cursor.HotspotY));
        Assert.Equal(Expected, cursor.Rgba);
        Assert.Null(WindowsCursor.FromGroup(resources, 2));
        // A file cut at 0x40 ends before the PE signature.
        Assert.Throws<InvalidDataException>(() => PeResources.Read(exe[..0x40]));
    }

    [Fact]
    public void ACurFileCarriesItsHotspotInItsDirectory_AndAnIconIsRefused()
    {
        var bmp = Bitmap();
        var cur = new byte[22 + bmp.Length];
        cur[2] = 2; cur[4] = 1;
        // In a CUR file the hotspot, 1 and 1, sits in the directory entry's planes and bit-count
        // words. The image size and the offset 22 follow it.
        Le(cur, 6 + 4, 1 | 1u << 16, (uint)bmp.Length, 22);
        bmp.CopyTo(cur, 22);

        var cursor = WindowsCursor.FromCurFile(cur);

        Assert.Equal((1, 1), (cursor.HotspotX, cursor.HotspotY));
        Assert.Equal(Expected, cursor.Rgba);
        // Type 1 marks an icon, which FromCurFile refuses.
        cur[2] = 1;
        Assert.Throws<InvalidDataException>(() => WindowsCursor.FromCurFile(cur));
    }

    /// <summary>An sfnt with head (2048 units), hhea (three metrics) and hmtx (advances 1000, 0, 50).</summary>
    private static byte[] Font(bool withHhea = true)
    {
        (string Tag, int Size, int At, int Value)[] tables = [("head", 54, 18, 2048), ("hhea", 36, 34, 3), ("hmtx", 12, 0, 1000)];
        tables = withHhea ? tables : [tables[0], tables[2]];
        int at = 12 + 16 * tables.Length;
        var font = new byte[at + tables.Sum(t => t.Size)];
        // sfnt version 1.0 with the table count at byte 5. Each 16-byte record holds its tag and,
        // in the low bytes of its offset, where the table lies.
        BinaryPrimitives.WriteUInt32BigEndian(font, 0x00010000);
        font[5] = (byte)tables.Length;
        for (int i = 0; i < tables.Length; at += tables[i++].Size)
        {
            Encoding.ASCII.GetBytes(tables[i].Tag).CopyTo(font, 12 + 16 * i);
            font[12 + 16 * i + 10] = (byte)(at >> 8); font[12 + 16 * i + 11] = (byte)at;
            BinaryPrimitives.WriteUInt16BigEndian(font.AsSpan(at + tables[i].At), (ushort)tables[i].Value);
        }
        // The low byte of the third metric's advance, giving 50.
        font[^3] = 50;
        return font;
    }

    [Fact]
    public void AFontGrowsByItsEmAndTightensItsAdvances_LeavingTheOriginalAsItWas()
    {
        var font = Font();

        // The em is divided by the scale: 2048 / 2 = 1024. 2048 / 0.01 would be 204800, so the
        // result is capped at 16384.
        Assert.Equal(1024, FontEmScale.UnitsPerEm(FontEmScale.Apply(font, 2)));
        Assert.Equal(16384, FontEmScale.UnitsPerEm(FontEmScale.Apply(font, 0.01f)));
        var tight = FontEmScale.TightenAdvances(font, 100);
        // Each advance drops by 100 and stops at zero: 1000 becomes 900, while 0 and 50 both
        // become 0.
        Assert.Equal([900, 0, 0], new[] { 0, 4, 8 }.Select(o => BinaryPrimitives.ReadUInt16BigEndian(tight.AsSpan(tight.Length - 12 + o))));
        // The helpers return new arrays, so the input keeps 2048 and 1000.
        Assert.Equal((2048, 1000), (FontEmScale.UnitsPerEm(font), FontEmScale.FirstAdvance(font)));

        Assert.Throws<ArgumentOutOfRangeException>(() => FontEmScale.Apply(font, float.NaN));
        Assert.Throws<InvalidDataException>(() => FontEmScale.TightenAdvances(Font(withHhea: false), 100));
        font[0] = 1;
        Assert.Throws<InvalidDataException>(() => FontEmScale.UnitsPerEm(font));
    }
}
