namespace Pelbenia.Core.World;

/// <summary>What the priority pass decided, and what the tick does with it once its old press has been acted on.</summary>
public enum TargetPassOutcome
{
    /// <summary>
    /// Keep is zero and None is last, so an unset outcome reads Keep.
    /// </summary>
    Keep,
    Hold,
    Repick,
    Clear,
    None,
}
