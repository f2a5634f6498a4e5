namespace Pelbenia.Game.Gui;

/// <summary>How an item's upgrade slots are laid out on the station screen.</summary>
public enum SlotArrangement
{
    /// <summary>One row of slots.</summary>
    Row,
    /// <summary>A lightsaber's slots in one row, under a taller preview.</summary>
    SaberRow,
    /// <summary>A lightsaber's slots in columns beside the preview.</summary>
    SaberColumns,
}
