using System.Numerics;
using Pelbenia.Core.Formats.Layout;

namespace Pelbenia.Core.World;

/// <summary>
/// Which rooms are drawn. A room is drawn when it is the room the player stands in, or one that
/// room's VIS entry lists. When CameraRoomDrawn is set, the camera's room and the rooms it lists
/// are drawn as well. With no current room, no VIS file, or the cull switched off, every room is
/// drawn.
/// </summary>
public sealed class RoomVisibility
{
    private readonly string[] _rooms;

    /// <summary>Each room's model box, in the ground plane.</summary>
    private readonly Vector2[] _min;
    private readonly Vector2[] _max;
    private readonly bool[] _hasBox;

    /// <summary>Each room's VIS neighbours as room indexes: other rooms only, each once, in the
    /// VIS file's order.</summary>
    private readonly int[][] _linked;

    /// <summary>The rooms currently drawn.</summary>
    private readonly bool[] _drawn;
    /// <summary>Scratch: the set the next recompute builds, diffed against _drawn. Built at
    /// construction so that recomputing does not allocate.</summary>
    private readonly bool[] _want;
    private readonly bool _hasVis;
    private bool _enabled = true;
    private bool _cameraRoomDrawn = true;

    /// <summary>The room the camera is framing, or -1.</summary>
    public int CameraRoomIndex { get; private set; } = -1;

    /// <summary>Whether the camera's room and its VIS list are drawn along with the player's.</summary>
    public bool CameraRoomDrawn
    {
        get => _cameraRoomDrawn;
        set { if (_cameraRoomDrawn != value) { _cameraRoomDrawn = value; Recompute(); } }
    }

    public RoomVisibility(IReadOnlyList<string> rooms,
        IReadOnlyList<(Vector3 min, Vector3 max)?> boxes,
        VisFile? vis)
    {
        int n = rooms.Count;
        _rooms = rooms.ToArray();
        _min = new Vector2[n]; _max = new Vector2[n];
        _hasBox = new bool[n];
        _linked = new int[n][];
        _drawn = new bool[n];
        _want = new bool[n];
        _hasVis = vis != null;

        for (int i = 0; i < n; i++)
        {
            // A null entry, or a list shorter than the room list, leaves the room without a box.
            // BoxHolds and IsDrawnAt then never place a point in it.
            if (i < boxes.Count && boxes[i] is var (bmin, bmax))
            { _min[i] = new Vector2(bmin.X, bmin.Y); _max[i] = new Vector2(bmax.X, bmax.Y); _hasBox[i] = true; }

            List<int> list = new();
            // Each name in the VIS list is matched by scanning every room: O(n²) per room. A room
            // listing itself is skipped, and a name that matches no room adds nothing.
            if (vis != null)
                foreach (string linkedName in vis.LinkedInOrder(_rooms[i]))
                    for (int j = 0; j < n; j++)
                        if (j != i && _rooms[j].Equals(linkedName, StringComparison.OrdinalIgnoreCase) && !list.Contains(j))
                            list.Add(j);
            _linked[i] = list.ToArray();
        }

        // The constructor runs the first recompute so that _drawn is filled. With Current at -1
        // every room starts drawn.
        Recompute();
    }

    /// <summary>The room by name, compared without case, or -1.</summary>
    public int IndexOf(string room)
    {
        for (int i = 0; i < _rooms.Length; i++)
            if (_rooms[i].Equals(room, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>A room's neighbours by index — what the cull looks at.</summary>
    public int[] VisList(int room) => _linked[room];
    public IReadOnlyList<string> Rooms => _rooms;

    /// <summary>Whether a VIS file was given.</summary>
    public bool HasVis => _hasVis;

    /// <summary>True when the point is inside this room's area box.</summary>
    public bool BoxHolds(int room, Vector3 point) =>
        _hasBox[room] && point.X >= _min[room].X && point.X < _max[room].X && point.Y >= _min[room].Y && point.Y < _max[room].Y;

    /// <summary>Master switch for the cull.</summary>
    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled != value) { _enabled = value; Recompute(); } }
    }

    /// <summary>The name of the room the camera is framing, or null.</summary>
    public string? CameraRoom => CameraRoomIndex >= 0 ? _rooms[CameraRoomIndex] : null;

    /// <summary>Sets the camera's room by name. Unknown names and the room already set are
    /// ignored. Returns whether the drawn set changed.</summary>
    public bool SetCameraRoom(string? room)
    {
        if (room == null) return false;
        int idx = IndexOf(room);
        // Setting the same room again does not recompute, so the result is false even when the
        // cull was switched since.
        if (idx < 0 || idx == CameraRoomIndex) return false;
        CameraRoomIndex = idx;
        return Recompute();
    }

    /// <summary>Changes when the drawn set does.</summary>
    public int Version { get; private set; }

    /// <summary>Whether every room is drawn: the player is in no room, there is no VIS file, or
    /// the cull is off.</summary>
    public bool AllDrawn => Current < 0 || !_hasVis || !_enabled;

    public bool IsRoomDrawn(int room) => _drawn[room];
    public int Current { get; private set; } = -1;

    /// <summary>The name of the room the player is in, or null.</summary>
    public string? CurrentRoom => Current >= 0 ? _rooms[Current] : null;

    /// <summary>Sets the player's room by name. Unknown names and the room already set are
    /// ignored. Returns whether the drawn set changed.</summary>
    public bool SetCurrentRoom(string? room)
    {
        if (room == null) return false;
        int idx = IndexOf(room);
        if (idx < 0 || idx == Current) return false;
        Current = idx;
        return Recompute();
    }

    private bool Recompute()
    {
        bool all = AllDrawn;
        // Every room starts as wanted when the cull does not apply, so the player and camera steps
        // below are skipped and the whole array is marked drawn.
        Array.Fill(_want, all);
        if (!all)
        {
            // Current is known to be a valid index here, because AllDrawn is false only when
            // Current is zero or more.
            _want[Current] = true;
            foreach (int v in _linked[Current]) _want[v] = true;
            // The camera's rooms only add to the set. When the camera is in the player's room its
            // list was already added above.
            if (CameraRoomDrawn && CameraRoomIndex >= 0 && CameraRoomIndex != Current)
            {
                _want[CameraRoomIndex] = true;
                foreach (int v in _linked[CameraRoomIndex]) _want[v] = true;
            }
        }
        bool changed = false;
        // The drawn set is changed in place and Version is bumped only on a real difference, so
        // callers can skip work when nothing moved.
        for (int i = 0; i < _drawn.Length; i++)
            if (_want[i] != _drawn[i]) { _drawn[i] = _want[i]; changed = true; }
        if (changed) Version++;
        return changed;
    }

    /// <summary>True when the point lies in a drawn room's box, or in no room's box at all.
    /// A point that lies only in boxes of undrawn rooms is not drawn.</summary>
    public bool IsDrawnAt(Vector3 centre)
    {
        if (AllDrawn) return true;
        // A point inside several overlapping boxes is drawn if any one of those rooms is drawn. A
        // point outside every box counts as drawn.
        bool inside = false;
        for (int i = 0; i < _rooms.Length; i++)
            if (_hasBox[i] && centre.X >= _min[i].X && centre.X < _max[i].X && centre.Y >= _min[i].Y && centre.Y < _max[i].Y)
            {
                if (_drawn[i]) return true;
                inside = true;
            }
        return !inside;
    }

    /// <summary>
    /// What the draw loops ask per object: always drawn, or drawn where its centre is.
    /// </summary>
    public bool IsObjectDrawn(Vector3 centre, bool alwaysDrawn) => alwaysDrawn || IsDrawnAt(centre);

    /// <summary>
    /// Where an object's model is in the world: its position plus its box's centre rotated by its
    /// own facing. For a `bare` object the position alone is used.
    /// </summary>
    public static Vector3 ObjectCentre(Vector3 position, float facing, Vector3 boxCentre, bool bare)
    {
        if (bare) return position;
        // This rotates the box centre about Z by facing, in radians. For example, facing π/2 with
        // boxCentre (1,0,z) gives an offset of (0,1,z).
        float c = MathF.Cos(facing), s = MathF.Sin(facing);
        return position + new Vector3(c * boxCentre.X - s * boxCentre.Y, s * boxCentre.X + c * boxCentre.Y, boxCentre.Z);
    }
}
