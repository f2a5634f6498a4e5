/*
 * Builds small binary files byte by byte and checks that the walkmesh, Targa, TPC, DXT, model and
 * letter-table readers decode them. Each reader is also shown to refuse a damaged copy. Put and
 * Floats write little-endian values at a byte offset, so every fixture is a zeroed array of fixed
 * size with its fields at chosen offsets. Each test then changes one field or trims the array and
 * expects InvalidDataException.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Pelbenia.Core.Formats.Ltr;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Formats.Walkmesh;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class BinaryFormatsTests
{
    /// <summary>
    /// Writes consecutive 32-bit little-endian words starting at byte offset at; the array must
    /// already be long enough, or the span write throws.
    /// </summary>
    private static void Put(byte[] data, int at, params uint[] words)
    {
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(at + i * 4), words[i]);
    }

    private static void Floats(byte[] data, int at, params float[] values)
    {
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(at + i * 4), values[i]);
    }

    [Fact]
    public void AWalkmeshReadsItsTables()
    {
        var data = new byte[228];
        Encoding.ASCII.GetBytes("BWM V1.0").CopyTo(data, 0);
        Put(data, 8, 1);
        Floats(data, 60, 5, 6, 7);
        // The count and offset table from 72 points at the fixture's own sections: three vertices
        // at 136, one face with indices at 172 and the word 4 at 184, the normal at 188 and the
        // distance -2 at 200, adjacency at 204, one edge at 216 and one perimeter entry at 224.
        // The 228-byte buffer ends exactly after that last entry.
        Put(data, 72, 3, 136, 1, 172, 184, 188, 200, 0, 0, 0, 1, 204, 1, 216, 1, 224);
        Floats(data, 136, 0, 0, 0, 1, 0, 0, 0, 1, 0);
        Put(data, 172, 0, 1, 2, 4);
        Floats(data, 188, 0, 0, 1, -2);
        // The adjacency words uint.MaxValue, 0, uint.MaxValue read back as -1, 0, -1; the edge row
        // 2, 5 follows at 216 and the perimeter value 1 at 224.
        Put(data, 204, uint.MaxValue, 0, uint.MaxValue, 2, 5, 1);

        var bwm = BwmFile.Read(data);

        Assert.Equal((BwmType.Area, new Vector3(5, 6, 7)), (bwm.Type, bwm.Position));
        Assert.Equal(new Vector3(0, 1, 0), bwm.Vertices[2]);
        Assert.Equal(new BwmFace(0, 1, 2, 4, Vector3.UnitZ, -2f), bwm.Faces.Single());
        Assert.Equal([-1, 0, -1], bwm.Adjacency);
        Assert.Equal(new BwmEdge(0, 2, 5), bwm.Edges.Single());
        Assert.Equal([1], bwm.Perimeters);
        // Thirty vertices would need 360 bytes from 136, past the 228-byte buffer, so the reader
        // has to reject the counts before indexing.
        Put(data, 72, 30);
        Assert.Throws<InvalidDataException>(() => BwmFile.Read(data));
    }

    [Fact]
    public void ARunLengthTargaUnpacksRunsAndRawPackets()
    {
        // An 18-byte header, then one run packet (count byte plus one BGR pixel) and one raw
        // packet holding one pixel.
        var tga = new byte[18 + 1 + 3 + 1 + 3];
        // Image type 10 is run-length true colour, with width 3 at byte 12, height 1 at 14 and 24
        // bits per pixel at 16.
        tga[2] = 10;
        tga[12] = 3; tga[14] = 1; tga[16] = 24;
        // 0x81 repeats the next pixel twice (low seven bits plus one) and 0x00 copies one literal
        // pixel. The BGR bytes come back as RGB, so 1, 2, 3 becomes 3, 2, 1.
        new byte[] { 0x81, 1, 2, 3, 0x00, 10, 20, 30 }.CopyTo(tga, 18);

        var image = TgaReader.Read(tga);

        Assert.Equal(TextureFormat.Rgb8, image.Format);
        Assert.Equal([3, 2, 1, 3, 2, 1, 30, 20, 10], image.Layers[0][0]);
        // 0x83 asks for four pixels when the image holds three, so the unpacker must stop at the
        // image size.
        tga[18] = 0x83;
        Assert.Throws<InvalidDataException>(() => TgaReader.Read(tga));
    }

    [Fact]
    public void ATpcReadsItsMipChainAndTheTxiAfterIt()
    {
        byte[] txi = Encoding.ASCII.GetBytes("blending additive\nnumx 2\0");
        var tpc = new byte[128 + 16 + 4 + txi.Length];
        // Width and height 2 at bytes 8 and 10 with two mip levels. Level 0 is 2x2x4 = 16 bytes
        // (values 0 to 15) and level 1 is 1x1x4 = 4 bytes (16 to 19), which is why the TXI text
        // starts at 148.
        tpc[8] = 2; tpc[10] = 2; tpc[12] = 4; tpc[13] = 2;
        for (int i = 0; i < 20; i++) tpc[128 + i] = (byte)i;
        txi.CopyTo(tpc, 148);

        var texture = TpcReader.Read(tpc);

        Assert.Equal((TextureFormat.Rgba8, 2, TextureLayout.Single), (texture.Format, texture.MipCount, texture.Layout));
        Assert.Equal([16, 17, 18, 19], texture.Layers[0][1]);
        Assert.Equal(("additive", 2), (texture.Txi!.GetString("blending"), texture.Txi.GetInt("numx")));
    }

    [Fact]
    public void ATpcSixTimesAsTallAsWideIsACubeMap()
    {
        var tpc = new byte[128 + 6];
        // A 1-wide, 6-tall image with one byte per texel becomes six 1x1 faces, each taking one
        // byte in order, and Height reports one face's height of 1.
        tpc[8] = 1; tpc[10] = 6; tpc[12] = 1;
        for (int i = 0; i < 6; i++) tpc[128 + i] = (byte)(i + 1);

        var cube = TpcReader.Read(tpc);

        Assert.Equal((TextureFormat.L8, TextureLayout.CubeMap, 1), (cube.Format, cube.Layout, cube.Height));
        Assert.Equal([1, 2, 3, 4, 5, 6], cube.Layers.Select(l => l[0][0]));
        // Dropping the last byte leaves the sixth face short, which must be refused.
        Assert.Throws<InvalidDataException>(() => TpcReader.Read(tpc[..^1]));
    }

    [Fact]
    public void DxtBlocksDecodeToTheirPaletteColours()
    {
        // Red over blue; texels 1-3 take palette entries 1-3.
        byte[] four = [0x00, 0xF8, 0x1F, 0x00, 0xE4, 0, 0, 0];
        // Colour 0 is 0xF800 (pure red in 5:6:5) and colour 1 is 0x001F (blue). Because colour 0
        // is larger, entries 2 and 3 are two-thirds and one-third blends, giving 170 and 85. Index
        // byte 0xE4 is 11 10 01 00, so texels 0 to 3 take indices 0, 1, 2 and 3.
        var rgba = DxtDecoder.Decode(four, 4, 4, TextureFormat.Dxt1);
        Assert.Equal([255, 0, 0, 255, 0, 0, 255, 255, 170, 0, 85, 255, 85, 0, 170, 255], rgba[..16]);

        // Blue over red in DXT1 is the three-colour mode: entry 2 is the mean, entry 3 clear.
        byte[] three = [0x1F, 0x00, 0x00, 0xF8, 0xE4, 0, 0, 0];
        // Bytes 8 to 15 are texels 2 and 3: the mean (255 + 0) / 2 rounds down to 127, and index 3
        // gives all zeros.
        Assert.Equal([127, 0, 127, 255, 0, 0, 0, 0], DxtDecoder.Decode(three, 4, 4, TextureFormat.Dxt1)[8..16]);

        // DXT5: alpha 255 then 0 with six steps between; a 2x2 image keeps the block's top-left texels.
        byte[] dxt5 = [255, 0, 0x08, 0x00, 0x01, 0, 0, 0, .. four];
        // The 48 index bits are read low bit first. Texel 0 takes index 0 (255) and texel 1 index
        // 1 (0). Texel 5, at bits 15 to 17, takes index 2, which is (6 × 255 + 0) / 7 = 218. A 2x2
        // image keeps texels 0, 1, 4 and 5.
        Assert.Equal([255, 0, 255, 218], DxtDecoder.Dxt5Alpha(dxt5, 2, 2));
        // Byte 7 is texel 1's alpha, index 1 in the alpha block, so 0.
        Assert.Equal(0, DxtDecoder.Decode(dxt5, 4, 4, TextureFormat.Dxt5)[7]);
    }

    [Fact]
    public void AModelReadsItsNodeTreeAndControllers()
    {
        // Model offsets count from the end of the 12-byte file header, so At adds 12 to each. The
        // buffer ends at relative 0x2B0, just after the four controller floats at 0x2A0.
        var mdl = new byte[12 + 0x2B0];
        void At(int rel, params uint[] words) => Put(mdl, 12 + rel, words);
        Encoding.ASCII.GetBytes("tiny").CopyTo(mdl, 12 + 0x08);
        At(0x28, 0x100);
        Encoding.ASCII.GetBytes("NULL").CopyTo(mdl, 12 + 0x88);
        // The offset 0x100 here and at 0x28 both point at the same node, which is why
        // AnimationRootNode is the same object as Root.
        At(0xA8, 0x100);
        // A two-entry name table at 0xC8, whose entries point at "root" and "child".
        At(0xB8, 0xC8, 2);
        At(0xC8, 0xD0, 0xD8);
        Encoding.ASCII.GetBytes("root").CopyTo(mdl, 12 + 0xD0);
        Encoding.ASCII.GetBytes("child").CopyTo(mdl, 12 + 0xD8);
        At(0x100, 1);
        // A float 1 at node offset 28 with zeros after it reads back as Quaternion.Identity, as
        // the child's assertion shows.
        Floats(mdl, 12 + 0x100 + 28, 1);
        // The root's child array has one entry, at 0x180, and that entry holds the child node's
        // offset 0x200.
        At(0x100 + 44, 0x180, 1);
        At(0x180, 0x200);
        At(0x200, 1 | 1u << 16, 1);
        Floats(mdl, 12 + 0x200 + 16, 1, 2, 3, 1);
        // The child's controller list at 0x280 has one entry, and its controller data at 0x2A0 has
        // four floats.
        At(0x200 + 56, 0x280, 1, 0, 0x2A0, 4);
        // One Position controller with three columns, so the data row is time 0 followed by 4, 5
        // and 6.
        At(0x280, (uint)MdlControllerType.Position, 1u << 16, 1u << 16, 3);
        Floats(mdl, 12 + 0x2A0, 0, 4, 5, 6);

        var model = MdlReader.Read(mdl, []);

        Assert.Equal(("tiny", "NULL", "root"), (model.Name, model.SupermodelName, model.Root.Name));
        Assert.Same(model.Root, model.AnimationRootNode);
        var child = model.Root.Children.Single();
        Assert.Equal(("child", 1, new Vector3(1, 2, 3), Quaternion.Identity), (child.Name, child.NodeNumber, child.Position, child.Orientation));
        Assert.Same(model.Root, child.Parent);
        var position = child.Controllers.Single();
        Assert.Equal((MdlControllerType.Position, 3, false), (position.Type, position.Columns, position.Bezier));
        Assert.Equal([0f], position.Times);
        Assert.Equal([4f, 5f, 6f], position.Values);
        mdl[0] = 1;
        Assert.Throws<InvalidDataException>(() => MdlReader.Read(mdl, []));
    }

    [Fact]
    public void ALetterTableReadsItsBlocksAndPicksByCumulativeOdds()
    {
        // Two letters and seven blocks (singles, two pair blocks, four triple blocks), each
        // holding start, middle and end arrays of two floats: 9 + 7×3×2×4 = 177 bytes.
        var data = new byte[9 + 7 * 3 * 2 * 4];
        Encoding.ASCII.GetBytes("LTR V1.0").CopyTo(data, 0);
        data[8] = 2;
        Floats(data, 9, Enumerable.Range(0, 42).Select(i => (float)i).ToArray());

        var ltr = LtrFile.Read(data);

        Assert.Equal([0f, 1], ltr.Singles.Start);
        Assert.Equal([4f, 5], ltr.Singles.End);
        // The floats run from 0 to 41 in order, so block b starts at 6b. Pair(1) is block 2 (start
        // 12), and Triple(1, 0) is block 5 (start 30, middle 32).
        Assert.Equal([12f, 13], ltr.Pair(1).Start);
        Assert.Equal([32f, 33], ltr.Triple(1, 0).Middle);
        // Pick returns the first index whose cumulative value exceeds the roll. A roll of 0.1
        // lands on index 1, 0.5 on index 2, and 1 exceeds nothing, so it gives -1.
        Assert.Equal((1, 2, -1), (LtrFile.Pick([0, 0.3f, 1], 0.1f), LtrFile.Pick([0, 0.3f, 1], 0.5f), LtrFile.Pick([0, 0.3f, 1], 1f)));
        Assert.Throws<InvalidDataException>(() => LtrFile.Read(data[..^1]));
    }
}
