namespace Pelbenia.Core.World;

/// <summary>
/// The in-game map screen as a model: whether the party may be chosen, and
/// whether Continue may leave the area - each decided once, when the screen
/// opens, and the screen then repaints from what it was handed.
/// </summary>
public sealed class MapScreenState
{
    /// <summary>0 = the party may be chosen, else the STRREF that blocks it.</summary>
    public int PartyBlock { get; private set; }
    /// <summary>
    /// Worked out from the block held in this model, not from the world, so it stays fixed until
    /// Open is called again.
    /// </summary>
    public bool PartySelectionAllowed => PartyBlock == 0;

    /// <summary>0 = Continue may be chosen, else the STRREF naming why it may not.</summary>
    public int ReturnBlock { get; private set; }
    public bool ReturnEnabled { get; private set; }

    /// <summary>The STRREF behind the return button's own text.</summary>
    public int ReturnLabelStrRef { get; private set; }

    public bool MapDisabled { get; private set; }

    public MapNoteList Notes { get; } = new();

    /// <summary>
    /// The STRREF shown when return is refused: the block's own reason, else
    /// the catch-all 38451.
    /// </summary>
    public int ReturnRefusal => ReturnBlock == 0 ? GameWorld.MapUnavailableStrRef : ReturnBlock;

    public void Open(GameWorld world)
    {
        Notes.Build(world);
        PartyBlock = world.PartySelectionBlock();
        // TSL has its own reason for disabling return; KotOR uses the party block.
        ReturnBlock = world.IsTsl ? world.TslReturnBlock() : PartyBlock;

        var party = world.Party;
        // Return needs both no block and the party's own flag to show it.
        ReturnEnabled = ReturnBlock == 0 && party.ReturnShown;
        ReturnLabelStrRef = party.ReturnLabelStrRef;

        MapDisabled = world.MapDisabled;
    }
}

/// <summary>
/// The map screen's note list: the area's waypoints that carry a map note,
/// paged through by the Previous and Next buttons.
/// </summary>
public sealed class MapNoteList
{
    private readonly List<GameObject> _notes = new();
    private AreaMap _map;

    public IReadOnlyList<GameObject> Notes => _notes;

    /// <summary>The selected note: on build, the first shown note in
    /// ascending order, else nothing.</summary>
    public GameObject Selected { get; private set; }

    /// <summary>The area's auto-map notes.</summary>
    public void Build(GameWorld world) => Build(
        world.Map,
        world.Objects.Where(o => o.Kind == ObjectKind.Waypoint && o.AreaId == world.Area?.Id));

    public void Build(AreaMap map, IEnumerable<GameObject> waypoints)
    {
        _map = map;
        // The list is rebuilt from scratch each time; Selected is set again below, so an earlier
        // selection is not kept.
        _notes.Clear();

        var built = waypoints.Where(o => o.HasMapNote)
                             // X, then id, so notes at the same X keep a fixed order.
                             .OrderBy(o => o.Position.X).ThenBy(o => o.Id).ToList();
        // The selection is chosen before the list is reversed, so it is the note with the smallest
        // X that is shown, not the first note in the list.
        Selected = built.FirstOrDefault(IsShown);

        // The list itself holds the notes in descending order.
        built.Reverse();
        _notes.AddRange(built);
    }

    /// <summary>
    /// Whether the map shows the note: it has a note, the note is enabled,
    /// the waypoint is not destroyed and its position has been explored.
    /// </summary>
    public bool IsShown(GameObject note)
        => _map is { } map && note.HasMapNote && note.MapNoteEnabled
           && !note.Destroyed && map.IsExplored(note.Position);

    /// <summary>Selects the note if it is in the list.</summary>
    public void Select(GameObject note)
    {
        if (_notes.Contains(note))
            Selected = note;
    }

    public bool Previous() => Step(-1);
    public bool Next() => Step(1);

    // The map note word, then the selected note's text.
    public string Label(string mapNoteWord) => Selected is { } note
        ? mapNoteWord + ": " + note.MapNote
        : "";

    // Moves to the next shown note in the given direction, wrapping round;
    // false when there is no other shown note.
    private bool Step(int direction)
    {
        if (Selected is null)
            return false;
        int position = _notes.IndexOf(Selected);
        // A selected note that is no longer in the list cannot be stepped from.
        if (position < 0)
            return false;

        // Tries stop one short of the full count, so the selected note itself is never tried
        // again.
        for (int tries = 1; tries < _notes.Count; tries++)
        {
            // The outer modulo keeps the index from going negative when stepping backward.
            // Example: at position 0 of 5, going back one gives (-1 % 5 + 5) % 5 = 4.
            var note = _notes[((position + (direction * tries)) % _notes.Count + _notes.Count) % _notes.Count];
            if (!IsShown(note))
                continue;

            Selected = note;
            return true;
        }

        return false;
    }
}
