namespace Pelbenia.Core.Lighting;

/// <summary>The light field's build settings.</summary>
public sealed record LightFieldSettings
{
    /// <summary>
    /// A shared instance; the record's init-only properties keep it from being altered, and
    /// with-expressions yield modified copies.
    /// </summary>
    public static readonly LightFieldSettings Default = new();

    /// <summary>The fine grid's cell, in world units.</summary>
    public float CellSize { get; init; } = 1f;

    /// <summary>The coarse grid's cell: wider, so the level's outer reach costs fewer columns.</summary>
    public float CoarseCellSize { get; init; } = 2f;

    /// <summary>How many columns the fine grid may come to before the coarse grid covers alone.</summary>
    public int MaxFineColumns { get; init; } = 40_000;

    /// <summary>The hard ceiling over both grids.</summary>
    public int MaxColumns { get; init; } = 65_536;

    /// <summary>The heights above a gap's floor, each keeping its own reach.</summary>
    public IReadOnlyList<float> LayerHeights { get; init; } = [0.25f, 1f, 1.8f, 3f];

    /// <summary>How far from its centroid a lightmap sample may sit and still have a hand in a column.</summary>
    public float Reach { get; init; } = 3f;

    /// <summary>A column's contributions are weighted by how little of its cell they cover, kept no lower than this.</summary>
    public float Fill { get; init; } = 0.5f;

    /// <summary>A column whose own area holds no sample borrows from the columns around it, at most this many cells away.</summary>
    public int GrowRings { get; init; } = 3;

    /// <summary>A sliver column is excluded whenever the floor lies within <c>FloorGap</c> of the column's own height.</summary>
    public float FloorGap { get; init; } = 2f;

    /// <summary>One grid's reach ceiling, in cells.</summary>
    public int MaxSide { get; init; } = 2048;

    /// <summary>Whether a dynamic light's light volume is subtracted from its light column.</summary>
    public bool SubtractLights { get; init; }
}
