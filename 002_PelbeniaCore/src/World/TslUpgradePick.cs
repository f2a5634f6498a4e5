namespace Pelbenia.Core.World;

public enum TslUpgradePick
{
    /// <summary>
    /// Ignored is zero, the default when a pick is not handled.
    /// </summary>
    Ignored,
    Unchanged,

    /// <summary>The colour fits and the model is not in core.2da: a cosmetic swap the station performs itself.</summary>
    Incompatible,
    Installed,
    Removed,

    /// <summary>Installed over an occupied slot, the old crystal returning to the player's inventory.</summary>
    Replaced,
    ColourChanged,
}
