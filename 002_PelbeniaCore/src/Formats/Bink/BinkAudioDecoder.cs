using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Numerics;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// Decodes Bink audio of the DCT variant into interleaved 16-bit samples. A packet decodes to frames of a
/// transform length each, adjacent frames crossfaded over an overlap of 1/16 of the transform length.
/// </summary>
public sealed class BinkAudioDecoder
{
    /// <summary>The previous frame's overlapped value was clamped.</summary>
    public const byte BlendedClampedTail = 1 << 0;
    /// <summary>This frame's overlapped value was clamped.</summary>
    public const byte BlendedClampedValue = 1 << 1;

    /// <summary>Float29's exponent multiplier: 2^(e-23).</summary>
    private static readonly double[] FloatExponents = Enumerable.Range(0, 24).Select(e => Math.ScaleB(1.0, e - 23)).ToArray();

    private readonly int[] _edges;
    private readonly float[] _bandQuantisers;
    private readonly float[] _coefficients;
    private readonly double[] _re, _im;
    private readonly double[] _preCos, _preSin;
    private readonly double[] _rootCos, _rootSin;
    private readonly int[] _bitReverse;
    private readonly int[] _frame;                   // a frame's L values of every channel, interleaved
    private readonly bool[] _frameClamped;
    private readonly int[] _tail;                    // the previous frame's last overlap values of all channels
    private readonly bool[] _tailClamped;
    private readonly int _overlapShift;

    /// <summary>Samples per second per channel.</summary>
    public int SampleRate { get; }
    public int Channels { get; }
    /// <summary>Transform length L.</summary>
    public int TransformLength { get; }
    /// <summary>Overlap in samples per channel.</summary>
    public int OverlapLength { get; }
    /// <summary>Output scale, 2/√L.</summary>
    public float Scale { get; }
    /// <summary>Band edges in transform bins: band i covers <c>BandEdges[i]</c>..<c>BandEdges[i + 1]</c>.</summary>
    public ReadOnlySpan<int> BandEdges => _edges;
    public int Bands { get; }
    /// <summary>New samples per channel a frame yields.</summary>
    public int FrameSamples => TransformLength - OverlapLength;
    /// <summary>A frame's new values across all channels.</summary>
    public int FrameValues => FrameSamples * Channels;

    private bool _first = true;

    /// <summary>
    /// Sets up a decoder for a track's audio; only the 16-bit DCT variant is supported.
    /// </summary>
    public BinkAudioDecoder(BinkAudioTrack track)
    {
        int flags = track.Flags;
        // Bit 0x1000 must be set and 0x8000 clear for the DCT variant.
        if ((flags & 0x1000) == 0 || (flags & 0x8000) != 0)
            throw new InvalidDataException($"Bink audio: flags 0x{flags:x4} aren't the DCT variant (only DCT is supported)");
        // Bit 0x4000 set means 16-bit samples.
        if ((flags & 0x4000) == 0)
            throw new InvalidDataException($"Bink audio: flags 0x{flags:x4}: 8-bit audio isn't supported");
        int rate = track.SampleRate;
        if (rate <= 0)
            throw new InvalidDataException($"Bink audio: sample rate {rate}");

        SampleRate = rate;
        Channels = track.Stereo ? 2 : 1;
        // The transform length grows with the rate: 48000 Hz gives 2048, 32000 Hz gives 1024,
        // 11025 Hz gives 512.
        int length = TransformLength = TransformLengthFor(rate);
        int half = length / 2;
        // The overlap is L/16, e.g. 128 samples for L = 2048, so each frame yields 1920 new
        // samples per channel.
        OverlapLength = length / 16;
        Scale = (float)(2d / Math.Sqrt(length));
        _edges = BandEdgesFor(rate, length);
        Bands = _edges.Length - 1;
        // Equal adjacent edges would leave a band with no bins, so such rates are refused here.
        for (int b = 0; b < Bands; b++)
            if (_edges[b] >= _edges[b + 1])
                throw new InvalidDataException($"Bink audio: sample rate {rate} gives equal band edges (unsupported)");

        _bandQuantisers = new float[Bands];
        _coefficients = new float[length];
        _re = new double[length];
        _im = new double[length];
        _preCos = new double[length];
        _preSin = new double[length];
        for (int n = 0; n < length; n++)
            (_preCos[n], _preSin[n]) = PortableTrig.CosSinPi(n, 2 * (long)length);
        _rootCos = new double[half];
        _rootSin = new double[half];
        for (int k = 0; k < half; k++)
            (_rootCos[k], _rootSin[k]) = PortableTrig.CosSinPi(2 * (long)k, length);
        int log2 = BitOperations.Log2((uint)length);
        _bitReverse = new int[length];
        for (int n = 0; n < length; n++)
        {
            int reversed = 0;
            for (int bit = 0; bit < log2; bit++)
                reversed |= ((n >> bit) & 1) << (log2 - 1 - bit);
            _bitReverse[n] = reversed;
        }
        int overlapValues = OverlapLength * Channels;
        // Overlap values (L/16 times 1 or 2 channels) are a power of two, so the crossfade's
        // divide becomes this shift, e.g. 256 values shift by 8.
        _overlapShift = BitOperations.Log2((uint)overlapValues);
        _frame = new int[length * Channels];
        _frameClamped = new bool[length * Channels];
        _tail = new int[overlapValues];
        _tailClamped = new bool[overlapValues];
    }

    public static int TransformLengthFor(int sampleRate)
        => sampleRate >= 44100 ? 2048 : sampleRate >= 22050 ? 1024 : 512;

    /// <summary>Band edges for the critical frequencies below half the sample rate, scaled to transform bins, at least 1.</summary>
    public static int[] BandEdgesFor(int sampleRate, int transformLength)
    {
        int[] hz = BinkTables.AudioCriticalFrequencies;
        // Half the rate rounded up, e.g. 22050 for 44100 Hz and 11025 for 22050 Hz.
        uint half = (uint)(sampleRate + 1) / 2;
        int count = hz.Length;
        for (int i = 0; i < hz.Length; i++)
            if (half <= (uint)hz[i])
            {
                // Only frequencies strictly below half the rate become edges; the last edge is
                // always L/2.
                count = i;
                break;
            }
        int[] edges = new int[count + 1];
        for (int i = 0; i < count; i++)
            edges[i] = Math.Max(1, (int)((uint)(hz[i] * (transformLength / 2)) / half));
        edges[count] = transformLength / 2;
        return edges;
    }

    /// <summary>A packet's first dword is the byte count its samples decode into; this gives the number of 16-bit values, or 0 without a count.</summary>
    public static int PacketValues(ReadOnlySpan<byte> packet)
        => packet.Length >= 4 ? (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(packet) / 2u, int.MaxValue) : 0;

    /// <summary>Starts a track over: the first decoded frame then comes straight out.</summary>
    public void Reset()
    {
        // With no previous tail, the next frame's overlap is written without crossfading.
        _first = true;
        Array.Clear(_tail);
        Array.Clear(_tailClamped);
    }

    /// <summary>
    /// Decodes one packet into output (channels interleaved), flags the same size on demand; returns the number of values written, 0 for an empty packet.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> packet, Span<short> output, Span<byte> flags = default)
    {
        if (packet.Length == 0)
            return 0;
        if (packet.Length < 4)
            throw new InvalidDataException($"Bink audio: a packet of {packet.Length} bytes has no sample count");
        uint outputBytes = BinaryPrimitives.ReadUInt32LittleEndian(packet);
        // The byte count must cover whole 2-byte samples for every channel, e.g. a stereo packet
        // needs a multiple of 4.
        if (outputBytes % (uint)(2 * Channels) != 0)
            throw new InvalidDataException($"Bink audio: {outputBytes} output bytes isn't a whole number of {Channels}-channel 16-bit samples");
        if (outputBytes / 2 > (uint)output.Length)
            throw new ArgumentException($"the packet yields {outputBytes / 2} values, the output holds {output.Length}", nameof(output));
        if (flags.Length != 0 && flags.Length < (int)(outputBytes / 2))
            throw new ArgumentException("the flags must be as long as the output", nameof(flags));

        int valueCount = (int)(outputBytes / 2);
        ReadOnlySpan<byte> data = packet[4..];
        int position = 0;       // In dwords

        int done = 0;
        while (done < valueCount)
        {
            // Every frame starts on a dword boundary, counted in whole dwords after the 4-byte
            // count.
            if (position * 4 >= data.Length)
                throw new InvalidDataException($"Bink audio: the packet's data ends after {done} of {valueCount} values");
            BinkBits bits = new(data[(position * 4)..]);
            DecodeFrame(ref bits);
            if (bits.Overrun)
                throw new InvalidDataException("Bink audio: a frame reads past the packet's data");
            // A frame's bits are rounded up to a dword, so the next frame starts aligned.
            position += bits.WordsUsed;
            // The last frame may be cut short to the packet's value count, but it is still fully
            // decoded so its tail carries over.
            int count = Math.Min(FrameValues, valueCount - done);
            Span<byte> frameFlags = flags.IsEmpty ? default : flags.Slice(done, count);
            Blend(output.Slice(done, count), frameFlags);
            done += count;
        }
        // The frames must use the packet's data exactly; leftover dwords are refused.
        if (position * 4 != data.Length)
            throw new InvalidDataException($"Bink audio: the last frame ends at byte {position * 4} of the packet's {data.Length}");
        return done;
    }

    private void DecodeFrame(ref BinkBits bits)
    {
        int length = TransformLength;
        float[] spectrum = _coefficients;
        byte[] runs = BinkTables.AudioRuns;
        float[] quantisers = BinkTables.AudioQuantisers;

        // The two leading bits of each frame are skipped.
        bits.Skip(2);
        for (int ch = 0; ch < Channels; ch++)
        {
            spectrum[0] = ReadFloat29(ref bits);
            spectrum[1] = ReadFloat29(ref bits);
            for (int b = 0; b < Bands; b++)
                _bandQuantisers[b] = quantisers[bits.Read(8)];
            int index = 2, band = 0;
            float quantiser = 0;
            while (index < length)
            {
                // A run is 8 coefficients, or 8 times a table value when the flag bit is set,
                // measured from the current index and cut at L.
                int width = bits.Bit() == 0 ? index + 8 : index + 8 * runs[bits.Read(4)];
                if (width > length)
                    width = length;
                int bitsCount = bits.Read(4);
                if (bitsCount == 0)
                {
                    // A zero run – the quantiser still advances band by band.
                    Array.Clear(spectrum, index, width - index);
                    index = width;
                    // Band edges are in bins of L/2, hence doubled to match coefficient indices.
                    while (2 * _edges[band] < index)
                        quantiser = _bandQuantisers[band++];
                    continue;
                }
                while (index < width)
                {
                    // The quantiser changes only when the index lands exactly on a band start.
                    if (index == 2 * _edges[band])
                        quantiser = _bandQuantisers[band++];
                    int v = bits.Read(bitsCount);
                    // The sign bit is read only for nonzero values.
                    if (v != 0 && bits.Bit() == 1)
                        v = -v;
                    spectrum[index] = v * quantiser;
                    index++;
                }
            }

            InverseDct();
            Output(ch);
        }
    }

    /// <summary>
    /// get_float: 5 bits of exponent, 23 bits of unsigned mantissa, a sign bit – the mantissa is
    /// scaled by <see cref="FloatExponents"/>' 2^(e-23).
    /// </summary>
    internal static float ReadFloat29(ref BinkBits bits)
        => Float29(bits.Read(29));

    /// <summary>One of <c>get_float</c>'s readings, off a BinkBits.Read(29).</summary>
    internal static float Float29(int raw)
    {
        int exponent = raw & 31;
        int mantissa = (raw >> 5) & 0x7fffff;
        // A 5-bit exponent can reach 31; beyond 23 the value is zero, with only the sign left.
        float value = exponent < 24 ? (float)(mantissa * FloatExponents[exponent]) : 0f;  // exponents above 23 decode to zero
        return (raw & (1 << 28)) != 0 ? -value : value;
    }

    /// <summary>Turns the coefficients into L real values in <see cref="_re"/> through a complex FFT.</summary>
    private void InverseDct()
    {
        int length = TransformLength;
        float[] spectrum = _coefficients;
        double[] re = _re, im = _im;
        // Each input pairs coefficient n with its mirror L-n and is stored at its bit-reversed
        // slot, so the butterflies below yield natural order.
        for (int n = 0; n < length; n++)
        {
            double x = spectrum[n];
            double y = n == 0 ? 0 : spectrum[length - n];
            int at = _bitReverse[n];
            re[at] = x * _preCos[n] + y * _preSin[n];
            im[at] = x * _preSin[n] - y * _preCos[n];
        }
        for (int size = 2; size <= length; size <<= 1)
        {
            int halfSize = size >> 1;
            int step = length / size;
            for (int start = 0; start < length; start += size)
            {
                for (int k = 0, root = 0; k < halfSize; k++, root += step)
                {
                    double wr = _rootCos[root], wi = _rootSin[root];
                    int top = start + k, bottom = top + halfSize;
                    double tr = re[bottom] * wr - im[bottom] * wi;
                    double ti = re[bottom] * wi + im[bottom] * wr;
                    re[bottom] = re[top] - tr;
                    im[bottom] = im[top] - ti;
                    re[top] += tr;
                    im[top] += ti;
                }
            }
        }
        // The DC term is added back at every output, halved with the rest.
        double dc = spectrum[0];
        for (int n = 0; n < length / 2; n++)
        {
            // Even outputs take the FFT from the front and odd outputs from the back; im serves as
            // scratch so re is not overwritten while it is read.
            im[2 * n] = (re[n] + dc) * 0.5;
            im[2 * n + 1] = (re[length - 1 - n] + dc) * 0.5;
        }
        Array.Copy(im, re, length);
    }

    /// <summary>Scales, rounds and clamps a channel's transform output into the frame.</summary>
    private void Output(int channel)
    {
        int length = TransformLength;
        int channels = Channels;
        double scale = Scale;
        for (int n = 0, at = channel; n < length; n++, at += channels)
        {
            // Rounding goes through float first, then to even, e.g. 2.5 gives 2.
            double value = Math.Round((float)_re[n] * scale, MidpointRounding.ToEven);
            int sample = (int)Math.Clamp(value, -32768d, 32767d);
            _frame[at] = sample;
            // True when rounding exceeded the 16-bit range and was clamped.
            _frameClamped[at] = value != sample;
        }
    }

    /// <summary>Crossfades the frame's start with the previous frame's tail, keeps the new tail and writes the frame's values.</summary>
    private void Blend(Span<short> output, Span<byte> flags)
    {
        int overlapValues = OverlapLength * Channels;
        int frameLength = TransformLength * Channels;
        int[] frame = _frame;
        if (!_first)
        {
            // A linear ramp: at i = 0 the tail is used whole, and weights sum to the overlap
            // count, e.g. with 256 values at i = 64 it is (tail·192 + value·64) >> 8.
            for (int i = 0; i < overlapValues; i++)
                frame[i] = (_tail[i] * (overlapValues - i) + frame[i] * i) >> _overlapShift;
        }
        if (!flags.IsEmpty)
        {
            // Flags past the overlap are left zero.
            flags.Clear();
            if (!_first)
            {
                int flagged = Math.Min(overlapValues, flags.Length);
                for (int i = 0; i < flagged; i++)
                    flags[i] = (byte)((_tailClamped[i] ? BlendedClampedTail : 0) | (_frameClamped[i] ? BlendedClampedValue : 0));
            }
        }
        // The last overlap values of the full frame, after blending, become the next tail even
        // when the output was cut short.
        Array.Copy(frame, frameLength - overlapValues, _tail, 0, overlapValues);
        Array.Copy(_frameClamped, frameLength - overlapValues, _tailClamped, 0, overlapValues);
        _first = false;
        for (int i = 0; i < output.Length; i++)
            output[i] = (short)frame[i];
    }

    internal ReadOnlySpan<float> Coefficients => _coefficients;

    /// <summary>Runs the inverse transform on the given coefficients and copies its L values to result.</summary>
    internal void Transform(ReadOnlySpan<float> coefficients, Span<double> result)
    {
        coefficients.CopyTo(_coefficients);
        InverseDct();
        _re.AsSpan(0, TransformLength).CopyTo(result);
    }

    /// <summary>The crossfade of one value at position i of an overlap of m values.</summary>
    internal static int BlendValue(int tail, int value, int i, int m)
        => (tail * (m - i) + value * i) >> BitOperations.Log2((uint)m);
}
