namespace Pelbenia.Core.World;

/// <summary>
/// The injured motion clip a creature shows (<see cref="CombatRules.InjuredMotion"/>): the clip's
/// name, and whether it is the injured walk played at the run's pace.
/// </summary>
public readonly record struct InjuredMotionClip(string Name, bool WalkPaced);
