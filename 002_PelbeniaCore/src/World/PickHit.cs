namespace Pelbenia.Core.World;

/// <summary>
/// What the priority sweep decided once it reached a layer.
/// <para>
/// Taken and Refused both stop the sweep: a name panel behind the action box is not clicked through
/// (CNWGUINWSGuiManager::IsInPriorityLayer uses it for exactly that), and the ray layer runs per candidate, where
/// a refusal means "this one faces away" and hands the next candidate to the target changer, the closest to
/// InputMove's TestForTargetChange on a dead cursor test.  PassThrough leaves the sweep to its caller: off a layer
/// entirely, on one with no hit underneath.
/// </para>
/// </summary>
public enum PickHit
{
    /// <summary>
    /// PassThrough is 2 while Taken is 0, so default(PickHit) is Taken, not PassThrough; callers
    /// must set the value explicitly.
    /// </summary>
    PassThrough = 2,
    Taken = 0,
    Refused = 1,
}
