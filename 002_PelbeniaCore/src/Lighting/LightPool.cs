using System.Numerics;

using Pelbenia.Core.World;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The light pool: which registered lights may light the current frame. A
/// light belongs to its owning room and is filed by any room whose
/// visibility box holds it (by every room when none does); whichever rooms
/// are drawn, their lights pool, each once per build.
/// </summary>
public sealed class LightPool
{
	/// <summary>
	/// Lights are filed per room index, so the arrays are sized to the room count at construction.
	/// </summary>
	private readonly RoomVisibility _rooms;

	/// <summary>Per room: lights that belong to it.</summary>
	private readonly List<SceneLight>[] _own;

	/// <summary>Per room: lights its boxes hold.</summary>
	private readonly List<SceneLight>[] _filed;

	private readonly List<SceneLight> _pool = [];
	private readonly List<SceneLight> _flares = [];
	private int _stamp;
	private bool _walkedAll;
	private int _walkedCurrent = int.MinValue; // "never"

	public LightPool(RoomVisibility rooms)
	{
		_rooms = rooms;
		int count = rooms.Rooms.Count;
		_own = new List<SceneLight>[count];
		_filed = new List<SceneLight>[count];

		for (int i = 0; i < count; i++)
		{
			_own[i] = [];
			_filed[i] = [];
		}
	}

	/// <summary>The frame's candidates, as <see cref="LightSelection"/> input.</summary>
	public IReadOnlyList<SceneLight> Lights => _pool;

	/// <summary>The frame's flare sources, each once, colourless lights included.</summary>
	public IReadOnlyList<SceneLight> Flares => _flares;

	/// <summary>
	/// Rebuilds the pool from the registered lights: each is filed by its own
	/// room and by the rooms whose boxes hold it, then the drawn rooms are
	/// walked - every room, or the visible list with the current room last.
	/// Returns whether the walked rooms differ from the last build's.
	/// </summary>
	public bool Build(IReadOnlyList<SceneLight> registered)
	{
		int count = _own.Length;

		for (int i = 0; i < count; i++)
		{
			_own[i].Clear();
			_filed[i].Clear();
		}

		for (int i = 0; i < registered.Count; i++)
		{
			var light = registered[i];
			// This resets the pool slot; only Append gives a light a slot, so unpooled lights keep
			// -1 and Selection skips them.
			light.PoolIndex = -1;

			// -2 marks an unresolved room index and is resolved once, here. A light with no room,
			// or one IndexOf does not find, is filed by boxes only.
			if (light.RoomIndex == -2)
			{
				light.RoomIndex = light.Room is null ? -1 : _rooms.IndexOf(light.Room);
			}

			if (light.RoomIndex >= 0)
			{
				_own[light.RoomIndex].Add(light);
			}

			bool any = false;
			var position = light.Position;

			for (int r = 0; r < count; r++)
			{
				if (_rooms.BoxHolds(r, position))
				{
					_filed[r].Add(light);
					any = true;
				}
			}

			// Outside every box: filed by every room, so the room it sits in
			// still pools it.
			if (!any)
			{
				for (int r = 0; r < count; r++)
				{
					_filed[r].Add(light);
				}
			}
		}

		// Walk: one stamp dedups lights filed by several drawn rooms.
		bool all = _rooms.AllDrawn;
		int current = _rooms.Current;
		// Bumping the stamp invalidates every light's Pool/FlareStamp from earlier builds at once,
		// so no per-light clearing is needed.
		_stamp++;
		_pool.Clear();
		_flares.Clear();

		if (all)
		{
			for (int r = 0; r < count; r++)
			{
				Walk(r);
			}
		}
		else
		{
			var visible = _rooms.VisList(current);

			for (int i = 0; i < visible.Length; i++)
			{
				Walk(visible[i]);
			}

			// The current room is walked last. Lights it shares with visible rooms are already
			// stamped, so its own-only lights land at the end of the pool.
			Walk(current);
		}

		// Change only: a build that walks the same rooms reports false.
		bool changed = all != _walkedAll || (!all && current != _walkedCurrent);
		_walkedAll = all;
		_walkedCurrent = current;

		return changed;
	}

	private void Walk(int room)
	{
		var own = _own[room];

		for (int i = 0; i < own.Count; i++)
		{
			Append(own[i]);
		}

		var filed = _filed[room];

		for (int i = 0; i < filed.Count; i++)
		{
			Append(filed[i]);
		}
	}

	private void Append(SceneLight light)
	{
		// Flares first: a colourless light still flares.
		if (light.HasFlares && light.FlareStamp != _stamp)
		{
			light.FlareStamp = _stamp;
			_flares.Add(light);
		}

		// The stamp check keeps a light that is filed by several drawn rooms in the pool only
		// once.
		if (light.PoolStamp == _stamp || !light.HasColor)
		{
			return; // zero-colour lights draw nothing - keep the pool lean
		}

		light.PoolStamp = _stamp;
		light.PoolIndex = _pool.Count;
		_pool.Add(light);
	}
}
