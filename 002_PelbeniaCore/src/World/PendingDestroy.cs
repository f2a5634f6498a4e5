namespace Pelbenia.Core.World;

/// <summary>
/// A timed destroy event waiting in the world: when it is due, the object, who posted it, the
/// fade it destroys with (null: the plain one) and its post order among equal times.
/// </summary>
public readonly record struct PendingDestroy(double Time, uint Object, uint Caller, ScriptedDestroy? Fade, long Seq);
