using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// Rules for a model's self-illuminated texture: its tone measure, the
/// emissive rule its material takes, the texture-space coverage of the
/// model's meshes and the layout of the texture's bright texels.
/// <para>
/// <b>AlphaIsTransparency</b>: texels at or below <see cref="OpaqueAlpha"/>
/// are not counted.
/// </para>
/// </summary>
public static class SelfIllumRules
{
	/// <summary>
	/// Share of counted texels at or above which a texture counts as glowing; the comparison
	/// against it lies outside this file.
	/// </summary>
	public const float GlowTexelShare = 0.15f;

	/// <summary>The mip the texture is measured at.</summary>
	public const int ToneMip = 2;

	/// <summary>Alpha above which a texel is object, not frame or cut-out (exactly the 127 alphatest pass).</summary>
	public const int OpaqueAlpha = 127;

	/// <summary>A placeable whose meshes cover at most this share of the texture is a dedicated part.</summary>
	public const float DedicatedCover = 0.5f;

	/// <summary>
	/// Width of the green and blue shoulders in SplitWeight: each ramps from 200/255 up to 216/255.
	/// </summary>
	public const float SplitKnee = 0.0627451f; // 16/255

	/// <summary>The larger side a coverage is rasterized at; texture and mesh share UVs, so the ratio is all that matters.</summary>
	public const int CoverageSide = 1024;

	/// <summary>The smallest fraction of the counted texels a patch must fill to be counted.</summary>
	public const float MinPatch = 0.005f;

	/// <summary>A bulb-bright texel: red from 234, or green or blue from 216.</summary>
	public static bool GlowTexel(byte r, byte g, byte b) => r >= 234 || g >= 216 || b >= 216;

	/// <summary>The texture's tone measure, or null for a cubemap, an unreadable payload or no counted texels.</summary>
	/// <param name="alphaIsTransparency">Skip texels at or below <see cref="OpaqueAlpha"/>.</param>
	public static TextureTone? Measure(TextureData? data, bool alphaIsTransparency)
	{
		if (data is null || data.IsCubeMap) return null;
		// Textures with fewer mips than ToneMip are measured at their last mip; a single-mip
		// texture is read at mip 0.
		var mip = Math.Min(ToneMip, data.MipCount - 1);
		byte[] pixels;
		try
		{
			pixels = data.ToRgba8(0, mip);
		}
		catch (InvalidDataException)
		{
			// A malformed mip chain must not kill the list build; the lighting
			// of it degrades instead (no stock emitter, no self-illum rule).
			return null;
		}
		var histogram = new int[256];
		int total = 0, glow = 0, dark = 0;
		double lum = 0;
		// Stepping by four RGBA bytes; a trailing partial texel is never read.
		for (int j = 0; j + 3 < pixels.Length; j += 4)
		{
			if (alphaIsTransparency && pixels[j + 3] <= OpaqueAlpha) continue;
			var r = pixels[j]; var g = pixels[j + 1]; var b = pixels[j + 2];
			// Rec. 601 luma rounded to an integer, so it indexes the 256-bin histogram directly;
			// pure white gives 255.
			var luma = (int)MathF.Round(0.299f * r + 0.587f * g + 0.114f * b);
			histogram[Math.Clamp(luma, 0, 255)]++;
			lum += luma;
			total++;
			if (GlowTexel(r, g, b)) glow++;
			if (luma < 128) dark++;
		}
		// With no counted texels the median and means are undefined, so no tone is returned.
		if (total == 0) return null;
		// Rounded-up half, so the median bin is the first bin holding at least half the texels;
		// with 5 texels, half is 3.
		var half = (total + 1) / 2;
		var cumulative = 0;
		var upper = 0;
		for (var i = 0; i < 256; i++)
		{
			cumulative += histogram[i];
			if (cumulative >= half) { upper = i; break; }
		}
		// Median luma, mean luma, glow share and dark share, all scaled to 0..1, plus the counted
		// texel total.
		return new(upper / 255f, (float)(lum / total / 255), (float)glow / total, (float)dark / total, total);
	}

	/// <summary>The emissive rule a material takes.</summary>
	public static EmissiveRule Classify(MaterialTxi material, bool animatedTexture, bool animateUv,
		bool keyed, bool placeable, float coveredShare, bool placeableAllMeshesFull) =>
		material.Decal || material.Blending == "additive" || animatedTexture || animateUv ? EmissiveRule.DecalAdditiveAnimated
		: keyed ? EmissiveRule.Keyed
		: placeable && coveredShare <= DedicatedCover ? EmissiveRule.DedicatedPart
		: placeableAllMeshesFull ? EmissiveRule.AllMeshesFull
		: EmissiveRule.ToneLevel;

	/// <summary>A texel's split weight: the strongest of its red, green and blue shoulders.</summary>
	public static float SplitWeight(byte r, byte g, byte b)
	{
		// Red ramps between 218 and 234, ending where GlowTexel starts counting red, so red weight
		// is full exactly at the red glow threshold.
		var dimming = SmoothStep(0.85490197f, 0.91764706f, r / 255f); // 218/255 to 234/255
		var threshold = 0.84705883f; // 216/255
		var gShoulder = SmoothStep(threshold - SplitKnee, threshold, g / 255f);
		var bShoulder = SmoothStep(threshold - SplitKnee, threshold, b / 255f);
		// The strongest shoulder is taken, so one bright channel alone can give full weight.
		return MathF.Max(dimming, MathF.Max(gShoulder, bShoulder));
	}

	/// <summary>The share of the model's texture space its meshes cover (any mesh, solid or trimesh), rasterized.</summary>
	public static float Coverage(IEnumerable<MdlMesh> meshes, int width, int height)
	{
		// A fresh grid, so earlier coverage is never carried in; MarkCovered is the call that adds
		// to an existing mask.
		var grid = new CoverageGrid(new bool[width * height], width, height);
		foreach (var mesh in meshes)
		{
			// Once every texel is covered, further meshes cannot change the share, so the loop
			// stops early.
			if (grid.Full) break;
			grid.Mark(mesh);
		}
		// The result is in 0..1, since each texel is counted at most once however many faces
		// overlap it.
		return (float)grid.Count / (width * height);
	}

	/// <summary>The texture at the size a coverage of it is rasterized at, at most <see cref="CoverageSide"/>, or null.</summary>
	public static (int Width, int Height)? CoverageSize(TextureData? data)
	{
		if (data is null || data.IsCubeMap) return null;
		var mip = Math.Min(ToneMip, data.MipCount - 1);
		var width = TextureData.MipDimension(data.Width, mip);
		var height = TextureData.MipDimension(data.Height, mip);
		// Halving both sides keeps the aspect ratio roughly; each side stays at least 1. A
		// 4096x2048 mip 2 is 1024x512 and needs no halving.
		while (Math.Max(width, height) > CoverageSide) { width = Math.Max(1, width / 2); height = Math.Max(1, height / 2); }
		return (width, height);
	}

	/// <summary>Whether the texture's TXI names a procedure type.</summary>
	public static bool Animated(TextureData? data)
	{
		var procedure = data?.Txi?.GetString("proceduretype");
		return !string.IsNullOrEmpty(procedure);
	}

	/// <summary>The tone image, or null for a cubemap or a payload the flood fill cannot read.</summary>
	public static (byte[] Rgba, int Width, int Height)? ToneImage(TextureData? data)
	{
		if (data is null || data.IsCubeMap) return null;
		var mip = Math.Min(ToneMip, data.MipCount - 1);
		try
		{
			// Uses the same mip choice as Measure and CoverageSize, so a covered mask built at
			// CoverageSize lines up texel for texel when no halving occurred.
			return (data.ToRgba8(0, mip), TextureData.MipDimension(data.Width, mip), TextureData.MipDimension(data.Height, mip));
		}
		catch (InvalidDataException)
		{
			return null;
		}
	}

	/// <summary>A texel's brightest channel over white.</summary>
	public static float Peak(byte r, byte g, byte b) => Math.Max(r, Math.Max(g, b)) / 255f;

	/// <summary>Chroma per peak (0 = white, 1 = a single channel), black reads as zero.</summary>
	public static float Saturation(byte r, byte g, byte b)
	{
		var max = Math.Max(r, Math.Max(g, b));
		var min = Math.Min(r, Math.Min(g, b));
		return max != 0 ? (float)(max - min) / max : 0;
	}

	/// <summary>Hermite smoothstep from <paramref name="lo"/> to <paramref name="hi"/>.</summary>
	public static float SmoothStep(float lo, float hi, float x)
	{
		var t = Math.Clamp((x - lo) / (hi - lo), 0, 1);
		return t * t * (3 - 2 * t);
	}

	/// <summary>
	/// The brightness layout of an image: the share of counted texels the
	/// bright ones are, the share of the bright texels held by their largest
	/// connected patch (edge adjacency, no wrap, 4-connectivity), how full
	/// that patch's bounding box is, the patch's share of all counted texels,
	/// and how many patches reach <see cref="MinPatch"/>.
	/// <paramref name="bright"/> marks glowing texels; images with no counted
	/// or no bright texels read as all zeros.
	/// </summary>
	public static BrightLayout Layout((byte[] Rgba, int Width, int Height) image, bool alphaIsTransparency,
		Func<byte, byte, byte, bool> bright, bool[]? counted = null)
	{
		var (rgba, width, height) = image;
		var total = width * height;
		var counted_ = 0;
		var brightCount = 0;
		var mask = new bool[total];
		for (var i = 0; i < total; i++)
		{
			if (counted is not null && !counted[i]) continue;
			if (alphaIsTransparency && rgba[i * 4 + 3] <= OpaqueAlpha) continue;
			counted_++;
			if (!bright(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2])) continue;
			mask[i] = true;
			brightCount++;
		}
		// Returns all zeros, so callers never divide by zero counts.
		if (counted_ == 0 || brightCount == 0) return new(0, 0, 0, 0, 0);

		var largest = 0;
		// Starts at 1 so the fill ratio never divides by zero; it is overwritten by the first
		// patch.
		var largestW = 1;
		var patches = 0;
		var seen = new bool[total];
		var stack = new Stack<int>();
		// Marking a texel as seen when it is pushed keeps a texel from entering the stack twice.
		void Visit(int v) { if (mask[v] && !seen[v]) { seen[v] = true; stack.Push(v); } }
		for (var start = 0; start < total; start++)
		{
			if (!mask[start] || seen[start]) continue;
			var size = 0;
			var minX = int.MaxValue;
			var minY = int.MaxValue;
			var maxX = -1;
			var maxY = -1;
			seen[start] = true;
			stack.Push(start);
			while (stack.Count > 0)
			{
				var v = stack.Pop();
				size++;
				var x = v % width;
				var y = v / width;
				if (x < minX) minX = x;
				if (x > maxX) maxX = x;
				if (y < minY) minY = y;
				if (y > maxY) maxY = y;
				if (x > 0) Visit(v - 1);
				if (x < width - 1) Visit(v + 1);
				if (y > 0) Visit(v - width);
				if (y < height - 1) Visit(v + width);
			}
			// The threshold is relative: at 10000 counted texels, a patch needs 50 texels.
			if (size >= MinPatch * counted_) patches++;
			if (size > largest)
			{
				largest = size;
				// Bounding box area, so a solid rectangle fills 1 and a diagonal streak fills much
				// less.
				largestW = (maxX - minX + 1) * (maxY - minY + 1);
			}
		}
		return new(
			(float)brightCount / counted_,
			(float)largest / brightCount,
			(float)largest / largestW,
			(float)largest / counted_,
			patches);
	}

	/// <summary>The mean <paramref name="weight"/> over an image's counted texels.</summary>
	public static float SplitShare((byte[] Rgba, int Width, int Height) image, bool alphaIsTransparency, Func<byte, byte, byte, float> weight, bool[]? counted = null)
	{
		var (rgba, width, height) = image;
		double sum = 0;
		var counted_ = 0;
		for (var p = 0; p < width * height; p++)
		{
			if (counted is not null && !counted[p]) continue;
			if (alphaIsTransparency && rgba[p * 4 + 3] <= OpaqueAlpha) continue;
			counted_++;
			sum += weight(rgba[p * 4], rgba[p * 4 + 1], rgba[p * 4 + 2]);
		}
		return counted_ != 0 ? (float)(sum / counted_) : 0;
	}

	/// <summary>Marks the texels of <paramref name="covered"/> the mesh covers.</summary>
	public static void MarkCovered(MdlMesh mesh, int width, int height, bool[] covered) =>
		new CoverageGrid(covered, width, height).Mark(mesh);

	/// <summary>The bright layout; <see cref="Patches"/> counts the patches that reach <see cref="MinPatch"/>.</summary>
	public readonly record struct BrightLayout(float Share, float LargestShare, float LargestFill, float LargestOfTexture, int Patches);

	/// <summary>Coverage in texture space: mark and count.</summary>
	private sealed class CoverageGrid
	{
		private readonly bool[] _covered;
		private readonly int[] _rowCount;
		private readonly int _width;
		private readonly int _height;
		private const int Band = 2;
		public int Count { get; private set; }
		public bool Full => Count == _covered.Length;

		public CoverageGrid(bool[] covered, int width, int height)
		{
			_covered = covered;
			_width = width;
			_height = height;
			_rowCount = new int[height];
			// Counts any coverage already in a shared mask, so Full and the row checks hold across
			// MarkCovered calls.
			for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) if (covered[y * width + x]) _rowCount[y]++;
			foreach (var n in _rowCount) Count += n;
		}

		/// <summary>
		/// A true modulo for negative values, so UVs outside 0..1 tile: -1 wraps to size-1.
		/// </summary>
		private static int Wrap(int v, int size) => ((v % size) + size) % size;

		private void Set(int row, int column)
		{
			ref var cell = ref _covered[row * _width + column];
			if (cell) return;
			cell = true;
			_rowCount[row]++;
			Count++;
		}

		/// <summary>Covers <paramref name="x0"/>..<paramref name="x1"/> of a row, wrapped: a run at least the row's width covers the whole row.</summary>
		private void SetRun(int row, int x0, int x1)
		{
			if (_rowCount[row] == _width) return; // fully covered: nothing to add
			// Long arithmetic keeps a very wide run from overflowing before it is clamped to the
			// whole row.
			if ((long)x1 - x0 + 1 >= _width) { x0 = 0; x1 = _width - 1; }
			var start = Wrap(x0, _width);
			var length = x1 - x0 + 1;
			if (start + length <= _width) { SetSpan(row, start, length); return; }
			// wraps horizontally: into two spans, never one cell at a time
			SetSpan(row, start, _width - start);
			// The remainder after the wrap continues from column 0; with width 8, start 6 and
			// length 4, it covers 6..7 and then 0..1.
			SetSpan(row, 0, start + length - _width);
		}

		/// <summary>Covers a non-wrapping row range, walking only the gaps a SIMD search skips to.</summary>
		private void SetSpan(int row, int start, int length)
		{
			var span = _covered.AsSpan(row * _width + start, length);
			var added = 0;
			for (var i = span.IndexOf(false); i >= 0;)
			{
				// Each gap is filled in bulk, and only the newly set cells are added to the
				// counts, so cells already covered are not counted twice.
				var end = span[i..].IndexOf(true);
				end = end < 0 ? span.Length : i + end;
				span[i..end].Fill(true);
				added += end - i;
				if (end >= span.Length) break;
				var next = span[end..].IndexOf(false);
				i = next < 0 ? -1 : end + next;
			}
			_rowCount[row] += added;
			Count += added;
		}

		public void Mark(MdlMesh mesh)
		{
			var uvs = mesh.Uv0;
			if (uvs is null) return;
			var width = _width;
			var height = _height;
			foreach (var f in mesh.Faces)
			{
				// UVs are scaled to texel units; the scale factors are the rasterized grid size,
				// not the texture size.
				var a = uvs[f.V0] * new Vector2(width, height);
				var b = uvs[f.V1] * new Vector2(width, height);
				var c = uvs[f.V2] * new Vector2(width, height);
				var xMin = (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X)));
				var xMax = (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X)));
				var yMin = (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y)));
				var yMax = (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y)));
				// A triangle whose UV box spans more than sixteen textures is skipped.
				if ((long)(xMax - xMin) * (yMax - yMin) > 16L * width * height) continue;
				// Twice the signed area; the sign follows winding, and Inside divides by it, so
				// either winding works.
				var area = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
				if (!(MathF.Abs(area) < 1e-6f)) // degenerate UVs cover no rows
				{
					for (var y = yMin; y <= yMax; y++)
					{
						var row = Wrap(y, height);
						if (_rowCount[row] == width) continue; // already covered
						if (Run(a, b, c, area, y, xMin, xMax) is (var x0, var x1)) SetRun(row, x0, x1);
					}
				}
				// The first vertex's texel is always marked, so a degenerate or sliver face still
				// covers at least one texel.
				Set(Wrap((int)MathF.Floor(a.Y), height), Wrap((int)MathF.Floor(a.X), width)); // the origin sample
			}
		}

		/// <summary>
		/// The tolerant three-edge coverage test (area sign ignores winding),
		/// evaluated at pixel centres: a non-rect scan can leave 1-px notches
		/// at triangles legal on Kotor UVs, and a notch reads as a hole cut
		/// in the glow. A thin borderline fringe classifies either way.
		/// </summary>
		private static bool Inside(Vector2 a, Vector2 b, Vector2 c, float area, int x, int y)
		{
			var px = x + 0.5f;
			var py = y + 0.5f;
			var aa = ((b.Y - c.Y) * (px - c.X) + (c.X - b.X) * (py - c.Y)) / area;
			var bb = ((c.Y - a.Y) * (px - c.X) + (a.X - c.X) * (py - c.Y)) / area;
			return aa >= -0.01f && bb >= -0.01f && 1 - aa - bb >= -0.01f;
		}

		/// <summary>
		/// The covered run of row <paramref name="y"/> inside
		/// <paramref name="x0"/>..<paramref name="x1"/>, or null when it misses.
		/// Each edge's coverage function is linear, so clipping by the three
		/// edges bounds the crossing interval; a short interval is scanned
		/// around, a longer one has its ends walked inward, and any coverage
		/// beyond the walked ends falls back to a scan of the whole box.
		/// </summary>
		private static (int X0, int X1)? Run(Vector2 a, Vector2 b, Vector2 c, float area, int y, int x0, int x1)
		{
			var py = y + 0.5;
			double areaD = area;
			var a1 = (b.Y - c.Y) / areaD;
			// Each barycentric weight is linear in x along the row, written as alpha*x + beta.
			// Doubles keep the clip bounds steady for thin triangles.
			var b1 = ((c.X - b.X) * (py - c.Y) - (double)(b.Y - c.Y) * c.X) / areaD;
			var a2 = (c.Y - a.Y) / areaD;
			var b2 = ((a.X - c.X) * (py - c.Y) - (double)(c.Y - a.Y) * c.X) / areaD;
			var lo = x0 + 0.5;
			var hi = x1 + 0.5;
			Clip(a1, b1, ref lo, ref hi);
			Clip(a2, b2, ref lo, ref hi);
			Clip(-a1 - a2, 1 - b1 - b2, ref lo, ref hi);
			// A clipped interval that is empty by more than the band means the row misses the
			// triangle.
			if (lo - hi > 2 * Band) return null;
			// Crossing points are clamped to one pixel outside the box so the later margins stay
			// finite.
			var crossL = (int)Math.Clamp(Math.Ceiling(lo - 0.5), x0 - 1d, x1 + 1d);
			var crossR = (int)Math.Clamp(Math.Floor(hi - 0.5), x0 - 1d, x1 + 1d);
			// A short interval is scanned with a margin; a run reaching the
			// margin's edge means coverage goes on, so the whole box is scanned.
			if (crossR - crossL < 6)
			{
				var from = Math.Max(x0, Math.Min(crossL, crossR) - 2);
				var to = Math.Min(x1, Math.Max(crossL, crossR) + 2);
				var band = Scan(a, b, c, area, y, from, to);
				if (band is (var bandX0, var bandX1)
					&& ((bandX0 == from && from > x0) || (bandX1 == to && to < x1))) return Scan(a, b, c, area, y, x0, x1);
				return band;
			}
			// Coverage past either guarded end falls back to a full scan; otherwise
			// each end walks inward to its first covered pixel.
			var left = Math.Max(x0, crossL - 2);
			if (left > x0 && Inside(a, b, c, area, left, y)) return Scan(a, b, c, area, y, x0, x1);
			while (left <= crossL + 2 && !Inside(a, b, c, area, left, y)) left++;
			var right = Math.Min(x1, crossR + 2);
			if (right < x1 && Inside(a, b, c, area, right, y)) return Scan(a, b, c, area, y, x0, x1);
			while (right >= crossR - 2 && !Inside(a, b, c, area, right, y)) right--;
			return left <= crossL + 2 && right >= crossR - 2
				? (left, right)
				: Scan(a, b, c, area, y, x0, x1);
		}

		/// <summary>The coverage run in <paramref name="from"/>..<paramref name="to"/>: its first through its last covered pixel.</summary>
		private static (int X0, int X1)? Scan(Vector2 a, Vector2 b, Vector2 c, float area, int y, int from, int to)
		{
			int x0 = 0, x1 = 0;
			bool found = false;
			for (var x = from; x <= to; x++)
				if (Inside(a, b, c, area, x, y))
				{
					if (!found) x0 = x;
					found = true;
					x1 = x;
				}
			return found ? (x0, x1) : null;
		}

		/// <summary>
		/// Narrows the interval the tolerant edge α t + β ≥ −0.01 admits.
		/// </summary>
		private static void Clip(double alpha, double beta, ref double lo, ref double hi)
		{
			if (alpha > 0) lo = Math.Max(lo, (-0.01 - beta) / alpha);
			else if (alpha < 0) hi = Math.Min(hi, (-0.01 - beta) / alpha);
			else if (beta < -0.01) hi = lo - 1;
		}
	}
}
