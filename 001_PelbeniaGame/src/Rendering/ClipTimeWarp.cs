namespace Pelbenia.Game.Rendering;

/// <summary>
/// A clip clock that does not run at one rate: given the clip time and the frame's seconds, the warp says where
/// the clip stands after the frame (AnimatedModel.SetTopClipWarp, SetOneShotOverlayWarp).
/// </summary>
public sealed class ClipTimeWarp(Func<float, float, float> advance)
{
    /// <summary>The clip time <paramref name="seconds"/> of frame time after <paramref name="time"/>.</summary>
    public float Advance(float time, float seconds) => advance(time, seconds);
}
