using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>A lightmap image: a <c>width*height</c> RGBA8 buffer used as shading data.</summary>
public sealed record LightmapImage(byte[] Rgba, int Width, int Height)
{
    /// <summary>Texel lookup at <paramref name="uv"/>.</summary>
    public Vector3 At(Vector2 uv) => LightmapSamples.Texel((Rgba, Width, Height), uv);
}
