namespace Pelbenia.Core.World;

/// <summary>One force-power slot's state, the five GUI row prefixes a switch row can show.</summary>
public enum PowerSlotState
{
    /// <summary>
    /// Available is zero, the default for an unset slot.
    /// </summary>
    Available,
    Chosen,
    Known,
    Unavailable,
    Granted,
}
