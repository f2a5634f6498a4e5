using System;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// A procedural-water height field. A square wrapping grid of heights centred on 127 is advanced
/// by a damped wave equation with diagonal couplings driven by two slow cosine cycles, receives one
/// random velocity impulse per step, and is sampled into an 8-bit field with bilinear interpolation
/// followed by a cross-shaped blur.
/// </summary>
/// <remarks>
/// Computed in float32 throughout, so the results depend on the exact order of operations.
/// </remarks>
public sealed class WaterSimulation
{
    private readonly int _w;
    private float[] _heights;
    private float[] _velocities;
    private float[] _nextHeights;
    private float[] _nextVelocities;
    private readonly float _forceCycle;
    private readonly float _angleCycle;
    private readonly CrtRandom _random;
    private float _phase1;
    private float _phase2;

    /// <summary>
    /// The grid width is raised to at least 2, so a zero or negative width still yields a wrapping
    /// 2x2 grid.
    /// </summary>
    public WaterSimulation(int gridWidth, float forceCycleSpeed, float angleCycleSpeed, uint seed)
    {
        _w = Math.Max(2, gridWidth);
        _heights = new float[_w * _w];
        _velocities = new float[_w * _w];
        _nextHeights = new float[_w * _w];
        _nextVelocities = new float[_w * _w];
        // Heights are stored offset by 127, so the flat rest state is 127 and the stencil below
        // works on (height - 127).
        Array.Fill(_heights, 127f);
        _forceCycle = forceCycleSpeed;
        _angleCycle = angleCycleSpeed;
        _random = new CrtRandom(seed);
    }

    public int GridWidth => _w;
    public ReadOnlySpan<float> Heights => _heights;

    /// <summary>One simulation step; <paramref name="step"/> is the time step (typically 0.033333335f).</summary>
    public void Step(float step)
    {
        // Degrees to radians: the cycle speeds are in degrees per unit of step.
        _phase1 += step * _forceCycle * 0.017453292f;
        // A single subtraction keeps the phase in [0, 2*pi) only while one step adds less than a
        // full turn.
        if (_phase1 > 6.2831855f) _phase1 -= 6.2831855f;
        _phase2 += step * _angleCycle * 0.017453292f;
        if (_phase2 > 6.2831855f) _phase2 -= 6.2831855f;
        // Amplitude swings between -0.05 and 0.45, so each diagonal weight below stays within 0.5
        // plus or minus 0.45.
        float amplitude = WindField.Cos32(_phase1) * 0.25f + 0.2f;
        float angle = WindField.Cos32(_phase2);
        // The four diagonal weights are the same cosine sampled a quarter turn apart, starting at
        // 45 degrees, so the diagonal coupling leans toward one direction that rotates with the
        // angle cycle.
        float a = WindField.Cos32(angle - 0.7853982f) * amplitude + 0.5f;
        float b = WindField.Cos32(angle - 2.3561945f) * amplitude + 0.5f;
        float c = WindField.Cos32(angle - 3.926991f) * amplitude + 0.5f;
        float d = WindField.Cos32(angle - 5.4977875f) * amplitude + 0.5f;
        int w = _w;
        for (int i = 0; i < w; i++)
        {
            int rowUp = ((i + w - 1) % w) * w;
            int rowMid = i * w;
            int rowDown = ((i + 1) % w) * w;
            for (int j = 0; j < w; j++)
            {
                int left = (j + w - 1) % w;
                int right = (j + 1) % w;
                float h = _heights[rowMid + j] - 127f;
                float neighbours = _heights[rowMid + left] - 127f - h;
                neighbours += _heights[rowMid + right] - 127f - h;
                neighbours += _heights[rowUp + j] - 127f - h;
                neighbours += _heights[rowDown + j] - 127f - h;
                neighbours += a * (_heights[rowUp + left] - 127f - h);
                neighbours += b * (_heights[rowUp + right] - 127f - h);
                neighbours += c * (_heights[rowDown + right] - 127f - h);
                neighbours += d * (_heights[rowDown + left] - 127f - h);
                float velocity = _velocities[rowMid + j];
                // The damping term 0.025 * velocity is taken from the acceleration, so an
                // undisturbed grid loses energy slowly.
                float acceleration = (neighbours - 0.025f * velocity) * step;
                // Half the acceleration is added to the height update, a midpoint step: with
                // velocity 2, acceleration 1 and step 0.5, h rises by (2 + 0.5) * 0.5 = 1.25.
                _nextHeights[rowMid + j] = h + (velocity + acceleration / 2f) * step;
                _nextVelocities[rowMid + j] = velocity + acceleration;
            }
        }
        // Three draws in a fixed order (row, column, strength) keep a seeded run reproducible;
        // reordering them changes every later frame.
        int ix = _random.Next() % w;
        int iy = _random.Next() % w;
        // The impulse strength is in 0..126 and is always upward.
        _nextVelocities[ix * w + iy] += _random.Next() % 127;
        for (int i = 0; i < _nextHeights.Length; i++)
        {
            float h = _nextHeights[i] + 127f;
            // A cell that hits 40 or 215 is clamped and its velocity zeroed, so it cannot keep
            // pushing past the band.
            if (h < 40f || h > 215f)
            {
                h = Math.Clamp(h, 40f, 215f);
                _nextVelocities[i] = 0f;
            }
            _nextHeights[i] = h;
        }
        // Swap the double buffers rather than copying.
        (_heights, _nextHeights) = (_nextHeights, _heights);
        (_velocities, _nextVelocities) = (_nextVelocities, _velocities);
    }

    /// <summary>Sample the grid into <paramref name="output"/>: a truncating bilinear resample into <paramref name="scratch"/>, then a wrapping cross-shaped blur.</summary>
    public void Sample(Span<byte> output, Span<byte> scratch, int width, int height)
    {
        // Truncation here then the right shifts in the blur both round down, so the output leans
        // slightly dark.
        ProcedureSampling.Bilinear(Heights, _w, _w, scratch, width, height, truncate: true);
        for (int i = 0; i < height; i++)
        {
            int row = i * width;
            int rowUp = ((i + height - 1) % height) * width;
            int rowDown = ((i + 1) % height) * width;
            for (int j = 0; j < width; j++)
            {
                int left = (j + width - 1) % width;
                int right = (j + 1) % width;
                // Weights 1/2 + 4 * 1/8 sum to 1; each term is shifted before adding, so 255
                // everywhere gives 127 + 4 * 31 = 251, which still fits in a byte.
                output[row + j] = (byte)(
                    (scratch[row + j] >> 1) + (scratch[row + left] >> 3) +
                    (scratch[row + right] >> 3) + (scratch[rowUp + j] >> 3) +
                    (scratch[rowDown + j] >> 3));
            }
        }
    }
}
