namespace Pelbenia.Core.Game;

/// <summary>The objects and creatures reticle size curve: 64px within five metres, then
/// shrinking at per-game rates down to 16px (creatures) or 32px (everything else), where it
/// holds.</summary>
public static class ReticleSize
{
    public static float Pixels(GameKind game, bool creature, float distance)
    {
        if (distance < 5f) return 64f;
        if (creature)
            return distance >= 30f ? 16f : 64f - (distance - 5f) * 0.04f * 48f; // 0.04 per metre, the cap 16
        if (game == GameKind.TSL)
            return distance >= 10f ? 32f : 64f - (distance - 5f) / 5f * 32f;     // 0.2 per metre, the cap 32
        // At 17.5 m: 64 - 12.5 * 0.04 * 32 = 48px.
        return distance >= 30f ? 32f : 64f - (distance - 5f) * 0.04f * 32f;      // 0.04 per metre, the cap 32
    }

    /// <summary>The Pelbenia view forces the TSL rates over the game's own.</summary>
    public static float Pixels(GameKind game, bool pelbeniaView, bool creature, float distance) =>
        Pixels(pelbeniaView ? GameKind.TSL : game, creature, distance);
}
