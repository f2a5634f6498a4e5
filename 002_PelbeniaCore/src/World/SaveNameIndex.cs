using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.World;

/// <summary>savenfo.res's UTC write time and size - what tells one save in a folder from the next.
/// </summary>
public readonly record struct SaveStamp(long Ticks, long Size)
{
    /// <summary>The stamp of the folder's savenfo.res; null when it is missing or unreadable.</summary>
    public static SaveStamp? Of(string folder)
    {
        try
        {
            var info = new FileInfo(PathUtil.FileIn(folder, "savenfo.res"));
            return info.Exists ? new SaveStamp(info.LastWriteTimeUtc.Ticks, info.Length) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>folder + savenfo.res stamp -> the character name. The index is a small TSV beside the
/// game's save folders, written by this tool and disposable: a hit is only used while the stamp still
/// matches savenfo.res.</summary>
public sealed class SaveNameIndex
{
    public const string FileName = "savenames.tsv";
    /// <summary>
    /// The trailing 2 is the format version; a file with any other header is ignored on load rather
    /// than parsed.
    /// </summary>
    const string Header = "pelbenia-savenames\t2";

    /// <summary>
    /// One instance per full path, case-insensitive, so the picker and the background fill share
    /// entries for the same file.
    /// </summary>
    static readonly ConcurrentDictionary<string, SaveNameIndex> _open =
        new(StringComparer.OrdinalIgnoreCase);

    readonly string _path;
    readonly ConcurrentDictionary<string, (SaveStamp Stamp, string Name)> _entries =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises Flush and Reload over the file; the entries themselves are concurrent and can be
    /// read without it.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// 1 when entries changed since the last write; swapped atomically so only one Flush writes
    /// each change.
    /// </summary>
    int _changed;
    /// <summary>
    /// Write time of the file as last read or written; equal means Reload can skip parsing.
    /// </summary>
    DateTime _loadedStamp = DateTime.MinValue;

    SaveNameIndex(string path) => _path = path;

    /// <summary>`savenames.tsv` beside the game's save folders in the user dir.</summary>
    public static string PathFor(string userDir, GameKind game) => Path.Combine(userDir, GameOptions.Folder(game), FileName);

    /// <summary>The index at this path, shared across callers/threads; reloads when the file changed
    /// on disk.</summary>
    public static SaveNameIndex Open(string path)
    {
        // Keyed on the full path so relative and absolute spellings of one file share an instance.
        var index = _open.GetOrAdd(Path.GetFullPath(path), p => new SaveNameIndex(p));
        index.Reload();
        return index;
    }

    public string FilePath => _path;
    public int Count => _entries.Count;

    /// <summary>The cached name for this folder, but only when stamp and size still match - a changed
    /// savenfo.res is a different save.</summary>
    public bool TryGet(string folder, SaveStamp stamp, out string name)
    {
        // Keys are full paths, so lookups must normalise the folder the same way Put does.
        if (_entries.TryGetValue(Path.GetFullPath(folder), out var hit) && hit.Stamp == stamp)
        {
            name = hit.Name;
            return true;
        }
        name = "";
        return false;
    }

    public void Put(string folder, SaveStamp stamp, string name)
    {
        var key = Path.GetFullPath(folder);
        // An unchanged entry does not mark the index dirty, so re-putting the same names never
        // forces a rewrite.
        if (_entries.TryGetValue(key, out var hit) && hit.Stamp == stamp && hit.Name == name)
        {
            return;
        }
        _entries[key] = (stamp, name);
        Interlocked.Exchange(ref _changed, 1);
    }

    /// <summary>Write the entries still backed by a save folder; ones whose folder is gone are dropped.</summary>
    public void Flush()
    {
        // Clears the flag before writing, so a Put during the write sets it again and the next
        // Flush catches it.
        if (Interlocked.Exchange(ref _changed, 0) == 0)
        {
            return;
        }
        lock (_gate)
        {
            try
            {
                var text = new StringBuilder(Header).Append('\n');
                foreach (var (folder, (stamp, name)) in _entries.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Entries whose savenfo.res is gone are removed from memory too, not just left
                    // out of the file.
                    if (!File.Exists(PathUtil.FileIn(folder, "savenfo.res")))
                    {
                        _entries.TryRemove(folder, out _);
                        continue;
                    }
                    text.Append(Escape(folder)).Append('\t')
                        .Append(stamp.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                        .Append(stamp.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                        .Append(Escape(name)).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Written to a side file and then moved over, so a failed write never leaves a
                // half-written index behind.
                var temp = _path + ".tmp";
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                File.Move(temp, _path, overwrite: true);
                // Records the write time of our own write so the next Open does not re-read what
                // we just wrote.
                _loadedStamp = File.GetLastWriteTimeUtc(_path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // the index is a cache; a write failure just means the next run derives again
            }
        }
    }

    /// <summary>Drop the shared instances (process shutdown).</summary>
    public static void CloseAll() => _open.Clear();

    void Reload()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }
                var stamp = File.GetLastWriteTimeUtc(_path);
                if (stamp == _loadedStamp)
                {
                    return;
                }
                _loadedStamp = stamp;
                using var reader = new StreamReader(_path, Encoding.UTF8);
                // A missing or older header leaves the entries as they are.
                if (reader.ReadLine() != Header)
                {
                    return;
                }
                // Lines without exactly four fields or with non-numeric stamps are skipped one by
                // one, not fatal to the load.
                while (reader.ReadLine() is { } rawLine)
                {
                    var fields = rawLine.Split('\t');
                    if (fields.Length != 4
                        || !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
                        || !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var size))
                    {
                        continue;
                    }
                    // TryAdd keeps entries already in memory, so names put in this process win
                    // over the file's.
                    _entries.TryAdd(Unescape(fields[0]), (new SaveStamp(ticks, size), Unescape(fields[3])));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // unreadable index just stays empty
            }
        }
    }

    // folder names and rendered names are arbitrary game-derived strings and the file is tab-delimited,
    // one entry per line - escape the structure out before writing
    static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

    /// <summary>
    /// Inverse of Escape; a lone trailing backslash is kept literally and an unknown escape yields
    /// the character after the backslash.
    /// </summary>
    static string Unescape(string text)
    {
        if (!text.Contains('\\'))
        {
            return text;
        }
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\' || i + 1 >= text.Length)
            {
                builder.Append(text[i]);
                continue;
            }
            builder.Append(text[++i] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var other => other });
        }
        return builder.ToString();
    }
}
