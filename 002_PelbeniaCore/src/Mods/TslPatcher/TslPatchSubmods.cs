using System.Text;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// The components of a TSLPatcher mod: one per namespace of its `namespaces.ini`, each with the needs,
/// the required files and the written files its own changes.ini declares.
/// <para>No component is offered for a patcher with a single namespace: it installs whole.</para>
/// </summary>
public static class TslPatchSubmods
{
    /// <summary>
    /// One option per namespace, kept in namespaces.ini order. That order matters twice below: only
    /// the first option is on by default, and a required file is only looked for in earlier
    /// namespaces. The bundled dialog.tlk option, if there is one, always comes last.
    /// </summary>
    public static IReadOnlyList<ModSubmod> For(string modId, string source)
    {
        IReadOnlyList<TslNamespace> namespaces = TslPatchRun.Namespaces(source);
        // A one-component patcher asks no choice: it installs whole
        if (namespaces.Count < 2)
        {
            return Array.Empty<ModSubmod>();
        }
        // ids stay unique even when two namespaces share a name
        Dictionary<string, string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (TslNamespace option in namespaces)
        {
            // ids are handed out in namespace order, each checked against those already given, so
            // the later of two clashing keys takes the suffix: "Option A" then "Option_A" give
            // "option-a" and "option-a-2".
            ids[option.Key] = Unique(IdOf(option.Key), ids.Values);
        }

        List<ChangesIni> namespaceIni = new();
        foreach (TslNamespace option in namespaces)
        {
            try
            {
                // namespaceIni[i] must stay aligned with namespaces[i]. Only an INI with invalid
                // data is rethrown naming its option; other read failures pass through as they
                // are.
                namespaceIni.Add(ChangesIni.Read(File.ReadAllBytes(TslPatchRun.Resolve(source, option.Key).IniPath)));
            }
            catch (InvalidDataException exception)
            {
                throw new TslPatchException($"namespaces.ini option [{option.Key}]: {exception.Message}");
            }
        }

        List<ModSubmod> declared = new();
        for (int i = 0; i < namespaces.Count; i++)
        {
            TslNamespace option = namespaces[i];
            List<string> needs = new();
            // the needs the known-mods registry declares for this option
            foreach (string key in KnownTslPatcherMods.NeedsOf(modId, option.Key))
            {
                // a registry key that matches none of this mod's options is dropped, as are a need
                // on the option itself and a repeated need.
                if (ids.TryGetValue(key, out string? chosen) && chosen != ids[option.Key] && !needs.Contains(chosen))
                {
                    needs.Add(chosen);
                }
            }
            // a required file is a need on an earlier namespace that writes it into override, else it
            // stays a required file the install checks
            IniSection? settings = namespaceIni[i].Section("Settings");
            List<string> required = new();
            foreach (string line in (settings?.Get("Required") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int provider = -1;
                // walks back from the nearest earlier namespace and stops at the first one that
                // writes the file, so a need drawn from a required file only ever points to an
                // earlier option.
                for (int j = i - 1; j >= 0 && provider < 0; j--)
                {
                    if (OverrideWrites(namespaceIni[j]).Contains(line))
                    {
                        provider = j;
                    }
                }
                if (provider >= 0)
                {
                    if (!needs.Contains(ids[namespaces[provider].Key]))
                    {
                        needs.Add(ids[namespaces[provider].Key]);
                    }
                }
                else
                {
                    // a file that no earlier namespace writes into override is left for the
                    // install to look up.
                    required.Add(line);
                }
            }
            // every option is offered at any save level.
            declared.Add(new ModSubmod(ids[option.Key], option.Name, option.Description, ModSaveLevel.Any, needs, Array.Empty<string>(), Array.Empty<ModRequirement>())
            {
                DefaultOn = i == 0,
                TslNamespace = option.Key,
                RequiredFiles = required,
                RequiredMessage = string.IsNullOrEmpty(settings?.Get("RequiredMsg")) ? null : settings!.Get("RequiredMsg"),
                InstalledFiles = Writes(namespaceIni[i], false),
                ReplacedFiles = Writes(namespaceIni[i], true)
            });
        }
        // the bundled dialog.tlk lines, offered beside the options when the mod's folder holds them
        string? sourceFolder = Path.GetDirectoryName(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar));
        // the trim makes a trailing separator on source harmless, so the parent of the source
        // folder is used; GetDirectoryName gives null for a root.
        if (sourceFolder != null)
        {
            ModSubmod? bundled = TslBundledTlk.SubmodFor(modId, sourceFolder, ids.Values);
            if (bundled != null)
            {
                declared.Add(bundled);
            }
        }
        return declared;
    }

    /// <summary>
    /// The lookup an install checks a Settings "Required" file against: the game folder and the folders
    /// the active mods write. Null when no catalog mod requires a file, or the game can't be opened.
    /// </summary>
    public static Func<string, bool>? RequiredFileLookup(string? installPath, GameKind game, ModCatalog catalog, ModSettings settings)
    {
        // skips opening the game when no catalog mod's option requires a file.
        if (installPath == null || !catalog.Entries.Any(e => e.Mod is { } m && m.Submods.Any(s => s.RequiredFiles.Count > 0)))
        {
            return null;
        }
        try
        {
            GameInstall install = GameInstall.Open(installPath, game);
            // the lookup sees the game folder plus the content folders of only the mods active in
            // these settings.
            return TslPatchRun.OverrideLookup(install.WithMods(catalog.Active(settings).SelectMany(m => m.ContentFolders).ToList()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lowercase ASCII letters and digits are kept; every other run of characters becomes one dash,
    /// with none leading or trailing. "Main Option (K1)" gives "main-option-k1". A key with no
    /// ASCII letter or digit gives "option".
    /// </summary>
    public static string IdOf(string key)
    {
        StringBuilder id = new();
        foreach (char c in key.ToLowerInvariant())
        {
            bool keep = c is (>= 'a' and <= 'z') or (>= '0' and <= '9');
            if (keep)
            {
                id.Append(c);
            }
            else if (id.Length > 0 && id[^1] != '-')
            {
                id.Append('-');
            }
        }
        string result = id.ToString().TrimEnd('-');
        return result.Length > 0 ? result : "option";
    }

    private static string Unique(string id, IEnumerable<string> taken)
    {
        HashSet<string> used = taken.ToHashSet(StringComparer.Ordinal);
        if (!used.Contains(id))
        {
            return id;
        }
        // suffixes start at 2 and count up until one is free; the taken set is finite, so the loop
        // ends.
        for (int n = 2; ; n++)
        {
            if (!used.Contains($"{id}-{n}"))
            {
                return $"{id}-{n}";
            }
        }
    }

    /// <summary>
    /// What a (namespace's) ChangesIni writes, as lowercase `place\name`: the InstallList, the 2DAList
    /// (override), the GFFList, the CompileList (compiled .ncs) and the SSFList. `replaceOnly` keeps only
    /// the files the INI marks for replacing.
    /// </summary>
    internal static List<string> Writes(ChangesIni ini, bool replaceOnly)
    {
        // a list rather than a set, so files keep the INI's order; Contains keeps each path only
        // once.
        List<string> files = new();
        void Add(string place, string name, bool replace)
        {
            string path = Place(place) + "\\" + name.Trim().ToLowerInvariant();
            // with replaceOnly, only replace-marked entries count; a blank name adds nothing.
            if ((!replaceOnly || replace) && name.Trim().Length > 0 && !files.Contains(path))
            {
                files.Add(path);
            }
        }
        foreach ((string section, string source) in ini.Section("InstallList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            // an InstallList key names the section that holds the files, and its value names the
            // folder they go to.
            string folder = section;
            string place = source;
            IniSection? sub = ini.Section(folder);
            if (sub == null)
            {
                continue;
            }
            foreach ((string saveAs, string mode) in sub.Entries)
            {
                // "!" keys are the section's settings, not files. Each file is the entry's value,
                // and its key says whether it replaces.
                if (!saveAs.StartsWith('!'))
                {
                    Add(place, mode, TslInstallList.IsReplaceKey(saveAs));
                }
            }
        }
        foreach ((string _, string wrapped) in ini.Section("2DAList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            // a 2DA is patched in place, so it is never listed as a replacement.
            Add("override", wrapped, false);
        }
        foreach ((string key, string filename) in ini.Section("GFFList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            IniSection? sub = ini.Section(filename);
            bool replace = TslInstallList.IsReplaceKey(key);
            string? replaceSwitch = sub?.Get("!ReplaceFile");
            if (replaceSwitch != null)
            {
                // an explicit !ReplaceFile outranks the key, and only "1" means replace.
                replace = replaceSwitch.Trim() == "1";
            }
            Add(sub?.Get("!Destination") ?? "override", sub?.Get("!Filename") ?? sub?.Get("!SaveAs") ?? filename, replace);
        }
        foreach ((string key, string sourceFile) in ini.Section("CompileList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            IniSection? sub = ini.Section(sourceFile);
            string? value = sub?.Get("!SaveAs");
            string saveAs = value is { Length: > 0 } ? value : sourceFile;
            // the compiled name keeps the stem: "k_test.nss" gives "k_test.ncs". An empty !SaveAs
            // falls back to the list's source name.
            Add(sub?.Get("!Destination") ?? "override", Path.ChangeExtension(saveAs.Trim(), ".ncs"), TslInstallList.IsReplaceKey(key));
        }
        foreach ((string key, string name) in ini.Section("SSFList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            Add("override", name, TslInstallList.IsReplaceKey(key));
        }
        return files;
    }

    private static string Place(string folder)
    {
        // ".\Override/" gives "override", and "Modules/x" gives "modules\x".
        return folder.Trim().TrimStart('.', '\\', '/').TrimEnd('\\', '/').Replace('/', '\\').ToLowerInvariant();
    }

    /// <summary>
    /// The file names a (namespace's) ChangesIni writes into the game's `override` folder: the
    /// InstallList files whose destination is that folder, every 2DA and SSF, and the GFFs saved there.
    /// </summary>
    internal static HashSet<string> OverrideWrites(ChangesIni ini)
    {
        // case-insensitive, so a Required name matches whatever case the INI uses.
        HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string sub, string folder) in ini.Section("InstallList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            if (!IsOverrideFolder(folder))
            {
                continue;
            }
            foreach ((string key, string file) in ini.Section(sub)?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
            {
                if (!key.StartsWith('!'))
                {
                    files.Add(file);
                }
            }
        }
        foreach ((string _, string table) in ini.Section("2DAList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            files.Add(table);
        }
        foreach ((string _, string filename) in ini.Section("GFFList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            IniSection? sub = ini.Section(filename);
            // a GFF with no !Destination counts as going to override.
            if (!IsOverrideFolder(sub?.Get("!Destination")))
            {
                continue;
            }
            files.Add(sub?.Get("!SaveAs") ?? sub?.Get("!Filename") ?? filename);
        }
        foreach ((string _, string name) in ini.Section("SSFList")?.Entries ?? Array.Empty<KeyValuePair<string, string>>())
        {
            files.Add(name);
        }
        return files;
    }

    /// <summary>
    /// An InstallList destination that resolves to the game's override folder: unset, `Override` or
    /// `.\Override`.
    /// </summary>
    internal static bool IsOverrideFolder(string? folder)
    {
        // null counts as override, the destination taken when none is set.
        return folder == null || folder.Trim().TrimStart('.', '\\', '/').TrimEnd('\\', '/').Equals("override", StringComparison.OrdinalIgnoreCase);
    }
}
