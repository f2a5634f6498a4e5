using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// A movie's decoded output as hashes rather than samples (bink.md 7, "Built: stage 4"): the video planes' rows and the audio values, in
/// order, folded into 64-bit chains that are marked every <see cref="Every"/> frames and after the last one. The Movies sweep compares
/// these marks against stored expectations instead of comparing the samples themselves.
/// </summary>
public sealed record BinkDigest(string Movie, int Frames, int Width, int Height, int Channels, int SampleRate, long AudioValues, ulong[] Video, ulong[] Audio)
{
    private const ulong K1 = 0x9E3779B185EBCA87, K2 = 0xC2B2AE3D27D4EB4F, Seed = 2870177450012600261;

    /// <summary>Frames between marks: each chain's hash is recorded every this many frames, and after the last frame.</summary>
    public const int Every = 128;

    /// <summary>
    /// The multiply comes before the XOR, so this is h ^ (word * K2). The rotate and the multiply
    /// by K1 then spread every input bit through the state. The stored files hold results of this
    /// exact step, so changing the constants or the order invalidates every expectation.
    /// </summary>
    private static ulong Step(ulong h, ulong word) => BitOperations.RotateLeft(h ^ word * K2, 31) * K1;

    /// <summary>The digest of what the decoder read out of the source: the video planes' rows and the audio values, in order.</summary>
    public static BinkDigest Compute(string path)
    {
        using var file = BinkFile.Open(path);
        var video = new BinkVideoDecoder(file.Width, file.Height);
        var audio = file.AudioTracks.Count > 0 ? new BinkAudioDecoder(file.AudioTracks[0]) : null;
        var packets = new Range[file.AudioTracks.Count];
        // Keep at least 16 bytes so that a movie whose largest frame is empty still gets a usable
        // buffer. ReadFrame may replace this buffer through ref.
        var frame = new byte[Math.Max(file.LargestFrameSize, 16)];
        var pcm = new short[64 * 1024];
        var digest = new Builder();
        for (var n = 0; n < file.FrameCount; n++)
        {
            var read = file.ReadFrame(n, ref frame);
            var payload = frame.AsSpan(0, read);
            var videoPacket = BinkFile.VideoPacket(payload, packets.Length, packets);
            if (audio is not null)
            {
                var track = packets[0];
                // Only the first audio track is decoded and hashed. Packets for the other tracks
                // are still split out so that the video packet is located correctly.
                var packet = payload[track];
                var values = BinkAudioDecoder.PacketValues(packet);
                if (pcm.Length < values) pcm = new short[values];
                // The buffer grows here whenever a packet needs more values than it holds, and it
                // never shrinks. Only the values the decoder reports are hashed.
                var decoded = audio.Decode(packet, pcm, default);
                digest.AddAudio(pcm.AsSpan(0, decoded));
            }
            // Audio is added before video inside each frame, but the two go into separate chains,
            // so swapping these calls would not change any hash.
            video.Decode(videoPacket);
            digest.AddVideo(video);
            digest.EndFrame();
        }
        var (videoHashes, audioHashes) = digest.Finish();
        return new(Path.GetFileNameWithoutExtension(path), file.FrameCount, file.Width, file.Height, audio?.Channels ?? 0, audio?.SampleRate ?? 0,
                   digest.AudioValues, videoHashes, audioHashes);
    }

    /// <summary>How this digest first differs from a stored one: the shape, else the first window whose video or audio hash differs; null when they agree.</summary>
    public string? FirstDifference(BinkDigest expected)
    {
        // The shape is compared first, so a change in frame count or audio length is reported as
        // that change and not as a hash difference.
        if ((Frames, Width, Height, Channels, SampleRate, AudioValues) != (expected.Frames, expected.Width, expected.Height, expected.Channels, expected.SampleRate, expected.AudioValues))
            return $"{Frames} frames {Width}x{Height}, {Channels} ch {SampleRate} Hz, {AudioValues} values; " +
                   $"stored {expected.Frames} frames {expected.Width}x{expected.Height}, {expected.Channels} ch {expected.SampleRate} Hz, {expected.AudioValues} values";
        return Window(Video, expected.Video, "video") ?? Window(Audio, expected.Audio, "audio");

        string? Window(ulong[] mine, ulong[] stored, string what)
        {
            // If one chain is longer than the other, its first extra window counts as a
            // difference. The shape check above has already caught a different frame count.
            for (var w = 0; w < Math.Max(mine.Length, stored.Length); w++)
                if (w >= mine.Length || w >= stored.Length || mine[w] != stored[w])
                    return $"{what} first differs in frames {w * Every}-{Math.Min((w + 1) * Every, Frames) - 1}";
            return null;
        }
    }

    /// <summary>The expectation file's representation: the name, the shape with the sample count, then both chains in full.</summary>
    public string ToLine() => string.Create(CultureInfo.InvariantCulture,
        $"{Movie} {Frames} {Width}x{Height} {Channels} {SampleRate} {AudioValues} video:{Hex(Video)} audio:{Hex(Audio)}");

    private static string Hex(ulong[] hashes) => string.Join(',', hashes.Select(h => h.ToString("x16", CultureInfo.InvariantCulture)));

    public static BinkDigest Parse(string line)
    {
        // An empty list after "video:" or "audio:" parses to no marks, not to one empty entry.
        static ulong[] Hashes(string s) => s.Length == 0 ? [] : s.Split(',').Select(m => ulong.Parse(m, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
        var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // There must be exactly eight space-separated fields, and the last two need their
        // prefixes, so a movie name containing a space is rejected.
        if (fields.Length != 8 || !fields[6].StartsWith("video:", StringComparison.Ordinal) || !fields[7].StartsWith("audio:", StringComparison.Ordinal))
            throw new InvalidDataException("movie digest line: " + line);
        var size = fields[2].Split('x');
        return new(fields[0],
                   int.Parse(fields[1], CultureInfo.InvariantCulture), int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1], CultureInfo.InvariantCulture),
                   int.Parse(fields[3], CultureInfo.InvariantCulture), int.Parse(fields[4], CultureInfo.InvariantCulture), long.Parse(fields[5], CultureInfo.InvariantCulture),
                   Hashes(fields[6][6..]), Hashes(fields[7][6..]));
    }

    /// <summary>The file: sections of movie digests, case-insensitive; blank lines and '#' comments ignored.</summary>
    public static Dictionary<string, Dictionary<string, BinkDigest>> ReadFile(string path)
    {
        var sections = new Dictionary<string, Dictionary<string, BinkDigest>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, BinkDigest>? section = null;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
                sections[line[1..^1]] = section = new(StringComparer.OrdinalIgnoreCase);
            else
            {
                var digest = Parse(line);
                (section ?? throw new InvalidDataException("movie digest before a section: " + line))[digest.Movie] = digest;
            }
        }
        return sections;
    }

    /// <summary>Rewrites one section of an expectation file from the decoder's output, the other sections kept and the header comment
    /// written anew (<c>bikdigests</c> in <c>Pelbenia.Inspect</c> is the command-line form).</summary>
    public static void WriteSection(string path, string section, IEnumerable<BinkDigest> digests)
    {
        // Every other section is read back and written out again. Existing comments are lost,
        // because only the header below is written.
        var sections = File.Exists(path) ? ReadFile(path) : new(StringComparer.OrdinalIgnoreCase);
        sections[section] = digests.ToDictionary(d => d.Movie, StringComparer.OrdinalIgnoreCase);
        var text = new System.Text.StringBuilder();
        text.Append("# Pelbenia's Bink decoders' output for every movie of both games, as hashes (docs/research/bink.md 7 \"Built: stage 4\").\n");
        text.Append("# Checked by the Movies sweep (InstallSweepTests Movies); rewritten by `Pelbenia.Inspect bikdigests <install> <this file>`\n");
        text.Append("# when the decoder changes on purpose. No game data: hashes only. Per movie: name, frames, size, channels, rate,\n");
        text.Append($"# 16-bit audio values, then the video and audio hash chains read every {Every} frames and after the last.\n");
        foreach (var (name, movies) in sections.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
        {
            text.Append('\n').Append('[').Append(name).Append("]\n");
            foreach (var digest in movies.Values.OrderBy(d => d.Movie, StringComparer.OrdinalIgnoreCase))
                text.Append(digest.ToLine()).Append('\n');
        }
        File.WriteAllText(path, text.ToString());
    }

    /// <summary>The two chains, one frame at a time.</summary>
    public sealed class Builder
    {
        private ulong _video = Seed, _audio = Seed;
        private int _frames;
        private readonly List<ulong> _videoMarks = [];
        private readonly List<ulong> _audioMarks = [];

        public long AudioValues { get; private set; }

        /// <summary>The three planes' rows, in order.</summary>
        public void AddVideo(BinkVideoDecoder video)
        {
            for (var p = 0; p < 3; p++)
            {
                var plane = video.GetPlane(p);
                for (var y = 0; y < plane.Height; y++)
                    _video = AddBytes(_video, plane.Row(y));
            }
        }

        public void AddAudio(ReadOnlySpan<short> values)
        {
            var n = 0;
            // Four 16-bit values go into each 64-bit word, lowest index in the low bits. Each
            // value is cast to ushort first, so a negative sample fills only its own 16 bits and
            // never sign-extends into the next one's.
            for (; n + 4 <= values.Length; n += 4)
                _audio = Step(_audio, (ushort)values[n] | (ulong)(ushort)values[n + 1] << 16 | (ulong)(ushort)values[n + 2] << 32 | (ulong)(ushort)values[n + 3] << 48);
            for (; n < values.Length; n++)
                _audio = Step(_audio, (ushort)values[n] | 1UL << 63);   // the tail, one value per word with the top bit set
            AudioValues += values.Length;
        }

        public void EndFrame() { if (++_frames % Every == 0) Mark(); }

        private void Mark() { _videoMarks.Add(_video); _audioMarks.Add(_audio); }

        public (ulong[] Video, ulong[] Audio) Finish()
        {
            // For 300 frames the marks come after frames 128 and 256 and then after 300, giving
            // three marks. For 256 frames EndFrame has already marked the last frame, so no extra
            // mark is added.
            if (_frames % Every != 0 || _frames == 0) Mark();   // the final partial window; an empty movie still gets its one mark
            return (_videoMarks.ToArray(), _audioMarks.ToArray());
        }

        private static ulong AddBytes(ulong h, ReadOnlySpan<byte> bytes)
        {
            var n = 0;
            for (; n + 8 <= bytes.Length; n += 8) h = Step(h, BinaryPrimitives.ReadUInt64LittleEndian(bytes[n..]));
            // The tail bytes work the same way: one byte per word with bit 63 set, so rows whose
            // lengths differ but whose bytes match still give different hashes.
            for (; n < bytes.Length; n++) h = Step(h, bytes[n] | 1UL << 63);
            return h;
        }
    }
}

public readonly record struct BinkAudioTrack(int Id, int Channels, int SampleRate, int Flags)
{
    public bool Stereo => (Flags & 0x2000) != 0;
    public bool Dct => (Flags & 0x1000) != 0;
}
