using System.IO;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Mods.TslPatcher;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>One file two mods change: the one that beats the other takes it.</summary>
public sealed record WorkshopOverlap(string File, string Earlier, string Later);

/// <summary>What a load order leaves to whoever's later.</summary>
/// <remarks>Only an overlap involving a Workshop mod is warned about.</remarks>
public static class WorkshopOverlaps
{
    /// <summary>Every overlap among the enabled mods' folders, in order.</summary>
    public static IReadOnlyList<WorkshopOverlap> Find(IReadOnlyList<string> modFolders)
    {
        var overlaps = new List<WorkshopOverlap>();
        if (modFolders.Count < 2 || !modFolders.Any(WorkshopLibrary.IsItemFolder))
        {
            // One mod has nothing to collide with — and neither does a library without a
            // single Workshop item, which is the common case and isn't worth walking every
            // folder closely enough to catalog its assets.
            return overlaps;
        }
        // Case-insensitive, so "X.TGA" in one mod and "x.tga" in another are the same file. The
        // value is the last folder to claim it.
        var indexOf = new Dictionary<string, (string Folder, bool Known)>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in modFolders)
        {
            bool known = WorkshopLibrary.IsItemFolder(folder);
            // A folder that isn't a Workshop item and that the patch cache manages is skipped.
            if (!known && TslPatchCache.IsManaged(folder))
            {
                continue;
            }
            // Overlaps name a mod by its folder's last path segment.
            string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            foreach (var (file, shown) in FilesOf(folder))
            {
                if (indexOf.TryGetValue(file, out var prior))
                {
                    // Two non-Workshop mods replacing each other's file aren't reported. A pair is
                    // warned about only when either side is a Workshop item.
                    if (known || prior.Known)
                    {
                        overlaps.Add(new WorkshopOverlap(shown, prior.Folder, name));
                    }
                }
                // Updated even when nothing is reported, so each later mod is compared with the
                // latest owner. With A, B and C all holding x, that reports A→B and then B→C.
                indexOf[file] = (name, known);
            }
        }
        return overlaps;
    }

    private static bool IsImage(ResourceType type) =>
        type is ResourceType.Tga or ResourceType.Dds or ResourceType.Tpc;

    private static IEnumerable<(string File, string Shown)> FilesOf(string folder)
    {
        // A texture's .tga and .tpc are one overlap.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var (source, option) = ModAssetsSource.AssetsOf(folder);
        if (Directory.Exists(source))
        {
            // Ordinal sort makes the file that labels a shared image key (x.tga before x.tpc)
            // independent of enumeration order.
            foreach (string file in Directory.EnumerateFiles(source, "*", option)
                         .Order(StringComparer.Ordinal))
            {
                // Names that don't parse as a resource are ignored.
                if (!ResourceId.TryParseListedFile(Path.GetFileName(file), out var id))
                {
                    continue;
                }
                // Tga, Dds and Tpc with one resref share a key, so x.tga in one mod still collides
                // with x.tpc in another.
                string key = IsImage(id.Type) ? $"{id.ResRef}.(image)" : id.ToString();
                if (seen.Add(key))
                {
                    // The shown label names what's on disk.
                    yield return (key, id.ToString());
                }
            }
        }
        foreach (string data in GameInstall.ModDataFolderNames)
        {
            string dir = PathUtil.ResolveCaseInsensitive(folder, data);
            if (dir is null || !Directory.Exists(dir))
            {
                continue;
            }
            foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Separators become '/' and case is lowered, so the same relative path matches
                // across mods.
                string shown = (data + "/" + Path.GetRelativePath(dir, file).Replace('\\', '/'))
                    .ToLowerInvariant();
                yield return (shown, shown);
            }
        }
        string tlk = PathUtil.ResolveCaseInsensitive(folder, "dialog.tlk");
        if (tlk is not null && File.Exists(tlk))
        {
            yield return ("dialog.tlk", "dialog.tlk");
        }
    }
}
