namespace Pelbenia.Game.Gui;

/// <summary>What a click on an upgrade slot did.</summary>
internal enum UpgradeSlotAct
{
    /// <summary>Nothing: no session, or the click was refused.</summary>
    Ignored,
    /// <summary>The slot's candidate list was opened.</summary>
    List,
    /// <summary>The slot's upgrade was put in or taken out.</summary>
    Toggled,
}
