namespace Pelbenia.Core.World;

/// <summary>Which tab the GUI builds the list for.  Load is chosen only on a save screen opened mid-game.</summary>
public enum SaveLoadMode
{
    /// <summary>
    /// Load is zero, the default tab.
    /// </summary>
    Load,
    Save,
}
