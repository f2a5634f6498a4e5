namespace Pelbenia.Core.Game;

/// <summary>
/// The cursor reticle's size by hover distance: 64 pixels up close, shrinking with distance to a
/// per-game floor.
/// </summary>
public static class ReticleSize
{
    /// <summary>
    /// The drawn size, screen pixels, at <paramref name="distance"/>: 64 under 5 units; a creature's
    /// shrinks to 16 by 30; otherwise TSL's shrinks to 32 by 10 and K1's to 32 by 30.
    /// </summary>
    public static float Pixels(GameKind game, bool creature, float distance)
    {
        if (distance < 5.0f)
        {
            return 64.0f;
        }

        if (creature)
        {
            // 0.04 is 1/25, the span from 5 to 30, and 48 is 64 − 16. At 17.5 the size is 64 −
            // 12.5 × 0.04 × 48 = 40.
            return distance >= 30.0f ? 16.0f : 64.0f - (distance - 5.0f) * 0.04f * 48.0f;
        }

        if (game == GameKind.TSL)
        {
            // Linear from 64 at 5 to 32 at 10, so at 7.5 the size is 48.
            return distance >= 10.0f
                ? 32.0f
                : 64.0f - (distance - 5.0f) / (10.0f - 5.0f) * (64.0f - 32.0f);
        }

        // At 17.5 the size is 64 − 12.5 × 0.04 × 32 = 48; it reaches 32 exactly at 30.
        return distance >= 30.0f ? 32.0f : 64.0f - (distance - 5.0f) * 0.04f * 32.0f;
    }

    /// <summary>
    /// The active game's table, or TSL's when <paramref name="pelbeniaView"/>.
    /// </summary>
    public static float Pixels(GameKind game, bool pelbeniaView, bool creature, float distance) =>
        Pixels(pelbeniaView ? GameKind.TSL : game, creature, distance);
}
