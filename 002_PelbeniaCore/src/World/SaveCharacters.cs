namespace Pelbenia.Core.World;

/// <summary>
/// A campaign's place in the character selector: its key and the character name it is shown
/// under, standing for every save folder of that campaign.
/// </summary>
public readonly record struct SaveGroup(string Key, string Name)
{
    /// <summary>
    /// This world's group: its campaign key and the name its saves are filed under.
    /// </summary>
    public static SaveGroup ForWorld(GameWorld world)
        => new(SaveCampaign.ForWorld(world), SaveCharacterName.ForWorld(world));
}

/// <summary>
/// The character selector's groups, as rebuilt every time the save menu opens.
/// </summary>
public static class SaveCharacters
{
    /// <summary>Every campaign, newest first, named by its newest save that carries a name.</summary>
    public static List<SaveGroup> Groups(IEnumerable<SaveEntry> rows)
    {
        var list = new List<SaveGroup>();
        // Processed newest first, so the first row of each key fixes the group's position and
        // name.
        foreach (var row in SaveList.NewestFirst(rows))
        {
            var key = row.Group;
            // Rows with no campaign key belong to no group and are never listed.
            if (key.Length == 0)
            {
                continue;
            }

            var index = list.FindIndex(g => string.Equals(g.Key, key, StringComparison.Ordinal));
            if (index < 0)
            {
                list.Add(new SaveGroup(key, row.PcName));
                continue;
            }

            // The newest row names the group; an older one only fills a name the newer rows left empty.
            var existing = list[index];
            if (existing.Name.Length == 0 && row.PcName.Length > 0)
            {
                list[index] = existing with { Name = row.PcName };
            }
        }
        return list;
    }

    /// <summary>The names alone, which is what is printed.</summary>
    public static List<string> Names(IEnumerable<SaveEntry> rows)
        => Groups(rows).Select(g => g.Name).ToList();

    /// <summary>
    /// Opens the selector on <paramref name="current"/> where it has a key, else on the first
    /// group.
    /// </summary>
    public static (List<SaveGroup> Groups, int Index) Open(IEnumerable<SaveEntry> rows, SaveGroup? current)
    {
        var groups = Groups(rows);
        // A current group with an empty key cannot be matched, so the selector opens on index 0.
        if (current is not { Key.Length: > 0 } now)
        {
            return (groups, 0);
        }

        var index = groups.FindIndex(g => string.Equals(g.Key, now.Key, StringComparison.Ordinal));
        if (index >= 0)
        {
            return (groups, index);
        }

        // A campaign with no saves yet is still shown: open on it, first, rather than on
        // somebody else's saves.
        groups.Insert(0, now);
        // The inserted group sits only in this returned list and is gone on the next rebuild.
        return (groups, 0);
    }

    /// <summary>
    /// Just the rows this selector's page draws: the group's own rows, rows of no group, and the
    /// `NEW` slot, moved to the front.
    ///
    /// `null` draws everything.
    /// </summary>
    public static List<SaveEntry> Visible(IEnumerable<SaveEntry> rows, string? key)
    {
        var list = new List<SaveEntry>();
        foreach (var row in rows)
        {
            if (key is not null && !row.IsNewSlot)
            {
                var group = row.Group;
                // Rows with no group show on every page, so ungrouped saves are never hidden.
                if (group.Length > 0 && !string.Equals(group, key, StringComparison.Ordinal))
                {
                    continue;
                }
            }
            list.Add(row);
        }

        var slot = list.FindIndex(r => r.IsNewSlot);
        // Only moved when it is not already first; -1 means there is no new slot.
        if (slot > 0)
        {
            var blank = list[slot];
            list.RemoveAt(slot);
            list.Insert(0, blank);
        }
        return list;
    }

    /// <summary>
    /// Steps through the groups and wraps around at either end.
    /// </summary>
    public static int Step(int index, int direction, int count)
        => count > 0 ? ((index + direction) % count + count) % count : 0;
}
