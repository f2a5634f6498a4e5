using System;
using System.Collections.Generic;
using System.IO;
using NLayer;

namespace Pelbenia.Game.Audio;

/// <summary>An MP3 decoded whole to interleaved 16-bit samples.</summary>
public sealed record DecodedAudio(short[] Samples, int Channels, int SampleRate)
{
    /// <summary>Frames, a sample per channel each.</summary>
    public int Frames => Samples.Length / Math.Max(1, Channels);
}

/// <summary>Decodes MP3 bytes to PCM for the loops <see cref="SoundStreams"/> smooths and the reverb's input.</summary>
public static class Mp3Decoder
{
    /// <summary>The decoded samples, or null when the bytes don't decode.</summary>
    public static DecodedAudio? TryDecode(byte[] data)
    {
        try
        {
            using var file = new MpegFile(new MemoryStream(data, false));
            var samples = new List<short>();
            var buffer = new float[4096];
            int read;
            while ((read = file.ReadSamples(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < read; i++)
                    samples.Add((short)Math.Clamp(MathF.Round(buffer[i] * 32767f), short.MinValue, short.MaxValue));
            return samples.Count > 0 && file.Channels > 0 ? new DecodedAudio(samples.ToArray(), file.Channels, file.SampleRate) : null;
        }
        catch (Exception)
        {
            // A truncated or foreign stream reads as undecodable, and the caller plays the MP3 as it is.
            return null;
        }
    }
}
