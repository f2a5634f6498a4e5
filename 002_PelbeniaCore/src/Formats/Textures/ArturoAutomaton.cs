using System;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// The "Arturo" cellular automaton: a wrapping width x height float field seeded with a radial sine
/// ring. Each step sets next = half the sum of the four orthogonal neighbours minus the previous
/// state, adds a random impulse in [-128, 127] to one random cell, clamps every cell to
/// [-127, 128] and rotates the three buffers.
/// </summary>
/// <remarks>
/// Sampling blends the previous and current states at <see cref="T"/> and resamples bilinearly.
/// </remarks>
public sealed class ArturoAutomaton
{
    private readonly int _w;
    private readonly int _h;
    private float[] _previous;
    private float[] _current;
    private float[] _next;
    private readonly float[] _blend;
    private readonly CrtRandom _random;

    public ArturoAutomaton(int width, int height, uint seed)
    {
        // Both extents are raised to at least 2 so the wrapping neighbours stay distinct from the
        // cell.
        _w = Math.Max(2, width);
        _h = Math.Max(2, height);
        _previous = new float[_w * _h];
        _current = new float[_w * _h];
        _next = new float[_w * _h];
        _blend = new float[_w * _h];
        _random = new CrtRandom(seed);
        // Sine ring over [-1, 1]^2 mapped onto the grid.
        for (int i = 0; i < _h; i++)
        {
            for (int j = 0; j < _w; j++)
            {
                float dx = 2f * j / _w - 1f;
                float dy = 2f * i / _h - 1f;
                float r = MathF.Sqrt(dx * dx + dy * dy);
                // r = 0 at the centre gives sin(pi) = 0 and r = 0.5 gives the peak of 127; beyond
                // r = 1 in the corners the sine turns negative.
                _current[i * _w + j] = 127f * MathF.Sin((1f - r) * MathF.PI);
            }
        }
        // Two warm-up steps.
        Step();
        // The warm-ups consume random draws, so the first visible state depends on them.
        Step();
    }

    /// <summary>The blend phase in [0, 1] between the previous and current states.</summary>
    public float T { get; set; }

    /// <summary>One simulation step: the two-buffer stencil then one injected cell.</summary>
    public void Step()
    {
        int w = _w;
        int h = _h;
        for (int i = 0; i < h; i++)
        {
            int rowUp = ((i + h - 1) % h) * w;
            int rowMid = i * w;
            int rowDown = ((i + 1) % h) * w;
            for (int j = 0; j < w; j++)
            {
                int left = (j + w - 1) % w;
                int right = (j + 1) % w;
                float sum = _current[rowMid + left] + _current[rowMid + right] +
                    _current[rowUp + j] + _current[rowDown + j];
                // next = (sum of neighbours) / 2 - previous is a leapfrog wave step; it needs both
                // the current and previous buffers unchanged until the loop ends.
                _next[rowMid + j] = sum / 2f - _previous[rowMid + j];
            }
        }
        // One random impulse per step: column, then row, then strength.
        int ix = _random.Next() % w;
        int iy = _random.Next() % h;
        // The impulse lies in [-128, 127], so it can push a cell up or down.
        _next[iy * w + ix] += _random.Next() % 256 - 128;
        for (int i = 0; i < _next.Length; i++) _next[i] = Math.Clamp(_next[i], -127f, 128f);
        // Rotate the three buffers.
        (_previous, _current, _next) = (_current, _next, _previous);
    }

    /// <summary>Blend the two retained states at the current phase and sample bilinearly.</summary>
    public void Sample(Span<byte> output, int width, int height)
    {
        // Adding 127 moves the [-127, 128] state into byte range before sampling.
        for (int i = 0; i < _blend.Length; i++) _blend[i] = _previous[i] + (_current[i] - _previous[i]) * T + 127f;
        ProcedureSampling.Bilinear(_blend, _w, _h, output, width, height, truncate: false);
    }
}
