/*
 * Delays mono input in a predelay ring, passes it through an optional second-order low-pass, then
 * four parallel feedback combs and two allpasses in series, and writes two differently weighted
 * taps of the last allpass as left and right. SetRoom sets the gains, the predelay, the filter and
 * the tail length from a room. Process counts down an armed tail and outputs silence once the tail
 * is spent.
 */
using System;
namespace Pelbenia.Core.Audio
{
    public sealed class SchroederReverb
    {
        /// <summary>
        /// Comb lengths in milliseconds; at 44100 Hz, 29.7 ms rounds to 1310 samples.
        /// </summary>
        private static readonly float[] CombMs = { 29.7f, 37.1f, 41.1f, 43.7f };
        private const float Allpass1Ms = 5.0f, Allpass2Ms = 1.7f;
        private const float MaxPredelay = 0.5f;
        private static readonly float Allpass1Gain = (float)Math.Pow(0.001, 0.051624358);
        private static readonly float Allpass2Gain = (float)Math.Pow(0.001, 0.051634067);
        private readonly int _rate;
        private readonly float[][] _combs = new float[4][];
        private readonly int[] _combPos = new int[4];
        private readonly float[] _combGain = new float[4];
        private readonly float[] _input;
        private readonly float[] _ap1, _ap2;
        private int _write, _predelay, _ap1Pos, _ap2Pos;
        private readonly int _latency;
        private float _a0, _b1, _b2, _x1, _x2, _y1, _y2;
        private bool _filterOn;
        private long _armedFrames, _tailFrames;
        public SchroederReverb(int sampleRate, int outputLatencyFrames = 0)
        {
            _rate = sampleRate;
            _latency = Math.Max(0, outputLatencyFrames);
            // Half a second plus one slot, so the longest predelay, capacity minus one, still
            // reads a sample written earlier; 22051 slots at 44100 Hz.
            _input = new float[(int)Math.Round(sampleRate * MaxPredelay) + 1];
            for (var i = 0; i < 4; i++) _combs[i] = new float[Math.Max(1, (int)Math.Round(CombMs[i] * sampleRate / 1000f))];
            _ap1 = new float[Math.Max(1, (int)Math.Round(Allpass1Ms * sampleRate / 1000f))];
            _ap2 = new float[Math.Max(1, (int)Math.Round(Allpass2Ms * sampleRate / 1000f))];
            SetRoom(EnvironmentReverb.Rooms[0]);
        }
        public int SampleRate => _rate;
        /// <summary>The most recently applied engine room.</summary>
        public ReverbRoom Room { get; private set; }
        public bool Running => _armedFrames > 0;
        public void SetRoom(ReverbRoom room)
        {
            Room = room;
            var time = Math.Max(room.Time, 1e-6f);
            // Feedback gain 0.001^(delay/time) makes a comb fall 60 dB over the room time; 29.7 ms
            // with 1.5 s gives about 0.872. Time is floored so a zero time cannot divide by zero.
            for (var i = 0; i < 4; i++) _combGain[i] = (float)Math.Pow(0.001, (CombMs[i] / 1000.0) / time);
            // Output latency is taken off the room predelay; 0.1 s at 44100 Hz with 512 frames of
            // latency gives 3898, clamped to the ring.
            _predelay = Math.Clamp((int)Math.Round(_rate * room.Predelay) - _latency, 0, _input.Length - 1);
            // A damping below 0.0001 bypasses the filter, and its history is frozen until the
            // filter is on again.
            _filterOn = room.Damping >= 0.0001f;
            if (_filterOn)
            {
                var w = 1.0 / Math.Tan(room.Damping * Math.PI / 8.0);
                var n = 1.0 / (1.0 + Math.Sqrt(2.0) * w + w * w);
                _a0 = (float)n; _b1 = (float)(2.0 * (1.0 - w * w) * n); _b2 = (float)((1.0 - Math.Sqrt(2.0) * w + w * w) * n);
            }
            // The tail spans room time plus predelay plus 0.1 s; 1.5 s and 0.1 s at 44100 Hz give
            // 74970 frames.
            _tailFrames = (long)Math.Ceiling((room.Time + room.Predelay + 0.1) * _rate);
            if (room.Wet > 0.0001f && room.Time > 0.0001f) _armedFrames = _tailFrames;
        }
        /// <summary>
        /// left and right must hold at least as many frames as input.
        /// </summary>
        public bool Process(ReadOnlySpan<float> input, Span<float> left, Span<float> right, bool fed)
        {
            var frames = input.Length;
            // Fed input restarts the tail countdown, so the reverb keeps running for a full tail
            // after the last fed block.
            if (fed && Room.Time > 0.0001f) _armedFrames = _tailFrames;
            // While idle the buffers keep their contents and positions.
            if (_armedFrames <= 0) { left.Slice(0, frames).Clear(); right.Slice(0, frames).Clear(); return false; }
            _armedFrames -= frames;
            var inline = _input;
            var capacity = inline.Length;
            var c0 = _combs[0]; var c1 = _combs[1]; var c2 = _combs[2]; var c3 = _combs[3];
            var g0 = _combGain[0]; var g1 = _combGain[1]; var g2 = _combGain[2]; var g3 = _combGain[3];
            var p0 = _combPos[0]; var p1 = _combPos[1]; var p2 = _combPos[2]; var p3 = _combPos[3];
            var ag1 = Allpass1Gain; var ag2 = Allpass2Gain;
            for (var i = 0; i < frames; i++)
            {
                inline[_write] = input[i];
                // The write goes in first, so a predelay of 0 reads back the sample just written.
                var r = _write - _predelay;
                if (r < 0) r += capacity;
                var x = inline[r];
                if (++_write == capacity) _write = 0;
                // With the filter off the combs receive the predelayed input unfiltered.
                float fx = x;
                if (_filterOn) { fx = _a0 * (x + 2 * _x1 + _x2) - _b1 * _y1 - _b2 * _y2; _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = fx; }
                var s0 = c0[p0]; var s1 = c1[p1]; var s2 = c2[p2]; var s3 = c3[p3];
                // Each comb outputs its oldest sample and stores it with feedback plus the new
                // input.
                c0[p0] = g0 * s0 + fx; c1[p1] = g1 * s1 + fx; c2[p2] = g2 * s2 + fx; c3[p3] = g3 * s3 + fx;
                if (++p0 == c0.Length) p0 = 0;
                if (++p1 == c1.Length) p1 = 0;
                if (++p2 == c2.Length) p2 = 0;
                if (++p3 == c3.Length) p3 = 0;
                var m = s0 + s1 + s2 + s3;
                var d1 = _ap1[_ap1Pos];
                var b1 = ag1 * d1 + m;
                _ap1[_ap1Pos] = b1;
                if (++_ap1Pos == _ap1.Length) _ap1Pos = 0;
                var e = d1 - ag1 * b1;
                var d2 = _ap2[_ap2Pos];
                // The 0.25 weight scales the first allpass output as it enters the second.
                var b2 = 0.25f * e + ag2 * d2;
                _ap2[_ap2Pos] = b2;
                if (++_ap2Pos == _ap2.Length) _ap2Pos = 0;
                left[i] = d2 - ag2 * b2;
                // The right channel recomputes the tap with a 0.15 weight without storing it,
                // which gives a second, decorrelated channel from the same buffer.
                right[i] = d2 - ag2 * (0.15f * e + ag2 * d2);
            }
            // Positions were kept in locals for the loop and must be written back, or the next
            // block would restart at the old positions.
            _combPos[0] = p0; _combPos[1] = p1; _combPos[2] = p2; _combPos[3] = p3;
            return true;
        }
    }
}
