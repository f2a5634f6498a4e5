namespace Pelbenia.Core.Lighting;

/// <summary>One light entering the final ordering, with the score it is ordered by.</summary>
public readonly record struct LightCandidate(SceneLight Light, float Score);
