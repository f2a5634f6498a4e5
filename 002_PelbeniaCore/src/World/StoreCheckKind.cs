namespace Pelbenia.Core.World;

/// <summary>The Credits readout's message states.</summary>
public enum StoreCheckKind
{
    /// <summary>
    /// None is zero: no message is shown.
    /// </summary>
    None,

    /// <summary>The credits state in the field's colour: the session's quick-buy default.</summary>
    Proceed,

    /// <summary>A red shortfall that leaves the arrow where it stands.</summary>
    NotEnoughCredits,

    /// <summary>A red note a second call resolves by committing the switch.</summary>
    Confirm,

    /// <summary>The flagged row in Sell mode.</summary>
    CannotSell,
}
