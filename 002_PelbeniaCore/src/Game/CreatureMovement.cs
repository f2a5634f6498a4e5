namespace Pelbenia.Core.Game;

/// <summary>A creature's walk and run rates, whether it is immobile, the loop distances a biped steps while walking or running, and its stealth walk rate.</summary>
public readonly record struct CreatureMovement(float WalkRate, float RunRate, bool IsImmobile, float WalkLoopDistance, float RunLoopDistance, float StealthWalkRate);
