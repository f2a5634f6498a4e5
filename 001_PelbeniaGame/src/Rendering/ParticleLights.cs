namespace Pelbenia.Game.Rendering;

/// <summary>
/// Which particles take the lamps' light (EmitterLighting): plain blended quads. Additive ones (Lighten) are light
/// themselves, and strips and model chunks draw through their own materials. Each lamp's weight at a particle is its
/// attenuation 1/(1 + q·d²) (q = 4.5/r²) times the window (1 - (d/R)⁴)², R = w × r.
/// </summary>
internal static class ParticleLights
{
    /// <summary>Whether an emitter of this blend and kind is drawn lit.</summary>
    public static bool Takes(string blend, bool strip, bool chunk) =>
        !strip && !chunk && !blend.StartsWith("Lighten", StringComparison.OrdinalIgnoreCase)
        && !blend.StartsWith("Punch", StringComparison.OrdinalIgnoreCase);
}
