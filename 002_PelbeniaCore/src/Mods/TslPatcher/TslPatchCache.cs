using System.Diagnostics;
using System.Globalization;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// Builds the output of a mod's TSLPatcherData folder, records what each build ran against, and keeps the
/// builds current. A build is re-applied only when its source, its earlier mods, the installation or the
/// merged Feats and Powers change, and only by someone holding the folder exclusively.
/// </summary>
public static class TslPatchCache
{
    /// <summary>Whether this mod ships TSLPatcher data that Pelbenia runs instead of copying its files.</summary>
    public static bool IsManaged(string modFolder)
    {
        string? source = PathUtil.ResolveCaseInsensitive(modFolder, "tslpatcher");
        return source is not null && Directory.Exists(source) && TslPatchRun.IsPatchData(source);
    }

    /// <summary>
    /// The folder its build reads from.
    /// </summary>
    public static string SourceOf(string modFolder) => PathUtil.ResolveCaseInsensitive(modFolder, "tslpatcher") ?? Path.Combine(modFolder, "tslpatcher");

    /// <summary>
    /// Why this mod's last build failed. Null when it has no build or the build didn't fail.
    /// </summary>
    public static string FailureOf(string modFolder) => !IsManaged(modFolder) ? null : TslPatchBuild.Read(modFolder)?.Failure;

    /// <summary>
    /// What makes the install part of a build's inputs: its game, its root path, the release it's mirrored
    /// as, and whether its override folder is included.
    /// </summary>
    public static string InstallFingerprint(GameInstall install, string? release, bool includeOverride) =>
        string.Join('|', install.Game, Path.GetFullPath(install.RootPath).TrimEnd('\\', '/').ToLowerInvariant(),
            release ?? "as-is", includeOverride ? "override" : "no-override");

    /// <summary>
    /// The mods whose builds aren't current - the ones <see cref="EnsureCurrent"/> would rebuild.
    /// A mod that was never built counts as pending.
    /// </summary>
    public static IReadOnlyList<string> Pending(IReadOnlyList<Mod> mods,
        string installFingerprint, GameInstall? install = null, TslTableMerge merge = null)
    {
        using TslTableMerge? own = merge is null && install is not null ? TslTableMerge.For(install, mods) : null;
        return Pending(mods, new Inputs(installFingerprint, merge ?? own), install is null ? null : new InPlace(install));
    }

    private static List<string> Pending(IReadOnlyList<Mod> mods, Inputs inputs, InPlace inPlace)
    {
        List<Mod> kept = [];
        List<string> pending = [];
        foreach (Mod mod in mods)
        {
            // A mod without patch data is kept as it is; a recognised patch that's left out isn't counted.
            if (!IsManaged(mod.Folder)) { kept.Add(mod); continue; }
            // A recognised patch that's left out, for example because it's already in the install,
            // is neither kept nor counted as pending.
            if (inPlace is not null && LeftOut(mod, inPlace) is not null) continue;
            // Once something earlier is pending, what comes after it would be built against different inputs,
            // so it counts as pending too.
            if (mod.HasTslOptions)
            {
                List<TslBasisMod> earlier = inputs.Basis(kept);
                List<string> built = [];
                foreach (ModSubmod option in mod.ActiveSubmods)
                {
                    string id = $"{mod.Id}/{option.Id}";
                    // An option with a bundled dialog.tlk doesn't depend on the builds before it:
                    // its build record has no EarlierMods, so an earlier pending build doesn't
                    // make it pending.
                    if (pending.Count > 0 && option.BundledTlk is null)
                    {
                        pending.Add(id);
                    }
                    else if (MissingNeed(mod, option, built) is null)
                    {
                        (TslPatchBuild? current, TslPatchBuild wanted) = inputs.For(mod, option, id, earlier);
                        if (current is not null && inputs.Stands(current, wanted, mod.OptionFolder(option.Id)))
                        {
                            // A build that is current but failed is neither pending nor kept, the
                            // same as EnsureCurrent leaving it out.
                            if (current.Failure is null) { built.Add(option.Id); earlier.Add(inputs.Layer(mod, option)); }
                        }
                        else
                        {
                            pending.Add(id);
                        }
                    }
                }
                // Only options that stand without a failure join the basis, so later mods are
                // compared against what would actually be applied.
                if (built.Count > 0) kept.Add(mod with { ChosenSubmods = built });
            }
            else if (pending.Count > 0) pending.Add(mod.Id);
            else
            {
                (TslPatchBuild? current, TslPatchBuild wanted) = inputs.For(mod.Folder, SourceOf(mod.Folder), null, mod.Id, inputs.Basis(kept));
                if (current is not null && inputs.Stands(current, wanted, mod.Folder))
                {
                    if (current.Failure is null) kept.Add(mod);
                }
                else pending.Add(mod.Id);
            }
        }
        return pending;
    }

    // One build: a whole mod, or one of its options.
    private sealed record BuildTarget(
        string LogId,
        string ModId,
        string ModTitle,
        string Folder,
        string Source,
        string Option,
        bool Manifest)
    {
        public string BundledTlk { get; init; }
    }

    private enum Claimed { Build, Current, Held, Lost }

    /// <summary>
    /// Brings the mods' TSLPatcher builds up to date and returns the mods to apply. A build runs only when
    /// something it ran against has changed, and only while this process holds the mod's folder exclusively;
    /// a folder another Pelbenia holds is applied from its last build, or left out when it has none.
    /// </summary>
    public static TslCacheResult EnsureCurrent(GameInstall install, IReadOnlyList<Mod> mods,
        string installFingerprint,
        Action<string>? log = null, Action<TslBuildProgress>? progress = null,
        TslTableMerge merge = null, TslCacheLocks locks = null)
    {
        locks ??= TslCacheLocks.Default;
        using ModFolderLocks? own = locks.Hold is null ? new() : null;
        ModFolderLocks hold = locks.Hold ?? own;
        using TslTableMerge? ownMerge = merge is null
            ? TslTableMerge.For(install, mods, log) : null;
        Inputs inputs = new(installFingerprint, merge ?? ownMerge);
        InPlace inPlace = new(install);
        // The pending count is only worked out when progress is reported, because it reads and
        // hashes every source once more.
        int total = progress is null ? 0 : Pending(mods, inputs, inPlace).Count;
        List<Mod> kept = [];
        Dictionary<string, string> broken = new(StringComparer.Ordinal);
        List<string> rebuilt = [];
        // Builds that came out with different numbers than their previous build, by build id.
        Dictionary<string, IReadOnlyList<string>> moved = new(StringComparer.Ordinal);
        // Builds another running Pelbenia holds: applied from the existing folder as-is, never rebuilt.
        List<string> held = [];
        TslCacheResult Out(bool stopped) => new(kept, broken, rebuilt) { Moved = moved, Held = held, Stopped = stopped };

        bool Settle(Mod mod)
        {
            if (hold.Holds(mod.Folder)) return true;
            ModFolderLock? shared = ModFolderLock.Shared(mod.Folder, locks.BuildWait, () =>
            {
                log?.Invoke($"mod {mod.Id}: waiting for another Pelbenia to finish building its TSLPatcher output");
                locks.Waiting?.Invoke(mod.Title);
            });
            if (shared is null)
            {
                broken[mod.Id] = "Another Pelbenia was still applying it.";
                log?.Invoke($"mod {mod.Id}: left out: another Pelbenia was still building its TSLPatcher output after {locks.BuildWait.TotalSeconds:0} s");
                return false;
            }
            hold.Keep(shared);
            return true;
        }

        (Claimed Claim, ModFolderLock? BuildLock) Claim(Mod mod, Func<bool> currentNow)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // The shared lock this process keeps on the folder is let go first, because a
                // shared lock of its own would keep the exclusive claim from ever succeeding.
                hold.Release(mod.Folder);
                ModFolderLock? exclusive = ModFolderLock.TryExclusive(mod.Folder);
                if (exclusive is not null)
                {
                    // A rebuild another Pelbenia finished while this one waited gets to stand rather than
                    // being rebuilt again.
                    if (attempt == 0 || !currentNow()) return (Claimed.Build, exclusive);
                    exclusive.Dispose();
                    return Settle(mod) ? (Claimed.Current, null) : (Claimed.Lost, null);
                }
                // A shared lock taken at once means someone else holds the folder without building
                // it. The folder is kept shared and the caller gets Held.
                ModFolderLock? state = ModFolderLock.TryShared(mod.Folder);
                if (state is not null) { hold.Keep(state); return (Claimed.Held, null); }
                // The run waits for the other builder to finish. If it never lets go of the
                // folder, the mod is lost for this run.
                if (!Settle(mod)) return (Claimed.Lost, null);
                if (currentNow()) return (Claimed.Current, null);
            }
            return (Claimed.Held, null);
        }

        bool Drop(Mod mod, ModFolderLock build) { build.Dispose(); return Settle(mod); }

        bool LeaveToOthers(string id, string folder, string why)
        {
            if (TslPatchBuild.IsWhole(folder))
            {
                log?.Invoke($"mod {id}: not rebuilt ({why}): another Pelbenia is using it; this run uses its last build (close the other to rebuild)");
                return true;
            }
            broken[id] = "Another Pelbenia is using it, so it couldn't be updated.";
            log?.Invoke($"mod {id}: left out: its TSLPatcher output needs rebuilding ({why}) while another Pelbenia is using it, and has no whole build");
            return false;
        }

        // Returns whether the run worked.
        bool Rebuild(string id, string title, string folder, string option, string modTitle, TslPatchBuild wanted, TslPatchBuild built,
            IReadOnlyDictionary<string, string> fallbackTokens, IReadOnlyList<string> earlier, bool manifest, Mod mod, string bundledTlk = null)
        {
            Action<string> onStep = null;
            if (log is not null) log($"mod {id}: building its {(bundledTlk is null ? "TSLPatcher output" : "dialog.tlk fixes")} ({Why(built, wanted)})"
                + (inputs.HashSeconds.TryGetValue(id, out double hashSeconds) ? string.Create(CultureInfo.InvariantCulture, $"; its source hashed in {hashSeconds:0.0} s") : ""));
            int number = rebuilt.Count + 1;
            // The estimated total can fall short when folders change during the run. It is raised
            // so that "n of total" never shows n above total.
            total = Math.Max(total, number);
            // The total is copied so the step callback keeps reporting the total as it stood when
            // this build started.
            int shownTotal = total;
            progress?.Invoke(new TslBuildProgress(id, title, number, shownTotal, -1));
            if (progress is not null) onStep = step => progress(new TslBuildProgress(id, title, number, shownTotal, IndexOf(step)));
            BuildTarget target = new(id, mod.Id, modTitle, folder, SourceOf(mod.Folder), option, manifest) { BundledTlk = bundledTlk };
            (string broke, var movedAs) = Build(install, target, wanted, built, fallbackTokens, earlier,
                log, onStep, inputs.Merge);
            if (broke is not null) { broken[id] = broke; log?.Invoke(bundledTlk is null ? $"mod {id}: left out: its TSLPatcher run failed: {broke}" : $"mod {id}: left out: {broke}"); }
            if (movedAs.Count > 0) moved[id] = movedAs;
            // The output listing and fingerprint cached for this folder were read before the
            // rebuild, so they are dropped to make later mods see the new files.
            inputs.Forget(folder);
            rebuilt.Add(id);
            return broke is null;
        }

        // Folds a mod's options, claiming the folder only once one of them needs building. False when the
        // run has to stop because another Pelbenia holds it.
        bool ApplyOptions(Mod mod)
        {
            ModFolderLock? buildLock = null;
            bool heldHere = false;
            bool lost = false;
            try
            {
                return FoldOptions(mod, () =>
                {
                    if (buildLock is not null) return true;
                    if (heldHere || lost) return false;
                    (Claimed claim, ModFolderLock? claimed) = Claim(mod, () => false);
                    if (claim == Claimed.Build)
                    {
                        buildLock = claimed;
                        return true;
                    }
                    // Held and Lost are recorded once, so later options don't try again to claim a
                    // folder the first attempt already failed on.
                    heldHere = claim != Claimed.Lost;
                    lost = claim == Claimed.Lost;
                    if (heldHere) held.Add(mod.Id);
                    return false;
                }, () => heldHere, () => lost);
            }
            finally
            {
                if (buildLock is not null)
                {
                    buildLock.Dispose();
                    // Dropping the exclusive lock leaves the folder unprotected. If a shared lock
                    // can't be taken back, the options folded into kept are withdrawn, since
                    // another Pelbenia could change them underneath.
                    if (kept.Any(m => m.Id == mod.Id) && !Settle(mod)) kept.RemoveAll(m => m.Id == mod.Id);
                }
            }
        }

        bool FoldOptions(Mod mod, Func<bool> canBuild, Func<bool> isHeld, Func<bool> isLost)
        {
            TslPatchBuild? build = TslPatchBuild.Read(mod.Folder);
            List<TslBasisMod> earlier = inputs.Basis(kept);
            List<string> optionFolders = kept.SelectMany(m => m.ContentFolders).ToList();
            List<string> built = [];
            List<string> failures = [];
            SortedDictionary<string, string> tokens = new(StringComparer.Ordinal);
            foreach (ModSubmod option in mod.ActiveSubmods)
            {
                string id = $"{mod.Id}/{option.Id}";
                string folder = mod.OptionFolder(option.Id);
                string why = MissingNeed(mod, option, built);
                if (why is not null)
                {
                    broken[id] = why;
                    log?.Invoke($"mod {id}: left out: {why}");
                    // The stale output of an option that can no longer run is cleared only when
                    // the folder may be written to. canBuild may claim the folder exclusively as a
                    // side effect.
                    if (Directory.Exists(folder) && canBuild())
                    {
                        if (TryClear(folder) is { } clearError)
                        {
                            log?.Invoke($"mod {id}: its old files couldn't all be removed: {clearError}");
                        }
                    }
                }
                else
                {
                    (TslPatchBuild current, TslPatchBuild wanted) = inputs.For(mod, option, id, earlier);
                    if (current is not null && inputs.Stands(current, wanted, folder))
                    {
                        if ((why = current.Failure) is not null)
                        { broken[id] = why; log?.Invoke(option.BundledTlk is null ? $"mod {id}: left out: its TSLPatcher run failed: {why}" : $"mod {id}: left out: {why}"); }
                    }
                    else if (!canBuild())
                    {
                        if (isLost())
                        {
                            broken[id] = why = "Another Pelbenia was still applying it.";
                        }
                        else
                        {
                            // With StopWhenHeld set, the whole run stops here instead of going on
                            // with a stale build. The caller sees that as a false return.
                            if (locks.StopWhenHeld) { log?.Invoke($"mod {id}: not rebuilt ({Why(current, wanted)}): another Pelbenia is using it"); return false; }
                            if (!LeaveToOthers(id, folder, Why(current, wanted))) why = broken[id];
                        }
                    }
                    else
                    {
                        // Tokens saved in the mod's combined record under "option:" are handed to
                        // the option without the prefix. For "a:" plus "x" the key becomes "x". A
                        // rebuild can then report numbers that moved even when the option's own
                        // record was lost.
                        Dictionary<string, string> fallback = build?.Tokens
                            .Where(t => t.Key.StartsWith(option.Id + ":", StringComparison.Ordinal))
                            .ToDictionary(t => t.Key[(option.Id.Length + 1)..], t => t.Value, StringComparer.Ordinal);
                        if (!Rebuild(id, $"{mod.Title}: {option.Title}", folder, option.TslNamespace, mod.Title, wanted, current,
                            fallback, optionFolders, manifest: false, mod: mod, bundledTlk: option.BundledTlk))
                            why = broken[id];
                    }
                }
                if (why is not null)
                {
                    failures.Add(option.Title + ": " + why);
                    continue;
                }
                built.Add(option.Id);
                earlier.Add(inputs.Layer(mod, option));
                optionFolders.Add(folder);
                // The combined record prefixes each option's tokens with the option's id, so
                // options that share token names don't overwrite each other.
                foreach ((string key, string value) in TslPatchBuild.Read(folder)?.Tokens
                    ?? new SortedDictionary<string, string>()) tokens[$"{option.Id}:{key}"] = value;
            }
            TslPatchBuild combined = new()
            {
                Failure = failures.Count > 0 ? string.Join('\n', failures) : null,
                Tokens = tokens,
            };
            // Not rewritten when nothing's changed.
            if (build is null || build.Failure != combined.Failure || !build.Tokens.SequenceEqual(combined.Tokens))
            {
                // The shared record is only written by whoever holds the folder exclusively, so it
                // is never written into a folder another Pelbenia is using.
                if (!isHeld() && canBuild()) File.WriteAllText(Path.Combine(mod.Folder, "tslpatcher-build.json"), combined.ToJson());
            }
            if (built.Count > 0)
            {
                kept.Add(mod with { ChosenSubmods = built });
            }
            else
            {
                log?.Invoke($"mod {mod.Id}: left out: none of its options could be applied");
                // With no option kept, nothing from this folder is applied, so its shared lock is
                // let go.
                hold.Release(mod.Folder);
            }
            return true;
        }

        foreach (Mod mod in mods)
        {
            if (!IsManaged(mod.Folder)) { kept.Add(mod); continue; }
            string why = LeftOut(mod, inPlace);
            if (why is not null) { broken[mod.Id] = why; log?.Invoke($"mod {mod.Id}: left out: {why}"); continue; }
            // A shared lock is taken before any build record is read, so another Pelbenia can't
            // rewrite the folder while it is being compared.
            if (!Settle(mod)) continue;
            if (mod.HasTslOptions)
            {
                if (ApplyOptions(mod)) continue;
                return Out(true);
            }
            (TslPatchBuild? built, TslPatchBuild wanted) = inputs.For(mod.Folder, SourceOf(mod.Folder), null, mod.Id, inputs.Basis(kept));
            if (built is null || !inputs.Stands(built, wanted, mod.Folder))
            {
                (Claimed claim, ModFolderLock? buildLock) = Claim(mod, () =>
                {
                    // The cached folder fingerprint was read before the wait, so it is forgotten
                    // to compare against what the other Pelbenia wrote.
                    inputs.Forget(mod.Folder);
                    (built, wanted) = inputs.For(mod.Folder, SourceOf(mod.Folder), null, mod.Id, inputs.Basis(kept));
                    return built is not null && inputs.Stands(built, wanted, mod.Folder);
                });
                if (claim == Claimed.Lost) continue;
                if (claim == Claimed.Held)
                {
                    held.Add(mod.Id);
                    if (locks.StopWhenHeld) { log?.Invoke($"mod {mod.Id}: not rebuilt ({Why(built, wanted)}): another Pelbenia is using it"); return Out(true); }
                    if (LeaveToOthers(mod.Id, mod.Folder, Why(built, wanted)))
                    {
                        kept.Add(mod);
                        continue;
                    }
                    hold.Release(mod.Folder);
                    continue;
                }
                if (buildLock is not null)
                {
                    bool worked = Rebuild(mod.Id, mod.Title, mod.Folder, null, mod.Title, wanted, built, null,
                        kept.SelectMany(m => m.ContentFolders).ToList(), true, mod);
                    // The non-short-circuit & makes sure the exclusive lock is always dropped and
                    // the shared lock taken back, even when the build failed.
                    if (Drop(mod, buildLock) & worked)
                    {
                        kept.Add(mod);
                        continue;
                    }
                    hold.Release(mod.Folder);
                    continue;
                }
            }
            // Reached when the build stood from the start or another Pelbenia finished it during
            // Claim, so built is not null here.
            why = built.Failure;
            if (why is not null)
            {
                broken[mod.Id] = why;
                log?.Invoke($"mod {mod.Id}: left out: its TSLPatcher run failed: {why}");
                hold.Release(mod.Folder);
            }
            else kept.Add(mod);
        }
        return Out(false);
    }

    /// <summary>
    /// The first option need that nothing earlier provides - the reason an option can't run at all.
    /// Null when each need is folded.
    /// </summary>
    private static string? MissingNeed(Mod mod, ModSubmod option, IReadOnlyCollection<string> built)
    {
        foreach (string need in ModSubmods.Needs(mod, option.Id))
        {
            if (built.Contains(need)) continue;
            string title = mod.FindSubmod(need)?.Title ?? need;
            return mod.ActiveSubmods.Any(s => s.Id == need)
                ? $"Needs {title}, which couldn't be applied."
                : $"Needs {title}, which isn't on.";
        }
        return null;
    }
    private static int IndexOf(string step)
    {
        // A step name that isn't listed gives -1, the same value used before the first step.
        for (int i = 0; i < TslPatchRun.Steps.Count; i++) if (TslPatchRun.Steps[i] == step) return i;
        return -1;
    }

    // The recognised patches found in an install, looked up once.
    private sealed class InPlace(GameInstall install)
    {
        private IReadOnlyList<string> _ids;
        /// <summary>
        /// The install is searched for known patches at most once per pass, and only when a
        /// recognised patch asks for it.
        /// </summary>
        public IReadOnlyList<string> Ids => _ids ??= KnownPatches.Find(install.RootPath, install.Game).Select(p => p.Id).ToList();
    }

    /// <summary>
    /// Why a recognised patch is left out here, or null when Pelbenia applies it.
    /// </summary>
    private static string LeftOut(Mod mod, InPlace inPlace) => KnownPatches.ManagedIds.Contains(mod.Id)
        ? Strings.InEnglish(() => KnownPatches.LeftOutReason(mod.Id, inPlace.Ids))
        : null;

    /// <summary>
    /// Runs one build into its folder and records it. Returns the failure, if any, and the tokens that came
    /// out with different numbers than the previous build.
    /// </summary>
    private static (string broke, IReadOnlyList<string> movedAs) Build(GameInstall install, BuildTarget target, TslPatchBuild wanted, TslPatchBuild previous,
        IReadOnlyDictionary<string, string>? fallbackTokens, IReadOnlyList<string> earlier, Action<string>? log,
        Action<string>? onStep, TslTableMerge merge = null)
    {
        Stopwatch clock = Stopwatch.StartNew();
        List<string> steps = [];
        string stepName = "clearing";
        double stepStart = 0;
        // Closes the running step at a milestone and starts the next.
        void Reading(string next)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Each step's time is logged with invariant formatting, for example "clearing 0.4".
            steps.Add($"{stepName} {(now - stepStart).ToString("0.0", CultureInfo.InvariantCulture)}");
            stepName = next;
            stepStart = now;
            if (next.Length > 0) onStep?.Invoke(next);
        }
        // The numbers the last build resolved, or the fallback where it had none: kept on a failure and
        // compared against the new build.
        SortedDictionary<string, string> persisted = previous?.Tokens is { Count: > 0 } prior ? prior : new(
            (fallbackTokens ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => p.Value), StringComparer.Ordinal);
        string logId = target.LogId, folder = target.Folder, source = target.Source;
        // The folder is cleared before building, so no file from an older build survives into the
        // new output.
        string cleared = TryClear(folder);
        if (cleared is not null)
        {
            string reason = $"Its old files couldn't be removed (one may be open in another program): {cleared}";
            // A folder that couldn't be cleared still holds old files. Its record carries no
            // inputs, so it is never taken as current.
            WriteUnvouched(folder, reason, persisted);
            log?.Invoke($"mod {logId}: TSLPatcher output not built: {reason}");
            return (reason, []);
        }
        try
        {
            if (target.BundledTlk is not null)
            {
                onStep?.Invoke(TslPatchRun.Steps[0]);
                TlkOverlay overlay = TslBundledTlk.Build(install, target.BundledTlk);
                Directory.CreateDirectory(folder);
                if (overlay.Replaced.Count > 0)
                    File.WriteAllText(Path.Combine(folder, "dialog.tlk.json"), overlay.ToJson(), new UTF8Encoding(false));
                // The bundled dialog.tlk build writes only the wanted record plus its output
                // listing. It never runs the patcher, so it has no tokens or earlier mods.
                File.WriteAllText(Path.Combine(folder, "tslpatcher-build.json"), (wanted with { Output = PelbeniaModOutput.OutputOf(folder) }).ToJson());
                log?.Invoke(string.Create(CultureInfo.InvariantCulture, $"mod {logId}: dialog.tlk fixes built in {clock.Elapsed.TotalSeconds:0.0} s ({overlay.Replaced.Count} strings replaced)"));
                return (null, []);
            }
            List<TlkOverlay> tlkLayers = [];
            // Every earlier content folder that has a dialog.tlk.json is passed on as a layer, in
            // order, so this build sees the strings they changed.
            foreach (string id in earlier)
            {
                string existing = PathUtil.ResolveCaseInsensitive(id, "dialog.tlk.json");
                if (existing is not null && File.Exists(existing)) tlkLayers.Add(TlkOverlay.Parse(File.ReadAllText(existing)));
            }
            TslPatchOptions options = new(target.ModId, tlkLayers)
            {
                InstallFingerprint = wanted.InstallFingerprint,
                EarlierMods = wanted.EarlierMods,
                SourceHash = wanted.SourceHash,
                OnStep = Reading,
                TableMerge = wanted.TableMerge is null ? null : merge,
                // An option's build keeps its own token namespace.
                Namespace = target.Option,
            };
            TslPatchReport report = TslPatchRun.Apply(install.WithMods(earlier), source, new PelbeniaModOutput(folder, target.ModId, target.ModTitle, target.Manifest), options);
            // The source hash and fingerprint come from the wanted inputs, not the report, so the
            // next pass can match the record against the source as it was hashed.
            File.WriteAllText(Path.Combine(folder, "tslpatcher-build.json"), (report.Build with { SourceHash = wanted.SourceHash, SourceFingerprint = wanted.SourceFingerprint, Output = PelbeniaModOutput.OutputOf(folder) }).ToJson());
            // Closes the last step.
            Reading("");
            log?.Invoke(string.Create(CultureInfo.InvariantCulture, $"mod {logId}: TSLPatcher output built in {clock.Elapsed.TotalSeconds:0.0} s ({report.Files.Count} files, {report.Warnings.Count} warnings, {report.Errors.Count} errors; seconds: {string.Join(", ", steps)})"));
            foreach (string error in report.Errors.Take(20)) log?.Invoke($"mod {logId}: TSLPatcher: error: {error}");
            // Only the first twenty errors are printed; the rest are in the record.
            if (report.Errors.Count > 20) log?.Invoke($"mod {logId}: TSLPatcher: {report.Errors.Count - 20} more errors in tslpatcher.json");
            // Only tokens that are in both builds with different values count. Tokens that are new
            // or were dropped aren't reported as renumbered.
            List<string> renumbered = persisted
                .Where(t => report.Build.Tokens.TryGetValue(t.Key, out string? now) && now != t.Value)
                .Select(t => $"{t.Key} {t.Value} -> {report.Build.Tokens[t.Key]}")
                .ToList();
            if (renumbered.Count > 0) log?.Invoke($"mod {logId}: warning: rebuilt with different numbers: {string.Join(", ", renumbered)} (a save made before may hold the old ones)");
            return (null, renumbered);
        }
        catch (Exception ex) when (ex is TslPatchException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // On a failure the record keeps the wanted inputs, so an unchanged source isn't
            // rebuilt over and over. It only does so when the folder was actually cleared;
            // otherwise an unvouched record is written.
            if (TryClear(folder) is null)
            {
                try { Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "tslpatcher-build.json"), (wanted with { Failure = ex.Message, Tokens = persisted }).ToJson()); }
                catch (Exception writeError) when (writeError is IOException or UnauthorizedAccessException) { }
            }
            else WriteUnvouched(folder, ex.Message, persisted);
            log?.Invoke($"mod {logId}: TSLPatcher run failed after {clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s");
            return (ex.Message, []);
        }
    }

    /// <summary>Clears a build's folder, reporting a failure to the caller instead of throwing - a file
    /// still opened elsewhere is possible, and the caller's rebuild is what would retry.</summary>
    private static string TryClear(string folder)
    {
        // Clearing never throws for a file that is locked or access denied; the message is
        // returned for the caller to report.
        try { PelbeniaModOutput.ClearCache(folder); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
    }

    /// <summary>
    /// Records a failed build in its folder without vouching for any output, so nothing reads it as current.
    /// </summary>
    private static void WriteUnvouched(string folder, string reason,
        SortedDictionary<string, string> tokens)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // This record has no inputs, so comparing it with any wanted build always finds it
            // stale.
            File.WriteAllText(Path.Combine(folder, "tslpatcher-build.json"), new TslPatchBuild { Failure = reason, Tokens = tokens }.ToJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The first difference found, in this order, is the reason given. Inputs that are all the same
    /// mean the output listing or the record format no longer matched.
    /// </summary>
    private static string Why(TslPatchBuild built, TslPatchBuild wanted) => built is null ? "first build"
        : built.SameInputs(wanted) ? (built.Output is not null ? "its output is missing files" : "its build record is from an older Pelbenia")
        : built.PatcherFormat != wanted.PatcherFormat ? "Pelbenia's patcher changed"
        : built.SourceHash != wanted.SourceHash ? "its source changed"
        : built.InstallFingerprint != wanted.InstallFingerprint ? "the installation changed"
        : built.TableMerge != wanted.TableMerge ? (wanted.TableMerge == null ? "the Feats and Powers merge is off"
            : built.TableMerge == null ? "the Feats and Powers merge is on" : "the Feats and Powers merge changed")
        : "the mods before it changed";

    // What one pass has already fingerprinted, hashed and merged, so nothing is read twice within it.
    private sealed class Inputs(string installFingerprint, TslTableMerge? merge)
    {
        private readonly Dictionary<string, string> _fingerprints = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _hashes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string?> _merges = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, double> HashSeconds = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _outputs = new(StringComparer.OrdinalIgnoreCase);

        public TslTableMerge? Merge => merge;

        private string? MergeOf(string source, string? option)
        {
            if (merge is null) return null;
            // The key is the source together with the option, because each option reads a
            // different set of 2DA tables.
            string key = source + "|" + option;
            if (!_merges.TryGetValue(key, out string? fingerprint))
                _merges[key] = fingerprint = merge.FingerprintFor(TslPatchRun.TwoDATables(source, option));
            return fingerprint;
        }

        public void Forget(string folder)
        {
            _fingerprints.Remove(folder);
            _outputs.Remove(folder);
        }

        public bool Stands(TslPatchBuild built, TslPatchBuild wanted, string folder) =>
            built.Stands(wanted, () =>
            {
                if (!_outputs.TryGetValue(folder, out string? output)) _outputs[folder] = output = PelbeniaModOutput.OutputOf(folder);
                return output;
            });

        private string FingerprintOf(string folder)
        {
            if (!_fingerprints.TryGetValue(folder, out string? fingerprint)) _fingerprints[folder] = fingerprint = TslPatchBuild.FolderFingerprint(folder);
            return fingerprint;
        }

        public List<TslBasisMod> Basis(IReadOnlyList<Mod> earlier)
        {
            List<TslBasisMod> basis = [];
            foreach (Mod m in earlier)
            {
                // A mod with options contributes one entry per active option, the same way Layer
                // adds them while folding, so Pending and EnsureCurrent build the same basis.
                if (m.HasTslOptions) basis.AddRange(m.ActiveSubmods.Select(s => Layer(m, s)));
                else basis.Add(new TslBasisMod(m.Id, m.Version, FingerprintOf(m.Folder)));
            }
            return basis;
        }

        public TslBasisMod Layer(Mod mod, ModSubmod option) =>
            new($"{mod.Id}/{option.Id}", mod.Version, FingerprintOf(mod.OptionFolder(option.Id)));

        public (TslPatchBuild? built, TslPatchBuild wanted) For(string folder, string source, string? option, string id, IReadOnlyList<TslBasisMod> earlier)
        {
            TslPatchBuild? built = TslPatchBuild.Read(folder);
            string fingerprint = TslPatchBuild.FolderFingerprint(source);
            // Hashes are cached per source and option for the whole pass, because the same source
            // is compared several times during a run.
            string key = source + "|" + option;
            if (!_hashes.TryGetValue(key, out string? hash))
            {
                // When the folder fingerprint still matches the one recorded, the stored hash is
                // reused and the expensive full hash is skipped. An empty stored hash forces a
                // fresh one.
                if (built is not null && built.SourceFingerprint == fingerprint && built.SourceHash.Length > 0)
                {
                    hash = built.SourceHash;
                }
                else
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    hash = TslPatchBuild.SourceHashOf(source, option);
                    HashSeconds[id] = clock.Elapsed.TotalSeconds;
                }
                _hashes[key] = hash;
            }
            return (built, new TslPatchBuild
            {
                SourceHash = hash,
                SourceFingerprint = fingerprint,
                InstallFingerprint = installFingerprint,
                EarlierMods = [.. earlier],
                TableMerge = MergeOf(source, option),
            });
        }

        public (TslPatchBuild? built, TslPatchBuild wanted) For(Mod mod, ModSubmod option, string id, IReadOnlyList<TslBasisMod> earlier)
        {
            string folder = mod.OptionFolder(option.Id);
            string? tlk = option.BundledTlk;
            if (tlk is null) return For(folder, SourceOf(mod.Folder), option.TslNamespace, id, earlier);
            TslPatchBuild? built = TslPatchBuild.Read(folder);
            // For a bundled dialog.tlk the fingerprint covers the folder that contains the file,
            // and the hash is cached by the file's path.
            string fingerprint = TslPatchBuild.FolderFingerprint(Path.GetDirectoryName(tlk));
            if (!_hashes.TryGetValue(tlk, out string? hash))
            {
                if (built is not null && built.SourceFingerprint == fingerprint && built.SourceHash.Length > 0)
                {
                    hash = built.SourceHash;
                }
                else
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    hash = TslBundledTlk.HashOf(tlk);
                    HashSeconds[id] = clock.Elapsed.TotalSeconds;
                }
                _hashes[tlk] = hash;
            }
            return (built, new TslPatchBuild { SourceHash = hash, SourceFingerprint = fingerprint, InstallFingerprint = installFingerprint });
        }
    }
}
