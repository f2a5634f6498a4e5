namespace Pelbenia.Core.Mods.Workshop;
/// <summary>Builds the rows the dialog shows, one per workshop item.</summary>
public static class WorkshopRows
{
    /// <summary>
    /// One row per snapshot item, in snapshot order. A null overlaps list gives every row an empty
    /// overlap list.
    /// </summary>
    public static IReadOnlyList<WorkshopRow> For(WorkshopSnapshot snapshot, ModCatalog catalog,
        ModSettings settings, WorkshopRecord record, IReadOnlyList<WorkshopOverlap> overlaps) {
        var rows = new List<WorkshopRow>();
        foreach (WorkshopItem item in snapshot.Items) {
            // Only workshop entries match, and the first entry with the item's mod id is used.
            ModEntry? entry = catalog.Entries
                .FirstOrDefault(e => e.IsWorkshop && e.Id == item.ModId);
            // Items without a catalog entry fall back to the workshop setting.
            bool enabled = entry != null ? ModChoices.IsOn(settings, entry) : WorkshopStartWait.IsOn(settings, item.Id);

            // The overlaps this item takes part in.
            List<WorkshopOverlap> with = overlaps == null ? null
                : overlaps.Where(o => o.Earlier == item.Id || o.Later == item.Id).ToList();

            // The changed flag is only set for installed items.
            rows.Add(new WorkshopRow(
                item,
                entry,
                enabled,
                item.IsInstalled && record.ChangedSinceSeen(item),
                record.DisplayName(item.Id),
                with ?? new List<WorkshopOverlap>()) {
                Names = record.DisplayName,
            });
        }
        return rows;
    }
}
