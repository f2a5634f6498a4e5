using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// namespaces.ini read from outside the install phase: the submodule checklist
/// and the lookup that decides which required files a mod answers for. One
/// reading of the file, so the picker, the diagnosis and the install agree on
/// the order of the namespaces and on the id of each -- a saved selection under
/// a different id would just go unanswered.
/// </summary>
public static class TslPatchSubmods
{
    /// <summary>The submodules of a TSLPatcher mod's namespaces.ini, for the picker.
    /// One namespace needs no picker: none are offered then.</summary>
    public static IReadOnlyList<ModSubmod> For(string modId, string source)
    {
        // Fewer than two namespaces leaves nothing to choose between, so the mod installs as a
        // single unit with no picker.
        var nss = TslPatchRun.Namespaces(source);
        if (nss.Count < 2) return Array.Empty<ModSubmod>();
        var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Ids are made unique in namespace order, so two keys that reduce to the same id come out
        // as "x" and then "x-2"; reordering namespaces.ini would swap which entry gets the suffix.
        foreach (var ns in nss) ids[ns.Key] = Unique(IdOf(ns.Key), ids.Values);
        // The .ini of every option is read up front: the writes of the options before one
        // decide whether a file it requires is covered.
        var settings = new List<ChangesIni>();
        // A single unreadable option .ini fails the whole checklist, because the options after it
        // could not be checked for what it covers.
        foreach (var ns in nss)
            try { settings.Add(ChangesIni.Read(File.ReadAllBytes(TslPatchRun.Resolve(source, ns.Key).IniPath))); }
            catch (InvalidDataException e) { throw new TslPatchException("namespaces.ini option [" + ns.Key + "]: " + e.Message); }
        var submods = new List<ModSubmod>();
        for (var at = 0; at < nss.Count; at++)
        {
            var ns = nss[at];
            var needs = new List<string>();
            // the options this one needs
            foreach (var other in KnownTslPatcherMods.NeedsOf(modId, ns.Key))
                if (ids.TryGetValue(other, out var other_id) && other_id != ids[ns.Key]
                    && !needs.Contains(other_id)) needs.Add(other_id);
            // the files [Settings] Required names: one an earlier option writes makes
            // that option a need, the rest stay required of the game
            var ini = settings[at].Section("Settings");
            var required = new List<string>();
            foreach (var file in (ini?.Get("Required") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var covered = -1;
                // The search walks backwards from the option just before this one, so the nearest
                // earlier writer of a file becomes the need; options after this one never count,
                // since they install later.
                for (var w = at - 1; w >= 0 && covered < 0; w--)
                    if (OverrideWrites(settings[w]).Contains(file)) covered = w;
                // A covered file turns into a need on its writer and is never also listed as
                // required of the game.
                if (covered >= 0) { if (!needs.Contains(ids[nss[covered].Key])) needs.Add(ids[nss[covered].Key]); }
                else required.Add(file);
            }
            // Only the first option is on by default; the others wait for the user to pick them.
            submods.Add(new ModSubmod(ids[ns.Key], ns.Name, ns.Description,
                ModSaveLevel.Any, needs, Array.Empty<string>(), Array.Empty<ModRequirement>())
            {
                DefaultOn = at == 0,
                // the option's reason not to be applied ([Settings] RequiredMsg)
                RequiredMessage = ini?.Get("RequiredMsg") is { Length: > 0 } msg ? msg : null,
                TslNamespace = ns.Key,
                RequiredFiles = required,
                // every file the option's install steps write
                InstalledFiles = InstallWrites(settings[at], replaceOnly: false),
                // ...and the ones only a "Replace" key writes
                ReplacedFiles = InstallWrites(settings[at], replaceOnly: true),
            });
        }
        // The bundle's own dialog.tlk submodule, when there is one.
        var root = Path.GetDirectoryName(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar));
        // The bundled tlk submodule gets the ids already taken, so its own id can avoid them.
        if (root is { } simpleRoot && TslBundledTlk.SubmodFor(modId, simpleRoot, ids.Values) is { } bundled)
            submods.Add(bundled);
        return submods;
    }

    /// <summary>The lookup that answers whether a file a TSLPatcher mod requires is
    /// there in the game with the active mods applied; null when no mod requires
    /// files or the game could not be read.</summary>
    public static Func<string, bool>? RequiredFileLookup(string installPath, GameKind game,
        ModCatalog catalog, ModSettings settings)
    {
        // nothing to look up when no submodule names required files
        if (installPath == null || !catalog.Entries.Any(e => e.Mod is not null
                && e.Mod.Submods.Any(s => s.RequiredFiles.Count > 0))) return null;
        // An unreadable game gives a null lookup rather than a failure, which leaves required
        // files unanswered.
        try
        {
            // The lookup sees the game with every active mod's content folders layered on, so a
            // file any active mod supplies counts as present.
            var install = GameInstall.Open(installPath, game).WithMods(catalog.Active(settings).SelectMany(m => m.ContentFolders).ToList());
            return TslPatchRun.OverrideLookup(install);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    /// <summary>The id a namespaces.ini entry keeps for this machine's life: a saved
    /// selection, a PatchLog and a diagnosis hold it, so it must not move with the file.</summary>
    public static string IdOf(string key)
    {
        var sb = new StringBuilder();
        // Example: "Main Option_2 (K1)" becomes "main-option-2-k1". Runs of other characters
        // collapse into a single dash, and a leading dash is never written.
        foreach (var c in key.ToLowerInvariant())
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9')) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        // A key with no letters or digits at all falls back to "option", and Unique then adds a
        // number to it if needed.
        return sb.ToString().TrimEnd('-') is { Length: > 0 } id ? id : "option";
    }

    private static string Unique(string id, IEnumerable<string> taken)
    {
        var used = taken.ToHashSet(StringComparer.Ordinal);
        if (!used.Contains(id)) return id;
        // The loop starts at 2, so the second holder of an id becomes "id-2" and the bare id
        // stands for the first.
        for (var n = 2; ; n++)
            if (!used.Contains($"{id}-{n}")) return $"{id}-{n}";
    }

    /// <summary>The files an option's [InstallList] copies, as "folder\file" in lower
    /// case, or, with <paramref name="replaceOnly"/>, only those under a "Replace" key.</summary>
    internal static List<string> InstallWrites(ChangesIni ini, bool replaceOnly)
    {
        var writes = new List<string>();
        foreach (var (sec, folder) in ini.Section("InstallList")?.Entries
            ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>())
        {
            var list = ini.Section(sec);
            if (list is null) continue;
            // Example: "./Override/" becomes "override". Paths are normalised to lower case with
            // backslashes, so the same file written through differently spelled folders is listed
            // only once.
            var dir = folder.Trim().TrimStart('.', '\\', '/').TrimEnd('\\', '/').Replace('/', '\\').ToLowerInvariant();
            foreach (var (key, name) in list.Entries)
            {
                // Keys that begin with '!' are section settings, not files, and are skipped.
                if (key.StartsWith('!')) continue; // a setting, not a file
                if (replaceOnly && !TslInstallList.IsReplaceKey(key)) continue;
                var target = $"{dir}\\{name.Trim().ToLowerInvariant()}";
                if (!writes.Contains(target)) writes.Add(target);
            }
        }
        return writes;
    }

    /// <summary>Every file name an option writes into override: the [InstallList]
    /// sections bound for override, the 2DAList, the GFFList sections bound for
    /// override and the SSFList.</summary>
    internal static HashSet<string> OverrideWrites(ChangesIni ini)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (list, folder) in ini.Section("InstallList")?.Entries
            ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>())
            if (Overrides(folder) && ini.Section(list) is { } s)
                foreach (var (key, name) in s.Entries)
                    if (!key.StartsWith('!')) files.Add(name);
        // 2DAList and SSFList entries are always written to override, so they count whatever their
        // destination.
        foreach (var (_, name) in ini.Section("2DAList")?.Entries
            ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>()) files.Add(name);
        // a GFF section with a destination of its own writes there, not to override
        foreach (var (_, section) in ini.Section("GFFList")?.Entries
            ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>())
            if (Overrides(ini.Section(section)?.Get("!Destination")))
                files.Add(ini.Section(section)?.Get("!SaveAs") ?? ini.Section(section)?.Get("!Filename") ?? section);
        foreach (var (_, file) in ini.Section("SSFList")?.Entries
            ?? System.Linq.Enumerable.Empty<KeyValuePair<string, string>>()) files.Add(file);
        return files;
    }

    /// <summary>Whether a destination folder is override: none given, or "override"
    /// once trimmed the way install paths are.</summary>
    internal static bool Overrides(string? folder)
        => folder is null || folder.Trim().TrimStart('.', '\\', '/').TrimEnd('\\', '/')
            .Equals("override", StringComparison.OrdinalIgnoreCase);
}
