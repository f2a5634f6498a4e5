using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>
/// The set of <see cref="PickRoom"/>s the level loads, tested as one: look picks
/// through <see cref="Intersect"/>, particle flights through <see cref="Cast"/>.
/// Never null, so callers need no guard.
/// </summary>
public sealed class RoomPickGeometry : IParticleCollider
{
    /// <summary>The pick-free answer for callers (tests) with no host to hand one over.</summary>
    public static readonly RoomPickGeometry Empty = new(Array.Empty<PickRoom>());

    /// <summary>
    /// Reused across Narrow calls and only grown, so a flight's narrowing allocates at most once
    /// per size of room set.
    /// </summary>
    private int[] _candidates = Array.Empty<int>();
    private int _candidateCount;
    /// <summary>
    /// While set, Cast reads only the first _candidateCount entries of _candidates; Widen must
    /// follow each flight or later casts keep the stale subset.
    /// </summary>
    private bool _narrowed;

    public RoomPickGeometry(IReadOnlyList<PickRoom> rooms) =>
        Rooms = rooms;

    public IReadOnlyList<PickRoom> Rooms { get; }

    /// <summary>
    /// Build from the loaded rooms — placed model, world position. Rooms with no
    /// model or no pick geometry are skipped, so this is called over the whole set.
    /// </summary>
    public static RoomPickGeometry Build(IEnumerable<(string Name, MdlModel Model, Vector3 Position)> rooms)
    {
        List<PickRoom> picks = new();
        foreach ((string name, MdlModel model, Vector3 position) in rooms)
        {
            if (model is not null && PickRoom.Build(name, model, position) is { } pick)
            {
                picks.Add(pick);
            }
        }

        return new RoomPickGeometry(picks);
    }

    /// <summary>The exact triangle pick over the intersecting rooms.</summary>
    public bool Intersect(Vector3 start, Vector3 end, ref float best, out PickRoom? room)
    {
        room = null;
        IReadOnlyList<PickRoom> rooms = this.Rooms;
        // Every room is tried with the shared best, so a later room only wins with a strictly
        // nearer hit and the reported room is the nearest one.
        for (int i = 0; i < rooms.Count; i++)
        {
            if (rooms[i].Intersect(start, end, ref best))
            {
                room = rooms[i];
            }
        }

        return room is not null;
    }

    /// <summary>
    /// <see cref="IParticleCollider"/>: where along the segment the nearest room face
    /// stops it — and that face's normal, for the particle reflection.
    /// </summary>
    public bool Cast(Vector3 start, Vector3 end, out float fraction, out Vector3 normal)
    {
        // Starting at 1 limits hits to the segment itself; each hit lowers the fraction, so later
        // rooms must be nearer to replace it.
        fraction = 1f;
        normal = default;
        PickRoom? stopped = null;
        int face = -1;
        IReadOnlyList<PickRoom> rooms = this.Rooms;
        int count = this._narrowed ? this._candidateCount : rooms.Count;
        for (int i = 0; i < count; i++)
        {
            /* narrowed: only the rooms the move's box touches, in the
             * world's room order — so the first-found tie-break is unchanged */
            PickRoom pick = rooms[this._narrowed ? this._candidates[i] : i];
            if (pick.Intersect(start, end, ref fraction, out int hitFace))
            {
                stopped = pick;
                face = hitFace;
            }
        }

        if (stopped is null)
        {
            return false;
        }

        // The face index belongs to the room that last lowered the fraction, so the normal comes
        // from that same room.
        normal = stopped.AreaNormal(face);
        return true;
    }

    /// <summary>
    /// Note the rooms <paramref name="min"/>–<paramref name="max"/> can touch,
    /// for the next flight's <see cref="Cast"/>s — an empty result means a free flight,
    /// no room at all. The two calls around a flight narrow its trace to the candidates
    /// and widen again after.
    /// </summary>
    public void Narrow(Vector3 min, Vector3 max)
    {
        IReadOnlyList<PickRoom> rooms = this.Rooms;
        // Grown to the full room count so every room fits if the box touches them all.
        if (this._candidates.Length < rooms.Count)
        {
            this._candidates = new int[rooms.Count];
        }

        this._candidateCount = 0;
        for (int i = 0; i < rooms.Count; i++)
        {
            PickRoom room = rooms[i];
            // Closed overlap test: boxes that only touch at a face still count, so an edge-grazing
            // flight keeps that room.
            if (room.BoxMin.X <= max.X && room.BoxMax.X >= min.X
                && room.BoxMin.Y <= max.Y && room.BoxMax.Y >= min.Y
                && room.BoxMin.Z <= max.Z && room.BoxMax.Z >= min.Z)
            {
                this._candidates[this._candidateCount++] = i;
            }
        }

        this._narrowed = true;
    }

    /// <summary>End the narrowed flight; every <see cref="Cast"/> is whole-level again.</summary>
    public void Widen() =>
        this._narrowed = false;
}
