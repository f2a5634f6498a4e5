using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// Which lights shade the next pass. A model's lights, up to
/// <see cref="Capacity"/> of them, are chosen from those whose reach comes
/// near it, scored by planar distance over radius; held lights fade out once
/// off the target list and fading lights keep counting against the cap, so a
/// newcomer joins only when a slot is free. Room passes rebuild their three
/// slots with <see cref="UpdateRooms"/>.
/// </summary>
public sealed class LightSelection
{
	/// <summary>The room/object model slots.</summary>
	public const int OriginalLights = 3;

	/// <summary>Slots in a room pass.</summary>
	public const int RoomLights = OriginalLights;

	/// <summary>The shader array size; <see cref="Capacity"/> rides below it.</summary>
	public const int MaxObjectLights = 8;

	/// <summary>The default object cap.</summary>
	public const int DefaultObjectLights = 8;

	/// <summary>The leading target slots the bump candidate is picked from.</summary>
	public const int BumpCandidates = RoomLights;

	/// <summary>Weight an object light gains or loses per second: a third of a second to fade fully.</summary>
	public const float ObjectFadeRate = 3f;

	/// <summary>Seconds a non-fading newcomer waits before it switches on.</summary>
	public const float NonFadingJoinWait = 1f / 30f;

	/// <summary>Weight a room-pass light gains or loses per second.</summary>
	public const float RoomFadeRate = 1f;

	private readonly List<ActiveLight> _active = [];
	private readonly LightCandidates _candidates = new();
	private readonly SceneLight[] _targets = new SceneLight[MaxObjectLights];
	private readonly bool[] _registered = new bool[MaxObjectLights];
	private int _capacity;

	private LightSelection(bool rooms, int capacity)
	{
		IsRoomPass = rooms;
		Capacity = capacity;
	}

	/// <summary>A model's persistent selection, starting empty until the first update.</summary>
	public static LightSelection ForObject(int capacity = OriginalLights) => new(false, capacity);

	/// <summary>A room pass: rebuilt per room, ranked by planar distance, the first three kept.</summary>
	public static LightSelection ForRooms() => new(true, RoomLights);

	/// <summary>True for the room passes.</summary>
	public bool IsRoomPass { get; }

	/// <summary>The active-light cap: 3 for room passes, 1–8 for models.</summary>
	public int Capacity
	{
		get => _capacity;
		set
		{
			// Room passes are fixed at three slots; model caps are clamped into 1–8 instead of
			// throwing.
			if (IsRoomPass && value != RoomLights)
			{
				throw new ArgumentOutOfRangeException(nameof(value),
					$"the room pass holds {RoomLights} lights");
			}

			_capacity = Math.Clamp(value, 1, MaxObjectLights);
		}
	}

	/// <summary>
	/// "Creature Lights": creatures-only lights (those not twinned) join this
	/// model's candidates and a light with a coloured creature twin gives way
	/// to the twin, while room lamps drop out.
	/// </summary>
	public bool TakesCreatureLights { get; set; }

	/// <summary>The lights held, fading ones included, in slot order.</summary>
	public IReadOnlyList<ActiveLight> Active => _active;

	/// <summary>
	/// The bump candidate: the first of the leading targets that is a dynamic
	/// light lighting more than ambient, neither creatures-only nor a room
	/// lamp. Null for room passes or when none qualifies.
	/// </summary>
	public SceneLight? BumpLight
	{
		get
		{
			if (IsRoomPass)
			{
				return null;
			}

			// Only the first three targets are checked, regardless of Capacity.
			for (int i = 0; i < OriginalLights; i++)
			{
				var light = _targets[i];
				if (light is not null && !light.AmbientOnly && light.DynamicType != 0
					&& !light.CreaturesOnly && !light.RoomLamp)
				{
					return light;
				}
			}

			return null;
		}
	}

	/// <summary>The bump candidate's index in <see cref="Active"/>, or -1.</summary>
	public int BumpLightSlot
	{
		get
		{
			var bump = BumpLight;

			if (bump is null)
			{
				return -1;
			}

			for (int i = 0; i < _active.Count; i++)
			{
				if (ReferenceEquals(_active[i].Light, bump))
				{
					return i;
				}
			}

			return -1;
		}
	}

	/// <summary>
	/// The colour a held light contributes: its colour by its weight; for room
	/// passes the room-pass colour (when set) by weight and multiplier.
	/// </summary>
	public Vector3 ColorOf(ActiveLight active) => IsRoomPass
		? (active.Light.RoomPassColour ?? active.Light.Color)
			* active.Weight * active.Light.Multiplier
		: active.Light.Color * active.Weight;

	/// <summary>
	/// One update: pooled lights within reach are scored by planar distance
	/// over radius (room lamps by their gap to the model's sphere over their
	/// reach), the best <see cref="Capacity"/> of them become the targets.
	/// Held lights fade toward their target state; targets not yet held join
	/// while slots are free.
	/// </summary>
	public void Update(IReadOnlyList<SceneLight> pool, Vector3 position, float modelRadius, float dt)
	{
		if (IsRoomPass)
		{
			UpdateRooms(pool, pool, position, dt);
			return;
		}

		_candidates.Clear();

		for (int i = 0; i < pool.Count; i++)
		{
			var light = pool[i];

			// A light needs a pool slot in this build. Creatures-only lights enter only for
			// creature-light models and only when untwinned, and room lamps drop out for those
			// models.
			if (light.PoolIndex < 0 || !Qualifies(light, position, modelRadius)
				|| (light.CreaturesOnly && (!TakesCreatureLights || light.TwinOf is not null))
				|| (light.RoomLamp && TakesCreatureLights))
			{
				continue; // not a candidate, not in the ranking
			}

			float score = light.RoomLamp
				? RoomLampScore(light, position, modelRadius)
				: Score(light, position);

			// Scores above 1 lie beyond the light's radius or reach, even though Qualifies passed
			// the box test.
			if (score > 1f)
			{
				continue;
			}

			// "Creature Lights": the model takes a coloured twin in the
			// light's place.
			if (TakesCreatureLights)
			{
				var twin = light.CreatureTwin;

				if (twin?.HasColor == true)
				{
					// The twin takes the original's pool index, so the candidate still carries a
					// pool position.
					_candidates.Add(twin, score, light.PoolIndex);
					continue;
				}
			}

			_candidates.Add(light, score);
		}

		_candidates.Sort();

		// Targets beyond the kept count are nulled out so IsTarget and BumpLight never see stale
		// lights from the last update.
		int kept = Math.Min(_capacity, _candidates.Count);

		for (int i = 0; i < MaxObjectLights; i++)
		{
			_targets[i] = i < kept ? _candidates[i].Light : null;
		}

		float step = ObjectFadeRate * dt;

		// Fade: targets toward full weight, the rest out; non-fading lights
		// switch on once their wait has run out.
		for (int i = 0; i < _active.Count; i++)
		{
			var active = _active[i];
			bool wanted = IsTarget(active.Light);
			// When dt is 0 the wait clears at once.
			float counter = dt > 0f ? Math.Max(0f, active.Wait - dt) : 0f;

			// Fading lights step by 3 per second, so a full fade takes a third of a second.
			// Non-fading lights go straight to 0 or 1, switching on once their join wait has
			// expired.
			float weight = active.Light.Fading
				? (wanted ? Math.Min(1f, active.Weight + step)
					: Math.Max(0f, active.Weight - step))
				: wanted && counter <= 1e-5f ? 1f : 0f; // non-fading: alpha 0 or 1

			// A light is dropped only when it is both fully faded and unwanted. A wanted
			// non-fading light at 0 stays in place while it waits.
			if (weight <= 0f && !wanted)
			{
				_active.RemoveAt(i--);
				continue;
			}

			_active[i] = active with { Weight = weight,
				Wait = weight > 0f ? 0f : counter };
		}

		// Join: targets not yet held, while slots are free.
		for (int slot = 0; slot < kept && _active.Count < _capacity; slot++)
		{
			var light = _targets[slot];

			if (!Holds(light))
			{
				_active.Add(new(light, 0f,
					light.Fading ? 0f : NonFadingJoinWait));
			}
		}
	}

	/// <summary>
	/// The room passes' selection: candidates scored by planar distance to the
	/// focus. Held lights no longer registered drop out, those among the top
	/// three fade in and the rest fade out; the top candidates join while
	/// slots are free, held lights off the candidate list making room for
	/// non-fading newcomers.
	/// </summary>
	public void UpdateRooms(IReadOnlyList<SceneLight> registered, IReadOnlyList<SceneLight> pool,
		Vector3 focus, float dt)
	{
		_candidates.Clear();

		// Which held lights are still registered, per slot.
		Array.Clear(_registered);

		// Flags are indexed by active slot. They are valid only because the removal loop below
		// runs back to front, and RemoveAt there does not shift the unvisited indices.
		if (_active.Count > 0)
		{
			for (int r = 0; r < registered.Count; r++)
			{
				var light = registered[r];

				for (int a = 0; a < _active.Count; a++)
				{
					if (ReferenceEquals(_active[a].Light, light))
					{
						_registered[a] = true;
					}
				}
			}
		}

		// Appended in pool order, so ties keep it
		for (int i = 0; i < pool.Count; i++)
		{
			var light = pool[i];

			if (QualifiesForRooms(light))
			{
				_candidates.Append(light, Score(light, focus));
			}
		}

		_candidates.Sort();

		float step = RoomFadeRate * dt;

		// Held set first
		for (int a = _active.Count - 1; a >= 0; a--)
		{
			var active = _active[a];

			if (!_registered[a])
			{
				// No longer registered: snap out
				_active.RemoveAt(a);
				continue;
			}

			int rank = CandidateIndex(active.Light);
			float weight;

			if (rank is >= 0 and < RoomLights)
			{
				weight = Math.Min(1f, active.Weight + step); // still a candidate: fade in
			}
			else
			{
				// Off the top three: fade out, dropping once the weight goes negative.
				weight = active.Weight - step;
				// The light is dropped only when the weight goes below zero, so a light at exactly
				// 0 lingers for one more update.
				if (weight < 0f)
				{
					_active.RemoveAt(a);
					continue;
				}
			}

			_active[a] = active with { Weight = weight };
		}

		int cap = Math.Min(RoomLights, _candidates.Count);
		int newcomers = 0;

		// Non-fading newcomers each need a free slot: count them, then free
		// slots by dropping held lights off the candidate list.
		for (int i = 0; i < cap; i++)
		{
			var light = _candidates[i].Light;

			if (!light.Fading && !Holds(light))
			{
				newcomers++;
			}
		}

		// Each pass evicts at most one held light that is off the list or ranked past the top
		// slots. The loop stops early when nothing is evictable, so some newcomers may not fit.
		for (int free = RoomLights - _active.Count; newcomers > free; free++)
		{
			int evict = -1;

			for (int a = _active.Count - 1; a >= 0; a--)
			{
				int rank = CandidateIndex(_active[a].Light);

				// rank > RoomLights, not >=, so a light ranked exactly fourth is kept here.
				if (rank < 0 || rank > RoomLights)
				{
					evict = a;
					break;
				}
			}

			if (evict < 0)
			{
				break;
			}

			_active.RemoveAt(evict);
		}

		// The top candidates join while slots are free (fading ones from
		// zero, the rest at full weight), each stepping toward full weight.
		for (int i = 0; i < cap && _active.Count < RoomLights; i++)
		{
			var light = _candidates[i].Light;
			int held = HeldIndex(light);

			if (held < 0)
			{
				// Non-fading newcomers start at full weight, and fading newcomers start at 0. Both
				// then take one fade step below, which is clamped at 1.
				_active.Add(new(light, light.Fading ? 0f : 1f, 0f));
				held = _active.Count - 1;
			}

			_active[held] = _active[held] with { Weight = Math.Min(1f, _active[held].Weight + step) };
		}
	}

	private int CandidateIndex(SceneLight light) => _candidates.IndexOf(light);

	/// <summary>The index in <see cref="Active"/> of a held light, or -1.</summary>
	private int HeldIndex(SceneLight light)
	{
		for (int i = 0; i < _active.Count; i++)
		{
			var held = _active[i].Light;

			if (ReferenceEquals(held, light))
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>Whether every held light has reached full weight.</summary>
	public bool Settled
	{
		get
		{
			foreach (var active in _active)
			{
				if (active.Weight < 1f)
				{
					return false;
				}
			}

			return true;
		}
	}

	/// <summary>
	/// Whether a light concerns this model: it is held, or it is eligible
	/// (room lamps are not when taking creature lights, creatures-only lights
	/// are not otherwise) and within reach.
	/// </summary>
	public bool ConcernedBy(SceneLight light, Vector3 position, float modelRadius)
	{
		if (!Holds(light))
		{
			return (TakesCreatureLights ? !light.RoomLamp : !light.CreaturesOnly)
				&& Qualifies(light, position, modelRadius);
		}

		return true;
	}

	private bool Holds(SceneLight light) => HeldIndex(light) >= 0;

	private bool IsTarget(SceneLight light)
	{
		foreach (var target in _targets)
		{
			if (ReferenceEquals(target, light))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Whether a light can reach a model: it has a radius and a colour, is
	/// dynamic or affects dynamic objects, and its reach comes within twice
	/// the model radius on both planar axes.
	/// </summary>
	public static bool Qualifies(SceneLight light, Vector3 position, float modelRadius)
	{
		if (light.Radius <= 0f || !light.HasColor || (light.DynamicType == 0 && !light.AffectDynamic))
		{
			return false;
		}

		float halo = ReachRadius(light);
		// This is a per-axis box test, not a distance test. The light's reach plus twice the model
		// radius must overlap on both X and Y.
		return MathF.Abs(position.X - light.Position.X) - halo < 2f * modelRadius
			&& MathF.Abs(position.Y - light.Position.Y) - halo < 2f * modelRadius;
	}

	/// <summary>Reach for distance tests: room lamps reach twice their radius.</summary>
	public static float ReachRadius(SceneLight light) =>
		light.RoomLamp ? light.Radius * 2f : light.Radius;

	/// <summary>
	/// A room lamp's score: the planar gap between the lamp and the model's
	/// sphere over the lamp's reach.
	/// </summary>
	public static float RoomLampScore(SceneLight light, Vector3 position, float modelRadius)
	{
		if (!light.HasColor || light.Radius <= 0f)
		{
			return 100000f; // dead lights never win
		}

		float dx = position.X - light.Position.X, dy = position.Y - light.Position.Y;

		// The gap is measured from the model's sphere edge, clamped at 0, so a lamp that overlaps
		// the model scores 0.
		return MathF.Max(0f, MathF.Sqrt(dx * dx + dy * dy) - modelRadius) / ReachRadius(light);
	}

	/// <summary>
	/// The shadow pass's caster: the best-scored pooled <b>Shadow</b> light
	/// within reach of the model, creatures-only lights and room lamps aside;
	/// null when none qualifies.
	/// </summary>
	public static SceneLight? ShadowLight(IReadOnlyList<SceneLight> pool, Vector3 position, float modelRadius)
	{
		// One buffer per thread, reused across calls, so the walk allocates
		// nothing in steady state.
		var candidates = _shadowCandidates ??= new LightCandidates();

		candidates.Clear();
		bool any = false;

		for (int i = 0; i < pool.Count; i++)
		{
			var light = pool[i];

			if (light.PoolIndex < 0 || light.CreaturesOnly || light.RoomLamp
				|| !Qualifies(light, position, modelRadius))
			{
				continue;
			}

			float score = Score(light, position);

			if (score > 1f)
			{
				continue;
			}

			candidates.Add(light, score);
			// If no candidate casts shadows, the sort is skipped.
			any |= light.Shadow;
		}

		if (!any)
		{
			return null;
		}

		candidates.Sort();

		for (int c = 0; c < candidates.Count; c++)
		{
			if (candidates[c].Light.Shadow)
			{
				return candidates[c].Light;
			}
		}

		return null;
	}

	[ThreadStatic]
	private static LightCandidates? _shadowCandidates;

	/// <summary>Room-pass candidacy: a dynamic point light with a radius and a colour, neither creatures-only nor a room lamp.</summary>
	public static bool QualifiesForRooms(SceneLight light) =>
		light.Radius > 0f && light.HasColor && light.DynamicType == 1
		&& !light.CreaturesOnly && !light.RoomLamp;

	/// <summary>A light's score: planar distance over its radius.</summary>
	public static float Score(SceneLight light, Vector3 position)
	{
		// A sentinel score well above 1 keeps dead lights out of every ranking that filters on
		// score > 1.
		if (!light.HasColor || light.Radius <= 0f)
		{
			return 100000f; // dead lights never win
		}

		float dx = position.X - light.Position.X, dy = position.Y - light.Position.Y;

		return MathF.Sqrt(dx * dx + dy * dy) / light.Radius;
	}

	/// <summary>Orders two scored candidates the way the candidate sort does.</summary>
	public static int Compare((SceneLight Light, float Score) a, (SceneLight Light, float Score) b)
	{
		var x = new LightCandidate(a.Light, a.Score);
		var y = new LightCandidate(b.Light, b.Score);

		return LightSort.Compare(in x, in y);
	}
}
