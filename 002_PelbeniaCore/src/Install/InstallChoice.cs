using System.Threading;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Updates;

namespace Pelbenia.Core.Install;

/// <summary>
/// What the Welcome screen says about a chosen folder: its check, verification, findings and the
/// record written for it.
/// </summary>
public sealed record InstallChoiceResult
{
    public required bool Ok { get; init; }

    /// <summary>
    /// Set when <see cref="Ok"/> is false. Localized.
    /// </summary>
    public string? Error => Ok ? null : Strings.T("launcher.install.not_a_game_short");

    public required InstallCheck Check { get; init; }
    public VerifyResult? Verify { get; init; }

    /// <summary>
    /// The findings, each closed over its count until read.
    /// </summary>
    internal IReadOnlyList<Func<string>> FindingLines { get; init; } = Array.Empty<Func<string>>();

    /// <summary>
    /// The repair sentence next to the findings, closed over the source.
    /// </summary>
    internal Func<string>? HintLine { get; init; }

    /// <summary>
    /// The findings under the Welcome pick, rendered when read.
    /// </summary>
    public IReadOnlyList<string> Findings => FindingLines.Select(line => line()).ToList();

    /// <summary>
    /// The findings and the repair sentence joined by line breaks.
    /// </summary>
    public string? Warning => FindingLines.Count == 0 ? null :
        string.Join("\n", HintLine is { } hint ? [.. Findings, hint()] : Findings);

    /// <summary>
    /// The patches the folder presents, for the Welcome screen's mod recommendations.
    /// </summary>
    internal IReadOnlyList<string> PatchIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The card's patches that the record's mod settings already carry.
    /// </summary>
    public IReadOnlyList<string> Duplicates => Record is { } record ? KnownPatches.Duplicates(PatchIds, record.Mods) : [];

    /// <summary>
    /// The card as it was written.
    /// </summary>
    public GameSourceRecord? Record { get; init; }
}

public static class InstallChoice
{
    /// <summary>The warning line, shared with the mods screen's Install Monitor.</summary>
    public static string UnrecognisedWarning => InstallStatus.UnrecognisedSummary;

    /// <summary>
    /// <see cref="Prepare"/> off the calling thread.
    /// </summary>
    public static Task<InstallChoiceResult> PrepareAsync(
        string folder, InstallSource sourceKind, LauncherPaths paths,
        IProgress<VerifyProgress>? progress = null, CancellationToken cancel = default,
        IEnumerable<ReleaseManifest>? releases = null) =>
        Task.Run(() => Prepare(folder, sourceKind, paths, progress, cancel, releases), cancel);

    /// <summary>
    /// Cancellation goes to verification and fingerprinting. If the token fires after those steps,
    /// the record is still written.
    /// </summary>
    public static InstallChoiceResult Prepare(
        string folder, InstallSource sourceKind, LauncherPaths paths,
        IProgress<VerifyProgress>? progress, CancellationToken cancel,
        IEnumerable<ReleaseManifest>? releases = null)
    {
        // Every later step needs a recognised game. When there is none, the result comes back
        // without verifying and without writing any record.
        var check = InstallCheck.Run(folder, releases);
        if (check.Game is not { } game)
            return new InstallChoiceResult { Ok = false, Check = check };

        var cachePath = paths.HashCache(game, check.Path);
        VerifyResult? verify = null;
        var findings = new List<Func<string>>();
        Func<string>? hint = null;
        // The Func wrappers delay localisation until the lines are read. This lets a language
        // switch after preparing change their text.
        var patchLines = InstallStatus.Of(check).PatchIds
            .Select(id => new Func<string>(() => KnownPatches.FoundLine(id))).ToList();
        InstallFingerprint fingerprint;

        // An unrecognised release is not hashed against any manifest. The fingerprint is built
        // with no differing files and no hash cache, and the unrecognised warning always leads the
        // findings.
        if (check.Release is null)
        {
            fingerprint = InstallFingerprint.Of(check, Array.Empty<string>(), null, cancel);
            findings.Add(() => UnrecognisedWarning);
            findings.AddRange(patchLines);
        }
        else
        {
            // The cache is disposed before the record is written. Both verifying and
            // fingerprinting read the same open cache.
            using (var hashes = FileHashCache.Open(cachePath))
            {
                verify = InstallVerifier.Verify(check, hashes, progress, cancel);
                fingerprint = InstallFingerprint.Of(check, verify.Differing, hashes, cancel);
            }
            // Findings and the repair hint appear only when the fingerprint sees a difference. A
            // clean verified install shows neither.
            if (fingerprint.Count > 0)
            {
                // Added files are counted together with changed ones, matching
                // InstallStatus.Modified. For example, 2 differing and 1 added with 4 missing
                // gives (3, 4).
                var changedOrAdded = verify.Differing.Count + fingerprint.Added;
                var missing = verify.Missing.Count;
                findings.Add(() => InstallStatus.Modified(changedOrAdded, missing));
                findings.AddRange(patchLines);
                hint = () => InstallStatus.PlayedAsItIs + " " + InstallStatus.RepairHint(sourceKind, game);
            }
        }

        // The source list is read here, before the new record is chosen, so the earlier record's
        // mods can still be found.
        var records = paths.Sources();
        // The new record keeps the mod selection of an earlier record for the same folder.
        var record = new GameSourceRecord
        {
            Game = game,
            Path = check.Path,
            SourceKind = sourceKind,
            ReleaseId = check.Release?.Id,
            Verified = verify?.Verified ?? false,
            Differing = verify?.Differing ?? Array.Empty<string>(),
            Missing = verify?.Missing ?? Array.Empty<string>(),
            Added = check.Release is null ? 0 : fingerprint.Added,
            Fingerprint = fingerprint,
            Mods = records.List().FirstOrDefault(r => r.Game == game && GameSources.SameFolder(r.Path, check.Path))?.Mods
                ?? new ModSettings(),
            HashCachePath = check.Release is null ? null : cachePath,
            Date = DateTimeOffset.Now,
            PelbeniaVersion = PelbeniaVersion.Current,
        };
        // Choosing the record writes it as the active source. This happens even when findings
        // report a modified install.
        records.Choose(record);

        return new InstallChoiceResult
        {
            Ok = true,
            Check = check,
            Verify = verify,
            FindingLines = findings,
            HintLine = hint,
            Record = record,
            PatchIds = fingerprint.Patches,
        };
    }
}
