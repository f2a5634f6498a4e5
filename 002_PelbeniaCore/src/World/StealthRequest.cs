namespace Pelbenia.Core.World;

/// <summary>What the shortcut's press did, for the caller's feedback line.</summary>
public enum StealthRequest
{
    /// <summary>No Stealth-class member in the entourage: nothing to ask.</summary>
    Unavailable,
    /// <summary>
    /// Sent means a request went out; NeedsSoloMode covers a press that changed no one's mode.
    /// </summary>
    Sent,

    /// <summary>Someone was asked this press, but no one's mode changed: already on, or the rogue refused.</summary>
    NeedsSoloMode,
}
