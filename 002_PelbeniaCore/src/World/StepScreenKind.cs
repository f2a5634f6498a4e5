namespace Pelbenia.Core.World;

/// <summary>Which resource the level-up screen reads for rows, descriptions and icons.</summary>
public enum StepScreenKind
{
    /// <summary>
    /// Attributes is zero, the default screen.
    /// </summary>
    Attributes,
    Skills,

    /// <summary>feat.2da, its FEAT head reference string and the per-creature feat bitmask.</summary>
    Feats,

    /// <summary>spells.2da's class columns (almost always every class, ForcePowerCatalog.FromGame(0)), the
    /// force-power FEAT head reference string and the creature's granted mask.</summary>
    Powers,
}
