using Pelbenia.Core.Install;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
/// Steam's AppWorkshop .acf — the item list for one game.
/// Both blocks together: "WorkshopItemsInstalled" and "WorkshopItemDetails" are read as one,
/// deduplicated by id, so an item listed in only one of them is still seen.
/// </summary>
public sealed record WorkshopAcf(
    IReadOnlyList<WorkshopAcf.Entry> Entries,
    bool NeedsUpdate,
    bool NeedsDownload)
{
    public static readonly WorkshopAcf Empty = new(Array.Empty<Entry>(), false, false);

    public sealed record Entry(string Id, VdfNode? Installed, VdfNode? Details);

    public static WorkshopAcf Parse(string text)
    {
        VdfNode root = Vdf.Parse(text);
        // A file without the AppWorkshop block throws rather than returning Empty; an AppWorkshop
        // block that lacks both item blocks parses to no entries.
        VdfNode block = root["AppWorkshop"] ?? throw new InvalidDataException("appworkshop acf: no AppWorkshop block.");
        VdfNode? installedBlock = block["WorkshopItemsInstalled"];
        VdfNode? detailsBlock = block["WorkshopItemDetails"];

        var entries = new List<Entry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The installed block is read first, so when an id appears in both blocks its position in
        // Entries comes from the installed block.
        foreach (VdfNode? group in new[] { installedBlock, detailsBlock })
        {
            if (group == null)
            {
                continue;
            }

            foreach ((string key, VdfNode node) in group.Children)
            {
                // Ids are ASCII digits only: the .acf is on-disk state this code must not
                // trust blindly.
                if (node.Value == null && IsItemId(key) && seen.Add(key))
                {
                    // Each entry pulls its node from both blocks by key, so an id seen first in
                    // the installed block still gets its details, and either side can be null.
                    entries.Add(new Entry(key, installedBlock?[key], detailsBlock?[key]));
                }
            }
        }

        // Only the exact value "1" sets these flags; a missing key or any other value reads as
        // false.
        return new WorkshopAcf(entries, block.Get("NeedsUpdate") == "1", block.Get("NeedsDownload") == "1");
    }

    /// <summary>
    /// For example, "1234" passes, while "", "12a" and any id longer than 20 characters fail.
    /// </summary>
    public static bool IsItemId(string id) => id.Length is > 0 and <= 20 && id.All(char.IsAsciiDigit);
}
