using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// One point the leader walked through: where the leader was and which way it faced then.
/// </summary>
public readonly record struct TrailEntry(Vector3 Position, float Heading);

/// <summary>
/// The leader's journey as it was walked: one entry per step, a corner where it turned,
/// nothing in between. Held as a ring: once full, each new entry overwrites the oldest one.
/// </summary>
public sealed class LeaderTrail
{
    public const int Size = 256;

    /// <summary>The trail entry point spacing - 0.5 units.</summary>
    public const float EntrySpacing = 0.5f;

    private readonly TrailEntry[] _entries = new TrailEntry[Size];
    private readonly int[] _stamps = new int[Size];

    /// <summary>
    /// The number of writes so far, and the number each new slot is stamped with: a slot whose
    /// stamp changed since it was last read has been overwritten in the meantime.
    /// </summary>
    public int Writes { get; private set; }

    /// <summary>The <see cref="Writes"/> a slot was last written with.</summary>
    public int Stamp(int index) => _stamps[Wrap(index)];

    /// <summary>Slot the next point is written into.</summary>
    public int Head { get; private set; }

    /// <summary>The points the ring holds, up to its size.</summary>
    public int Count { get; private set; }

    /// <summary>The last point written - where the leader stands.</summary>
    public int Newest => Wrap(Head - 1);

    /// <summary>A point by its <paramref name="index"/>, wrapped into the ring.</summary>
    public TrailEntry this[int index] => _entries[Wrap(index)];

    /// <summary>
    /// How far <paramref name="index"/> lies from the slot <see cref="Head"/> stands on now,
    /// counted in ring slots.
    /// </summary>
    public int Sequence(int index) => Wrap(index - Head);

    /// <summary>A slot number brought back into <c>0 .. Size - 1</c>.</summary>
    public static int Wrap(int index) => ((index % Size) + Size) % Size;

    /// <summary>A fresh journey: every slot holds the one point given.</summary>
    public void Reset(Vector3 position, float heading)
    {
        // Every slot holds the start point, so a walk back over a fresh trail measures zero length
        // and never reads an unset slot.
        Array.Fill(_entries, new TrailEntry(position, heading));
        // One shared stamp marks every slot as rewritten, so any index held from before the reset
        // reads as overwritten.
        Array.Fill(_stamps, ++Writes);
        Head = 0;
        // Count restarts at zero even though all slots hold a point: it counts only points written
        // since the reset.
        Count = 0;
    }

    /// <summary>Writes a point.</summary>
    public void Add(Vector3 position, float heading)
    {
        _entries[Head] = new TrailEntry(position, heading);
        _stamps[Head] = ++Writes;
        Head = Wrap(Head + 1);
        // Count stops at Size once the ring is full; Head keeps wrapping and overwrites the oldest
        // slot.
        Count = Math.Min(Count + 1, Size);
    }

    /// <summary>Writes a corner: the position is set on the slot at the head, which keeps its heading.</summary>
    public void AddCorner(Vector3 position)
    {
        // A corner replaces only the position; the heading left in the slot from its last write
        // stays with it.
        _entries[Head] = _entries[Head] with { Position = position };
        _stamps[Head] = ++Writes;
        // Count is not raised here, so a corner does not count toward the points held.
        Head = Wrap(Head + 1);
    }

    /// <summary>
    /// The point <paramref name="offset"/> away from a point, turned by the way
    /// <paramref name="heading"/> (in degrees) faces.
    /// </summary>
    public static Vector3 Offset(Vector3 position, float heading, Vector2 offset)
    {
        // Degrees to radians: 0.017453292 is pi / 180, so a heading of 90 turns an offset of (1,
        // 0) into (0, 1).
        float radians = heading * 0.017453292f;
        float sin = MathF.Sin(radians);
        float cos = MathF.Cos(radians);
        return position + new Vector3(
            offset.X * cos - offset.Y * sin,
            offset.X * sin + offset.Y * cos,
            0f);
    }

    /// <summary>
    /// The point <paramref name="offset"/> gives at entry <paramref name="index"/>: its heading is
    /// the way the leader was facing when it stood there. <see cref="Offset(Vector3, float, Vector2)"/>
    /// turns it.
    /// </summary>
    public Vector3 OffsetAt(Vector3 point, int index, Vector2 offset)
        => Offset(point, this[index].Heading, offset);

    /// <summary>The way <paramref name="heading"/> faces as a horizontal unit vector.</summary>
    public static Vector2 Direction(float heading)
    {
        float radians = heading * 0.017453292f;
        // Heading 0 faces +Y, and 90 degrees faces -X: heading 90 gives (-1, 0).
        return new Vector2(-MathF.Sin(radians), MathF.Cos(radians));
    }

    /// <summary>
    /// The point <paramref name="distance"/> back from the newest entry, with the index it
    /// stands at - the position itself cannot say which ring slot it is on, and two ring slots
    /// may stand at the same place. <c>null</c> if there is nothing that far back.
    /// </summary>
    /// <remarks>A distance of zero or less is the newest entry itself.</remarks>
    public (Vector3 Point, int Index)? PointBack(float distance, int stopIndex = -1)
    {
        int index = Newest;
        if (distance <= 0f) return (this[index].Position, index);
        float gone = 0f;
        // At most Size - 1 segments join Size slots; past that the walk would come back to the
        // newest entry.
        for (int step = 0; step < Size - 1; step++)
        {
            // The walk back ends at the stop index: the point there is returned as it is,
            // and the distance is not measured out any further past it.
            if (index == stopIndex) return (this[index].Position, index);
            int older = Wrap(index - 1);
            Vector3 from = this[index].Position;
            Vector3 to = this[older].Position;
            float run = Vector3.Distance(from, to);
            // A zero-length run, two slots at the same place, is skipped rather than divided by.
            if (run > 0f && gone + run >= distance)
            {
                // The index returned is the newer end of the segment the point falls on, so it
                // lies between the slot given and the one older.
                return (Vector3.Lerp(from, to, (distance - gone) / run), index);
            }
            gone += run;
            index = older;
        }
        // Null when the whole ring measures less than the distance asked for.
        return null;
    }

    /// <summary>
    /// Moves from c toward t by d along the trail: straight to t when t is within d, returning what
    /// is left of d; otherwise walks entries forward from ci until d is spent or the newest entry
    /// is reached.
    /// </summary>
    public (Vector3 Point, int Index, float Travel) Advance(Vector3 c, int ci, float d, Vector3 t, int ti)
    {
        float toT = Vector3.Distance(c, t);
        if (toT <= d) return (t, ti, d - toT);
        Vector3 from = c;
        int i = Wrap(ci);
        float left = d;
        for (int step = 0; step < Size; step++)
        {
            Vector3 to = this[i].Position;
            float run = Vector3.Distance(from, to);
            // A zero-length run returns the start point, so left / run never divides by zero.
            if (run >= left) return (run > 0f ? from + (to - from) * (left / run) : from, i, 0f);
            left -= run;
            from = to;
            if (i == Newest) break;
            i = Wrap(i + 1);
        }
        return (from, i, left);
    }

    /// <summary>
    /// Whether point <paramref name="t"/> at <paramref name="ti"/> is further along the journey
    /// than point <paramref name="c"/> at <paramref name="ci"/>: by ring order, and for the same
    /// entry by which one is further from it.
    /// </summary>
    public bool IsAhead(Vector3 c, int ci, Vector3 t, int ti)
    {
        // Sequence counts from Head, the oldest slot once the ring is full, so a larger value is a
        // newer entry.
        int here = Sequence(ci);
        int there = Sequence(ti);
        if (there != here) return there > here;
        Vector3 at = this[ci].Position;
        // Both points share the same entry, so the one further from that entry's position counts
        // as further along.
        return Vector3.Distance(c, at) > Vector3.Distance(t, at);
    }
}
