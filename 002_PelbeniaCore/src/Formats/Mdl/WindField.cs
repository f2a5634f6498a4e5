using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// The world's air: a 16x16 table of random gust strengths, swapped every
/// <see cref="GustPeriod"/> seconds and blended between the old and new tables,
/// plus short-lived emitters that push things away from their centre.
/// </summary>
public sealed class WindField
{
    /// <summary>1 whisper, 2 breeze; any other power is calm, <c>Base == Vector3.Zero</c>.</summary>
    public WindField(int power, uint seed = 1)
    {
        _random = new CrtRandom(seed);

        // A breeze buffets over a yaw spread of 150 degrees and a pitch spread of 5,
        // a whisper over 100 and 3.
        if (power is 1 or 2)
        {
            Base = Vector3.Normalize(new Vector3(1, 1, 0)) * power;
            YawSpread = (power == 1 ? 100 : 150) * MathF.PI / 180;
            PitchSpread = (power == 1 ? 3 : 5) * MathF.PI / 180;
        }

        Generate(_previous, _random);
        Generate(_next, _random);
        UpdateGrassGusts();
    }

    /// <summary>The whole-world push, before it is rotated by a gust.</summary>
    public Vector3 Base { get; }

    /// <summary>The yaw range a gust turns the push through, in radians.</summary>
    public float YawSpread { get; }

    /// <summary>The pitch range a gust turns the push through, in radians.</summary>
    public float PitchSpread { get; }

    /// <summary>No steady push and no emitter.</summary>
    public bool IsCalm => Base == Vector3.Zero && _sources.Count == 0;

    /// <summary>
    /// Fills the table in five passes, adding a random 0..0.5, 0..0.25, 0..0.125,
    /// 0..0.062 and 0..0.031 to squares of 16, 8, 4, 2 and 1 cells.
    /// </summary>
    public static void Generate(float[] table, CrtRandom random)
    {
        Array.Clear(table);
        ReadOnlySpan<int> sizes = [500, 250, 125, 62, 31];
        // Each pass halves the square size, from 16 down to 1, in step with the five maxima.
        for (int pass = 0, size = Size; pass < sizes.Length; pass++, size /= 2)
        {
            for (int y = 0; y < Size; y += size)
            {
                for (int x = 0; x < Size; x += size)
                {
                    // The values are in thousandths, so the five passes together stay below about
                    // 0.968.
                    float value = random.Next() % sizes[pass] * 1e-3f;
                    for (int i = y; i < y + size; i++)
                        for (int j = x; j < x + size; j++)
                            table[i * Size + j] += value;
                }
            }
        }
    }

    public const float GustPeriod = 2f;

    public const int ThrottleCount = 50;

    public const int ThrottleStride = 6;

    private const int Size = 16;
    private const float Tau = MathF.Tau;

    /// <summary>The gust period rounded to whole frames at 30 frames a second.</summary>
    public static readonly float GustSwap = EmitterClock.FramesToPass(GustPeriod) * (1f / 30f);

    // The sin/cos tables have 32 steps around the circle.
    private static readonly float[] CosTable = [.. Enumerable.Range(0, 32).Select(k => MathF.Cos(k * Tau / 32))];
    private static readonly float[] SinTable = [.. Enumerable.Range(0, 32).Select(k => MathF.Sin(k * Tau / 32))];

    /// <summary>The cosine of <paramref name="angle"/> rounded to one of 32 steps.</summary>
    public static float Cos32(float angle) => CosTable[Step32(angle)];

    /// <summary>The sine of <paramref name="angle"/> rounded to one of 32 steps.</summary>
    public static float Sin32(float angle) => SinTable[Step32(angle)];

    /// <summary>Which of the table's 32 steps <paramref name="angle"/> is: nearest, ties to even.</summary>
    private static int Step32(float angle)
        => (int)MathF.Round(angle * 32f / Tau, MidpointRounding.ToEven) & 31;

    public const float PlayerStrength = 2.5f;

    public const float PlayerRadius = 1.2f;

    private readonly CrtRandom _random;
    private float[] _previous = new float[Size * Size];
    private float[] _next = new float[Size * Size];
    private float _timer;
    private float _frameDt = 1f / 30f;
    private readonly Vector3[] _grassGusts = new Vector3[16];

    private readonly List<Source> _sources = [];

    /// <summary>Advances the gust blend, swapping in a fresh table each period, and ages the emitters.</summary>
    public void Tick(float dt)
    {
        dt = Math.Max(dt, 0);
        _frameDt = dt;
        _timer += dt;
        // The loop catches up when one tick spans more than a period, and the small tolerance
        // stops a float drift from skipping a swap.
        while (_timer >= GustSwap - 1e-6f)
        {
            (_previous, _next) = (_next, _previous);
            Generate(_next, _random);
            // The timer never goes negative, so delta in Displacement stays at or above zero.
            _timer = Math.Max(0, _timer - GustSwap);
        }

        // Walking backwards lets RemoveAt drop an expired source without skipping the next one.
        for (int i = _sources.Count - 1; i >= 0; i--)
        {
            var source = _sources[i];
            // A source is removed on the tick after its window is used up, so its last weight
            // still applies for one frame.
            if (source.Covered >= source.Window - 1e-6f)
            {
                _sources.RemoveAt(i);
            }
            else
            {
                Cover(ref source, dt);
                _sources[i] = source;
            }
        }
        UpdateGrassGusts();
    }

    // The weight a source pushes with this frame: the part of its window the frame covers.
    private static void Cover(ref Source source, float dt)
    {
        // Only the uncovered remainder of the window counts, so the last frame of a source pushes
        // less when it overruns.
        float covered = Math.Clamp(source.Window - source.Covered, 0f, dt);
        // At 30 frames a second a full 1/30 s frame with rate 1 gives weight 1.
        source.Weight = 30 * covered * source.Rate;
        source.Covered += dt;
    }

    /// <summary>Adds an emitter lasting <paramref name="life"/> seconds; a negative life lasts one frame.</summary>
    public void AddSource(Vector3 centre, float radius, float life, float strength = 1)
        => Add(centre, radius, life, strength, 1);

    private void Add(Vector3 centre, float radius, float life, float strength, float rate)
    {
        int lifeFrames = life < 0 ? 1 : EmitterClock.FramesToPass(life);
        var source = new Source { Centre = centre, Radius = radius, Strength = strength,
            Window = lifeFrames * (1f / 30f), Rate = rate };
        // A new source is weighted against the previous frame's dt, so it pushes at once rather
        // than a tick later.
        Cover(ref source, _frameDt);                       // the weight it pushes with this frame
        _sources.Add(source);
    }

    /// <summary>The player's own emitter, lasting longer the further the player moved this frame.</summary>
    public void AddPlayerSource(Vector3 feet, float moved, float dt)
    {
        // Movement is scaled to a 30-frames-a-second frame before capping, so the same speed gives
        // the same life at any frame rate.
        float life = dt > 0 ? PlayerLife(moved * (1f / 30f) / dt) : PlayerLife(moved);
        Add(feet, PlayerRadius, life, PlayerStrength, dt > 0 ? 30 * dt : 1);
    }

    public static float PlayerLife(float moved) => Math.Min(moved, 1f);

    public int SourceCount => _sources.Count;

    /// <summary>The displacement the wind gives a point over <paramref name="dt"/>.</summary>
    public Vector3 Displacement(Vector3 p, float dt) => Displacement(p, dt, Sources(p));

    /// <summary>The push the emitters give a point. Zero without a source.</summary>
    public Vector3 SourcesAt(Vector3 p) => _sources.Count == 0 ? Vector3.Zero : Sources(p);

    /// <param name="sources">The push the emitters give, added before the gust rotation.</param>
    public Vector3 Displacement(Vector3 p, float dt, Vector3 sources)
    {
        if (Base == Vector3.Zero && sources == Vector3.Zero) return Vector3.Zero;

        // The table is indexed with X and Y swapped, so a gust reads cell [ox, oy] for x and cell
        // [oy, ox] for y; at four cells a unit, one world unit spans four cells and the pattern
        // repeats every 4 units.
        int ox = Math.Abs(4 * (int)p.X) % Size;
        int oy = Math.Abs(4 * (int)p.Y) % Size;
        // Timer runs 0..GustSwap, so delta goes from 0 to about 1 and blends the old table into
        // the new one.
        float delta = _timer / GustPeriod;
        float x = _previous[ox * Size + oy] * (1 - delta) + _next[ox * Size + oy] * delta;
        float y = _previous[oy * Size + ox] * (1 - delta) + _next[oy * Size + ox] * delta;
        Vector3 straight = x * dt * Base + sources;

        // A table value of 0..~1 maps to a yaw of -spread/2..+spread/2; a breeze's 150 degrees
        // gives roughly -75..+75.
        float yaw = YawSpread == 0 ? 0 : x * YawSpread - YawSpread / 2;
        float pitch = PitchSpread == 0 ? 0 : y * PitchSpread - PitchSpread / 2;
        float cx = Cos32(yaw), sx = Sin32(yaw);
        float cy = Cos32(pitch), sy = Sin32(pitch);
        // The angles are snapped to 32 steps, so any two gusts within about 11 degrees of each
        // other give the same buffet.
        var buffet = new Quaternion(cx * sy, sx * sy, sx * cy, cx * cy);

        return Vector3.Transform(straight, buffet);
    }

    // ---- grass ----------------------------------------------------------
    // One gust per 4x4-cell block of the table, so a tile takes its wind from
    // whole bands rather than crossfading.

    /// <summary>The steady push and buffet a grass tile gets. Zero in a calm.</summary>
    public Vector3 GrassGust(Vector3 p)
    {
        if (Base == Vector3.Zero) return Vector3.Zero;
        int ox = Math.Abs(4 * (int)p.X) % Size / 4;
        int oy = Math.Abs(4 * (int)p.Y) % Size / 4;
        return _grassGusts[ox * 4 + oy];
    }

    /// <summary>All the wind a grass tile has to give its blades: the gust plus the emitters.</summary>
    public Vector3 GrassWind(Vector3 p) => GrassGust(p) + GrassSources(p);

    /// <summary>The emitters' share of the grass wind, per frame at 30 frames a second.</summary>
    public Vector3 GrassSources(Vector3 p)
    {
        if (_sources.Count == 0) return Vector3.Zero;
        Vector3 power = Sources(p);
        // Dividing by 30 * dt turns the per-frame push back into a per-30 Hz frame value; a zero
        // or NaN dt leaves it unscaled.
        return power == Vector3.Zero || !(_frameDt > 0) ? power : power / (30 * _frameDt);
    }

    /// <summary>Whether a box about <paramref name="centre"/> overlaps an emitter's reach.</summary>
    public bool SourcesNear(Vector3 centre, float radius)
    {
        for (int i = 0; i < _sources.Count; i++)
        {
            var s = _sources[i];
            float reach = s.Radius + radius;
            var delta = centre - s.Centre;
            if (MathF.Abs(delta.X) < reach && MathF.Abs(delta.Y) < reach && MathF.Abs(delta.Z) < reach)
                return true;
        }
        return false;
    }

    private void UpdateGrassGusts()
    {
        if (Base == Vector3.Zero) return;

        float delta = _timer / GustPeriod;
        // With a Base length of 1 or 2, 5 / length is above 1, so the falloff is 1 for both
        // powers.
        float falloff = MathF.Min(1, 5f / Base.Length());
        for (int tx = 0; tx < 4; tx++)
            for (int ty = 0; ty < 4; ty++)
            {
                // Each grass block samples only the corner cell of its 4x4 block, not an average.
                int ox = 4 * tx;
                int oy = 4 * ty;
                float dx = _previous[ox * Size + oy] * (1 - delta) + _next[ox * Size + oy] * delta;
                float dy = _previous[oy * Size + ox] * (1 - delta) + _next[oy * Size + ox] * delta;
                float yaw = YawSpread == 0 ? 0 : dx * YawSpread - YawSpread / 2;
                float pitch = PitchSpread == 0 ? 0 : dy * PitchSpread - PitchSpread / 2;
                float cx = Cos32(yaw), sx = Sin32(yaw);
                float cy = Cos32(pitch), sy = Sin32(pitch);
                var buffet = new Quaternion(cx * sy, sx * sy, sx * cy, cx * cy);
                _grassGusts[tx * 4 + ty] = Vector3.Transform(dx * Base, buffet) * falloff;
            }
    }

    // ---- Sources ------------------------------------------------------
    // Inside an emitter's box the push points away from its centre and falls off
    // linearly to nothing at its radius.
    private Vector3 Sources(Vector3 p)
    {
        Vector3 total = Vector3.Zero;
        Span<Source> sources = CollectionsMarshal.AsSpan(_sources);
        for (int i = 0; i < sources.Length; i++)
        {
            ref Source s = ref sources[i];
            Vector3 offset = p - s.Centre;
            float ax = MathF.Abs(offset.X);
            float ay = MathF.Abs(offset.Y);
            // The X and Y test first rejects most sources cheaply before the Z extent is taken.
            if (ax >= s.Radius || ay >= s.Radius) continue;
            float reach = MathF.Max(ax, MathF.Max(ay, MathF.Abs(offset.Z)));
            // A point exactly at the centre has no direction to push in and is skipped.
            if (reach >= s.Radius || reach == 0) continue;
            total += Vector3.Normalize(offset) * (s.Weight * s.Strength * (s.Radius - reach) / s.Radius);
        }
        return total;
    }

    private struct Source
    {
        public Vector3 Centre;
        public float Radius;
        public float Strength;
        public float Window;
        public float Covered;
        public float Rate;
        public float Weight;
    }
}
