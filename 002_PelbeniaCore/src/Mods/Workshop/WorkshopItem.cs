/*
 * Holds one workshop item's id, folder and state, with optional manifest, timing, size and
 * download figures, and turns them into a one-line status text. The latest manifest is shown only
 * while an update waits, and the byte count only while the item is pending with more than zero
 * bytes.
 */
using System.Globalization;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>One workshop item on this account and its state on disk.</summary>
public sealed record WorkshopItem(string Id, string? Folder, WorkshopItemState State)
{
    public string? Manifest { get; init; }

    public long? TimeUpdated { get; init; }

    public long Size { get; init; }

    public string? LatestManifest { get; init; }

    public long? LatestTimeUpdated { get; init; }

    public uint? SubscribedBy { get; init; }

    public long? TimeSubscribed { get; init; }

    public long DownloadedBytes { get; init; }

    public bool IsInstalled => Folder != null;

    /// <summary>
    /// This is judged by State alone, while IsInstalled is judged by Folder, so an item can be
    /// installed and pending at once.
    /// </summary>
    public bool IsPending => State != WorkshopItemState.Installed;

    public string ModId => WorkshopMods.ModIdOf(Id);

    /// <summary>
    /// Id "1", UpdateWaiting, manifest "a", latest "b" and 500 bytes give "1 update waiting
    /// manifest a (latest b) (500 bytes downloaded)".
    /// </summary>
    public override string ToString() =>
        Id + " " + StateName(State) + (Manifest != null ? " manifest " + Manifest : "")
        + (State == WorkshopItemState.UpdateWaiting ? LatestManifest is { } m ? " (latest " + m + ")" : "" : "")
        + (IsPending && DownloadedBytes > 0 ? " (" + DownloadedBytes.ToString(CultureInfo.InvariantCulture) + " bytes downloaded)" : "");

    /// <summary>The layman's word for a state.</summary>
    public static string StateName(WorkshopItemState state) => state switch
    {
        WorkshopItemState.Installed => "installed",
        WorkshopItemState.NotDownloaded => "not downloaded",
        _ => "update waiting",
    };
}
