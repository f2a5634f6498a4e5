using Pelbenia.Core.Animation;

namespace Pelbenia.Game.World;

// A loaded animation clip plus the scale applied to its translation keys so position motion stays in
// render-model units.
public sealed record ClipBinding(AnimationClip Clip, float PositionScale);
