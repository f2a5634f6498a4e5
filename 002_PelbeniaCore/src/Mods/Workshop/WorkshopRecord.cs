using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
/// A title learned for a Workshop item, with the size and update time that came with it and the
/// version it was learned against.
/// </summary>
public sealed record WorkshopTitle(string? Title, long FileSize, long TimeUpdated, string? Version);

/// <summary>
/// What Workshop has been learned, kept beside the library rather than in it: a library is
/// everything the game needs and nothing else.
///
/// Per item it remembers the title learned and the version it was learned against, the manifest
/// last shown on a Mods page (<see cref="MarkSeen"/>), and the version the last download was
/// passed against (<see cref="Pass"/>). A title whose version has since moved is asked again.
/// </summary>
public sealed class WorkshopRecord
{
    /// <summary>
    /// Null values are omitted on write, so a title learned as null is stored without its title
    /// field and reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Dictionary<string, WorkshopTitle> _titles;
    /// <summary>The manifest each item had when a Mods page last showed it.</summary>
    private readonly Dictionary<string, string> _seen;
    /// <summary>The version each item's last download was passed against.</summary>
    private readonly Dictionary<string, string> _passed;
    private readonly object _gate = new();

    /// <summary>
    /// Each missing section of the stored file becomes an empty map, so a file written with only
    /// some sections still loads.
    /// </summary>
    private WorkshopRecord(string? path, Stored stored)
    {
        Path = path;
        _titles = new(stored.Titles ?? [], StringComparer.Ordinal);
        _seen = new(stored.Seen ?? [], StringComparer.Ordinal);
        _passed = new(stored.Passed ?? [], StringComparer.Ordinal);
    }

    /// <summary>Where it keeps the record, or null to keep it only for this session.</summary>
    public string? Path { get; }

    /// <summary>A record kept only for this session, for tests and a launcher that will not save.</summary>
    public static WorkshopRecord InMemory() => new(null, new Stored());

    /// <summary>Loads it, or starts empty when the file isn't there or is not one.</summary>
    public static WorkshopRecord Load(string path)
    {
        try
        {
            // A file whose JSON is the literal null deserializes to null and falls through to an
            // empty record, as a missing file does.
            if (File.Exists(path) && JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json) is { } stored)
                return new WorkshopRecord(path, stored);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }

        return new WorkshopRecord(path, new Stored());
    }

    /// <summary>Saves it where it was loaded from. False when the file won't be written.</summary>
    public bool Save()
    {
        // An in-memory record has nowhere to write, and reports success so callers treat it like a
        // saved one.
        if (Path is null) return true;

        string contents;
        // The snapshot is taken under the lock and written outside it, so slow disk I/O never
        // blocks readers or setters.
        lock (_gate)
        {
            contents = JsonSerializer.Serialize(
                new Stored { Titles = new(_titles), Seen = new(_seen), Passed = new(_passed) }, Json);
        }

        try
        {
            // Writing to a temporary file then moving it over the old one means a failed write
            // leaves the previous record intact.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            var temp = Path + ".tmp";
            File.WriteAllText(temp, contents);
            File.Move(temp, Path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The version a title is keyed by: the latest manifest, else the current one, else the latest update time.</summary>
    public static string VersionOf(WorkshopItem item) =>
        item.LatestManifest is { Length: > 0 } latest ? latest
        : item.Manifest is { Length: > 0 } current ? current
        : item.LatestTimeUpdated?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>The title learned for an item, or null when none has been.</summary>
    public WorkshopTitle? TitleOf(string id)
    {
        lock (_gate) return _titles.GetValueOrDefault(id);
    }

    /// <summary>Whether this item's page should be asked about at all.</summary>
    public bool NeedsAsking(WorkshopItem item)
    {
        // A title learned for an older version is asked again: the stored version must equal
        // VersionOf now, not merely exist.
        lock (_gate) return !_titles.TryGetValue(item.Id, out var t) || t.Version != VersionOf(item);
    }

    /// <summary>Remembers what a page said about an item.</summary>
    public void SetTitle(WorkshopItem item, string? title, long fileSize, long timeUpdated)
    {
        lock (_gate) _titles[item.Id] = new WorkshopTitle(title, fileSize, timeUpdated, VersionOf(item));
    }

    /// <summary>
    /// What to call an item, in priority: one the launcher has a name for, then the title learned,
    /// then the translatable placeholder.
    /// </summary>
    public string DisplayName(string id)
    {
        if (KnownWorkshopItems.Of(id) is not null) return KnownWorkshopItems.DisplayName(id);
        var title = TitleOf(id);
        // An empty learned title counts as none and falls through to the placeholder with the item
        // id.
        return title?.Title is { Length: > 0 } t ? t : Localization.Strings.T("launcher.workshop.unnamed", id);
    }

    /// <summary>The size known for this item; null when no title in hand is for its current version.</summary>
    public long? FileSizeOf(WorkshopItem item)
    {
        // A size of zero or less is treated as unknown, as is any size learned for another
        // version.
        lock (_gate)
            return _titles.TryGetValue(item.Id, out var t) && t.Version == VersionOf(item) && t.FileSize > 0
                ? t.FileSize : null;
    }

    /// <summary>
    /// Whether an item changed on Steam since this user last opened a Mods page, judged by the
    /// manifest now on disk differing from the one recorded. False on an item never seen: that is a new one.
    /// </summary>
    public bool ChangedSinceSeen(WorkshopItem item)
    {
        // Without a manifest on disk there is nothing to compare, so the item is never reported as
        // changed.
        if (item.Manifest is not { Length: > 0 } current) return false;
        lock (_gate) return _seen.TryGetValue(item.Id, out var last) && last != current;
    }

    /// <summary>Records that a Mods page was shown with these items in it. False when nothing was new to record.</summary>
    public bool MarkSeen(IEnumerable<WorkshopItem> items)
    {
        var any = false;
        lock (_gate)
        {
            foreach (var item in items)
                if (item.Manifest is { Length: > 0 } current && _seen.GetValueOrDefault(item.Id) != current)
                {
                    _seen[item.Id] = current;
                    any = true;
                }
        }
        return any;
    }

    /// <summary>The version an item is pending under.</summary>
    public static string PendingVersion(WorkshopItem item) => VersionOf(item);

    /// <summary>Whether the item's last download was passed against the version it is now pending under.</summary>
    public bool Passed(WorkshopItem item)
    {
        // Passing is tied to a version: once the item's pending version moves, Passed turns false
        // until Pass is called again.
        lock (_gate) return _passed.TryGetValue(item.Id, out var v) && v == PendingVersion(item);
    }

    /// <summary>Records that these items' last finished downloads were passed against their current versions.</summary>
    public void Pass(IEnumerable<WorkshopItem> items)
    {
        lock (_gate)
            foreach (var item in items)
                _passed[item.Id] = PendingVersion(item);
    }

    internal sealed class Stored
    {
        public Dictionary<string, WorkshopTitle>? Titles { get; set; }
        public Dictionary<string, string>? Seen { get; set; }
        public Dictionary<string, string>? Passed { get; set; }
    }
}
