using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Puppet control: stay near the owner and walk to him when farther than the range.
/// </summary>
/// <param name="range">
/// The follow distance, in metres: how near to the owner the puppet is kept.
/// </param>
public sealed class FollowOwnerAction(float range) : CreatureAction
{
	public const int Id = 70;

	// The walk queued by the previous decision, if any.
	private MoveAction? _run;
	internal override int ActionId => Id;
	public float Range => range;

	// The tick of the decision that queued the walk.
	private long _decidedTick = -1;

	// The owner's last seen position, and when it was seen.
	private Vector3 _seen;
	/// <summary>
	/// NaN means the owner has never been seen, so OwnerAtTick uses the owner's current position.
	/// </summary>
	private double _seenAt = double.NaN;

	internal override SavedAction Save(GameWorld world)
		=> Node(Id, ActionParameter.Float(range));

	public override bool Update(GameWorld world, CreatureObject creature, float dt)
	{
		if (!creature.IsPuppet || creature.IsDead || creature.Immobile || !creature.CanMove)
		{
			if (world.Trace)
				world.Log($"[trace] {creature}: FollowOwner fails (puppet {creature.IsPuppet}, " +
					$"dead {creature.IsDead}, can move {!creature.Immobile && creature.CanMove})");
			return true;
		}
		if (world.PupOwnerOf(creature) is not { Destroyed: false } owner)
			return false; // no owner: nothing to follow
		// The queued walk is still running and was decided this tick: keep it.
		long frame = ReferenceFrameGrid.TicksSince(0, world.Time);
		// Only a walk decided on this tick or later is kept. From the next tick on, the distance
		// is judged again and a new walk may be queued.
		if (_run is { Aborted: false, Occupied: false } play && frame <= _decidedTick)
		{
			// Keep the walk's pace while it is still going.
			if (!play.InRangeAtPlanning && !play.Failed && creature.Motion == CreatureMotion.Idle)
				creature.SetPathMotion(creature.PathStepRuns, 0f, 0f, false, false);
			See(world, owner);
			return false;
		}
		var point = OwnerAtTick(world, owner, frame);
		See(world, owner);
		float gap = Vector2.Distance(new Vector2(creature.Position.X, creature.Position.Y),
			new Vector2(point.X, point.Y));
		// Inside range nothing is queued and the action stays on, checking again next update.
		if (gap < range) return false;

		var walk = new MoveAction(point, true, range, owner, null, null, false, true)
		{
			RetryAfterTick = MoveAction.RetryTickFor(world, creature),
			FollowRun = true,
			RangeFrom = point,
		};
		// The walk runs first, then a copy of this action that carries the walk and the sighting,
		// after which this action ends by returning true.
		creature.Actions.AddLast(walk);
		// Follow on after the walk, remembering it and the owner's last position.
		creature.Actions.AddLast(new FollowOwnerAction(range)
		{
			_run = walk,
			_decidedTick = frame,
			_seen = _seen,
			_seenAt = _seenAt,
		});
		if (world.Trace)
			world.Log($"[trace] {creature}: FollowOwner {gap:0.00} m from {owner} " +
				$"(range {range:0.0}): runs to it");
		return true;
	}

	// Notes the owner's position and the time it was seen.
	private void See(GameWorld world, CreatureObject owner)
		=> (_seen, _seenAt) = (owner.Position, world.Time);

	// Where the owner is projected to be at the tick, interpolated between the
	// last seen and the current position.
	private Vector3 OwnerAtTick(GameWorld world, CreatureObject owner, long tick)
	{
		double elapsed = world.Time - _seenAt;
		// With no sighting or no time passed there is nothing to interpolate, and dividing by zero
		// is avoided.
		if (double.IsNaN(_seenAt) || elapsed <= 1e-9) return owner.Position;
		float share = (float)Math.Clamp(
			(ReferenceFrameGrid.Seconds(tick) - _seenAt) / elapsed, 0, 1);
		return Vector3.Lerp(_seen, owner.Position, share);
	}
}
