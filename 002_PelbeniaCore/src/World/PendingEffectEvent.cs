namespace Pelbenia.Core.World;

/// <summary>
/// A scheduled apply-effect event: when it is due, the target's id, who posted it, the effect,
/// and its post order among equal times. Removing it from the world's list cancels it.
/// </summary>
public sealed record PendingEffectEvent(double Time, uint TargetId, uint Caller, Effect Effect, long Seq);
