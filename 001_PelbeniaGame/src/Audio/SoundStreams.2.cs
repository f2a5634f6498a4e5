using System.Linq;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Audio;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>Wraps a KotOR resource sound as a Godot audio resource: <see cref="AudioStreamWav"/> for
/// PCM files, <see cref="AudioStreamMP3"/> (already supported by the engine) for MP3. One-shot and
/// looping conversions are cached per sound.</summary>
public static class SoundStreams
{
    /// <summary>The engine-side description of a converted sound.</summary>
    public sealed record StreamSource(SoundFile Sound, bool Loop);
    /// <summary>
    /// Keyed weakly on the stream, so a stream dropped elsewhere drops its record too.
    /// </summary>
    private static readonly ConditionalWeakTable<AudioStream, StreamSource> Sources = new();

    /// <summary>How many frames from a loop's start are repeated after its end.</summary>
    private const int LoopTailFrames = 64;

    /// <summary>Maximum duration smoothed for seamless looping; longer MP3s keep Godot's own loop.</summary>
    private const float MaxSmoothedLoopSeconds = 60f;
    /// <summary>Length of the equal-power crossfade that blends the end of a loop into its start.</summary>
    private const float LoopCrossfadeSeconds = 0.02f;

    /// <summary>Whether <see cref="From"/> can convert the sound: 8- or 16-bit PCM, or MP3.</summary>
    public static bool CanMake(SoundFile? sound) =>
        sound is { Encoding: SoundEncoding.Pcm, BitsPerSample: 8 or 16 } or { Encoding: SoundEncoding.Mp3 };

    /// <summary>The converted stream, remembering what it is (<see cref="SourceOf"/>).</summary>
    public static AudioStream? From(SoundFile sound, bool loop = false)
    {
        var stream = Make(sound, loop);
        if (stream is not null) Sources.AddOrUpdate(stream, new(sound, loop));
        return stream;
    }

    /// <summary>The sound and loop flag behind a converted stream, or <c>null</c> for one that
    /// was not converted here.</summary>
    public static StreamSource? SourceOf(AudioStream? stream) =>
        stream is null || !Sources.TryGetValue(stream, out var source) ? null : source;

    /// <summary>Decodes a looping source sound ahead of time when its loop needs it, so the later
    /// conversion does not have to decode on the spot.</summary>
    public static void PrepareLoop(SoundFile sound)
    {
        // Skips sounds whose loop keeps its original encoding, and does not decode twice.
        if (SmoothsLoop(sound) && !Decoded.TryGetValue(sound, out _))
            if (Mp3Decoder.TryDecode(sound.Data) is { } decoded) Decoded.AddOrUpdate(sound, decoded);
    }

    /// <summary>An MP3 no longer than <see cref="MaxSmoothedLoopSeconds"/> is decoded and
    /// re-encoded as PCM when looped, so the replay is gapless.</summary>
    private static bool SmoothsLoop(SoundFile sound) =>
        sound is { Encoding: SoundEncoding.Mp3, Duration: <= MaxSmoothedLoopSeconds };

    /// <summary>The decoded sound a looping stream needs, taken from <see cref="PrepareLoop"/>'s
    /// cache when present and decoded on the spot otherwise. A cached entry is removed once taken,
    /// so no decoded buffer is held longer than needed.</summary>
    private static DecodedAudio? DecodeLoop(SoundFile sound)
    {
        if (Decoded.TryGetValue(sound, out var decoded))
        {
            // Removed once taken, so the decoded buffer lives only as long as the stream built
            // from it.
            Decoded.Remove(sound);
            return decoded;
        }
        // A sound never prepared is decoded here; one that is not a short MP3 yields null and
        // falls back to a plain MP3 stream.
        return SmoothsLoop(sound) ? Mp3Decoder.TryDecode(sound.Data) : null;
    }

    private static AudioStream? Make(SoundFile sound, bool loop) => sound switch
    {
        // 8- and 16-bit PCM go into a WAV stream; other bit depths are not converted.
        { Encoding: SoundEncoding.Pcm, BitsPerSample: 8 or 16 } raw =>
            Wav(raw, loop),
        // A looping MP3 is decoded into a crossfaded PCM loop when it can be.
        { Encoding: SoundEncoding.Mp3 } compressed when loop && DecodeLoop(compressed) is { } decoded =>
            SmoothedLoop(decoded),
        { Encoding: SoundEncoding.Mp3 } mp3 =>
            new AudioStreamMP3 { Data = mp3.Data, Loop = loop },
        _ => null,
    };

    /// <summary>A PCM sound as a WAV stream. A looping one gets its first frames repeated after the
    /// loop end, so the mixer's read past the end finds the audio that follows it.</summary>
    private static AudioStreamWav Wav(SoundFile sound, bool loop)
    {
        // Bytes per frame: 16-bit stereo is 2 × 2 = 4.
        var frameBytes = (sound.BitsPerSample / 8) * sound.Channels;
        // Trailing bytes that do not fill a whole frame are dropped.
        var body = sound.Data.Length / frameBytes;
        var data = sound.Data;
        if (loop)
        {
            // One-shots keep their bytes; a looping sound gets its opening frames appended past the loop end.
            var extra = Math.Min(body, LoopTailFrames) * frameBytes;
            data = new byte[body * frameBytes + extra];
            Array.Copy(sound.Data, data, body * frameBytes);
            Array.Copy(sound.Data, 0, data, body * frameBytes, extra);
        }
        return new()
        {
            // 8-bit WAV data is unsigned while Godot's 8-bit format is signed:
            // flipping the top bit maps the one onto the other.
            Data = sound.BitsPerSample == 8 ? data.Select(b => (byte)(b ^ 0x80)).ToArray() : data,
            Format = sound.BitsPerSample == 8 ? AudioStreamWav.FormatEnum.Format8Bits : AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = sound.SampleRate,
            Stereo = sound.Channels == 2,
            LoopMode = loop ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled,
            LoopEnd = loop ? body : 0,
        };
    }

    /// <summary>A decoded loop as a PCM16 stream: the last frames of the track are crossfaded with
    /// its first ones, the loop begins just after the crossfade and ends with the track, and the
    /// frames after the crossfade are repeated past the loop end.</summary>
    private static AudioStreamWav SmoothedLoop(DecodedAudio decoded)
    {
        var channels = decoded.Channels;
        var frames = decoded.Frames;
        var samples = decoded.Samples;
        // At 44100 Hz the crossfade is 882 frames, but never more than a quarter of the track.
        var cross = Math.Min(frames / 4, (int)(decoded.SampleRate * LoopCrossfadeSeconds));
        // The repeated frames never run past the end of the track.
        var tail = Math.Min(frames - cross, LoopTailFrames);
        // Room for the repeated frames after the loop end.
        var padded = new short[(frames + tail) * channels];
        Array.Copy(samples, padded, frames * channels);
        for (var i = 0; i < cross; i++)
        {
            // The angle runs from 0 at the crossfade's start to 90 degrees at its end, so the two
            // gains trace a quarter circle and their squares always sum to one.
            var angle = (i + 0.5f) / cross * (MathF.PI / 2);
            float fading = MathF.Cos(angle), rising = MathF.Sin(angle);
            for (var ch = 0; ch < channels; ch++)
            {
                // Output is written in place over the track's end; the incoming frames at the
                // start are only read.
                int outgoing = (frames - cross + i) * channels + ch, incoming = i * channels + ch;
                // Clamped because the two summed gains can exceed 1 and overflow a 16-bit sample.
                padded[outgoing] = (short)Math.Clamp(MathF.Round(samples[outgoing] * fading + samples[incoming] * rising),
                    short.MinValue, short.MaxValue);
            }
        }
        // The frames after the crossfade follow the loop end too, where the loop resumes.
        Array.Copy(padded, cross * channels, padded, frames * channels, tail * channels);
        var bytes = new byte[padded.Length * 2];
        // Copies the shorts in platform byte order, which for 16-bit WAV data needs little-endian
        // hosts.
        Buffer.BlockCopy(padded, 0, bytes, 0, bytes.Length);
        return new()
        {
            Data = bytes,
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = decoded.SampleRate,
            Stereo = channels == 2,
            LoopMode = AudioStreamWav.LoopModeEnum.Forward,
            LoopBegin = cross,
            LoopEnd = frames,
        };
    }

    // Prebuilt streams are cheap to reuse: one per sound and flag stands in for the many instances
    // fired by effects and sequences, rather than one per play.
    private static readonly ConditionalWeakTable<SoundFile, DecodedAudio> Decoded = new();
    private static readonly ConditionalWeakTable<SoundFile, AudioStream> OneShots = new();
    private static readonly ConditionalWeakTable<SoundFile, AudioStream> Loops = new();

    /// <summary>The converted sound for one-shot playback, cached after the first call.</summary>
    public static AudioStream? OneShot(SoundFile? sound)
    {
        if (sound is null) return null;
        // Failed conversions are not cached, so a null result is retried on every call.
        if (OneShots.TryGetValue(sound, out var cached)) return cached;
        var stream = From(sound);
        if (stream is null) return null;
        OneShots.AddOrUpdate(sound, stream);
        return stream;
    }

    /// <summary>The converted sound for looped playback, cached after the first call.</summary>
    public static AudioStream? Looping(SoundFile? sound)
    {
        if (sound is null) return null;
        if (Loops.TryGetValue(sound, out var cached)) return cached;
        var stream = From(sound, loop: true);
        if (stream is null) return null;
        Loops.AddOrUpdate(sound, stream);
        return stream;
    }

    /// <summary>A linear gain as decibels, floored at digital silence.</summary>
    public static float Db(float gain) => gain <= 0.0001f ? -80f : Mathf.LinearToDb(gain);
}
