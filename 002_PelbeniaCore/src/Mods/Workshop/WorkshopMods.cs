using System.IO;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>How Workshop items appear to the mod list.</summary>
public static class WorkshopMods
{
    /// <summary>Prefix of every Workshop item's mod id.</summary>
    public const string IdPrefix = "workshop-";

    /// <summary>The mod id for a Workshop item.</summary>
    public static string ModIdOf(string itemId) => IdPrefix + itemId;

    /// <summary>The item id an id was made from, or <c>null</c> if it isn't a Workshop one.</summary>
    public static string? ItemIdOf(string modId) =>
        modId.StartsWith(IdPrefix, StringComparison.Ordinal)
            && WorkshopAcf.IsItemId(modId[IdPrefix.Length..])
                ? modId[IdPrefix.Length..]
                : null;

    /// <summary>Whether an id is a Workshop item's.</summary>
    public static bool IsWorkshopId(string modId) => ItemIdOf(modId) is not null;

    /// <summary>The mod a downloaded item is installed as.</summary>
    public static Mod ModFor(WorkshopItem item)
    {
        // A catalog item with no folder has nothing on disk for the mod to point at, so this
        // throws instead of building one.
        var folder = item.Folder
            ?? throw new InvalidOperationException($"Workshop item {item.Id} isn't installed.");
        // A missing manifest becomes "", matching what FromFolder passes when the .acf is absent
        // or unreadable.
        return ModFor(item.Id, folder, item.Manifest ?? "");
    }

    /// <summary>The mod a downloaded item found on disk is installed as, or <c>null</c> if
    /// the folder isn't one.</summary>
    /// <remarks>Reconstructs what <see cref="ModFor"/> knew from the catalog entry — the
    /// folder's own name is the item id, and the manifest is the item's manifest when its
    /// .acf is still there.</remarks>
    public static Mod? FromFolder(string folder)
    {
        // A path outside the Workshop layout, or one no longer on disk, isn't a mod.
        if (!WorkshopLibrary.IsItemFolder(folder) || !Directory.Exists(folder))
        {
            return null;
        }
        // Trimming first matters: with a trailing separator, GetFileName returns "" instead of the
        // item id.
        string id = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        string manifest = "";
        try
        {
            string acf = WorkshopLibrary.AcfBeside(folder);
            if (File.Exists(acf))
            {
                // Keyed on the folder's own id rather than taken as the root's only
                // entry: the file may cover more than one item.
                manifest = WorkshopAcf.Parse(File.ReadAllText(acf)).Entries
                    .FirstOrDefault(e => e.Id == id)?.Installed?.Get("manifest") ?? "";
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
            // Unreadable → no manifest.
        }
        // Built the same way as the catalog path, so a folder found on disk gets the same mod id
        // as its catalog entry.
        return ModFor(id, folder, manifest);
    }

    /// <summary>
    /// Every Workshop mod targets only GameKind.TSL and has no fixes. WorkshopItem keeps the bare
    /// item id beside the prefixed mod id.
    /// </summary>
    private static Mod ModFor(string itemId, string folder, string manifest) =>
        new(ModIdOf(itemId), new[] { GameKind.TSL }, manifest,
            Strings.InEnglish(() => KnownWorkshopItems.DisplayName(itemId)),
            Strings.InEnglish(() => KnownWorkshopItems.DisplayDescription(itemId)),
            folder, Array.Empty<ModFix>())
        { WorkshopItem = itemId };
}
