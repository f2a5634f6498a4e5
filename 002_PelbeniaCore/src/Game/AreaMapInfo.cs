using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Game;

/// <summary>
/// The map area's <c>Map</c> struct (spec/ARE-GIT.md): the auto-map image, its pixel registration against the
/// title's map space, and the anchor pair for projecting world coordinates.
/// </summary>
/// <param name="Texture">Resource of the auto-map image — <c>lbl_map</c> + area ResRef, as TGA or TPC.</param>
/// <param name="ResX">The struct's <c>MapResX</c> value.</param>
/// <param name="NorthAxis">Rotation of the world axes relative to map space.</param>
/// <param name="MapZoom">Nominal 1 (spec SF.ARE.4-6)</param>
/// <param name="MapPt1">Map-space pixel of <see cref="WorldPt1"/>.</param>
/// <param name="MapPt2">Map-space pixel of <see cref="WorldPt2"/>.</param>
/// <param name="WorldPt1">Anchor world point; the zeros default when omitted (spec SF.ARE.4-5).</param>
/// <param name="Game">The title whose map space the points refer to.</param>
public sealed record AreaMapInfo(
    string Texture,
    int ResX,
    int NorthAxis,
    int MapZoom,
    Vector2 MapPt1, Vector2 MapPt2, Vector2 WorldPt1, Vector2 WorldPt2,
    GameKind Game = GameKind.K1)
{
    /// <summary>KOTOR1's map-space width.</summary>
    public const int K1Width = 440;
    /// <summary>TSL's map-space width.</summary>
    public const int TslWidth = 512;
    /// <summary>
    /// Map-space height, shared by both titles; normalized Y values scale by this.
    /// </summary>
    public const int Height = 256;
    /// <summary>Map-space width per title — 512 for TSL, 440 for KOTOR1.</summary>
    public static int AreaWidth(GameKind game) => game == GameKind.TSL ? TslWidth : K1Width;

    /// <summary><see cref="Game"/> names the engine's map space so TSL titles project on 512 (spec SF.Hazards.13-2).</summary>
    public int Width => AreaWidth(Game);

    /// <summary>The auto-map texture under the engine's <c>lbl_map</c> + area-ResRef convention.</summary>
    public static string TextureFor(string areaResRef) => $"lbl_map{areaResRef}";

    /// <summary>
    /// The area's Map struct, or null when the struct is missing, <c>MapResX</c> isn't &gt; 0, or the texture is missing (spec SF.ARE.4-4).
    /// The zeros defaults behave as absent (SF.ARE.4-5).
    /// </summary>
    public static AreaMapInfo? Read(GffStruct areRoot, string areaResRef, ResourceManager? resources, GameKind game = GameKind.K1)
    {
        GffStruct? map = areRoot.GetStruct("Map");
        if (map is null)
        {
            return null;
        }
        int resX = map.GetInt("MapResX", 0);
        // A zero, negative or missing MapResX means the area has no auto-map, so no info is
        // returned.
        if (resX <= 0)
        {
            return null;
        }
        string texture = TextureFor(areaResRef);
        // With no resource manager the texture check is skipped and the info is built anyway.
        if (resources is not null
            && !resources.Contains(new ResourceId(texture, ResourceType.Tga))
            && !resources.Contains(new ResourceId(texture, ResourceType.Tpc)))
        {
            // The map needs either the TGA or the TPC form of the texture; with neither, the area
            // has no usable map.
            return null;
        }
        // Some writers store MapPt as 0–1 floats, others as map-space ints (spec SF.Hazards.3-35).
        // The GFF's type code decides the branch, and floats scale by the title's map width and height.
        int width = AreaWidth(game);
        // Only MapPt1X's field type is checked, and the result decides how all four map-point
        // coordinates are read.
        bool normalized = map.GetField("MapPt1X")?.Type == GffFieldType.Float;
        // Adding 0.5 before the int cast rounds non-negative values to the nearest pixel. For
        // example, 0.5 × 440 + 0.5 = 220.5 becomes 220 on KOTOR1, and 0.5 × 512 + 0.5 becomes 256
        // on TSL.
        Vector2 Pt(string x, string y) => normalized
            ? new Vector2((int)(map.GetFloat(x) * width + 0.5f), (int)(map.GetFloat(y) * Height + 0.5f))
            : new Vector2(map.GetInt(x), map.GetInt(y));
        // World points are always read as floats, and MapZoom falls back to 1 when the field is
        // absent.
        return new AreaMapInfo(
            texture,
            resX,
            map.GetInt("NorthAxis"),
            map.GetInt("MapZoom", 1),
            Pt("MapPt1X", "MapPt1Y"), Pt("MapPt2X", "MapPt2Y"),
            new Vector2(map.GetFloat("WorldPt1X"), map.GetFloat("WorldPt1Y")),
            new Vector2(map.GetFloat("WorldPt2X"), map.GetFloat("WorldPt2Y")),
            game);
    }
}
