/*
 * Turns a model's precipitation emitter into a description of falling particles and the layers
 * that draw them. From picks the emitter node and composes its world position and orientation from
 * the parent chain. It reads controller values and estimates a birth rate by running a seeded
 * birth meter for 60 simulated seconds. Measure then steps sample particles at 30 frames per
 * second to find the column's floor, top, per-slice density and the density in the eye band.
 * Layers later turns that profile into draw layers, with three extra outer rings in enhanced mode.
 * Hidden is static, so one setting covers every instance.
 */
namespace Pelbenia.Core.Scene;

using System.Numerics;
using System.Runtime.InteropServices;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;

/// <summary>
/// A model's precipitation emitter: its look and motion, the column its
/// particles fill (measured by stepping them at 30 frames per second), and the
/// layers it is drawn in.
/// </summary>
public sealed record WeatherParticles
{
    /// <summary>
    /// Base birth height: each birth height is this plus a ring offset plus the emitter's world Z,
    /// so offset 5 with Z 2 gives 15.
    /// </summary>
    public const float RingHeight = 8f;

    /// <summary>
    /// Half-width of the nearest ring in Layers, and the inner edge of the first enhanced ring.
    /// </summary>
    public const float RingUpper = 5f;

    /// <summary>The band around the eye, measured on its own.</summary>
    public const float EyeLow = 0f;

    /// <summary>
    /// With EyeLow this forms the extra band Measure appends after the slices; its measured density
    /// becomes Density.
    /// </summary>
    public const float EyeHigh = 3f;

    /// <summary>
    /// Slices run upward from the floor and the last is clipped to the top: floor −2 and top 18
    /// give 7 slices, the seventh being 16 to 18.
    /// </summary>
    public const float SliceHeight = 3f;

    /// <summary>
    /// Each layer's extent is widened by this much below and above, and the widening counts toward
    /// its particle count.
    /// </summary>
    public const float SliceRamp = 0.75f;

    public const float EnhancedRainDensity = 3f;

    public const float EnhancedReach = 90f;

    public const int LayerLimit = 120000;

    /// <summary>
    /// Six offsets, so six birth heights are simulated.
    /// </summary>
    public static readonly float[] RingOffsets = [0, 5f, 5f, 0, 5f, 5f];

    public required string Texture { get; init; }

    public int XGrid { get; init; } = 1;

    public int YGrid { get; init; } = 1;

    public int Frame { get; init; }

    public bool Lighten { get; init; }

    public Vector3 Color { get; init; } = Vector3.One;

    public float Alpha { get; init; } = 1f;

    public float SizeX { get; init; }

    public float SizeY { get; init; }

    public float SpeedMin { get; init; }

    public float SpeedMax { get; init; }

    public float TiltMax { get; init; }

    public float Life { get; init; }

    public bool Wind { get; init; }

    public bool FollowsCamera { get; init; }

    public float BirthsPerSecond { get; init; }

    public IReadOnlyList<float> BirthHeights { get; init; } = Array.Empty<float>();

    public float Density { get; init; }

    public float Bottom { get; init; }

    public float Top { get; init; }

    public float FallSpeed { get; init; }

    /// <summary>
    /// Null when the model has no precipitation. The first emitter without a
    /// chunk name whose update is not lightning is taken.
    /// </summary>
    public static WeatherParticles? From(MdlModel model)
    {
        // The first node in NodeList order wins; the pattern only matches a non-null emitter whose
        // chunk name is empty.
        MdlNode? found = null;
        foreach (MdlNode node in model.NodeList)
            if (node.Emitter is { ChunkName.Length: 0, Update: var u } &&
                !u.StartsWith("Lightning", StringComparison.OrdinalIgnoreCase))
            {
                found = node;
                break;
            }

        MdlEmitter? emitter = found?.Emitter;
        if (emitter is null)
        {
            return null;
        }

        // Value reads the first component of a controller; colour at 392 reads components 0 to 2.
        var keys = new EmitterKeys(found!.Controllers);

        float Value(uint id) => keys.Value(id, 0, 0f);

        var position = Vector3.Zero;
        var orientation = Quaternion.Identity;
        var chain = new List<MdlNode>();
        // The chain runs from the emitter up to the root and is applied root first: each node's
        // position is rotated by the orientation its ancestors have built up so far, then its own
        // orientation is composed in.
        for (MdlNode? n = found; n is not null; n = n.Parent) chain.Add(n);
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            position += Vector3.Transform(chain[i].Position, orientation);
            orientation = Quaternion.Normalize(orientation * chain[i].Orientation);
        }

        // Positive when the node's Z axis points down. With identity orientation this is −1, so
        // spawns start moving upward and the mean fall comes out negative.
        float fall = -Vector3.Transform(Vector3.UnitZ, orientation).Z;
        (float velocity, float random, float spread, float life, float mass, float sizeX, float sizeY) = (
            Value(168),
            Value(140),
            Value(160),
            Value(120),
            Value(124),
            Value(144),
            Value(152));

        int frames = EmitterFrames.Start(Value(112), Value(108), 0, 0);

        float birth = Value(88);
        int countRange = (int)MathF.Round(Value(240));
        var fountain = default(FountainBirth);
        // Seed 1 makes the rate repeatable for a given model. 1800 frames of 1/30 s is 60 s, so
        // 1200 births give 20 per second.
        var meter = new Random(1);
        int emitted = 0;
        for (int i = 0; i < 1800; i++)
            emitted += fountain.Advance(1f / 30f, birth, countRange, meter);

        float perSecond = emitted / (1800 * (1f / 30f));

        var heights = new float[RingOffsets.Length];
        for (int i = 0; i < heights.Length; i++)
            heights[i] = RingHeight + RingOffsets[i] + position.Z;

        Column column = Measure(heights, perSecond, velocity, random, spread, fall, mass, life);

        // Birth speed spans velocity ± random, never below 0.05.
        float speedMin = MathF.Max(0.05f, velocity - random);
        // Keeps the maximum at least the minimum: velocity 0.02 and random 0.1 give 0.05 to 0.12.
        float speedMax = MathF.Max(speedMin, velocity + random);

        // Grids are at least 1, colour and alpha are clamped to 0..1, SizeY falls back to SizeX
        // when zero, and flag bits 4 and 256 set Wind and FollowsCamera.
        return new WeatherParticles
        {
            Texture = emitter.Texture,
            XGrid = Math.Max(1, emitter.XGrid),
            YGrid = Math.Max(1, emitter.YGrid),
            Frame = frames,
            Lighten = emitter.Blend.StartsWith("Lighten", StringComparison.OrdinalIgnoreCase),
            Color = Vector3.Clamp(new(keys.Value(392, 0, 0f), keys.Value(392, 1, 0f), keys.Value(392, 2, 0f)), Vector3.Zero, Vector3.One),
            Alpha = Math.Clamp(Value(84), 0f, 1f),
            SizeX = sizeX,
            SizeY = sizeY != 0f ? sizeY : sizeX,
            SpeedMin = speedMin,
            SpeedMax = speedMax,
            TiltMax = EmitterMotion.ConeTilt(spread, (int)(spread * 50f)),
            Life = life,
            Wind = (emitter.Flags & 4) != 0,
            FollowsCamera = (emitter.Flags & 256) != 0,
            BirthsPerSecond = perSecond,
            BirthHeights = heights,
            Density = column.Eye,
            Bottom = column.Bottom,
            Top = column.Top,
            FallSpeed = column.MeanFall,
            Profile = column.Profile,
        };
    }

    /// <summary>The column cut into slices of <see cref="SliceHeight"/>, each with its density.</summary>
    public IReadOnlyList<WeatherSlice> Profile { get; init; } = Array.Empty<WeatherSlice>();

    /// <summary>Density averaged over the slices by their height; the eye's density when there are none.</summary>
    public float MeanDensity
    {
        get
        {
            float w = 0, z = 0;
            foreach (WeatherSlice s in Profile)
            {
                w += s.Density * (s.Top - s.Bottom);
                z += s.Top - s.Bottom;
            }

            // Slices of height 3 at density 2 and 1.5 at density 4 give (6 + 6) / 4.5 ≈ 2.67.
            return z > 0 ? w / z : Density;
        }
    }

    public IReadOnlyList<WeatherLayer> Layers(WeatherMode mode)
    {
        float half = RingUpper;
        bool enhanced = mode == WeatherMode.Enhanced;

        var layers = new List<WeatherLayer>(Profile.Count + 3);

        // Nearest ring: one layer per slice of the column.
        float crowd = enhanced && Streaks ? EnhancedRainDensity : 1f;
        // The nearest ring has share 1, so full density. It is world-anchored in enhanced mode or
        // when the emitter does not follow the camera.
        foreach (WeatherSlice slice in Profile)
            layers.Add(Layer(half, 0, slice.Density * crowd, 1, slice.Bottom, slice.Top, SliceRamp, enhanced || !FollowsCamera));

        if (!enhanced) return layers;

        // Enhanced: three thinner rings further out, at the column's mean density.
        float ringed = MeanDensity * crowd;
        // The outer rings reach 6 below the column's bottom and 12 above its top.
        float bottom = Bottom - 6, top = Top + 12;
        // Shares fall to .5, .125 and .03125, so the spacing passed on (√(1/share)) grows to about
        // 1.41, 2.83 and 5.66.
        layers.Add(Layer(15f, half, ringed, .5f, bottom, top, SliceRamp, true));
        layers.Add(Layer(40f, 15f, ringed, .125f, bottom, top, SliceRamp, true));
        layers.Add(Layer(EnhancedReach, 40f, ringed, .03125f, bottom, top, SliceRamp, true));

        return layers;
    }

    public static bool Hidden { get; set; }

    /// <summary>Whether the particles fall fast enough to draw as streaks.</summary>
    public bool Streaks => FallSpeed > 4f;

    /// <summary>
    /// The volume uses the full square of side 2·half. With half 5, height 9 and ramp 0.75 it is
    /// 4·25·10.5 = 1050; at density 0.2 and share 1 that gives 210 particles, clamped to
    /// 0..LayerLimit.
    /// </summary>
    private static WeatherLayer Layer(float half, float inner, float density, float share, float bottom, float top, float ramp, bool worldAnchored)
    {
        // Particle count: the square's area times the column's height with its
        // ramps, scaled by density and share, capped.
        double seconds = 4.0 * half * half * (top - bottom + 2 * ramp);
        int count = (int)Math.Clamp(Math.Round(density * share * seconds), 0, LayerLimit);
        return new(half, inner, share, MathF.Sqrt(1 / share), bottom - ramp, top + ramp, ramp, count, worldAnchored);
    }

    /// <summary>The measured column: density at the eye, extent, mean fall speed and slices.</summary>
    private readonly record struct Column(float Eye, float Bottom, float Top, float MeanFall, WeatherSlice[] Profile);

    /// <summary>
    /// Divides a band's accumulated seconds by spawns per height and scales by births per second,
    /// giving particles present, then divides by area times band height (at least 1e-3). For
    /// example, 30 s, 60 spawns, 20/s, area 100 and height 3 give 0.033.
    /// </summary>
    private static float Surface(int band, ref Tally tally) => (float)(tally.seconds[band] / tally.perHeight * tally.perSecond / (tally.area * MathF.Max(1e-3f, tally.bands[band].Top - tally.bands[band].Bottom)));

    [StructLayout(LayoutKind.Auto)]
    private struct Tally
    {
        public double[] seconds;
        public int perHeight;
        public float perSecond;
        public float area;
        public (float Bottom, float Top)[] bands;
    }

    private static Column Measure(float[] heights, float perSecond, float velocity, float random, float spread, float down, float mass, float life)
    {
        var tally = new Tally();
        tally.perSecond = perSecond;
        // Speed offsets step by 0.01 and cone angles by 0.01 rad. Random 0.03 and spread 0.1 give
        // 3 offsets and 6 angles, so 2·3·6 = 36 spawns per height and 216 in all.
        int rand = (int)(random * 100);
        int cone = 1 + (int)(spread * 50);

        tally.area = 10f * 10f;
        // A positive mass pulls particles toward negative Z.
        float gravity = -mass * 9.81f;

        var spawns = new List<(float Home, float Velocity)>();
        double meanFall = 0;
        foreach (float home in heights)
        for (int side = 0; side < 2; side++)      // begin +velocity, then −, at each point
        for (int r = 0; r < Math.Max(1, rand); r++)
        {
            float speed = velocity + (side == 0 ? 1 : -1) * (rand > 0 ? r * 0.01f : 0);
            for (int c = 0; c < cone; c++)
            {
                float vertical = -speed * MathF.Cos(c * 0.01f) * down;
                spawns.Add((home, vertical));
                // Only the first height's spawns feed meanFall; dividing by perHeight at the end
                // gives their mean initial downward speed.
                if (spawns.Count <= 2 * Math.Max(1, rand) * cone) meanFall += -vertical;
            }
        }

        tally.perHeight = spawns.Count / heights.Length;

        float bottom = float.MaxValue;
        foreach ((float home, float vertical) in spawns)
        {
            float z = home, vel = vertical;
            // Explicit Euler: position moves with the old velocity before gravity updates it, and
            // the last step is shortened to end exactly at life.
            for (float t = 0; t < life; t += 1f / 30)
            {
                float dt = MathF.Min(1f / 30, life - t);
                z += vel * dt;
                vel += gravity * dt;
            }
            // The start height is included, so an upward-only path still bounds the floor by where
            // it began.
            bottom = MathF.Min(bottom, MathF.Min(z, home));
        }

        // The floor never goes below −2.
        float floor = MathF.Max(-2f, bottom == float.MaxValue ? 0 : bottom);

        float top = heights.Max();
        // The small subtraction stops float error turning an exact multiple, such as 21/3, into an
        // extra empty slice.
        int count = Math.Max(1, (int)MathF.Ceiling((top - floor) / SliceHeight - 1e-4f));
        tally.bands = new (float, float)[count + 1];
        for (int i = 0; i < count; i++) tally.bands[i] = (floor + i * SliceHeight, MathF.Min(top, floor + (i + 1) * SliceHeight));
        // The eye band sits after the slices and overlaps them, so its time is tallied
        // independently.
        tally.bands[count] = (EyeLow, EyeHigh);
        tally.seconds = new double[tally.bands.Length];

        // One trajectory per spawn; each step's time is shared among the bands
        // by the part of the step's travel that lies in each.
        foreach ((float home, float vertical) in spawns)
        {
            float z = home, vel = vertical;
            for (float t = 0; t < life; t += 1f / 30)
            {
                float dt = MathF.Min(1f / 30, life - t);
                float z1 = z + vel * dt;
                vel += gravity * dt;
                float lo = MathF.Min(z, z1), hi = MathF.Max(z, z1);
                for (int b = 0; b < tally.bands.Length; b++)
                {
                    // The step's time is split by overlap. Moving from 4 to 2 over bands [0,3) and
                    // [3,6) gives half of dt to each.
                    float part = MathF.Min(hi, tally.bands[b].Top) - MathF.Max(lo, tally.bands[b].Bottom);
                    if (hi > lo && part > 0) tally.seconds[b] += dt * part / (hi - lo);
                    // A particle that doesn't move this step spends all of it in its band.
                    else if (hi == lo && lo >= tally.bands[b].Bottom && lo < tally.bands[b].Top)
                        tally.seconds[b] += dt;
                }
                z = z1;
            }
        }

        var slices = new WeatherSlice[count];
        for (int i = 0; i < count; i++) slices[i] = new(tally.bands[i].Bottom, tally.bands[i].Top, Surface(i, ref tally));
        // The eye band's density becomes Eye, and each slice gets its own Surface value.
        return new(Surface(count, ref tally), floor, top, (float)(meanFall / Math.Max(1, tally.perHeight)), slices);
    }
}
