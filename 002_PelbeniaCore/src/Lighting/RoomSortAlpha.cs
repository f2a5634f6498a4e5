using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// Whether a texture's mean alpha is its real one for classifying a room sort.
/// </summary>
public static class RoomSortAlpha
{
    /// <summary>A level-zero mean below this, on a texture whose header claims full alpha, is taken as
    /// the real one.</summary>
    public const float MaxMeasuredMean = 0.99f;

    /// <summary>The header's mean alpha, overruled by the level-zero scan when the header is
    /// contradicted.</summary>
    public static float Mean(TextureData texture) =>
        HeaderContradicted(texture) ? texture.LevelZeroAlphaStats.Mean : texture.AlphaMean;

    /// <summary>Whether an RGBA8 or DXT5 texture's header claims full alpha while its level-zero scan
    /// reads partial.</summary>
    public static bool HeaderContradicted(TextureData texture)
    {
        // Only RGBA8 and DXT5 are checked; a header mean below 1 is always trusted.
        bool stale = texture.HeaderAlphaMean is >= 1f and var _
            && texture.Format is TextureFormat.Rgba8 or TextureFormat.Dxt5;
        // Example: a header claiming 1.0 and a scan reading 0.7 makes Mean return 0.7; a scan
        // reading 0.995 keeps the header's value.
        return stale && texture.LevelZeroAlphaStats.Mean < MaxMeasuredMean;
    }
}
