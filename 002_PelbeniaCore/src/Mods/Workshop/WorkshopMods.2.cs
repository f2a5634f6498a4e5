using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
/// A downloaded Workshop item as a <see cref="Mod"/>. A downloaded item is a mod, by the same
/// definition as one under the mods folder: a folder of <c>.erf</c>s, nothing else counting as
/// the user's copy. So installing then reduces to "the mod is on", which is what puts it last.
/// </summary>
public static class WorkshopMods
{
    /// <summary>
    /// Mod ids built from this prefix are parsed back by ItemIdOf, which also requires the rest to
    /// be a valid item id, so changing it orphans every saved Workshop mod id.
    /// </summary>
    public const string IdPrefix = "workshop-";

    /// <summary>The id a Workshop item's mod wears in the page's entry list.</summary>
    public static string ModIdOf(string itemId) => IdPrefix + itemId;

    /// <summary>The item a Pelbenia Workshop mod stands for, or null: every Pelbenia Workshop mod is one.</summary>
    public static string? ItemIdOf(string modId) =>
        modId.StartsWith(IdPrefix, StringComparison.Ordinal) && WorkshopAcf.IsItemId(modId[IdPrefix.Length..])
            ? modId[IdPrefix.Length..]
            : null;

    /// <summary>Whether this mod stands for a Workshop item. A copy of Workshop's in the standard location does not count.</summary>
    public static bool IsWorkshopId(string modId) => ItemIdOf(modId) is not null;

    /// <summary>A downloaded item as a <see cref="Mod"/>, described by the library's own description file, in English.</summary>
    public static Mod ModFor(WorkshopItem item) => item.Folder is { } folder
        ? ModFor(item.Id, folder, item.Manifest ?? "")
        : throw new InvalidOperationException($"Workshop item {item.Id} isn't installed.");

    /// <summary>A folder in the library as a Workshop mod, or null when it isn't one.</summary>
    public static Mod? FromFolder(string folder)
    {
        // Both checks are needed: a path can look like an item folder yet be gone, and an existing
        // folder elsewhere is not a Workshop mod.
        if (!WorkshopLibrary.IsItemFolder(folder) || !Directory.Exists(folder)) return null;
        // Trimming first matters: with a trailing separator GetFileName returns an empty string,
        // and the item id would be lost.
        var id = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));

        // An unreadable or missing ACF still yields a mod, just with an empty manifest, so a
        // damaged library does not hide downloaded items.
        var manifest = "";
        try
        {
            var acf = WorkshopLibrary.AcfBeside(folder);
            // Only the entry whose id matches this folder and which has an installed section
            // supplies the manifest; any other case keeps the empty one.
            if (File.Exists(acf) && WorkshopAcf.Parse(File.ReadAllText(acf)).Entries.FirstOrDefault(e => e.Id == id) is { Installed: { } its })
                manifest = its.Get("manifest") ?? "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { }

        return ModFor(id, folder, manifest);
    }

    /// <summary>
    /// Name and description are taken in English whatever the UI language, so the stored mod does
    /// not change when the user switches language.
    /// </summary>
    private static Mod ModFor(string itemId, string folder, string manifest) => new(
        ModIdOf(itemId), [GameKind.TSL], manifest,
        Strings.InEnglish(() => KnownWorkshopItems.DisplayName(itemId)),
        Strings.InEnglish(() => KnownWorkshopItems.DisplayDescription(itemId)),
        folder, [])
    { WorkshopItem = itemId };
}
