namespace Pelbenia.Core.World;

/// <summary>Which of the four attribute tints a value wears in the level-up screen.</summary>
public enum StatColor
{
    /// <summary>
    /// Blue is zero, so an unset tint reads Blue rather than Plain.
    /// </summary>
    Blue,
    Green,
    Red,
    Orange,

    /// <summary>Neutral white, none of the four.</summary>
    Plain,
}
