using System;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The render state of a mesh part, by its texture's blending record, whether
/// it is lightmapped or environment-mapped, whether its texture's alpha is
/// transparency, and the part's own alpha.
/// </summary>
public static class MeshShading
{
    /// <summary>The alpha test threshold for punch-through textures.</summary>
    public const float PunchthroughAlphaTest = 0.35f;

    /// <summary>
    /// An alpha small enough to hide a part without making it exactly zero.
    /// </summary>
    public const float HiddenAlpha = 0.001f;

    public static MeshRenderState Classify(string? txiBlending, bool lightmapped, bool envMapped, bool textureAlphaIsTransparency, float partAlpha)
    {
        // Matching is exact and case-sensitive; a null record, or any other string, counts as
        // neither additive nor punch-through.
        var additive = txiBlending == "additive";
        var punchthrough = txiBlending == "punchthrough";
        // A part alpha below 1 counts as translucent, including HiddenAlpha; alpha of 1 or above
        // does not.
        var translucent = partAlpha < 1;

        // Lightmapped, not environment-mapped: blended when anything makes it
        // see-through, and writing depth unless it is additive.
        if (lightmapped && !envMapped)
        {
            // This branch comes first, so a lightmapped part that is also additive or
            // punch-through is still blended or opaque here, never Additive or cut out by the
            // punch-through threshold.
            return new MeshRenderState(
                translucent || textureAlphaIsTransparency || additive
                    ? MeshBlendMode.Blend
                    : MeshBlendMode.Opaque,
                AlphaTest: 0,
                DepthWrite: !additive,
                AlphaFromTexture: true);
        }

        // Additive: added over what is behind, without writing depth.
        if (additive)
        {
            // With an environment map the texture's alpha does not drive anything, so there is no
            // alpha test and alpha is not taken from the texture.
            return new MeshRenderState(
                MeshBlendMode.Additive,
                AlphaTest: envMapped ? null : 0,
                DepthWrite: false,
                AlphaFromTexture: !envMapped);
        }

        // Punch-through: drawn solid, cut out by the alpha test.
        if (punchthrough)
        {
            // Punch-through is drawn opaque whatever the part alpha is, so a translucent part with
            // this record is not blended.
            return new MeshRenderState(
                MeshBlendMode.Opaque,
                AlphaTest: envMapped ? null : PunchthroughAlphaTest,
                DepthWrite: true,
                AlphaFromTexture: !envMapped);
        }

        // Environment-mapped: the texture's alpha is not used, only the
        // part's own alpha decides the blend.
        if (envMapped)
        {
            // textureAlphaIsTransparency is ignored here, since the texture's alpha is not read
            // for environment-mapped parts.
            return new MeshRenderState(
                translucent
                    ? MeshBlendMode.Blend
                    : MeshBlendMode.Opaque,
                AlphaTest: null,
                DepthWrite: true,
                AlphaFromTexture: false);
        }

        // Everything else: blended when the part or its texture is
        // see-through, and always writing depth.
        return new MeshRenderState(
            translucent || textureAlphaIsTransparency
                ? MeshBlendMode.Blend
                : MeshBlendMode.Opaque,
            AlphaTest: 0,
            DepthWrite: true,
            AlphaFromTexture: true);
    }
}
