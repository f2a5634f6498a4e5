using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// One .uts sound object template, read from a UTS struct. Fields that are absent fall back to
/// the defaults given in Read; empty clip names are dropped.
/// </summary>
public sealed record SoundTemplate(
    bool Active, bool Positional, bool Looping, bool Continuous, bool Random,
    int Volume, int VolumeVariation, int Times, int Interval, int IntervalVariation,
    float PitchVariation, float MinDistance, float MaxDistance, IReadOnlyList<string> Sounds)
{
    /// <summary>
    /// Integer fields are cast to int with no range check. Volume is not clamped here; NextVolume
    /// and the volume setter clamp it later.
    /// </summary>
    public static SoundTemplate Read(GffStruct uts) => new(
        Active: uts.GetBool("Active", true),
        Positional: uts.GetBool("Positional", true),
        Looping: uts.GetBool("Looping", false),
        Continuous: uts.GetBool("Continuous", false),
        Random: uts.GetBool("Random", false),
        Volume: (int)uts.GetInteger("Volume", 127),
        VolumeVariation: (int)uts.GetInteger("VolumeVrtn", 0),
        Times: (int)uts.GetInteger("Times", 3),
        Interval: (int)uts.GetInteger("Interval", 0),
        IntervalVariation: (int)uts.GetInteger("IntervalVrtn", 0),
        PitchVariation: uts.GetFloat("PitchVariation", 0),
        MinDistance: uts.GetFloat("MinDistance", 10),
        MaxDistance: uts.GetFloat("MaxDistance", 20),
        Sounds: uts.GetList("Sounds")
            .Select(s => s.GetString("Sound", ""))
            .Where(s => s.Length > 0)
            .ToList())
    {
        // FixedVariance sits outside the positional record, so it is set here in the initializer.
        // Its default of 1 matches the property's own default.
        FixedVariance = uts.GetFloat("FixedVariance", 1),
    };

    /// <summary>The fixed pitch variance; 1 when the template does not set it.</summary>
    public float FixedVariance { get; init; } = 1f;
}
