using Pelbenia.Core.Game;
namespace Pelbenia.Core.Audio;
/// <summary>One room of the environmental reverb applied to area sound: its wet level, decay time, damping and predelay.</summary>
public readonly record struct ReverbRoom(string Name, float Wet, float Time, float Damping, float Predelay);

/// <summary>The environmental reverb state: the selected room and the sends that samples and streams feed it.</summary>
public sealed class EnvironmentReverb
{
    /// <summary>
    /// Indexed by room type, so the order is fixed: index 0 is Generic, whose wet level of 0 makes
    /// it the no-reverb fallback, and 1 to 22 are the rooms RoomTypeOf can return.
    /// </summary>
    public static readonly ReverbRoom[] Rooms =
    [
        new("Generic", 0f, 1.493f, 0.5f, 0.011f),
        new("PaddedCell", 0.25f, 0.1f, 0.1f, 0.002f),
        new("Room", 0.417f, 0.4f, 0.666f, 0.003f),
        new("Bathroom", 0.75f, 1.499f, 0.166f, 0.011f),
        new("LivingRoom", 0.208f, 0.478f, 0.1f, 0.004f),
        new("StoneRoom", 0.3f, 2.309f, 0.68f, 0.017f),
        new("Auditorium", 0.403f, 4.279f, 0.5f, 0.03f),
        new("ConcertHall", 0.5f, 3.961f, 0.5f, 0.029f),
        new("Cave", 0.5f, 2.886f, 1.304f, 0.022f),
        new("Arena", 0.361f, 7.284f, 0.332f, 0.03f),
        new("Hangar", 0.5f, 10f, 0.3f, 0.03f),
        new("CarpetedHallway", 0.153f, 0.259f, 0.55f, 0.03f),
        new("Hallway", 0.361f, 1.493f, 0.5f, 0.011f),
        new("StoneCorridor", 0.444f, 2.697f, 0.638f, 0.02f),
        new("Alley", 0.25f, 1.752f, 0.776f, 0.011f),
        new("Forest", 0.111f, 3.145f, 0.472f, 0.088f),
        new("City", 0.111f, 2.767f, 0.224f, 0.011f),
        new("Mountains", 0.200f, 0.8f, 0.2f, 0.3f),
        new("Quarry", 0.550f, 3.000f, 0.55f, 0.043f),
        new("Plain", 0.120f, 0.8f, 0.18f, 0.1f),
        new("ParkingLot", 0.208f, 1.652f, 1.5f, 0.012f),
        new("SewerPipe", 0.652f, 2.886f, 0.25f, 0.021f),
        new("Underwater", 1.000f, 1.499f, 0.100f, 0.011f),
    ];
    /// <summary>The effects level the reverb sends come in at.</summary>
    public const float EffectsLevel = 0.6f;
    /// <summary>
    /// Only the low byte selects the room; 0 and anything above 22 fall back to Generic. For
    /// example 0x105 gives 5, StoneRoom, and 0x1FF gives 0.
    /// </summary>
    public static int RoomTypeOf(int envAudio) { var room = envAudio & 0xFF; return room is < 1 or > 22 ? 0 : room; }

    public static bool Applies(GameKind game) => true;
    public static bool OriginalApplies(GameKind game) => game == GameKind.K1;

    public EnvironmentReverb(GameKind game, bool nonstreaming, bool streaming)
    { Game = game; Nonstreaming = nonstreaming; Streaming = streaming; }

    public GameKind Game { get; }
    public bool Nonstreaming { get; }
    public bool Streaming { get; }
    public bool Enabled => Applies(Game) && (Nonstreaming || Streaming);

    public int RoomType { get; private set; }
    /// <summary>
    /// RoomType only ever comes from RoomTypeOf, so it stays within 0 to 22.
    /// </summary>
    public ReverbRoom Room => Rooms[RoomType];
    /// <summary>The room's wet level, or 0 while the reverb is disabled.</summary>
    public float RoomWet => Enabled ? Room.Wet : 0f;

    /// <summary>Selects a room from an area's <c>AudioEnvironmentFlag</c> and returns whether the room changed.</summary>
    public bool SetEnvAudio(int envAudio)
    {
        // While disabled the room stays where it is and no change is reported.
        if (!Enabled) return false;
        var room = RoomTypeOf(envAudio);
        if (room == RoomType) return false;
        RoomType = room;
        return true;
    }

    /// <summary>The room latched at the end of the last frame (<see cref="EndFrame"/>).</summary>
    public int SampleRoomType { get; private set; }

    /// <summary>
    /// Sample sends read SampleRoomType, so a room set by SetEnvAudio reaches them only after the
    /// next EndFrame.
    /// </summary>
    public void EndFrame() => SampleRoomType = RoomType;

    /// <summary>What a sample sends, known before it is decoded: 0.6 for an enabled non-streaming reverb in a known environmental
    /// room, 0 otherwise.</summary>
    public float SampleSendFactor => Enabled && Nonstreaming && SampleRoomType != 0 ? EffectsLevel : 0f;

    /// <summary>
    /// Mixes one frame down to a single value: 8-bit data is unsigned around 128 and 16-bit is
    /// signed, each scaled to about ±1 per channel. Any channel count other than 1 is read as two
    /// interleaved channels that are summed, not averaged, so stereo can reach ±2. Example: 8-bit
    /// mono 192 gives 0.5.
    /// </summary>
    public static float InputFrame(ReadOnlySpan<byte> bytes, ReadOnlySpan<short> shorts, bool eightBit, int channels, int frame)
    {
        if (eightBit) return (channels == 1 ? bytes[frame] - 128 : bytes[2 * frame] - 128 + (bytes[2 * frame + 1] - 128)) / 128f;
        return (channels == 1 ? shorts[frame] : shorts[2 * frame] + shorts[2 * frame + 1]) / 32768f;
    }

    /// <summary>The room's level times the send factor times the measured level, clamped to the voice's range.</summary>
    public float SampleSend(float factor, float left, float right) =>
        Math.Clamp(RoomWet * factor * SampleVolume(left, right), 0f, 1f);
    /// <summary>The stream's level times the room's level and 0.6, clamped, or 0 when streams are not sent.</summary>
    public float StreamSend(float level) => Enabled && Streaming ? Math.Clamp(RoomWet * EffectsLevel * level, 0f, 1f) : 0f;

    /// <summary>The level measurement: each channel raised to the power 10/3, summed and raised to the power 0.3. When the right
    /// channel carries almost none of that sum, the left channel's level is returned as it is.</summary>
    public static float SampleVolume(float left, float right)
    {
        // Returns before the ratio below could divide 0 by 0.
        if (left <= 0 && right <= 0) return 0;
        var a = Math.Pow(Math.Max(left, 0), 10.0 / 3);
        var b = Math.Pow(Math.Max(right, 0), 10.0 / 3);
        // Since 0.3 is 1/(10/3), one channel alone measures as its own level. Example: 0.5 on both
        // channels measures about 0.616.
        return b / (a + b) < 0.0001 ? left : (float)Math.Pow(a + b, 0.3);
    }
}

/// <summary>The reverb network: a predelay line, a second-order damping low-pass, four Schroeder combs whose decay is solved from
/// the room's time, and two allpasses that give a stereo reverb-only tail.</summary>
public sealed class SchroederReverb
{
    /// <summary>
    /// Comb lengths in milliseconds, turned into frames at the playback rate: 29.7 ms is 1310
    /// frames at 44100 Hz.
    /// </summary>
    private static readonly float[] CombMs = [29.7f, 37.1f, 41.1f, 43.7f];
    private const float Allpass1Ms = 5f;
    private const float Allpass2Ms = 1.7f;
    private const float MaxPredelay = 0.5f;
    /// <summary>The reference rate the damping filter is designed at.</summary>
    internal const double OriginalRate = 44100d;
    /// <summary>The second-order low-pass coefficients for a damping at the playback rate.</summary>
    internal static (double A0, double B1, double B2) LowPass(double damping, int rate)
    {
        // The cutoff is damping × 44100 / 8 Hz whatever the playback rate, so damping 0.5 cuts at
        // about 2756 Hz; the √2 terms give the Butterworth shape.
        var c = 1d / Math.Tan(Math.PI * damping * OriginalRate / 8 / rate);
        var a0 = 1 / (1 + Math.Sqrt(2) * c + c * c);
        return (a0, 2 * (1 - c * c) * a0, (1 - Math.Sqrt(2) * c + c * c) * a0);
    }

    private readonly int _rate;
    private readonly float[] _input;
    private int _write;
    private int _predelay;
    /// <summary>The output latency in frames, taken off the room's predelay.</summary>
    private readonly int _latency;
    private readonly float[] _ap1, _ap2;
    private int _ap1Pos, _ap2Pos;
    private float _a0, _b1, _b2;
    private float _x1, _x2, _y1, _y2;
    private bool _filterOn;
    /// <summary>The wet frames left to produce: set to the full tail when a room with a wet level and a time is selected or when a
    /// call is fed, and drained by the frames each call produces. Frames read while it is zero are silence.</summary>
    private long _armedFrames;
    private long _tailFrames;

    public SchroederReverb(int sampleRate, int outputLatencyFrames = 0)
    {
        _rate = sampleRate;
        // A negative latency counts as none.
        _latency = Math.Max(0, outputLatencyFrames);
        // Holds half a second of predelay plus the current frame, 22051 entries at 44100 Hz; the
        // predelay is clamped to fit.
        _input = new float[(int)Math.Round(sampleRate * MaxPredelay) + 1];
        for (var i = 0; i < 4; i++)
            _combs[i] = new float[Math.Max(1, (int)Math.Round(CombMs[i] * sampleRate / 1000))];
        _ap1 = new float[Math.Max(1, (int)Math.Round(Allpass1Ms * sampleRate / 1000))];
        _ap2 = new float[Math.Max(1, (int)Math.Round(Allpass2Ms * sampleRate / 1000))];
        // Generic has no wet level, so this programs the network without arming a tail; Running
        // stays false until a fed call.
        SetRoom(EnvironmentReverb.Rooms[0]);
    }

    public int SampleRate => _rate;
    public ReverbRoom Room { get; private set; }
    public bool Running => _armedFrames > 0;

    /// <summary>
    /// Field initializers run before the constructor body, so these arrays exist when the
    /// constructor fills the combs and calls SetRoom.
    /// </summary>
    private readonly float[][] _combs = new float[4][];
    private readonly int[] _combPos = new int[4];
    private readonly float[] _combGain = new float[4];

    /// <summary>Programs the network for a room.</summary>
    public void SetRoom(ReverbRoom room)
    {
        Room = room;
        // Each comb decays by 60 dB over the room's time at its own length.
        var time = Math.Max(room.Time, 1e-6f);
        // Gain is 0.001 raised to the comb length over the time: Generic's 1.493 s gives about
        // 0.872 on the 29.7 ms comb. The time floor keeps a zero time from dividing by zero.
        for (var i = 0; i < 4; i++) _combGain[i] = (float)Math.Pow(0.001, CombMs[i] / 1000.0 / time);
        // Predelay in frames less the output latency: Forest's 0.088 s is 3881 frames at 44100 Hz,
        // or 2857 with 1024 frames of latency.
        _predelay = Math.Clamp((int)Math.Round(_rate * room.Predelay) - _latency, 0, _input.Length - 1);
        _filterOn = room.Damping >= 1e-4f;
        if (_filterOn)
        {
            var (a0, b1, b2) = LowPass(room.Damping, _rate);
            _a0 = (float)a0; _b1 = (float)b1; _b2 = (float)b2;
        }
        // The tail runs for the room's time plus its predelay and a tenth of a second.
        _tailFrames = (long)Math.Ceiling((room.Time + room.Predelay + 0.1) * _rate);
        // Generic at 44100 Hz gives ceil(1.604 × 44100) = 70737 frames. Selecting a room without
        // wet level or time leaves a running tail draining from its previous count.
        if (room.Wet > 1e-4f && room.Time > 1e-4f) _armedFrames = _tailFrames;
    }

    /// <summary>Feeds <paramref name="input"/> through the network and writes the tail into <paramref name="left"/> and
    /// <paramref name="right"/>. A fed call re-arms the tail; when the tail has run out the output is cleared and false is
    /// returned.</summary>
    public bool Process(ReadOnlySpan<float> input, Span<float> left, Span<float> right, bool fed)
    {
        var count = input.Length;
        if (fed && Room.Time > 1e-4f) _armedFrames = _tailFrames;
        // The output spans must hold at least as many frames as the input; only that many are
        // cleared or written.
        if (_armedFrames <= 0) { left.Slice(0, count).Clear(); right.Slice(0, count).Clear(); return false; }
        // The whole call is charged up front, so the count can drop below zero on the last block
        // and the tail ends on a block boundary.
        _armedFrames -= count;
        // Locals for the hot path so the fixed-size buffers and the delay positions stay in registers.
        var inBuf = _input; var inLen = inBuf.Length;
        var c1 = _combs[0]; var c2 = _combs[1]; var c3 = _combs[2]; var c4 = _combs[3];
        var g1 = _combGain[0]; var g2 = _combGain[1]; var g3 = _combGain[2]; var g4 = _combGain[3];
        var p1 = _combPos[0]; var p2 = _combPos[1]; var p3 = _combPos[2]; var p4 = _combPos[3];
        var ap1g = Allpass1Gain; var ap2g = Allpass2Gain;
        for (var n = 0; n < count; n++)
        {
            var frame = input[n];
            // Written before the tap is read, so a zero predelay passes the current frame straight
            // through.
            inBuf[_write] = frame;
            // The frame the predelay delayed.
            var tap = _write - _predelay; if (tap < 0) tap += inLen;
            var delayed = inBuf[tap];
            if (++_write == inLen) _write = 0;
            // Damping low-pass on the predelayed input; with no damping it passes unfiltered.
            var filtered = delayed;
            if (_filterOn)
            {
                filtered = _a0 * (delayed + 2 * _x1 + _x2) - _b1 * _y1 - _b2 * _y2;
                _x2 = _x1; _x1 = delayed; _y2 = _y1; _y1 = filtered;
            }
            // The four combs feed straight back; each output is read before this frame rewrites it.
            var o1 = c1[p1]; var o2 = c2[p2]; var o3 = c3[p3]; var o4 = c4[p4];
            c1[p1] = g1 * o1 + filtered;
            c2[p2] = g2 * o2 + filtered;
            c3[p3] = g3 * o3 + filtered;
            c4[p4] = g4 * o4 + filtered;
            if (++p1 == c1.Length) p1 = 0;
            if (++p2 == c2.Length) p2 = 0;
            if (++p3 == c3.Length) p3 = 0;
            if (++p4 == c4.Length) p4 = 0;
            // Two Schroeder allpasses on the summed combs.
            var sum = o1 + o2 + o3 + o4;
            var ap1 = _ap1[_ap1Pos];
            var a1 = ap1g * ap1 + sum;
            _ap1[_ap1Pos] = a1;
            if (++_ap1Pos == _ap1.Length) _ap1Pos = 0;
            var b1 = ap1 - ap1g * a1;
            var ap2 = _ap2[_ap2Pos];
            // Left and right share the first allpass and differ only in how much of it enters the
            // second: 0.25 for left, 0.15 for right.
            var a2 = 0.25f * b1 + ap2g * ap2;
            _ap2[_ap2Pos] = a2;
            if (++_ap2Pos == _ap2.Length) _ap2Pos = 0;
            left[n] = ap2 - ap2g * a2;
            // Right's allpass value is never stored, so the delay line carries only left's state.
            right[n] = ap2 - ap2g * (0.15f * b1 + ap2g * ap2);
        }
        // Comb positions lived in locals during the loop and must be written back here; the
        // allpass positions were updated in place.
        _combPos[0] = p1; _combPos[1] = p2; _combPos[2] = p3; _combPos[3] = p4;
        return true;
    }

    /// <summary>
    /// Both gains come to about 0.70.
    /// </summary>
    private static readonly float Allpass1Gain = (float)Math.Pow(0.001, 0.051624358);
    private static readonly float Allpass2Gain = (float)Math.Pow(0.001, 0.051634067);
}
