using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// One row of planetary.2da: a galaxy-map marker's name and description string refs, model, icon and GUI tag.
/// </summary>
public sealed record GalaxyMapPlanet(int Row, int NameStrRef, int DescriptionStrRef, string? Model, string? Icon, string? GuiTag);

/// <summary>
/// The galaxy map's state - which planets there are, whether the window is up, which planet is selected and which
/// marker is shown.
/// </summary>
public sealed class GalaxyMapScreenState
{
    /// <summary>planetary.2da's name.</summary>
    public const string Table = "planetary";
    /// <summary>
    /// The marker count is fixed at 16. Read always yields this many entries, and HasMarker and
    /// ShowPlanet refuse any row at or past it.
    /// </summary>
    private const int Rows = 16;

    private readonly GameWorld _world;
    /// <summary>
    /// This is filled on the first read of Planets and never reloaded, so a table missing at that
    /// moment stays as 16 empty rows.
    /// </summary>
    private GalaxyMapPlanet[]? _planets;

    /// <summary>
    /// The marker ShowPlanet last raised; -1 after the map was opened or closed.
    /// </summary>
    public int Shown { get; private set; } = -1;

    internal GalaxyMapScreenState(GameWorld world) => _world = world;

    /// <summary>planetary.2da, the marker order as data.</summary>
    public IReadOnlyList<GalaxyMapPlanet> Planets => _planets ??= Read(_world.Data.TryGet2DA(Table));

    /// <summary>True while the window is up - cleared on close.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>The party's selected planet.</summary>
    public int Selected => _world.Party.GalaxyMapSelected;

    /// <summary>Parses the table, one row per planet; rows the table lacks are empty.</summary>
    public static GalaxyMapPlanet[] Read(TwoDATable? table)
    {
        var planets = new GalaxyMapPlanet[Rows];
        // Rows past the table's end, or every row when the table is absent, get name and
        // description 0 and no tag. HasMarker therefore never shows them.
        for (int i = 0; i < Rows; i++)
            planets[i] = table is not null && i < table.RowCount
                ? new GalaxyMapPlanet(i, table.GetInt(i, "name") ?? 0, table.GetInt(i, "description") ?? 0,
                    table.GetString(i, "model"), table.GetString(i, "icon"), table.GetString(i, "guitag"))
                : new GalaxyMapPlanet(i, 0, 0, null, null, null);
        return planets;
    }

    /// <summary>OpenGalaxyMap, returning what the world's open reports.</summary>
    public int Open(int planet)
    {
        IsOpen = true;
        // Reset so that hovering the same row as the last session still counts as a change.
        Shown = -1; // a fresh window - the first mouse-over plays before any mouse-off
        return _world.OpenGalaxyMap(planet);
    }

    /// <summary>CloseGalaxyMap, forgetting the window for the next open.</summary>
    public void Close()
    {
        // Guarding on IsOpen keeps the world's close from firing twice, or without a matching
        // open.
        if (!IsOpen) return; // closing without the window does nothing
        IsOpen = false;
        Shown = -1;
        _world.CloseGalaxyMap();
    }

    /// <summary>True while the marker shows its planet - the row has a GUI tag and the party shows the planet.</summary>
    public bool HasMarker(int row) => (uint)row < Rows && Planets[row].GuiTag is not null && _world.Party.PlanetShown(row);

    /// <summary>True while the marker takes clicks.</summary>
    public bool Pickable(int row) => _world.Party.PlanetPickable(row);

    /// <summary>The rows to draw, reusing the caller's buffer.</summary>
    public void ShownRows(List<int> into)
    {
        into.Clear();
        for (int r = 0; r < Rows; r++)
            if (HasMarker(r)) into.Add(r);
    }

    /// <summary>Selects the clicked row; True when the selection changed.</summary>
    public bool Click(int row) => row != Selected && _world.Party.SetSelectedPlanet(row);

    /// <summary>ChangeSelectedPlanet: moves the selection by the step given.</summary>
    public bool Step(int step) => _world.Party.StepSelectedPlanet(step);

    /// <summary>The hover's shown marker, reported once per change; True when the shown marker changed.</summary>
    public bool ShowPlanet(int row)
    {
        // The uint cast also rejects negative rows. Hovering the row already shown reports no
        // change, so each marker is raised once per hover.
        if ((uint)row >= Rows || row == Shown) return false;
        Shown = row;
        return true;
    }
}
