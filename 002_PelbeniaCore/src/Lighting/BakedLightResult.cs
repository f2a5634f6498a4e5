namespace Pelbenia.Core.Lighting;

/// <summary>What baked lighting did to one area of the map, told as numbers.</summary>
public sealed record BakedLightResult(int Samples, float Region, float Occluded, float TermSpread, float Share, float ShareError, float Correlation, float HueShare, float NearLightmap, float FarLightmap, float NearTerm, float FarTerm, BakedVerdict Verdict, SurfacePoint? Wall, SurfacePoint? Floor)
{
    /// <summary>The near area's take, over the far one's on the lightmap.</summary>
    public float Localisation { get; init; } = float.NaN;

    /// <summary>How much the lightmap changes between the areas over how much the light's own term does.</summary>
    public float Contrast => NearTerm - FarTerm > 1e-4f ? (NearLightmap - FarLightmap) / (NearTerm - FarTerm) : float.NaN;
}
