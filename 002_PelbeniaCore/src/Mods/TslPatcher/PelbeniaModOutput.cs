using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// A mod folder made out of a TSLPatcher mod instead of patching the game in place.
///
/// Patched files go under the folder (what the mod puts into the override folder goes under
/// <c>assets</c>), the TLK changes are kept as an overlay, and <see cref="Finish"/> leaves the report,
/// a build record and, where the folder has none yet, a mod.jsonc.
/// </summary>
public sealed class PelbeniaModOutput : ITslPatchOutput
{
    /// <summary>
    /// File names the folder is judged by; renaming either changes which entries Kept spares and
    /// ClearCache deletes.
    /// </summary>
    public const string ReportName = "tslpatcher.json";
    public const string SourceFolder = "tslpatcher";

    private readonly string _root;
    private readonly string _id;
    private readonly string? _title;
    private readonly bool _manifest;

    /// <summary>
    /// <paramref name="manifest"/> says whether <see cref="Finish"/> writes a mod.jsonc where the folder
    /// has none. The folder must hold nothing but what is kept across runs.
    /// </summary>
    public PelbeniaModOutput(string root, string id, string? title = null, bool manifest = true)
    {
        _manifest = manifest;
        // Refuses a folder holding leftovers of an earlier run, so outputs never mix; only kept
        // entries may be there already.
        if (Directory.Exists(root)
            && Directory.EnumerateFileSystemEntries(root).Any(e => !Kept(e)))
            throw new TslPatchException(
                $"The mod folder {root} holds more than its {SourceFolder}/ source (ClearCache first).");

        _root = root;
        _id = id;
        _title = title;
        Directory.CreateDirectory(root);
    }

    /// <summary>
    /// The source folder is kept whether it is a file or a directory; "bundled" only as a
    /// directory; mod.jsonc and source.json only as files.
    /// </summary>
    private static bool Kept(string entry) =>
        Path.GetFileName(entry).Equals(SourceFolder, StringComparison.OrdinalIgnoreCase)
        || Directory.Exists(entry) && Path.GetFileName(entry).Equals("bundled", StringComparison.OrdinalIgnoreCase)
        || File.Exists(entry) && (Path.GetFileName(entry).Equals("mod.jsonc", StringComparison.OrdinalIgnoreCase)
                                  || Path.GetFileName(entry).Equals("source.json", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Deletes the build record and everything else in the folder that isn't kept across runs.
    /// </summary>
    public static void ClearCache(string root)
    {
        if (!Directory.Exists(root)) return;

        // The build record is deleted first; it is not kept, so the loop below would remove it
        // anyway.
        string? stamp = PathUtil.ResolveCaseInsensitive(root, "tslpatcher-build.json");
        if (stamp != null && File.Exists(stamp)) File.Delete(stamp);

        // ToList takes a snapshot so deleting entries does not disturb the enumeration.
        foreach (string entry in Directory.EnumerateFileSystemEntries(root).ToList())
        {
            if (Kept(entry)) continue;
            if (Directory.Exists(entry)) Directory.Delete(entry, true);
            else File.Delete(entry);
        }
    }

    private string PathOf(string folder, string name)
    {
        // Only the exact lowercase "override" maps to assets; "Override" gets its own folder under
        // the root.
        string destination = folder == "override"
            ? Path.Combine(_root, "assets")
            : Path.Combine(_root, folder);

        string path = Path.Combine(destination, name);
        // Checked before any folder is created, so a name such as "../x" creates nothing outside
        // the root.
        if (!Inside(_root, path))
            throw new TslPatchException($"{folder}/{name} lies outside the mod folder {_root}.");

        Directory.CreateDirectory(destination);

        return path;
    }

    /// <summary>Whether <paramref name="path"/> lies under <paramref name="root"/>.</summary>
    private static bool Inside(string root, string path)
    {
        // A path on another volume comes back rooted, which the last test catches; "..foo" as a
        // name is still allowed.
        string relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));

        return relative != ".."
               && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
               && !Path.IsPathRooted(relative);
    }

    public void WriteFile(string folder, string name, byte[] data, string replaces)
        => File.WriteAllBytes(PathOf(folder, name), data);

    public void CopyFile(string folder, string name, string source, string replaces)
        => File.Copy(source, PathOf(folder, name), true);

    /// <summary>
    /// What this run did to the TLK, written as an overlay in <c>dialog.tlk.json</c> rather than as a
    /// whole .tlk. Nothing is written when nothing changed.
    /// </summary>
    public void WriteTlk(TlkChanges changes, string replaces)
    {
        if (changes.IsEmpty) return;

        // Only the overlay goes to dialog.tlk.json under the root; the replaces argument plays no
        // part in this layout.
        File.WriteAllText(Path.Combine(_root, "dialog.tlk.json"),
            changes.ToOverlay().ToJson(), new UTF8Encoding(false));
    }
    public void Finish(TslPatchReport report)
    {
        File.WriteAllText(Path.Combine(_root, ReportName), report.ToJson(), new UTF8Encoding(false));

        // A mod.jsonc the folder brought with it is left as it is.
        if (_manifest && !File.Exists(Path.Combine(_root, "mod.jsonc")))
        {
            WriteManifest(
                _root, _id, _title ?? report.Title, report.Game, report.Version, report.Source, report.Caption);
        }

        // Written last so its Output count reflects every file written before it; OutputOf skips
        // this file itself.
        File.WriteAllText(Path.Combine(_root, "tslpatcher-build.json"),
            (report.Build with { Output = OutputOf(_root) }).ToJson(), new UTF8Encoding(false));
    }

    /// <summary>How many files and bytes the folder holds, apart from what is kept and the build record.</summary>
    public static string OutputOf(string root)
    {
        long files = 0, bytes = 0;

        if (Directory.Exists(root))
        {
            foreach (FileSystemInfo entry in new DirectoryInfo(root).EnumerateFileSystemInfos())
            {
                // Kept entries and the build record are left out, so a second count of an
                // unchanged folder gives the same figure.
                if (Kept(entry.FullName) || entry.Name.Equals("tslpatcher-build.json", StringComparison.OrdinalIgnoreCase)) continue;

                if (entry is FileInfo file) { files++; bytes += file.Length; }
                else foreach (FileInfo f in ((DirectoryInfo)entry).EnumerateFiles("*", SearchOption.AllDirectories)) { files++; bytes += f.Length; }
            }
        }

        // Invariant culture keeps the number free of grouping, e.g. "3 files, 1024 bytes".
        return string.Create(CultureInfo.InvariantCulture, $"{files} files, {bytes} bytes");
    }

    /// <summary>
    /// A mod.jsonc for the folder: format, id, the game, the version when there is one, the title and
    /// the description <see cref="Description"/> gives.
    /// </summary>
    public static void WriteManifest(string root, string id, string title, GameKind game,
        string version, string source, string? caption)
    {
        MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", 1);
            writer.WriteString("id", id);
            writer.WriteStartArray("game");
            writer.WriteStringValue(game.ToString());
            writer.WriteEndArray();
            // An empty version leaves the key out instead of writing "".
            if (version.Length > 0) writer.WriteString("version", version);
            writer.WriteString("title", title);
            writer.WriteString("description", Description(id, source));
            writer.WriteEndObject();
        }

        File.WriteAllBytes(Path.Combine(root, "mod.jsonc"), stream.ToArray());
    }

    public static string Description(string id, string source) => id switch
    {
        "k1-community-patch" => "This mod is a compilation of various bugfix mods put together with the intention of fixing all the known bugs with the last official patch of KOTOR 1.",
        "k2-community-patch" => "This mod is a compilation of various bugfix mods put together with the intention of fixing all the known bugs with the last official patch of KOTOR 2.",
        "rc-k1cp" => "Restored Content for K1CP is a restoration mod for Kotor 1 which has been developed for use alongside the K1CP mod, with this mod installed you shall experience restored content alongside the bug fixes of the K1CP mod.",
        _ => $"A TSLPatcher mod, applied by Pelbenia. Installed from {source}.",
    };
}
