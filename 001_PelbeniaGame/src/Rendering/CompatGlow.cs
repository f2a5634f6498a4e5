using GodotEnv = Godot.Environment;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The compatibility renderer's glow: an additive bloom over blur levels 3-5 above an HDR threshold of 0.75.
/// </summary>
public static class CompatGlow
{
    private const float Threshold = 0.75f;
    private const float Intensity = 1.2f;
    public const float BackgroundScale = 0.25f;
    /// <summary>
    /// Each entry is the weight of the glow level at that index; only levels 3, 4 and 5 get weight
    /// 1.
    /// </summary>
    private static readonly float[] Levels = [0, 0, 0, 1, 1, 1, 0]; // levels 3-5 only

    /// <summary>Switches the glow on (with these settings) or off on the given environment.</summary>
    public static void Apply(GodotEnv environment, bool on)
    {
        environment.GlowEnabled = on;
        if (!on)
        {
            return;
        }

        environment.GlowBlendMode = GodotEnv.GlowBlendModeEnum.Additive;
        environment.GlowHdrThreshold = Threshold;
        environment.GlowHdrScale = BackgroundScale;
        // A luminance cap of 1 together with bloom 0 means only pixels above the 0.75 threshold
        // add glow, and each is capped, so very bright HDR spots cannot blow out the bloom.
        environment.GlowHdrLuminanceCap = 1;
        environment.GlowBloom = 0;
        environment.GlowIntensity = Intensity;
        environment.GlowStrength = 1;
        environment.GlowNormalized = false;
        for (var level = 0; level < Levels.Length; level++)
        {
            environment.SetGlowLevel(level, Levels[level]);
        }
    }
}
