using System.Globalization;
using System.Numerics;

using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Lighting;

/// <summary>Bump-alpha tangent-space normal mapping: the txi lookups, the choice between bumped reflection and dot3, and their shading terms.</summary>
public static class BumpShading
{
	/// <summary>The environment cube (<c>envmaptexture</c>), falling back to <c>bumpyshinytexture</c>.</summary>
	public static string EnvTexture(TxiFile? txi)
		=> txi?.GetString("envmaptexture") ?? txi?.GetString("bumpyshinytexture");

	/// <summary>The bump map (<c>bumpmaptexture</c>).</summary>
	public static string BumpTexture(TxiFile? txi) => txi?.GetString("bumpmaptexture");

	/// <summary><c>wateralpha</c>, default opaque.</summary>
	public static float WaterAlpha(TxiFile? txi) => txi?.GetFloat("wateralpha") ?? 1f;

	/// <summary>
	/// Bumped reflection needs all three: a cube environment, a bump map and tangent-space data.
	/// </summary>
	public static bool BumpedReflection(bool cubeEnv, BumpKind bump, bool tangentSpace)
		=> cubeEnv && bump != BumpKind.Invalid && tangentSpace;

	/// <summary>
	/// Dot3 never applies once bumped reflection is chosen; a lightmapped mesh takes it only when
	/// skinned.
	/// </summary>
	public static bool Dot3(bool bumpedReflection, BumpKind bump, bool tangentSpace, bool lightmapped, bool skinned)
		=> !bumpedReflection && (skinned || !lightmapped) && bump != BumpKind.Invalid && tangentSpace;

	/// <summary>The skinned dot3 pass is drawn for every game.</summary>
	public static bool SkinnedDot3Drawn(GameKind game) => true;

	/// <summary>A skinned mesh's diffuse scale 1.0, its alpha intensity from <c>bumpintensity</c> (1 when missing) and the specular colour of <see cref="Dot3Terms"/>.</summary>
	public static (float DiffuseScale, float AlphaIntensity, Vector3 SpecularColour) SkinnedDot3Terms(TxiFile? bumpTxi)
	{
		// Only the specular colour is reused; the diffuse and specular intensities are replaced
		// for skinned meshes.
		var (_, _, pointLightColour) = Dot3Terms(bumpTxi);

		return (1f, bumpTxi?.GetFloat("bumpintensity") ?? 1f, pointLightColour);
	}

	/// <summary>The diffuse and specular bump intensities, each zero when <c>isdiffusebumpmap</c> or <c>isspecularbumpmap</c> is off, and the <c>specularcolor</c>.</summary>
	public static (float DiffuseScale, float AlphaIntensity, Vector3 SpecularColour) Dot3Terms(TxiFile? bumpTxi)
	{
		// A missing file or key counts as on, so both intensities default to 1.
		bool diffuse = (bumpTxi?.GetInt("isdiffusebumpmap") ?? 1) != 0;
		bool specular = (bumpTxi?.GetInt("isspecularbumpmap") ?? 1) != 0;
		// Off zeroes the term rather than skipping it, so callers can always multiply by it.
		float alphaIntensity = diffuse ? bumpTxi?.GetFloat("diffusebumpintensity") ?? 1f : 0f;
		float specularScale = specular ? bumpTxi?.GetFloat("specularbumpintensity") ?? 1f : 0f;
		Vector3 specular3 = Vector3.Zero;

		if (bumpTxi?.GetString("specularcolor") is { } v)
		{
			// Components may be separated by spaces or tabs; runs of separators give no empty
			// parts.
			var parts = v.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);

			// A missing or unparsable component reads as 0, so "1 0.5" gives (1, 0.5, 0).
			float Part(int i) => i < parts.Length
				&& float.TryParse(parts[i], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;

			specular3 = new Vector3(Part(0), Part(1), Part(2));
		}

		// The tuple names do not match the slots: the diffuse intensity goes out as DiffuseScale
		// and the specular one as AlphaIntensity.
		return (alphaIntensity, specularScale, specular3);
	}

	/// <summary>One tangent-space dot3 light: the diffuse <c>min(1, p + (n.l)*c1*att)</c> tinted by the bump texel's rgb, plus a pow(n.h, 16) specular from <paramref name="c0"/> weighted by one minus the texel's alpha, clamped to 0..1.</summary>
	public static Vector3 Dot3Colour(Vector3 n, Vector3 l, Vector3 h, Vector4 t, Vector3 c1, Vector3 c0, float att, Vector3 p)
	{
		float nl = Math.Clamp(Vector3.Dot(n, l), 0f, 1f);
		float nh = Math.Clamp(Vector3.Dot(n, h), 0f, 1f);
		// A half vector pointing below the surface (negative Z in tangent space) gives no
		// highlight; for example nh = 0.9 gives about 0.185.
		float spec = MathF.Pow((h.Z >= 0f ? 1f : 0f) * nh, 16f);
		// The diffuse is capped at one before the texel tint, so a bright light cannot push past
		// the texel's own colour.
		Vector3 diffuse = Vector3.Min(Vector3.One, p + nl * c1 * att);

		return Vector3.Clamp(new Vector3(t.X, t.Y, t.Z) * diffuse + att * c0 * spec * (1f - t.W), Vector3.Zero, Vector3.One);
	}

	/// <summary>The skinned variant: the light's term without the ambient, then the ambient <paramref name="p"/> weighted by the bump texel's rgb, clamped to one.</summary>
	public static Vector3 SkinnedDot3Colour(Vector3 n, Vector3 l, Vector3 h, Vector4 t, Vector3 c1, Vector3 c0, float att, Vector3 p)
	{
		// Passing zero ambient leaves the light's term alone, so the ambient is added afterwards
		// with its own texel weighting.
		var d = Dot3Colour(n, l, h, t, c1, c0, att, Vector3.Zero);

		return Vector3.Min(Vector3.One, d + new Vector3(t.X, t.Y, t.Z) * p);
	}

	/// <summary>An orthonormal tangent frame about the normal (falling back to <paramref name="a14"/>, then +Z), with <paramref name="a12"/>, <paramref name="a13"/> and <paramref name="a14"/> projected into it.</summary>
	public static (Vector3 Normal, Vector3 Tangent, Vector3 
			FrameA, Vector3 FrameB, Vector3 FrameC) Frame(Vector3 normal, Vector3 a12, Vector3 a13, Vector3 a14)
	{
		// Degenerate normals fall back to the third input, then +Z, so the frame is always
		// defined.
		var n = normal.LengthSquared() > 1e-12f ? Vector3.Normalize(normal)
			: a14.LengthSquared() > 1e-12f ? Vector3.Normalize(a14) : Vector3.UnitZ;

		// At least one of X and Y is off the normal's axis, which makes the final fallback
		// non-null.
		var t = Perpendicular(a12, n) ?? Perpendicular(a13, n)
			?? Perpendicular(Vector3.UnitX, n) ?? Perpendicular(Vector3.UnitY, n)!.Value;

		var b = Vector3.Cross(n, t);
		Vector3 Project(Vector3 a) => new(Vector3.Dot(a, t), Vector3.Dot(a, b), Vector3.Dot(a, n));

		return (n, t, Project(a12), Project(a13), Project(a14));
	}

	private static Vector3? Perpendicular(Vector3 v, Vector3 n)
	{
		// This is a Gram-Schmidt step: the part of v along n is removed.
		var p = v - n * Vector3.Dot(v, n);

		return p.LengthSquared() > 1e-8f ? Vector3.Normalize(p) : null;
	}

	/// <summary>The reflected eye vector, <c>normal*(2*(n.e)/(n.n))-e</c>.</summary>
	public static Vector3 Reflect(Vector3 n, Vector3 e)
		=> 2f * n * (Vector3.Dot(n, e) / Vector3.Dot(n, n)) - e;
}
