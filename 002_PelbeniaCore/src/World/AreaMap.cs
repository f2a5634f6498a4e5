using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Fog-of-war and party markers for one area's automap, derived from the .are
/// <c>AreaMapInfo</c>. The revealed grid is a stretched <see cref="ResX"/>×<see cref="ResY"/>
/// bitmask over the map's pixel space; pure logic, no engine assets.</summary>
public sealed class AreaMap
{
	public const int MaxResX = 88;
	public const int MarkerSlots = 3;

	private readonly float _scaleX, _scaleY, _offX, _offY;
	private readonly uint[] _words;

	public AreaMap(AreaMapInfo info)
	{
		Info = info;
		ResX = Math.Min(info.ResX, MaxResX);
		Width = info.Width;
		// Rows follow from ResX by a per-game ratio and never drop below one. Example: ResX 88
		// outside TSL gives (int)(88*0.5818182) = 51 rows.
		ResY = Math.Max(1, (int)(ResX * (info.Game == GameKind.TSL ? 0.5f : 0.5818182f)));
		CellWidth = Width / (float)ResX;
		CellHeight = 256f / ResY;
		// Bits are packed row-major, ResX+1 per row. Example: ResX 88, ResY 51 gives 89*52 = 4628
		// bits, 4628/32 = 144, plus one word = 145.
		_words = new uint[(ResX + 1) * (ResY + 1) / 32 + 1]; // +1: a readable cell past the limit

		NorthAxis = info.NorthAxis is >= 0 and <= 3 ? info.NorthAxis : 0;
		InverseZoom = info.MapZoom > 0 ? 1 / (float)info.MapZoom : 1;

		// map→world linear fit, with the world points in map coordinate space (rotated).
		var mp1 = Rotate(info.WorldPt1);
		var mp2 = Rotate(info.WorldPt2);
		_scaleX = (mp2.X - mp1.X) / (info.MapPt2.X - info.MapPt1.X);
		_scaleY = (mp2.Y - mp1.Y) / (info.MapPt2.Y - info.MapPt1.Y);
		_offX = mp1.X - info.MapPt1.X * _scaleX;
		_offY = mp1.Y - info.MapPt1.Y * _scaleY;

		// X and Y of -1 mark a slot that has no position yet.
		for (var i = 0; i < Markers.Length; i++)
			Markers[i] = new MapMarker { X = -1, Y = -1 };
	}

	public MapMarker[] Markers { get; } = new MapMarker[MarkerSlots];
	public AreaMapInfo Info { get; }
	public int Width { get; }
	/// <summary>The minimap size the renderer draws into.</summary>
	public (int Width, int Height) MinimapExtent => (512, Info.Game == GameKind.TSL ? 256 : 512);
	public int ResX { get; }
	public int ResY { get; }
	public float CellWidth { get; }
	public float CellHeight { get; }
	public int NorthAxis { get; }
	public float InverseZoom { get; }
	public ReadOnlySpan<uint> Words => _words;
	public int Version { get; private set; }
	public int MarkerVersion { get; private set; }
	/// <summary>Marker texture angle offset into map space for the area's north axis.</summary>
	public float HeadingOffset => NorthAxis switch { 1 => 180, 2 => 90, 3 => 270, _ => 0 };

	private Vector2 Rotate(Vector2 p) => NorthAxis switch
	{
		1 => new(-p.X, -p.Y),
		2 => new(p.Y, -p.X),
		3 => new(-p.Y, p.X),
		_ => p,
	};

	public bool TryToPixel(Vector3 world, out int px, out int py)
	{
		var m = Rotate(new Vector2(world.X, world.Y));
		float fx = (m.X - _offX) / _scaleX + 0.5f, fy = (m.Y - _offY) / _scaleY + 0.5f;
		px = py = -1;
		// The float range check comes before the int cast so NaN or huge values fail instead of
		// overflowing the conversion.
		if (!(fx > -1 && fx < Width + 1 && fy > -1 && fy < 257)) return false;
		int x = (int)fx, y = (int)fy;
		// The unsigned compare rejects negatives after truncation; pixel Width and 256 are both
		// still accepted.
		if ((uint)x > Width || (uint)y > 256) return false;
		px = x; py = y;
		return true;
	}

	/// <summary>Snap map pixels to grid cells. Unclamped — the ±radius fog square can address
	/// cell max+1, one past the stretched grid; reads past the end hit the trailing word.</summary>
	public (int X, int Y) Snap(int px, int py) =>
		((int)(px / CellWidth + 0.5f), (int)(py / CellHeight + 0.5f));
	public Vector2 PointPixel(int gx, int gy) => new(gx * CellWidth, gy * CellHeight);

	private int Index(int gx, int gy) => (ResX + 1) * gy + gx;
	/// <summary>Whether the cell has been revealed (saved in the exploration bitmask).</summary>
	public bool IsSet(int gx, int gy)
	{
		int i = Index(gx, gy);
		return (_words[i >> 5] & (1u << (i & 31))) != 0;
	}
	private void Set(int gx, int gy)
	{
		int i = Index(gx, gy);
		uint bit = 1u << (i & 31);
		// Version only rises when a bit actually changes, so callers can watch it to redraw.
		if ((_words[i >> 5] & bit) != 0) return;
		_words[i >> 5] |= bit;
		Version++;
	}

	/// <summary>Reveal around a world position: radius 0 = the creature's own cell, >0 a
	/// diamond of cells, <0 nothing. The pixel positions are clamped to the map, but the snap
	/// is not: the grid is ResX+1 wide, so cell max+1 is addressable.</summary>
	public void Reveal(Vector3 world, int radius)
	{
		if (radius < 0 || !TryToPixel(world, out int pixX, out int pixY)) return;
		// Steps use integer cell sizes, so a step can fall short of a whole float cell and two
		// steps may snap to the same cell.
		int cellW = Width / ResX, cellH = 256 / ResY;
		for (int i = -radius; i <= radius; i++)
		{
			// The span narrows with |i|, so the revealed cells form a diamond. Radius 1 gives five
			// cells.
			int span = radius - Math.Abs(i);
			for (int j = -span; j <= span; j++)
			{
				var (x, y) = Snap(Math.Clamp(pixX + i * cellW, 0, Width),
					Math.Clamp(pixY + j * cellH, 0, 256));
				Set(x, y);
			}
		}
	}

	public void RevealAll()
	{
		// Every word is filled, including the bits past the grid and the trailing word.
		Array.Fill(_words, uint.MaxValue);
		Version++;
	}

	/// <summary>Whether a world position lies in a revealed cell.</summary>
	public bool IsExplored(Vector3 world)
	{
		if (!TryToPixel(world, out int px, out int py)) return false;
		var (gx, gy) = Snap(px, py);
		return IsSet(gx, gy);
	}

	public void SetMarker(int slot, Vector3 world, float facingRadians)
	{
		// Bad slots and off-map positions leave the marker as it was.
		if ((uint)slot >= MarkerSlots || !TryToPixel(world, out int x, out int y)) return;
		// Radians become degrees, then the north-axis offset is added. Facing pi/2 with NorthAxis
		// 2 gives 90 + 90 = 180.
		float heading = facingRadians * 57.29578f + HeadingOffset;
		ref var m = ref Markers[slot];
		// An unchanged marker leaves MarkerVersion alone.
		if (m.X == x && m.Y == y && m.Heading == heading) return;
		m = new MapMarker { X = x, Y = y, Heading = heading };
		MarkerVersion++;
	}

	/// <summary>Reveal and mark the party members, one marker slot each in list order.</summary>
	public void UpdateParty(IReadOnlyList<CreatureObject> party)
	{
		// Members after the third still reveal fog; SetMarker ignores their slots.
		for (int i = 0; i < party.Count; i++)
		{
			var c = party[i];
			Reveal(c.Position, 1);
			SetMarker(i, c.Position, c.Facing);
		}
	}

	/// <summary>Persist the exploration bitmask (the Automap block the save format carries).</summary>
	public AreaFogState Save() => new(ResX, ResY, (uint[])_words.Clone());

	/// <summary>Restore a saved bitmask with matching cell counts and length.</summary>
	public bool Restore(AreaFogState state)
	{
		// A state with another grid shape is refused and the current bitmask is kept.
		if (state.ResX != ResX || state.ResY != ResY || state.Words.Length != _words.Length) return false;
		state.Words.CopyTo(_words, 0);
		Version++;
		return true;
	}

	/// <summary>Whether the minimap overlay draws the fog polygons (a UI preference).</summary>
	public static bool MapScreenFogDrawn { get; set; } = true;
}
