using System.Numerics;

using Half = System.Half;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The field packed for the GPU: one RGBA8 texel per column, layer and face,
/// faces and layers along the depth axis (Width × Height × 6 × Layers), plus
/// one floor height per column.
/// </summary>
public sealed class LightFieldVolume
{
	public int Width { get; }
	public int Height { get; }
	public int Layers { get; }
	public int Depth => 6 * Layers;
	public Vector2 Origin { get; }
	public float CellSize { get; }
	public float[] LayerHeights { get; }

	/// <summary>Layer N <c>= FloorBase + </c><see cref="LayerHeights"/>[N] over the walkable floor.</summary>
	public float FloorBase { get; }

	/// <summary><see cref="Width"/> × <see cref="Height"/> × <see cref="Depth"/> × 4 bytes.</summary>
	public byte[] Rgba { get; }

	/// <summary>One height above FloorBase per column: <see cref="Width"/> × <see cref="Height"/> halfs.</summary>
	public Half[] Floor { get; }

	public long GpuBytes => Rgba.Length + Floor.Length * 2L;

	/// <summary>False for the single ambient column packed when the field has no walkable columns.</summary>
	public bool HasColumns { get; }

	private LightFieldVolume(
		int width, int height, int layers, Vector2 origin, float cell,
		float[] heights, float floorBase, byte[] rgba, Half[] floor, bool hasColumns)
	{
		Width = width; Height = height; Layers = layers; Origin = origin;
		CellSize = cell; LayerHeights = heights; FloorBase = floorBase;
		Rgba = rgba; Floor = floor; HasColumns = hasColumns;
	}

	/// <summary>Byte offset of a texel in <see cref="Rgba"/>.</summary>
	public int Index(int x, int y, int layer, int face) =>
		(((face * Layers + layer) * Height + y) * Width + x) * 4;

	public Vector3 Texel(int x, int y, int layer, int face)
	{
		int i = Index(x, y, layer, face);

		return new Vector3(Rgba[i], Rgba[i + 1], Rgba[i + 2]) / 255f;
	}

	/// <summary>Round (not truncate) to the nearest 8-bit step.</summary>
	public static byte Quantize(float v) =>
		(byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

	/// <summary>
	/// Packs one RGBA8 texel per column, layer and face. With no columns it returns a 1×1 ambient
	/// volume whose HasColumns is false and whose floor is zero.
	/// </summary>
	public static LightFieldVolume Pack(LightField field, Vector3 ambient)
	{
		var g = field.Grid;
		float[] heights = g.LayerHeights.ToArray();
		int layers = heights.Length;
		if (g.Columns is 0)
		{
			// No walkable floor: one column of the ambient level.
			byte[] flat = new byte[6 * layers * 4];

			for (int i = 0; i < 6 * layers; i++)
			{
				Write(flat, i * 4, ambient);
			}

			return new LightFieldVolume(1, 1, layers, g.Origin, g.CellSize, heights, 0f, flat,
				[Half.Zero], false);
		}

		int width = g.Nx, height = g.Ny, wh = width * height;

		// Each floor cell takes its colour from the nearest walkable column in
		// the XY plane: a BFS from every column out across the gaps.
		var source = new int[wh];
		Array.Fill(source, -1);
		var queue = new Queue<int>(g.Columns);

		for (int c = 0; c < g.Columns; c++)
		{
			// Seeding every column before the loop starts makes all sources spread in lockstep,
			// which is what makes the nearest-column claim hold.
			source[g.Cell[c]] = c;
			queue.Enqueue(g.Cell[c]);
		}

		while (queue.Count > 0)
		{
			int q = queue.Dequeue();
			int xx = q % width, yy = q / width;
			int col = source[q];

			void Spread(int next)
			{
				// Already claimed, either by a seed or by an earlier, nearer wave, so the first
				// claim stands.
				if (source[next] >= 0)
				{
					return;
				}

				source[next] = col;
				queue.Enqueue(next);
			}

			if (xx > 0) { Spread(q - 1); }
			if (xx < width - 1) { Spread(q + 1); }
			if (yy > 0) { Spread(q - width); }
			if (yy < height - 1) { Spread(q + width); }
		}

		// Height is stored relative to the lowest walkable surface.
		float floorBase = float.MaxValue;

		foreach (float z in g.Floor)
		{
			floorBase = MathF.Min(floorBase, z);
		}

		var rgba = new byte[wh * 6 * layers * 4];
		var floor = new Half[wh];
		var vol = new LightFieldVolume(width, height, layers, g.Origin, g.CellSize, heights, floorBase,
			rgba, floor, true);
		var cells = field.Faces;

		for (int i = 0; i < wh; i++)
		{
			// After the BFS every cell has a source of 0 or above, because Columns is not zero and
			// the grid is connected by 4-neighbour steps.
			int col = source[i];
			int x = i % width, y = i / width;
			floor[i] = (Half)(g.Floor[col] - floorBase);

			for (int l = 0; l < layers; l++)
			{
				// Field faces are laid out column-major as (column, layer, face), six per layer,
				// whereas Rgba is face-major; see Index.
				int cell = (col * layers + l) * 6;

				for (int f = 0; f < 6; f++)
				{
					Write(rgba, vol.Index(x, y, l, f), cells[cell + f]);
				}
			}
		}

		return vol;
	}

	private static void Write(byte[] rgba, int i, Vector3 v)
	{
		rgba[i] = Quantize(v.X);
		rgba[i + 1] = Quantize(v.Y);
		rgba[i + 2] = Quantize(v.Z);
		// Alpha is always opaque; only RGB carries light.
		rgba[i + 3] = 255;
	}

	/// <summary>
	/// Where a point lands on the floor grid (tx,ty) and in layers above the
	/// local floor (layer, fractional).
	/// </summary>
	public (float Tx, float Ty, float Layer) Locate(Vector3 point)
	{
		// The clamp to [0.5, Width-0.5] followed by the -0.5 shift moves from world units to texel
		// centres. For example, with CellSize 2 and X-Origin.X = 5, 5/2 = 2.5 becomes tx 2.0, the
		// centre of texel 2. Points outside the grid clamp to the edge texels.
		float tx = (Math.Clamp((point.X - Origin.X) / CellSize, 0.5f, Width - 0.5f)) - 0.5f;
		float ty = (Math.Clamp((point.Y - Origin.Y) / CellSize, 0.5f, Height - 0.5f)) - 0.5f;
		float floor = FloorBase + Bilinear(tx, ty, (x, y) => (float)Floor[y * Width + x]);

		return (tx, ty, LayerOf(point.Z - floor));
	}

	/// <summary>A point's height above the walkable surface under it (bilinear) - what picks its layer.</summary>
	public float HeightAboveFloor(Vector3 point)
	{
		float tx = (Math.Clamp((point.X - Origin.X) / CellSize, 0.5f, Width - 0.5f)) - 0.5f;
		float ty = (Math.Clamp((point.Y - Origin.Y) / CellSize, 0.5f, Height - 0.5f)) - 0.5f;

		return point.Z - (FloorBase + Bilinear(tx, ty, (x, y) => (float)Floor[y * Width + x]));
	}

	/// <summary>Where a height falls in the layers.</summary>
	public float LayerOf(float height)
	{
		// Heights at or below the first layer clamp to layer 0, and heights above the last clamp
		// to the top layer. In between the result is fractional: with layers at 0, 1 and 3, a
		// height of 2 gives 1.5.
		if (height <= LayerHeights[0])
		{
			return 0f;
		}

		for (int l = 0; l + 1 < LayerHeights.Length; l++)
		{
			if (height <= LayerHeights[l + 1])
			{
				return l + (height - LayerHeights[l])
					/ (LayerHeights[l + 1] - LayerHeights[l]);
			}
		}

		return LayerHeights.Length - 1;
	}

	public Vector3 SampleFace(Vector3 point, int face)
	{
		var (tx, ty, layer) = Locate(point);

		return FaceAt(tx, ty, layer, face);
	}

	private Vector3 FaceAt(float tx, float ty, float layer, int face)
	{
		// At the top layer l1 equals l0, so the clamp keeps the lerp reading inside the volume.
		int l0 = (int)MathF.Floor(layer), l1 = Math.Min(l0 + 1, Layers - 1);
		float blend = layer - l0;
		var near = BilinearRgb(tx, ty, l0, face);

		return blend <= 0f ? near
			: Vector3.Lerp(near, BilinearRgb(tx, ty, l1, face), blend);
	}

	/// <summary>Blends the three faces the normal leans toward, by its squared weights.</summary>
	public Vector3 Sample(Vector3 point, Vector3 normal)
	{
		var (tx, ty, layer) = Locate(point);
		float len2 = normal.LengthSquared();

		// A zero normal has no preferred direction, so the sample falls back to the six-face mean.
		if (len2 <= 1e-12f)
		{
			return Mean(tx, ty, layer);
		}

		var n = normal / MathF.Sqrt(len2);

		// The squared components of a unit normal sum to 1, so the three weights form a convex
		// blend. For example, n = (0.6, 0, 0.8) weights face 0 by 0.36 and face 4 by 0.64.
		return FaceAt(tx, ty, layer, n.X >= 0f ? 0 : 1) * (n.X * n.X)
			 + FaceAt(tx, ty, layer, n.Y >= 0f ? 2 : 3) * (n.Y * n.Y)
			 + FaceAt(tx, ty, layer, n.Z >= 0f ? 4 : 5) * (n.Z * n.Z);
	}

	/// <summary>The six faces' mean - what a sphere sees.</summary>
	public Vector3 SampleMean(Vector3 point)
	{
		var (tx, ty, layer) = Locate(point);

		return Mean(tx, ty, layer);
	}

	private Vector3 Mean(float tx, float ty, float layer)
	{
		var sum = Vector3.Zero;

		for (int f = 0; f < 6; f++)
		{
			sum += FaceAt(tx, ty, layer, f);
		}

		return sum / 6f;
	}

	private Vector3 BilinearRgb(float tx, float ty, int layer, int face)
	{
		int x0 = (int)MathF.Floor(tx), y0 = (int)MathF.Floor(ty);
		// At the last column or row x1 equals x0, so the edge texel repeats instead of reading
		// past the grid.
		int x1 = Math.Min(x0 + 1, Width - 1), y1 = Math.Min(y0 + 1, Height - 1);
		float ax = tx - x0, ay = ty - y0;

		var top = Vector3.Lerp(Texel(x0, y0, layer, face), Texel(x1, y0, layer, face), ax);
		var bottom = Vector3.Lerp(Texel(x0, y1, layer, face), Texel(x1, y1, layer, face), ax);

		return Vector3.Lerp(top, bottom, ay);
	}

	private float Bilinear(float tx, float ty, Func<int, int, float> at)
	{
		int x0 = (int)MathF.Floor(tx), y0 = (int)MathF.Floor(ty);
		int x1 = Math.Min(x0 + 1, Width - 1), y1 = Math.Min(y0 + 1, Height - 1);
		float ax = tx - x0, ay = ty - y0;
		float top = at(x0, y0) + ((at(x1, y0) - at(x0, y0)) * ax);
		float bottom = at(x0, y1) + ((at(x1, y1) - at(x0, y1)) * ax);

		return top + ((bottom - top) * ay);
	}
}
