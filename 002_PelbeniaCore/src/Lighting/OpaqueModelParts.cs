using System.Numerics;

using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// Samples a texture's level-0 alpha under a mesh's faces, in texel space: a grid of points over
/// each face's uv triangle, the texture tiling as it does when drawn.
/// </summary>
public static class OpaqueModelParts
{
	/// <summary>How many samples a whole mesh may take before the grid is spread out.</summary>
	public const int MaxSamples = 65_536;

	/// <summary>
	/// Whether a texture's level-0 alpha is solid (fully opaque) at every grid point under the
	/// faces the uvs cover, so a part with a transparent texture can be drawn opaque. A texture
	/// whose level 0 has no alpha below full is solid; a mesh without uvs, or with no face that
	/// takes a sample, is not.
	/// </summary>
	public static bool FootprintIsSolid(TextureData texture, Vector2[]? uv, MdlFace[] faces)
	{
		if (uv == null || uv.Length == 0)
		{
			return false;
		}
		if (texture.LevelZeroAlphaStats.Min == 255)
		{
			return true;
		}
		var alpha = texture.LevelZeroAlphaMap;
		int width = texture.Width, height = texture.Height;
		float step = SampleStep(width, height, uv, faces);
		int sampled = 0;
		foreach (var face in faces)
		{
			var (count, clipped) = FaceSamples(alpha, width, height, uv, face, 1f, step);
			if (clipped > 0)
			{
				return false;
			}
			sampled += count;
		}
		return sampled > 0;
	}

	/// <summary>
	/// The grid spacing, in texels, shared by every face of a mesh: one texel, widened so the
	/// faces' total uv area holds no more than <see cref="MaxSamples"/> points.
	/// </summary>
	public static float SampleStep(int width, int height, Vector2[] uv, MdlFace[] faces)
	{
		double area = 0;
		foreach (var face in faces)
		{
			if (Corners(uv, face, width, height) is var (a, b, c))
			{
				area += MathF.Abs(Cross(b - a, c - a)) * 0.5f;
			}
		}
		return MathF.Max(1f, (float)Math.Sqrt(area / MaxSamples));
	}

	/// <summary>
	/// The grid points that fall inside the face's uv triangle, and how many of them have an alpha
	/// below <paramref name="alphaTest"/>. None for a face whose indices run past the uvs.
	/// </summary>
	public static (int Count, int Clipped) FaceSamples(byte[] alpha, int width, int height, Vector2[] uv, MdlFace face,
		float alphaTest, float step)
	{
		if (Corners(uv, face, width, height) is not var (a, b, c))
		{
			return (0, 0);
		}
		float area = Cross(b - a, c - a);
		if (MathF.Abs(area) < 1e-6f)
		{
			return (0, 0);
		}
		var min = Vector2.Min(a, Vector2.Min(b, c));
		var max = Vector2.Max(a, Vector2.Max(b, c));
		int count = 0, clipped = 0;
		// Points sit at the middle of each grid cell, so a face one texel wide still takes one.
		for (float y = MathF.Floor(min.Y / step) * step + step * 0.5f; y <= max.Y; y += step)
		{
			for (float x = MathF.Floor(min.X / step) * step + step * 0.5f; x <= max.X; x += step)
			{
				var p = new Vector2(x, y);
				// Either winding: the three edge tests share the sign of the face's own area.
				float u = Cross(b - a, p - a) / area, v = Cross(c - b, p - b) / area, w = Cross(a - c, p - c) / area;
				if (u < 0f || v < 0f || w < 0f)
				{
					continue;
				}
				count++;
				if (Bilinear(alpha, width, height, x, y) < alphaTest)
				{
					clipped++;
				}
			}
		}
		return (count, clipped);
	}

	/// <summary>
	/// The alpha at a point in texel space, 0 to 1, blended from the four nearest texel centres;
	/// outside the texture it wraps.
	/// </summary>
	public static float Bilinear(byte[] alpha, int width, int height, float x, float y)
	{
		float fx = x - 0.5f, fy = y - 0.5f;
		int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
		float tx = fx - x0, ty = fy - y0;
		float At(int xx, int yy) => alpha[Wrap(yy, height) * width + Wrap(xx, width)] / 255f;
		float top = At(x0, y0) + (At(x0 + 1, y0) - At(x0, y0)) * tx;
		float bottom = At(x0, y0 + 1) + (At(x0 + 1, y0 + 1) - At(x0, y0 + 1)) * tx;
		return top + (bottom - top) * ty;
	}

	private static (Vector2 A, Vector2 B, Vector2 C)? Corners(Vector2[] uv, MdlFace face, int width, int height)
	{
		if (face.V0 >= uv.Length || face.V1 >= uv.Length || face.V2 >= uv.Length)
		{
			return null;
		}
		var size = new Vector2(width, height);
		return (uv[face.V0] * size, uv[face.V1] * size, uv[face.V2] * size);
	}

	private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

	private static int Wrap(int v, int size) => ((v % size) + size) % size;
}
