using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Scene;

/// <summary>Area grass, read from the ARE at load. Everything here is authored and build-time only.
///
/// Blade density is <c>grass_density</c>: blades per unit of triangle AREA, rounded to the nearest whole blade
/// (half-even).
///
/// The blade size is <c>Grass_QuadSize</c> — the same value is both the height the blade is built with and the sway
/// rate. Emissive is read for TSL only; elsewhere it is null.</summary>
public sealed class GrassSettings
{
    /// <summary>The texture used when the area names none; also the SURFACEMAT column that says a material grows grass.</summary>
    public const string DefaultTexture = "grass";

    /// <summary>One SURFACEMAT row per material id.</summary>
    public const int MaterialRows = 32;

    public string Texture { get; init; } = DefaultTexture;

    /// <summary>Blades per unit of triangle area; keyed "Grass_Density".</summary>
    public float Density { get; init; }

    /// <summary>"Grass_QuadSize".</summary>
    public float QuadSize { get; init; }

    public float ProbabilityLL { get; init; } = 0.25f;
    public float ProbabilityLR { get; init; } = 0.25f;
    public float ProbabilityUL { get; init; } = 0.25f;
    public float ProbabilityUR { get; init; } = 0.25f;

    /// <summary>"Grass_Diffuse".</summary>
    public Vector3 Diffuse { get; init; }

    public Vector3 Ambient { get; init; }

    /// <summary>"Grass_Emissive", TSL only.</summary>
    public Vector3? Emissive { get; init; }

    /// <summary>Whether the SURFACEMAT row for a face's material says the ground there grows grass; 32 rows.</summary>
    public bool[] GrassMaterials { get; init; } = new bool[MaterialRows];

    public bool Grows(int material)
        => (uint)material < (uint)GrassMaterials.Length && GrassMaterials[material];

    /// <summary>The module has grass at all: a positive density and at least one material that grows it.</summary>
    public bool Any => Density > 0 && Array.IndexOf(GrassMaterials, true) >= 0;

    /// <summary>The shading rule of a blade: emissive when the area names an emissive colour, lightmapped when the
    /// triangle carries a lightmap.</summary>
    public GrassBladeRule BladeRule(bool lightmapped) => Emissive is not null
        ? (lightmapped ? GrassBladeRule.EmissiveLightmap : GrassBladeRule.Emissive)
        : (lightmapped ? GrassBladeRule.Lightmap : GrassBladeRule.Lit);

    /// <summary>Reads the area's grass fields. Absent keys read as zero; the four quarter odds are normalised to sum
    /// to one.</summary>
    public static GrassSettings Read(GffStruct are, TwoDATable surfacemat, GameKind game)
    {
        var texture = are.GetString("Grass_TexName", "").Trim().ToLowerInvariant();
        var ll = are.GetFloat("Grass_Prob_LL", 0f);
        var lr = are.GetFloat("Grass_Prob_LR", 0f);
        var ul = are.GetFloat("Grass_Prob_UL", 0f);
        var ur = are.GetFloat("Grass_Prob_UR", 0f);
        var sum = ll + lr + ul + ur;
        // All four odds absent sums to zero and the divisions make them NaN; Quarter then always
        // gives 0.
        if (sum != 1f)
        {
            // Normalise once, at load.
            ll /= sum;
            lr /= sum;
            ul /= sum;
            ur /= sum;
        }
        var rows = new bool[MaterialRows];
        if (surfacemat is not null)
        {
            // Rows past the table's end, or past 32, stay false.
            for (var i = 0; i < MaterialRows && i < surfacemat.RowCount; i++)
            {
                // The "grass" column of SURFACEMAT marks a material as growing grass only when it
                // holds exactly 1.
                rows[i] = surfacemat.GetInt(i, DefaultTexture) == 1;
            }
        }
        var settings = new GrassSettings
        {
            Texture = texture.Length > 0 ? texture : DefaultTexture,
            Density = are.GetFloat("Grass_Density", 0f),
            QuadSize = are.GetFloat("Grass_QuadSize", 0f),
            Diffuse = AreaInfo.Color(are, "Grass_Diffuse"),
            Ambient = AreaInfo.Color(are, "Grass_Ambient"),
            Emissive = game == GameKind.TSL ? AreaInfo.Color(are, "Grass_Emissive") : null,
            ProbabilityLL = ll,
            ProbabilityLR = lr,
            ProbabilityUL = ul,
            ProbabilityUR = ur,
            GrassMaterials = rows,
        };
        return settings;
    }

    /// <summary>Cumulative odds, walked left to right — LL, then LR, then UL, then UR as written.</summary>
    public int Quarter(float r)
    {
        // Anything left over after the four bands, as from float rounding, falls back to quarter
        // 0.
        if (r < ProbabilityLL) return 0;
        r -= ProbabilityLL;
        if (r < ProbabilityLR) return 1;
        r -= ProbabilityLR;
        if (r < ProbabilityUL) return 2;
        r -= ProbabilityUL;
        return r < ProbabilityUR ? 3 : 0;
    }
}
