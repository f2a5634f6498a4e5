using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Core.Mods;

/// <summary>One mod the catalog found: the mod as read from its folder, or why it couldn't be read.</summary>
/// <param name="Id">The mod's id; the folder's name when the mod couldn't be read.</param>
/// <param name="Folder">Where its files live.</param>
/// <param name="Mod">The mod, null when it couldn't be read.</param>
/// <param name="Problem">Why the mod couldn't be read, null when it could.</param>
/// <param name="Shipped">The mod is Pelbenia's own, on and off by <see cref="ModSettings.PelbeniaMods"/>.</param>
public sealed record ModEntry(string Id, string Folder, Mod? Mod, string? Problem, bool Shipped)
{
    /// <summary>The downloaded Workshop item the mod stands for, null for any other mod.</summary>
    public WorkshopItem? Workshop { get; init; }

    public bool IsWorkshop => Workshop is not null;

    /// <summary>Why the mod's TSLPatcher build failed, null when it didn't.</summary>
    public string? BuildProblem { get; init; }
}
