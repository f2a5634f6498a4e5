namespace Pelbenia.Core.Lighting;

/// <summary>
/// A light selected to influence one actor: which one, its weight, and its wait.
/// </summary>
public readonly record struct ActiveLight(SceneLight Light, float Weight, float Wait = 0f);
