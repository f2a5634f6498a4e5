using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods.Recommended;
using Pelbenia.Core.Mods.TslPatcher;

namespace Pelbenia.Core.Mods;

/// <summary>
/// Puts a downloaded mod into the mods folder: unpacks it, works out what it
/// is, and moves it in. A TSLPatcher mod keeps its patch data, to be applied
/// later; a mod in Pelbenia's own format is checked and filed; and a bag of
/// loose game files becomes a mod of Pelbenia's own.
/// </summary>
public static partial class ModInstaller
{
    /// <summary>Stands back from an archive that would unpack to more than this.</summary>
    internal static readonly ExtractLimits Limits = new(
        MaxEntries: 200_000,
        MaxEntryBytes: 4L << 30,
        MaxTotalBytes: 64L << 30,
        KeepFree);

    /// <summary>
    /// One gigabyte, 1 &lt;&lt; 30 bytes, that an unpack must leave free on the disk.
    /// </summary>
    internal const long KeepFree = 1L << 30;

    /// <summary>
    /// A mod is unpacked here first, beside the mods folder rather than inside
    /// it, and only moved in once it is known what is in it.
    /// </summary>
    private const string StagingFolder = ".installing";

    /// <summary>What the game's module files look like.</summary>
    private static readonly HashSet<string> ModuleFiles = new(StringComparer.OrdinalIgnoreCase)
    { ".mod", ".rim", ".erf" };

    /// <summary>
    /// Files any game draws from - meshes, textures, collision, and the game's
    /// own tables and scripts. A mod that ships these rather than naming a
    /// folder has them put in its assets folder.
    /// </summary>
    private static readonly HashSet<string> AssetFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tpc", ".tga", ".txi", ".dds", ".mdl", ".mdx", ".wok", ".pwk", ".dwk", ".bwm",
        ".lyt", ".vis", ".pth", ".2da", ".dlg",
        ".are", ".git", ".ifo", ".fac", ".jrl", ".gui", ".gff", ".ssf", ".lip", ".ltr",
        ".ncs", ".uti", ".utc", ".utd", ".ute", ".utm", ".utp", ".uts", ".utt", ".utw",
        ".wav", ".mp3",
    };

    /// <summary>What signs TSLPatcher's own programs.</summary>
    private static readonly HashSet<string> PatcherFiles = new(StringComparer.OrdinalIgnoreCase)
    { "tslpatcher.exe", "holopatcher.exe", "changes.ini" };

    /// <summary>Programs in an archive are not unpacked.</summary>
    private static bool NotUnpacked(string name) => InstallFiles.IsExecutable(name);

    public static string UnsupportedFormat => Strings.T("launcher.mod_install.unsupported_format");

    /// <summary>
    /// ["a", "b", "c"] joins as "a, b" and "c" through the localised "and"; a single item is
    /// returned as it is, and an empty list as "".
    /// </summary>
    internal static string ListAnd(IReadOnlyList<string> items)
        => items.Count > 1
            ? Strings.T("launcher.common.list_and", string.Join(", ", items.Take(items.Count - 1)), items[^1])
            : string.Concat(items);

    /// <summary>
    /// 1610612736 bytes gives 1.5 before the localised unit is applied.
    /// </summary>
    private static string Gigabytes(long bytes) => Strings.T("launcher.units.gb", bytes / (double)(1L << 30));

    /// <summary>Throws an install away, when it is being abandoned.</summary>
    public static void Discard(ModInstallPlan plan) => TryDelete(plan.Staging);

    internal static ModInstallPlan Read(string unpacked, string staging, string archive,
        ModCatalog catalog, GameKind game, string? version = null,
        IReadOnlyList<string>? skipped = null)
    {
        // Files the unpacking skipped are counted in too, so that they show
        // among what the mod holds.
        var files = Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(unpacked, f).Split(Path.DirectorySeparatorChar))
            .Concat((skipped ?? []).Select(s => s.Split('/')))
            .Where(parts => !parts.Contains("__MACOSX", StringComparer.OrdinalIgnoreCase)
                && !parts[^1].StartsWith("._", StringComparison.Ordinal))
            .ToList();
        return ReadFiles(files, unpacked, staging, archive, catalog, game, version) with
        {
            TopLevel = TopLevel(files),
            Skipped = skipped ?? [],
        };
    }

    /// <summary>
    /// What is at the top of what was unpacked, below any folder everything
    /// shares: its folders first, then its files.
    /// </summary>
    private static List<string> TopLevel(List<string[]> files)
    {
        var depth = 0;
        // Each step needs every path to have a folder at this depth with the same name, case
        // ignored, so a lone file at the top, or an empty list, stops it at depth zero.
        while (files.Count > 0 && files.All(p => p.Length > depth + 1
            && p[depth].Equals(files[0][depth], StringComparison.OrdinalIgnoreCase)))
            depth++;
        // A path longer than the shared depth plus one sits in a folder, shown once with a
        // trailing slash; a path exactly that long is a loose file.
        var folders = files.Where(p => p.Length > depth + 1).Select(p => p[depth] + "/");
        var loose = files.Where(p => p.Length == depth + 1).Select(p => p[depth]);
        var order = new List<string>();
        order.AddRange(folders.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase));
        order.AddRange(loose.Order(StringComparer.OrdinalIgnoreCase));
        return order;
    }

    private static ModInstallPlan ReadFiles(List<string[]> files, string unpacked,
        string staging, string archive, ModCatalog catalog, GameKind game, string? version)
    {
        // A mod's own manifest at the top of the archive, or one folder down,
        // says what the mod is.
        var manifests = files.Where(p => p.Length <= 2
            && p[^1].Equals("mod.jsonc", StringComparison.OrdinalIgnoreCase)).ToList();
        // Two manifests mean the archive holds several mods, and the first folder of each is
        // named; a manifest at the top names itself.
        if (manifests.Count > 1)
            throw new ModInstallException(
                () => Strings.N("launcher.mod_install.several_mods", manifests.Count,
                    string.Join(", ", manifests.Select(m => m[0]))));
        // A manifest at the top means the unpacked folder is the mod; one folder down, that folder
        // is.
        if (manifests.Count == 1)
            return ReadPelbeniaMod(manifests[0].Length == 1 ? unpacked
                : Path.Combine(unpacked, manifests[0][0]), staging, unpacked, catalog, game);

        // A mod that ships a tslpatchdata folder, or the patcher itself, is a
        // TSLPatcher mod.
        if (files.Any(p => PatcherFiles.Contains(p[^1])
            || p.Contains("tslpatchdata", StringComparer.OrdinalIgnoreCase)))
            return ReadTslPatcher(files, unpacked, staging, archive, catalog, game, version);

        return WrapOldMod(files, unpacked, staging, archive, catalog, game);
    }

    /// <summary>
    /// A mod applied by TSLPatcher rather than dropped in as it comes: its
    /// patch data is kept in the mod, beside a manifest of Pelbenia's own.
    /// </summary>
    private static ModInstallPlan ReadTslPatcher(List<string[]> files, string unpacked,
        string staging, string archive, ModCatalog catalog, GameKind game, string? version)
    {
        string patchData;
        TslPatchInfo info;
        try
        {
            patchData = TslPatchRun.FindPatchData(unpacked);
            info = TslPatchRun.Inspect(patchData);
        }
        catch (TslPatchException e)
        {
            throw new ModInstallException(e.Message, e.Text);
        }

        var title = info.Title.Length > 0 ? info.Title : Title(archive);
        // A patcher that names no game is taken as suiting any game.
        if (info.Game is { } wanted && wanted != game)
            throw new ModInstallException(() => Strings.T("launcher.mod_install.wrong_game",
                title, wanted, game));

        // A known caption gives the id first; only a patcher without a caption falls back on the
        // archive's name below.
        var id = KnownTslPatcherId(info.Caption) ?? Id(title);
        // A patcher without a caption can still be told by its archive's name.
        if (info.Caption.Length == 0)
        {
            var known = KnownTslPatcherMods.IdOfDownload(Title(archive));
            if (known != null)
            {
                id = known;
                // A version given by the caller is kept over one read from the download's name.
                version ??= KnownTslPatcherMods.VersionInDownload(Title(archive));
                title = KnownTslPatcherMods.TitleOfDownloadMod(id) ?? title;
            }
        }
        // A recommended mod goes by the title Pelbenia knows it by.
        var recommended = RecommendedMods.ById(id);
        if (recommended != null) title = recommended.Title;
        var folder = Path.Combine(staging, "mod");
        Directory.CreateDirectory(folder);
        // Bundled talk tables are put aside before the patch data is moved,
        // while they can still be found there.
        var spared = TslBundledTlk.Keep(id, patchData, unpacked, folder);
        // The patch data leaves the unpacked tree here, so the bundled talk tables must have been
        // kept before this line.
        Directory.Move(patchData, Path.Combine(folder, "tslpatcher"));
        var tslPatcher = Path.Combine(folder, "tslpatcher");
        version ??= RecommendedMods.RecogniseOnInstall(id, tslPatcher, folder, info.Version);
        PelbeniaModOutput.WriteManifest(folder, id, title, game, version,
            Path.GetFileName(archive), info.Caption);
        // What the patcher brought in, gone from the leftovers: what is left
        // is what the mod left outside it, and a mod whose only contents are
        // the patcher has nothing outside it at all.
        var inTslPatcher = Directory.GetFiles(Path.Combine(folder, "tslpatcher"), "*",
            SearchOption.AllDirectories).Length + spared;
        return new ModInstallPlan(staging, folder, ModReader.Read(folder), 0,
            Math.Max(0, files.Count - inTslPatcher),
            Installed(catalog, id)) { IsTslPatcher = true };
    }

    /// <summary>The mod Pelbenia knows by this patcher caption, if any.</summary>
    internal static string? KnownTslPatcherId(string? caption)
        => KnownTslPatcherMods.IdOf(caption);

    /// <summary>A folder holding a mod Pelbenia's own way: checked and filed.</summary>
    private static ModInstallPlan ReadPelbeniaMod(string folder, string staging, string unpacked,
        ModCatalog catalog, GameKind game)
    {
        Mod mod;
        try
        {
            mod = ModReader.Read(folder);
        }
        catch (InvalidDataException e)
        {
            // The folder's path is cut from the message so the problem names paths inside the mod
            // only.
            var problem = e.Message.Replace(folder + Path.DirectorySeparatorChar, "");
            throw new ModInstallException(() => Strings.T("launcher.mod_install.unreadable", problem));
        }

        if (!mod.Games.Contains(game))
            throw new ModInstallException(() => Strings.T("launcher.mod_install.wrong_game",
                mod.Title, ListAnd([.. mod.Games.Select(g => g.ToString())]), game));
        return new ModInstallPlan(staging, folder, mod, 0, 0,
            Installed(catalog, mod.Id));
    }

    /// <summary>
    /// A mod Pelbenia does not understand: whatever game files it ships are
    /// gathered together and wrapped in a manifest of Pelbenia's own.
    /// </summary>
    private static ModInstallPlan WrapOldMod(List<string[]> files, string unpacked,
        string staging, string archive, ModCatalog catalog, GameKind game)
    {
        // What goes into the mod, and where each piece is to go in it.
        var kept = new List<(string[] Parts, string Target)>();
        foreach (var parts in files)
        {
            var target = Target(parts);
            if (target != null) kept.Add((parts, target));
        }

        // An archive with no file the game reads has nothing to wrap.
        if (kept.Count == 0)
            throw new ModInstallException(() => Strings.T("launcher.mod_install.no_game_files"));

        // A mod that offers a choice of options cannot be wrapped without
        // knowing which one is wanted.
        CheckOneChoice(kept);

        var title = Title(archive);
        var id = Id(title);
        var folder = Path.Combine(staging, "mod");
        foreach (var (parts, target) in kept)
        {
            var destination = Path.Combine(folder, target);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Files are moved rather than copied, so the unpacked tree must not be read again
            // after this.
            File.Move(Path.Combine(unpacked, Path.Combine(parts)), destination);
        }

        WriteManifest(folder, id, title, "Installed from " + Path.GetFileName(archive) + ".", game);
        // Kept files count as installed; the rest of the archive counts as left behind.
        return new ModInstallPlan(staging, folder, ModReader.Read(folder),
            kept.Count, files.Count - kept.Count,
            Installed(catalog, id));
    }

    /// <summary>Where a file of a foreign mod belongs in Pelbenia's layout, if at all.</summary>
    private static string? Target(string[] parts)
    {
        var name = parts[^1];
        var extension = Path.GetExtension(name);
        var module = ModuleFiles.Contains(extension);
        var movie = extension.Equals(".bik", StringComparison.OrdinalIgnoreCase);
        if (!module && !movie && !AssetFiles.Contains(extension)) return null;
        // A game's own folder inside the mod told us where its files belong.
        var folder = Array.FindIndex(parts, 0, parts.Length - 1, GameInstall.ModDataFolderNames.Contains);
        if (folder >= 0)
        {
            var kept = parts[folder].ToLowerInvariant();
            // The data folder's name is lowered and everything below it is kept as it was.
            return Path.Combine([kept, .. parts[(folder + 1)..]]);
        }
        // Without such a folder, the extension alone decides: modules, then movies, then assets.
        return Path.Combine(module ? "modules" : movie ? "movies" : "assets", name);
    }

    /// <summary>
    /// Turns down a mod whose files would land in the same place more than
    /// once, or that sits in folders of options: which one to take is a
    /// choice, and it is not guessed at.
    /// </summary>
    private static void CheckOneChoice(List<(string[] Parts, string Target)> kept)
    {
        var shared = 0;
        // Counts the folder levels every kept file shares, always stopping above each file's own
        // name, so a mod wrapped in one outer folder is judged by the folders under it. Option
        // folders are looked for only below that shared part.
        while (shared < kept[0].Parts.Length - 1
            && kept.All(k => k.Parts.Length - 1 > shared
                && k.Parts[shared].Equals(kept[0].Parts[shared], StringComparison.OrdinalIgnoreCase)))
            shared++;
        // Files that would land on the same target, and files under a folder named like an option,
        // are each traced back to their first folder below the shared part; a file lying at that
        // level is named "the top folder" instead.
        var choices = kept
            .GroupBy(k => k.Target, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g)
            .Concat(kept.Where(k => k.Parts[shared..^1].Any(p => OptionFolder().IsMatch(p))))
            .Select(k => k.Parts.Length - 1 > shared ? k.Parts[shared] : "the top folder")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (choices.Count > 0)
            throw new ModInstallException(() => Strings.T("launcher.mod_install.options_unsupported",
                string.Join(", ", choices)));
    }

    /// <summary>Folder names that mark a mod's options and variants.</summary>
    [GeneratedRegex("option|alternat|variant|version", RegexOptions.IgnoreCase)]
    private static partial Regex OptionFolder();

    /// <summary>The title in a manifest, with the quoted value that follows it.</summary>
    [GeneratedRegex("(\"title\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"")]
    private static partial Regex TitleWord();

    /// <summary>The description an install writes into a manifest of Pelbenia's own.</summary>
    public static bool IsInstallNote(string description)
        => description.EndsWith('.') && (description.StartsWith("Installed from ", StringComparison.Ordinal)
            || description.StartsWith("A TSLPatcher mod, applied by Pelbenia. Installed from ", StringComparison.Ordinal));

    /// <summary>The Windows name browsers give a second download of the same mod: "Name (2)".</summary>
    [GeneratedRegex(@"\s*\(\d+\)$")]
    private static partial Regex DownloadCopy();

    /// <summary>The Nexus file stamp a mod's name ends with: ...-1-0-1642176768.</summary>
    [GeneratedRegex(@"-\d+(?:-[0-9A-Za-z]+)*-\d{10}$")]
    private static partial Regex NexusSuffix();

    /// <summary>The manifest for files that arrive without one.</summary>
    private static void WriteManifest(string folder, string id, string title, string description, GameKind game)
    {
        var manifest = new MemoryStream();
        using (var writer = new Utf8JsonWriter(manifest, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", 1);
            writer.WriteString("id", id);
            writer.WriteStartArray("game");
            writer.WriteStringValue(game.ToString());
            writer.WriteEndArray();
            writer.WriteString("title", title);
            writer.WriteString("description", description);
            writer.WriteEndObject();
        }
        // The JSON is written to memory first and turned to text once the writer is disposed and
        // flushed.
        File.WriteAllText(Path.Combine(folder, "mod.jsonc"), Encoding.UTF8.GetString(manifest.ToArray()));
    }

    /// <summary>A mod's name, from the archive it was downloaded as.</summary>
    internal static string Title(string archive)
    {
        var name = Path.GetFileNameWithoutExtension(archive);
        // "Robes (2).zip" gives "Robes" before the Nexus stamp is taken off.
        name = DownloadCopy().Replace(name, "");
        // "Better_Robes-123-1-0-1642176768" becomes "Better Robes": the stamp goes, then
        // underscores become spaces.
        name = NexusSuffix().Replace(name, "").Replace('_', ' ').Trim();
        return name.Length > 0 ? name : "Unnamed mod";
    }

    /// <summary>A mod's folder name, from its title.</summary>
    internal static string Id(string title)
    {
        var id = new StringBuilder();
        // Each run of other characters becomes one hyphen and none leads: "Jedi's Robes!" gives
        // "jedi-s-robes".
        foreach (var c in title.ToLowerInvariant())
            if (char.IsAsciiLetterOrDigit(c)) id.Append(c);
            else if (id.Length > 0 && id[^1] != '-') id.Append('-');
        // After the cut at 60 characters a trailing hyphen is trimmed; a title with no ASCII
        // letters or digits gives "mod".
        var result = id.ToString(0, Math.Min(id.Length, 60)).TrimEnd('-');
        return result.Length > 0 ? result : "mod";
    }

    /// <summary>A mod that is already installed by this name, to be replaced rather than kept.</summary>
    private static ModEntry? Installed(ModCatalog catalog, string id)
        => catalog.Entries.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// The folder a mod is installed into: one no file or folder has taken
    /// yet, so that two mods with the same name do not collide.
    /// </summary>
    private static string FreeFolder(string modsFolder, string id)
    {
        var folder = Path.Combine(modsFolder, id);
        // The bare id is tried first, then id-2, id-3 and onward, passing over files as well as
        // folders.
        for (var n = 2; Directory.Exists(folder) || File.Exists(folder); n++)
            folder = Path.Combine(modsFolder, $"{id}-{n}");
        return folder;
    }

    /// <summary>
    /// Beside the mods folder, never inside it: the folder scan must not hand
    /// an unpacking archive to its own readers.
    /// </summary>
    internal static string StagingRoot(string modsFolder)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(modsFolder)
                .TrimEnd(Path.DirectorySeparatorChar))!, StagingFolder);

    /// <summary>Leftovers of an install that died before it could clean up.</summary>
    private static void Clear(string root)
    {
        // A first install has no staging root yet, so there is nothing to clear.
        if (!Directory.Exists(root)) return;
        // Only folders are removed; loose files in the root stay.
        foreach (var leftover in Directory.GetDirectories(root)) TryDelete(leftover);
    }

    private static void TryDelete(string folder)
    {
        // Checking first means a folder that is already gone is passed over quietly.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        // Both can be the state a leftover is in - locked by whatever was last
        // open in it, or already gone between the check and the delete - and
        // a folder that cannot go is left for the next pass rather than
        // failing an install that already happened.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
