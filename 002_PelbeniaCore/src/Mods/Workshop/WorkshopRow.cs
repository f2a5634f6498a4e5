using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods.Workshop;

/// <summary>
/// One downloaded item as a Mods-page row. Every property is plain data, and <see cref="ModEntry"/>
/// wraps the shared <see cref="Mod"/>.
/// </summary>
public sealed record WorkshopRow(
    WorkshopItem Item,
    ModEntry? Entry,
    bool On,
    bool Changed,
    string Name,
    IReadOnlyList<WorkshopOverlap> Overlaps)
{
    /// <summary>The row receives the same toggle every other mod row gets, when it has a mod.</summary>
    public bool ShowsToggle => Entry?.Mod is not null;

    /// <summary>The state on one line, when there is one worth a line: waiting for Steam, waiting on the game, or updated since last seen.</summary>
    public string? StateLabel => Item.State switch
    {
        WorkshopItemState.NotDownloaded => Strings.T("launcher.workshop.state_waiting"),
        WorkshopItemState.UpdateWaiting => Strings.T("launcher.workshop.state_update_waiting"),
        _ when Changed => Strings.T("launcher.workshop.state_updated"),
        _ => null,
    };

    /// <summary>Whether the row shows the collision warning rather than a blank.</summary>
    public bool Warning => Overlaps.Count > 0;

    /// <summary>The row in full, for its tooltip: name, description, state, and the items each overlap is with, by name.</summary>
    public string Tooltip
    {
        get
        {
            List<string> lines = [Name];
            if (KnownWorkshopItems.DisplayDescription(Item.Id) is { Length: > 0 } description)
                lines.Add(description);
            // The two waiting states replace the "updated" line; Changed is shown only when the
            // item is neither.
            switch (Item.State)
            {
                case WorkshopItemState.NotDownloaded:
                    lines.Add(Strings.T("launcher.workshop.tooltip_waiting"));
                    break;
                case WorkshopItemState.UpdateWaiting:
                    lines.Add(Strings.T("launcher.workshop.tooltip_update_waiting"));
                    break;
                default:
                    if (Changed) lines.Add(Strings.T("launcher.workshop.tooltip_updated"));
                    break;
            }
            // Each other item appears once with its file count, however many shared files there
            // are.
            foreach (var (other, count) in OverlapCounts())
                lines.Add("⚠ " + Strings.N("launcher.workshop.tooltip_overlap", count, other));
            return string.Join("\n", lines);
        }
    }

    /// <summary>How many files this row shares with each other downloaded item, named (through <see cref="Names"/>).</summary>
    public IEnumerable<(string Name, int Files)> OverlapCounts() => Overlaps
        .Select(o => o.Earlier == Item.Id ? o.Later : o.Earlier)
        .GroupBy(id => id)
        .Select(g => (Name: Names?.Invoke(g.Key) ?? g.Key, Files: g.Count()));

    /// <summary>The launcher's view of an item: its title when it knows one, its id when not. Injected, so the domain keeps its titles for itself.</summary>
    public Func<string, string>? Names { get; init; }
}
