namespace Pelbenia.Core.Lighting;

/// <summary>How the measurement reads a map.</summary>
public sealed record BakedLightSettings()
{
    /// <summary>
    /// A single shared default. The record's properties are init-only, so callers build variants
    /// with a `with` expression, and this instance never changes.
    /// </summary>
    public static readonly BakedLightSettings Default = new();

    /// <summary>How large each area is, in the fixture's reach.</summary>
    public float RegionScale { get; init; } = 1.5f;
    /// <summary>
    /// This lower bound on an area's size has to stay at or below MaxRegion, or the two no longer
    /// describe a range.
    /// </summary>
    public float MinRegion { get; init; } = 3f;
    /// <summary>
    /// This upper bound on an area's size is in the same unit as MinRegion, and the default allows
    /// five times MinRegion.
    /// </summary>
    public float MaxRegion { get; init; } = 15f;

    /// <summary>How many points an area is sampled at, by the area's extent and by geometry found on it.</summary>
    public float SpacingDivisor { get; init; } = 25f;
    /// <summary>
    /// This lower bound on the sampling spacing has to stay at or below MaxSpacing. The defaults
    /// allow a fourfold range of spacing.
    /// </summary>
    public float MinSpacing { get; init; } = 0.15f;
    /// <summary>
    /// This upper bound on the sampling spacing goes with MinSpacing. It limits how coarse the
    /// sampling of an area can get.
    /// </summary>
    public float MaxSpacing { get; init; } = 0.6f;
    public float Clip { get; init; } = 0.99f;

    /// <summary>Where a geometric sample starts along its ray, and where the half-diagonal check stops short of the fixture.</summary>
    public float FixtureClearance { get; init; } = 0.3f;

    /// <summary>
    /// Reach from a fixture inside a brush, in the tracer's unit: a ray from a
    /// fixture contained in one is treated as hidden by it, but a ray reaching
    /// just past the surface carrying it still sees the fixture.
    /// </summary>
    public float CoLocated { get; init; } = 1f;

    /// <summary>Fewest receiving points an area is sampled at, so a corner has enough for its spread to mean anything.</summary>
    public int MinSamples { get; init; } = 40;

    /// <summary>How different hit distances between adjacent points has to be, in the fixture's reach, for there to be a corner at all.</summary>
    public float MinSpread { get; init; } = 0.015f;

    /// <summary>How far along the line from a fixture to another the near area will reach, as a fraction of the fixture's reach, before the far one stops reading as a second fixture.</summary>
    public float MaxOccluded { get; init; } = 0.9f;

    /// <summary>Share of the light that is on the lightmap by the time some of it has left, to call a light baked.</summary>
    public float BakedShare { get; init; } = 0.25f;

    /// <summary>How far to one side a real change of light on the map is, relative to one another, to call a light not baked.</summary>
    public float MinLocalisation { get; init; } = -0.02f;

    /// <summary>Slack on the "does not read as a hue" ends of the colour circle, since a measured chromaticity does not land exactly on a prediction from the colours.</summary>
    public float BakedHue { get; init; } = 0.35f;

    /// <summary>Share of the light on the lightmap below which a light is called not baked.</summary>
    public float NotBakedShare { get; init; } = 0.1f;

    /// <summary>How close to the direction the map's other lights shift the colour for the locus to read as unchanged by the fixture's own light.</summary>
    public float NotBakedHue { get; init; } = 0.1f;

    /// <summary>
    /// Whether a sample finds the fixture's own area: where a plane facing the
    /// fixture sits in the blind spot on the measuring brush's side rather than
    /// the exposed one, the exposed one is used instead.
    /// </summary>
    public bool Localise { get; init; } = true;

    public float HueSaturation { get; init; } = 0.3f;
}
