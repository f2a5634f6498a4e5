using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// Decodes a Bink 1 video track, one packet in a frame, into Y'CbCr planes and into
/// RGBA pixels. The block codec, the pixel blend and the YUV conversion are
/// re-implemented from binkvideo.c.
/// </summary>
public sealed class BinkVideoDecoder
{
    // The 23 trees, in stream order, exactly as binkvideo.c reads them.
    private const int TreeBlockTypes = 0;
    private const int TreeSubTypes = 1;
    private const int TreeColourHigh = 2;   // 2 to 17
    private const int TreeColourLow = 18;
    private const int TreePattern = 19;
    private const int TreeXMotion = 20;
    private const int TreeYMotion = 21;
    private const int TreeRuns = 22;
    private const int TreeCount = 23;

    // The coefficient lists. Each entry holds its kind in the top bits
    // and the coefficient's position in the low 8 bits.
    private const int KindG = 1 << 8;
    private const int KindE = 2 << 8;
    private const int KindQ = 3 << 8;
    private const int KindC = 4 << 8;
    private const int Empty = -1;

    // GET_LIST_ADD_ENTRY_HEAD from the C: the list is built downwards from
    // position 72 and the walk starts at the front.
    private const int ListFront = 72;
    private const int ListSize = 160;

    // REBUILD_BINK_IDCT is not defined in the engine, so the transform is
    // idct into a scratch of ints and a plain add into the reconstruction.

    private readonly Plane[] _planes;

    // The Y'CbCr-to-RGB conversion uses the multipliers 9539, 13075, -3209, -6660
    // and 16525; each product of a pixel component is a 256-entry lookup.
    internal static readonly int[] LumaTerm = BuildTable(i => ((i << 3) - 128) * 9539 >> 16);
    internal static readonly int[] RedV = BuildTable(i => ((i << 3) - 1024) * 13075 >> 16);
    internal static readonly int[] GreenU = BuildTable(i => ((i << 3) - 1024) * -3209 >> 16);
    internal static readonly int[] GreenV = BuildTable(i => ((i << 3) - 1024) * -6660 >> 16);
    internal static readonly int[] BlueU = BuildTable(i => ((i << 3) - 1024) * 16525 >> 16);

    private readonly BinkTree[] _trees = new BinkTree[TreeCount];

    private int _colourContext;
    private int _front;
    private int _end;
    private int _nonzeroCount;
    private readonly byte[] _block = new byte[64];
    private readonly int[] _coefficients = new int[64];
    private readonly int[] _idctOut = new int[64];
    private readonly int[] _idctTemp = new int[64];
    private readonly int[] _residue = new int[64];
    private readonly byte[] _nonzero = new byte[64];
    private readonly int[] _list = new int[ListSize];
    private int _events;
    private int _eventLimit;
    private int _changedBlocks;

    // The per-bundle state, and the buffers that have to outlive a DecodePlane call.
    private readonly Bundle _blockTypes = new();
    private readonly Bundle _subTypes = new();
    private readonly Bundle _colours = new();
    private readonly Bundle _patterns = new();
    private readonly Bundle _xMotion = new();
    private readonly Bundle _yMotion = new();
    private readonly Bundle _intraDc = new();
    private readonly Bundle _interDc = new();
    private readonly Bundle _runs = new();

    /// <summary>Creates a decoder for a stream of the given frame size.</summary>
    public BinkVideoDecoder(int width, int height)
    {
        if (width is <= 0 or > 0x7fff || height is <= 0 or > 0x7fff)
        {
            throw new ArgumentOutOfRangeException(nameof(width), $"{width}x{height}");
        }

        Width = width;
        Height = height;

        int half_w = (width + 1) >> 1;
        int half_h = (height + 1) >> 1;
        _planes =
        [
            new Plane(width, height),       // the luma plane first, then Cb, then Cr
            new Plane(half_w, half_h),
            new Plane(half_w, half_h),
        ];

        for (int i = 0; i < TreeCount; i++)
        {
            _trees[i] = new BinkTree();
        }
    }

    public int Width { get; }
    public int Height { get; }

    internal int[] Coefficients => _coefficients;

    internal int[] Residue => _residue;

    /// <summary>
    /// Whether the current packet changed no block at all, meaning the picture pair
    /// was just swapped back and reproduces the previous frame byte for byte.
    /// </summary>
    public bool LastFrameStill { get; private set; }

    /// <summary>
    /// The current reconstruction plane: Y for 0 and Cb, Cr for 1 and 2, each at its
    /// stride and padded height.
    /// </summary>
    public BinkPlane GetPlane(int index)
    {
        Plane plane = _planes[index];
        return new BinkPlane(plane.Previous, plane.Stride, plane.PaddedHeight, plane.Width, plane.Height);
    }

    /// <summary>
    /// The block type of one 8x8 block of the current packet, for tests and tools.
    /// </summary>
    public int BlockTypeAt(int plane, int bx, int by)
    {
        Plane p = _planes[plane];
        return p.BlockTypes[by * (p.Stride / 8) + bx];
    }

    /// <summary>Ring size for a bundle of this many values; mirrors `read_bundle`.</summary>
    internal static int CountWidth(int n)
        => Math.Min(32 - BitOperations.LeadingZeroCount((uint)(n + 511)), 15);

    /// <summary>
    /// Decodes one video packet (the 4-byte luma plane length followed by the three
    /// planes) into the planes, then swaps the pair.
    /// </summary>
    public void Decode(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 4)
        {
            throw new InvalidDataException($"Bink: a video packet of {packet.Length} bytes");
        }

        uint luma_size = BinaryPrimitives.ReadUInt32LittleEndian(packet);
        if (luma_size < 4 || luma_size > (uint)packet.Length)
        {
            throw new InvalidDataException($"Bink: luma length {luma_size} in a packet of {packet.Length} bytes");
        }

        _changedBlocks = 0;
        // The bit reader covers only the luma bytes after the 4-byte length, so an overrun here
        // means the plane claimed more than its declared size.
        var bits = new BinkBits(packet.Slice(4, (int)luma_size - 4));
        DecodePlane(ref bits, _planes[0]);
        if (bits.Overrun)
        {
            throw new InvalidDataException("Bink: the luma plane runs past its length");
        }

        int pos = (int)luma_size;

        // The Cr plane follows the luma plane, and the Cb plane follows it.
        var cr = new BinkBits(packet[pos..]);
        DecodePlane(ref cr, _planes[2]);
        if (cr.Overrun)
        {
            throw new InvalidDataException("Bink: the first chroma plane runs past the packet");
        }

        // WordsUsed counts 4-byte words, so a plane that used 10 bits still advances pos by 4
        // bytes.
        pos += 4 * cr.WordsUsed;
        if (pos > packet.Length)
        {
            throw new InvalidDataException("Bink: the second chroma plane starts past the packet");
        }

        var cb = new BinkBits(packet[pos..]);
        DecodePlane(ref cb, _planes[1]);
        if (cb.Overrun)
        {
            throw new InvalidDataException("Bink: the second chroma plane runs past the packet");
        }

        // The swap makes the frame just written the Previous buffer, which GetPlane, ToRgba and
        // the next packet's skip and motion blocks all read from.
        foreach (Plane plane in _planes)
        {
            plane.Swap();
        }

        // The first frame is never reported still, because there is no earlier picture for it to
        // repeat.
        LastFrameStill = FramesDecoded > 0 && _changedBlocks == 0;
        FramesDecoded++;
    }

    public int FramesDecoded { get; private set; }

    // ------------------------------------------------------------------
    // Planes and the block loop

    private void DecodePlane(ref BinkBits bits, Plane plane)
    {
        // All 23 trees are read again at the start of each plane, in the fixed order of the Tree
        // constants, before any bundle data.
        for (int i = 0; i < TreeCount; i++)
        {
            _trees[i].Read(ref bits);
        }

        int block_stride = plane.Stride / 8;

        // The sizes passed here only set each bundle's count width through CountWidth; they do not
        // limit how many values a chunk may hold.
        _blockTypes.Start(block_stride);
        _subTypes.Start(plane.Stride / 16);
        _colours.Start(block_stride * 64);
        _patterns.Start(block_stride * 8);
        _xMotion.Start(block_stride);
        _yMotion.Start(block_stride);
        _intraDc.Start(block_stride);
        _interDc.Start(block_stride);
        _runs.Start(block_stride * 48);

        // The high-nibble colour tree is chosen by the previous high nibble, and that context must
        // start at zero for every plane or colours decode through the wrong tree.
        _colourContext = 0;   // COLOR_PREV = 0 is reset for every plane

        byte[] dst = plane.Current;
        byte[] prev = plane.Previous;
        int stride = plane.Stride;

        for (int by = 0; by < plane.PaddedHeight; by += 8)
        {
            // The order read_block makes its bundle refills in.
            RefillRle(ref bits, _blockTypes, _trees[TreeBlockTypes]);
            RefillRle(ref bits, _subTypes, _trees[TreeSubTypes]);
            RefillColours(ref bits);
            RefillPatterns(ref bits);
            RefillSigned(ref bits, _xMotion, _trees[TreeXMotion]);
            RefillSigned(ref bits, _yMotion, _trees[TreeYMotion]);
            RefillDc(ref bits, _intraDc, signed: false);
            RefillDc(ref bits, _interDc, signed: true);
            RefillPlain(ref bits, _runs, _trees[TreeRuns]);

            int block_row = by / 8 * block_stride;
            for (int bx = 0; bx < stride; bx += 8)
            {
                int block_type = _blockTypes.Next();
                plane.BlockTypes[block_row + bx / 8] = (byte)block_type;
                if (block_type != 0)
                {
                    _changedBlocks++;
                }

                switch (block_type)
                {
                    case 0:     // skip: copy_block(blk, blk, pitch, 0, 0)
                        Copy(prev, bx, by, dst, bx, by, stride);
                        break;
                    case 1:     // scaled
                        // A scaled block covers a 16x16 area, so its data is read only on even
                        // block rows; on the odd row below, the block type is still consumed but
                        // the pixels were already written.
                        if ((by / 8 & 1) == 0)
                        {
                            int sub = _subTypes.Next();
                            // Scaled blocks are recorded as 10 plus their sub type so BlockTypeAt
                            // can tell them apart from plain types 0 to 9.
                            plane.BlockTypes[block_row + bx / 8] = (byte)(10 + sub);
                            if (!DecodeSource(ref bits, sub))
                            {
                                throw new InvalidDataException($"Bink: scaled block with sub type {sub}");
                            }

                            WriteDoubled(dst, bx, by, plane);
                        }

                        // The guard stops the neighbour's type from being written into the first
                        // block of the next row when the scaled block sits in the last column.
                        if (bx / 8 + 1 < block_stride)
                        {
                            // The scaled block also stands for its neighbour.
                            plane.BlockTypes[block_row + bx / 8 + 1] = plane.BlockTypes[block_row + bx / 8];
                        }

                        break;
                    case 2:     // previous block moved by the motion vector
                        CopyMotion(prev, dst, bx, by, plane);
                        break;
                    case 3:     // runs of colours
                    case 5:     // intra iDCT
                    case 6:     // solid colour from one byte
                    case 8:     // two colours, one pattern byte per row
                    case 9:     // 8x8, 64 colour bytes
                        DecodeSource(ref bits, block_type);
                        Put(dst, bx, by, stride);
                        break;
                    case 4:     // motion plus residue
                    {
                        CopyMotion(prev, dst, bx, by, plane);
                        // The 7-bit count caps how many residue values and refinements ReadResidue
                        // may apply before it stops.
                        int count = bits.Read(7);
                        ReadResidue(ref bits, count);

                        int off = by * stride + bx;
                        for (int i = 0; i < 64; i++)
                        {
                            int p = off + (i >> 3) * stride + (i & 7);
                            // The byte cast wraps the sum modulo 256 rather than clamping it,
                            // which matches the reference decoder's behaviour.
                            dst[p] = (byte)(dst[p] + _residue[i]);
                        }

                        break;
                    }
                    case 7:     // motion plus iDCT
                    {
                        CopyMotion(prev, dst, bx, by, plane);
                        Array.Clear(_coefficients);
                        _coefficients[0] = _interDc.Next();
                        ReadCoefficients(ref bits);
                        int scale = bits.Read(4);
                        BinkIdct.Transform(_coefficients, BinkTables.InterQuant.AsSpan(scale * 64, 64), _idctOut, _idctTemp);

                        int off = by * stride + bx;
                        for (int i = 0; i < 64; i++)
                        {
                            int p = off + (i >> 3) * stride + (i & 7);
                            dst[p] = (byte)(dst[p] + _idctOut[i]);
                        }

                        break;
                    }
                    default:
                        throw new InvalidDataException($"Bink: block type {block_type}");
                }

                // Together with the loop step this advances bx by 16, so the column covered by the
                // right half of a scaled block is never read as a block of its own.
                bx += block_type == 1 ? 8 : 0;  // the scaled block covers 16 and skipped a column
            }
        }
    }

    /// <summary>Decodes the pixels of one block into _block.</summary>
    private bool DecodeSource(ref BinkBits bits, int type)
    {
        byte[] b = _block;
        switch (type)
        {
            case 3:     // runs of colours in one of 16 scan orders
            {
                Span<byte> scan = BinkTables.RunScans.AsSpan(bits.Read(4) * 64, 64);
                int i = 0;
                // Runs cover scan places 0 to 62; if they end exactly at 63, one more colour fills
                // the last place, and a run may also end exactly at 64.
                while (i < 63)
                {
                    int run = _runs.Next() + 1;
                    if (i + run > 64)
                    {
                        throw new InvalidDataException("Bink: a run passes place 63");
                    }

                    if (bits.Bit() == 1)
                    {
                        byte colour = (byte)_colours.Next();
                        for (int r = 0; r < run; r++)
                        {
                            b[scan[i + r]] = colour;
                        }
                    }
                    else
                    {
                        for (int r = 0; r < run; r++)
                        {
                            b[scan[i + r]] = (byte)_colours.Next();
                        }
                    }

                    i += run;
                }

                if (i == 63)
                {
                    b[scan[63]] = (byte)_colours.Next();
                }

                return true;
            }
            case 5:     // intra iDCT: write_block casts the int32 result to byte
            {
                Array.Clear(_coefficients);
                _coefficients[0] = _intraDc.Next();
                ReadCoefficients(ref bits);
                int scale = bits.Read(4);
                BinkIdct.Transform(_coefficients, BinkTables.IntraQuant.AsSpan(scale * 64, 64), _idctOut, _idctTemp);
                for (int i = 0; i < 64; i++)
                {
                    // The byte cast keeps the low 8 bits of each iDCT output instead of clamping
                    // to 0..255.
                    b[i] = (byte)_idctOut[i];
                }

                return true;
            }
            case 6:     // solid
                Array.Fill(b, (byte)_colours.Next());
                return true;
            case 8:     // pattern/colour 1/colour 2, one pattern byte per row
            {
                byte c0 = (byte)_colours.Next();
                byte c1 = (byte)_colours.Next();
                for (int row = 0; row < 8; row++)
                {
                    int pattern = _patterns.Next();
                    for (int i = 0; i < 8; i++)
                    {
                        // Bit i of the row's pattern byte picks the second colour for column i, so
                        // the least significant bit is the leftmost pixel.
                        b[row * 8 + i] = ((pattern >> i) & 1) != 0 ? c1 : c0;
                    }
                }

                return true;
            }
            case 9:     // 64 colour bytes
                for (int i = 0; i < 64; i++)
                {
                    b[i] = (byte)_colours.Next();
                }

                return true;
            default:
                return false;
        }
    }

    /// <summary>Writes _block as an 8x8 block at (x, y).</summary>
    private void Put(byte[] dst, int x, int y, int stride)
    {
        for (int row = 0; row < 8; row++)
        {
            _block.AsSpan(row * 8, 8).CopyTo(dst.AsSpan((y + row) * stride + x, 8));
        }
    }

    /// <summary>Writes _block scaled up to 16x16 at (x, y), clipped to the plane.</summary>
    private void WriteDoubled(byte[] dst, int x, int y, Plane plane)
    {
        int stride = plane.Stride;
        // Clipping matters on the last row or column of blocks, where the 16x16 area can extend
        // past the padded plane; for example, with PaddedHeight 40 and y 32, only 8 rows are
        // written.
        int rows = Math.Min(16, plane.PaddedHeight - y);
        int cols = Math.Min(16, stride - x);
        for (int row = 0; row < rows; row++)
        {
            int src = (row >> 1) * 8;
            int off = (y + row) * stride + x;
            for (int col = 0; col < cols; col++)
            {
                dst[off + col] = _block[src + (col >> 1)];
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Copy(byte[] src, int sx, int sy, byte[] dst, int x, int y, int stride)
    {
        for (int row = 0; row < 8; row++)
        {
            src.AsSpan((sy + row) * stride + sx, 8).CopyTo(dst.AsSpan((y + row) * stride + x, 8));
        }
    }

    /// <summary>Copies the previous frame's block at the next motion vector, kept inside the plane.</summary>
    private void CopyMotion(byte[] prev, byte[] dst, int x, int y, Plane plane)
    {
        // Clamping keeps the source block inside the padded plane, so a vector pointing off the
        // edge reuses the nearest edge block instead of reading out of range.
        int sx = Math.Clamp(x + _xMotion.Next(), 0, plane.Stride - 8);
        int sy = Math.Clamp(y + _yMotion.Next(), 0, plane.PaddedHeight - 8);
        Copy(prev, sx, sy, dst, x, y, plane.Stride);
    }

    // ------------------------------------------------------------------
    // The RLE and plain bundles

    private static void RefillRle(ref BinkBits bits, Bundle bundle, BinkTree tree)
    {
        // A bundle is refilled only once its values are used up, and a zero count finishes it for
        // the rest of the plane.
        if (!bundle.NeedsChunk || !bundle.BeginChunk(ref bits, out int n))
        {
            return;
        }

        int[] v = bundle.Values;
        if (bits.Bit() == 1)    // SET_BUNDLE_FROM_FILL
        {
            Array.Fill(v, bits.Read(4), 0, n);
            return;
        }

        int j = 0, command = 0;
        while (j < n)
        {
            int c = tree.Decode(ref bits);
            // Codes 0 to 11 are literal values; codes 12 and up repeat the last literal a tabled
            // number of times, and a repeat before any literal repeats 0.
            if (c < 12)
            {
                v[j++] = c;
                command = c;
            }
            else
            {
                int repeat = BinkTables.RleRepeats[c - 12];
                if (j + repeat > n)
                {
                    throw new InvalidDataException("Bink: an RLE chunk overfills its count");
                }

                Array.Fill(v, command, j, repeat);
                j += repeat;
            }
        }
    }

    private static void RefillPlain(ref BinkBits bits, Bundle bundle, BinkTree tree)
    {
        if (!bundle.NeedsChunk || !bundle.BeginChunk(ref bits, out int n))
        {
            return;
        }

        int[] v = bundle.Values;
        if (bits.Bit() == 1)
        {
            Array.Fill(v, bits.Read(4), 0, n);
            return;
        }

        for (int i = 0; i < n; i++)
        {
            v[i] = tree.Decode(ref bits);
        }
    }

    private static void RefillSigned(ref BinkBits bits, Bundle bundle, BinkTree tree)
    {
        if (!bundle.NeedsChunk || !bundle.BeginChunk(ref bits, out int n))
        {
            return;
        }

        int[] v = bundle.Values;
        if (bits.Bit() == 1)
        {
            int x = bits.Read(4);
            // A zero magnitude reads no sign bit, so it consumes one bit fewer than a non-zero
            // value.
            if (x != 0 && bits.Bit() == 1)
            {
                x = -x;
            }

            Array.Fill(v, x, 0, n);
            return;
        }

        for (int i = 0; i < n; i++)
        {
            int x = tree.Decode(ref bits);
            if (x != 0 && bits.Bit() == 1)
            {
                x = -x;
            }

            v[i] = x;
        }
    }

    private void RefillColours(ref BinkBits bits)
    {
        Bundle bundle = _colours;
        if (!bundle.NeedsChunk || !bundle.BeginChunk(ref bits, out int n))
        {
            return;
        }

        int[] v = bundle.Values;
        if (bits.Bit() == 1)
        {
            // SET_BUNDLE_FROM_COLS: the same high/low pair for the whole chunk.
            Array.Fill(v, ReadColour(ref bits), 0, n);
            return;
        }

        for (int i = 0; i < n; i++)
        {
            v[i] = ReadColour(ref bits);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int ReadColour(ref BinkBits bits)
    {
        // The high nibble is coded in the context of the previous one.
        int high = _trees[TreeColourHigh + _colourContext].Decode(ref bits);
        // The decoded high nibble becomes the context for the next colour, whether that colour
        // belongs to this chunk or the next one.
        _colourContext = high;
        return (high << 4) + _trees[TreeColourLow].Decode(ref bits);
    }

    private void RefillPatterns(ref BinkBits bits)
    {
        Bundle bundle = _patterns;
        if (!bundle.NeedsChunk || !bundle.BeginChunk(ref bits, out int n))
        {
            return;
        }

        BinkTree tree = _trees[TreePattern];
        int[] v = bundle.Values;
        for (int i = 0; i < n; i++)
        {
            // Two decodes: the low nibble first, then the high nibble.
            int low = tree.Decode(ref bits);
            v[i] = low | (tree.Decode(ref bits) << 4);
        }
    }

    private static void RefillDc(ref BinkBits bits, Bundle bundle, bool signed)
    {
        if (!bundle.NeedsChunk || !bundle.BeginChunk(ref bits, out int n))
        {
            return;
        }

        int[] v = bundle.Values;

        // The first value: 11 bits, or 10 bits and a sign when it is non-zero.
        int dc;
        if (signed)
        {
            dc = bits.Read(10);
            if (dc != 0 && bits.Bit() == 1)
            {
                dc = -dc;
            }
        }
        else
        {
            dc = bits.Read(11);
        }

        // Every stored DC value is cut to signed 16 bits, but the running sum in dc is not, so
        // later deltas build on the unwrapped total.
        v[0] = (short)dc;

        // The deltas follow in groups of 8, each group with its own bit length.
        for (int i = 1; i < n; i += 8)
        {
            int count = Math.Min(n - i, 8);
            int length = bits.Read(4);
            if (length == 0)
            {
                // A zero bit length means the whole group of up to 8 repeats the current running
                // DC.
                System.Array.Fill(v, (short)dc, i, count);
                continue;
            }

            for (int j = 0; j < count; j++)
            {
                int delta = bits.Read(length);
                if (delta != 0 && bits.Bit() == 1)
                {
                    delta = -delta;
                }

                dc += delta;
                v[i + j] = (short)dc;
            }
        }
    }

    // ------------------------------------------------------------------
    // The coefficient lists, read_dct_coeffs and read_residue

    internal void ReadCoefficients(ref BinkBits bits)
    {
        // The mask is the number of magnitude passes; pass b codes values in [2^b, 2^(b+1)), and
        // passes run from the largest down to zero.
        int mask = bits.Read(4);
        if (mask == 0)
        {
            return;     // DC only
        }

        // The list starts with three G entries covering the 16-place groups at 4, 24 and 44, plus
        // C entries for places 1 to 3; Quad pushes new C entries downwards from ListFront.
        _front = ListFront;
        _end = ListFront;
        _list[_end++] = KindG | 4;
        _list[_end++] = KindG | 24;
        _list[_end++] = KindG | 44;
        _list[_end++] = KindC | 1;
        _list[_end++] = KindC | 2;
        _list[_end++] = KindC | 3;

        for (int bit = mask - 1; bit >= 0; bit--)
        {
            Walk(ref bits, residue: false, parameter: bit);
        }
    }

    internal void ReadResidue(ref BinkBits bits, int limit)
    {
        Array.Clear(_residue);
        _nonzeroCount = 0;
        _events = 0;
        _eventLimit = limit;

        int mask = bits.Read(3);
        // bit_pos starts at 2^mask and halves each pass; for example, mask 3 gives 8, 4, 2, 1.
        int bit_pos = Wrap(1 << mask);

        _front = ListFront;
        _end = ListFront;
        _list[_end++] = KindG | 4;
        _list[_end++] = KindG | 24;
        _list[_end++] = KindG | 44;
        _list[_end++] = KindQ;

        for (int bit = 0; bit <= mask; bit++)
        {
            // First the values coded in earlier passes, then the new coefficients.
            for (int i = _nonzeroCount, j = 0; j < i; j++)
            {
                if (bits.Bit() != 0)
                {
                    int pos = BinkTables.CoefficientScan[_nonzero[j]];
                    int c = _residue[pos];
                    _residue[pos] = Wrap(c + (c < 0 ? -bit_pos : bit_pos));
                    // Every new value and every refinement counts as one event, and decoding stops
                    // once the block's count is reached.
                    if (Event())
                    {
                        return;
                    }
                }
            }

            if (Walk(ref bits, residue: true, parameter: bit_pos))
            {
                return;
            }

            bit_pos = Wrap(bit_pos >> 1);
        }
    }

    /// <summary>
    /// Whether residue values are kept as they are rather than cut to signed 8 bits.
    /// </summary>
    internal bool UnwrappedResidue { get; set; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int Wrap(int value) => UnwrappedResidue ? value : (sbyte)value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool Event()
    {
        // The check comes before the increment, so with a limit of n the (n+1)th event ends the
        // walk; that event's value has already been stored.
        if (_events == _eventLimit)
        {
            return true;
        }

        _events++;
        return false;
    }

    /// <summary>Walks the shared coefficient list. Returns true when the limit is hit.</summary>
    private bool Walk(ref BinkBits bits, bool residue, int parameter)
    {
        int[] l = _list;
        int i = _front;
        while (i < _end)
        {
            int entry = l[i];
            // Each live entry costs one bit that says whether it has anything in this pass; Empty
            // entries cost no bits.
            if (entry == Empty || bits.Bit() == 0)
            {
                i++;
                continue;
            }

            int pos = entry & 255;
            int kind = entry & ~255;
            switch (kind)
            {
                case KindG:
                    // A G entry turns into an E entry at pos + 4 after coding the quad at pos, so
                    // a later pass can split the remaining 12 places into three quads.
                    l[i] = KindE | (pos + 4);
                    if (Quad(ref bits, pos, residue, parameter))
                    {
                        return true;
                    }

                    break;
                case KindE:
                    // Splitting an E entry appends three Q entries at the end, so the tail must
                    // have room for three more.
                    if (_end + 3 > ListSize)
                    {
                        throw new InvalidDataException("Bink: coefficient list overflow");
                    }

                    l[i] = KindQ | pos;
                    l[_end++] = KindQ | (pos + 4);
                    l[_end++] = KindQ | (pos + 8);
                    l[_end++] = KindQ | (pos + 12);
                    break;
                case KindQ:
                    l[i] = Empty;
                    // Entries are cleared to Empty and i moves past them before decoding, so
                    // entries pushed at the front by Quad are not revisited in the same walk.
                    i++;
                    if (Quad(ref bits, pos, residue, parameter))
                    {
                        return true;
                    }

                    break;
                default:
                    l[i] = Empty;
                    i++;
                    if (NewCoefficient(ref bits, pos, residue, parameter))
                    {
                        return true;
                    }

                    break;
            }
        }

        return false;
    }

    private bool Quad(ref BinkBits bits, int p, bool residue, int parameter)
    {
        for (int i = 0; i < 4; i++)
        {
            if (bits.Bit() == 0)
            {
                if (NewCoefficient(ref bits, p + i, residue, parameter))
                {
                    return true;
                }
            }
            else
            {
                // Quad entries with more to code are pushed ahead of _front and are picked up by
                // the next pass, since each walk starts from _front.
                if (_front == 0)
                {
                    throw new InvalidDataException("Bink: coefficient list overflow");
                }

                _list[--_front] = KindC | (p + i);
            }
        }

        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool NewCoefficient(ref BinkBits bits, int p, bool residue, int parameter)
    {
        if (p > 63)
        {
            throw new InvalidDataException("Bink: coefficient position past 63");
        }

        int pos = BinkTables.CoefficientScan[p];
        if (residue)
        {
            // get_bits1(gb) ? -bit_pos : bit_pos, stored as int8 where it belongs.
            int v = parameter;
            _residue[pos] = Wrap(bits.Bit() == 1 ? -v : v);
            _nonzero[_nonzeroCount++] = (byte)p;
            return Event();
        }

        // (1 << bits) + get_bits(gb, bits), negated on a set sign bit, stored as int16.
        int bit = parameter;
        // For a bit count b, the value is 2^b plus b more bits; for example, b 2 and bits 3 give
        // 7.
        int v2 = (1 << bit) + bits.Read(bit);
        if (bits.Bit() == 1)
        {
            v2 = -v2;
        }

        _coefficients[pos] = (short)v2;
        return false;
    }

    private static int[] BuildTable(Func<int, int> f)
    {
        var t = new int[1 << 8];
        for (int i = 0; i < t.Length; i++)
        {
            t[i] = f(i);
        }

        return t;
    }

    // The blend constants: the fixed-point Y'CbCr-to-RGB matrix. The sign of every
    // negative multiplicand is folded into its table, so the combination is the bare
    // sum of lookups.

    /// <summary>
    /// Blends every pixel into tightly packed RGBA: Y at (x, y), Cb and Cr at (x/2, y/2)
    /// in their own planes.
    /// </summary>
    public void ToRgba(Span<byte> rgba)
    {
        if (rgba.Length < Width * Height * 4)
        {
            throw new ArgumentException("RGBA buffer too small", nameof(rgba));
        }

        Plane pl = _planes[0], pu = _planes[1], pv = _planes[2];
        byte[] y = pl.Previous, u = pu.Previous, v = pv.Previous;

        for (int row = 0; row < Height; row++)
        {
            int yoff = row * pl.Stride;
            int coff = (row >> 1) * pu.Stride;
            int o = row * Width * 4;
            for (int col = 0; col < Width; col++)
            {
                // The tables already carry the sign of each multiplier, so each channel is just
                // the sum of its lookups, clamped to 0..255.
                int luma = LumaTerm[y[yoff + col]];
                int cb = u[coff + (col >> 1)];
                int cr = v[coff + (col >> 1)];

                rgba[o] = Clamp(luma + RedV[cr]);
                rgba[o + 1] = Clamp(luma + GreenU[cb] + GreenV[cr]);
                rgba[o + 2] = Clamp(luma + BlueU[cb]);
                rgba[o + 3] = 255;
                o += 4;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    // ------------------------------------------------------------------

    /// <summary>A picture store: what was just decoded, and the frame behind it.</summary>
    private sealed class Plane
    {
        public readonly int Stride;
        public readonly int PaddedHeight;
        public readonly int Width;
        public readonly int Height;
        public readonly byte[] BlockTypes;
        public byte[] Current;
        public byte[] Previous;

        public Plane(int width, int height)
        {
            Width = width;
            Height = height;

            // alloc_frames pads the width to 8; the decoder pads the height to 8 too,
            // because its last row of blocks still has to be decoded.
            Stride = (width + 7) & ~7;
            PaddedHeight = (height + 7) & ~7;
            Current = new byte[Stride * PaddedHeight];
            Previous = new byte[Stride * PaddedHeight];
            BlockTypes = new byte[(Stride / 8) * (PaddedHeight / 8)];
        }

        public void Swap()
            => (Previous, Current) = (Current, Previous);
    }

    /// <summary>One bundle: its values, the next one, its ring size and its progress.</summary>
    private sealed class Bundle
    {
        public int[] Values = [];
        public int Count;       // how many of the values are valid
        public int Position;
        public int CountWidth;
        public bool Finished;

        /// <summary>
        /// Whether the bundle must be refilled: its values are used up and no zero
        /// count has ended it yet.
        /// </summary>
        public bool NeedsChunk => Position >= Count && !Finished;

        public void Start(int n)
        {
            CountWidth = BinkVideoDecoder.CountWidth(n);
            int size = 1 << CountWidth;
            if (Values.Length < size)
            {
                Values = new int[size];
            }

            Count = Position = 0;
            Finished = false;
        }

        /// <summary>Reads the next chunk's count; a zero count empties the bundle.</summary>
        public bool BeginChunk(ref BinkBits bits, out int count)
        {
            count = bits.Read(CountWidth);
            Position = 0;
            Count = count;
            if (count == 0)
            {
                Finished = true;
            }

            return count != 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Next()
        {
            // A block that runs past its values has consumed more of the stream than
            // the encoder wrote, and everything after it is out of sync.
            if (Position >= Count)
            {
                throw new InvalidDataException("Bink: a block read past its bundle's values");
            }

            return Values[Position++];
        }
    }
}
