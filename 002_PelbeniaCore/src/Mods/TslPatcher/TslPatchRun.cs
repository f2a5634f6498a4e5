using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.TslPatcher;

/// Runs a TSLPatcher patch data folder's <c>changes.ini</c> against a KOTOR install, handing the
/// files it builds to an output. Whatever part of the file's grammar this version doesn't run is
/// refused before anything is written.
public static partial class TslPatchRun {
    const string NamespacesIni = "namespaces.ini";
    const string ChangesIniName = "changes.ini";

    // A version at the end of a caption, its leading v optional: a trailing `v2.0`.
    [GeneratedRegex(@"\s*v?(\d+(?:\.\d+)+[a-z]?)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex CaptionVersion();

    // A trailing installer word ("Installer", "Setup", "TSLPatcher", …) with the separators and
    // brackets around it.
    [GeneratedRegex(@"[\s\-–—:|,(\[]*\b(?:install(?:er|ation)?|setup|tslpatcher|holopatcher)\b[\s)\]]*$", RegexOptions.IgnoreCase)]
    private static partial Regex CaptionInstallerWord();

    /// A caption with its trailing installer words and separators taken off. Runs to a fixed
    /// point, as installer words can pile up at the end.
    internal static string CleanCaption(string caption) {
        string s = caption.Trim().TrimEnd(CaptionSeparators), was = "";
        // Each pass takes off one trailing word with its separators. "Mod Installer Setup" loses "
        // Setup" on the first pass and " Installer" on the second, then stops when a pass changes
        // nothing.
        while (s != was) {
            was = s;
            s = CaptionInstallerWord().Replace(s, "").TrimEnd(CaptionSeparators);
        }
        return s;
    }

    // A version written with its leading v, not one right after an opening bracket.
    [GeneratedRegex(@"(?<!\[)\bv(\d+(?:\.\d+)+[a-z]?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex CommentVersion();

    /// A version from the ini's leading comments, before its first section: what the author
    /// writes where the installer doesn't print it.
    private static string HeaderVersion(string text) {
        foreach (string line in text.Split('\n')) {
            string trimmed = line.Trim();
            // Only comments above the first section count, so a version mentioned further down,
            // inside a section, is never read.
            if (trimmed.StartsWith('[')) break;
            if (!trimmed.StartsWith(';')) continue;
            // `(?<!\[)` skips a version written right after an opening bracket, such as "[v1.0".
            Match m = CommentVersion().Match(trimmed);
            if (m.Success) return m.Groups[1].Value;
        }
        return "";
    }

    /// The folder holding a TSLPatcher patch data folder: the one that holds `namespaces.ini` or
    /// `changes.ini`, searched case-insensitively through nested folders. Refuses when neither
    /// index is there, or when either is there more than once.
    public static string FindPatchData(string folder) {
        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };

        var namespaces = Directory.EnumerateFiles(folder, NamespacesIni, options).ToList();
        // Two namespaces.ini files anywhere below the folder leave it unclear which patch is
        // meant, so this is refused.
        if (namespaces.Count > 1)
            throw new TslPatchException(() => Strings.N("launcher.tslpatch.several_namespaces", namespaces.Count));
        if (namespaces.Count == 1) {
            string patchData = Path.GetDirectoryName(namespaces[0])!;
            // Every rule-set is resolved here only to have any refusal raised, such as a bad
            // `DataPath` or a missing ini. A broken option then fails when the patch is found, not
            // later when someone picks it.
            foreach (TslNamespace option in Namespaces(patchData))
                Resolve(patchData, option.Key);
            return patchData;
        }

        var inis = Directory.EnumerateFiles(folder, ChangesIniName, options).ToList();
        // changes.ini is searched only when no namespaces.ini was found, and it too must be there
        // exactly once.
        return inis.Count switch {
            0 => throw new TslPatchException(() => Strings.T("launcher.tslpatch.no_changes_ini")),
            1 => Path.GetDirectoryName(inis[0])!,
            _ => throw new TslPatchException(() => Strings.N("launcher.tslpatch.several_changes_ini", inis.Count)),
        };
    }

    /// The namespaces a patch data folder offers (`namespaces.ini`), in the file's own order; empty
    /// when it has none. Refuses a `[Namespaces]` list that is missing or empty, or that points at
    /// a rule-set it doesn't carry, or at one twice.
    public static IReadOnlyList<TslNamespace> Namespaces(string folder) {
        string? path = PathUtil.ResolveCaseInsensitive(folder, NamespacesIni);
        // A folder without namespaces.ini gives an empty list, and callers take that to mean a
        // single changes.ini.
        if (path is null || !File.Exists(path)) return [];

        ChangesIni file;
        try { file = ChangesIni.Read(File.ReadAllBytes(path)); }
        catch (InvalidDataException ex) { throw new TslPatchException(() => Strings.T("launcher.tslpatch.namespaces_unreadable", ex.Message)); }

        var list = file.Section("Namespaces")?.Entries;
        // A namespaces.ini without the section, or with an empty one, is refused rather than
        // treated as having no options.
        if (list is null) throw new TslPatchException(() => Strings.T("launcher.tslpatch.namespaces_no_section"));
        if (list.Count == 0) throw new TslPatchException(() => Strings.T("launcher.tslpatch.namespaces_no_options"));

        var options = new List<TslNamespace>();
        foreach (var (_, key) in list) {
            IniSection section = file.Section(key) ?? throw new TslPatchException(() => Strings.T("launcher.tslpatch.namespaces_option_missing", key));
            // Keys are compared without case, so `Opt` and `OPT` count as the same rule-set listed
            // twice.
            if (options.Any(o => o.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                throw new TslPatchException(() => Strings.T("launcher.tslpatch.namespaces_option_twice", key));
            options.Add(new TslNamespace(
                key,
                section.Get("Name") is { Length: > 0 } name ? name : key,
                section.Get("Description") ?? "",
                section.Get("DataPath") ?? "",
                section.Get("IniName") is { Length: > 0 } ini ? ini : ChangesIniName));
        }
        return options;
    }

    /// The rule-set a patch run reads: a row of `namespaces.ini` (`option`, matched without
    /// case), or the single `changes.ini` when the folder has no rule-sets — an `option` asked
    /// for then is not used.
    ///
    /// A rule-set's data folder and its ini are both checked to hold inside the patch data folder
    /// before anything is read: on the other side, a path-traversing `DataPath` is the difference
    /// between a patch that patches and a read of somebody's home directory.
    public static TslPatchSource Resolve(string folder, string? option = null) {
        IReadOnlyList<TslNamespace> options = Namespaces(folder);
        if (options.Count == 0) {
            string changes = PathUtil.ResolveCaseInsensitive(folder, ChangesIniName)
                ?? throw new TslPatchException(() => Strings.T("launcher.tslpatch.no_changes_ini_in", folder));
            // Without rule-sets, the root and the data folder are the same folder.
            return new TslPatchSource(folder, folder, changes, "");
        }

        TslNamespace chosen;
        if (option is null) {
            // With several rule-sets, one has to be named. With exactly one, it is used when none
            // is named.
            if (options.Count > 1)
                throw new TslPatchException(() => Strings.N("launcher.tslpatch.no_option_chosen", options.Count,
                    string.Join(", ", options.Select(o => o.Key))));
            chosen = options[0];
        }
        else chosen = options.FirstOrDefault(o => o.Key.Equals(option, StringComparison.OrdinalIgnoreCase))
            ?? throw new TslPatchException(() => Strings.T("launcher.tslpatch.no_such_option", option));

        string id = chosen.Key, dataPath = chosen.DataPath, iniName = chosen.IniName;

        string rootFull = Path.GetFullPath(folder);
        string optionDataPath = dataPath.Length > 0
            ? PathUtil.ResolveCaseInsensitive(folder, dataPath)
                ?? throw new TslPatchException(() => Strings.T("launcher.tslpatch.option_data_missing", id, dataPath))
            : folder;
        string optionData = optionDataPath;
        string optionDataFull = Path.GetFullPath(optionData);
        // Appending the separator before the prefix test keeps a sibling such as `patch2` from
        // passing as inside `patch`. The `Equals` branch lets a `DataPath` that resolves back to
        // the root through. A folder that doesn't exist is refused the same way as one outside the
        // root.
        if (!optionDataFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
            && !optionDataFull.StartsWith(Path.TrimEndingDirectorySeparator(rootFull) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(optionData))
            throw new TslPatchException(() => Strings.T("launcher.tslpatch.option_data_outside", id, dataPath));

        // A path-traversal guard, not a subfolder allowance: `iniName` is a file name, and a
        // directory here would make `PathUtil.ResolveCaseInsensitive(optionData, iniName)` below
        // resolve *to* `optionData` itself, slipping past the `Exists` check as a genuine rule-set.
        if (iniName.IndexOfAny(['/', '\\']) >= 0 || iniName.Contains(".."))
            throw new TslPatchException(() => Strings.T("launcher.tslpatch.option_ini_outside", id, iniName));
        string? ini = PathUtil.ResolveCaseInsensitive(optionData, iniName);
        if (ini is null || !File.Exists(ini))
            throw new TslPatchException(() => Strings.T("launcher.tslpatch.option_ini_missing", id, iniName));

        return new TslPatchSource(folder, optionData, ini, chosen.Name) { OptionKey = id };
    }

    /// Whether a patch data folder offers a menu of rule-sets — `namespaces.ini` with two or more
    /// of them — and so asks the reader to pick one.
    public static bool HasOptions(string folder) => Namespaces(folder).Count > 1;

    /// Whether a file is in the install's override folder; the install is read on first use and
    /// that reading is kept for later calls.
    public static Func<string, bool> OverrideLookup(GameInstall install) {
        TslPatchState? state = null;
        // The install is read only when the lambda is first called, and `??=` keeps that reading
        // for every later call on the same delegate.
        return (string file) => (state ??= new TslPatchState(install)).Exists("override", file);
    }

    /// A TSLPatcher archive unpacked into the target folder, within fixed limits on its entry
    /// count and sizes, and its patch data folder found there.
    public static string ExtractZip(string zip, string target) {
        using FileStream stream = File.OpenRead(zip);
        // Entry count is capped at 100,000, and the two size caps are 4 GiB and 8 GiB.
        SafeArchive.ExtractZip(stream, target, new ExtractLimits(100_000, 4L * 1024 * 1024 * 1024, 8L * 1024 * 1024 * 1024, 0, null));
        return FindPatchData(target);
    }

    /// The patcher as changes.ini tells it of itself, without applying anything.
    /// `Game` from its `LookupGameNumber`, and when that isn't said, from its caption —
    /// which for a name the engines do not know is the file's own business, not a mistake.
    public static TslPatchInfo Inspect(string patchData) {
        var options = TslPatchRun.Namespaces(patchData);
        // With a menu of rule-sets, the first option's ini stands in for the patch's title,
        // version and game. The HACKList refusal is skipped then, because each option is checked
        // on its own through `OptionProblem`.
        return Inspect(File.ReadAllBytes(TslPatchRun.Resolve(patchData, options.Count > 1 ? options[0].Key : null).IniPath),
            Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(patchData))) ?? "", refuseLists: options.Count <= 1).Info;
    }

    /// Why a rule-set is not applyable, null when it is.
    public static string? OptionProblem(string patchData, string option) {
        try {
            RefuseLists(ChangesIni.Read(File.ReadAllBytes(TslPatchRun.Resolve(patchData, option).IniPath)));
            return null;
        }
        catch (TslPatchException ex) { return ex.Message; }
    }

    static (TslPatchInfo Info, ChangesIni Ini) Inspect(byte[] iniBytes, string source, bool refuseLists = true) {
        var ini = ChangesIni.Read(iniBytes);
        if (refuseLists) RefuseLists(ini);

        IniSection? settings = ini.Section("Settings");
        string caption = settings?.Get("WindowCaption") ?? "";
        // The version most of these carry sits at the end of their caption, dressed up with
        // installer words. Take the dress-up off and name the version from what is left.
        string clean = CleanCaption(caption);
        Match version = CaptionVersion().Match(clean);
        // The text before the version can still end in separators or an installer word. "Mod -
        // v1.2 Installer" cleans to "Mod - v1.2", the version is "1.2", and cleaning "Mod -"
        // leaves the title "Mod".
        string title = CleanCaption(version.Success ? clean[..version.Index] : clean);
        // With no version in the caption, the ini's own leading comments are the next place
        // an author writes one.
        string name = HeaderVersion(KotorEncoding.Default.GetString(iniBytes));
        // A caption version wins over one from the comments. An empty title falls back to the
        // source name.
        return (new TslPatchInfo(caption, title.Length > 0 ? title : source,
            version.Success ? version.Groups[1].Value : name, GameOf(settings, caption)), ini);
    }

    /// The step names the reader shows while it runs, in order — the first for reading the
    /// string table, one per change list, and the last for laying the files down.
    public static readonly IReadOnlyList<string> Steps = [
        "dialog.tlk", "InstallList", "TLKList", "2DAList", "GFFList", "CompileList", "SSFList", "writing",
    ];

    /// Applies a patch data folder's changes to an install, handing its files and dialog.tlk to
    /// the output. Each step is announced before it runs; `options.Namespace` names the rule-set
    /// when the folder offers several. Refuses what the run couldn't do (every step's refusals
    /// at once — one round-trip per thing unsupported); it writes nothing at all then.
    public static TslPatchReport Apply(GameInstall install, string patchData, ITslPatchOutput output,
        TslPatchOptions? options = null) {
        options ??= new TslPatchOptions("");
        var clock = Stopwatch.StartNew();
        TslPatchSource resolved = Resolve(patchData, options.Namespace);
        (TslPatchInfo info, ChangesIni ini) = Inspect(File.ReadAllBytes(resolved.IniPath),
            options.Source.Length > 0 ? options.Source : Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(patchData))) ?? "");
        var report = new TslPatchReport {
            Source = options.Source.Length > 0 ? options.Source : Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(patchData))) ?? "",
            Caption = info.Caption, Game = install.Game, Version = info.Version, Title = info.Title,
        };
        // Settings are checked before any install state is built or any list runs. A wrong game or
        // a missing required file ends the run with nothing written.
        Refuse(ini, install, report);

        // Duplicates only warn. The first value given is the one used.
        foreach (string key in ini.DuplicateKeys)
            report.Warn($"changes.ini gives {key} more than once; the first is used");
        var orphans = TslIniReferences.Orphans(ini);
        if (orphans is { Count: > 0 })
            report.Warn("Orphaned ini sections found in changes.ini (no list names them, so they don't run): " + string.Join(", ", orphans));

        var state = new TslPatchState(install);
        var context = new TslPatchContext(ini, resolved.DataFolder, state, report, install.Game) { Merge = options.TableMerge };

        // Each step name is announced before its work starts, so a reader shows what is running,
        // not what finished.
        options.OnStep?.Invoke(Steps[0]);
        var tlk = TlkFile.Read(install.DialogTlkPath);
        var baseTable = tlk.ReadAll();
        // The strings the patches asked before this one, in play order: a later patch's shared
        // strings keep the text and token the earlier one wrote.
        foreach (TlkOverlay overlay in options.EarlierOverlays ?? [])
            overlay.Apply(baseTable);
        TlkChanges? tlkChanges = null;
        // A list's refusal is noted, not a halt: every list runs, and all the refusals are
        // raised together after.
        void Step(Action list) {
            // Only `TslPatchException` is caught. Any other exception leaves `Apply` at once,
            // before anything is written.
            try { list(); }
            catch (TslPatchException ex) { context.Refuse(ex); }
        }
        options.OnStep?.Invoke(Steps[1]);
        Step(() => TslInstallList.Apply(context));
        options.OnStep?.Invoke(Steps[2]);
        Step(() => tlkChanges = TslTlkPatcher.Apply(context, baseTable, tlk.LanguageId));
        options.OnStep?.Invoke(Steps[3]);
        Step(() => TslTwoDAPatcher.Apply(context));
        options.OnStep?.Invoke(Steps[4]);
        Step(() => TslGffPatcher.Apply(context));
        options.OnStep?.Invoke(Steps[5]);
        Step(() => TslCompileList.Apply(context, resolved.Root));
        options.OnStep?.Invoke(Steps[6]);
        Step(() => TslSsfPatcher.Apply(context));

        // A single refusal is raised as it stands, while several are joined with " | " under a
        // count.
        if (context.Refusals.Count > 0)
            throw context.Refusals.Count == 1 ? new TslPatchException(context.Refusals[0])
                : new TslPatchException(() => Strings.N("launcher.tslpatch.refusals", context.Refusals.Count,
                    string.Join(" | ", context.Refusals)));

        // Reaching this line means no refusal was recorded. The TLK step therefore ran to its end
        // and assigned `tlkChanges`.
        TlkChanges built = tlkChanges!;
        options.OnStep?.Invoke(Steps[7]);
        foreach (PendingFile file in state.Files) {
            string? baseFile = state.BaseFile(file.Folder, file.Name);
            if (file.Data is { } data) output.WriteFile(file.Folder, file.Name, data, baseFile);
            else output.CopyFile(file.Folder, file.Name, file.CopyFrom!, baseFile);
            report.Files.Add(file.Folder + "/" + file.Name);
        }
        foreach (PendingArchive archive in state.Archives) {
            output.WriteFile(archive.Folder, archive.Name,
                ErfWriter.Write(archive.FileType, archive.Entries, new DateTime(1900, 1, 1)), state.BaseFile(archive.Folder, archive.Name));
            report.Files.Add(archive.Folder + "/" + archive.Name);
        }
        // dialog.tlk last; the game's own table goes along as its base only when the patch
        // changed anything in it.
        output.WriteTlk(built, built.IsEmpty ? null : install.DialogTlkPath);

        // Sorting gives the report a stable order no matter which order `state.Files` and
        // `state.Archives` yielded in.
        report.Files.Sort(StringComparer.OrdinalIgnoreCase);
        // This is counted after the sort and covers loose files and archives together. dialog.tlk
        // is not among them.
        report.Counts["files.written"] = report.Files.Count;
        // What the patch built its 2da edits and its strings toward — keyed the way TSLPatcher
        // names them: `2DAMEMORYn` for a row the patch memorised, `StrRefn` for a string it
        // added, so `{2DAMEMORYn}`/`{StrRefn}` in another list can read both back.
        var tokens = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (n, v) in report.Memory) tokens[$"2DAMEMORY{n}"] = v;
        // The invariant culture keeps the string reference as plain digits whatever the machine's
        // culture is.
        foreach (var (n, v) in report.StrRefs) tokens[$"StrRef{n}"] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        report.Build = new TslPatchBuild {
            SourceHash = options.SourceHash.Length > 0 ? options.SourceHash : TslPatchBuild.SourceHashOf(patchData, options.Namespace),
            InstallFingerprint = options.InstallFingerprint, EarlierMods = options.EarlierMods,
            TableMerge = options.TableMerge?.FingerprintFor(TwoDATables(ini)), Tokens = tokens,
        };
        report.Seconds = clock.Elapsed.TotalSeconds;
        output.Finish(report);
        return report;
    }

    /// The game-relative paths a patch data folder's `changes.ini` patches as 2DA tables (its
    /// `[2DAList]` values) — what a modder's machine needs to read and edit in order to rebuild
    /// the change. A folder that isn't patch data gives the empty list.
    public static IReadOnlyList<string> TwoDATables(string patchData, string? option = null) {
        // A folder with neither index gives an empty list instead of raising from `Resolve`.
        if (!IsPatchData(patchData)) return [];
        return TwoDATables(ChangesIni.Read(File.ReadAllBytes(Resolve(patchData, option).IniPath)));
    }

    public static bool IsPatchData(string folder) {
        string? namespaces = PathUtil.ResolveCaseInsensitive(folder, NamespacesIni);
        if (namespaces is not null && File.Exists(namespaces)) return true;
        string? changes = PathUtil.ResolveCaseInsensitive(folder, ChangesIniName);
        return changes is not null && File.Exists(changes);
    }

    static IReadOnlyList<string> TwoDATables(ChangesIni ini) {
        IniSection? list = ini.Section("2DAList");
        // A missing `[2DAList]` gives an empty list. The values are table paths in the order the
        // file gives them.
        return list is null ? new List<string>() : list.Entries.Select(e => e.Value).ToList();
    }

    /// The game a patch is for: its `LookupGameNumber` when `LookupGameFolder` is on, else a
    /// caption naming the game, else K1 when its number says so; null when none of these tells.
    internal static GameKind? GameOf(IniSection? settings, string caption) {
        // Read never raises — anything that isn't 1 or 2 is null, not an error here
        GameKind? number = settings?.Get("LookupGameNumber")?.Trim() switch {
            "1" => GameKind.K1,
            "2" => GameKind.TSL,
            _ => null,
        };
        if (settings?.Get("LookupGameFolder")?.Trim() == "1" && number is not null)
            return number;
        if (KnownTslPatcherMods.GameOf(caption) is { } known) return known;
        // A bare "2" without the folder lookup gives null rather than TSL. Only "1" is taken on
        // its own.
        return number is GameKind.K1 ? GameKind.K1 : null;
    }

    /// Refuses a change list this version doesn't run: a `[HACKList]` with entries.
    static void RefuseLists(ChangesIni ini) {
        // A list with no entries is no change, so it passes (a patcher's template ships the
        // empty section).
        IniSection? hack = ini.Section("HACKList");
        // An empty `[HACKList]` passes. Only one with entries is refused.
        if (hack?.Entries is { Count: > 0 })
            throw new TslPatchException(() => Strings.T("launcher.tslpatch.hacklist"));
    }

    static void Refuse(ChangesIni ini, GameInstall install, TslPatchReport report) {
        IniSection? settings = ini.Section("Settings");
        // Unknown keys are only warned about and never refused, so a patch with extra settings
        // still runs.
        foreach (var (key, value) in settings?.Entries ?? []) {
            if (!SettingsKeys.Contains(key)) report.Warn($"[Settings] {key}={value}: a setting Pelbenia doesn't know, ignored");
        }
        GameKind? declared = GameOf(settings, settings?.Get("WindowCaption") ?? "");
        // A patch that names no game passes here. Only one naming the other game is refused.
        if (declared is { } wanted && wanted != install.Game)
            throw new TslPatchException(() => Strings.T("launcher.tslpatch.wrong_game",
                wanted == GameKind.K1 ? "KOTOR" : "KOTOR II"));

        string? required = settings?.Get("Required");
        if (required is { Length: > 0 }) {
            var state = new TslPatchState(install);
            // Names are split on commas with blanks dropped. The first name missing from override
            // ends the check.
            foreach (string file in required.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                if (!state.Exists("override", file)) {
                    string? message = settings!.Get("RequiredMsg");
                    // An author's `RequiredMsg` is raised word for word in place of the generic
                    // message.
                    if (message is { Length: > 0 }) throw new TslPatchException(message);
                    throw new TslPatchException(() => Strings.T("launcher.tslpatch.needs_file", file));
                }
            }
        }
    }

    static readonly HashSet<string> SettingsKeys = new(StringComparer.OrdinalIgnoreCase) {
        "FileExists", "WindowCaption", "ConfirmMessage", "LogLevel", "InstallerMode", "BackupFiles",
        "PlaintextLog", "LookupGameFolder", "LookupGameNumber", "SaveProcessedScripts", "Required", "RequiredMsg",
    };

    static readonly char[] CaptionSeparators = [' ', '\t', '-', '–', '—', ':', '|', ','];
}
