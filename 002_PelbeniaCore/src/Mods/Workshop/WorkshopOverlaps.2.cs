using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>Two downloaded items claiming the same file. The later one wins; the row names the pair, earlier first.</summary>
public sealed record WorkshopOverlap(string File, string Earlier, string Later);

/// <summary>
/// The collisions between downloaded items, by scanning their folders. Kept apart from the
/// page, whose rows it joins to one-line warnings.
/// </summary>
public static class WorkshopOverlaps
{
    /// <summary>
    /// Every claim made twice, among these folders. They are taken in the order given, which
    /// <see cref="WorkshopLibrary.Items()"/> promises is the order of installing.
    /// </summary>
    public static IReadOnlyList<WorkshopOverlap> Find(IReadOnlyList<string> modFolders)
    {
        // Folders outside the library are dropped before counting, so one Workshop item beside
        // ordinary mods reports no overlaps.
        var folders = modFolders.Where(WorkshopLibrary.IsItemFolder).ToList();
        List<WorkshopOverlap> found = [];
        if (folders.Count < 2) return found;

        // The later claim replaces the earlier one in the index, as it does in the game.
        Dictionary<string, string> last = new(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            var item = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            foreach (var file in FilesOf(folder))
            {
                // Each repeat is reported against the most recent earlier claimant only: three
                // items sharing a file give two overlaps, A–B and B–C, not A–C.
                if (last.TryGetValue(file, out var earlier)) found.Add(new WorkshopOverlap(file, earlier, item));
                last[file] = item;
            }
        }

        return found;
    }

    /// <summary>The files an item provides, as they are keyed in the game's index: its <c>.erf</c>s, its mod data folders' files, its <c>dialog.tlk</c>.</summary>
    private static IEnumerable<string> FilesOf(string folder)
    {
        // Only names that parse as listed resources count, and they are keyed by the parsed id, so
        // stray files in the assets folder never collide.
        var (assets, scope) = ModAssetsSource.AssetsOf(folder);
        if (Directory.Exists(assets))
            foreach (var file in Directory.EnumerateFiles(assets, "*", scope))
                if (ResourceId.TryParseListedFile(Path.GetFileName(file), out var id)) yield return id.ToString();

        foreach (var data in GameInstall.ModDataFolderNames)
            if (PathUtil.ResolveCaseInsensitive(folder, data) is { } dir && Directory.Exists(dir))
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    yield return $"{data}/{Path.GetRelativePath(dir, file).Replace('\\', '/')}".ToLowerInvariant();

        if (PathUtil.ResolveCaseInsensitive(folder, "dialog.tlk") is { } tlk && File.Exists(tlk)) yield return "dialog.tlk";
    }
}
