using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Shared sampling for the procedural generators: a wrapping bilinear resampler that samples at the
/// cell corner (source coordinate minus 0.5, rounded half to even), a per-pixel distortion of an
/// original image by a generated field, and a 2x2 box mip-level generator. Angle offsets use
/// 32-entry sine and cosine tables.
/// </summary>
public static class ProcedureSampling
{
    /// <summary>cos(k * 2 * pi / 32), float32.</summary>
    private static readonly float[] Cos32Table = Enumerable.Range(0, 32).Select(k => (float)Math.Cos(k * 2 * Math.PI / 32)).ToArray();
    /// <summary>sin(k * 2 * pi / 32), float32.</summary>
    private static readonly float[] Sin32Table = Enumerable.Range(0, 32).Select(k => (float)Math.Sin(k * 2 * Math.PI / 32)).ToArray();

    /// <summary>
    /// Resample a wrapping grid to width x height. <paramref name="truncate"/> truncates each
    /// sample; otherwise it is rounded half to even. Results are clamped to 0..255.
    /// </summary>
    public static void Bilinear(ReadOnlySpan<float> grid, int gridW, int gridH, Span<byte> output, int width, int height, bool truncate)
    {
        for (int i = 0; i < height; i++)
        {
            float fy = (float)i * gridH / height;
            // Sampling at the cell corner: for fy = 2.5, cy = round(2.0) = 2 and w = 0.5, blending
            // rows 2 and 3 equally.
            int cy = (int)MathF.Round(fy - 0.5f, MidpointRounding.ToEven);
            float w = fy - cy;
            int row0 = Wrap(cy, gridH) * gridW;
            int row1 = Wrap(cy + 1, gridH) * gridW;
            for (int j = 0; j < width; j++)
            {
                float fx = (float)j * gridW / width;
                int cx = (int)MathF.Round(fx - 0.5f, MidpointRounding.ToEven);
                float t = fx - cx;
                int x0 = Wrap(cx, gridW);
                int x1 = Wrap(cx + 1, gridW);
                float top = grid[row0 + x0] + (grid[row0 + x1] - grid[row0 + x0]) * t;
                float bottom = grid[row1 + x0] + (grid[row1 + x1] - grid[row1 + x0]) * t;
                float value = top + (bottom - top) * w;
                value = truncate ? MathF.Truncate(value) : MathF.Round(value, MidpointRounding.ToEven);
                output[i * width + j] = (byte)Math.Clamp(value, 0f, 255f);
            }
        }
    }

    /// <summary>
    /// The double modulo keeps negative indices in range: Wrap(-1, 8) = 7.
    /// </summary>
    private static int Wrap(int i, int n) => ((i % n) + n) % n;

    /// <summary>
    /// Copy each 32-bit pixel of <paramref name="output"/> from <paramref name="original"/> at an
    /// offset given by the field, wrapping at the edges. In angle mode the field value selects one of
    /// 32 directions whose sine and cosine, times the amplitude, give the x and y offsets; otherwise
    /// (field - 127) / 128 times the amplitude is used on both axes. Offsets are rounded half to
    /// even after subtracting 0.5.
    /// </summary>
    public static void Distort(ReadOnlySpan<byte> original, ReadOnlySpan<byte> field, Span<byte> output, int width, int height, float amplitude, bool angleMode)
    {
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                int p = i * width + j;
                int dx, dy;
                if (angleMode)
                {
                    // The field value mapped onto one of 32 directions, rounded half to even.
                    int idx = (int)MathF.Round(field[p] * 2 * MathF.PI / 256 * 32 / (2 * MathF.PI), MidpointRounding.ToEven) & 31;
                    dx = (int)MathF.Round(Sin32Table[idx] * amplitude - 0.5f, MidpointRounding.ToEven);
                    dy = (int)MathF.Round(Cos32Table[idx] * amplitude - 0.5f, MidpointRounding.ToEven);
                }
                else
                {
                    // Field 127 gives zero before the -0.5 shift, which then rounds to even 0;
                    // field 255 with amplitude 4 gives round(3.5) = 4.
                    dx = dy = (int)MathF.Round((field[p] - 127) / 128f * amplitude - 0.5f, MidpointRounding.ToEven);
                }
                int cx = Wrap(j + dx, width);
                int cy = Wrap(i + dy, height);
                original.Slice((cy * width + cx) * 4, 4).CopyTo(output.Slice(p * 4, 4));
            }
        }
    }

    /// <summary>
    /// The 2x2 box filter to the next mip level: each channel is the rounded mean of four source
    /// samples. Source indices clamp at the far edge, which only matters for odd extents.
    /// </summary>
    public static void BoxLevel(ReadOnlySpan<byte> src, int srcW, int srcH, Span<byte> dst, int w, int h)
    {
        for (int i = 0; i < h; i++)
        {
            for (int j = 0; j < w; j++)
            {
                int x0 = Math.Min(2 * j, srcW - 1), x1 = Math.Min(2 * j + 1, srcW - 1);
                int y0 = Math.Min(2 * i, srcH - 1), y1 = Math.Min(2 * i + 1, srcH - 1);
                for (int c = 0; c < 4; c++)
                {
                    int sum = src[(y0 * srcW + x0) * 4 + c] + src[(y0 * srcW + x1) * 4 + c] +
                        src[(y1 * srcW + x0) * 4 + c] + src[(y1 * srcW + x1) * 4 + c];
                    // Adding 2 before dividing by 4 rounds to nearest: a sum of 6 gives 2.
                    dst[(i * w + j) * 4 + c] = (byte)((sum + 2) / 4);
                }
            }
        }
    }
}

/// <summary>
/// A texture with a procedure attached: a water simulation or the Arturo automaton drives an 8-bit
/// field, which is converted into a bump normal-map chain or used to distort the original texture,
/// across the texture's full mip chain.
/// </summary>
public sealed class ProceduralTexture
{
    /// <summary>How often the water field advances (15 times per second).</summary>
    public const double WaterStepInterval = 1.0 / 15;
    /// <summary>The fixed time step passed to each update.</summary>
    public const float WaterStepDt = 1.0f / 30;
    /// <summary>The automaton's tick interval (30 times per second).</summary>
    public const double ArturoTickInterval = 1.0 / 30;
    /// <summary>The most steps taken in one advance; a longer backlog is dropped.</summary>
    public const int MaxStepsPerAdvance = 8;

    private readonly ProcedureSettings _settings;
    private readonly WaterSimulation _water;
    private readonly ArturoAutomaton _arturo;
    private readonly bool _bump;
    private readonly float _scaling;
    private readonly byte[] _original;
    private readonly byte[] _field;
    private readonly byte[] _scratch;
    private double _clock;
    private int _phase; // Arturo's three-tick cycle.

    private ProceduralTexture(ProcedureSettings settings, int width, int height, bool bump, float scaling,
        byte[] original, uint seed)
    {
        _settings = settings;
        Width = width;
        Height = height;
        _bump = bump;
        _scaling = scaling;
        _original = original;
        _field = new byte[width * height];
        _scratch = new byte[width * height];
        if (settings.Water)
        {
            _water = new WaterSimulation(settings.GridWidth, settings.ForceCycleSpeed, settings.AngleCycleSpeed, seed);
        }
        else
        {
            _arturo = new ArturoAutomaton(settings.GridWidth, settings.GridHeight, seed);
        }
        Levels = new List<byte[]>();
        for (int i = 0; i < TextureData.FullMipCount(width, height); i++)
        {
            Levels.Add(new byte[TextureData.MipDimension(width, i) * TextureData.MipDimension(height, i) * 4]);
        }
        Render();
    }

    /// <summary>
    /// Builds the generator for one texture, or null when no procedure is attached or the mode does
    /// not use it. A bump consumer needs a height bump map and works at the upload size; a
    /// distortion needs a nonzero distort on a texture that is neither a cube map nor a frame sheet.
    /// </summary>
    public static ProceduralTexture? Create(TextureData data, bool asBump, uint seed)
    {
        var settings = ProcedureSettings.From(data.Txi);
        if (settings == null) return null;
        // The bump path works at the upload size when one is given; the distortion path keeps the
        // source size because it copies pixels out of the original.
        int width = BumpMaps.UploadSize(data.Width) ?? data.Width;
        int height = BumpMaps.UploadSize(data.Height) ?? data.Height;
        if (asBump)
        {
            return BumpMaps.Classify(data) == BumpKind.Height
                ? new ProceduralTexture(settings, width, height, bump: true, BumpMaps.Scaling(data.Txi), original: null!, seed)
                : null;
        }
        if (settings.Distort == 0 || data.IsCubeMap || data.Layout == TextureLayout.Frames) return null;
        return new ProceduralTexture(settings, data.Width, data.Height, bump: false, 1f, data.ToRgba8(), seed);
    }

    public ProcedureSettings Settings => _settings;
    /// <summary>The generated dimensions.</summary>
    public int Width { get; }
    public int Height { get; }
    /// <summary>The generated mip chain from level 0; re-rendered in place as the field advances.</summary>
    public List<byte[]> Levels { get; }
    /// <summary>The current 8-bit field (level 0's source).</summary>
    public ReadOnlySpan<byte> Field => _field;
    /// <summary>The number of ticks taken so far.</summary>
    public long Steps { get; private set; }
    public long AutomatonSteps { get; private set; }

    /// <summary>Advance the field in fixed steps; returns whether level 0 changed.</summary>
    public bool Advance(double dt)
    {
        double interval = _water != null ? WaterStepInterval : ArturoTickInterval;
        _clock += dt;
        int steps = 0;
        bool changed = false;
        // The 1e-9 slack stops float drift from dropping a tick when the accumulated time is a
        // hair under the interval.
        while (_clock >= interval - 1e-9)
        {
            _clock -= interval;
            if (++steps > MaxStepsPerAdvance)
            {
                // Stall clamp: drop the backlog.
                _clock = Math.Max(0.0, _clock % interval);
                break;
            }
            Steps++;
            if (_water != null)
            {
                // One tick's fixed time step, scaled by the procedure speed.
                _water.Step(WaterStepDt * _settings.Speed);
                changed = true;
            }
            else if (ArturoTick()) { Render(); changed = true; }
        }
        // The water field is rendered once after all steps rather than per step, since only the
        // final state is visible.
        if (changed && _water != null) Render();
        return changed;
    }

    /// <summary>
    /// Arturo's three-tick cycle: the first tick advances the blend phase, stepping the automaton
    /// each time the phase passes 1; the third tick asks for a re-render. Returns whether the level
    /// should be re-rendered after this tick.
    /// </summary>
    private bool ArturoTick()
    {
        var automaton = _arturo;
        int phase = _phase;
        _phase = (_phase + 1) % 3;
        if (phase == 0)
        {
            // The phase advances by 1.5 ticks' worth on one tick in three, an average of half a
            // tick's time per tick.
            automaton.T += WaterStepDt * _settings.Speed * 1.5f;
            // A large speed can carry T past 2, stepping the automaton several times so T ends in
            // [0, 1].
            while (automaton.T > 1f)
            {
                automaton.Step();
                AutomatonSteps++;
                automaton.T -= 1f;
            }
            return false;
        }
        return phase == 2;
    }

    /// <summary>Level 0 from the field (bump conversion or the distorting sample of the original) and the rest of the chain.</summary>
    private void Render()
    {
        if (_water != null) _water.Sample(_field, _scratch, Width, Height);
        else _arturo.Sample(_field, Width, Height);
        if (_bump)
        {
            BumpMaps.ToNormalMap(_field, Width, Height, _scaling, Levels[0]);
            BumpMaps.FillChain(Levels, Width, Height);
        }
        else
        {
            ProcedureSampling.Distort(_original, _field, Levels[0], Width, Height, _settings.Amplitude, _settings.DistortAngle != 0);
            for (int level = 1; level < Levels.Count; level++)
                ProcedureSampling.BoxLevel(Levels[level - 1], TextureData.MipDimension(Width, level - 1),
                    TextureData.MipDimension(Height, level - 1), Levels[level],
                    TextureData.MipDimension(Width, level), TextureData.MipDimension(Height, level));
        }
    }
}

/// <summary>
/// Advances a frame index at a fixed rate on a 30 Hz tick grid: each frame lasts
/// floor(30 / fps) + 1 ticks, or alternately one and two ticks at exactly 30 fps.
/// </summary>
public sealed class FixedRateCycle
{
    private const double Tick = 1.0 / 30;
    private readonly int _ticks;    // ticks per frame: floor(30 / fps) + 1
    private readonly bool _alternate;
    private double _clock;
    private bool _shortGap;

    public FixedRateCycle(int frames, float fps)
    {
        Frames = Math.Max(1, frames);
        Fps = fps;
        if (fps <= 0f)
        {
            Interval = double.PositiveInfinity; // never advances
            return;
        }
        // The 1e-6 keeps exact divisors from flooring low: 15 fps gives 2 + 1 = 3 ticks per frame.
        _ticks = (int)Math.Floor(30d / fps + 1e-6) + 1;
        _alternate = fps == 30f; // alternate one-tick and two-tick gaps
        // Alternating gaps of 1 and 2 ticks average 1.5 ticks, which is 0.05 seconds.
        Interval = _alternate ? 0.05 : _ticks * Tick; // 1.5 ticks on average when alternating
    }

    public int Frames { get; }
    public float Fps { get; }
    public double Interval { get; }
    public int Frame { get; private set; }

    private double NextGap => (_alternate && _shortGap ? 1 : _ticks) * Tick;

    /// <summary>
    /// Advances the frame by every whole gap that fits in the accumulated time and carries the
    /// remainder forward; returns whether the frame changed.
    /// </summary>
    public bool Advance(double dt)
    {
        if (Frames <= 1 || double.IsInfinity(Interval)) return false;
        _clock += dt;
        int steps = 0;
        while (_clock >= NextGap - 1e-9)
        {
            _clock -= NextGap;
            // Gaps alternate only in the 30 fps mode; otherwise the flag stays false.
            _shortGap = _alternate && !_shortGap;
            steps++;
        }
        if (steps == 0) return false;
        // The long cast keeps Frame + steps from overflowing before the modulo.
        Frame = (int)(((long)Frame + steps) % Frames);
        return true;
    }
}
