using System.Globalization;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The procedural replacement for the cockpit glass texture (<c>mgf_glass01</c>). Each cell of a 10-cell repeat may hold one
/// short, near-straight arc placed and shaped from a hash of the cell's coordinates. The whole pattern fades out as it
/// minifies, following the footprint the original's trilinear filter used to pick its mip level.<para>
/// Constants: about 65% of cells hold an arc, with a radius of 3-9 cells and a stroke extent of 0.2-0.6. Brightness is
/// 0.26 times a per-arc factor in [0.35, 1). The generated source is byte-deterministic: hash constants are u32 literals
/// and float constants are formatted with the invariant culture.</para></summary>
public static class CanopyGlass
{
    /// <summary>The archive basename of the glass texture this replaces.</summary>
    public const string Texture = "mgf_glass01";

    /// <summary>
    /// With 10 cells per repeat, a uv step of 0.1 crosses one cell, so one texture repeat holds a
    /// 10 by 10 grid of possible arcs.
    /// </summary>
    private const float CellsPerRepeat = 10f;
    // Share of cells that hold an arc.
    private const float Presence = 0.65f;
    // Arc radius 3-9 cells; stroke extent 0.2-0.6.
    private const float RadiusMin = 3f;
    /// <summary>
    /// The shader squares a hash byte before this spread, so radii cluster near 3 cells: a byte of
    /// 0.5 gives 3 + 6*0.25 = 4.5 cells.
    /// </summary>
    private const float RadiusSpread = 6f;
    /// <summary>
    /// The shader divides this extent by 2R and clamps the result at 2.6 before taking the cosine.
    /// A 0.6 extent on a radius of 3 gives cos(0.1), a short near-straight stroke.
    /// </summary>
    private const float LengthMin = 0.2f;
    private const float LengthMax = 0.6f;
    // Brightness 0.26*[0.35..1).
    private const float Brightness = 0.26f;
    private const float BrightnessLow = 0.35f;
    /// <summary>
    /// The shader fades by LineTexels / tpp once the old texture's footprint passes one texel per
    /// pixel. At 4 texels per pixel that factor is 0.25.
    /// </summary>
    private const float LineTexels = 1f;
    /// <summary>
    /// The second factor is 2 - tpp*2/8, clamped to [0, 1]. It starts falling at 4 texels per pixel
    /// and reaches zero at 8, and the shader returns black early from that point.
    /// </summary>
    private const float FadeOutTexels = 8f;

    // Whether a material's first texture is the glass texture this replaces.
    public static bool Uses(string texture0) => texture0 == Texture;

    public static GlassLook Look(Core.Game.CanopyGlassMode mode) => mode switch
    {
        Core.Game.CanopyGlassMode.Off => GlassLook.Hidden,
        Core.Game.CanopyGlassMode.Original => GlassLook.Texture,
        _ => GlassLook.Procedural,
    };

    /// <summary>
    /// Fixed format and invariant culture keep the shader text byte-identical on every machine: 10f
    /// prints as "10.0" and 0.65f as "0.65", never "10" or "0,65", both of which would break the
    /// shader source.
    /// </summary>
    private static string F(float v) => v.ToString("0.0#####", CultureInfo.InvariantCulture);

    /// <summary>
    /// The shader scans four cells, the 2x2 block whose centres surround p. An arc must end within
    /// that block or it gets clipped at cell edges. Adding 65536 keeps negative cell indices
    /// positive before the cast to uint, and the second hash is salted so that a and b are
    /// independent.
    /// </summary>
    public static readonly string Functions =
        // A u32 mixer over the cell coordinates; canopy_bytes splits a hash into four bytes in [0,1].
        "uint canopy_hash(uvec2 c) {" + "\r\n    uint h = c.x * 0x8da6b343u ^ c.y * 0xd8163841u;" +
        "\r\n    h ^= h >> 15u; h *= 0x2c1b3c6du;" + "\r\n    h ^= h >> 12u; h *= 0x297a2d39u;" + "\r\n    h ^= h >> 15u;" +
        "\r\n    return h;" + "\r\n}" +
        "\r\nvec4 canopy_bytes(uint h) {" + "\r\n    return vec4(uvec4(h, h >> 8u, h >> 16u, h >> 24u) & uvec4(255u)) * (1.0 / 255.0);" + "\r\n}" +
        "\r\nvec3 canopy_glass(vec2 uv, vec3 shade) {" +
        "\r\n    vec2 p = uv * " + F(CellsPerRepeat) + ";" +
        "\r\n    vec2 dpx = dFdx(p);" +
        "\r\n    vec2 dpy = dFdy(p);" +
        "\r\n    float lx = length(dpx);" +
        "\r\n    float ly = length(dpy);" +
        "\r\n    // Cells per pixel across the line (its one-pixel width), and the original's texels per pixel along the wider" +
        "\r\n    // axis: the footprint its trilinear filter's mip level follows." +
        "\r\n    float cpp = max(0.5 * (lx + ly), 1e-6);" +
        "\r\n    float tpp = max(lx, ly) * " + F(25.6f) + ";" +
        "\r\n    float fade = min(" + F(LineTexels) + " / tpp, 1.0) * clamp(2.0 - tpp * " + F(2f / FadeOutTexels) + ", 0.0, 1.0);" +
        "\r\n    if (fade <= 0.0)" +
        "\r\n        return vec3(0.0);" +
        "\r\n    float sum = 0.0;" +
        "\r\n    vec2 base = floor(p - 0.5);" +
        "\r\n    for (int i = 0; i < 4; i++) {" +
        "\r\n        vec2 cell = base + vec2(float(i & 1), float(i >> 1));" +
        "\r\n        uvec2 cu = uvec2(ivec2(cell) + ivec2(65536));" +
        "\r\n        vec4 a = canopy_bytes(canopy_hash(cu));" +
        "\r\n        vec4 b = canopy_bytes(canopy_hash(cu + uvec2(0x3c6ef372u, 0xa54ff53au)));" +
        "\r\n        if (a.x >= " + F(Presence) + ")" +
        "\r\n            continue;" +
        "\r\n        float R = " + F(RadiusMin) + " + " + F(RadiusSpread) + " * a.y * a.y;" +
        "\r\n        float ang = a.z * 6.2831853;" +
        "\r\n        vec2 u0 = vec2(cos(ang), sin(ang));" +
        "\r\n        float cphi = cos(min(mix(" + F(LengthMin) + ", " + F(LengthMax) + ", a.w) / (2.0 * R), 2.6));" +
        "\r\n        vec2 q = p - (cell + 0.5 + (b.xy - 0.5) * 0.5 - R * u0);" +
        "\r\n        float lq = max(length(q), 1e-6);" +
        "\r\n        float along = dot(q, u0);" +
        "\r\n        float taper = smoothstep(cphi, mix(cphi, 1.0, 0.55), along / lq);" +
        "\r\n        // A faint wave along the arc (the original's strokes waver more; kept small with the straighter shapes)." +
        "\r\n        float wave = (b.w - 0.5) * 0.02 * sin(R * atan(dot(q, vec2(-u0.y, u0.x)), along) * 10.0 + b.w * 6.2831853);" +
        "\r\n        sum += clamp(1.0 - abs(lq - R - wave) / cpp, 0.0, 1.0) * taper * mix(" + F(BrightnessLow) + ", 1.0, b.z * b.z);" +
        "\r\n    }" +
        "\r\n    return min(sum * fade * " + F(Brightness) + " * shade, vec3(1.0));" +
        "\r\n}";
}
