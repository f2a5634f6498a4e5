namespace Pelbenia.Core.World;

/// <summary>What happened when a hotbar number was pressed, which the caller sounds off.</summary>
public enum QuickSlotOutcome
{
    /// <summary>
    /// Nothing is zero, so a press that did nothing needs no assignment.
    /// </summary>
    Nothing,
    Unusable,
    UsedOutOfCombat,
    UsedInCombat,
}
