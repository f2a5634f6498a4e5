namespace Pelbenia.Core.Lighting;

/// <summary>
/// The per-layer strengths and falloffs of the saber-glow world light, each the
/// user's INI value scaled by this project's calibration and then, after the three
/// strengths, by the install factor.
/// </summary>
public readonly record struct SaberLightParameters(
    float Room,
    float Creature,
    float Object,
    float Radius,
    float Smoke = SaberLights.SmokeStrength,
    float Cap = SaberLights.SurfaceCap) {
    /// <summary>
    /// The built-in strengths, falloff, smoke strength and surface cap.
    /// </summary>
    public static SaberLightParameters Default
        => new(SaberLights.RoomStrength, SaberLights.CreatureStrength, SaberLights.ObjectStrength,
            SaberLights.Radius, SaberLights.SmokeStrength, SaberLights.SurfaceCap);
}
