using System.Numerics;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The scene-wide half of Force Sight.
/// </summary>
public static class ForceSightScene
{
    /// <summary>
    /// The level the grey world's own light is written at.
    /// </summary>
    public const float Brightness = 0.65f;

    /// <summary>The aura's opacity where its alpha reads one.</summary>
    public const float AuraOpacity = 0.8f;

    /// <summary>The shine the shader gives an aura with no wave at its hand.</summary>
    public const float GhostAlpha = 0.75f;

    /// <summary>
    /// The period of the pulse whose phase is the shader's eight milliseconds.
    /// </summary>
    public const double PulsePeriodSeconds = 8 * 256 / 1000.0;

    /// <summary>The one creature race the spells react to on its own.</summary>
    public const int DroidRace = 5;

    /// <summary>The luminance weights a colour is greyed with.</summary>
    public static readonly Vector3 LuminanceWeights = new(0.3f, 0.59f, 0.11f);

    /// <summary>
    /// Whether Force Sight is on, which the spells and an area that never saw a
    /// character both leave off.
    /// </summary>
    public static bool On(bool tsl, VideoEffect? effect) => tsl && effect?.ForceSight == true;

    /// <summary>
    /// The Rec. 601 luminance a colour is written with, the weights the grey
    /// shader's own are.
    /// </summary>
    public static float Luminance(Vector3 rgb) => Vector3.Dot(rgb, LuminanceWeights);

    /// <summary>
    /// Area room light's colour in force sight: the desaturation and the
    /// <see cref="Brightness"/> cutback at once.
    /// </summary>
    public static Vector3 FogColor(Vector3 areaFog) => new(Luminance(areaFog) * Brightness);

    /// <summary>
    /// <paramref name="area"/> with its room light desaturated and cut back the
    /// way the grey world's own contribution is.
    /// </summary>
    /// <remarks>
    /// Colour only. The fog range, vertical offset and flat factor are left for
    /// the shader to keep.
    /// </remarks>
    public static AreaFog Fog(AreaFog area, bool on) =>
        !on
            ? area
            : area with { Color = FogColor(area.Color) };

    /// <summary>
    /// The pulse an aura flickers its shine by, the shader's sine of the frame
    /// counter.
    /// </summary>
    /// <remarks>
    /// <c>frame_counter = (int)rintf(time / 8) &amp; 255</c>, and the factor is
    /// <c>0.75 + 0.25 * sin(2 pi * frame_counter / 255)</c>.
    /// </remarks>
    public static float Pulse(long milliseconds)
    {
        // Banker's rounding is kept to match the shader's rintf, so 12 ms gives 1.5 and rounds to
        // frame 2, while 20 ms gives 2.5 and rounds to frame 2 as well. The mask wraps the counter
        // to 0..255.
        var frame = (long)Math.Round(milliseconds / 8.0, MidpointRounding.ToEven) & 255;
        // Dividing by 255 rather than 256 puts frames 0 and 255 at the same phase, so the pulse
        // runs 0.5..1.0 around 0.75.
        return GhostAlpha + (0.25f * MathF.Sin((2.0f * MathF.PI / 255.0f) * frame));
    }

    /// <summary>
    /// The aura a character's morality is coloured in.
    /// </summary>
    /// <remarks>
    /// Evil is red at full alpha falling off towards 40, fading to the grey
    /// world's shade by 50, from 50 to 60 a faint pale blue fading in, and from
    /// 60 blue rising to full alpha. At 0 and 100 both are full.
    /// </remarks>
    public static Vector4 AuraColor(int goodEvil)
    {
        var value = (float)goodEvil;

        // The bands meet without a jump: at 40 alpha is zero here and at the start of the next
        // band, and at 50 and 60 both neighbours agree on alpha. Values below 0 or above 100 push
        // alpha past one.
        if (goodEvil <= 40)
        {
            // At 0 this is 1, giving pure red; at 20 it is 0.5, giving alpha 0.5 and green 0.35.
            var red = (40.0f - value) / 40.0f;
            return new Vector4(
                1.0f,
                (Brightness * (1.0f - red)) + (0.05f * red),
                (Brightness * (1.0f - red)) + (0.01f * red),
                red);
        }

        if (goodEvil < 50)
        {
            var fade = (value - 40.0f) / 10.0f;
            // Lifts the grey 0.65 towards white as fade grows, so 45 gives shade 0.825 and alpha
            // 0.25.
            var shade = (Brightness * (1.0f - fade)) + fade;
            return new Vector4(1.0f, shade, shade, 0.5f * fade);
        }

        if (goodEvil <= 60)
        {
            // Mirrors the 40..50 band: 50 gives fade 1 and alpha 0.5, 60 gives fade 0 and alpha 0,
            // where the blue band starts.
            var fade = 1.0f - ((value - 50.0f) / 10.0f);
            var shade = (Brightness * (1.0f - fade)) + fade;
            return new Vector4(shade, shade, 0.9f, 0.5f * fade);
        }

        // 100 gives blue 1, which is pure blue at full alpha; 80 gives alpha 0.5.
        var blue = (value - 60.0f) / 40.0f;
        return new Vector4(
            (Brightness * (1.0f - blue)) + (0.01f * blue),
            (Brightness * (1.0f - blue)) + (0.05f * blue),
            1.0f,
            blue);
    }

    /// <summary>
    /// A placeable's tweak colour as the unit-INTENSITY value the tinted shader
    /// receives: 0..1 per channel from the packed byte.
    /// </summary>
    public static Vector3 TweakColor(uint packed) => new(
        (packed & 0xFF) / 255.0f,
        ((packed >> 8) & 0xFF) / 255.0f,
        ((packed >> 16) & 0xFF) / 255.0f);

    /// <summary>
    /// A creature's look off its race: only a droid is wire-framed, every
    /// other race is a flat glow.
    /// </summary>
    public static ForceSightLook CreatureLook(int race) =>
        race == DroidRace ? ForceSightLook.Ghost : ForceSightLook.Aura;

    /// <summary>
    /// A door's look off its tweak colour: a set one tints the door, an unset
    /// one wire-frames it.
    /// </summary>
    public static ForceSightLook DoorLook(bool useTweakColor) =>
        useTweakColor ? ForceSightLook.Tinted : ForceSightLook.Ghost;

    /// <summary>
    /// The look a placeable takes off its tweak colour: a set one tints it,
    /// an unset one is left to its own shader and light.
    /// </summary>
    public static ForceSightLook PlaceableLook(bool useTweakColor) =>
        useTweakColor ? ForceSightLook.Tinted : ForceSightLook.Plain;

    /// <summary>
    /// The look's program off the surface's lighting technique.
    /// </summary>
    /// <remarks>
    /// An aura and a tint have programs of their own; every other look takes
    /// the grey program matching the technique.
    /// </remarks>
    public static ForceSightProgram Program(ForceSightLook look, ForceSightTechnique technique) =>
        look switch
        {
            ForceSightLook.Aura => technique == ForceSightTechnique.EnvMapped
                ? ForceSightProgram.AuraEnv
                : ForceSightProgram.Aura,
            ForceSightLook.Tinted => ForceSightProgram.Tinted,
            _ => technique switch
            {
                ForceSightTechnique.LightmappedBump or
                ForceSightTechnique.Lightmapped or
                ForceSightTechnique.Dirt => ForceSightProgram.GreyLightmapped,

                ForceSightTechnique.EnvMapped => ForceSightProgram.GreyEnv,

                ForceSightTechnique.LightmapEnv or
                ForceSightTechnique.DirtLightmapEnv => ForceSightProgram.GreyLightmapEnv,

                _ => ForceSightProgram.Grey,
            },
        };

    /// <summary>A surface's lighting technique off the models pass' own switches.</summary>
    public static ForceSightTechnique Technique(bool lightmapped, bool envMapped, bool bumped) =>
        !bumped
            ? lightmapped
                ? envMapped ? ForceSightTechnique.LightmapEnv : ForceSightTechnique.Lightmapped
                : envMapped ? ForceSightTechnique.EnvMapped : ForceSightTechnique.Plain
            : lightmapped
                ? ForceSightTechnique.LightmappedBump
                : ForceSightTechnique.Bump;

    /// <summary>
    /// A fragment's grey colour, the shader's own sum before the
    /// <see cref="Brightness"/> write-back.
    /// </summary>
    /// <remarks>
    /// <c>lit</c> is everything the lightmap cannot do (vertex lighting, dynamic
    /// lights, extra light maps), which lets a tweak colour shine through the
    /// light around it.
    /// </remarks>
    public static Vector3 GreyColour(
        ForceSightProgram program,
        Vector4 texel,
        Vector3 lit,
        Vector3 lightmap,
        Vector3 env,
        Vector3 tint = default)
    {
        // Texel alpha does not scale the colour; in the env programs it is the reflection mask
        // instead.
        var colour = new Vector3(texel.X, texel.Y, texel.Z);

        Vector3 sum;
        switch (program)
        {
            case ForceSightProgram.GreyLightmapped:
                sum = (colour * lightmap) + (colour * lit);
                break;
            case ForceSightProgram.GreyEnv:
                sum = (colour * lit) + (env * (1.0f - texel.W));
                break;
            case ForceSightProgram.GreyLightmapEnv:
                sum = (colour * lightmap) + (colour * lit) + (env * (1.0f - texel.W));
                break;
            case ForceSightProgram.Tinted:
                // A tint of 0.5 leaves lit unchanged, 1 adds one and 0 subtracts one, so a tweak
                // colour can brighten or darken past the surrounding light.
                sum = colour * (lit + (2.0f * tint) - Vector3.One);
                break;
            default:
                sum = colour * lit;
                break;
        }

        // Every program ends grey at the same Brightness cutback, clamped so strong lights cannot
        // push the sum past white.
        return new Vector3(Math.Clamp(Luminance(sum) * Brightness, 0.0f, 1.0f));
    }

    /// <summary>
    /// A fragment's colour over an aura: its value pumped by the colour's own
    /// and its alpha by the pulse, then added to the destination left standing
    /// out of how much of it the texel hides.
    /// </summary>
    public static Vector3 AuraOver(Vector4 texel, Vector4 colour, float pulse, Vector3 dst)
    {
        var tint = new Vector3(colour.X, colour.Y, colour.Z);
        var alpha = colour.W * pulse;

        // The first clamp keeps a bright aura from taking more than full channel before the
        // destination is added.
        var lit = Vector3.Clamp(
            (Luminance(new Vector3(texel.X, texel.Y, texel.Z)) * tint) + (tint * alpha),
            Vector3.Zero,
            Vector3.One);

        // Only AuraOpacity of an opaque texel hides the destination, so 20% of what lies behind
        // always shows through.
        return Vector3.Clamp(
            lit + (dst * (1.0f - (AuraOpacity * texel.W))),
            Vector3.Zero,
            Vector3.One);
    }
}
