namespace Pelbenia.Core.World.Pazaak;

/// <summary>The card's FuncOnClick value; SetUpTutorialDialog's recursion that chains page to page.</summary>
public enum PazaakTutorialKind
{
    /// <summary>
    /// Pages is zero, the default click kind.
    /// </summary>
    Pages = 0,
    Confirm = 1,
    SetOver = 2,
    MatchOver = 3,
}
