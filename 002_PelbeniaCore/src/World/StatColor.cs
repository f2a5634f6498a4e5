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

    /// <summary>TSL's dimmed tint, for a value against the character.</summary>
    Dim,

    /// <summary>TSL's dimmed green, for a value that changes nothing.</summary>
    DimGreen,

    /// <summary>The plain tint under the name a value with no colour of its own asks for.</summary>
    Default = Plain,
}
