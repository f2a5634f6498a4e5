using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// State of a creature running an escort move (<see cref="EscortFollowing"/>).
/// </summary>
public sealed class EscortState
{
	// The walk making the leg now, and the leader it was made for.
	internal MoveAction? Leg { get; set; }

	/// <summary>
	/// The leader the leg was made for; a change of leader drops the leg.
	/// </summary>
	internal CreatureObject? LegLeader { get; set; }

	// Whether the leg walks along the leader's trail rather than a planned walk.
	internal bool OnTrail { get; set; }

	// Sim time before which no trail walk is tried.
	internal double TrailAfter { get; set; }

	// Sim time before which no new leg is set out, because the last walk failed.
	internal double RetryAt { get; set; }

	// The creature the escort follows.
	internal CreatureObject? Anchor { get; set; }

	// Where the anchor was last seen, and its smoothed pace.
	internal Vector3? AnchorSeen { get; set; }

	/// <summary>
	/// Exponentially smoothed anchor speed in m/s, starting at 0.
	/// </summary>
	internal float AnchorSpeed { get; set; }

	// Sim time of the last step.
	internal double LastUpdate { get; set; } = double.NegativeInfinity;

	// The follow distance the leg is measured by.
	internal float Gap { get; set; } = EscortFollowing.Distance;
}
