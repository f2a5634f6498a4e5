namespace Pelbenia.Core.World;

/// <summary>
/// One caster's conjure and cast visuals while they show: the time each phase has left, whether
/// the timers run, whether the caster is in its cast phase, and which visuals are shown.
/// </summary>
public sealed class CastVisualBlock(CreatureObject caster)
{
    public CreatureObject Caster { get; } = caster;

    /// <summary>Milliseconds the conjure visuals have left; the cast timer starts when it runs out.</summary>
    public float ConjureMs { get; set; }

    /// <summary>Milliseconds the cast visuals have left.</summary>
    public float CastMs { get; set; }

    public bool Running { get; set; }

    public bool InCastPhase { get; set; }

    public CastVisualKinds Shown { get; set; }
}
