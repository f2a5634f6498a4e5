namespace Pelbenia.Core.Updates;

using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

/// <summary>A published version and its finalized notes.</summary>
public sealed record ReleaseNote(SemanticVersion Version, IReadOnlyList<string> Lines)
{
    /// <summary>Released notes — no pre-release in the version.</summary>
    public bool IsRelease => Version.PreRelease.Count == 0;

    /// <summary>A beta note — the pre-release's first identifier is "beta".</summary>
    public bool IsBeta => Version.PreRelease.Count > 0
        && string.Equals(Version.PreRelease[0], "beta", StringComparison.OrdinalIgnoreCase);

    /// <summary>The release this belongs to — a pre-release's own notes, its release's.</summary>
    public SemanticVersion Group => ReleaseNotes.GroupOf(Version);
}

/// <summary>
/// One release group for the dialog: the release's own notes (nothing,
/// while it's still a pre-release) over its pre-releases' — newest first.
/// </summary>
public sealed record ReleaseNoteGroup(
    SemanticVersion Version, ReleaseNote? Release, IReadOnlyList<ReleaseNote> PreReleases);

/// <summary>
/// The release notes Pelbenia presents — parsed from Markdown, and shipped
/// as JSON beside the update feed.
/// </summary>
public sealed class ReleaseNotes
{
    /// <summary>The payload's format version.</summary>
    public const int Format = 1;

    /// <summary>The artifact's name — on disk, in a release's assets, next to the feed.</summary>
    public const string FileName = "notes.json";

    /// <summary>
    /// A feed override for tests or mirrors — an HTTP URL, else a file path.
    /// </summary>
    public const string FeedVariable = "PELBENIA_NOTES_FEED";

    public ReleaseNotes(IEnumerable<ReleaseNote> entries)
    {
        // The entries are copied once, so a lazy source is enumerated a single time.
        var list = entries.ToList();
        var versions = new HashSet<SemanticVersion>();
        foreach (var entry in list)
        {
            // Duplicates are found with SemanticVersion equality, so two files or JSON entries
            // naming the same version fail the whole set.
            if (!versions.Add(entry.Version))
            {
                throw new InvalidDataException($"release notes: {entry.Version} appears twice");
            }
        }

        // Arguments are reversed (b against a) for a descending sort; Find and the JSON output
        // rely on newest-first order.
        list.Sort(static (a, b) => b.Version.CompareTo(a.Version));
        Entries = list;
    }

    /// <summary>
    /// Newest first — semver order.
    /// </summary>
    public IReadOnlyList<ReleaseNote> Entries { get; }

    public int Count => Entries.Count;

    public ReleaseNote? Find(SemanticVersion version) => Entries.FirstOrDefault(e => e.Version.Equals(version));

    /// <returns>The release a pre-release's notes belong to.</returns>
    public static SemanticVersion GroupOf(SemanticVersion version) =>
        SemanticVersion.Parse($"{version.Major}.{version.Minor}.{version.Patch}");

    /// <returns>
    /// Whether the release a version belongs to itself has notes — a
    /// pre-release not yet followed by its release.
    /// </returns>
    public bool IsReleased(SemanticVersion version)
    {
        var group = GroupOf(version);
        // A pre-release counts as released only when a note for its exact major.minor.patch
        // release exists, e.g. 0.2.0-rc.1 needs 0.2.0.
        return Entries.Any(e => e.IsRelease && e.Version.Equals(group));
    }

    /// <returns>These notes through <paramref name="version"/> — the alpha lane's window.</returns>
    public ReleaseNotes UpTo(SemanticVersion version) => new(Entries.Where(e => e.Version <= version));

    /// <returns>These notes after <paramref name="version"/> — the edition upgrade's window ("what ships with Mono").</returns>
    public ReleaseNotes After(SemanticVersion version) => new(Entries.Where(e => e.Version > version));

    /// <returns>
    /// The channel's view across versions — releases and the pre-releases of
    /// released versions always; on Rc every pre-release; on Beta the betas
    /// too.
    /// </returns>
    public ReleaseNotes For(UpdateChannel channel) => new(Entries.Where(e => e.IsRelease
        || IsReleased(e.Version) || channel == UpdateChannel.Rc || (channel == UpdateChannel.Beta && e.IsBeta)));

    /// <returns>
    /// The lane's view through <paramref name="upTo"/> — the app's own
    /// first-run filter's and the CLI's upgrade notes' shared rule, one
    /// place.
    /// </returns>
    public ReleaseNotes ForLane(ReleaseLane lane, SemanticVersion upTo)
        => UpTo(upTo).For(lane == ReleaseLane.Test ? UpdateChannel.Beta : UpdateChannel.Stable);

    /// <returns>
    /// These notes over <paramref name="newer"/> — per version, the newer
    /// set's entries win whole (a fixed note replaces its old text).
    /// </returns>
    public ReleaseNotes Merge(ReleaseNotes newer)
    {
        // Replacement is per whole version: a newer entry drops every line of the older one, and
        // versions only in this set are kept.
        var versions = new HashSet<SemanticVersion>(newer.Entries.Select(static e => e.Version));
        // Because the overlapping versions are removed first, the constructor's duplicate check
        // cannot throw here.
        return new ReleaseNotes(Entries.Where(e => !versions.Contains(e.Version)).Concat(newer.Entries));
    }

    /// <returns>Every version, grouped — the dialog's sections.</returns>
    public IReadOnlyList<ReleaseNoteGroup> Groups()
    {
        var groups = new List<ReleaseNoteGroup>();
        // Groups are keyed by major.minor.patch, so 0.2.0-beta.1, 0.2.0-rc.1 and 0.2.0 form one
        // section, newest group first.
        foreach (var group in Entries.GroupBy(e => e.Group).OrderByDescending(static g => g.Key))
        {
            // A group holds at most one release entry, since versions are unique.
            var release = group.FirstOrDefault(static e => e.IsRelease);
            groups.Add(new ReleaseNoteGroup(
                group.Key,
                release,
                group.Where(static e => !e.IsRelease).OrderByDescending(static e => e.Version).ToList()));
        }

        return groups;
    }

    /// <summary>
    /// One version's Markdown file as lines: each list item is a line;
    /// indented continuation lines below it fold in with spaces; a blank
    /// line or unindented text ends it. Text outside list items is dropped.
    /// </summary>
    public static IReadOnlyList<string> ParseMarkdown(string text)
    {
        // A leading UTF-8 BOM is dropped.
        text = text.TrimStart('\uFEFF');

        var lines = new List<string>();
        StringBuilder? current = null;

        void Flush()
        {
            if (current is { Length: > 0 })
            {
                lines.Add(current.ToString());
            }

            current = null;
        }

        foreach (var raw in text.Split('\n'))
        {
            // Trailing CR is trimmed so CRLF files parse the same as LF files.
            var line = raw.TrimEnd('\r', ' ', '\t');
            var content = line.TrimStart();
            if (content.Length == 0)
            {
                // A blank line ends the current item.
                Flush();
                continue;
            }

            // A bare "-" or "*" starts an empty item, which Flush then drops.
            var isListItem = content.StartsWith("- ", StringComparison.Ordinal)
                || content.StartsWith("* ", StringComparison.Ordinal)
                || content == "-"
                || content == "*";
            if (isListItem)
            {
                Flush();
                // Dropping the marker and trimming turns "-   Fixed crash" into "Fixed crash".
                var body = content[1..].Trim();
                current = new StringBuilder(body);
            }
            else if (current != null && line.Length > content.Length)
            {
                current.Append(' ').Append(content);
            }
            else
            {
                Flush();
            }
        }

        // The last item is flushed here because a file need not end with a blank line.
        Flush();
        return lines;
    }

    /// <returns>
    /// The folder of <c>&lt;version&gt;.md</c> files Pelbenia presents.
    /// </returns>
    /// <exception cref="InvalidDataException">A file not named for its version.</exception>
    public static ReleaseNotes FromFolder(string folder)
    {
        var entries = new List<ReleaseNote>();
        foreach (var path in Directory.EnumerateFiles(folder, "*.md"))
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            if (stem.Equals("README", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The round trip rejects names that parse but are not canonical, so each file name
            // matches the version written to JSON.
            if (!SemanticVersion.TryParse(stem, out var version) || version.ToString() != stem)
            {
                throw new InvalidDataException($"release notes: {Path.GetFileName(path)} isn't named "
                    + "<version>.md (e.g. 0.2.0.md, 0.2.0-rc.1.md)");
            }

            entries.Add(new ReleaseNote(version, ParseMarkdown(File.ReadAllText(path))));
        }

        return new ReleaseNotes(entries);
    }

    /// <returns>The repo's release-notes folder walking up from a start dir, or null.</returns>
    public static string? FindRepoFolder(string? start)
    {
        if (string.IsNullOrEmpty(start))
        {
            return null;
        }

        for (var level = new DirectoryInfo(start); level != null; level = level.Parent)
        {
            // The folder is accepted only beside a VERSION file, so an unrelated "notes" directory
            // higher up is not picked.
            var folder = Path.Combine(level.FullName, "notes");
            if (File.Exists(Path.Combine(level.FullName, "VERSION")) && Directory.Exists(folder))
            {
                return folder;
            }
        }

        return null;
    }

    /// <returns>
    /// The payload as pretty JSON, written by hand.
    /// </returns>
    public string ToJson(SemanticVersion? upTo = null)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartObject();
            json.WriteNumber("releaseNotes", Format);
            if (upTo != null)
            {
                json.WriteString("upTo", upTo.ToString());
            }

            json.WriteStartArray("releases");
            foreach (var entry in Entries)
            {
                json.WriteStartObject();
                json.WriteString("version", entry.Version.ToString());
                json.WriteStartArray("lines");
                foreach (var line in entry.Lines)
                {
                    json.WriteStringValue(line);
                }

                json.WriteEndArray();
                json.WriteEndObject();
            }

            json.WriteEndArray();
            json.WriteEndObject();
        }

        // The writer is disposed before the buffer is read, so all output is flushed; a trailing
        // newline is appended.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>The payload back — tolerant per line, strict about the whole.</summary>
    /// <exception cref="InvalidDataException">Not a notes payload.</exception>
    public static ReleaseNotes Parse(string json)
    {
        JsonDocument document;
        try
        {
            // The BOM is stripped because JsonDocument.Parse on a string rejects a leading U+FEFF.
            document = JsonDocument.Parse(json.TrimStart('\uFEFF'));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"release notes: not JSON ({ex.Message})", ex);
        }

        using (document)
        {
            var root = document.RootElement;
            // Only format 1 is accepted; a newer payload is rejected whole, not read partially.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("releaseNotes", out var format)
                || !format.TryGetInt32(out var version)
                || version != Format)
            {
                throw new InvalidDataException($"release notes: not a notes payload (\"releaseNotes\": {Format})");
            }

            if (!root.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("release notes: missing 'releases'");
            }

            var entries = new List<ReleaseNote>();
            foreach (var element in releases.EnumerateArray())
            {
                // One bad version fails the whole payload, while bad or empty lines below are only
                // skipped.
                if (element.ValueKind != JsonValueKind.Object
                    || !element.TryGetProperty("version", out var key)
                    || key.ValueKind != JsonValueKind.String
                    || !SemanticVersion.TryParse(key.GetString(), out var release))
                {
                    throw new InvalidDataException("release notes: an entry without a valid 'version'");
                }

                var lines = new List<string>();
                // A missing or non-array "lines" yields an entry with no lines rather than an
                // error.
                if (element.TryGetProperty("lines", out var lineArray) && lineArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var line in lineArray.EnumerateArray())
                    {
                        if (line.ValueKind == JsonValueKind.String && line.GetString() is { Length: > 0 } text)
                        {
                            lines.Add(text);
                        }
                    }
                }

                entries.Add(new ReleaseNote(release, lines));
            }

            return new ReleaseNotes(entries);
        }
    }

    /// <summary>A feed's payload, its signature checked first — unsigned or mistrusted throws, the caller degrades.</summary>
    public static ReleaseNotes ParseFeed(string json, byte[] publicKey) =>
        Parse(FeedSignature.OpenNotes(json, publicKey));

    /// <returns>
    /// The feed override or feed-derived default a fetch would read — an
    /// HTTP URL, else a file path (<see cref="FeedVariable"/>);
    /// null when there's neither.
    /// </returns>
    public static string? FeedSource(Uri? updateFeed) =>
        Environment.GetEnvironmentVariable(FeedVariable) is { } raw && !string.IsNullOrWhiteSpace(raw)
            ? raw.Trim()
            : updateFeed == null ? null : new Uri(updateFeed, FileName).ToString();

    /// <summary>
    /// The feed's notes — from an HTTP(S) URL or a file path.
    /// Throws when the payload is missing, unreadable, or not a signed pair
    /// under <paramref name="publicKey"/>; the caller degrades to the
    /// built-in copy.
    /// </summary>
    public static async Task<ReleaseNotes> FetchAsync(string source, byte[] publicKey, HttpClient http, CancellationToken cancel = default)
    {
        string json;
        // Any source that is not an absolute http or https URI is read as a file path, including
        // relative paths.
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            json = await http.GetStringAsync(uri, cancel).ConfigureAwait(false);
        }
        else
        {
            json = await File.ReadAllTextAsync(source, cancel).ConfigureAwait(false);
        }

        // The signature is checked before the JSON is parsed, so an unsigned payload never reaches
        // Parse.
        return ParseFeed(json, publicKey);
    }

    /// <summary>No notes at all.</summary>
    public static ReleaseNotes Empty { get; } = new(Array.Empty<ReleaseNote>());
}
