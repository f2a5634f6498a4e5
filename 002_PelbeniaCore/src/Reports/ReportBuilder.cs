using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;

namespace Pelbenia.Core.Reports;

/// <summary>
/// Puts the report package together: the files, each cut to its limit and
/// scrubbed, and report.json describing what the package holds.
/// </summary>
public static class ReportBuilder
{
    /// <summary>The name of the .json contents.</summary>
    public const string InfoName = "report.json";

    /// <summary>The save folder the package carries its files under.</summary>
    public const string SaveFolder = "save";

    /// <summary>Bumped when what report.json says changes shape.</summary>
    public const int Format = 1;

    /// <summary>
    /// The report, small enough to send: anything over <paramref name="maxBytes"/>
    /// has its folders left behind a note and is put together again.
    /// </summary>
    /// <param name="scrubber">What the text files are cleaned with.</param>
    public static ReportPackage Build(
        ReportInfo info, IReadOnlyList<ReportSource> sources,
        ReportScrubber scrubber, long maxBytes = 32 * 1024 * 1024)
    {
        // The first build carries no notes of its own, so any note in it comes from a file or
        // folder that could not be read.
        ReportPackage package = BuildOnce(info, sources, scrubber, []);
        // With no folder to drop, a package over the limit is returned as it is, because nothing
        // more can be cut.
        if (package.Size <= maxBytes || sources.All(s => s.Kind != ReportSourceKind.Folder))
        {
            return package;
        }
        // Too big: built again without the folders, and the note says so.
        List<ReportSource> left = sources.Where(s => s.Kind != ReportSourceKind.Folder).ToList();
        string names = string.Join(", ", sources.Where(s => s.Kind == ReportSourceKind.Folder).Select(s => s.Name));
        // Only the folders are dropped; the logs and lists stay, already cut to their own limits.
        // The note records the size of the first build.
        return BuildOnce(info, left, scrubber, [$"{names} left out: the report was {FormatSize(package.Size)}, over the {FormatSize(maxBytes)} limit"]);
    }

    private static ReportPackage BuildOnce(
        ReportInfo info, IReadOnlyList<ReportSource> sources,
        ReportScrubber scrubber, List<string> notes)
    {
        List<ReportEntry> entries = [];
        string json;
        using MemoryStream memory = new();
        // The zip only writes its central directory when it is disposed, so the memory is read
        // after the block closes, and leaveOpen keeps it readable then.
        using (ZipArchive zip = new(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (ReportSource source in sources)
            {
                if (source.Kind == ReportSourceKind.Folder)
                {
                    AddFolder(zip, source, entries, notes);
                    continue;
                }
                if (ReadText(source, notes) is var (text, size, cut))
                {
                    // Scrubbing comes after the cut, so the recorded size is the scrubbed size,
                    // while the source size is the file's length on disk.
                    byte[] bytes = Encoding.UTF8.GetBytes(scrubber.Scrub(text));
                    Add(zip, source.Name, bytes);
                    entries.Add(new ReportEntry(source.Name, bytes.LongLength, size, cut));
                }
            }
            // Written last, so it says what the report really holds; a file
            // that could not be read is in notes instead.
            json = Json(info, entries, notes);
            byte[] infoBytes = Encoding.UTF8.GetBytes(json);
            Add(zip, InfoName, infoBytes);
            // report.json joins the entries only after its text is written, so its own files list
            // never includes it.
            entries.Add(new ReportEntry(InfoName, infoBytes.LongLength, infoBytes.LongLength, false));
        }
        return new(memory.ToArray(), entries, notes, json);
    }

    private static void Add(ZipArchive zip, string name, byte[] bytes)
    {
        using Stream stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }

    private static void AddFolder(ZipArchive zip, ReportSource source, List<ReportEntry> entries, List<string> notes)
    {
        if (!Directory.Exists(source.Path))
        {
            notes.Add($"{source.Name}: no folder");
            return;
        }
        // Only the folder's top-level files are taken, and they go in raw: neither cut nor
        // scrubbed. Sorting ignores case, so the package order does not depend on the file system.
        foreach (string file in Directory.GetFiles(source.Path).Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(file);
                string name = $"{source.Name}/{Path.GetFileName(file)}";
                Add(zip, name, bytes);
                entries.Add(new ReportEntry(name, bytes.LongLength, bytes.LongLength, false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                notes.Add($"{source.Name}/{Path.GetFileName(file)}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// What the source looks like as text and the size of the file behind it.
    /// A file past the source's limit is cut: a list keeps whole lines from the
    /// start, a text file keeps its start, and a log keeps its first and last
    /// bytes and says how much it cut between them.
    /// </summary>
    private static TextRead? ReadText(ReportSource source, List<string> notes)
    {
        try
        {
            if (!File.Exists(source.Path))
            {
                notes.Add($"{source.Name}: not found");
                return null;
            }
            // Opened for reading while the game has the log open for writing.
            using FileStream stream = new(source.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The length is taken once. A log still being written may grow afterwards, and the
            // extra bytes are not read.
            long size = stream.Length;
            if (size <= source.MaxBytes)
            {
                return new TextRead(Decode(ReadAt(stream, 0, size)), size, false);
            }
            if (source.Kind == ReportSourceKind.List)
            {
                // Decoding exactly MaxBytes can split a multi-byte character at the end; cutting
                // back to the last newline drops that partial line.
                string head = Decode(ReadAt(stream, 0, source.MaxBytes));
                int keep = head.LastIndexOf('\n');     // cut on a line
                // If the first MaxBytes hold no newline, nothing of the list is kept, and every
                // line is counted as cut.
                head = keep < 0 ? "" : head[..(keep + 1)];
                long headBytes = Encoding.UTF8.GetByteCount(head);
                string rest = Decode(ReadAt(stream, headBytes, size - headBytes));
                // A last line without a newline still counts, so "a\nb" left over is 2 lines.
                int lines = rest.Count(c => c == '\n') + (rest.Length > 0 && !rest.EndsWith('\n') ? 1 : 0);
                return new TextRead(head + string.Create(CultureInfo.InvariantCulture, $"# [... {lines} more lines cut by the report ...]\n"), size, true);
            }
            if (source.Kind == ReportSourceKind.Text)
            {
                // Here the start is kept as read, so a character split at the limit shows as a
                // replacement character.
                return new TextRead(Decode(ReadAt(stream, 0, source.MaxBytes))
                        + $"\n[... {FormatSize(size - source.MaxBytes)} cut by the report ...]\n",
                    size, true);
            }
            // The head is at most 256 KiB and the tail takes the rest: a 4 MiB limit keeps 256 KiB
            // and 3.75 MiB, and a 200 KiB limit keeps 100 KiB each. The size is over the limit, so
            // the two slices never overlap.
            long head2 = Math.Min(256 * 1024, source.MaxBytes / 2);
            long tail = source.MaxBytes - head2;
            string atStart = Decode(ReadAt(stream, 0, head2));
            string atEnd = Decode(ReadAt(stream, size - tail, tail));
            int cutAt = atStart.LastIndexOf('\n');     // the cut lines of text are dropped, not half-shown
            if (cutAt >= 0)
            {
                atStart = atStart[..(cutAt + 1)];
            }
            // The partial first line of the tail is dropped as well. With no newline in a slice,
            // that slice is kept whole.
            int startAt = atEnd.IndexOf('\n');
            if (startAt >= 0)
            {
                atEnd = atEnd[(startAt + 1)..];
            }
            // Measured on what is kept, so the partial lines dropped at both edges count as cut
            // too.
            long dropped = size - Encoding.UTF8.GetByteCount(atStart) - Encoding.UTF8.GetByteCount(atEnd);
            return new TextRead(atStart + $"[... {FormatSize(dropped)} of the log cut by the report ...]\n" + atEnd,
                size, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            notes.Add($"{source.Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads a slice of the file. <see cref="Stream.Read(byte[], int, int)"/> is allowed to stop
    /// short of the count, so it is read until the count or the end.
    /// </summary>
    private static byte[] ReadAt(FileStream stream, long offset, long count)
    {
        // The count must fit an int for the reads below, and the whole slice is held in memory.
        byte[] bytes = new byte[count];
        stream.Position = offset;
        int read = 0;
        while (read < count)
        {
            int chunk = stream.Read(bytes, read, (int)(count - read));
            if (chunk <= 0)
            {
                break;
            }
            read += chunk;
        }
        // A file that shrank since its length was taken gives fewer bytes rather than trailing
        // zeros.
        return read == count ? bytes : bytes[..read];
    }

    /// <summary>
    /// UTF-8, where an invalid sequence is kept as its replacement character
    /// rather than failing the whole report.
    /// </summary>
    private static string Decode(byte[] bytes)
        => Encoding.UTF8.GetString(bytes);

    private static void WriteList(Utf8JsonWriter w, string name, IReadOnlyList<string> items)
    {
        w.WriteStartArray(name);
        foreach (string item in items)
        {
            w.WriteStringValue(item);
        }
        w.WriteEndArray();
    }

    /// <summary>The contents of report.json, for reading back and for tests.</summary>
    public static string InfoJson(ReportInfo info, IReadOnlyList<ReportEntry> entries, IReadOnlyList<string> notes)
        => Json(info, entries, notes);

    /// <summary>
    /// Indented, with the mods, the fixes, and the files with their sizes.
    /// </summary>
    private static string Json(ReportInfo info, IReadOnlyList<ReportEntry> entries, IReadOnlyList<string> notes)
    {
        using MemoryStream memory = new();
        // The writer is disposed, which flushes it, before the memory is read.
        using (Utf8JsonWriter w = new(memory, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("format", Format);
            w.WriteString("pelbeniaVersion", info.PelbeniaVersion);
            w.WriteString("channel", info.Channel);
            w.WriteBoolean("packaged", info.Packaged);
            w.WriteString("game", info.Game);
            // releaseId and module are always present and null when unknown, unlike the folders
            // below, which are left out.
            if (info.ReleaseId is { } release)
            {
                w.WriteString("releaseId", release);
            }
            else
            {
                w.WriteNull("releaseId");
            }
            w.WriteString("os", info.Os);
            w.WriteString("arch", info.Arch);
            if (info.Module is { } module)
            {
                w.WriteString("module", module);
            }
            else
            {
                w.WriteNull("module");
            }
            w.WriteString("interface", info.Interface);
            // Always UTC with a Z and the invariant culture, so the text does not depend on the
            // user's locale.
            w.WriteString("created", info.Created.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
            w.WriteString("note", info.Note);
            // Read from the entries, so it is false when the save folder was dropped for size or
            // was missing.
            w.WriteBoolean("saveIncluded", entries.Any(e => e.Group == SaveFolder));
            WriteList(w, "mods", info.Mods);
            WriteList(w, "features", info.Features);
            WriteList(w, "blockedFixes", info.BlockedFixes);
            WriteList(w, "saveMods", info.SaveMods);
            WriteList(w, "modRequires", info.ModRequires);
            WriteList(w, "modsLeftOut", info.ModsLeftOut);
            // The folders are written only where they are known.
            if (info.GameFolder is { } gameFolder)
            {
                w.WriteString("gameFolder", gameFolder);
            }
            if (info.SaveGameFolder is { } ownSaves)
            {
                w.WriteString("saveGameFolder", ownSaves);
            }
            w.WriteStartArray("files");
            foreach (ReportEntry entry in entries)
            {
                w.WriteStartObject();
                w.WriteString("name", entry.Name);
                w.WriteNumber("size", entry.Size);
                w.WriteNumber("sourceSize", entry.SourceSize);
                w.WriteBoolean("truncated", entry.Truncated);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("notes");
            foreach (string note in notes)
            {
                w.WriteStringValue(note);
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    /// <summary>The game folder's file list, where the launcher wrote one.</summary>
    public static ReportSource? GameFolderFiles(LauncherPaths paths, GameKind game, string? folder)
    {
        if (folder is null)
        {
            return null;
        }
        string file = paths.InstallFiles(game, folder);
        return File.Exists(file) ? new ReportSource("game-folder-files.tsv", file, ReportSourceKind.List, 1024 * 1024) : null;
    }

    /// <summary>The note as it goes into the package, trimmed and held to 4000 characters.</summary>
    public static string CleanNote(string note)
    {
        // A null note becomes empty.
        string text = (note ?? "").Trim();
        // The limit counts UTF-16 chars, not bytes.
        return text.Length > 4000 ? text[..4000] : text;
    }

    /// <summary>
    /// A size for people to read, in 1024-based units.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes switch
        {
            < 1024 => $"{bytes} bytes",
            < 1024 * 1024=> string.Create(CultureInfo.InvariantCulture, $"{Math.Max(1, (bytes + 512) / 1024)} KB"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024.0):0.0} MB")
        };

    /// <summary>
    /// The report without opening the zip: a folder's files go as one line,
    /// everything else is shown as it is in the package.
    /// </summary>
    public static IReadOnlyList<(string Line, long Size, bool Cut)> ConsentLines(ReportPackage package)
    {
        List<(string, long, bool)> lines = [];
        HashSet<string> done = [];
        foreach (ReportEntry entry in package.Entries)
        {
            if (entry.Name == InfoName)
            {
                continue;
            }
            if (entry.Group is { } group)
            {
                // A group gets one line, at its first entry, with the summed size of all its
                // files. It is never marked cut, because folder files are never cut.
                if (done.Add(group))
                {
                    List<ReportEntry> inGroup = package.Entries.Where(e => e.Group == group).ToList();
                    lines.Add(($"{group} ({inGroup.Count} files)", inGroup.Sum(e => e.Size), false));
                }
                continue;
            }
            lines.Add((entry.Name, entry.Size, entry.Truncated));
        }
        // report.json is skipped in the loop and added here, so it is always the last line.
        ReportEntry? info = package.Entries.FirstOrDefault(e => e.Name == InfoName);
        if (info is not null)
        {
            lines.Add((InfoName, info.Size, false));
        }
        return lines;
    }

    /// <summary>
    /// Writes the package into the folder as a zip named for the time,
    /// so an earlier copy is not overwritten.
    /// </summary>
    public static string SaveCopy(ReportPackage package, string folder, DateTime now)
    {
        Directory.CreateDirectory(folder);
        // The name uses the time as given, without converting it to UTC.
        string stem = "report-" + now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        string path = Path.Combine(folder, stem + ".zip");
        // Two reports in the same second: the later one gets a number.
        for (int n = 2; File.Exists(path); n++)
        {
            // The numbering starts at 2, as in report-20240101-120000-2.zip beside the unnumbered
            // one.
            path = Path.Combine(folder, $"{stem}-{n}.zip");
        }
        File.WriteAllBytes(path, package.Zip);
        return path;
    }

    private readonly record struct TextRead(string Text, long SourceSize, bool Truncated);
}
