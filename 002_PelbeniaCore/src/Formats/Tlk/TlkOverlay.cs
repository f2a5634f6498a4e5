using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbenia.Core.Formats.Tlk;

/// <summary>One StrRef's new contents — and the text it displaced, when that was recorded.</summary>
public sealed record TlkOverlayEntry(
    uint StrRef,
    string Text,
    string Sound = "",
    float SoundLength = 0,
    string? Was = null)
{
    /// <summary>The talk-table entry this overlay entry sets, with text, sound and sound length marked present.</summary>
    public TlkEntry ToEntry() => new(
        Text, Sound, SoundLength, TlkEntryFlags.TextPresent | TlkEntryFlags.SoundPresent | TlkEntryFlags.SoundLengthPresent);
}

/// <summary>
/// What an overlay did to the entries it was handed, and what it refused to do.
/// </summary>
/// <param name="Replaced">Entries overwritten in place.</param>
/// <param name="Appended">Entries appended.</param>
/// <param name="Problems">
/// Changes that could not be made. A replacement past the table's end is one; so are added
/// strings numbered from a StrRef other than the table's current end, since applying them would
/// number them as something else.
/// </param>
public sealed record TlkOverlayResult(
    int Replaced,
    int Appended,
    IReadOnlyList<string> Problems);

/// <summary>
/// A set of changes to a talk table: entries replaced in place and entries appended after its end,
/// serialised as JSON.
/// </summary>
/// <remarks>
/// Each replaced entry may record the text it displaced (<see cref="TlkOverlayEntry.Was"/>);
/// <see cref="Difference"/> records it. Nothing applies it.
/// </remarks>
public sealed class TlkOverlay
{
    /// <summary>The file name an overlay is stored under.</summary>
    public const string FileName = "dialog.tlk.json";

    /// <summary>The overlay format version this code reads and writes.</summary>
    public const int CurrentFormat = 1;

    /// <summary>The language id of the table the overlay was taken from — a table's own header value.</summary>
    [JsonPropertyName("language")]
    public int LanguageId { get; init; }

    /// <summary>How many strings the table these changes apply to holds; the ids the appended ones are numbered from.</summary>
    [JsonPropertyName("baseCount")]
    public int BaseCount { get; init; }

    [JsonPropertyName("format")]
    public int Format { get; init; } = CurrentFormat;

    [JsonPropertyName("replaced")]
    public List<TlkOverlayEntry> Replaced { get; init; } = [];

    [JsonPropertyName("appended")]
    public List<TlkOverlayEntry> Appended { get; init; } = [];

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The overlay as indented JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <exception cref="InvalidDataException">Not an overlay — or an appended one that does not follow on from <see cref="BaseCount"/>.</exception>
    public static TlkOverlay Parse(string json)
    {
        // Null arises when the JSON is the literal null.
        TlkOverlay? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<TlkOverlay>(json, Options);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("TLK overlay: " + exception.Message);
        }

        if (parsed is null)
        {
            throw new InvalidDataException("TLK overlay is empty.");
        }

        if (parsed.Format != CurrentFormat)
        {
            throw new InvalidDataException($"TLK overlay format {parsed.Format} is not {CurrentFormat}.");
        }

        // Appended strings must run without gaps from BaseCount: with BaseCount 100 they are 100,
        // 101, 102 and so on.
        for (var i = 0; i < parsed.Appended.Count; i++)
        {
            if (parsed.Appended[i].StrRef != (uint)(parsed.BaseCount + i))
            {
                throw new InvalidDataException(
                    $"TLK overlay append {i} is StrRef {parsed.Appended[i].StrRef}, not {parsed.BaseCount + i}.");
            }
        }

        return parsed;
    }

    /// <summary>The changes that turn <paramref name="table"/>'s entries into <paramref name="other"/>'s.</summary>
    /// <param name="table">The table the overlay applies to; its language id and count are recorded.</param>
    /// <param name="other">The table whose entries the overlay carries.</param>
    /// <remarks>
    /// Only as far as the two tables share StrRefs. Entries whose text, sound resref (ignoring case)
    /// and sound length all match are omitted; each other entry carries <paramref name="other"/>'s
    /// contents and <paramref name="table"/>'s text as what it displaced.
    /// </remarks>
    public static TlkOverlay Difference(TlkFile table, TlkFile other)
    {
        var replaced = new List<TlkOverlayEntry>();
        // StrRefs beyond the shorter table are not compared, so strings only the other table has
        // are never carried as appends.
        var shared = Math.Min(table.Count, other.Count);
        for (uint strRef = 0; strRef < shared; strRef++)
        {
            var ours = table.GetEntry(strRef)!;
            var theirs = other.GetEntry(strRef)!;
            if (ours.Text == theirs.Text
                && ours.SoundResRef.Equals(theirs.SoundResRef, StringComparison.OrdinalIgnoreCase)
                && ours.SoundLength.Equals(theirs.SoundLength))
            {
                continue;
            }

            replaced.Add(new(strRef, theirs.Text, theirs.SoundResRef, theirs.SoundLength, ours.Text));
        }

        // BaseCount is the table's count, so an overlay with appends added later would number them
        // from its end.
        return new() { LanguageId = table.LanguageId, BaseCount = table.Count, Replaced = replaced };
    }

    /// <summary>Changes <paramref name="entries"/> in place.</summary>
    /// <inheritdoc cref="Apply(int, Action{int, TlkEntry}, Action{TlkEntry})"/>
    public TlkOverlayResult Apply(List<TlkEntry> entries) =>
        Apply(entries.Count, (i, entry) => entries[i] = entry, entries.Add);

    /// <summary>Applies the replacements, then the appended entries when the table ends where they were numbered from.</summary>
    /// <param name="count">How many entries the table holds now.</param>
    /// <param name="replace">Sets the entry a StrRef denotes.</param>
    /// <param name="append">Adds one at the end, numbered by the table rather than by the overlay.</param>
    internal TlkOverlayResult Apply(int count, Action<int, TlkEntry> replace, Action<TlkEntry> append)
    {
        var problems = new List<string>();
        var replaced = 0;
        // Replacements are applied one by one, so a bad StrRef is reported and skipped while the
        // rest still go in.
        foreach (var entry in Replaced)
        {
            if (entry.StrRef >= count)
            {
                problems.Add(
                    $"replacement StrRef {entry.StrRef} is past the table's {count} entries");
                continue;
            }

            replace((int)entry.StrRef, entry.ToEntry());
            replaced++;
        }

        if (Appended.Count == 0)
        {
            return new(replaced, 0, problems);
        }

        // Appends are all or nothing: numbered from another count, they would land on different
        // StrRefs than the overlay records.
        if (count != BaseCount)
        {
            problems.Add(
                $"its {Appended.Count} added strings were numbered from StrRef {BaseCount}, but the table has {count} entries: not added");
            return new(replaced, 0, problems);
        }

        foreach (var entry in Appended)
        {
            append(entry.ToEntry());
        }

        return new(replaced, Appended.Count, problems);
    }
}
