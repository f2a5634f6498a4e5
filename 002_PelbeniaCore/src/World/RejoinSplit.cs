namespace Pelbenia.Core.World;

/// <summary>
/// The two-class split a TSL companion had before it was rebuilt from a one-class template: the
/// level its first class reached and the Jedi class it took after.
/// </summary>
public readonly record struct RejoinSplit(int FirstLevel, int JediClass);
