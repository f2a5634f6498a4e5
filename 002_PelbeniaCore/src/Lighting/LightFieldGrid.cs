using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The probe layout of a light field. Probes live at the cell centres of a horizontal grid over
/// the map's floors, one column per cell that a floor covers, with a probe at each configured
/// height above the column's lowest floor.
/// </summary>
public sealed class LightFieldGrid
{
    /// <summary>World position of the grid corner, the minimum of the floors' horizontal bounds.</summary>
    public Vector2 Origin { get; }

    /// <summary>Edge length of one cell, in map units.</summary>
    public float CellSize { get; }

    /// <summary>Columns along X.</summary>
    public int Nx { get; }

    /// <summary>Columns along Y.</summary>
    public int Ny { get; }

    /// <summary>Probe heights above each column's floor, ascending.</summary>
    public IReadOnlyList<float> LayerHeights { get; }

    /// <summary>Probe layers per column.</summary>
    public int Layers => LayerHeights.Count;

    private readonly int[] _columnOf;

    /// <summary>Grid cell index per live column, ordered by cell index so it is deterministic.</summary>
    public int[] Cell { get; }

    /// <summary>The floor height per column: its lowest floor.</summary>
    public float[] Floor { get; }

    /// <summary>The lowest floor's room per column.</summary>
    public int[] Room { get; }

    /// <summary>How many floors a column carries.</summary>
    public int[] FloorCount { get; }

    /// <summary>Columns with at least one floor in them.</summary>
    public int Columns => Floor.Length;

    /// <summary>Total probes, every layer of every column.</summary>
    public int ProbeCount => Columns * Layers;

    /// <summary>Columns carrying more than one floor.</summary>
    public int MultiFloorColumns { get; }

    /// <summary>The largest number of floors any one column carries.</summary>
    public int MaxFloors { get; }

    private LightFieldGrid(Vector2 origin, float cell, int nx, int ny, IReadOnlyList<float> layers,
        int[] columnOf, int[] cells, float[] floor, int[] room, int[] floorCount)
    {
        Origin = origin;
        CellSize = cell;
        Nx = nx;
        Ny = ny;
        LayerHeights = layers;
        _columnOf = columnOf;
        Cell = cells;
        Floor = floor;
        Room = room;
        FloorCount = floorCount;

        foreach (int count in floorCount)
        {
            if (count > 1)
                MultiFloorColumns++;
            MaxFloors = Math.Max(MaxFloors, count);
        }
    }

    /// <summary>The column a grid cell belongs to, or -1 when nothing covers that cell.</summary>
    public int ColumnAt(int x, int y)
    {
        // The unsigned casts turn a negative index into a large one, so one comparison rejects
        // both sides of the range.
        if ((uint)x >= (uint)Nx || (uint)y >= (uint)Ny)
            return -1;
        return _columnOf[x + y * Nx];
    }

    /// <summary>The grid cell containing a horizontal position.</summary>
    public (int X, int Y) CellOf(float x, float y)
        => ((int)MathF.Floor((x - Origin.X) / CellSize), (int)MathF.Floor((y - Origin.Y) / CellSize));

    /// <summary>The world centre of a column.</summary>
    public Vector2 ColumnCentre(int column)
    {
        int cell = Cell[column];
        // Cells are stored row-major as x + y * Nx, so with Nx = 10 cell 23 has its centre at
        // (3.5, 2.5) cells from the origin.
        return Origin + new Vector2(cell % Nx + 0.5f, cell / Nx + 0.5f) * CellSize;
    }

    /// <summary>The world position of a probe: its column above its floor at its fixed height.</summary>
    public Vector3 ProbePosition(int probe)
    {
        // Probes are numbered column-major: with 3 layers, probe 7 is layer 1 of column 2.
        int column = probe / Layers;
        Vector2 centre = ColumnCentre(column);
        return new Vector3(centre.X, centre.Y, Floor[column] + LayerHeights[probe % Layers]);
    }

    /// <summary>
    /// A grid fitted to the floors: one column for every cell a floor covers, one layer per entry in
    /// <paramref name="settings"/>' <see cref="LightFieldSettings.LayerHeights"/>. The cell size
    /// is stepped up on large maps so the column count stays inside the budgets.
    /// </summary>
    public static LightFieldGrid Build(IReadOnlyList<FloorTriangle> floors, LightFieldSettings? settings = null)
    {
        settings ??= LightFieldSettings.Default;
        // An empty floor list gives a 0 by 0 grid with no columns and no probes; the layer heights
        // are still kept.
        if (floors.Count == 0)
            return new LightFieldGrid(Vector2.Zero, settings.CellSize, 0, 0, settings.LayerHeights,
                Array.Empty<int>(), Array.Empty<int>(), Array.Empty<float>(), Array.Empty<int>(), Array.Empty<int>());

        Vector2 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (FloorTriangle f in floors)
        {
            min = Vector2.Min(min, Vector2.Min(Xy(f.A), Vector2.Min(Xy(f.B), Xy(f.C))));
            max = Vector2.Max(max, Vector2.Max(Xy(f.A), Vector2.Max(Xy(f.B), Xy(f.C))));
        }

        float cell = settings.CellSize;
        // The column count is computed in long so that a tiny cell over a huge map cannot overflow
        // int before the comparison.
        if ((long)(MathF.Floor((max.X - min.X) / cell) + 1) * (long)(MathF.Floor((max.Y - min.Y) / cell) + 1)
               > settings.MaxFineColumns)
            cell = settings.CoarseCellSize;
        // The loop doubles the cell until both the total and the longer side fit, so each pass
        // roughly quarters the column count.
        while ((long)(MathF.Floor((max.X - min.X) / cell) + 1) * (long)(MathF.Floor((max.Y - min.Y) / cell) + 1) > settings.MaxColumns
               || MathF.Floor(MathF.Max(max.X - min.X, max.Y - min.Y) / cell) + 1 > settings.MaxSide)
            cell *= 2;               // a very large map at the target spacing would be too many columns

        // The extra one keeps the maximum bound inside the grid: a span of exactly 4 cells needs 5
        // columns.
        int nx = (int)MathF.Floor((max.X - min.X) / cell) + 1;
        int ny = (int)MathF.Floor((max.Y - min.Y) / cell) + 1;

        // Record every floor height sampled at the centre of every column a triangle covers;
        // a triangle covering no column centre adds its centroid height to its centroid's column.
        var heights = new Dictionary<int, List<(float Height, int Room)>>();
        foreach (FloorTriangle f in floors)
        {
            float x0 = MathF.Min(f.A.X, MathF.Min(f.B.X, f.C.X)), x1 = MathF.Max(f.A.X, MathF.Max(f.B.X, f.C.X));
            float y0 = MathF.Min(f.A.Y, MathF.Min(f.B.Y, f.C.Y)), y1 = MathF.Max(f.A.Y, MathF.Max(f.B.Y, f.C.Y));
            // The half-cell shift tests cell centres rather than cell corners, and it widens the
            // range by one cell on each side so no centre inside the bounding box is missed.
            int cx0 = Math.Max(0, (int)MathF.Floor((x0 - min.X) / cell - 0.5f));
            int cx1 = Math.Min(nx - 1, (int)MathF.Ceiling((x1 - min.X) / cell - 0.5f));
            int cy0 = Math.Max(0, (int)MathF.Floor((y0 - min.Y) / cell - 0.5f));
            int cy1 = Math.Min(ny - 1, (int)MathF.Ceiling((y1 - min.Y) / cell - 0.5f));

            bool any = false;
            for (int cx = cx0; cx <= cx1; cx++)
            for (int cy = cy0; cy <= cy1; cy++)
            {
                float px = min.X + (cx + 0.5f) * cell, py = min.Y + (cy + 0.5f) * cell;
                // A triangle can add several heights to one column, and overlapping triangles can
                // add more; all of them are recorded and merged into floors later.
                if (HeightAt(f, px, py, out float z))
                {
                    any = true;
                    Add(cx + cy * nx, z, f.Room);
                }
            }

            if (!any)                                       // a sliver thinner than a cell
            {
                Vector3 mid = (f.A + f.B + f.C) / 3f;
                int cx = Math.Clamp((int)MathF.Floor((mid.X - min.X) / cell), 0, nx - 1);
                int cy = Math.Clamp((int)MathF.Floor((mid.Y - min.Y) / cell), 0, ny - 1);
                // The centroid fallback is used only when the column has no height yet, so a
                // sliver never adds a floor to a column that already has sampled heights.
                if (!heights.ContainsKey(cx + cy * nx))
                    Add(cx + cy * nx, mid.Z, f.Room);
            }
        }

        void Add(int key, float z, int r)
        {
            if (!heights.TryGetValue(key, out List<(float Height, int Room)>? list))
                heights[key] = list = new List<(float, int)>(2);
            list.Add((z, r));
        }

        int[] columnOf = new int[nx * ny];
        Array.Fill(columnOf, -1);
        int[] keys = heights.Keys.ToArray();
        Array.Sort(keys);                          // ascending cell: probe order never depends on hashing
        int[] cells = new int[keys.Length];
        float[] floorHeight = new float[keys.Length];
        int[] room = new int[keys.Length];
        int[] floorCount = new int[keys.Length];

        for (int c = 0; c < keys.Length; c++)
        {
            List<(float Height, int Room)> list = heights[keys[c]];
            // Sorting ascending puts the lowest floor first, which becomes the column's floor
            // height and room.
            list.Sort((a, b) => a.Height.CompareTo(b.Height));

            cells[c] = keys[c];
            columnOf[keys[c]] = c;
            floorHeight[c] = list[0].Height;
            room[c] = list[0].Room;

            // Distinct floors are runs of close heights; near-coincident surfaces of one floor
            // merge into the run they belong to.
            int count = 1;
            float run = list[0].Height;
            for (int i = 1; i < list.Count; i++)
            {
                // The gap is measured from the previous height, not from the start of the run, so
                // a chain of small steps counts as one floor even if its total rise exceeds
                // FloorGap.
                if (list[i].Height - run > settings.FloorGap)
                    count++;
                run = list[i].Height;
            }
            floorCount[c] = count;
        }

        return new LightFieldGrid(min, cell, nx, ny, settings.LayerHeights, columnOf, cells, floorHeight, room, floorCount);
    }

    private static Vector2 Xy(Vector3 v) => new(v.X, v.Y);

    /// <summary>
    /// The floor height at a point inside a floor triangle, by barycentrics. False outside the
    /// triangle or when it is vertical (its normal has no height component).
    /// </summary>
    public static bool HeightAt(FloorTriangle t, float x, float y, out float z)
    {
        z = 0f;
        Vector3 a = t.A, b = t.B, c = t.C;
        // d is twice the signed projected area of the triangle; it is near zero when the triangle
        // is vertical or degenerate seen from above.
        float d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        if (MathF.Abs(d) < 1e-8f)
            return false;

        float u = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / d;
        float v = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / d;
        float w = 1f - u - v;
        // The small negative tolerance lets a point on a shared edge count as inside both
        // triangles, so a centre that lies exactly on a seam is not lost.
        if (u < -1e-5f || v < -1e-5f || w < -1e-5f)
            return false;

        z = u * a.Z + v * b.Z + w * c.Z;
        return true;
    }
}
