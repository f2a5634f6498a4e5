namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
///     Tells when waiting for downloads has stalled: Steam is not running, or the downloaded byte
///     count has not changed for a while.
/// </summary>
public sealed class WorkshopStall
{
    /// <summary>
    ///     How long the byte count may stay the same before the wait counts as stalled.
    /// </summary>
    public const double NoProgressSeconds = 30;

    /// <summary>
    ///     The byte count seen last.
    /// </summary>
    private long _bytes = -1;

    /// <summary>
    /// The time at which the byte count last changed.
    /// </summary>
    private double _since;

    /// <summary>Called regularly with the downloaded byte count and whether Steam is running.</summary>
    public WorkshopStallKind Update(double now, long bytes, bool steamRunning) {
        // _bytes starts at -1, so the first call starts the clock unless it passes -1.
        if (bytes != _bytes) {
            _bytes = bytes;
            _since = now;
        }

        // The count is tracked before this check so the clock stays correct while Steam is down.
        // Example: a count unchanged from 10 to 40 reports NoProgress at 40.
        if (!steamRunning)
            return WorkshopStallKind.SteamNotRunning;
        return now - _since >= NoProgressSeconds ? WorkshopStallKind.NoProgress : WorkshopStallKind.None;
    }
}
