using Pelbenia.Core.Animation;

namespace Pelbenia.Game.World;

/// <summary>An animation clip tied to the model that owns it, with the scale its positions are
/// authored in.</summary>
public sealed record ClipBinding(AnimationClip Clip, float PositionScale);
