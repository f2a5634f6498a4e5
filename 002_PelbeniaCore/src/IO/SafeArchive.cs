using System.IO.Compression;

namespace Pelbenia.Core.IO;

/// <summary>
/// Unpacks an archive into a folder within <see cref="ExtractLimits"/>: no entry lands outside
/// the folder, and the entry count, each entry's bytes, all bytes together and the free space
/// left on the destination stay within bounds. A breach stops the unpacking.
/// </summary>
public static class SafeArchive
{
    /// <summary>Unpacks every file of a zip archive; folder entries only make their folders.</summary>
    public static IReadOnlyList<ExtractedFile> ExtractZip(Stream zip, string target, ExtractLimits limits)
    {
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
        var files = archive.Entries.Where(entry => !entry.FullName.EndsWith('/') && !entry.FullName.EndsWith('\\')).ToList();
        if (files.Count > limits.MaxEntries)
        {
            throw new InvalidDataException($"The archive holds {files.Count} files, more than {limits.MaxEntries}.");
        }
        // The sizes the archive declares are checked before anything is written; the bytes
        // actually written are counted again as they come.
        long declared = 0;
        foreach (ZipArchiveEntry entry in files)
        {
            Check(entry.FullName, entry.Length, limits);
            declared += entry.Length;
        }
        if (declared > limits.MaxTotalBytes)
        {
            throw new InvalidDataException($"The archive unpacks to {declared} bytes, more than {limits.MaxTotalBytes}.");
        }
        EnsureSpace(target, declared, limits);
        return ExtractFiles(target, limits, write =>
        {
            foreach (ZipArchiveEntry entry in files) write(entry.FullName, entry.Open);
        });
    }

    /// <summary>
    /// Writes the files that <paramref name="produce"/> hands to its writer, each a path below
    /// <paramref name="target"/> and a way to open its content.
    /// </summary>
    public static IReadOnlyList<ExtractedFile> ExtractFiles(string target, ExtractLimits limits, Action<Action<string, Func<Stream>>> produce)
    {
        string root = Path.GetFullPath(target);
        Directory.CreateDirectory(root);
        var written = new List<ExtractedFile>();
        long total = 0;
        produce((name, open) =>
        {
            if (written.Count >= limits.MaxEntries)
            {
                throw new InvalidDataException($"More than {limits.MaxEntries} files to unpack.");
            }
            string path = PathIn(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            long size = 0;
            using (Stream source = open())
            using (FileStream output = File.Create(path))
            {
                byte[] buffer = new byte[81920];
                for (int read; (read = source.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    size += read;
                    total += read;
                    Check(name, size, limits);
                    if (total > limits.MaxTotalBytes)
                    {
                        throw new InvalidDataException($"The files unpack to more than {limits.MaxTotalBytes} bytes.");
                    }
                    output.Write(buffer, 0, read);
                }
            }
            written.Add(new ExtractedFile(name, size));
        });
        return written;
    }

    /// <summary>The full path of an entry, refused where it would land outside the root.</summary>
    private static string PathIn(string root, string name)
    {
        string path = Path.GetFullPath(Path.Combine(root, name.Replace('\\', '/')));
        string inside = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (Path.IsPathRooted(name) || !path.StartsWith(inside, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The entry {name} lies outside the folder it unpacks to.");
        }
        return path;
    }

    private static void Check(string name, long size, ExtractLimits limits)
    {
        if (size > limits.MaxEntryBytes)
        {
            throw new InvalidDataException($"{name} unpacks to more than {limits.MaxEntryBytes} bytes.");
        }
    }

    /// <summary>Refuses to write <paramref name="needed"/> bytes where less than that and the space to keep is free.</summary>
    private static void EnsureSpace(string target, long needed, ExtractLimits limits)
    {
        long? free = limits.FreeSpace != null ? limits.FreeSpace(target) : FreeOn(target);
        if (free is { } available && available - needed < limits.KeepFree)
        {
            throw new NotEnoughSpaceException(needed + limits.KeepFree, target);
        }
    }

    /// <summary>The bytes free on the drive of the folder, or null when it cannot be read.</summary>
    private static long? FreeOn(string folder)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
