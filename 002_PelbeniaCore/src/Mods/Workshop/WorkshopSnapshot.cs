using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>What one Workshop scan found: the items the account has subscribed to, what each is, and the Workshop manifest that said so.</summary>
public sealed record WorkshopSnapshot(IReadOnlyList<WorkshopItem> Items, SteamAccount? Account, string? AcfPath, WorkshopStamp Stamp)
{
    /// <summary>No Workshop manifest and no account: nothing of the Workshop's has been found.</summary>
    public static readonly WorkshopSnapshot Empty = new(Array.Empty<WorkshopItem>(), null, null, default);

    /// <summary>Every item the account subscribed to, installed or still downloading.</summary>
    public IReadOnlyList<WorkshopItem> Items { get; init; } = Items;

    /// <summary>The account the scan read, or null if none could be found.</summary>
    public SteamAccount? Account { get; init; } = Account;

    /// <summary>The Workshop manifest, or null if there was none. Subscriptions can exist without it.</summary>
    public string? AcfPath { get; init; } = AcfPath;

    /// <summary>The evidence a scan rests on. Two snapshots with the same stamp had the same evidence.</summary>
    public WorkshopStamp Stamp { get; init; } = Stamp;

    /// <summary>The paths of the subscription lists the scan read.</summary>
    public IReadOnlyList<string> SubscriptionLists { get; init; } = Array.Empty<string>();

    /// <summary>True if there is any Workshop evidence: a manifest, or a subscription list.</summary>
    public bool Found => AcfPath != null || SubscriptionLists.Count > 0;

    /// <summary>The items that are installed.</summary>
    public IReadOnlyList<WorkshopItem> Installed => Items.Where(i => i.IsInstalled).ToList();

    /// <summary>The items still pending.</summary>
    public IReadOnlyList<WorkshopItem> Pending => Items.Where(i => i.IsPending).ToList();

    /// <summary>The subscription with this id, or null if the account has not subscribed to it.</summary>
    public WorkshopItem? Find(string id) => Items.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// One summary line: which account the items belong to and where that account was found (the running Steam, or the
    /// last login), whether a subscription list was read, and the items subscribed.
    /// </summary>
    public string Describe()
    {
        // Found needs a manifest or a subscription list; an account found with neither still reads
        // as none.
        if (!Found) return "workshop: none (no Workshop manifest in TSL's Steam library)";
        // The id is formatted with the invariant culture so the summary reads the same on every
        // machine.
        string account = Account is { } a
            ? $"account {a.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)} ({(a.Source == SteamAccountSource.RunningSteam ? "running Steam" : "last login")})"
            : "no account found, every subscriber's items";
        // Only whether a list was read is reported, not how many, since a named library can read
        // several.
        string list = SubscriptionLists.Count > 0 ? ", Steam's subscription list" : ", no subscription list";
        // The items are joined by their own string form; an empty list says so rather than leaving
        // a bare colon.
        return $"workshop: {account}{list}: {(Items.Count == 0 ? "nothing subscribed" : string.Join(", ", Items))}";
    }
}

/// <summary>The evidence a scan rests on: the manifest's write time and size, the bytes of pending downloads, and the summed write times and sizes of the subscription lists.</summary>
public readonly record struct WorkshopStamp(long AcfWriteTicks, long AcfLength, long PendingBytes, long ListWriteTicks = 0, long ListLength = 0);
