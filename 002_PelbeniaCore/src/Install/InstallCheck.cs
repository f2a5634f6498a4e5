using Pelbenia.Core.Game;

namespace Pelbenia.Core.Install;

/// <summary>A file present in an install folder: its path plus where its bytes can be found on disk.</summary>
/// <remarks>
/// Separate from <see cref="FileCheck"/>: the comparison report also carries
/// missing files, which never have a source to read.
/// </remarks>
/// <param name="Path">Forward-slash path relative to the install root.</param>
/// <param name="Size">The file's size in bytes.</param>
/// <param name="SourcePath">Absolute path the bytes can be read from.</param>
/// <param name="Class">Whether this is a data file or an ini file.</param>
public sealed record PresentFile(string Path, long Size, string SourcePath, InstallFileClass Class);

/// <summary>
/// A folder that may or may not be an install, compared with the known releases.
/// </summary>
/// <remarks>
/// Only the data files of an install are compared with a release, by size.
/// Its ini files are listed in <see cref="PresentFiles"/> but never compared.
///
/// <para>
/// <see cref="Run"/> compares against <see cref="ReleaseManifest.Known"/>
/// unless other manifests are given.
/// </para>
/// </remarks>
public sealed class InstallCheck
{
    /// <summary>Fraction of a release's data files an install must present to be named after it.</summary>
    public const double MatchThreshold = 0.9;

    /// <summary>Every data file of the folder and of the closest release, with its status.</summary>
    public IReadOnlyList<FileCheck> Files { get; private set; } = Array.Empty<FileCheck>();

    /// <summary>The readable files behind <see cref="Files"/>, plus the folder's ini files.</summary>
    public IReadOnlyList<PresentFile> PresentFiles { get; private set; } = Array.Empty<PresentFile>();

    /// <summary>Files recognised by <see cref="KnownPatches"/>.</summary>
    public IReadOnlyList<RecognisedPatch> Patches { get; private set; } = Array.Empty<RecognisedPatch>();

    private InstallCheck(string path, GameKind? game)
    {
        Path = path;
        Game = game;
    }

    /// <summary>Normalized absolute path that was examined.</summary>
    public string Path { get; }

    /// <summary>The game the folder contains, or null.</summary>
    public GameKind? Game { get; }

    /// <summary>Whether the folder contains a game at all.</summary>
    public bool IsGame => Game is not null;

    /// <summary>
    /// The closest release when at least <see cref="MatchThreshold"/> of its
    /// data files match, or null.
    /// </summary>
    public ReleaseManifest? Release { get; private set; }

    /// <summary>
    /// The nearest release by match fraction, or null when no known release is
    /// for this game. Set whenever <see cref="Release"/> is, and on folders
    /// that match nothing — the difference between "nearly 1.83" and "nothing
    /// we know" is the whole point.
    /// </summary>
    public ReleaseManifest? Closest { get; private set; }

    /// <summary>
    /// Fraction of <see cref="Closest"/>'s data files the folder presents
    /// with the same size. Zero when there is no manifest to compare against.
    /// </summary>
    public double Score { get; private set; }

    /// <summary>Files present with a different size than the release's.</summary>
    public IEnumerable<FileCheck> Differing => Files.Where(f => f.Status == FileStatus.Differs);

    /// <summary>Files the release has and the folder does not.</summary>
    public IEnumerable<FileCheck> Missing => Files.Where(f => f.Status == FileStatus.Missing);

    /// <summary>Data files present that the closest release does not have.</summary>
    public IEnumerable<FileCheck> Extras => Files.Where(f => f.Status == FileStatus.Extra);

    /// <summary>
    /// Whether the folder is a known release: a release was trusted and every
    /// one of its files matches; extra files are tolerated. False when no
    /// release matches at all — which includes a folder with nothing
    /// recognisable in it.
    /// </summary>
    public bool LooksVanilla => Release != null && Files.All(f => f.Status is FileStatus.Match or FileStatus.Extra);

    /// <summary>
    /// Filter for <see cref="InstallFiles.Hash(string, System.Func{string,bool}?)"/>
    /// that leaves out the data files this release does not account for,
    /// while keeping every other file and anything the release does recognise.
    /// </summary>
    public Func<string, bool>? VanillaFilter() =>
        Release is { } release ? VanillaFilter(release) : null;

    /// <summary>
    /// The same filter for callers that have done their own comparison.
    /// </summary>
    public static Func<string, bool> VanillaFilter(ReleaseManifest release)
        => path => InstallFiles.Classify(path) != InstallFileClass.Data || release.Find(path) != null;

    /// <summary>
    /// Examines a folder and decides what it is.
    /// </summary>
    /// <param name="folder">Folder that may or may not be a game install.</param>
    /// <param name="releases">
    /// Manifests to compare against, defaulting to
    /// <see cref="ReleaseManifest.Known"/>.
    /// </param>
    public static InstallCheck Run(string folder, IEnumerable<ReleaseManifest>? releases = null)
    {
        string full = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(folder));
        // The path is normalised and its trailing separator is removed before detection. This way
        // the same folder given in different forms produces the same Path.
        InstallCheck check = new(full, InstallDetector.IdentifyGame(full));

        // A folder that does not identify as either game has no release to be
        // checked against, and comparing it to one — as long as a single
        // release file matched, a real possibility rather than an edge case —
        // would report a match.
        if (check.Game is not { } game)
            return check;

        // One probe pass, not three.
        List<(string Path, long Size, string Source)> data = [];
        List<PresentFile> inis = [];
        foreach ((string path, long size, string source) in InstallFiles.Enumerate(full))
        {
            switch (InstallFiles.Classify(path))
            {
                case InstallFileClass.Data:
                    data.Add((path, size, source));
                    break;
                case InstallFileClass.Ini:
                    inis.Add(new PresentFile(path, size, source, InstallFileClass.Ini));
                    break;
            }
        }

        // Paths are looked up without regard to case. If two paths differ only in case, the one
        // enumerated later overwrites the earlier one.
        Dictionary<string, (string Path, long Size, string Source)> present =
            new(StringComparer.OrdinalIgnoreCase);
        foreach ((string path, long size, string source) in data)
            present[path] = (path, size, source);

        // The release the largest fraction of whose data files the install
        // presents with the same size.
        ReleaseManifest? closest = null;
        // Starts below every possible score, so the first eligible release is always taken, even
        // one where no file matches. With the strict comparison further down, a tie keeps the
        // release that came first in the candidates.
        double closestScore = -1;

        IEnumerable<ReleaseManifest> candidates = releases ?? ReleaseManifest.Known;
        foreach (ReleaseManifest release in candidates)
        {
            // Releases for the other game are skipped, and so are empty manifests, which would
            // otherwise divide by zero.
            if (release.Game != game || release.Files.Count == 0)
                continue;

            int matched = 0;
            foreach (ManifestFile f in release.Files)
                if (present.TryGetValue(f.Path, out var p) && p.Size == f.Size)
                    matched++;

            // Files.Count is known to be non-zero here, because empty manifests are skipped above.
            // For example, 45 of 50 files matching gives 0.9, which meets MatchThreshold exactly.
            double score = (double)matched / release.Files.Count;
            if (score > closestScore)
            {
                closest = release;
                closestScore = score;
            }
        }

        List<FileCheck> files = [];

        // With no release to compare against every data file is reported as
        // extra.
        List<PresentFile> details = [];

        // This happens only when no candidate release is for this game or all of them are empty.
        // Closest stays null and Score stays zero.
        if (closest is null)
        {
            foreach ((string path, long size, string source) in data)
            {
                files.Add(new FileCheck(path, FileStatus.Extra, null, size));
                details.Add(new PresentFile(path, size, source, InstallFileClass.Data));
            }
        }
        else
        {
            // The threshold applies to the whole comparison, not to this list:
            // one decision, one definition of trust.
            bool trusted = closestScore >= MatchThreshold;

            foreach (ManifestFile f in closest.Files)
            {
                if (present.TryGetValue(f.Path, out var p))
                {
                    // A present file is recorded under its on-disk path, not the manifest's. Its
                    // expected size is kept either way, so Differs reports both sizes.
                    files.Add(new FileCheck(p.Path, p.Size == f.Size ? FileStatus.Match : FileStatus.Differs, f.Size, p.Size));
                    details.Add(new PresentFile(p.Path, p.Size, p.Source, InstallFileClass.Data));
                }
                else
                {
                    // A missing file has no PresentFile because it has no bytes to read.
                    files.Add(new FileCheck(f.Path, FileStatus.Missing, f.Size, null));
                }
            }

            foreach ((string path, long size, string source) in data)
            {
                // Find decides whether a file is extra. It should agree with the case-insensitive
                // lookup above, or the same file could end up listed both as a match and as an
                // extra.
                if (closest.Find(path) != null)
                    continue;

                files.Add(new FileCheck(path, FileStatus.Extra, null, size));

                // Extra files are only listed for reading when the closest
                // release is not trusted.
                if (!trusted)
                    details.Add(new PresentFile(path, size, source, InstallFileClass.Data));
            }

            // Closest and Score are set even when the release is not trusted. This lets callers
            // report a near miss, while Release stays null.
            check.Release = trusted ? closest : null;
            check.Closest = closest;
            check.Score = closestScore;
        }

        // The ini files are always listed, whatever the release.
        details.AddRange(inis);

        // Patches are looked up for every identified game, whether or not a release was found.
        check.Patches = KnownPatches.Find(full, game);
        check.Files = files;
        check.PresentFiles = details;
        return check;
    }
}
