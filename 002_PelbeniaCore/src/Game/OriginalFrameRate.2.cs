namespace Pelbenia.Core.Game;

/// <summary>
/// The cadence the game's own rate-scaled constants were tuned for — those are
/// easement shares, in 0..1, of the remaining gap covered each tick, and their literal
/// values only mean what the originals meant at this rate. 30 Hz.
/// </summary>
public static class OriginalFrameRate
{
  /// <summary>Hz.</summary>
  public const float Hz = 30f;

  /// <summary>Seconds ≈ 1/30.</summary>
  public const float Frame = 1f / Hz;

  /// <summary>
  /// A per-frame share, re-expressed as a share OF THIS TICK, using the exponent
  /// form <see cref="MathF.Pow"/>.
  /// </summary>
  public static float EaseShare(float perFrame, float dt)
  {
    // A share of 1 or more closes the whole gap in one frame, so it does at any tick length.
    if (perFrame >= 1f) return 1f;
    if (perFrame <= 0f || dt <= 0f) return 0f;
    // Compounds the per-frame share over dt * 30 frames: 0.5 per frame over a 1/60 s tick gives 1
    // - 0.5^0.5 ≈ 0.293.
    return 1f - MathF.Pow(1f - perFrame, dt * Hz);
  }
}
