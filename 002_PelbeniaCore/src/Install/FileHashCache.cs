using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Pelbenia.Core.Install;

// A cache of file digests, keyed by path relative to one install and checked against length and write time.
// Entries are appended to a tab-separated file as they are recorded.
public sealed class FileHashCache : IDisposable
{
   private readonly Dictionary<string, (long size, long ticks, byte[] hash)> _entries =
      new(StringComparer.OrdinalIgnoreCase);
   private readonly object _gate = new();
   private StreamWriter? _writer;

   private FileHashCache(string path) => FilePath = path;

   public string FilePath { get; }

   // A line that will not parse is skipped rather than refused; that file is simply hashed again.
   public static FileHashCache Open(string path)
   {
      var cache = new FileHashCache(path);
      if (File.Exists(path))
      {
         // Later lines for the same path replace earlier ones, so the last recorded digest wins.
         foreach (var line in File.ReadLines(path))
         {
            var columns = line.Split('\t');
            if (columns.Length == 4
                && long.TryParse(columns[1], out var size)
                && long.TryParse(columns[2], out var ticks)
                && columns[3].Length == 64)
            {
               cache._entries[columns[0]] = (size, ticks, Convert.FromHexString(columns[3]));
            }
         }
      }
      return cache;
   }

   public int Count { get { lock (_gate) { return _entries.Count; } } }

   public byte[]? Get(string relativePath, FileInfo file)
   {
      lock (_gate)
      {
         // A hit needs the same length and write time as when recorded; otherwise the file is
         // hashed again.
         if (!_entries.TryGetValue(relativePath, out var entry)
             || !file.Exists || file.Length != entry.size
             || file.LastWriteTimeUtc.Ticks != entry.ticks)
         {
            return null;
         }
         return entry.hash;
      }
   }

   // Re-reads the file's length and time before recording them with the digest.
   public void Record(string relativePath, FileInfo file, byte[] hash)
   {
      // Refresh makes the stored length and time those seen after hashing, not cached values from
      // before.
      file.Refresh();
      lock (_gate)
      {
         _entries[relativePath] = (file.Length, file.LastWriteTimeUtc.Ticks, hash);
         if (_writer is null)
         {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            // The writer is opened on first record only, so a cache that records nothing never
            // creates its file.
            _writer = new StreamWriter(FilePath, append: true) { NewLine = "\n" };
         }
         _writer.WriteLine($"{relativePath}\t{file.Length}\t{file.LastWriteTimeUtc.Ticks}\t{Convert.ToHexString(hash).ToLowerInvariant()}");
         // Each line is flushed at once, so entries recorded before a crash survive.
         _writer.Flush();
      }
   }

   public void Dispose()
   {
      lock (_gate) { _writer?.Dispose(); _writer = null; }
   }
}
