using Pelbenia.Core.Formats.Layout;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// Which room can see which, fixed by the level's <c>vis</c> so lighting reads a table instead
/// of walking the portal graph.
/// </summary>
public sealed class RoomSight
{
    /// <summary>Everything sees everything; what is used when no <c>vis</c> is available.</summary>
    public static readonly RoomSight All = new(0, null);

    private readonly bool[]? _sees;
    private readonly int _count;

    /// <summary>Rooms by index, the size of the square table.</summary>
    public RoomSight(int count, bool[]? sees)
    {
        _count = count;
        _sees = sees;
    }

    /// <summary>
    /// A room sees itself and every room <c>vis</c> lists it linked with. Without <c>vis</c>
    /// nothing is cut.
    /// </summary>
    public static RoomSight FromVis(IReadOnlyList<string> rooms, VisFile? vis)
    {
        if (vis == null)
            return All;

        int count = rooms.Count;
        bool[] sees = new bool[count * count];
        for (int i = 0; i < count; i++)
        {
            // The diagonal is set even when vis does not link a room to itself.
            sees[i * count + i] = true;
            IReadOnlySet<string> linked = vis.LinkedWith(rooms[i]);
            for (int j = 0; j < count; j++)
                if (linked.Contains(rooms[j]))
                    sees[i * count + j] = true;
        }
        return new RoomSight(count, sees);
    }

    /// <summary>Whether light from a room reaches another; rooms the table does not cover see everything.</summary>
    public bool Sees(int from, int to)
        => _sees == null || from < 0 || to < 0 || from >= _count || to >= _count || from == to || _sees[from * _count + to];
}
