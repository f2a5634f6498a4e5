namespace Pelbenia.Core.World;

/// <summary>
/// f_gui_summary's g_nPendingNotifications bits, ORed in by HandleSendMessage3 and swapped out when the summary's
/// notification block prepares its sound rows and clears in its on-exit.
/// </summary>
[Flags]
public enum StatusSummaryFlags
{
    /// <summary>
    /// Each bit is ORed in separately, so several pending items build up until the summary clears
    /// the mask.
    /// </summary>
    None = 0,
    RowPending = 1 << 0,
    SoundPending = 1 << 1,
    ItemReceived = 1 << 2,
    ItemLost = 1 << 3,
    Journal = 1 << 4,
    LevelSound = 1 << 5,
    QuestSound = 1 << 6,
    CompleteSound = 1 << 7,
    NetChange = 1 << 8,
    DarkSound = 1 << 9,
    LightSound = 1 << 10,
}
