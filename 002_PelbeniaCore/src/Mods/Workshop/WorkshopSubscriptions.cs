using System.Globalization;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
///     One entry of a user's workshop subscriptions file, <c>208580_subscriptions.vdf</c>.
/// </summary>
public sealed record WorkshopSubscription(string Id, long? TimeSubscribed, bool DisabledLocally);

/// <summary>One user's record of its subscriptions.</summary>
public sealed record WorkshopSubscriptions(IReadOnlyList<WorkshopSubscription> Entries)
{
    /// <summary>The file's name in a user's <c>ugc</c> dir.</summary>
    public const string FileName = "208580_subscriptions.vdf";

    /// <summary>Build the path a user's subscriptions file sits at.</summary>
    public static string PathIn(string steamFolder, uint account)
        => Path.Combine(
            steamFolder,
            "userdata",
            account.ToString(CultureInfo.InvariantCulture),
            "ugc",
            FileName);

    /// <summary>The first existing subscriptions file of the account in the given Steam folders.</summary>
    public static string? Find(IEnumerable<string> steamFolders, uint account) {
        // Built with forward slashes because it is handed to PathUtil.ResolveCaseInsensitive
        // rather than Path.Combine.
        string relative = $"userdata/{account.ToString(CultureInfo.InvariantCulture)}/ugc/{FileName}";
        // Folders are tried in the given order, and the first one holding the file wins.
        foreach (string folder in steamFolders) {
            string? path = PathUtil.ResolveCaseInsensitive(folder, relative);
            if (path != null && File.Exists(path)) return path;
        }

        return null;
    }

    /// <summary>Find the subscriptions files of every account under a Steam folder.</summary>
    public static IReadOnlyList<string> AllIn(string steamFolder) {
        var found = new List<string>();
        // An IO or access error ends the whole scan, but files found before it are still returned.
        try {
            string? userdata = PathUtil.ResolveCaseInsensitive(steamFolder, "userdata");
            if (userdata == null || !Directory.Exists(userdata)) return found;

            // Account folders are numeric and visited in a stable order.
            foreach (string dir in Directory.EnumerateDirectories(userdata).Order(StringComparer.Ordinal)) {
                // NumberStyles.None rejects signs, spaces and separators, so only plain digit
                // names within uint range count as accounts.
                if (!uint.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture,
                        out _)) continue;
                string? path = PathUtil.ResolveCaseInsensitive(dir, "ugc/" + FileName);
                if (path != null && File.Exists(path)) found.Add(path);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }

        return found;
    }

    /// <summary>
    ///     Parse the text of a subscriptions file. Throws <c>InvalidDataException</c> when it has no
    ///     <c>subscribedfiles</c> block.
    /// </summary>
    public static WorkshopSubscriptions Parse(string text) {
        VdfNode root = Vdf.Parse(text);
        VdfNode? block = root["subscribedfiles"];
        if (block == null)
            throw new InvalidDataException("subscriptions vdf: no subscribedfiles block.");

        var entries = new List<WorkshopSubscription>();
        // Children are taken in numeric key order. Keys that are not plain numbers sort last and
        // keep their relative order, because OrderBy is stable.
        foreach ((string key, VdfNode child) in block.Children.OrderBy(c =>
                     int.TryParse(c.Key, NumberStyles.None, CultureInfo.InvariantCulture, out int at)
                         ? at
                         : int.MaxValue)) {
            // Only blocks describe a subscription; plain values are skipped.
            if (child.Value != null) continue;

            string? id = child.Get("publishedfileid");
            // Entries without a valid item id are dropped silently.
            if (id == null || !WorkshopAcf.IsItemId(id)) continue;

            // A missing or non-numeric time_subscribed becomes null. disabled_locally counts only
            // when it is exactly "1".
            entries.Add(new WorkshopSubscription(
                id,
                long.TryParse(child.Get("time_subscribed"), NumberStyles.None, CultureInfo.InvariantCulture,
                    out long at) ? at : null,
                child.Get("disabled_locally") is "1"));
        }

        return new WorkshopSubscriptions(entries);
    }

    /// <summary>
    ///     Read a subscriptions file; <c>null</c> when it is missing or cannot be read.
    /// </summary>
    public static WorkshopSubscriptions? Read(string path) {
        try {
            // Read errors and a missing subscribedfiles block become null, the same as a missing
            // file.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                         or InvalidDataException) {
            return null;
        }
    }

    /// <summary>
    ///     The enabled subscriptions across all lists, in the order first seen. For an item listed
    ///     more than once, the entry with the earliest <c>time_subscribed</c> is kept.
    /// </summary>
    public static IReadOnlyList<WorkshopSubscription> Subscribed(
        IEnumerable<WorkshopSubscriptions> lists) {
        var byId = new Dictionary<string, WorkshopSubscription>(StringComparer.Ordinal);
        var order = new List<string>();

        foreach (WorkshopSubscription entry in lists.SelectMany(l => l.Entries)) {
            // Disabled entries are skipped before the duplicate check, so an item disabled in one
            // list can still come from another.
            if (entry.DisabledLocally) continue;

            if (!byId.TryGetValue(entry.Id, out WorkshopSubscription? kept)) {
                byId[entry.Id] = entry;
                order.Add(entry.Id);
                continue;
            }

            // The earlier subscription wins; an entry without a time never replaces one.
            if (entry.TimeSubscribed is not { } at) continue;
            // Example: when the kept entry has 500, an entry with 300 replaces it, while 500 or
            // 700 does not. A kept entry without a time is replaced by any timed one.
            if (kept.TimeSubscribed is { } keptAt && at >= keptAt) continue;
            byId[entry.Id] = entry;
        }

        // An item's position comes from its first sighting, even when a later duplicate replaced
        // the entry.
        return order.Select(id => byId[id]).ToList();
    }
}
