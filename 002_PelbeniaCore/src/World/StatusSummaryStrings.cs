namespace Pelbenia.Core.World;

// The status-summary popup text.
public static class StatusSummaryStrings
{
    /// <summary>
    /// Names of the popup layouts for the status summary.
    /// </summary>
    public static readonly string[] LayoutNames = ["statussummary", "statussummary_p"];

    // Row order, one per notification kind.
    public static readonly string[] RowTags =
    [
        "LBL_JOURNAL", "LBL_CREDITS", "LBL_XP", "LBL_STEALTH", "LBL_DARKSIDE",
        "LBL_LIGHTSIDE", "LBL_NETSHIFT", "LBL_RECEIVED", "LBL_LOST", "LBL_INFLUENCE_RECV",
        "LBL_INFLUENCE_LOST", "LBL_MAX_FP_GAINED", "LBL_MAX_FP_LOST",
    ];

    /// <summary>
    /// String-table references, read by StatusSummaryBlock.TakeSummary.
    /// </summary>
    public const int CreditsReceived = 42437;
    public const int CreditsLost = 42627;
    public const int NetChange = 47933;
    public const int XpReceived = 42438;
    public const int StealthXpReceived = 42439;
    public const int NetDarkShift = 47934;
    public const int NetLightShift = 47935;
    public const int ItemsReceived = 42442;
    // TSL only: the two influence-change suffixes.
    public const int InfluenceGained = 48607;
    public const int InfluenceLost = 48608;
    public const int JournalTutorialRow = 14;
}
