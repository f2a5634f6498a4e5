using System.Text.Json;

namespace Pelbenia.Core.Install;

/// <summary>The ledger of what the launcher art cache currently shows for each logo.</summary>
/// <remarks>
/// One small JSON file beside the pictures it describes.  It carries a format number, and there
/// is one format - so a file with an older or missing number is a build whose art cannot be
/// said from its own contents, and is rebuilt in full.
/// </remarks>
public sealed class LauncherArtIndex
{
    /// <summary>
    /// Raise this together with the writer in Set; Open treats any lower number as a cache to wipe.
    /// </summary>
    public const int Format = 1;

    readonly Dictionary<string, string> _shown;

    LauncherArtIndex(string directory, Dictionary<string, string> shown, bool usable)
    {
        Directory = directory;
        _shown = shown;
        Usable = usable;
    }

    public string Directory { get; }

    public string IndexFile => Path.Combine(Directory, "art.json");

    /// <summary>False when the ledger said a format this build does not write: the cache is
    /// kept as is, every lookup misses, and saves are refused - so this build tops up nothing
    /// and overwrites nothing it cannot account for.</summary>
    public bool Usable { get; }

    /// <summary>Reads the ledger; missing is empty, from another format is unusable.</summary>
    public static LauncherArtIndex Open(string directory)
    {
        var file = Path.Combine(directory, "art.json");
        var format = -1;
        var shown = new Dictionary<string, string>();

        try
        {
            if (File.Exists(file))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;

                // A file with no readable format number counts as format 0 and is rebuilt, not
                // trusted.
                format = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("format", out var formatProperty) && formatProperty.TryGetInt32(out var number) ? number : 0;

                // A newer format is left on disk untouched and comes back as unusable, so an older
                // build never deletes it.
                if (format > Format)
                {
                    return new LauncherArtIndex(directory, shown, usable: false);
                }

                if (format == Format && root.TryGetProperty("shown", out var entries) && entries.ValueKind == JsonValueKind.Object)
                {
                    foreach (var entry in entries.EnumerateObject())
                    {
                        if (entry.Value.ValueKind == JsonValueKind.String && entry.Value.GetString() is { Length: > 0 } name)
                        {
                            shown[entry.Name] = name;
                        }
                    }
                }
            }
            else if (System.IO.Directory.Exists(directory) && System.IO.Directory.EnumerateFiles(directory, "*.png").Any())
            {
                // Pictures with no ledger: written before the ledger existed, so they are
                // not known to be this version's output.
                format = 0;
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed ledger is treated like a pre-ledger cache and wiped.
            format = 0;
        }

        // Format -1 means there is neither a ledger nor any pictures: a fresh, empty cache with
        // nothing to delete.
        if (format is >= 0 and < Format)
        {
            shown.Clear();
            Rebuild(directory);
        }

        return new LauncherArtIndex(directory, shown, usable: true);
    }

    /// <summary>The name showing for a logo, if any.</summary>
    public string? Get(string key) => _shown.GetValueOrDefault(key);

    /// <summary>Records what now shows for a logo.</summary>
    public void Set(string key, string name)
    {
        if (!Usable)
        {
            return;
        }

        _shown[key] = name;

        // The whole ledger is rewritten on every Set; keys are ordinal-sorted so the file is the
        // same for the same contents.
        System.IO.Directory.CreateDirectory(this.Directory);

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", Format);
            writer.WriteStartObject("shown");

            foreach (var (logo, folder) in _shown.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            {
                writer.WriteString(logo, folder);
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        File.WriteAllBytes(this.IndexFile, stream.ToArray());
    }

    static void Rebuild(string directory)
    {
        if (!System.IO.Directory.Exists(directory))
        {
            return;
        }

        // The ledger goes with what it accounts for, so a format this build did not write
        // is not left sitting in the cache looking like current output.
        foreach (var file in System.IO.Directory.EnumerateFiles(directory, "*.png").Append(Path.Combine(directory, "art.json")))
        {
            try
            {
                // Files that cannot be deleted are left where they are; the wipe carries on with
                // the rest.
                File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
