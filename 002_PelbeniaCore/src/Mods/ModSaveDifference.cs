using System.Collections.Generic;

namespace Pelbenia.Core.Mods;

/// <summary>
/// The gap between the mods a campaign was started with and the
/// mods on now.
/// </summary>
public sealed record ModSaveDifference(
    IReadOnlyList<SavedMod> Missing,
    IReadOnlyList<SavedMod> Added,
    IReadOnlyList<(SavedMod Was, SavedMod Now)> Changed) {

    /// <summary>
    /// True only when all three lists are empty; an empty save against no mods on counts as no
    /// difference.
    /// </summary>
    public bool None => Missing.Count == 0 && Added.Count == 0 && Changed.Count == 0;
}
