namespace Pelbenia.Core.World;

/// <summary>
/// What SetIsActive said, so a refusal can return the switch to its old position.  Only Added triggers a manual
/// save; the rest cover the TSL case where one click can land as Refused and the other as Removed.  Added comes
/// first and Removed second because the switch handler's ternary puts the newly added player there.
/// </summary>
public enum PartyToggle
{
    /// <summary>
    /// None is zero, the default when SetIsActive has not answered yet; Added and Removed keep this
    /// order for the switch handler.
    /// </summary>
    None,
    Added,
    Removed,
    Refused,
}
