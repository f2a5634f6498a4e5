using System.Linq;
using System.Security.Cryptography;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods.TslPatcher;
using StrRef = Pelbenia.Core.Localization.GameStrRef;

namespace Pelbenia.Core.Mods.Recommended;

/// <summary>
/// Static catalogue of built-in recommended mods, with helpers that place a copy by its content
/// hash and judge its status against the game folder and the mod catalogue.
/// </summary>
public static class RecommendedMods
{
    /// <summary>The file recording what a hand-installed copy came from.</summary>
    public const string SourceRecordName = "source.json";

    /// <summary>The built-in mods for one game, in catalogue order.</summary>
    public static IReadOnlyList<RecommendedMod> For(GameKind game) => BuiltIn.Where(m => m.Game == game).ToList();

    public static RecommendedMod? ById(string id) => BuiltIn.FirstOrDefault(m => m.Id == id);

    /// <summary>The release a tree hash belongs to, or <see langword="null"/> when it is not one we know.</summary>
    public static RecommendedRelease? ReleaseOf(RecommendedMod mod, string treeHash) =>
        mod.Releases.LastOrDefault(r => r.TreeHash == treeHash);

    /// <summary>
    /// Record, next to an installed copy, what it is.
    /// </summary>
    /// <param name="modFolder">The folder the configuration copied the content into.</param>
    /// <param name="treeHash">The content hash of the patch data it was built from.</param>
    /// <param name="release">The release it matched, or <see langword="null"/> for one we cannot name.</param>
    internal static void WriteSourceRecord(string modFolder, string treeHash, RecommendedRelease? release)
    {
        var record = new Dictionary<string, string>
        {
            ["treeHash"] = treeHash,
        };
        // An unknown build leaves the release key out entirely; readers take its absence to mean
        // the build matched no known release.
        if (release is not null)
        {
            record["release"] = release.Version;
        }

        // Overwrites any earlier record in the folder, so the record always describes the last
        // install.
        File.WriteAllText(Path.Combine(modFolder, SourceRecordName),
            System.Text.Json.JsonSerializer.Serialize(record));
    }

    /// <summary>The content hash and release a folder's record names, or nothing when there is no record.</summary>
    /// <param name="modFolder">A mod folder in the game's <c>Pelbenia/Mods</c>.</param>
    public static (string TreeHash, string? Release)? ReadSourceRecord(string modFolder)
    {
        // Malformed JSON, a locked file or a denied read all count as having no record, so the
        // caller never sees an exception from a bad record file.
        try
        {
            var path = Path.Combine(modFolder, SourceRecordName);
            if (!File.Exists(path))
            {
                return null;
            }

            var record = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(path));
            // A record without a tree hash is treated as no record, even when it names a release.
            return record is not null && record.TryGetValue("treeHash", out var hash)
                ? (hash, record.GetValueOrDefault("release"))
                : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records which release the installed patch data belongs to, and returns the caption the entry should carry.
    /// </summary>
    internal static string? RecogniseOnInstall(string id, string patchData, string contentFolder, string? captionVersion)
    {
        // A mod not in the catalogue writes no record and keeps the caption it was given.
        var mod = ById(id);
        if (mod is null)
        {
            return captionVersion;
        }

        // The hash is taken over the patch data, not the content folder the record is written
        // into.
        var treeHash = TreeHashOf(patchData);
        var release = ReleaseOf(mod, treeHash);
        WriteSourceRecord(contentFolder, treeHash, release);
        // A matched release's version overrides the caption; otherwise the caption passed in
        // stands, which may be null.
        return release?.Version ?? captionVersion;
    }

    public static RecommendedModRow Row(RecommendedMod mod, string gameFolder, ModSettings settings, ModCatalog catalog)
    {
        var status = Status(mod, gameFolder, settings, catalog);
        // Matches by entry id here, while Status matches by the parsed mod's id, so an entry whose
        // metadata failed to load still shows up as the row's managed entry.
        var managed = catalog.Entries.FirstOrDefault(e => !e.Shipped && e.Id == mod.Id);
        // Why the mod is left out, judged by the patches found in the game folder.
        string? leftOut =
            managed is not null && Directory.Exists(gameFolder)
                ? Pelbenia.Core.Install.KnownPatches.LeftOutReason(
                    mod.Id,
                    Pelbenia.Core.Install.KnownPatches.Find(gameFolder, mod.Game).Select(p => p.Id))
                : null;
        // A source record that names no release: a build none of the known releases match.
        bool unmanaged = managed is not null && ReadSourceRecord(managed.Folder) is { Release: null };
        // Off whenever there is no managed entry, whatever the settings hold.
        return new RecommendedModRow(mod, status, managed, managed is not null && ModChoices.IsOn(settings, managed), unmanaged, leftOut);
    }

    /// <summary>
    /// Loads the catalogue from disk on every call; the overload taking a catalogue avoids that.
    /// </summary>
    public static RecommendedModStatus Status(
        RecommendedMod mod,
        GameInstall install,
        ModSettings settings,
        string modsDirectory) =>
        Status(mod, install.RootPath, settings, ModCatalog.Load(null, modsDirectory, mod.Game));

    public static RecommendedModStatus Status(RecommendedMod mod, string gameFolder, ModSettings settings, ModCatalog catalog)
    {
        // A copy in the game folder settles it before the catalogue is consulted.
        bool? handInstalled = InGameFolder(mod, gameFolder);
        // A copy in the game folder wins even when a managed copy also exists.
        if (handInstalled is not null)
        {
            return handInstalled.Value ? RecommendedModStatus.InGameFolder : RecommendedModStatus.InGameFolderOlder;
        }
        // Shipped entries never stand for the recommended mod.
        var managed = catalog.Entries.FirstOrDefault(e => !e.Shipped && e.Mod?.Id == mod.Id);
        var installed = managed?.Mod;
        if (installed is null)
        {
            return RecommendedModStatus.NotInstalled;
        }

        // An outdated managed copy reports UpdateAvailable whether or not it is switched on.
        return IsOlder(installed.Version, mod.Version)
            ? RecommendedModStatus.UpdateAvailable
            : ModChoices.IsOn(settings, managed) ? RecommendedModStatus.InstalledOn : RecommendedModStatus.InstalledOff;
    }

    /// <summary>
    /// Whether <paramref name="mod"/> sits in <paramref name="gameFolder"/>, and whether that copy is of the
    /// current release or an older one.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> when the mod's patch is not found in the folder. <see langword="true"/> when every
    /// current mark holds; <see langword="false"/> otherwise, which is an older copy.
    /// </returns>
    public static bool? InGameFolder(RecommendedMod mod, string gameFolder)
    {
        var patch = mod.KnownPatchId;
        // The game folder counts only when the mod's known patch is detected there; without a
        // patch id the mod is never reported as hand-installed.
        if (patch is null || !Directory.Exists(gameFolder) || !Pelbenia.Core.Install.KnownPatches.Find(gameFolder, mod.Game).Any(p => p.Id == patch))
        {
            return null;
        }

        // All of them, not Any: a copy with a resource missing is not a current copy, and a release with no
        // marks never stands for a copy on disk.
        return mod.CurrentMarks.Count > 0 && mod.CurrentMarks.All(m => Holds(gameFolder, m));
    }

    /// <summary>Whether the game folder carries the mark's evidence: the file and the resource inside.</summary>
    private static bool Holds(string gameFolder, RecommendedMark mark)
    {
        // Resolved without regard to case, so a mark still matches when the file's case on disk
        // differs from the mark's.
        var path = Pelbenia.Core.IO.PathUtil.ResolveCaseInsensitive(gameFolder, mark.File);
        if (path is null || !File.Exists(path))
        {
            return false;
        }

        // A mark with no resource needs only the file itself.
        if (mark.Resource is null)
        {
            return true;
        }

        try
        {
            using var erf = Pelbenia.Core.Formats.Erf.ErfFile.Open(path);
            var id = new Pelbenia.Core.Resources.ResourceId(
                Path.GetFileNameWithoutExtension(mark.Resource),
                Pelbenia.Core.Resources.ResourceTypes.FromExtension(Path.GetExtension(mark.Resource)));
            return erf.Contains(id);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable or corrupt archive counts as the mark failing, which makes the copy an
            // older one instead of raising an error.
            return false;
        }
    }

    /// <summary>Numeric and dotted, missing parts as zero: <c>1.8</c> is <c>1.8.0.0</c>, and <c>1.10.0</c> is not older than <c>1.3.6</c>.</summary>
    public static bool IsOlder(string installed, string pinned)
    {
        var a = Parts(installed);
        var b = Parts(pinned);
        // An unparseable installed version counts as older than any parseable pin, and never older
        // than another unparseable one.
        if (a.Count == 0)
        {
            return b.Count > 0;
        }

        // Missing parts are compared as zero: 1.10 against 1.10.1 compares 0 with 1 at the third
        // part, so 1.10 is older.
        for (var i = 0; i < Math.Max(a.Count, b.Count); i++)
        {
            var x = i < a.Count ? a[i] : 0;
            var y = i < b.Count ? b[i] : 0;
            if (x != y)
            {
                // Compared as numbers, not text: 10 > 3, so 1.10.0 is not older than 1.3.6.
                return x < y;
            }
        }

        return false;
    }

    /// <remarks>
    /// Releases lists every build the launcher has to recognise, oldest first; the last one is the release we
    /// default to.
    /// </remarks>
    public static readonly RecommendedMod K1CommunityPatch = new(
        "k1-community-patch",
        GameKind.K1,
        "K1 Community Patch",
        "1.10.1",
        "KOTORCommunityPatches/K1_Community_Patch",
        "4778ae5e2f5facc2bb6449cf7ffa3720e35a5b0f",
        "https://github.com/KOTORCommunityPatches/K1_Community_Patch/archive/4778ae5e2f5facc2bb6449cf7ffa3720e35a5b0f.zip",
        "sha256:1676cdba58179d30aba407777e18a898bf1ec13ddd9756def554dbec6f92dbeb",
        PelbeniaModOutput.Description("k1-community-patch", ""))
    {
        ApproximateBytes = 75_000_000,
        PageUrl = "https://deadlystream.com/files/file/1258-kotor-1-community-patch/",
        Releases =
        [
            new("1.10.0", "sha256:53dc1dc2d7241f8d7ebbe3d2fc8092ebb9b16a6bf65ee697ad60f6ae1bd0c36a", "K1_Community_Patch_v1.10.0.zip (DeadlyStream)"),
            new("1.10.1", "sha256:1676cdba58179d30aba407777e18a898bf1ec13ddd9756def554dbec6f92dbeb", "git checkout of 4778ae5e"),
        ],
        KnownPatchId = "k1cp",
        CurrentMarks = [new RecommendedMark("modules/tar_m09ab.mod", "cp_tar09_govatk.ncs")],
        Translations = new Dictionary<int, string>
        {
            // The game's own language ids.
            [1] = "translation_french",
            [2] = "translation_german",
        },
    };

    public static IReadOnlyList<RecommendedMod> BuiltIn { get; } = [K1CommunityPatch];

    /// <summary>Leading digits of each dotted part: <c>2048-rc1</c> counts as <c>2048</c>.</summary>
    private static List<int> Parts(string version)
    {
        var result = new List<int>();
        // A single leading v is dropped, so v1.2 parses as 1.2.
        foreach (var part in version.Trim().TrimStart('v', 'V').Split('.'))
        {
            var digits = new string(part.TakeWhile(char.IsAsciiDigit).ToArray());
            if (digits.Length == 0 || !int.TryParse(digits, out var n))
            {
                // Parsing stops at the first part with no leading digits, and later parts are
                // ignored: 1.x.3 gives just [1]. Digits too large for an int also stop it.
                break;
            }

            result.Add(n);
        }

        return result;
    }

    /// <summary>
    /// A content hash over every file in a folder, paths relative with forward slashes, so the same build hashes
    /// the same on any machine.
    /// </summary>
    /// <remarks>
    /// Paths are sorted ordinally so the order does not depend on the platform.
    /// </remarks>
    public static string TreeHashOf(string folder)
    {
        // Paths are relative to the folder, so the folder's own name and location do not change
        // the hash.
        var entries = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => (Full: f, Rel: Path.GetRelativePath(folder, f).Replace('\\', '/')))
            .OrderBy(f => f.Rel, StringComparer.Ordinal);
        var lines = new System.Text.StringBuilder();
        foreach (var (full, rel) in entries)
        {
            using var stream = File.OpenRead(full);
            // One line per file, made of the lowercase hex digest, a space, the path and a
            // newline; the hash over the joined lines covers both the contents and the names.
            lines.Append(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant())
                 .Append(' ')
                 .Append(rel)
                 .Append('\n');
        }

        // Lowercase hex with a sha256: prefix, the same form the release hashes use, so a direct
        // string comparison works.
        return $"sha256:{Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(lines.ToString()))).ToLowerInvariant()}";
    }
}
