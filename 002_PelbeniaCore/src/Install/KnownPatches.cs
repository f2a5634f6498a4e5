using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Recommended;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Install;

/// <summary>
/// Patches a player may have applied to the game folder by hand, recognised by their marks, and
/// the mod Pelbenia manages for each: the recommended mods that name a <see cref="RecommendedMod.KnownPatchId"/>.
/// </summary>
public static class KnownPatches
{
    private static IEnumerable<RecommendedMod> Known => RecommendedMods.BuiltIn.Where(m => m.KnownPatchId is not null);

    /// <summary>The mod ids a known patch stands for.</summary>
    public static IReadOnlyCollection<string> ManagedIds => Known.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);

    /// <summary>The managed mod a patch stands for, or null when the patch is unknown.</summary>
    public static string? ManagedIdOf(string patchId) => Known.FirstOrDefault(m => m.KnownPatchId == patchId)?.Id;

    /// <summary>The patch's title, or its id when unknown.</summary>
    public static string NameOf(string patchId) => Known.FirstOrDefault(m => m.KnownPatchId == patchId)?.Title ?? patchId;

    /// <summary>The line that tells the player the game folder already has the patch.</summary>
    public static string FoundLine(string patchId) => Strings.T("launcher.install.patch_found", NameOf(patchId));

    /// <summary>
    /// Why the managed mod is left out: the game folder already carries its patch. Null when none
    /// of the found patches stands for it.
    /// </summary>
    public static string? LeftOutReason(string modId, IEnumerable<string> foundIds)
    {
        var patch = foundIds.FirstOrDefault(id => ManagedIdOf(id) == modId);
        return patch is null ? null : Strings.T("launcher.mods.left_out_in_game_folder", NameOf(patch));
    }

    /// <summary>One line for each found patch whose managed mod the settings also switch on.</summary>
    public static IReadOnlyList<string> Duplicates(IEnumerable<string> patchIds, ModSettings settings)
        => patchIds.Where(id => ManagedIdOf(id) is { } managed && settings.LoadOrder.Contains(managed))
            .Select(id => Strings.T("launcher.mods.duplicate_patch", NameOf(id))).ToList();

    /// <summary>
    /// The known patches of the game whose every mark holds in the folder; a patch with no mark is
    /// never found.
    /// </summary>
    public static IReadOnlyList<RecognisedPatch> Find(string gameFolder, GameKind game)
    {
        var found = new List<RecognisedPatch>();
        foreach (var mod in Known.Where(m => m.Game == game))
        {
            if (mod.CurrentMarks.Count > 0 && mod.CurrentMarks.All(m => Holds(gameFolder, m)))
                found.Add(new RecognisedPatch(mod.KnownPatchId!,
                    mod.CurrentMarks.Select(m => m.Resource is null ? m.File : $"{m.File}: {m.Resource}").ToList()));
        }
        return found;
    }

    /// <summary>Whether the file is in the folder (without regard to case) and holds the resource, if the mark names one.</summary>
    private static bool Holds(string gameFolder, RecommendedMark mark)
    {
        var path = PathUtil.ResolveCaseInsensitive(gameFolder, mark.File);
        if (path is null || !File.Exists(path))
            return false;
        if (mark.Resource is null)
            return true;
        try
        {
            using var erf = ErfFile.Open(path);
            return erf.Contains(new ResourceId(Path.GetFileNameWithoutExtension(mark.Resource),
                ResourceTypes.FromExtension(Path.GetExtension(mark.Resource))));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // An unreadable archive shows nothing.
            return false;
        }
    }
}
