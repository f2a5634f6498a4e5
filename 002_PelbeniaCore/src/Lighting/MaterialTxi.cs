using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting
{
    /// <summary>
    /// The material keys a texture's TXI sets.
    /// </summary>
    public sealed record MaterialTxi(string? Blending, bool Decal, string? EnvMap, string? BumpMap,
        float WaterAlpha)
    {
        /// <summary>
        /// WaterAlpha defaults to 1, the value that HasMaterialKey treats as unset.
        /// </summary>
        public static readonly MaterialTxi None = new(null, false, null, null, 1f);

        public static MaterialTxi From(TxiFile? txi)
        {
            if (txi is null)
                return None;

            // Blending is lower-cased so callers can compare it exactly; any non-zero decal value
            // counts as set.
            return new MaterialTxi(
                Blending: txi.GetString("blending")?.ToLowerInvariant(),
                Decal: txi.GetInt("decal") is int decal && decal != 0,
                EnvMap: BumpShading.EnvTexture(txi),
                BumpMap: BumpShading.BumpTexture(txi),
                WaterAlpha: BumpShading.WaterAlpha(txi));
        }

        /// <summary>
        /// Whether an image's alpha channel is a transparency mask rather than data for an envmap or
        /// bump map.
        /// </summary>
        public bool AlphaIsTransparency(bool imageHasAlpha) => imageHasAlpha && EnvMap is null && BumpMap is null;

        /// <summary>
        /// Whether any material key is set at all.
        /// </summary>
        public bool HasMaterialKey => Blending is not null || Decal || EnvMap is not null
            || BumpMap is not null || WaterAlpha is not 1f;
    }
}
