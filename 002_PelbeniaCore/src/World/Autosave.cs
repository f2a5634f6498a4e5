using System.Diagnostics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The timed autosaves. A module transition reads the destination's modulesave.2da
/// <c>AutoSaveOnEnter</c> cell: "no" never saves, "force" saves unless the last autosave of
/// that save folder is under the guard; otherwise the AutoSave option has to be ticked and
/// ten minutes of played time have to have passed since the last autosave.
///
/// A script may also ask for an autosave; the request stays pending until the world is
/// eligible, then either saves, falls back when no module runs, or is dropped when the party
/// can't autosave. Every answer of the transition gate says why.
/// </summary>
public sealed class Autosave {
    /// <summary>Ten minutes of played time between timed autosaves.</summary>
    public const double IntervalSeconds = 600;

    /// <summary>How long after the last autosave a "force" row still refuses.</summary>
    public const double ForceGuardMs = 60000;

    /// <summary>The modulesave.2da column Decide reads.</summary>
    public const string Column = "autosaveonenter";

    /// <summary>
    /// The created save's info field holding the campaign's LastAutosavePlayedSeconds, the
    /// clock Decide() runs on.
    /// </summary>
    public const string LastAutosaveLabel = "BRLASTAUTOSAVE";

    /// <summary>
    /// The force guard's clock, in milliseconds; only differences between two readings matter, so
    /// any monotonic source works.
    /// </summary>
    readonly Func<double> _clock;
    /// <summary>
    /// Keyed by save folder key with ordinal comparison, so keys differing only in case keep
    /// separate guards.
    /// </summary>
    readonly Dictionary<string, double> _lastAutosave = new(StringComparer.Ordinal);

    public Autosave(Func<double>? clockMs = null) {
        _clock = clockMs ?? DefaultClock;
    }

    /// <summary>
    /// A pending scripted autosave waiting for the world to become eligible.
    /// </summary>
    public bool ScriptPending { get; private set; }

    /// <summary>The campaign's played seconds since its last autosave.</summary>
    public static double ElapsedSeconds(Campaign campaign)
        => campaign.PlayedSeconds - campaign.LastAutosavePlayedSeconds;

    /// <summary>Ten minutes of gameplay since the last autosave.</summary>
    public static bool Due(Campaign campaign)
        => ElapsedSeconds(campaign) >= IntervalSeconds;

    /// <summary>Sets the campaign's last autosave so that <paramref name="seconds"/> have passed since it.</summary>
    public static void SetElapsed(Campaign campaign, double seconds)
        => campaign.LastAutosavePlayedSeconds = (int)Math.Round(campaign.PlayedSeconds - Math.Max(0, seconds));

    /// <summary>
    /// The campaign's LastAutosavePlayedSeconds out of a created save's info, or the newest
    /// intact autosave's played time from the saves folder when that save lacks the label,
    /// or the given played time when neither exists.
    /// </summary>
    public static int LastAutosaveOnLoad(SaveGame save, uint played, TlkFile tlk, GameKind game) {
        // A save that carries the label wins outright; a default of 0 only applies if the field
        // exists but holds no integer.
        if (save.Info.Contains(LastAutosaveLabel))
            return (int)save.Info.GetInteger(LastAutosaveLabel, 0);
        // Trimming the trailing separator first makes GetDirectoryName return the parent saves
        // folder rather than the save folder itself.
        string? saves = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(save.Folder));
        string group = "";
        // An unreadable entry leaves the group empty, and the fallback then searches with an empty
        // key instead of failing the load.
        try {
            group = SaveList.ReadEntry(save.Folder, SaveSource.Pelbenia, tlk, true, game).Group;
        } catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) {
        }
        return saves != null
            ? LastAutosaveFallback(saves, group, played, tlk, game) : ClampPlayed(played);
    }

    /// <summary>
    /// The saves-folder side of <see cref="LastAutosaveOnLoad"/> without the created save.
    /// </summary>
    public static int LastAutosaveFallback(string savesFolder, string key, uint played,
        TlkFile tlk, GameKind game) {
        // With no saves folder, the last autosave is treated as happening at the current played
        // time, so the ten-minute timer restarts from zero.
        if (!Directory.Exists(savesFolder))
            return ClampPlayed(played);
        // The first intact autosave not newer than the loaded played time is taken; a later
        // autosave from another branch of play is skipped.
        foreach (string folder in SaveSlotFolders.Autosaves(savesFolder, key, tlk, game)) {
            SaveEntry entry = SaveList.ReadEntry(folder, SaveSource.Pelbenia, tlk, true, game);
            if (!entry.Corrupt && entry.TimePlayed <= played)
                return ClampPlayed(entry.TimePlayed);
        }
        return ClampPlayed(played);
    }

    /// <summary>
    /// Played time is unsigned; values above int.MaxValue saturate instead of wrapping negative.
    /// </summary>
    static int ClampPlayed(uint played) => (int)Math.Min(played, int.MaxValue);

    /// <summary>
    /// A real autosave landed for <paramref name="key"/>: the force guard's clock starts.
    /// </summary>
    public void Autosaved(string key) {
        // Wall-clock time, not played time: the guard counts real milliseconds within this run
        // only.
        _lastAutosave[key] = _clock();
    }

    /// <summary>
    /// Every written save is reported; one into the autosave slot starts the force guard.
    /// </summary>
    public void SaveWritten(int? slot, string key) {
        // Slot 1 is treated as the autosave slot; writes to any other slot leave the guard
        // untouched.
        if (slot == 1)
            Autosaved(key);
    }

    /// <summary>
    /// Milliseconds since the last autosave of <paramref name="key"/>, null when this run has
    /// none: the force guard's clock.
    /// </summary>
    public double? SinceLastAutosaveMs(string key) =>
        _lastAutosave.TryGetValue(key, out double when) ? _clock() - when : null;

    /// <summary>
    /// Restores the age of the last autosave of <paramref name="key"/>, in seconds.
    /// </summary>
    public void SetLastAutosaveAge(string key, double seconds) =>
        _lastAutosave[key] = _clock() - Math.Max(0, seconds * 1000);

    /// <summary>
    /// One modulesave.2da row's AutoSaveOnEnter: null when the table, the row, or the column is
    /// absent, otherwise the cell.
    /// </summary>
    public static string? EntryValue(TwoDATable? modulesave, string module) {
        if (modulesave == null)
            return null;
        // A negative row index means the module has no row, which reads the same as a missing
        // table.
        int row = modulesave.FindRow(module);
        return row >= 0 ? modulesave.GetString(row, Column) : null;
    }

    /// <summary>
    /// Transition gate: a row's explicit "no" refuses, "force" saves unless the last autosave
    /// is under the guard; otherwise the AutoSave option and the ten-minute timer decide.
    /// Every answer says why.
    /// </summary>
    public static AutosaveOnEnter Decide(TwoDATable? modulesave, string destination,
        bool autoSaveOption, double elapsedSeconds, double? sinceLastAutosaveMs) {
        IFormatProvider c = System.Globalization.CultureInfo.InvariantCulture;
        string? entry = EntryValue(modulesave, destination);

        // "no" is checked before "force" and before the option, so it refuses even with AutoSave
        // ticked and the timer due.
        if (entry != null && entry.Equals("no", StringComparison.OrdinalIgnoreCase))
            return new(false, $"{destination}: no");

        if (entry != null && entry.Equals("force", StringComparison.OrdinalIgnoreCase)) {
            // A null age, meaning no autosave this run, never blocks a force. Example: 45000 ms
            // since the last one refuses, 60000 ms saves.
            if (sinceLastAutosaveMs is { } since && since < ForceGuardMs)
                return new(false, string.Create(c,
                    $"{destination}: force, under {ForceGuardMs / 1000:0} s (the last autosave {since / 1000.0:0} s ago)"));
            return new(true, $"{destination}: force");
        }

        // The reason prefix separates a missing table, a missing row and an empty cell; a row
        // value other than "no" or "force" falls through here unchanged.
        string flag = modulesave == null ? "modulesave.2da missing"
            : entry == null
                ? modulesave.FindRow(destination) < 0
                    ? $"no modulesave.2da row for {destination}"
                    : $"{destination}: no AutoSaveOnEnter value"
                : $"{destination}: {entry}";
        if (!autoSaveOption)
            return new(false, $"{flag}, the AutoSave option off");

        // Example: 599.7 s elapsed refuses and reports 599 s; 600 s or more saves.
        if (elapsedSeconds < IntervalSeconds)
            return new(false, string.Create(c,
                $"{flag}, 10 minutes not passed ({Math.Floor(elapsedSeconds):0} s)"));
        return new(true, string.Create(c, $"{flag}, 10 minutes passed ({Math.Floor(elapsedSeconds):0} s)"));
    }

    /// <summary>Decide against the live world: the modulesave table, the UI's option,
    /// the campaign's elapsed seconds, the last autosave's age.</summary>
    public AutosaveOnEnter DecideOnEnter(GameWorld world, string destination) =>
        Decide(ModuleSaveTable(world.Data), destination, world.Data.Options.Game.AutoSave,
            ElapsedSeconds(world.Campaign),
            SinceLastAutosaveMs(SaveCampaign.ForWorld(world)));

    /// <summary>The modulesave table, or null when it is missing or unreadable.</summary>
    static TwoDATable? ModuleSaveTable(GameData data) {
        // Only malformed table data is absorbed; other exceptions from loading still propagate.
        try {
            return data.TryGet2DA("modulesave");
        } catch (InvalidDataException) {
            return null;
        }
    }

    /// <summary>
    /// A script asked for an autosave: remember the request until the world takes one.
    /// </summary>
    public void RequestScriptAutosave() => ScriptPending = true;

    /// <summary>Drops a waiting scripted request.</summary>
    public void CancelPending() => ScriptPending = false;

    /// <summary>
    /// A pending request at a frame boundary: keep it waiting while the world is not eligible;
    /// otherwise spend it, dropping it when the party can't autosave and falling back when no
    /// module is running.
    /// </summary>
    public ScriptAutosaveOutcome TryRunPending(bool eligible, IEnumerable<CreatureObject> party,
        bool moduleRunning = true) {
        if (!ScriptPending)
            return ScriptAutosaveOutcome.None;
        if (!eligible)
            return ScriptAutosaveOutcome.Waiting;
        // Cleared before the party check, so a dropped request is spent and will not retry on the
        // next frame.
        ScriptPending = false;
        if (!PartyCanAutosave(party))
            return ScriptAutosaveOutcome.Dropped;
        // With no module running the request still counts as spent, but the caller gets Fallback
        // instead of Save.
        return moduleRunning ? ScriptAutosaveOutcome.Save : ScriptAutosaveOutcome.Fallback;
    }

    /// <summary>
    /// Whether any of the first three party members has more than 1 hit point.
    /// </summary>
    public static bool PartyCanAutosave(IEnumerable<CreatureObject> party) =>
        party.Take(3).Any(c => c.HitPointsWithTemporary > 1);

    /// <summary>The timer's status line.</summary>
    public string Describe(Campaign? campaign) => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"autosave clock {(campaign == null ? "no campaign" : $"{ElapsedSeconds(campaign):0} s")} of {IntervalSeconds:0} s played since the last autosave, due {(campaign != null && Due(campaign) ? 1 : 0)}, script request {(ScriptPending ? 1 : 0)}");

    /// <summary>The default clock, in milliseconds.</summary>
    public static Func<double> DefaultClock { get; } =
        () => Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;
}
