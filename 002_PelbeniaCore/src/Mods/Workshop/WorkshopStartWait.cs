namespace Pelbenia.Core.Mods.Workshop;
/// <summary>
/// Decides which workshop items a launch waits for while they are still downloading.
/// </summary>
public static class WorkshopStartWait
{
    /// <summary>
    ///     Whether a workshop item counts as switched on: not when the user was offered its mod and
    ///     left it out of the load order, nor when a known item stands for a mod already in the load order.
    /// </summary>
    public static bool IsOn(ModSettings settings, string itemId) {
        string modId = WorkshopMods.ModIdOf(itemId);
        // A mod that was offered and then left out of the load order stays off. A mod never
        // offered, or one already in the load order, passes this check.
        if (!settings.LoadOrder.Contains(modId) && settings.Offered.Contains(modId))
            return false;

        // An item not in the known list counts as on. A known item is off when the mod it stands
        // for is already in the load order.
        KnownWorkshopItem? known = KnownWorkshopItems.Of(itemId);
        return known == null || !settings.LoadOrder.Contains(known.StandsFor);
    }

    /// <summary>
    ///     The pending items that are switched on and have not been passed over.
    /// </summary>
    public static IReadOnlyList<WorkshopItem> ToWaitFor(WorkshopSnapshot snapshot, ModSettings settings,
        WorkshopRecord record)
        => snapshot.Items.Where(i => i.IsPending && IsOn(settings, i.Id) && !record.Passed(i)).ToList();

    /// <summary>
    ///     True once none of the waited-for items is still pending, including items that are gone.
    /// </summary>
    public static bool Done(WorkshopSnapshot now, IEnumerable<string> waited)
        => waited.All(id => now.Find(id) is not { IsPending: true });

    /// <summary>
    ///     The share downloaded, capped at <c>0.99</c>; <c>null</c> when the size is not known.
    /// </summary>
    public static double? Fraction(long downloaded, long? size)
        => size is > 0 ? Math.Clamp(downloaded / (double)size.Value, 0, .99) : null;
}
