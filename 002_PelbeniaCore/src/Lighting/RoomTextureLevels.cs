using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// How bright the room surfaces around a point look: their lightmap light times their
/// texture's tone, from the light field's lightmap samples, kept in a horizontal grid.
/// </summary>
public sealed class RoomTextureLevels
{
	private readonly float _cell;
	private readonly Dictionary<(int, int), List<LightmapSample>> _grid = new();

	/// <summary>The samples' texture names, by the texture index they carry.</summary>
	public IReadOnlyList<string> Textures { get; }

	/// <param name="cell">The grid's cell, in world units.</param>
	public RoomTextureLevels(LightmapSamples samples, float cell)
	{
		_cell = cell;
		Textures = samples.Textures;
		foreach (LightmapSample s in samples.Samples)
		{
			var key = ((int)MathF.Floor(s.Centroid.X / cell), (int)MathF.Floor(s.Centroid.Y / cell));
			if (!_grid.TryGetValue(key, out var list))
			{
				_grid[key] = list = [];
			}
			list.Add(s);
		}
	}

	/// <summary>
	/// The area-weighted mean of tone × light luminance over the samples within
	/// <paramref name="radius"/> of <paramref name="centre"/>; samples whose texture has no tone
	/// are left out. Null when none is left.
	/// </summary>
	public float? Level(Vector3 centre, Func<int, float?> tone, float radius)
	{
		float sum = 0f, weight = 0f;
		int x0 = (int)MathF.Floor((centre.X - radius) / _cell), x1 = (int)MathF.Floor((centre.X + radius) / _cell);
		int y0 = (int)MathF.Floor((centre.Y - radius) / _cell), y1 = (int)MathF.Floor((centre.Y + radius) / _cell);

		for (int x = x0; x <= x1; x++)
		for (int y = y0; y <= y1; y++)
		{
			if (!_grid.TryGetValue((x, y), out var list))
			{
				continue;
			}

			foreach (LightmapSample s in list)
			{
				if (Vector3.DistanceSquared(s.Centroid, centre) > radius * radius || tone(s.Texture) is not { } t)
				{
					continue;
				}

				sum += s.Area * t * CreatureLighting.Y(s.Light);
				weight += s.Area;
			}
		}

		return weight > 0f ? sum / weight : null;
	}
}
