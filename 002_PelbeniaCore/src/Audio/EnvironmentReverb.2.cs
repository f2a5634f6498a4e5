using System;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Audio;

/// <summary>One environment preset's reverb values.</summary>
/// <param name="Wet">Mixer volume, the wet send's share.</param>
/// <param name="Predelay">The echo's own delay line.</param>
public readonly record struct ReverbRoom(string Name, float Wet, float Time, float Damping, float Predelay);

/// <summary>
/// The environment reverb: picks the room preset from the area's audio record and computes the effect sends.
/// </summary>
/// <remarks>
/// <para>
/// The room type is the low 8 bits of the area audio record's environment value;
/// type 0 and types past 22 stay disabled.
/// </para>
/// <para>
/// Reverb is on only for the first game, and only when the backend supports sends on samples or streams.
/// </para>
/// </remarks>
public sealed class EnvironmentReverb
{
    /// <summary>The effects-level scale on the wet send.</summary>
    public const float EffectsLevel = 0.6f;

    /// <summary>The room type of an environment value: its low 8 bits, or 0 outside 1-22.</summary>
    public static int RoomTypeOf(int envAudio)
    {
        // Only the low byte of the value counts; higher bits are ignored.
        int type = envAudio & 0xFF;
        // Anything outside 1-22 maps to 0, the disabled entry at Rooms[0], whose wet level is 0.
        return type is >= 1 and <= 22 ? type : 0;
    }

    /// <summary>The 23 environments by room type.</summary>
    public static readonly ReverbRoom[] Rooms =
    [
        new("Generic", 0.000f, 1.493f, 0.500f, 0.011f),
        new("PaddedCell", 0.250f, 0.100f, 0.100f, 0.002f),
        new("Room", 0.417f, 0.400f, 0.666f, 0.003f),
        new("Bathroom", 0.750f, 1.499f, 0.166f, 0.011f),
        new("LivingRoom", 0.208f, 0.478f, 0.100f, 0.004f),
        new("StoneRoom", 0.300f, 2.309f, 0.680f, 0.017f),
        new("Auditorium", 0.403f, 4.279f, 0.500f, 0.030f),
        new("ConcertHall", 0.500f, 3.961f, 0.500f, 0.029f),
        new("Cave", 0.500f, 2.886f, 1.304f, 0.022f),
        new("Arena", 0.361f, 7.284f, 0.332f, 0.030f),
        new("Hangar", 0.500f, 10.000f, 0.300f, 0.030f),
        new("CarpetedHallway", 0.153f, 0.259f, 0.550f, 0.030f),
        new("Hallway", 0.361f, 1.493f, 0.500f, 0.011f),
        new("StoneCorridor", 0.444f, 2.697f, 0.638f, 0.020f),
        new("Alley", 0.250f, 1.752f, 0.776f, 0.011f),
        new("Forest", 0.111f, 3.145f, 0.472f, 0.088f),
        new("City", 0.111f, 2.767f, 0.224f, 0.011f),
        new("Mountains", 0.200f, 0.800f, 0.200f, 0.300f),
        new("Quarry", 0.550f, 3.000f, 0.550f, 0.043f),
        new("Plain", 0.120f, 0.800f, 0.180f, 0.100f),
        new("ParkingLot", 0.208f, 1.652f, 1.500f, 0.012f),
        new("SewerPipe", 0.652f, 2.886f, 0.250f, 0.021f),
        new("Underwater", 1.000f, 1.499f, 0.100f, 0.011f),
    ];

    public EnvironmentReverb(GameKind game, bool nonstreaming, bool streaming)
    {
        Game = game;
        Nonstreaming = nonstreaming;
        Streaming = streaming;
    }

    public GameKind Game { get; }

    /// <summary>Backend supports reverb sends on nonstreamed samples.</summary>
    public bool Nonstreaming { get; }

    /// <summary>Backend supports a reverb send on a streamed source.</summary>
    public bool Streaming { get; }

    public bool Enabled => Game == GameKind.Kotor && (Nonstreaming || Streaming);

    /// <summary>The active room type (1-22); 0 is disabled.</summary>
    public int RoomType { get; private set; }

    public ReverbRoom Room => Rooms[RoomType];

    /// <summary>The preset's send level, or 0 while reverb is disabled.</summary>
    public float RoomWet => Enabled ? Room.Wet : 0f;

    /// <summary>Called whenever the area audio record changes; true if the room type changed.</summary>
    public bool SetEnvAudio(int envAudio)
    {
        // While reverb is disabled the room type stays where it was and nothing is reported.
        if (!Enabled) return false;
        int type = RoomTypeOf(envAudio);
        // An unchanged room type returns false, so callers re-apply the room only on an actual
        // change.
        if (type == RoomType) return false;   // engine writes properties only on real changes
        RoomType = type;
        return true;
    }

    /// <summary>The room type samples see: a change made during a frame lands at <see cref="EndFrame"/>.</summary>
    public int SampleRoomType { get; private set; }

    /// <summary>Per frame - latches the room type for the samples.</summary>
    public void EndFrame() => SampleRoomType = RoomType;

    /// <summary>The nonstreaming send factor for the frame: <see cref="EffectsLevel"/> while a room is active, else 0.</summary>
    public float SampleSendFactor => Enabled && Nonstreaming && SampleRoomType != 0 ? EffectsLevel : 0f;

    /// <summary>One nonstreaming instance's send: the room's wet level, the factor and the instance's
    /// <see cref="SampleVolume"/>, clamped to 0..1.</summary>
    public float SampleSend(float factor, float left, float right) => Math.Clamp(RoomWet * factor * SampleVolume(left, right), 0, 1);

    /// <summary>One input frame as one float: 8-bit samples as (byte - 128) / 128, 16-bit as short / 32768, stereo
    /// frames as the sum of both channels.</summary>
    public static float InputFrame(ReadOnlySpan<byte> bytes, ReadOnlySpan<short> shorts, bool eightBit, int channels, int frame)
    {
        if (eightBit)
        {
            // Stereo frames interleave their channels, so frame n reads elements 2n and 2n+1; the
            // sum of two channels can reach about 2 in magnitude.
            return channels == 1 ? (bytes[frame] - 128) / 128f : (bytes[2 * frame] - 128 + (bytes[2 * frame + 1] - 128)) / 128f;
        }
        return channels == 1 ? shorts[frame] / 32768f : (shorts[2 * frame] + shorts[2 * frame + 1]) / 32768f;
    }

    /// <summary>The streamed source's send: the room's wet level by <see cref="EffectsLevel"/> and the level, clamped
    /// to 0..1.</summary>
    public float StreamSend(float level) => !Enabled || !Streaming
        ? 0f
        : Math.Clamp(RoomWet * EffectsLevel * level, 0, 1);

    /// <summary>The combined volume of the two channel levels: each raised to 1/0.3, summed, and the sum raised
    /// to 0.3; where the right channel adds next to nothing, the left level alone.</summary>
    public static float SampleVolume(float left, float right)
    {
        // Two silent or negative levels give 0, which also keeps the ratio below from dividing
        // zero by zero.
        if (left <= 0 && right <= 0) return 0;
        double l = Math.Pow(Math.Max(left, 0), 1 / 0.3);
        double r = Math.Pow(Math.Max(right, 0), 1 / 0.3);
        // Example: left 0.5 and right 0.5 each raise to about 0.099, the sum about 0.198, and
        // 0.198^0.3 is about 0.62. A right channel adding under 0.01% returns left unchanged.
        return r / (l + r) < 0.0001 ? left : (float)Math.Pow(l + r, 0.3);
    }
}
