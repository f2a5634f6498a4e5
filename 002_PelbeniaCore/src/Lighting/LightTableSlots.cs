using System.Collections.Generic;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The rows of a light table that are free to be given a light.
///
/// Rows leave and re-enter as lights come and go; the row given out next is
/// the one released most recently, and a new row is added only when none is
/// free.
/// </summary>
public sealed class LightTableSlots
{
    /// <summary>Rows being used.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// The number of rows ever handed out: the size the table has to be for
    /// every row to fit. It never shrinks.
    /// </summary>
    public int Extent => _used.Count;

    /// <summary>A row, which will not be given to anything else until released.</summary>
    public int Acquire()
    {
        // Count rises before the row is chosen, and Release lowers it only after its checks pass,
        // so a failed release leaves it unchanged.
        Count++;

        // Stack order makes the row released last the next one given out.
        if (_free.TryPop(out var row))
        {
            _used[row] = true;
            return row;
        }

        _used.Add(true);
        return _used.Count - 1;
    }

    /// <summary>Give a row back.</summary>
    public void Release(int row)
    {
        // A row released twice, never acquired, or out of range throws here rather than entering
        // the free stack twice and being given to two lights.
        if (row < 0 || row >= _used.Count || !_used[row])
            throw new System.ArgumentOutOfRangeException(nameof(row), row, "not a row in use");

        _used[row] = false;
        _free.Push(row);
        Count--;
    }

    private readonly Stack<int> _free = new();
    private readonly List<bool> _used = new();
}
