namespace Pelbenia.Core.World;

/// <summary>
/// Finding an id in the chain grid, and which cell the arrow keys move the
/// highlight to from where it stands.
/// </summary>
public static class ChainNavigation
{
    /// <summary>Where the id sits in the grid, as (row, column).</summary>
    public static (int Row, int Column)? Find(IReadOnlyList<FeatChain> rows, int id)
    {
        // Negative ids mark empty cells, so they are never looked up.
        if (id < 0)
            return null;
        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < 3; c++)
            {
                if (rows[r][c] == id)
                    return (r, c);
            }
        }
        return null;
    }

    /// <summary>
    ///     Where one press of an arrow key lands: left and right along the row,
    ///     stopping at its first column and at an empty cell; up and down through
    ///     the rows, wrapping at the ends, passing over caption rows and keeping
    ///     the column, or the nearest filled one to its left.
    /// </summary>
    public static bool Step(IReadOnlyList<FeatChain> rows, int highlighted, ChainStep step,
        out int id, out int row)
    {
        id = highlighted;
        row = 0;
        if (rows.Count == 0)
            return false;
        // A highlight not found in the grid is treated as the first cell.
        var (rowAt, columnAt) = Find(rows, highlighted) ?? (0, 0);
        row = rowAt;
        switch (step)
        {
            case ChainStep.Left when columnAt == 0:
                return false;
            case ChainStep.Left:
                columnAt--;
                break;

            // Right stops at the third column and at an empty cell, so the highlight never lands
            // on -1 sideways.
            case ChainStep.Right when columnAt >= 2 || rows[rowAt][columnAt + 1] < 0:
                return false;
            case ChainStep.Right:
                columnAt++;
                break;

            default:
                int direction = step == ChainStep.Up ? -1 : 1;
                // Adding the count before the modulo keeps the index non-negative when moving up
                // from row 0.
                rowAt = (rowAt + direction + rows.Count) % rows.Count;
                // Caption rows hold nothing to land on and are passed over.
                for (int skipped = rows.Count;
                    rows[rowAt].Caption is not null && skipped > 0;
                    skipped--)
                {
                    rowAt = (rowAt + direction + rows.Count) % rows.Count;
                }
                if (rows[rowAt].Caption is not null)
                    return false;
                // Keeps the column where it can, otherwise slides left to the nearest filled cell;
                // column 0 is taken as filled.
                while (columnAt > 0 && rows[rowAt][columnAt] < 0)
                    columnAt--;
                break;
        }
        row = rowAt;
        id = rows[rowAt][columnAt];
        return true;
    }
}
