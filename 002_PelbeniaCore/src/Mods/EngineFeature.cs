namespace Pelbenia.Core.Mods;

/// What a mod asks of the engine: a capability the engine adds. One list,
/// owned here: anything turning names into switches keys on these strings,
/// and asking about a name outside the list is a bug at the asking site.
public static class EngineFeature
{
    /// Named weapon loadouts.
    public const string WeaponSets = "weapon-sets";

    /// TSL's Pazaak rules.
    public const string PazaakTslRules = "pazaak-tsl-rules";

    public const string AiDrawsForFirstAttack = "ai-draws-for-first-attack";

    public const string AiIgnoresCutsceneFrozen = "ai-ignores-cutscene-frozen";

    public const string RangedCompanionFeats = "ranged-companion-feats";

    /// Backing out of the level-up summary.
    public const string LevelUpCancel = "level-up-cancel";

    public const string PoisonSurvivesReload = "poison-survives-reload";

    /// Every TSL clause of the engine fixes, one switch for the whole case.
    public const string TslLayer = "tsl-layer";

    public const string TslPowerRules = "tsl-power-rules";

    public const string TslAbilityLimits = "tsl-ability-limits";

    public const string TslForceEconomy = "tsl-force-economy";

    public const string TslHealthRegen = "tsl-health-regen";

    public const string TslFeatRules = "tsl-feat-rules";

    public const string TslLevelCap = "tsl-level-cap";

    public const string TslClasses = "tsl-classes";

    public const string TslPrestigeClasses = "tsl-prestige-classes";

    public const string FinesseFix = "finesse-fix";

    public const string TslAiBehaviours = "tsl-ai-behaviours";

    public const string TslAlignmentFeedback = "tsl-alignment-feedback";

    public const string TslForms = "tsl-forms";

    public const string AiSwapTargetsAttacker = "ai-swap-targets-attacker";

    /// Companions rebuilt to an archetype the player picks (TSL).
    public const string CompanionArchetypes = "companion-archetypes";

    /// The closed vocabulary of engine feature names.
    public static readonly IReadOnlyList<string> All =
    [
        WeaponSets, PazaakTslRules,
        AiDrawsForFirstAttack,
        AiIgnoresCutsceneFrozen, RangedCompanionFeats, LevelUpCancel,
        PoisonSurvivesReload, TslLayer, TslPowerRules, TslAbilityLimits,
        TslForceEconomy, TslHealthRegen, TslFeatRules, TslLevelCap, TslClasses,
        TslPrestigeClasses, FinesseFix, TslAiBehaviours, TslAlignmentFeedback,
        TslForms, AiSwapTargetsAttacker, CompanionArchetypes,
    ];

    /// Whether a name is in the closed list.
    public static bool IsKnown(string name) => All.Contains(name, StringComparer.Ordinal);
}

/// The engine features switched on for one install.
public sealed class EngineFeatures
{
    private readonly HashSet<string> _on;

    private EngineFeatures(IEnumerable<string> on)
    {
        // Names compare ordinally, so "Weapon-Sets" is not "weapon-sets".
        _on = new HashSet<string>(on, StringComparer.Ordinal);
        // These seven flags are computed once here, while the others look up the set on every
        // read; both give the same answer for a given set.
        TslPowerRules = IsOn(EngineFeature.TslPowerRules);
        TslAbilityLimits = IsOn(EngineFeature.TslAbilityLimits);
        TslForceEconomy = IsOn(EngineFeature.TslForceEconomy);
        TslHealthRegen = IsOn(EngineFeature.TslHealthRegen);
        TslLevelCap = IsOn(EngineFeature.TslLevelCap);
        TslPrestigeClasses = IsOn(EngineFeature.TslPrestigeClasses);
        TslForms = IsOn(EngineFeature.TslForms);
    }

    public static EngineFeatures Of(params string[] features) =>
        Of((IEnumerable<string>)features);

    public static EngineFeatures Of(IEnumerable<string> features)
    {
        var requested = features.ToList();
        // The first unknown name fails the whole call and the message lists every valid name, so
        // no partial set is ever built.
        if (requested.FirstOrDefault(f => !EngineFeature.IsKnown(f)) is { } unknown)
            throw new ArgumentException(
                $"No engine feature \"{unknown}\" (features: {string.Join(", ", EngineFeature.All)}).");
        // An empty request returns the shared None instance.
        if (requested.Count == 0)
            return None;
        return new EngineFeatures(requested);
    }

    /// Only shipped mods may switch features on: their capabilities unioned,
    /// each name deduped.
    public static EngineFeatures From(IEnumerable<Mod> mods) =>
        Of(mods.Where(m => m.Shipped).SelectMany(m => m.ActiveFeatures).Distinct());

    public bool IsOn(string feature) => _on.Contains(feature);

    /// The enabled names in All's own order, never request order,
    /// so the same set always displays the same way.
    public IReadOnlyList<string> Names => EngineFeature.All.Where(_on.Contains).ToList();

    public bool WeaponSets => IsOn(EngineFeature.WeaponSets);

    public bool PazaakTslRules => IsOn(EngineFeature.PazaakTslRules);

    public bool RangedCompanionFeats => IsOn(EngineFeature.RangedCompanionFeats);
    public bool LevelUpCancel => IsOn(EngineFeature.LevelUpCancel);
    public bool PoisonSurvivesReload => IsOn(EngineFeature.PoisonSurvivesReload);
    public bool TslLayer => IsOn(EngineFeature.TslLayer);
    public bool TslPowerRules { get; }
    public bool TslAbilityLimits { get; }
    public bool TslForceEconomy { get; }
    public bool TslHealthRegen { get; }
    public bool TslFeatRules => IsOn(EngineFeature.TslFeatRules);
    public bool TslLevelCap { get; }
    public bool TslClasses => IsOn(EngineFeature.TslClasses);
    public bool TslPrestigeClasses { get; }
    public bool FinesseFix => IsOn(EngineFeature.FinesseFix);
    public bool TslAiBehaviours => IsOn(EngineFeature.TslAiBehaviours);
    public bool TslAlignmentFeedback => IsOn(EngineFeature.TslAlignmentFeedback);

    public bool TslForms { get; }
    public bool AiSwapTargetsAttacker => IsOn(EngineFeature.AiSwapTargetsAttacker);
    public bool AiDrawsForFirstAttack => IsOn(EngineFeature.AiDrawsForFirstAttack);
    public bool AiIgnoresCutsceneFrozen => IsOn(EngineFeature.AiIgnoresCutsceneFrozen);
    public bool CompanionArchetypes => IsOn(EngineFeature.CompanionArchetypes);

    /// No capability: every engine value keeps its original form.
    public static EngineFeatures None { get; } = new([]);

    /// <summary>
    /// The empty set prints as "none".
    /// </summary>
    public override string ToString() => _on.Count == 0 ? "none" : string.Join(", ", Names);
}
