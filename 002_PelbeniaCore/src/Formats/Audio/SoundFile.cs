using System.Buffers.Binary;

namespace Pelbenia.Core.Formats.Audio;

/// <summary>
/// A sound as the game stores it: a RIFF WAVE holding PCM samples or an MPEG audio stream, or a
/// bare MP3. <see cref="Data"/> is the PCM samples, or the MPEG stream as stored.
/// </summary>
public sealed class SoundFile
{
    /// <summary>WAVE format tags.</summary>
    private const int PcmTag = 1, MpegLayer3Tag = 0x55;

    /// <summary>How far into the bytes a RIFF header is looked for; some files carry a block of other bytes first.</summary>
    private const int RiffSearch = 1024;

    public required SoundEncoding Encoding { get; init; }
    public required int Channels { get; init; }
    public required int SampleRate { get; init; }
    /// <summary>Bits per PCM sample; what the WAVE header says for MPEG audio, 0 for a bare MP3.</summary>
    public int BitsPerSample { get; init; }
    public required byte[] Data { get; init; }
    /// <summary>The play length in seconds.</summary>
    public float Duration { get; init; }
    /// <summary>The resource name the sound was read under; empty for a sound read from bare bytes.</summary>
    public string Name { get; set; } = "";

    public static SoundFile Read(byte[] data)
    {
        for (int i = 0; i + 12 <= data.Length && i < RiffSearch; i++)
        {
            if (data[i] == 'R' && System.Text.Encoding.ASCII.GetString(data, i, 4) == "RIFF" && System.Text.Encoding.ASCII.GetString(data, i + 8, 4) == "WAVE")
            {
                return ReadWave(data, i + 12);
            }
        }
        var (channels, rate, duration) = MpegStream(data);
        return new SoundFile { Encoding = SoundEncoding.Mp3, Channels = channels, SampleRate = rate, Data = data, Duration = duration };
    }

    /// <summary>The chunks after a "RIFF....WAVE" header: "fmt " then "data".</summary>
    private static SoundFile ReadWave(byte[] data, int pos)
    {
        int tag = -1, channels = 0, rate = 0, bits = 0;
        while (pos + 8 <= data.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4));
            pos += 8;
            if (id == "fmt " && size >= 16 && pos + 16 <= data.Length)
            {
                tag = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 2));
                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 14));
            }
            else if (id == "data")
            {
                if (tag < 0) throw new InvalidDataException("WAVE data comes before its format.");
                // A size past the end of the file is cut to what the file holds.
                var samples = data.AsSpan(pos, (int)Math.Min(size, data.Length - pos)).ToArray();
                if (tag == MpegLayer3Tag)
                {
                    var (_, _, duration) = MpegStream(samples);
                    return new SoundFile { Encoding = SoundEncoding.Mp3, Channels = channels, SampleRate = rate, BitsPerSample = bits, Data = samples, Duration = duration };
                }
                if (tag != PcmTag) throw new InvalidDataException($"WAVE format tag 0x{tag:x} is not supported.");
                if (channels == 0 || rate == 0 || bits == 0) throw new InvalidDataException("WAVE format has no channels, rate or sample size.");
                int frameBytes = channels * ((bits + 7) / 8);
                return new SoundFile
                {
                    Encoding = SoundEncoding.Pcm, Channels = channels, SampleRate = rate, BitsPerSample = bits, Data = samples,
                    Duration = (float)(samples.Length / frameBytes) / rate,
                };
            }
            // Chunks are padded to an even size.
            pos += (int)Math.Min(size + (size & 1), data.Length - pos);
        }
        throw new InvalidDataException("WAVE has no data chunk.");
    }

    /// <summary>
    /// Channels, sample rate and length of an MPEG layer III stream, from its frame headers; an
    /// ID3v2 tag in front is skipped.
    /// </summary>
    private static (int Channels, int Rate, float Duration) MpegStream(byte[] data)
    {
        int pos = 0;
        if (data.Length >= 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
        {
            // The tag size is four 7-bit bytes; a footer adds 10 more.
            pos = 10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]) + ((data[5] & 0x10) != 0 ? 10 : 0);
        }
        // The stream starts at the first frame header.
        while (pos + 4 <= data.Length && Frame(data, pos).Length == 0) pos++;
        var first = Frame(data, pos);
        if (first.Length == 0) throw new InvalidDataException("No MPEG audio frame found.");
        long samples = 0;
        for (var frame = first; frame.Length > 0; frame = Frame(data, pos))
        {
            samples += frame.Samples;
            pos += frame.Length;
        }
        return (first.Channels, first.Rate, (float)samples / first.Rate);
    }

    private static readonly int[] Mpeg1Bitrates = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Bitrates = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
    private static readonly int[] Mpeg1Rates = [44100, 48000, 32000];

    /// <summary>The layer III frame whose header stands at <paramref name="pos"/>; Length 0 where none does.</summary>
    private static (int Length, int Samples, int Channels, int Rate) Frame(byte[] data, int pos)
    {
        if (pos + 4 > data.Length || data[pos] != 0xFF || (data[pos + 1] & 0xE0) != 0xE0) return default;
        int version = (data[pos + 1] >> 3) & 3; // 3: MPEG 1, 2: MPEG 2, 0: MPEG 2.5
        int layer = (data[pos + 1] >> 1) & 3;   // 1: layer III
        int bitrateIndex = data[pos + 2] >> 4, rateIndex = (data[pos + 2] >> 2) & 3;
        if (version == 1 || layer != 1 || bitrateIndex is 0 or 15 || rateIndex == 3) return default;
        bool mpeg1 = version == 3;
        int rate = Mpeg1Rates[rateIndex] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
        int bitrate = (mpeg1 ? Mpeg1Bitrates : Mpeg2Bitrates)[bitrateIndex] * 1000;
        int padding = (data[pos + 2] >> 1) & 1;
        int length = (mpeg1 ? 144 : 72) * bitrate / rate + padding;
        int channels = (data[pos + 3] >> 6) == 3 ? 1 : 2;
        return (length, mpeg1 ? 1152 : 576, channels, rate);
    }
}
