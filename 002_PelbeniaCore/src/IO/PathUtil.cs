namespace Pelbenia.Core.IO;

/// <summary>
/// Game content is often referenced in a different case than the file on disk has. On a
/// case-sensitive filesystem these helpers find the file anyway.
/// </summary>
public static class PathUtil
{
    /// <summary>
    /// A file by its name within a folder. An exact match is taken before any other, then
    /// an entry that differs only in case.
    ///
    /// Returns the path `name` would live at when no entry of it exists, so a caller that
    /// is about to create the file has a real path rather than null.
    /// </summary>
    public static string FileIn(string folder, string name)
    {
        string expected = Path.Combine(folder, name);
        // A missing folder is not enumerated, since that would throw. The plain combined path
        // comes back instead.
        if (File.Exists(expected) || Directory.Exists(expected) || !Directory.Exists(folder))
        {
            return expected;
        }
        // The match carries the disk's own spelling of the name.
        return Match(Directory.EnumerateFileSystemEntries(folder), name) ?? expected;
    }

    /// <summary>
    /// The entry among <paramref name="entries"/> meaning the file named <paramref name="name"/>.
    ///
    /// Exact first, so two entries that differ only in case each resolve to themselves
    /// rather than to the first in enumeration order. Failing that, the first entry that
    /// differs in case only.
    /// </summary>
    public static string? Match(IEnumerable<string> entries, string name)
    {
        string? caseOnly = null;
        foreach (string candidate in entries)
        {
            string leaf = Path.GetFileName(candidate);
            if (string.Equals(leaf, name, StringComparison.Ordinal))
            {
                return candidate;
            }
            // ??= keeps the first case-only match, while the loop goes on in case an exact entry
            // appears later.
            caseOnly ??= string.Equals(leaf, name, StringComparison.OrdinalIgnoreCase) ? candidate : null;
        }
        return caseOnly;
    }

    /// <summary>
    /// Enumeration options that match names case-insensitively with Win32 wildcard rules,
    /// skip nothing, and recurse when <paramref name="depth"/> asks for all directories.
    /// </summary>
    public static EnumerationOptions AnyCase(SearchOption depth = SearchOption.TopDirectoryOnly)
    {
        // AttributesToSkip None includes hidden and system entries that the defaults skip.
        // IgnoreInaccessible false lets access errors throw rather than vanish.
        return new EnumerationOptions
        {
            MatchCasing = MatchCasing.CaseInsensitive,
            MatchType = MatchType.Win32,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
            RecurseSubdirectories = depth == SearchOption.AllDirectories,
        };
    }

    /// <summary>
    /// Resolves a '/' or '\'-separated path below <paramref name="root"/> where each component
    /// may be in the wrong case, or null when some component has no match at all. This is what
    /// lets `saves/000000_2012.376.15.56.29/savenfo.gff` find the `Saves` directory the
    /// player created.
    ///
    /// Components present exactly as-is short-circuit the scan, so the common case costs one
    /// stat per component rather than one enumeration per directory.
    /// </summary>
    public static string? ResolveCaseInsensitive(string root, string relativePath)
    {
        string current = root;
        foreach (string component in relativePath.Split(
                     ['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            string exact = Path.Combine(current, component);
            // On a case-insensitive filesystem this hits even for a wrong case, and the path keeps
            // the requested spelling.
            if (File.Exists(exact) || Directory.Exists(exact))
            {
                current = exact;
                continue;
            }

            // This stops when an earlier component resolved to a file or nothing, because
            // enumerating it would throw.
            if (!Directory.Exists(current))
            {
                return null;
            }
            string? match = Match(Directory.EnumerateFileSystemEntries(current), component);
            if (match is null)
            {
                return null;
            }
            current = match;
        }
        return current;
    }
}

/// <summary>
/// A file kept open for random access. Reads go through RandomAccess at absolute offsets,
/// so they never touch a shared stream position.
/// </summary>
internal sealed class RandomAccessFile : IDisposable
{
    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;

    public RandomAccessFile(string path)
    {
        Path = path;
        // FileShare.Read lets other readers open the file but refuses writers while this handle is
        // open.
        _handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            FileOptions.RandomAccess);
    }

    public string Path { get; }

    /// <summary>
    /// Read from the handle each time rather than cached.
    /// </summary>
    public long Length => RandomAccess.GetLength(_handle);

    /// <summary>
    /// Reads exactly <paramref name="size"/> bytes at <paramref name="offset"/>.
    /// RandomAccess.Read is allowed to return fewer bytes than asked, so this
    /// loops until the request is met or the file ends.
    /// </summary>
    public byte[] ReadAt(long offset, int size)
    {
        // A size of 0 returns an empty array without reading.
        byte[] buffer = new byte[size];
        int total = 0;
        while (total < size)
        {
            // The span already starts at total, so the file offset must advance by the same
            // amount.
            int read = RandomAccess.Read(_handle, buffer.AsSpan(total), offset + total);
            // A zero-byte read means end of file. Without this check the loop would spin forever.
            if (read == 0)
            {
                throw new EndOfStreamException(
                    $"Unexpected end of '{Path}' reading {size} bytes at {offset}.");
            }
            total += read;
        }

        return buffer;
    }

    /// <summary>
    /// A fresh BinaryReader over its own FileStream, for paths that want
    /// decoded multi-byte reads (ReadInt32, ReadString, ...) rather than raw
    /// bytes at an absolute offset.
    /// </summary>
    public BinaryReader OpenReader() => new(
        new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read),
        KotorEncoding.Default,
        leaveOpen: false);

    /// <summary>
    /// This closes only the handle. Readers from OpenReader own their own streams and must be
    /// disposed separately.
    /// </summary>
    public void Dispose() => _handle.Dispose();
}
