namespace Pelbenia.Core.World;

/// <summary>
/// One step of the creation and level-up screens (attributes, skills, feats, powers): which
/// screen it is and whether it serves a level-up rather than creation.
/// </summary>
public abstract class StepScreenState
{
    public abstract StepScreenKind Kind { get; }
    public abstract bool LevelUp { get; }
}
