using System.Linq;
using System.Numerics;

namespace Pelbenia.Core.World;

// Escort following: an NPC that is ordered, on its heartbeat, to walk to a
// random spot around the leader keeps up with the party instead. It follows
// the leader, or the rearmost party member while the party is strung out
// behind him, and matches that anchor's pace.
public sealed class EscortFollowing
{
	/// <summary>
	/// Only read after construction; set once by the constructor.
	/// </summary>
	private GameWorld _world;

	// User-defined event number of an NPC's heartbeat.
	public const int HeartbeatEvent = 1001;

	// Distance kept from the leader.
	public const float Distance = 5f;

	// Slack beyond the gap before a new leg is set out, so small noise at the
	// edge of range doesn't start a walk.
	public const float SetOff = 0.5f;

	/// <summary>
	/// Closest the escort is meant to come to its anchor, in metres.
	/// </summary>
	public const float TooClose = 1f;

	// Speed gained per metre over the gap, in (m/s)/m.
	public const float Gain = 1f;

	// Share of the walk speed kept as the lowest speed while the anchor moves.
	public const float MinWalkShare = 0.6f;

	// Anchor speed above which the anchor counts as moving.
	public const float LeaderMoving = 0.3f;

	// Time constant for smoothing the anchor's measured speed.
	public const float LeaderSpeedSmoothing = 0.25f;

	// Apparent speeds above this are jumps, not movement, and are not measured.
	public const float LeaderJumpSpeed = 20f;

	// Within this of the old point, the running leg carries on instead of
	// making a new one.
	public const float Retarget = 1f;

	// Stop distance of a leg that follows the leader.
	public const float LegStop = 1.5f;

	/// <summary>
	/// Pause, in seconds, after which a walk may resume.
	/// </summary>
	public const float Resume = 1f;
	/// <summary>
	/// Seconds to wait before a new leg after a failed walk; also the least delay before another
	/// trail walk is tried after a planned one.
	/// </summary>
	public const float RetryAfterFailure = 1f;

	/// <summary>
	/// The caller and point noted by NoteRandomDestination; they count only while a context is
	/// held.
	/// </summary>
	private uint _caller = GameWorld.Invalid;
	private Vector3 _point;
	private EventContext? _context;

	/// <summary>
	/// Behind-follower and trail settings: the gap kept behind the rearmost follower, its leg stop,
	/// how far back along the trail a join is sought, and how near the trail the escort must be to
	/// join it.
	/// </summary>
	public const float TrailRest = 1f;
	public const float BehindFollower = 2f;
	public const float FollowerLegStop = 1f;
	public const float TrailReach = 30f;
	public const float TrailJoin = 4f;

	/// <summary>
	/// Reused between steps to avoid allocating; legs take copies via ToList, so clearing it never
	/// changes a running leg.
	/// </summary>
	private readonly List<Vector3> _route = [];
	private readonly List<CreatureObject> _noBlockers = [];

	public EscortFollowing(GameWorld world) => _world = world;

	// A random destination around the leader, handed out inside a heartbeat
	// to an NPC that can be escorted.
	internal void NoteRandomDestination(uint caller, CreatureObject? around,
		Vector3 result)
	{
		// A note lasts for one queued move only, so any earlier one is dropped first.
		_context = null;
		var context = _world.CurrentEvent;
		if (context.UserDefinedEventNumber != HeartbeatEvent || around != _world.Leader ||
			_world.Get(caller) is not CreatureObject creature || !Escortable(creature))
			return;
		(_caller, _point, _context) = (caller, result, context);
	}

	// Bind the matching point to the move about to be queued.
	internal void Recognise(uint caller, Vector3 destination, MoveAction move)
	{
		// Recognise consumes the note whether or not it matches, so a later move in the same event
		// can't pick it up.
		if (_context is not { } context) return;
		_context = null;
		if (caller != _caller || destination != _point ||
			context != _world.CurrentEvent ||
			_world.Get(caller) is not CreatureObject creature)
			return;

		var state = creature.Escort;
		// A state left unstepped for longer than Retarget seconds is stale; a fresh one drops the
		// old leg and anchor pace.
		if (state is null || _world.Time - state.LastUpdate > Retarget)
			creature.Escort = state = new EscortState();
		move.Escort = state;

		if (_world.Trace)
			_world.Log($"[trace] {creature}: escort order (heartbeat " +
				$"{HeartbeatEvent}, around the leader)" +
				$"{(state.Leg is not null ? ", the walk carries on" : "")}");
	}

	// Whether the creature's current action is an escort move.
	internal static bool Escorting(CreatureObject? creature) =>
		creature?.Actions.First?.Value is MoveAction { Escort: not null };

	// A living NPC that is neither a puppet, the leader nor a party member.
	private bool Escortable(CreatureObject creature) =>
		!creature.Destroyed && !creature.IsDead && !creature.IsPuppet &&
		creature != _world.Leader && !_world.IsPartyMember(creature);

	/// <summary>
	/// One step of an escort move. Returns null when the escort ends and the plain move carries on,
	/// and false while the escort goes on. It never returns true, so the move is never finished
	/// from here.
	/// </summary>
	internal bool? Step(CreatureObject creature, MoveAction move,
		EscortState state, float dt)
	{
		if (_world.Leader is not { } leader || leader.Destroyed || leader.IsDead ||
			leader.AreaId != creature.AreaId || !Escortable(creature) ||
			creature.Immobile || !creature.CanMove)
		{
			if (_world.Trace)
				_world.Log($"[trace] {creature}: escort ends, the plain move to " +
					$"({move.Destination.X:0.00}, {move.Destination.Y:0.00}) goes on");
			// All three links are cleared so that Escorting turns false and a later note starts a
			// fresh state.
			move.Escort = null;
			state.Leg = null;
			creature.Escort = null;
			return null;
		}
		state.LastUpdate = _world.Time;

		// Who to follow: the rearmost party member while the party follows in
		// line, else the leader.
		var anchor = AnchorOf(leader);
		if (!ReferenceEquals(state.Anchor, anchor.Who))
		{
			if (_world.Trace)
				_world.Log($"[trace] {creature}: escort follows {anchor.Who} " +
					$"({(anchor.Who == leader ? "the leader" : "the rear party member")})");
			state.Anchor = anchor.Who;
			// A new anchor's pace must not be measured from the old anchor's position, or the
			// first step would read a jump.
			state.AnchorSeen = null;
		}
		state.Gap = anchor.Gap;
		MeasureAnchor(state, anchor.Who, dt);

		float distance = Gap(creature, anchor);
		// A leg made for an earlier leader is aimed at the wrong creature.
		if (state.Leg is not null && state.LegLeader != leader)
			state.Leg = null;

		// During a conversation the escort stands still.
		if (_world.Conversation is not null)
		{
			Hold(creature, state, leader, look: false);
			return false;
		}

		bool moving = state.AnchorSpeed > LeaderMoving;
		if (state.Leg is not null)
		{
			// Close enough, or the anchor stopped within the gap: stand.
			if (distance < anchor.Gap - Retarget ||
				(!moving && distance <= anchor.Gap))
				Hold(creature, state, leader, true);
		}

		if (state.Leg is null)
		{
			// Inside the gap plus slack, or waiting after a failed walk.
			if (distance <= anchor.Gap + SetOff || _world.Time < state.RetryAt)
			{
				Hold(creature, state, leader, look: true);
				return false;
			}
			SetOut(creature, state, leader, anchor, distance);
		}
		else if (Vector3.DistanceSquared(state.Leg.Destination, anchor.Point) >
				 Retarget * Retarget)
		{
			// The anchor's point moved on.
			if (_world.Time >= state.TrailAfter && TrailRoute(creature, anchor))
			{
				if (state.OnTrail)
					state.Leg.Retarget(anchor.Point, _route.ToList());
				else
					SetOut(creature, state, leader, anchor, distance);
			}
			else if (state.OnTrail)
				SetOut(creature, state, leader, anchor, distance);
			else if (!state.Leg.Planning)
				state.Leg.Retarget(anchor.Point);
		}
		// Leg is always set here: the null branch above either returns or calls SetOut.
		if (state.Leg.Update(_world, creature, dt))
		{
			// The leg ended; after a failure, wait before trying again.
			if (state.Leg.Failed)
				state.RetryAt = _world.Time + RetryAfterFailure;
			if (state.OnTrail && state.Leg.Aborted)
			{
				// A trail walk that got stuck gives way to planned walks for a while.
				state.TrailAfter = _world.Time + 1;
				if (_world.Trace)
					_world.Log($"[trace] {creature}: escort's trail walk bumped, " +
						$"a planned walk for {1f:0.0} s");
			}
			state.Leg = null;
		}
		return false;
	}

	// Who the escort follows, and at what gap: the party member furthest back
	// along the leader's trail among those following in line, or else the
	// leader himself.
	private Anchor AnchorOf(CreatureObject leader)
	{
		var following = _world.Following;
		var trail = following.Trail;
		FollowEntry? behind = null;
		CreatureObject? member = null;
		foreach (var entry in following.Entries)
			// Index 0 is the leader's own entry.
			if (entry.Index != 0 && entry.Occupied &&
				_world.Get<CreatureObject>(entry.Id) is { } runner && !runner.Destroyed &&
				!runner.IsDead && runner != leader && runner.AreaId == leader.AreaId &&
				runner.Actions.First?.Value is FollowLeaderAction or FollowWalkAction)
			{
				// The lowest trail sequence is the oldest point, so the member furthest back along
				// the trail wins.
				if (behind is null ||
					trail.Sequence(entry.CIndex) < trail.Sequence(behind.CIndex))
					(member, behind) = (runner, entry);
			}

		if (behind is not null)
			return new Anchor(member!, behind.C, LeaderTrail.Wrap(behind.CIndex - 1), BehindFollower);

		return new Anchor(leader, leader.Position, trail.Newest, Distance);
	}

	// Distance from the escort to the anchor or its point, whichever is nearer.
	private static float Gap(CreatureObject creature, Anchor anchor) =>
		MathF.Min(GameGeometry.Distance2D(creature.Position, anchor.Who.Position),
			GameGeometry.Distance2D(creature.Position, anchor.Point));

	// The followed creature, the point to walk to, its trail index and the gap kept.
	private readonly record struct Anchor(CreatureObject Who, Vector3 Point, int Index, float Gap);

	private void SetOut(CreatureObject creature, EscortState state,
		CreatureObject leader, Anchor anchor, float distance)
	{
		// Walk along the leader's trail when it can be joined, else a planned
		// walk to the anchor's point.
		state.OnTrail = _world.Time >= state.TrailAfter && TrailRoute(creature, anchor);
		// The wait before another trail attempt only lengthens and never shortens.
		if (!state.OnTrail) state.TrailAfter = Math.Max(state.TrailAfter, _world.Time + RetryAfterFailure);
		float stop = anchor.Who == leader ? LegStop : FollowerLegStop;
		var move = new MoveAction(anchor.Point, true, stop,
			state.OnTrail ? null : anchor.Who, null, (w, c) => Speed(w, c, state))
		{
			KeepsSpeedOnPlan = true,
			GivenPath = state.OnTrail ? _route.ToList() : null,
		};
		state.Leg = move;
		state.LegLeader = leader;

		if (_world.Trace)
			_world.Log($"[trace] {creature}: escort sets out, " +
				$"{distance:0.00} m from {anchor.Who}, " +
				$"{(state.OnTrail ? $"along the leader's trail ({_route.Count} points)" : "a planned walk")}");
	}

	// Builds a route that joins the leader's trail at the point nearest the
	// escort (within TrailJoin of it, at most TrailReach back along the trail)
	// and follows the trail up to the anchor's point.
	private bool TrailRoute(CreatureObject creature, Anchor anchor)
	{
		_route.Clear();

		var trail = _world.Following.Trail;
		int at = anchor.Index;
		int wrapped = trail.Sequence(at);
		// Scans no further back than the trail holds. Sequence numbers are taken to wrap within a
		// byte.
		int limit = Math.Min(wrapped, trail.Count - (byte.MaxValue - wrapped));

		var me = GameGeometry.Flat(creature.Position);
		float best = TrailJoin * TrailJoin;
		float along = 0f;
		// -2 means no join point was found; -1 stands for the segment from the anchor's point back
		// to the newest trail entry.
		int index = -2;
		var impact = Vector3.Zero;
		var end = anchor.Point;
		int scan = at;
		for (int k = -1; k < limit && along <= TrailReach; k++)
		{
			var point = trail[scan].Position;
			var lane = GameGeometry.Flat(end) - GameGeometry.Flat(point);
			float length = lane.LengthSquared();
			float share = length > 1e-8f
				? Math.Clamp(
					Vector2.Dot(me - GameGeometry.Flat(point), lane) / length,
					0f, 1f)
				: 1f;
			var crossing = Vector3.Lerp(point, end, share);
			float gap = Vector2.DistanceSquared(me, GameGeometry.Flat(crossing));
			// A small margin means a later, farther-back segment must be clearly nearer to win, so
			// earlier join points are favoured when distances tie.
			if (gap < best - 0.01f)
				(best, index, impact) = (gap, k, crossing);

			along += MathF.Sqrt(length);
			end = point;
			scan = LeaderTrail.Wrap(scan - 1);
		}

		// The straight run to the join point must be unblocked, or the trail can't be reached.
		if (index < -1 || _world.Following.Line(creature, creature.Position, impact,
				creature.PersonalSpace, _noBlockers) != FollowLine.Clear)
			return false;

		// The joining point, then every trail point on the way to the anchor.
		_route.Add(impact);
		for (int k = index; k >= 0; k--)
		{
			var point = trail[at - k].Position;
			var flat = GameGeometry.Flat(point);
			// Points under 1 cm apart are merged, so the route holds no zero-length segments.
			if (Vector2.DistanceSquared(flat, GameGeometry.Flat(_route[^1])) > 1e-4f)
				_route.Add(point);
		}
		var stop = GameGeometry.Flat(anchor.Point);
		if (Vector2.DistanceSquared(stop, GameGeometry.Flat(_route[^1])) > 1e-4f)
			_route.Add(anchor.Point);
		return true;
	}

	// Drops the path of the running leg, if any.
	internal static void DropPath(EscortState state) => state.Leg?.DropPath();

	// Speed of the escort's leg: the anchor's pace plus a gain on the distance
	// over the gap, never above the regroup speed.
	private static float Speed(GameWorld world, CreatureObject creature, EscortState state)
	{
		float run = FollowWalkAction.RegroupSpeed(world, creature);
		float walk = creature.EffectiveWalkSpeed;
		var anchor = state.Anchor;
		if (anchor is null) return run;

		// With gain 1, an escort 2 m over a 5 m gap behind an anchor at 1.5 m/s asks for 3.5 m/s.
		float drag = state.AnchorSpeed + Gain * (GameGeometry.Distance2D(creature.Position,
			anchor.Position) - state.Gap);
		// While the anchor moves, the escort may slow to 60% of its walk speed so it can drop
		// back; while the anchor stands, it walks at least at walk speed.
		float floor = state.AnchorSpeed > LeaderMoving ? walk * MinWalkShare : walk;
		// The lower bound is capped at run, so Clamp never sees min above max.
		return Math.Clamp(drag, MathF.Min(floor, run), run);
	}

	// Measures the anchor's smoothed pace from its position change since the
	// last step.
	private static void MeasureAnchor(EscortState state, CreatureObject anchor, float dt)
	{
		var position = anchor.Position;
		if (state.AnchorSeen is { } seen && dt > 0)
		{
			// Jumps faster than LeaderJumpSpeed are not movement and are skipped.
			float hop = GameGeometry.Distance2D(seen, position) / dt;
			// Teleports and area jumps would otherwise spike the pace. The position is still
			// recorded, so the next step measures from the new place.
			if (hop <= LeaderJumpSpeed)
				state.AnchorSpeed += (hop - state.AnchorSpeed) *
					(1 - MathF.Exp(-dt / LeaderSpeedSmoothing));
		}
		state.AnchorSeen = position;
	}

	// Stops the running leg and, when asked, turns to face the leader.
	private static void Hold(CreatureObject creature, EscortState state,
		CreatureObject leader, bool look)
	{
		if (state.Leg is not null)
		{
			state.Leg = null;
			creature.Motion = CreatureMotion.Idle;
			creature.ResetPathRequest();
		}

		if (!look) return;

		var toward = GameGeometry.Flat(leader.Position) - GameGeometry.Flat(creature.Position);
		if (toward.LengthSquared() < 1e-4f) return;
		float bearing = GameGeometry.FacingOf(toward);
		// The angle is wrapped to ±π, so the size of the turn is the short way round.
		float step = Math.Abs(MathF.IEEERemainder(bearing - creature.Facing, 2 * MathF.PI));
		if (step > LookArc) creature.Facing = bearing;
	}

	// A standing escort turns to face the leader only when it is this far off.
	public const float LookArc = 0.5236f;
}
