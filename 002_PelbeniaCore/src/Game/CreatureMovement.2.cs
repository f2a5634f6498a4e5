namespace Pelbenia.Core.Game;

/// <summary>
/// Movement rates and walk-cycle looping metrics for a creature.
/// </summary>
public readonly record struct CreatureMovement(float WalkRate, float RunRate, bool Immobile,
    float WalkLoopDistance, float RunLoopDistance, float StealthWalkRate = 2.0f);
