using System.Formats.Tar;
using System.IO.Compression;

namespace Pelbenia.Core.Updates;

public static partial class LinuxSelfUpdate
{
    /// <summary>
    /// Unpacks a .tar.gz release archive into <paramref name="folder"/>: the entries under the
    /// archive's top folder, with their permission bits. Entries outside it are passed over (see
    /// <see cref="Relative"/>); folders, files and symbolic links are written, nothing else.
    /// </summary>
    /// <param name="archive">The .tar.gz release archive.</param>
    /// <param name="folder">The folder the release goes into; created when missing.</param>
    private static void Unpack(string archive, string folder)
    {
        Directory.CreateDirectory(folder);
        using var file = File.OpenRead(archive);
        using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var reader = new TarReader(gzip);
        while (reader.GetNextEntry() is { } entry)
        {
            var relative = Relative(entry.Name);
            if (relative is null)
            {
                continue;
            }

            var path = relative.Length == 0 ? folder : Path.Combine(folder, relative);
            switch (entry.EntryType)
            {
                case TarEntryType.Directory:
                    Directory.CreateDirectory(path);
                    SetMode(path, entry.Mode);
                    break;
                case TarEntryType.RegularFile or TarEntryType.V7RegularFile:
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    entry.ExtractToFile(path, overwrite: true);
                    SetMode(path, entry.Mode);
                    break;
                case TarEntryType.SymbolicLink:
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.Delete(path);
                    File.CreateSymbolicLink(path, entry.LinkName);
                    break;
            }
        }
    }
}
