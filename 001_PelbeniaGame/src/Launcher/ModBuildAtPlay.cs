using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.TslPatcher;
using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// Builds the mods' TSLPatcher cache for a play, off the calling thread, and hands its progress
/// to whoever polls it. The build takes the cache locks (<see cref="TslCacheLocks"/>) and steps
/// aside when another build already holds them.
/// </summary>
public sealed class ModBuildAtPlay
{
    readonly object _gate = new();
    TslBuildProgress _latest;
    long _version;

    /// <summary>True while the build waits on a lock another build holds.</summary>
    public volatile bool Waiting;

    ModBuildAtPlay(GameInstall install, IReadOnlyList<Mod> mods, string fingerprint)
    {
        Install = install;
        Mods = mods;
        Fingerprint = fingerprint;
    }

    public GameInstall Install { get; }
    public IReadOnlyList<Mod> Mods { get; }
    public string Fingerprint { get; }

    /// <summary>
    /// The mods the run uses (<see cref="ModCatalog.ForRun"/>), the install carrying its
    /// TSLPatcher folder (<see cref="GameInstall.WithTslInstall"/>) and the install's
    /// fingerprint. Null when none of the mods is one TSLPatcher builds.
    /// </summary>
    public static ModBuildAtPlay For(GameSourceRecord record, ModCatalog catalog, IEnumerable<GameSourceRecord> records, string tslPath = null, WorkshopLibrary workshop = null)
    {
        // the saved record for the same folder, if there is one
        var current = records.FirstOrDefault(r => r.Game == record.Game && GameSources.SameFolder(r.Path, record.Path)) ?? record;
        // the run's selection reading the Workshop folders as they are now
        catalog = catalog.WithWorkshop(record.Game, workshop?.ScanCurrent().Installed);
        var mods = catalog.ForRun(current.Mods);
        // Returns null when no mod lives in a TSLPatcher-managed folder, meaning there is nothing
        // to build.
        if (!mods.Any(m => TslPatchCache.IsManaged(m.Folder))) return null;

        var install = GameInstall.Open(record.Path, record.Game).WithTslInstall(tslPath);
        return new ModBuildAtPlay(install, mods, TslPatchCache.InstallFingerprint(install, record.ReleaseId, includeOverride: false));
    }

    /// <summary>
    /// Brings the cache up to date on a worker thread; a build already holding the locks stops this one.
    /// </summary>
    public Task<TslCacheResult> RunAsync(Action<string> log)
    {
        Waiting = false;
        // StopWhenHeld makes a concurrent build end this one instead of queueing; the Waiting
        // callback only raises the flag.
        var locks = new TslCacheLocks { StopWhenHeld = true, Waiting = _ => this.Waiting = true };
        return Task.Run(() => TslPatchCache.EnsureCurrent(Install, Mods, Fingerprint, log, Report, null, locks));
    }

    void Report(TslBuildProgress progress)
    {
        // Any progress report means the lock was obtained, so the waiting flag is cleared before
        // publishing.
        Waiting = false;
        lock (_gate)
        {
            _latest = progress;
            // The version counter, not the progress value, marks news, so an identical progress
            // reported twice still counts as new.
            _version++;
        }
    }

    /// <summary>
    /// The latest progress; true only when it is newer than <paramref name="seen"/>, which is moved on.
    /// </summary>
    public bool TryTake(ref long seen, out TslBuildProgress progress)
    {
        lock (_gate)
        {
            progress = _latest;
            // Progress is always set even when false is returned, so a caller can read the last
            // value anyway.
            if (_version == seen) return false;
            seen = _version;
            return true;
        }
    }

    /// <summary>
    /// A mod's title for an id, or "mod: submod" for an id of the form mod/submod.
    /// </summary>
    public string TitleOf(string id)
    {
        var slash = id.IndexOf('/');
        // Only the first slash splits, so "a/b/c" gives mod "a" and submod "b/c".
        var modId = slash < 0 ? id : id.Substring(0, slash);
        var mod = Mods.FirstOrDefault(m => m.Id == modId);
        var title = mod?.Title is { Length: > 0 } named ? named : modId;
        if (slash < 0) return title;
        var submodId = id.Substring(slash + 1);
        return title + ": " + (mod?.FindSubmod(submodId)?.Title ?? submodId);
    }

    /// <summary>The text for a step of the TSLPatcher run.</summary>
    public static string StepText(int step)
    {
        // A step outside the list, including -1 before the run starts, shows the starting text.
        if (step < 0 || step >= TslPatchRun.Steps.Count) return Strings.T("launcher.task.starting_check");
        return Strings.T(TslPatchRun.Steps[step] switch
        {
            "dialog.tlk" => "launcher.build.talk_table",
            "InstallList" => "launcher.build.copying",
            "TLKList" => "launcher.build.strings",
            "2DAList" => "launcher.build.tables",
            "GFFList" => "launcher.build.game_files",
            "CompileList" => "launcher.build.scripts",
            "SSFList" => "launcher.build.sound_sets",
            _ => "launcher.build.writing",
        });
    }
}
