using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Scene;

/// <summary>
/// Height-falloff weather haze: the colour a pixel blends toward, its cover, and the optical
/// depth the blend amount is taken at.
/// </summary>
public readonly record struct WeatherHaze(
    Vector3 Colour,
    float Cover,
    float Start,
    float Density,
    float Height,
    float Variation,
    Vector3 SkyColour)
{
    /// <summary>
    /// The default haze strength; 0 disables the haze.
    /// </summary>
    public const float DefaultStrength = 2f;
    /// <summary>
    /// The distance a voxel-hit ray's optical depth is clamped to.
    /// </summary>
    public const float GeometryFar = 150f;
    /// <summary>
    /// The depth past which a ray counts as a backdrop ray.
    /// </summary>
    public const float BackdropNear = 300f;
    /// <summary>
    /// The far bound the optical depth is integrated to.
    /// </summary>
    public const float Far = 3000f;
    /// <summary>
    /// The height scale the backdrop's sky optical depth falls off with.
    /// </summary>
    public const float SkyHeight = 5f;
    /// <summary>
    /// Snow and rain share a cover but rain is denser, lower and starts closer.
    /// </summary>
    private const float SnowCover = 0.5f;
    private const float SnowStart = 15f;
    private const float SnowDensity = 0.004f;
    private const float SnowHeight = 25f;
    private const float RainCover = 0.5f;
    private const float RainStart = 10f;
    private const float RainDensity = 0.009f;
    private const float RainHeight = 20f;
    /// <summary>
    /// Share of the ambient's unit hue carried in the haze colour.
    /// </summary>
    public const float HueShare = 0.35f;
    /// <summary>
    /// The snow sky colour's level is <c>SnowLevelBase + SnowLevelSlope × luminance</c>, clamped
    /// to <see cref="SnowLevelMin" /> and <see cref="SnowLevelMax" />.
    /// </summary>
    public const float SnowLevelBase = 0.54f;
    public const float SnowLevelSlope = 0.9f;
    public const float SnowLevelMin = 0.5f;
    public const float SnowLevelMax = 0.9f;
    /// <summary>
    /// Unit hue carried in the snow colour.
    /// </summary>
    public const float SnowHueShare = 0.1f;
    public const float NoiseVariation = 0.3f;
    /// <summary>
    /// Kept alongside NoiseVariation for callers; nothing in this type reads it.
    /// </summary>
    public const float MaxGrowth = 40f;

    public static bool PassHidden { get; set; }

    public static float Strength { get; set; } = DefaultStrength;

    /// <summary>
    /// Whether a ray is a backdrop ray: a sky pixel, or one past <see cref="BackdropNear" />.
    /// </summary>
    public static bool IsBackdrop(float depth, bool sky) => sky || depth > BackdropNear;

    /// <summary>
    /// The sky's share of a backdrop pixel's colour: the squared sky optical depth over the sum
    /// of the squared local and sky optical depths; 0 for a ray that is not a backdrop ray.
    /// </summary>
    public float SkyShare(float depth, bool sky, float eyeHeight, float up)
    {
        if (!IsBackdrop(depth, sky))
        {
            return 0f;
        }

        // A sky pixel uses the full geometry depth because it has no surface depth of its own.
        float local = OpticalDepth(sky ? GeometryFar : MathF.Min(depth, GeometryFar),
            eyeHeight, up);
        float tail = SkyOpticalDepth(eyeHeight, up);
        float local2 = local * local;
        float tail2 = tail * tail;
        // Squaring biases toward the larger depth, e.g. local 1 and tail 2 give 4/5, not 2/3. Both
        // 0 gives 0 so there is no division by zero.
        return local2 + tail2 > 0f ? tail2 / (local2 + tail2) : 0f;
    }

    /// <summary>
    /// The weather colour a pixel blends toward: <see cref="Colour" /> blended toward
    /// <see cref="SkyColour" /> by <see cref="SkyShare" />.
    /// </summary>
    public System.Numerics.Vector3 PixelColour(float depth, bool sky, float eyeHeight, float up)
        => System.Numerics.Vector3.Lerp(Colour, SkyColour, SkyShare(depth, sky, eyeHeight, up));

    /// <summary>
    /// The blend amount a pixel mixes its <see cref="PixelColour" /> at: cover·(1 − e^{-τ}) at
    /// its <see cref="PixelOpticalDepth" />.
    /// </summary>
    public float PixelAmount(float depth, bool sky, float eyeHeight, float up)
        => Cover * (1f - MathF.Exp(-PixelOpticalDepth(depth, sky, eyeHeight, up)));

    /// <summary>
    /// The optical depth a pixel's blend amount is taken at: the geometry ray (clamped at
    /// <see cref="GeometryFar" />), or for a backdrop ray at least <see cref="SkyOpticalDepth" />.
    /// </summary>
    public float PixelOpticalDepth(float depth, bool sky, float eyeHeight, float up)
    {
        // Backdrop rays take the larger of the geometry and sky depths so distant pixels are never
        // thinner than the sky behind them.
        float local = OpticalDepth(sky ? GeometryFar : MathF.Min(depth, GeometryFar), eyeHeight, up);
        if (!IsBackdrop(depth, sky))
        {
            return local;
        }

        return MathF.Max(local, SkyOpticalDepth(eyeHeight, up));
    }

    /// <summary>
    /// The backdrop pixel's optical depth out to <see cref="Far" /> at the
    /// <see cref="SkyHeight" /> falloff.
    /// </summary>
    public float SkyOpticalDepth(float eyeHeight, float up)
        => Tau(Density, Start, SkyHeight, Far, eyeHeight, up);

    /// <summary>
    /// The haze for an area at the given strength: its dynamic ambient, and its fog colour when
    /// the fog is on.
    /// </summary>
    public static WeatherHaze For(
        bool snow,
        AreaInfo area,
        float strength) => For(
        snow,
        area.DynamicAmbientColor,
        area.Fog.On ? area.Fog.Color : null,
        strength);

    /// <summary>
    /// The overload <see cref="For(bool, AreaInfo, float)" /> forwards to; takes raw colours in
    /// place of an <see cref="AreaInfo"/>.
    /// </summary>
    public static WeatherHaze For(
        bool snow,
        Vector3 ambient,
        Vector3? fog,
        float strength)
    {
        // The level and hue come from the ambient, averaged with the fog when there is one
        Vector3 blend = fog is { } companion
            ? 0.5f * (ambient + companion)
            : ambient;
        // Level is luminance of the blend; hue is the blend scaled so its largest channel is 1, or
        // white when the blend is near black.
        float level = Luminance(blend);
        float max = MathF.Max(blend.X, MathF.Max(blend.Y, blend.Z));
        Vector3 hue = max > 0.0001f ? blend / max : Vector3.One;
        // The haze colour carries a share of the hue at a level that rises with luminance
        Vector3 colour = Vector3.Lerp(Vector3.One, hue, HueShare);
        // Snow clouds sit brighter, 0.45–0.85, than rain, 0.18–0.5. E.g. luminance 0.2 gives 0.63
        // for snow, 0.42 for rain.
        float level3 = snow
            ? Math.Clamp(0.45f + 0.9f * level, 0.45f, 0.85f)
            : Math.Clamp(0.18f + 1.2f * level, 0.18f, 0.5f);
        Vector3 cloudColour = Vector3.Clamp(
            colour * level3,
            Vector3.Zero, Vector3.One);
        // The snow sky colour carries SnowHueShare of the hue at an absolute level
        Vector3 skyColour = cloudColour;
        if (snow)
        {
            Vector3 snowHue = Vector3.Lerp(Vector3.One, hue, SnowHueShare);
            float snowLevel = Math.Clamp(SnowLevelBase + SnowLevelSlope * level, SnowLevelMin, SnowLevelMax);
            // Dividing by the hue's luminance makes the sky colour's luminance equal snowLevel
            // before clamping.
            skyColour = Vector3.Clamp(
                snowHue * (snowLevel / Luminance(snowHue)),
                Vector3.Zero, Vector3.One);
        }

        float strengthValue = MathF.Max(0f, strength);
        // Cover compounds per unit strength: at 2, 1 − 0.5² = 0.75. Negative strength counts as 0,
        // which gives zero cover and zero density.
        float cover = 1f - MathF.Pow(1f - (snow ? SnowCover : RainCover), strengthValue);
        return new(
            cloudColour,
            strengthValue <= 0f ? 0f : cover,
            snow ? SnowStart : RainStart,
            (snow ? SnowDensity : RainDensity) * strengthValue,
            snow ? SnowHeight : RainHeight,
            NoiseVariation,
            skyColour);
    }

    /// <summary>
    /// The Rec. 709 luminance of a linear colour.
    /// </summary>
    public static float Luminance(Vector3 c)
        => 0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z;

    /// <summary>
    /// The closed-form height-falloff optical depth over [Start, min(distance, Far)], attenuated
    /// by <c>e^{-eyeHeight/height}</c>.
    /// </summary>
    public float OpticalDepth(float distance, float eyeHeight, float up)
        => Tau(Density, Start, Height, distance, eyeHeight, up);

    private static float Tau(float density, float start, float height, float distance,
        float eyeHeight, float up)
    {
        // Distances past Far stop at Far. Nothing accrues before start, and zero or negative
        // density gives none.
        float far = MathF.Min(distance, Far);
        if (far <= start || density <= 0f)
        {
            return 0f;
        }

        // Closed form of the falloff integral, with a series branch where it cancels
        // catastrophically; capped at twice the uniform-density depth
        float p = up / height;
        // c is clamped at -40 so Exp(-c) cannot overflow for steep downward rays.
        float c = MathF.Max((far - start) * p, -40f);
        // Near c = 0 the exact (1 − e^{-c})/c loses precision; its first-order series 1 − c/2 is
        // used instead.
        float factor = MathF.Abs(c) < 1e-3f ? 1f - 0.5f * c : (1f - MathF.Exp(-c)) / c;
        float r0 = MathF.Exp(-start * p);
        float integral = r0 * (far - start) * factor;
        // Density is scaled by e^{-eyeHeight/height}, e.g. eye 20 with height 20 gives about 0.37.
        // The cap is twice the depth of uniform density over the same span, which limits growth on
        // downward rays.
        return MathF.Min(density * MathF.Exp(-eyeHeight / height) * integral,
            2f * density * (far - start));
    }

    /// <summary>
    /// The blend amount: cover·(1 − e^{-τ}).
    /// </summary>
    public float Amount(float distance, float eyeHeight, float up)
        => Cover * (1f - MathF.Exp(-OpticalDepth(distance, eyeHeight, up)));

    /// <summary>
    /// The haze amount scaled by the fog factor, clamped to [0, 1].
    /// </summary>
    public static float WithFog(
        float amount,
        float fogFactor) => amount * System.Math.Clamp(fogFactor, 0f, 1f);
}
