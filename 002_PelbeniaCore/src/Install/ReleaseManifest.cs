using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Install;

/// <remarks>
/// The <c>.manifest.gz</c> shipped for a game says what that game's game data should
/// hash to - relative path, size, sha256 of every data file below the game folder.
///
/// Text on the inside, gzip on the outside, one file line per row: <c>path TAB size TAB hex</c>.
/// Paths use '/' and are case-insensitive, the same as everywhere else.
/// </remarks>
public sealed class ReleaseManifest
{
    /// <summary>
    /// First line of every manifest; Parse rejects any stream whose opening line is not exactly
    /// this, so changing it orphans every shipped reference.
    /// </summary>
    private const string Magic = "pelbenia-release-manifest 1";
    private readonly Dictionary<string, ManifestFile> _byPath;

    public ReleaseManifest(GameKind game, string id, string name, InstallSource source, IReadOnlyList<ManifestFile> files)
    {
        Game = game;
        Id = id;
        Name = name;
        Source = source;
        Files = files;
        // Case-insensitive like the paths themselves; a later file with the same path differing
        // only in case replaces the earlier one here, though both stay in Files.
        _byPath = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
            _byPath[f.Path] = f;
    }

    public GameKind Game { get; }
    public string Id { get; }
    public string Name { get; }
    public InstallSource Source { get; }
    public IReadOnlyList<ManifestFile> Files { get; }
    public long TotalBytes => Files.Sum(f => f.Size);

    /// <summary>
    /// Backslashes become '/' so a Windows-style relative path finds the same entry as the stored
    /// form.
    /// </summary>
    public ManifestFile? Find(string relativePath) => _byPath.GetValueOrDefault(relativePath.Replace('\\', '/'));

    // --- The references compiled in ---

    /// <summary>The references built from known Steam and retail installs.</summary>
    public static IReadOnlyList<ReleaseManifest> Known => _known ??= LoadEmbedded();
    /// <summary>
    /// Filled once on first use; two threads racing may each load the resources, and the last
    /// assignment wins.
    /// </summary>
    private static IReadOnlyList<ReleaseManifest>? _known;

    public static ReleaseManifest? KnownById(string id) =>
        Known.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

    private const string ResourcePrefix = "Pelbenia.Core.Install.Releases.";

    private static List<ReleaseManifest> LoadEmbedded()
    {
        // Every embedded .manifest.gz. Adding a release is adding a file.
        var asm = typeof(ReleaseManifest).Assembly;
        var list = new List<ReleaseManifest>();
        // Ordinal order makes Known the same sequence on every run, whatever order the assembly
        // lists its resources in.
        foreach (var name in asm.GetManifestResourceNames().Order(StringComparer.Ordinal))
        {
            // Only resources under the Releases namespace ending in .manifest.gz count; any other
            // embedded file is skipped rather than parsed.
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal) || !name.EndsWith(".manifest.gz", StringComparison.Ordinal))
                continue;
            using var s = asm.GetManifestResourceStream(name)!;
            list.Add(Read(s));
        }
        return list;
    }

    // --- Read / write ---

    public static ReleaseManifest Read(Stream gzipped)
    {
        // leaveOpen keeps the caller's stream alive; whoever passed it in still owns and disposes
        // it.
        using var gz = new GZipStream(gzipped, CompressionMode.Decompress, leaveOpen: true);
        using var text = new StreamReader(gz, Encoding.UTF8);
        return Parse(text);
    }

    public static ReleaseManifest Load(string path)
    {
        using var file = File.OpenRead(path);
        return Read(file);
    }

    public static ReleaseManifest Parse(TextReader reader)
    {
        if (reader.ReadLine() != Magic) throw new InvalidDataException("Not a Pelbenia release manifest.");
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? line;
        // Header lines run until the first empty line or end of input; a manifest with no blank
        // line therefore has no file rows.
        while ((line = reader.ReadLine()) is { Length: > 0 })
        {
            var space = line.IndexOf(' ');
            // A key needs at least one character before the space, so a line starting with a space
            // is rejected too.
            if (space <= 0) throw new InvalidDataException($"Bad manifest header line '{line}'.");
            // Everything after the first space is the value, so a name may itself contain spaces,
            // e.g. "name Steam 1.0.3" gives "Steam 1.0.3".
            header[line[..space]] = line[(space + 1)..];
        }
        // Missing game or source throws from Get before TryParse runs; parsing ignores case, so
        // "tsl" matches the enum as Write emits it.
        if (!Enum.TryParse<GameKind>(Get("game"), true, out var game)) throw new InvalidDataException($"Bad manifest game '{Get("game")}'.");
        if (!Enum.TryParse<InstallSource>(Get("source"), true, out var source)) throw new InvalidDataException($"Bad manifest source '{Get("source")}'.");

        // A local function, so every required key reports which one was absent instead of a null
        // slipping through.
        string Get(string key) => header.GetValueOrDefault(key) ?? throw new InvalidDataException($"Manifest has no '{key}'.");

        var files = new List<ManifestFile>();
        while ((line = reader.ReadLine()) != null)
        {
            // Blank lines between file rows are tolerated, which also absorbs a trailing newline
            // at the end.
            if (line.Length == 0) continue;
            var parts = line.Split('\t');
            // 64 hex characters is 32 bytes, a full SHA-256; FromHexString still throws if any of
            // them isn't hex.
            if (parts.Length != 3 || !long.TryParse(parts[1], out var size) || parts[2].Length != 64)
                throw new InvalidDataException($"Bad manifest file line '{line}'.");
            files.Add(new ManifestFile(parts[0], size, Convert.FromHexString(parts[2])));
        }
        return new ReleaseManifest(game, Get("id"), Get("name"), source, files);
    }

    public void Write(Stream output)
    {
        // leaveOpen lets Save close the file itself; the gzip footer is only written when gz is
        // disposed at the end of this method.
        using var gz = new GZipStream(output, CompressionLevel.SmallestSize, leaveOpen: true);
        // No BOM and '\n' line ends, so the Magic line compares exactly in Parse and output is the
        // same on every platform.
        using var text = new StreamWriter(gz, new UTF8Encoding(false)) { NewLine = "\n" };
        text.WriteLine(Magic);
        text.WriteLine($"game {Game}");
        text.WriteLine($"id {Id}");
        text.WriteLine($"name {Name}");
        text.WriteLine($"source {Source}");
        // The blank line ends the header; without it Parse would read file rows as header lines.
        text.WriteLine();
        foreach (var f in Files)
            text.WriteLine($"{f.Path}\t{f.Size}\t{f.Sha256Hex}");
    }

    public void Save(string path)
    {
        using var file = File.Create(path);
        Write(file);
    }

    // --- Building one from a folder ---

    /// <remarks>How the shipped references get refreshed: point it at the game folder it was built from.</remarks>
    public static ReleaseManifest FromFolder(string root, GameKind game, string id, string name, InstallSource source)
    {
        // Only files classified as Data are hashed; everything else under the folder stays out of
        // the manifest.
        var data = InstallFiles.Enumerate(root).Where(f => InstallFiles.Classify(f.RelativePath) == InstallFileClass.Data).ToArray();
        // Each worker writes only its own index, so no locking is needed and order matches the
        // enumeration, not completion.
        var files = new ManifestFile[data.Length];

        // Eight at a time, not more. Peak traffic is one buffer per thread; an unbounded For
        // makes thread count the only thing limiting it.
        Parallel.For(0, data.Length,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) },
            i =>
            {
                // A 1 MiB buffer per open file, so eight workers hold about 8 MiB of read buffers
                // at peak.
                using var file = new FileStream(data[i].FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
                using var sha = SHA256.Create();
                // Size is the length at open time, taken from the same handle that is hashed.
                files[i] = new ManifestFile(data[i].RelativePath, file.Length, sha.ComputeHash(file));
            });
        return new ReleaseManifest(game, id, name, source, files);
    }
}
