/*
 * Covers the audio readers. SoundFile.Read is fed PCM WAVE, MPEG audio inside a WAVE and bare MPEG
 * audio, plus data it must refuse. LipFile.Read reads lip tracks with and without keys.
 * BinkAudioDecoder.BandEdgesFor is checked for one rate and frame size. The Wave and Mp3Frames
 * helpers build these inputs byte by byte, so each header field is set on purpose.
 */
using System.Buffers.Binary;
using System.Text;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Bink;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class AudioFileTests
{
    /// <summary>A RIFF WAVE: "fmt " with the tag, channels, rate and bits, then "data".</summary>
    private static byte[] Wave(int tag, int channels, int rate, int bits, byte[] samples, byte[]? before = null)
    {
        // Bytes in before go ahead of "RIFF", so the reader must find the header past a leading
        // block.
        var wave = new List<byte>(before ?? []);
        void Add(string text) => wave.AddRange(Encoding.ASCII.GetBytes(text));
        void U32(int value) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); wave.AddRange(b); }
        void U16(int value) { wave.Add((byte)value); wave.Add((byte)(value >> 8)); }
        // 36 is 4 for "WAVE", 24 for the fmt chunk and 8 for the data chunk header.
        Add("RIFF"); U32(36 + samples.Length); Add("WAVE");
        // Byte rate and block align come from the others: 22050 Hz stereo 16-bit gives 88200 and
        // 4.
        Add("fmt "); U32(16); U16(tag); U16(channels); U32(rate); U32(rate * channels * bits / 8); U16(channels * bits / 8); U16(bits);
        Add("data"); U32(samples.Length); wave.AddRange(samples);
        return wave.ToArray();
    }

    /// <summary>MPEG-1 layer III frames at 128 kbit/s and 44100 Hz, mono: 417 bytes and 1152 samples each.</summary>
    private static byte[] Mp3Frames(int count)
    {
        // Each frame starts with the same four header bytes; the rest of the frame stays zero.
        var frames = new byte[417 * count];
        for (int i = 0; i < count; i++)
        {
            frames[i * 417] = 0xFF;
            frames[i * 417 + 1] = 0xFB;
            frames[i * 417 + 2] = 0x90;
            frames[i * 417 + 3] = 0xC0;
        }
        return frames;
    }

    [Fact]
    public void ReadsPcmWaveEvenAfterALeadingBlock()
    {
        // 22050 × 4 bytes is 22050 stereo 16-bit frames, one second at 22050 Hz.
        var sound = SoundFile.Read(Wave(1, 2, 22050, 16, new byte[22050 * 4], before: new byte[470]));

        Assert.Equal(SoundEncoding.Pcm, sound.Encoding);
        Assert.Equal(2, sound.Channels);
        Assert.Equal(22050, sound.SampleRate);
        Assert.Equal(16, sound.BitsPerSample);
        Assert.Equal(22050 * 4, sound.Data.Length);
        Assert.Equal(1f, sound.Duration, 3);
    }

    [Fact]
    public void TimesMpegAudioByItsFrames()
    {
        // This tag with bits 0 wraps MPEG frames; duration is 10 × 1152 / 44100, about 0.261 s.
        var wrapped = SoundFile.Read(Wave(0x55, 1, 44100, 0, Mp3Frames(10)));
        // A tag header sits before the bare frames and the reader must step over it.
        byte[] tag = [(byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0];
        var bare = SoundFile.Read([.. tag, .. Mp3Frames(5)]);

        Assert.Equal(SoundEncoding.Mp3, wrapped.Encoding);
        Assert.Equal(10 * 1152 / 44100f, wrapped.Duration, 4);
        Assert.Equal(SoundEncoding.Mp3, bare.Encoding);
        // With no WAVE header, channels and rate come from the frame header.
        Assert.Equal(1, bare.Channels);
        Assert.Equal(44100, bare.SampleRate);
        Assert.Equal(5 * 1152 / 44100f, bare.Duration, 4);
    }

    [Fact]
    public void RefusesWhatItCannotPlay()
    {
        // Refused: a 4-bit format with tag 0x11, a header cut off after "fmt ", and all-zero data.
        Assert.Throws<InvalidDataException>(() => SoundFile.Read(Wave(0x11, 1, 22050, 4, new byte[64])));
        Assert.Throws<InvalidDataException>(() => SoundFile.Read(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt ")));
        Assert.Throws<InvalidDataException>(() => SoundFile.Read(new byte[100]));
    }

    [Fact]
    public void ReadsALipTrack()
    {
        // The layout is an 8-byte magic, a float length at 8, a key count at 12, then 5-byte keys
        // from 16 (float time, then one byte). Key 1 starts at 21, with its byte at 25.
        var data = new byte[16 + 2 * 5];
        Encoding.ASCII.GetBytes("LIP V1.0").CopyTo(data, 0);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(8), 1.5f);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), 2);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(21), 0.75f);
        data[25] = 7;

        var lip = LipFile.Read(data);

        Assert.Equal(1.5f, lip.Length);
        Assert.Equal(new LipKey(0.75f, 7), lip.Keys[1]);
        Assert.True(lip.IsUsable);
        // One byte short of the last key is refused.
        Assert.Throws<InvalidDataException>(() => LipFile.Read(data[..^1]));
    }

    [Fact]
    public void ALipTrackWithoutKeysIsNotUsable()
    {
        // A header with a key count of zero gives a track that is not usable.
        var data = new byte[16];
        Encoding.ASCII.GetBytes("LIP V1.0").CopyTo(data, 0);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(8), 2f);

        Assert.False(LipFile.Read(data).IsUsable);
    }

    [Fact]
    public void BinkAudioBandsEndBelowHalfTheRate()
    {
        int[] edges = BinkAudioDecoder.BandEdgesFor(22050, 1024);

        // 11025 Hz is half the rate: the critical frequencies up to 9500 Hz make 22 edges, then L/2.
        Assert.Equal(23, edges.Length);
        Assert.Equal(4, edges[0]);
        // 441 is 9500 × 1024 / 22050 (about 441.2) rounded down, and 512 is 1024 / 2.
        Assert.Equal(441, edges[21]);
        Assert.Equal(512, edges[^1]);
    }
}
