namespace Pelbenia.Core.World;

/// <summary>
/// The programmable effects: overlay texture files and hooked models.
/// </summary>
public static class ProgFx
{
    /// <summary>
    /// The overlay id 1426 maps to fx_tex_stealth in OverlayTexture, so this value is not an
    /// overlay id there.
    /// </summary>
    public const int StealthDistortion = 1800;

    /// <summary>The impacts' one second.</summary>
    public const float ImpactSeconds = 1f;

    /// <summary>An overlay effect's texture file basename, null for other ids
    /// (1401-1412 are fx_tex_01..12, 1413-1425 fx_tex_14..26, 1426 is fx_tex_stealth).</summary>
    public static string? OverlayTexture(int id)
    {
        // The second range skips a number: 1413 becomes fx_tex_14, so no id yields fx_tex_13. The
        // format pads to two digits, so 1405 gives fx_tex_05.
        return (id - 1400) switch
        {
            >= 1 and <= 12 => $"fx_tex_{id - 1400:00}",
            >= 13 and <= 25 => $"fx_tex_{(id - 1400) + 1:00}",
            26 => "fx_tex_stealth",
            _ => null
        };
    }

    /// <summary>A hooked effect's model and skin, null for other ids.</summary>
    public static (string Model, string Skin)? HookedModel(int id)
    {
        // Only these three ids have hooked models; any other id gives null.
        return id switch
        {
            1700 => ("v_medal_dur", "medalhook"),
            1701 => ("v_revmask1_dur", "revmask1hook"),
            1702 => ("v_revmask2_dur", "revmask2hook"),
            _ => null
        };
    }
}
