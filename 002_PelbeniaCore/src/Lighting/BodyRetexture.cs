using Pelbenia.Core.Game;

namespace Pelbenia.Core.Lighting
{
    /// <summary>
    /// Which texture a body part draws when a replacement is given.
    /// </summary>
    /// <remarks>
    /// In TSL the <c>P_BaoDur_Arm</c> texture is kept whatever the replacement; the exemption is keyed
    /// to the game, not the name.
    /// </remarks>
    public static class BodyRetexture
    {
        /// <summary>The TSL texture that is never replaced.</summary>
        public const string TslKeptTexture = "P_BaoDur_Arm";

        /// <summary>
        /// The image a part draws, and the texture whose TXI describes its material.
        /// </summary>
        public readonly record struct PartTextures(string Image, string? MaterialTxi);

        public static PartTextures Resolve(string? ownTexture, string? replacement, GameKind game)
        {
            // A null own texture becomes empty so the name check below needs no null test; an
            // empty name yields no TXI.
            string own = ownTexture ?? "";
            string? ownTxi = own.Length > 0 ? own : null;

            // An empty replacement is treated like none, so the part keeps its own texture.
            if (string.IsNullOrEmpty(replacement)
                || (game == GameKind.TSL && own.Equals(TslKeptTexture, System.StringComparison.OrdinalIgnoreCase)))
            {
                return new PartTextures(own, ownTxi);
            }

            // The material still comes from the part's own texture, even when the image is
            // replaced.
            return new PartTextures(replacement, ownTxi);
        }
    }
}
