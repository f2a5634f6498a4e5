using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
/// Reads the Steam Workshop's state for TSL: what the account has subscribed to, and what each item is on disk.
/// The Workshop records that in a per-library manifest at <c>steamapps/workshop/appworkshop_&lt;appid&gt;.acf</c>, and an
/// item per folder under <c>workshop/content</c> keyed by its id.
/// </summary>
public sealed class WorkshopLibrary
{
    /// <summary>The Steam app id of TSL, whose Workshop this library reads.</summary>
    public const string AppId = "208580";

    /// <summary>The Steam folders to read subscription lists from, once worked out or set through <see cref="WithSteamFolders"/>.</summary>
    private IReadOnlyList<string>? _steamFolders;

    /// <inheritdoc cref="WorkshopLibrary"/>
    private WorkshopLibrary(string steamApps, bool given = false)
    {
        SteamApps = steamApps;
        Given = given;
    }

    /// <summary>The <c>steamapps</c> folder the Workshop records live under.</summary>
    public string SteamApps { get; }

    /// <inheritdoc cref="InstallOverrides.WorkshopLibraryOption"/>
    public const string LibraryOption = "workshoplibrary";

    /// <summary>The Steam folders worth reading a subscription list from: for a named library only the folder above it, else this machine's Steam folders followed by the folder above <see cref="SteamApps"/>.</summary>
    public IReadOnlyList<string> SteamFolders
    {
        get
        {
            // Worked out once and cached; WithSteamFolders sets this field directly so the
            // machine's folders are never looked up for that copy. A steamapps path with no parent
            // falls back to itself.
            _steamFolders ??= Given
                ? [Path.GetDirectoryName(SteamApps) ?? SteamApps]
                : [.. SteamAccount.MachineSteamFolders(), Path.GetDirectoryName(SteamApps) ?? SteamApps];
            return _steamFolders;
        }
    }

    /// <summary>A copy of this library reading these Steam folders.</summary>
    internal WorkshopLibrary WithSteamFolders(IReadOnlyList<string> folders) =>
        new(SteamApps, Given) { _steamFolders = folders };

    /// <summary>True if the library was named by the user rather than worked out from the install path.</summary>
    public bool Given { get; }

    /// <summary>A library the user named: the given <c>steamapps</c> folder.</summary>
    public static WorkshopLibrary At(string steamApps) => new(Path.GetFullPath(steamApps), given: true);

    /// <summary>
    /// The Workshop library for a run of the game, or null. Only TSL has one. A library named in
    /// <paramref name="libraryOption"/> wins; otherwise the install's own library is used, unless
    /// <paramref name="checkRun"/> is set, in which case there is none.
    /// </summary>
    public static WorkshopLibrary? ForRun(GameKind game, string installRoot, string? libraryOption, bool checkRun)
    {
        // Only TSL has a Workshop library here, so every other game gets null before any option is
        // looked at.
        if (game != GameKind.TSL) return null;
        // An empty option counts as unset, so the install's own library is used.
        if (libraryOption is { Length: > 0 }) return At(libraryOption);
        // With checkRun set and no named library there is deliberately none, rather than guessing
        // from the install path.
        return checkRun ? null : ForInstall(game, installRoot);
    }

    /// <summary>The Workshop scan: every subscription list for a library the user named, else the lists of this machine's account.</summary>
    public WorkshopSnapshot ScanCurrent() => Given ? Scan(account: null) : Scan();

    /// <summary>The Workshop manifest: what Steam had of each item.</summary>
    public string AcfPath => Path.Combine(SteamApps, "workshop", $"appworkshop_{AppId}.acf");

    /// <summary>Where the extracted items live: <c>workshop/content/208580/&lt;id&gt;</c>, a folder per item.</summary>
    public string ContentFolder => Path.Combine(SteamApps, "workshop", "content", AppId);

    /// <summary>Where Steam keeps an item while it is downloading: <c>workshop/downloads/208580/&lt;id&gt;</c>.</summary>
    public string DownloadsFolder => Path.Combine(SteamApps, "workshop", "downloads", AppId);

    /// <summary>
    /// The Workshop library for the install at <paramref name="installRoot"/>, or null if there is none: Steam installs sit
    /// under <c>steamapps/common/&lt;name&gt;</c>, so the library is the nearest parent folder named <c>steamapps</c>.
    /// Only TSL has one.
    /// </summary>
    public static WorkshopLibrary? ForInstall(GameKind game, string? installRoot)
    {
        if (game != GameKind.TSL || string.IsNullOrWhiteSpace(installRoot)) return null;
        string full;
        // A trailing separator would make GetDirectoryName return the install folder itself, so it
        // is trimmed first.
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot!)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // The walk goes upwards from the install's parent, so the nearest steamapps wins; a match
        // against the install folder itself is never tried.
        for (string? folder = Path.GetDirectoryName(full); folder != null; folder = Path.GetDirectoryName(folder))
            if (string.Equals(Path.GetFileName(folder), "steamapps", StringComparison.OrdinalIgnoreCase)) return new WorkshopLibrary(folder);
        return null;
    }

    /// <summary>True if <paramref name="folder"/> is an extracted item's own folder (<c>workshop/content/208580/&lt;id&gt;</c>) - see <see cref="ContentFolder"/>.</summary>
    public static bool IsItemFolder(string folder)
    {
        if (string.IsNullOrEmpty(folder)) return false;
        // Both slash kinds are mapped to this platform's separator first, so a path written with
        // either splits the same way below.
        string name = Path.TrimEndingDirectorySeparator(folder.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
        string? appFolder = Path.GetDirectoryName(name);                          // .../workshop/content/208580
        string? contentFolder = appFolder is null ? null : Path.GetDirectoryName(appFolder);     // .../workshop/content
        string? workshopFolder = contentFolder is null ? null : Path.GetDirectoryName(contentFolder); // .../workshop
        // The item id must fit WorkshopAcf.IsItemId, the app folder must match exactly, and the
        // two folders above it match case-insensitively.
        return WorkshopAcf.IsItemId(Path.GetFileName(name))
            && string.Equals(Path.GetFileName(appFolder), AppId, StringComparison.Ordinal)
            && string.Equals(Path.GetFileName(contentFolder), "content", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(workshopFolder), "workshop", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The Workshop manifest that backs <paramref name="itemFolder"/> - <c>appworkshop_&lt;app&gt;.acf</c> in the <c>workshop</c> folder three levels up.</summary>
    internal static string AcfBeside(string itemFolder) =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(itemFolder))))!,
                     $"appworkshop_{AppId}.acf");

    /// <summary>
    /// The subscription lists to read for <paramref name="account"/>: the one <see cref="WorkshopSubscriptions.Find"/> locates
    /// for its id. With no account, every list in every Steam folder for a library the user named, else none.
    /// </summary>
    public IReadOnlyList<string> SubscriptionListsFor(SteamAccount? account)
    {
        if (account is { } a)
        {
            // With an account, at most one list is read: the one found for its id.
            string? list = WorkshopSubscriptions.Find(SteamFolders, a.Id);
            return list is null ? Array.Empty<string>() : new[] { list };
        }
        // Without an account, every list is read only for a named library; for a worked-out
        // library no lists are read at all.
        return Given ? SteamFolders.SelectMany(WorkshopSubscriptions.AllIn).ToList() : new List<string>();
    }

    /// <summary>
    /// One reading of the Workshop, for <paramref name="account"/>: the subscriptions from Steam's subscription lists, each
    /// joined to what the Workshop manifest and the content folders say of it. Without a readable list, the manifest's own
    /// entries are used.
    /// </summary>
    public WorkshopSnapshot Scan(SteamAccount? account)
    {
        IReadOnlyList<string> lists = SubscriptionListsFor(account);
        // The stamp is taken before the files are read, so a write made during the scan shows as a
        // change on the next HasChanged.
        WorkshopStamp stamp = StampOf(lists);
        var subscribed = new List<WorkshopSubscriptions>();
        var listPaths = new List<string>();
        foreach (string path in lists)
        {
            WorkshopSubscriptions? one = WorkshopSubscriptions.Read(path);
            // A list that cannot be read is dropped from both the subscriptions and the paths
            // reported, though it still counts in the stamp.
            if (one is null) continue;
            subscribed.Add(one);
            listPaths.Add(path);
        }
        bool exists = File.Exists(AcfPath);
        // Neither a manifest nor a list means an empty snapshot, but the account and stamp are
        // kept so HasChanged can compare later.
        if (!exists && subscribed.Count == 0) return WorkshopSnapshot.Empty with { Account = account, AcfPath = null, Stamp = stamp };
        var acf = WorkshopAcf.Empty;
        if (exists)
        {
            // An unreadable or malformed manifest is treated as having no entries; the snapshot
            // still reports its path because the file exists.
            try { acf = WorkshopAcf.Parse(File.ReadAllText(AcfPath)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { acf = WorkshopAcf.Empty; }
        }
        // The lists decide which items exist when any were read; only without them does the
        // manifest's entries stand in.
        var items = subscribed.Count > 0 ? ItemsByList(acf, WorkshopSubscriptions.Subscribed(subscribed), account) : ItemsByAcf(acf, account);
        // PendingBytes is filled only here, after items are known; StampOf leaves it 0.
        return new WorkshopSnapshot(items, account, exists ? AcfPath : null, stamp with
        {
            PendingBytes = items.Where(i => i.IsPending).Sum(i => i.DownloadedBytes),
        }) { SubscriptionLists = listPaths };
    }

    private List<WorkshopItem> ItemsByAcf(WorkshopAcf acf, SteamAccount? account)
    {
        var items = new List<WorkshopItem>();
        foreach (WorkshopAcf.Entry entry in acf.Entries)
        {
            uint? subscriber = SubscriberOf(entry);
            if (account is { } a && subscriber != a.Id) continue;
            items.Add(ItemOf(entry, subscriber));
        }
        return items;
    }

    private List<WorkshopItem> ItemsByList(WorkshopAcf acf, IReadOnlyList<WorkshopSubscription> subscribed, SteamAccount? account)
    {
        var acfIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // A later entry with the same id overwrites an earlier one, so the last entry wins.
        for (int i = 0; i < acf.Entries.Count; i++) acfIndex[acf.Entries[i].Id] = i;
        return subscribed.Select(s =>
        {
            // int.MaxValue marks a subscription the manifest does not know; it gets an entry with
            // no details and no install record, so it reads as not downloaded.
            int index = acfIndex.TryGetValue(s.Id, out int found) ? found : int.MaxValue;
            var entry = index == int.MaxValue ? new WorkshopAcf.Entry(s.Id, null, null) : acf.Entries[index];
            // The manifest's subscriber wins; otherwise the scanned account is assumed, and null
            // when there is none.
            return ItemOf(entry, SubscriberOf(entry) ?? account?.Id) with { TimeSubscribed = s.TimeSubscribed };
        }).ToList();
    }

    /// <summary>The account recorded as <c>subscribedby</c> in the entry's details, or null if none fits an account id.</summary>
    private static uint? SubscriberOf(WorkshopAcf.Entry entry) => Number(entry.Details?.Get("subscribedby")) is { } by && by <= uint.MaxValue ? (uint)by : null;

    /// <summary>One reading of the Workshop for the account found on this machine (<see cref="SteamAccount.OnThisMachine"/>).</summary>
    public WorkshopSnapshot Scan() => Scan(SteamAccount.OnThisMachine());

    /// <summary>True if the evidence now differs from the stamp of <paramref name="since"/>, reading the same account's lists and the downloads of its pending items.</summary>
    public bool HasChanged(WorkshopSnapshot since)
    {
        // Pending bytes are summed only over the items pending in the earlier snapshot, so an item
        // that newly starts downloading is caught through the manifest or list stamps instead.
        WorkshopStamp stamp = StampOf(SubscriptionListsFor(since.Account)) with
        {
            PendingBytes = since.Pending.Sum(i => FolderBytes(Path.Combine(DownloadsFolder, i.Id))),
        };
        // Any field differing counts as a change, including the manifest's write time alone.
        return stamp != since.Stamp;
    }

    /// <summary>The manifest's stamp, with the write times and sizes of <paramref name="listPaths"/> summed in.</summary>
    private WorkshopStamp StampOf(IReadOnlyList<string> listPaths)
    {
        // Write times and sizes are summed, so two lists are compared as one total; a missing or
        // unreadable list adds nothing.
        long listTicks = 0, listLength = 0;
        foreach (string path in listPaths)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) continue;
                listTicks += info.LastWriteTimeUtc.Ticks;
                listLength += info.Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return AcfStamp() with { ListWriteTicks = listTicks, ListLength = listLength };
    }

    private WorkshopItem ItemOf(WorkshopAcf.Entry entry, uint? subscriber)
    {
        // The item's folder is looked up case-insensitively under the content folder.
        string? content = ContentFolder is { } c ? PathUtil.ResolveCaseInsensitive(c, entry.Id) : null;
        string folder = content is not null && Directory.Exists(content) ? content : null!;
        string? installed = entry.Installed?.Get("manifest");
        string? latestM = entry.Details?.Get("latest_manifest");
        string? subscribedM = entry.Details?.Get("manifest");
        // An item needs both a folder and an install record to count as downloaded; it needs an
        // update when either the latest or the subscribed manifest is set and differs from the
        // installed one.
        var state = folder is null || entry.Installed is null ? WorkshopItemState.NotDownloaded
            : (latestM is { Length: > 0 } && latestM != installed) || (subscribedM is { Length: > 0 } && subscribedM != installed) ? WorkshopItemState.UpdateWaiting
            : WorkshopItemState.Installed;
        // Clearing the folder also blanks the installed manifest, time and size below.
        if (state == WorkshopItemState.NotDownloaded) folder = null!; // a folder without an install record is a leftover, not an install
        var item = new WorkshopItem(entry.Id, folder, state)
        {
            Manifest = folder is null ? null : installed,
            TimeUpdated = folder is null ? null : Number(entry.Installed?.Get("timeupdated")),
            Size = folder is null ? 0 : Number(entry.Installed?.Get("size")) ?? 0,
            LatestManifest = latestM,
            LatestTimeUpdated = Number(entry.Details?.Get("latest_timeupdated")),
            SubscribedBy = subscriber,
            DownloadedBytes = state == WorkshopItemState.Installed ? 0 : FolderBytes(Path.Combine(DownloadsFolder, entry.Id)),
        };
        return item;
    }

    private WorkshopStamp AcfStamp()
    {
        try
        {
            var info = new FileInfo(AcfPath);
            // A missing manifest stamps as all zeros, the same as an unreadable one.
            return info.Exists ? new WorkshopStamp(info.LastWriteTimeUtc.Ticks, info.Length, 0) : default;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return default; }
    }

    /// <summary>What a download folder holds so far: 0 if the folder does not exist or cannot be read.</summary>
    internal static long FolderBytes(string folder)
    {
        try
        {
            // An unreadable file anywhere in the tree makes the whole total 0, not a partial sum.
            if (!Directory.Exists(folder)) return 0;
            long bytes = 0;
            foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories))
                bytes += file.Length;
            return bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>A non-negative whole number from a manifest field, or null if the text is not one.</summary>
    private static long? Number(string? text) => long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long n) ? n : null;
}
