using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Game;

/// <summary>
/// The module descriptor's fields a loader consumes: the destination area (the area list's
/// first entry) and the entry spawn.
/// </summary>
public sealed class ModuleInfo
{
    /// <summary>The destination area RESREF, from the descriptor's first Mod_Area_list entry.</summary>
    public required string AreaName { get; init; }

    /// <summary>
    /// The entry spawn: Mod_Entry_X/Y/Z straight from the descriptor.
    /// </summary>
    public required Vector3 EntryPosition { get; init; }

    /// <summary>The entry heading's vector, from Mod_Entry_Dir_X/Y.</summary>
    public required Vector2 EntryDirection { get; init; }

    /// <summary>
    /// Reads the destination and spawn from a parsed module descriptor.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// The module names no area; <paramref name="module"/> only names the module in the message.
    /// </exception>
    public static ModuleInfo Read(GffFile ifo, string? module = null)
    {
        var root = ifo.Root;
        var areas = root.GetList("Mod_Area_list");
        // Only the first entry is read; any further areas in the list are ignored.
        var area = areas.Count > 0 ? areas[0].GetString("Area_Name", "") : "";
        // A missing list and an empty first name both fail here, so AreaName is never empty.
        if (area.Length == 0)
        {
            throw new InvalidDataException(
                $"Module '{module ?? "?"}' has no area: its module.ifo's Mod_Area_list " +
                $"{(areas.Count == 0 ? "is empty" : "has an empty Area_Name in its first entry")} " +
                $"(a module loads the area named by Mod_Area_list's first entry; Mod_Entry_Area isn't used).");
        }
        // The entry fields are read as given; the heading vector is not normalized.
        return new ModuleInfo
        {
            AreaName = area,
            EntryPosition = new Vector3(root.GetFloat("Mod_Entry_X"), root.GetFloat("Mod_Entry_Y"),
                                        root.GetFloat("Mod_Entry_Z")),
            EntryDirection = new Vector2(root.GetFloat("Mod_Entry_Dir_X"), root.GetFloat("Mod_Entry_Dir_Y")),
        };
    }

    /// <summary>Loads <c>module.ifo</c> from the manager's current module.</summary>
    public static ModuleInfo Load(ResourceManager resources)
        => Read(GffFile.Read(resources.Read("module", ResourceType.Ifo), resources.TextPage),
                resources.CurrentModule);
}
