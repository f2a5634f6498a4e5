using System;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Audio;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Turns decoded sound bytes into a Godot <see cref="AudioStream"/> the engine can hand around and
/// play: WAV for PCM and for smoothed MP3 loops, MP3 otherwise, with one stream per sound that any
/// number of players can share.
/// </summary>
public static class SoundStreams
{
    /// <summary>
    /// How far a looping stream's tail is pulled back in front of the loop point. One stream plays
    /// on every emitter that shares it, so the wrap is duplicated as audio rather than timed per
    /// player: the frame after the tail is frame <c>LoopBegin</c> again, and a player that wraps a
    /// few blocks late plays them twice instead of going silent.
    /// </summary>
    private const int LoopTailFrames = 64;

    /// <summary>
    /// Loops longer than this are left at the looping codec's own edit. The smoothing decodes the
    /// whole stream and re-encodes it as WAV to wrap it.
    /// </summary>
    private const float MaxSmoothedLoopSeconds = 60f;

    /// <summary>
    /// How long the loop point itself fades: the very end blends into the very start so the edit
    /// between the two has nothing left to blend. Short, because the stretch under it must stay
    /// what the composer wrote.
    /// </summary>
    private const float LoopCrossfadeSeconds = 0.02f;

    /// <summary>
    /// What each stream was built from, held weakly: an entry lives as long as its stream does.
    /// </summary>
    private static readonly ConditionalWeakTable<AudioStream, StreamSource> Sources = new();

    /// <summary>The decoded samples of MP3s prepared for smoothed looping, gone once taken.</summary>
    private static readonly ConditionalWeakTable<SoundFile, DecodedAudio> Decoded = new();

    /// <summary>One shared one-shot stream per sound; see <see cref="OneShot"/>.</summary>
    private static readonly ConditionalWeakTable<SoundFile, AudioStream> OneShots = new();

    /// <summary>The one looping stream per sound; see <see cref="Looping"/>.</summary>
    private static readonly ConditionalWeakTable<SoundFile, AudioStream> Loops = new();

    /// <summary>Whether this build can play the sound at all: MPEG audio, or 8- or 16-bit PCM.</summary>
    public static bool CanMake(SoundFile? sound) =>
        sound != null && (sound.Encoding == SoundEncoding.Mp3 ||
            (sound.Encoding == SoundEncoding.Pcm && sound.BitsPerSample is 8 or 16));

    /// <summary>
    /// The stream for this sound, ready to hand to a player, with what it was built from recorded
    /// for <see cref="SourceOf"/>.
    /// </summary>
    public static AudioStream? From(SoundFile? sound, bool loop = false)
    {
        var stream = Make(sound, loop);
        if (stream != null)
        {
            // The stream was just made here, so AddOrUpdate only guards against a stale entry.
            // Make returns null for a null sound, so sound is non-null here.
            Sources.AddOrUpdate(stream, new StreamSource(sound!, loop));
        }
        return stream;
    }

    /// <summary>What a stream was built from, so a later request for the same one can be answered from it.</summary>
    public static StreamSource? SourceOf(AudioStream? stream) =>
        stream != null && Sources.TryGetValue(stream, out var source) ? source : null;

    /// <summary>
    /// Decodes the sound once for smoothed looping, so the MP3 decode can be done off the main
    /// thread before playback needs it; a plain sound, an over-long one, or one the decoder can't
    /// read is simply left as it is.
    /// </summary>
    public static void PrepareLoop(SoundFile? sound)
    {
        // Only the first decode is stored. A failed decode stores nothing, so DecodeLoop tries
        // again when the stream is built.
        if (SmoothsLoop(sound) && !Decoded.TryGetValue(sound!, out _) && Mp3Decoder.TryDecode(sound!.Data) is { } decoded)
        {
            Decoded.AddOrUpdate(sound, decoded);
        }
    }

    /// <summary>
    /// An MP3 loop no longer than <see cref="MaxSmoothedLoopSeconds"/> is smoothed; any other plays
    /// the file's own looping stream.
    /// </summary>
    private static bool SmoothsLoop(SoundFile? sound) =>
        sound != null && sound.Encoding == SoundEncoding.Mp3 && sound.Duration <= MaxSmoothedLoopSeconds;

    /// <summary>Takes the decoded samples a prepared loop left, decoding them here if it never was prepared.</summary>
    private static DecodedAudio? DecodeLoop(SoundFile sound)
    {
        if (Decoded.TryGetValue(sound, out var decoded))
        {
            // Taken out once used, so the decoded samples do not outlive the stream built from
            // them. A later rebuild decodes again.
            Decoded.Remove(sound);
            return decoded;
        }
        return SmoothsLoop(sound) ? Mp3Decoder.TryDecode(sound.Data) : null;
    }

    private static AudioStream? Make(SoundFile? sound, bool loop)
    {
        switch (sound)
        {
            case { Encoding: SoundEncoding.Pcm, BitsPerSample: 8 or 16 }:
                // Worked number: 16-bit stereo is 2 bytes * 2 channels = 4 bytes per frame. A
                // 10-byte buffer gives 2 frames, and the 2 trailing bytes never form a frame.
                int bytesPerFrame = sound.BitsPerSample / 8 * sound.Channels;
                int frames = sound.Data.Length / bytesPerFrame;
                var pcm = sound.Data;
                if (loop)
                {
                    // Tail = the opening frames, laid after the end the loop point actually names.
                    int tail = Math.Min(frames, LoopTailFrames) * bytesPerFrame;
                    pcm = new byte[frames * bytesPerFrame + tail];
                    Array.Copy(sound.Data, pcm, frames * bytesPerFrame);
                    Array.Copy(sound.Data, 0, pcm, frames * bytesPerFrame, tail);
                }
                return new AudioStreamWav
                {
                    // 8-bit WAV samples are unsigned; Godot wants them signed.
                    Data = sound.BitsPerSample == 8 ? AsWavUnsigned(pcm) : pcm,
                    Format = sound.BitsPerSample == 8 ? AudioStreamWav.FormatEnum.Format8Bits : AudioStreamWav.FormatEnum.Format16Bits,
                    MixRate = sound.SampleRate,
                    Stereo = sound.Channels == 2,
                    LoopMode = loop ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled,
                    LoopEnd = loop ? frames : 0,
                };
            case { Encoding: SoundEncoding.Mp3 }:
                // A loop that is over-long or undecodable falls back to the MP3 stream's own
                // looping.
                if (loop && DecodeLoop(sound) is { } decoded)
                {
                    return SmoothedLoop(decoded);
                }
                return new AudioStreamMP3 { Data = sound.Data, Loop = loop };
            default:
                return null;
        }
    }

    /// <summary>
    /// The same loop re-encoded as 16-bit WAV with its loop edge cross-faded, so the wrap carries
    /// no step.
    /// </summary>
    private static AudioStreamWav SmoothedLoop(DecodedAudio decoded)
    {
        int channels = decoded.Channels;
        int frames = decoded.Frames;
        var source = decoded.Samples;
        // At 44100 Hz the fade is 882 frames. It is capped at a quarter of the sound, so a
        // 2000-frame sound fades over 500 frames. Below 4 frames the fade is 0, the blend loop
        // never runs, and the division inside it is never reached.
        int fade = Math.Min(frames / 4, (int)(decoded.SampleRate * LoopCrossfadeSeconds));
        // fade + tail never exceeds frames, so the copy of the tail starting at frame `fade` stays
        // inside the original samples.
        int tail = Math.Min(frames - fade, LoopTailFrames);

        var wav = new short[(frames + tail) * channels];
        // The blend below reads the head from `source`, not `wav`, so it always mixes in untouched
        // samples.
        Array.Copy(source, wav, frames * channels);

        // The closing `fade` frames cross-fade from the file's end into its opening `fade` frames,
        // so the last frame runs on into frame `fade`, where the loop begins again, with no step.
        for (int i = 0; i < fade; i++)
        {
            // The angle is sampled at half-frame centres, and cos² + sin² = 1 keeps the blend at
            // equal power. Neither gain is exactly 0 or 1 at the ends.
            float angle = (i + 0.5f) / fade * (MathF.PI / 2f);
            float intoTail = MathF.Cos(angle), intoHead = MathF.Sin(angle);
            for (int channel = 0; channel < channels; channel++)
            {
                int tailIndex = (frames - fade + i) * channels + channel;
                // Two scaled samples can sum past the short range. For example, 30000·0.707 +
                // 30000·0.707 ≈ 42426, which clamps to 32767.
                wav[tailIndex] = (short)Math.Clamp(MathF.Round(source[tailIndex] * intoTail + source[i * channels + channel] * intoHead), short.MinValue, short.MaxValue);
            }
        }

        // The tail repeats what follows the loop's start, laid past the loop end for a player
        // that wraps late.
        Array.Copy(wav, fade * channels, wav, frames * channels, tail * channels);

        var bytes = new byte[wav.Length * sizeof(short)];
        Buffer.BlockCopy(wav, 0, bytes, 0, bytes.Length);
        return new AudioStreamWav
        {
            Data = bytes, Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = decoded.SampleRate,
            Stereo = channels == 2, LoopMode = AudioStreamWav.LoopModeEnum.Forward,
            // The blended stretch at the tail already carries the head up to the loop's start.
            LoopBegin = fade, LoopEnd = frames,
        };
    }

    /// <summary>
    /// The shared one-shot stream for a sound, built once and handed to every player of it rather
    /// than parsing the bytes again for each play. Held weakly, so a sound nothing plays any more
    /// can be collected.
    /// </summary>
    public static AudioStream? OneShot(SoundFile? sound)
    {
        if (sound == null)
        {
            return null;
        }
        if (OneShots.TryGetValue(sound, out var cached))
        {
            return cached;
        }

        var stream = From(sound);
        if (stream == null)
        {
            return null;
        }
        OneShots.AddOrUpdate(sound, stream);
        return stream;
    }

    /// <summary>
    /// The shared looping stream for a sound, built once and handed to every player that loops it.
    /// Held weakly, like <see cref="OneShot"/>.
    /// </summary>
    public static AudioStream? Looping(SoundFile? sound)
    {
        if (sound == null)
        {
            return null;
        }
        if (Loops.TryGetValue(sound, out var cached))
        {
            return cached;
        }

        var stream = From(sound, loop: true);
        if (stream == null)
        {
            return null;
        }
        Loops.AddOrUpdate(sound, stream);
        return stream;
    }

    /// <summary>
    /// Linear game gain to dB for Godot's bus and player settings; a gain of about zero maps to a
    /// -80 dB floor rather than to negative infinity.
    /// </summary>
    public static float Db(float gain) =>
        gain <= 0.0001f ? -80f : Mathf.LinearToDb(gain);

    /// <summary>
    /// Works on a copy, so the sound's own bytes stay unsigned for any later build.
    /// </summary>
    private static byte[] AsWavUnsigned(byte[] data)
    {
        var c = new byte[data.Length];
        Array.Copy(data, c, data.Length);
        for (int i = 0; i < c.Length; i++)
        {
            // Flipping the top bit moves the unsigned midpoint to zero: 128 becomes 0, 255 becomes
            // 127, and 0 becomes 128, which reads as -128 signed.
            c[i] = (byte)(c[i] ^ 128);
        }
        return c;
    }

    /// <summary>
    /// What a stream was built from: the sound and whether it loops. Kept in <see cref="Sources"/>
    /// and read back through <see cref="SourceOf"/>.
    /// </summary>
    public sealed record StreamSource(SoundFile Sound, bool Loop);
}
