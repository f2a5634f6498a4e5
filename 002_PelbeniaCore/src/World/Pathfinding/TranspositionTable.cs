using System.Numerics;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// A search's transposition table of Size entries: each position hashes to a primary bucket in the lower half and a
/// secondary one Half slots above it. Prunes reports whether a stored entry for the same position rules out a new visit.
/// </summary>
public sealed class TranspositionTable
{
	public const int Size = 512;
	private const int Half = Size / 2;

	// The g every slot holds after Reset.
	private readonly float _resetG;

	private readonly float[] _x = new float[Size];
	private readonly float[] _y = new float[Size];
	private readonly float[] _g = new float[Size];
	private readonly float[] _remaining = new float[Size];

	public TranspositionTable(float resetG)
	{
		_resetG = resetG;
		Reset();
	}

	/// <summary>A path-point table: sentinel MaxValue.</summary>
	public static TranspositionTable ForPoints() => new(float.MaxValue);

	/// <summary>A grid table: sentinel int.MinValue.</summary>
	public static TranspositionTable ForGrid() => new(int.MinValue);

	public void Reset()
	{
		Array.Clear(_x);
		Array.Clear(_y);
		Array.Fill(_g, _resetG);
		Array.Clear(_remaining);
	}

	/// <summary>The primary bucket of a point: a hash of its truncated coordinates folded into 0..Half-1.</summary>
	public static int Bucket(float x, float y)
	{
		// The offset 6000 keeps most hashes positive; the fix-up below folds any negative
		// remainder into 0..Half-1.
		var h = 17 * (int)MathF.Truncate(x) + 23 * (int)MathF.Truncate(y) + 6000;
		var hash = h % Half;
		return hash < 0 ? hash + Half : hash;
	}

	/// <summary>
	/// Looks the position up in its primary and then its secondary bucket.
	/// </summary>
	public bool TryLookup(float x, float y, out float g, out float remaining)
	{
		var primary = Bucket(x, y);
		// Secondary slots lie at Half..Size-1, so the two buckets never overlap.
		Span<int> buckets = [primary, primary + Half];
		foreach (var slot in buckets)
		{
			if (_x[slot] == x && _y[slot] == y)
			{
				g = _g[slot];
				remaining = _remaining[slot];
				return true;
			}
		}

		g = remaining = 0;
		return false;
	}

	/// <summary>
	/// Whether a stored entry for the position has a lower g, or at least as much remaining cost.
	/// </summary>
	public bool Prunes(float x, float y, float g, float remaining)
		=> TryLookup(x, y, out var tableG, out var tableRemaining) && (tableG < g || remaining <= tableRemaining);

	/// <summary>Stores into the primary bucket when it holds the same position, or its entry has a higher g, or an equal g
	/// with more remaining cost; otherwise into the secondary bucket.</summary>
	public void Store(float x, float y, float g, float remaining)
	{
		var primary = Bucket(x, y);
		// The primary slot is kept and the secondary overwritten only when it holds a different
		// position at lower g, or at equal g with less remaining cost.
		var update = (_x[primary] != x || _y[primary] != y) && _g[primary] <= g && (_g[primary] != g || _remaining[primary] <= remaining);
		var slot = update ? primary + Half : primary;
		_x[slot] = x;
		_y[slot] = y;
		_g[slot] = g;
		_remaining[slot] = remaining;
	}
}
