/*
 * Packs report sources into a zip held in memory. Text and log sources are read with a size cap,
 * scrubbed and added as files; folder sources are copied byte for byte. A report.json goes in last
 * and lists every file added before it, plus the notes. Read failures (IO and access errors)
 * become notes, not exceptions. Build can rebuild without folder sources when the first package is
 * too large. ConsentLines, SaveCopy and FormatSize then work on the finished package.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Pelbenia.Core.Reports;

/// <summary>
/// Builds report packages on the reporting machine: gathers the given files,
/// scrubs their text, zips them with a report.json that describes them, and
/// notes what it had to leave out.
/// </summary>
public static class ReportBuilder
{
    /// <summary>
    /// ConsentLines uses this name to skip report.json in the loop and then add it as the final
    /// line.
    /// </summary>
    public const string InfoName = "report.json";
    /// <summary>
    /// Json sets saveIncluded to true when any entry's Group equals this value.
    /// </summary>
    public const string SaveFolder = "save";
    public const int Format = 1;

    public static ReportPackage Build(
        ReportInfo info,
        IReadOnlyList<ReportSource> sources,
        ReportScrubber scrubber,
        long maxBytes = 32L * 1024 * 1024)
    {
        // The first attempt includes every source and starts with an empty notes list.
        var package = BuildOnce(info, sources, scrubber, []);

        // A package is returned unchanged when it fits, or when it is too large but has no folder
        // source to drop, since a rebuild would not shrink it.
        if (package.Size <= maxBytes || !sources.Any(s => s.Kind == ReportSourceKind.Folder))
            return package;

        // The second pass keeps the non-folder sources in their original order. It gets a fresh
        // notes list, so notes from the first attempt are discarded. Its size is not checked
        // again.
        var rest = sources.Where(s => s.Kind != ReportSourceKind.Folder).ToList();
        // For example, a 40 MB package with one folder named save and a 32 MB limit produces "save
        // left out: the report was 40.0 MB, over the 32.0 MB limit".
        var lost = string.Join(", ", sources.Where(s => s.Kind == ReportSourceKind.Folder).Select(s => s.Name));

        return BuildOnce(info, rest, scrubber, [
            $"{lost} left out: the report was {FormatSize(package.Size)}, over the {FormatSize(maxBytes)} limit"
        ]);
    }

    /// <summary>
    /// Readers add to notes while entries are written, so the notes in report.json include every
    /// problem met while building.
    /// </summary>
    private static ReportPackage BuildOnce(
        ReportInfo info,
        IReadOnlyList<ReportSource> sources,
        ReportScrubber scrubber,
        List<string> notes)
    {
        var entries = new List<ReportEntry>();
        string json;
        // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the archive
        // writes the zip's central directory, so ToArray must come after the using block.
        using var buffer = new MemoryStream();

        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var source in sources)
            {
                if (source.Kind == ReportSourceKind.Folder)
                {
                    AddFolder(zip, source, entries, notes);
                    continue;
                }

                var text = ReadText(source, notes);
                // A null result means the source was missing or unreadable, and ReadText has
                // already recorded a note for it.
                if (text is null) continue;

                var cleaned = Encoding.UTF8.GetBytes(scrubber.Scrub(text.Value.Text));
                Add(zip, source.Name, cleaned);
                // Size is the scrubbed byte count; SourceSize is the file's length on disk, so the
                // two differ after scrubbing or cutting.
                entries.Add(new ReportEntry(source.Name, cleaned.Length, text.Value.SourceSize, text.Value.Truncated));
            }

            // The JSON is written while the archive is still open so it can become an entry.
            // Because it is built before report.json is added to entries, its files list does not
            // include report.json itself.
            json = Json(info, entries, notes);
            var infoBytes = Encoding.UTF8.GetBytes(json);
            Add(zip, InfoName, infoBytes);
            entries.Add(new ReportEntry(InfoName, infoBytes.Length, infoBytes.Length, false));
        }

        return new ReportPackage(buffer.ToArray(), entries, notes, json);
    }

    private static void Add(ZipArchive zip, string name, byte[] bytes)
    {
        // ZipArchive in Create mode allows only one entry stream open at a time, so this stream is
        // disposed before the next CreateEntry.
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }

    private static void AddFolder(ZipArchive zip, ReportSource source, List<ReportEntry> entries, List<string> notes)
    {
        if (!Directory.Exists(source.Path))
        {
            notes.Add(source.Name + ": no folder");
            return;
        }

        // Only files directly in the folder are taken. They are sorted case-insensitively so
        // packages list them in a stable order. Folder files are neither scrubbed nor capped by
        // MaxBytes.
        foreach (var file in Directory.GetFiles(source.Path).Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var bytes = File.ReadAllBytes(file);
                var name = source.Name + "/" + Path.GetFileName(file);
                Add(zip, name, bytes);
                entries.Add(new ReportEntry(name, bytes.Length, bytes.Length, false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                notes.Add($"{source.Name}/{Path.GetFileName(file)}: {e.Message}");
            }
        }
    }

    private readonly record struct TextRead(string Text, long SourceSize, bool Truncated);

    /// <summary>
    /// Returns the file's text, cut to MaxBytes if it is longer, or null after adding a note when
    /// the file is missing or unreadable.
    /// </summary>
    private static TextRead? ReadText(ReportSource source, List<string> notes)
    {
        try
        {
            if (!File.Exists(source.Path))
            {
                notes.Add(source.Name + ": not found");
                return null;
            }

            // Sharing read, write and delete lets the file be read while the game still has it
            // open for writing.
            using var stream = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The length is read once and bounds every read below, so bytes appended during the
            // read are not included.
            var total = stream.Length;

            if (total <= source.MaxBytes)
                return new TextRead(Decode(ReadAt(stream, 0, total)), total, false);

            // Text sources keep only their first MaxBytes, followed by a marker giving how much
            // was dropped.
            if (source.Kind == ReportSourceKind.Text)
                return new TextRead(
                    Decode(ReadAt(stream, 0, source.MaxBytes)) + "\n[... " + FormatSize(total - source.MaxBytes) + " cut by the report ...]\n",
                    total, true);

            // A log's end is where it gets interesting, so it keeps both ends.
            var head = Math.Min(256L * 1024, source.MaxBytes / 2);
            // With MaxBytes of 1 MB, head is 256 KB and tail is 768 KB; with 100 KB, each end gets
            // 50 KB.
            var tail = source.MaxBytes - head;
            var start = Decode(ReadAt(stream, 0, head));
            var end = Decode(ReadAt(stream, total - tail, tail));

            // Each end is cut at a line: a report that begins, or stops,
            // mid-word helps nobody read it.
            var headEnd = start.LastIndexOf('\n');
            // Keeps everything through the last newline; if the head has no newline, the whole
            // head is kept.
            if (headEnd >= 0) start = start[..(headEnd + 1)];
            var tailStart = end.IndexOf('\n');
            // Drops the partial first line of the tail; without a newline, the tail is kept whole.
            if (tailStart >= 0) end = end[(tailStart + 1)..];

            // What the counts say is bytes that were not there, including the
            // ends that were cut to stay on a line.
            var cut = total - Encoding.UTF8.GetByteCount(start) - Encoding.UTF8.GetByteCount(end);

            return new TextRead(
                start + "[... " + FormatSize(cut) + " of the log cut by the report ...]\n" + end,
                total, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            notes.Add(source.Name + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Read can return fewer bytes than asked for, so this loops. If the stream ends early, it
    /// returns only the bytes actually read.
    /// </summary>
    private static byte[] ReadAt(FileStream stream, long offset, long count)
    {
        var bytes = new byte[count];
        stream.Position = offset;
        var done = 0;
        while (done < count)
        {
            var read = stream.Read(bytes, done, (int)(count - done));
            if (read <= 0) break;
            done += read;
        }
        return done == count ? bytes : bytes[..done];
    }

    private static string Decode(byte[] bytes) => Encoding.UTF8.GetString(bytes); // A bad byte is a character, not a lost report.

    private static void WriteList(Utf8JsonWriter w, string name, IReadOnlyList<string> items)
    {
        w.WriteStartArray(name);
        foreach (var item in items) w.WriteStringValue(item);
        w.WriteEndArray();
    }

    /// <summary>What report.json would say for this, without reading a file.</summary>
    public static string InfoJson(
        ReportInfo info, IReadOnlyList<ReportEntry> entries, IReadOnlyList<string> notes)
        => Json(info, entries, notes);

    /// <summary>
    /// The writer must be disposed, which flushes it, before stream.ToArray, or the buffer could be
    /// incomplete.
    /// </summary>
    private static string Json(
        ReportInfo info, IReadOnlyList<ReportEntry> entries, IReadOnlyList<string> notes)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("format", Format);
            w.WriteString("pelbeniaVersion", info.PelbeniaVersion);
            w.WriteString("channel", info.Channel);
            w.WriteBoolean("packaged", info.Packaged);
            w.WriteString("game", info.Game);
            // releaseId and module are always present, as null if unset, while gameFolder and
            // saveGameFolder are left out entirely when null.
            if (info.ReleaseId is not null) w.WriteString("releaseId", info.ReleaseId);
            else w.WriteNull("releaseId");
            w.WriteString("os", info.Os);
            w.WriteString("arch", info.Arch);
            if (info.Module is not null) w.WriteString("module", info.Module);
            else w.WriteNull("module");
            w.WriteString("interface", info.Interface);
            // The time is converted to UTC and written with whole seconds in invariant culture, so
            // the text does not depend on the machine's locale.
            w.WriteString("created", info.Created.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            w.WriteString("note", info.Note);
            w.WriteBoolean("saveIncluded", entries.Any(e => e.Group == SaveFolder));
            WriteList(w, "mods", info.Mods);
            WriteList(w, "features", info.Features);
            WriteList(w, "blockedFixes", info.BlockedFixes);
            WriteList(w, "saveMods", info.SaveMods);
            WriteList(w, "modRequires", info.ModRequires);
            WriteList(w, "modsLeftOut", info.ModsLeftOut);
            if (info.GameFolder is not null) w.WriteString("gameFolder", info.GameFolder);
            if (info.SaveGameFolder is not null) w.WriteString("saveGameFolder", info.SaveGameFolder);
            w.WriteStartArray("files");
            foreach (var e in entries)
            {
                w.WriteStartObject();
                w.WriteString("name", e.Name);
                w.WriteNumber("size", e.Size);
                w.WriteNumber("sourceSize", e.SourceSize);
                w.WriteBoolean("truncated", e.Truncated);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("notes");
            foreach (var n in notes) w.WriteStringValue(n);
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The reporter's note, trimmed: no note is the same as an empty one, and
    /// anything past 4000 characters is cut.
    /// </summary>
    public static string CleanNote(string note)
    {
        // The note is trimmed before the length check, so leading and trailing whitespace does not
        // count toward the limit.
        var trimmed = (note ?? "").Trim();
        return trimmed.Length > ReportLimits.NoteChars ? trimmed[..ReportLimits.NoteChars] : trimmed;
    }

    /// <summary>
    /// KB values round to the nearest unit: 1536 bytes gives (1536 + 512) / 1024 = 2 KB. From 1 MB
    /// up, one decimal is used: 5,242,880 bytes shows as "5.0 MB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => string.Create(CultureInfo.InvariantCulture, $"{Math.Max(1, (bytes + 512) / 1024)} KB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):0.0} MB"),
    };

    /// <summary>
    /// What the reporter is asked to confirm before sending: one line per file
    /// in the package, files inside a folder grouped into one line with their
    /// count and total size, and report.json last.
    /// </summary>
    public static IReadOnlyList<(string Line, long Size, bool Cut)> ConsentLines(ReportPackage package)
    {
        // Lines follow entry order, and a group's line takes the position of its first file.
        var lines = new List<(string, long, bool)>();
        var grouped = new HashSet<string>();
        foreach (var e in package.Entries)
        {
            if (e.Name == InfoName) continue;
            if (e.Group is { } group)
            {
                // HashSet.Add returns false for a group already listed, so each group yields
                // exactly one line.
                if (!grouped.Add(group)) continue;
                var count = package.Entries.Where(x => x.Group == group).ToList();
                // A group line shows the file count and the summed sizes; it is never marked cut,
                // since folder files are not truncated.
                lines.Add((group + " (" + count.Count + " files)", count.Sum(x => x.Size), false));
            }
            else lines.Add((e.Name, e.Size, e.Truncated));
        }
        // report.json is added last whatever its position in Entries, and only if the package has
        // it.
        var info = package.Entries.FirstOrDefault(e => e.Name == InfoName);
        if (info is not null) lines.Add((InfoName, info.Size, false));
        return lines;
    }

    /// <summary>
    /// Saves the package into the given folder and returns the path. The time
    /// is stamped into the name and a number added if that name is taken, so
    /// saving twice keeps both.
    /// </summary>
    public static string SaveCopy(ReportPackage package, string folder, DateTime now)
    {
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        // The stamp has one-second resolution and uses now as given, without converting to UTC.
        var stamp = "report-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, stamp + ".zip");
        // Tries stamp.zip, then stamp-2.zip, stamp-3.zip and so on, until a name is free.
        for (var i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{stamp}-{i}.zip");
        File.WriteAllBytes(path, package.Zip);
        return path;
    }
}
