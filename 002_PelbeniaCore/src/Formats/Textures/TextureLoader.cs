using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Looks up a texture by base name through the resource stack and decodes it.
///
/// <para>Mod assets are probed first. Otherwise, when both a TPC and a TGA exist, the TPC
/// wins unless the TGA (or a DDS/4PC sibling) sits at a strictly higher-ranked location,
/// so a TGA in an override folder beats a TPC in the base archives.</para>
/// </summary>
public static class TextureLoader
{
    public static TextureData? Load(ResourceManager resources, string resRef)
    {
        // A mod asset that decodes wins outright, with no rank comparison. A decode failure falls
        // back to the normal lookup.
        var modTexture = LoadFromMod(resources, resRef);
        if (modTexture != null)
        {
            return modTexture;
        }

        var tpcId = new ResourceId(resRef, ResourceType.Tpc);
        var tgaId = new ResourceId(resRef, ResourceType.Tga);
        var tpc = resources.Locate(tpcId);
        var tga = resources.Locate(tgaId);
        if (tpc == null && tga == null)
        {
            return null;
        }

        // The TGA is taken when it is the only one found, or when some sibling outranks the TPC.
        if (tga != null && (tpc == null || !TpcWins(resources, resRef, tpc.Kind, tga.Kind)))
        {
            // TGA metadata comes from the TXI, else from the TPC's own.
            var texture = TgaReader.Read(tga.TryRead(tgaId)!);
            // The located TPC is passed along so that, without a TXI, the TGA takes on the TPC's
            // embedded metadata.
            texture.Txi = LoadTxi(resources, resRef, tpc);
            return texture;
        }

        // A TXI overrides the TPC's own metadata.
        var tpcTexture = TpcReader.Read(tpc!.TryRead(tpcId)!);
        // When no TXI exists, the TPC keeps whatever metadata its reader embedded.
        var txiBytes = resources.TryRead(new ResourceId(resRef, ResourceType.Txi));
        if (txiBytes != null)
        {
            tpcTexture.Txi = TxiFile.Parse(txiBytes);
        }

        return tpcTexture;
    }

    private static TextureData? LoadFromMod(ResourceManager resources, string resRef)
    {
        if (resources.ModAssets is not { } mod)
        {
            return null;
        }

        // Winner chooses among the listed types; this code relies only on it returning null when
        // the mod has none of them.
        ResourceType? kind = mod.Winner(resRef, new[] { ResourceType.Tpc, ResourceType.Dds, ResourceType.Tga });
        if (kind is null)
        {
            return null;
        }

        var id = new ResourceId(resRef, kind.Value);
        try
        {
            switch (kind.Value)
            {
                case ResourceType.Dds:
                {
                    var texture = DdsReader.Read(mod.TryRead(id)!);
                    // The overload without a TPC source re-locates the TPC through the resource
                    // stack for its embedded metadata.
                    texture.Txi = LoadTxi(resources, resRef);
                    return texture;
                }
                case ResourceType.Tpc:
                {
                    // A TXI overrides the TPC's own metadata.
                    var texture = TpcReader.Read(mod.TryRead(id)!);
                    var txiBytes = resources.TryRead(new ResourceId(resRef, ResourceType.Txi));
                    if (txiBytes != null)
                    {
                        texture.Txi = TxiFile.Parse(txiBytes);
                    }

                    return texture;
                }
                default:
                {
                    var texture = TgaReader.Read(mod.TryRead(id)!);
                    texture.Txi = LoadTxi(resources, resRef);
                    return texture;
                }
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Standalone metadata lookup (TXI, else the TPC's embedded metadata).</summary>
    public static TxiFile? LoadTxi(ResourceManager resources, string resRef)
    {
        return LoadTxi(resources, resRef, resources.Locate(new ResourceId(resRef, ResourceType.Tpc)));
    }

    /// <summary>
    /// TXI precedence matches Load: a standalone TXI always beats embedded TPC metadata.
    /// </summary>
    private static TxiFile? LoadTxi(ResourceManager resources, string resRef, IResourceSource? tpc)
    {
        var txiBytes = resources.TryRead(new ResourceId(resRef, ResourceType.Txi));
        if (txiBytes != null)
        {
            return TxiFile.Parse(txiBytes);
        }

        var tpcBytes = tpc?.TryRead(new ResourceId(resRef, ResourceType.Tpc));
        if (tpcBytes == null)
        {
            return null;
        }

        try
        {
            // This decodes the whole TPC just to read its metadata; a corrupt file yields null
            // rather than an exception.
            return TpcReader.Read(tpcBytes).Txi;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rank of a location — folder=4 &gt; rim=3 &gt; erf=2 &gt; anything else=1.
    /// </summary>
    public static int LocationRank(ResourceLocationKind kind) => kind switch
    {
        ResourceLocationKind.Directory => 4,
        ResourceLocationKind.Rim => 3,
        ResourceLocationKind.Erf => 2,
        _ => 1,
    };

    /// <summary>
    /// The TPC-over-TGA tiebreak: an existing TPC wins unless a TGA, DDS or 4PC exists at
    /// a strictly higher location rank. Absent siblings (null) lose.
    /// </summary>
    public static bool PrefersTpc(
        ResourceLocationKind? tpc,
        ResourceLocationKind? tga,
        ResourceLocationKind? dds = null,
        ResourceLocationKind? fourPc = null)
    {
        // Without a TPC there is nothing to prefer, so the TGA path is taken.
        if (tpc is not { } tpcKind)
        {
            return false;
        }

        int tpcRank = LocationRank(tpcKind);
        // Ties go to the TPC. Example: a TPC in a Rim (3) beats a TGA in an Erf (2) and one in
        // another Rim, but loses to a Directory (4) DDS.
        return NotAbove(tga, tpcRank) && NotAbove(dds, tpcRank) && NotAbove(fourPc, tpcRank);
    }

    private static bool NotAbove(ResourceLocationKind? other, int tpcRank)
        => other is not { } kind || LocationRank(kind) <= tpcRank;

    /// <summary>
    /// A TPC wins unless a TGA, DDS or 4PC of the same name is strictly above it in
    /// location rank.
    /// </summary>
    private static bool TpcWins(ResourceManager resources, string resRef, ResourceLocationKind tpc, ResourceLocationKind tga)
        => PrefersTpc(
            tpc, tga,
            resources.Locate(new ResourceId(resRef, ResourceType.Dds))?.Kind,
            resources.Locate(new ResourceId(resRef, ResourceType.FourPC))?.Kind);
}
