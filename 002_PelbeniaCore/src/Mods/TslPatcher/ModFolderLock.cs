namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// One mod folder's advisory lock file, for as long as this value lives.
/// </summary>
/// <remarks>
/// The lock is a hidden sibling file named after the folder (see <see cref="FileFor"/>). A shared holder opens it
/// for reading and lets other readers in; an exclusive holder opens it for writing and shares it with no one.
/// </remarks>
public sealed class ModFolderLock : IDisposable
{
    private FileStream? _stream;

    private ModFolderLock(string folder, bool exclusive, FileStream? stream)
    {
        Folder = folder;
        Exclusive = exclusive;
        _stream = stream;
    }

    public string Folder { get; }

    public bool Exclusive { get; }

    /// <summary>
    /// Whether no <i>file</i> could be created to assert this lock through — which is not <i>agreement</i> that the
    /// folder is free of work.
    /// </summary>
    public bool IsNone => _stream is null;

    /// <summary>
    /// The lock file that guards <paramref name="modFolder"/>: its own name, hidden and suffixed, beside it.
    /// </summary>
    public static string FileFor(string modFolder)
    {
        // Trimming the separator makes "Mods/X/" and "Mods/X" share one lock file, ".X.lock" in
        // "Mods".
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(modFolder));
        // A root path has no parent directory, so its lock file is placed inside the root itself.
        return Path.Combine(Path.GetDirectoryName(full) ?? full, "." + Path.GetFileName(full) + ".lock");
    }

    /// <summary>
    /// A shared (read) lock — or <see langword="null"/> while one is already exclusive.
    /// </summary>
    public static ModFolderLock? TryShared(string modFolder) => TryOpen(modFolder, exclusive: false);

    /// <summary>
    /// An exclusive (write) lock — or <see langword="null"/> while anything already holds any lock on it.
    /// </summary>
    public static ModFolderLock? TryExclusive(string modFolder) => TryOpen(modFolder, exclusive: true);

    /// <summary>
    /// Acquires a shared lock, rides out a write lock for up to <paramref name="wait"/>, and returns <see langword="null"/>
    /// past that.
    /// </summary>
    /// <remarks>
    /// A blocked acquisition retries in growing steps, from 20 ms up to 250 ms between tries.
    /// </remarks>
    public static ModFolderLock? Shared(string modFolder, TimeSpan wait, Action? waiting = null)
    {
        // The callback runs only when the first try fails, so callers can show that they are
        // waiting.
        if (TryShared(modFolder) is { } now) return now;
        waiting?.Invoke();

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The wait between tries doubles each time: 20, 40, 80, 160, then 250 ms from then on. The
        // total can overrun `wait` by up to one sleep.
        var step = 20;
        while (clock.Elapsed < wait)
        {
            Thread.Sleep(step);
            step = Math.Min(step * 2, 250);
            if (TryShared(modFolder) is { } later) return later;
        }
        return null;
    }

    private static ModFolderLock? TryOpen(string modFolder, bool exclusive)
    {
        var path = FileFor(modFolder);
        try
        {
            // A reader asks for Read access and shares Read, so readers coexist. A writer shares
            // nothing, so it fails while any reader or writer holds the file, and it blocks
            // everyone else.
            var stream = new FileStream(path, FileMode.OpenOrCreate, exclusive ? FileAccess.ReadWrite : FileAccess.Read,
                exclusive ? FileShare.None : FileShare.Read, bufferSize: 1);
            return new ModFolderLock(modFolder, exclusive, stream);
        }
        // Where no lock file can be created, hand back an inert lock (`IsNone`) rather than refuse the folder.
        catch (Exception e) when (e is UnauthorizedAccessException or DirectoryNotFoundException or PathTooLongException
            or FileNotFoundException)
        {
            return new ModFolderLock(modFolder, exclusive, stream: null);
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _stream?.Dispose();
        // Clearing the stream makes a second Dispose harmless and makes IsNone true afterwards.
        _stream = null;
    }
}
