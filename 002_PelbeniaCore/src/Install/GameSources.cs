/*
 * Keeps a JSON list of remembered game installs in a file, by default under the user's application
 * data folder. Every query rereads the whole file through ReadAll, which accepts either a bare
 * array or an object holding a format number and an installations array, and returns records
 * newest first. Choose and Remove read, edit the list, then rewrite it all through Save, which
 * writes a temporary file and moves it over the original, and does nothing when the preceding read
 * found a newer format. A missing, unreadable or malformed file reads as empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.Install;

// One install of one game, as remembered in the list of game sources.
public sealed record GameSourceRecord
{
   public required GameKind Game { get; init; }
   public required string   Path { get; init; }
   public required InstallSource SourceKind { get; init; }
   public string? ReleaseId { get; init; }
   public required bool Verified { get; init; }
   public IReadOnlyList<string> Differing { get; init; } = Array.Empty<string>();
   public IReadOnlyList<string> Missing   { get; init; } = Array.Empty<string>();
   public int   Added  { get; init; }
   public InstallFingerprint? Fingerprint { get; init; }
   public ModSettings Mods { get; init; } = new();
   public string? HashCachePath { get; init; }
   public required DateTimeOffset Date { get; init; }
   public string? PelbeniaVersion { get; init; }

   [JsonIgnore]
   public bool Unrecognised => ReleaseId is null;

   /// <summary>
   /// Example: two differing and one missing file give Changed 3, so Modified is true even with
   /// Added 0.
   /// </summary>
   [JsonIgnore]
   public int Changed => Differing.Count + Missing.Count;

   [JsonIgnore]
   public bool Modified => Changed > 0 || Added > 0;

   internal static readonly JsonSerializerOptions Json = new()
   {
      WriteIndented = true,
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      Converters = { new JsonStringEnumConverter() }
   };
}

public sealed class GameSources
{
   public const int Format = 1;    // A file written with a higher format is read as empty and never overwritten.

   public GameSources(string? filePath = null) => FilePath = filePath ?? DefaultPath;

   public string FilePath { get; }

   public static string DefaultPath => System.IO.Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelbenia", "sources.json");

   public IReadOnlyList<GameSourceRecord> List() => ReadAll();

   // The most recent install of the game whose folder still exists.
   public GameSourceRecord? Chosen(GameKind game) =>
      ReadAll().FirstOrDefault(r => r.Game == game && Directory.Exists(r.Path));

   /// <summary>
   /// Drops every existing record of the same game first, so Choose leaves at most one record per
   /// game, the given one.
   /// </summary>
   public void Choose(GameSourceRecord record)
   {
      var list = ReadAll().Where(r => r.Game != record.Game).ToList();
      list.Add(record);
      Save(list);
   }

   // Removes every record of the given folder.
   public bool Remove(string path)
   {
      var list = ReadAll().ToList();
      // Matching goes through SameFolder, so a path that differs only in case, relative form or a
      // trailing separator still removes the record.
      var removed = list.RemoveAll(r => SameFolder(r.Path, path));
      if (removed > 0) { Save(list); }
      return removed > 0;
   }

   private sealed class SourcesFile
   {
      public int Format { get; init; }
      public List<GameSourceRecord> Installations { get; init; } = [];
   }

   // Set when the file on disk was written by a newer Pelbenia.
   public bool IsNewerFormat { get; private set; }

   private List<GameSourceRecord> ReadAll()
   {
      // Reset on every read so the flag reflects only the file as last read, which Save then
      // relies on.
      IsNewerFormat = false;
      if (!File.Exists(FilePath)) { return new(); }

      try
      {
         using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
         var root = doc.RootElement;
         JsonElement list;
         if (root.ValueKind == JsonValueKind.Array) { list = root; }
         else if (root.ValueKind != JsonValueKind.Object) { return new(); }
         else
         {
            var format = 0;
            // A missing or non-integer format leaves 0 and is read as the current layout.
            if (root.TryGetProperty("format", out var fmt)) { fmt.TryGetInt32(out format); }
            if (format > Format) { IsNewerFormat = true; return new(); }
            if (!root.TryGetProperty("installations", out var items) || items.ValueKind != JsonValueKind.Array) { return new(); }
            list = items;
         }
         // Sorting newest first is what lets Chosen take the most recent install whose folder
         // exists.
         return JsonSerializer.Deserialize<List<GameSourceRecord>>(list, GameSourceRecord.Json) is { } installations
            ? installations.OrderByDescending(r => r.Date).ToList()
            : new();
      }
      catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
   }

   private void Save(List<GameSourceRecord> list)
   {
      if (IsNewerFormat) { return; }    // Never overwrite a file a newer version of Pelbenia wrote.
      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
      var temp = FilePath + ".tmp";
      // Stored oldest first; ReadAll reverses this by date on reading, so the stored order carries
      // no meaning.
      var file = new SourcesFile { Format = Format, Installations = list.OrderBy(r => r.Date).ToList() };
      File.WriteAllText(temp, JsonSerializer.Serialize(file, GameSourceRecord.Json));
      // The target is replaced only by a fully written file, so a failed write leaves the previous
      // list in place.
      File.Move(temp, FilePath, overwrite: true);
   }

   // Folders compare by full path, without a trailing separator and ignoring case.
   public static bool SameFolder(string a, string b) =>
      string.Equals(
         System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(a)),
         System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(b)),
         StringComparison.OrdinalIgnoreCase);
}
