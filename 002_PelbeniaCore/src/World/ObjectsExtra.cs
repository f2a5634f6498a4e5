using System.Numerics;
using Pelbenia.Core.Formats.Layout;

namespace Pelbenia.Core.World;

/// <summary>Where the player stands after a boot, a transition or a save: a point, the way they
/// face, and where that point came from.<br/>
/// — A transition names a waypoint; when the area holds it, its position and facing win and the
/// height is settled onto the walkmesh floor.<br/>
/// — A boot, or a transition whose waypoint is not found, lands on the module start: its entry
/// position and entry direction.<br/>
/// — A save restores the saved position and facing, with the saved height trusted.</summary>
public sealed record PlayerStart(
    Vector3 Position, float? EntryFacing, string? WaypointTag, float? BuildFacing = null,
    bool TrustZ = false)
{
    /// <summary>The module start's way, in our facing convention.</summary>
    public static float EntryDirection(Game.ModuleInfo info)
        => Game.GitFile.FacingFromVector(info.EntryDirection.X, info.EntryDirection.Y);

    /// <summary>A fresh arrival: the (optionally waypoint-named) transition waypoint, or the
    /// module start. An explicitly chosen square OR facing keeps its own; otherwise the start's
    /// facing is used.</summary>
    public static PlayerStart Fresh(Game.ModuleInfo info, string? waypointTag,
                                    Vector2? at = null, float? facing = null)
        => new(at == null ? info.EntryPosition : new Vector3(at.Value, info.EntryPosition.Z),
               facing ?? EntryDirection(info), waypointTag);

    /// <summary>Where the creature was left — the saved position and way. The saved height is
    /// trusted too.</summary>
    public static PlayerStart Saved(CreatureObject player)
    {
        // When the creature has a source struct, the saved fields win over its live position. A
        // missing field reads as 0.
        var src = player.Source;
        var pos = src == null ? player.Position
            : new Vector3(src.GetFloat("XPosition", 0f), src.GetFloat("YPosition", 0f),
                          src.GetFloat("ZPosition", 0f));
        var face = src == null ? player.Facing
            : Game.GitFile.FacingFromVector(
                src.GetFloat("XOrientation", 0f), src.GetFloat("YOrientation", 0f));
        // EntryFacing and WaypointTag are null, so Resolve keeps this point and its Z and takes no
        // waypoint. The saved facing is carried as BuildFacing.
        return new(pos, null, null, face, TrustZ: true);
    }

    /// <summary>Resolve the start for an arrival: the transition's target waypoint if the area
    /// has it, otherwise the module start with its own facing.</summary>
    public static (Vector3 Position, float Facing) Destination(GameWorld world,
        Game.ModuleInfo info, Game.TransitionLink? arrival, CreatureObject player)
    {
        var start = Fresh(info, arrival?.TargetTag);
        // Fresh always fills EntryFacing, with either the given facing or the module start's, so
        // Value cannot throw here. A waypoint found in Resolve still overrides it.
        return start.Resolve(world, player, start.EntryFacing!.Value);
    }

    /// <summary>Resolve the start keeping the player's current facing unless a waypoint
    /// supplies one.</summary>
    public (Vector3 Position, float Facing) Resolve(GameWorld world, CreatureObject player)
        => Resolve(world, player, player.Facing);

    private (Vector3 Position, float Facing) Resolve(GameWorld world,
                                                      CreatureObject player, float facing)
    {
        // These are working copies, so the waypoint and floor settling never alter the record
        // itself.
        var pos = Position;
        var trust = TrustZ;
        if (!string.IsNullOrEmpty(WaypointTag))
        {
            var wp = world.GetWaypointByTag(WaypointTag);
            if (wp != null)
            {
                // A found waypoint replaces position and facing, and its height is always
                // re-settled onto the floor, even for a start that trusted its own Z. A tag with
                // no waypoint keeps the fallback point.
                pos = wp.Position; facing = wp.Facing; trust = false;
            }
        }
        // An untrusted height is settled onto the walkmesh floor below the candidate point
        // before the safe-location search runs.
        if (!trust && world.Walkmesh is { } zw && zw.TryFindFloor(new Vector2(pos.X, pos.Y), pos.Z, out var floorZ))
            pos.Z = floorZ;
        // The point is settled onto the floor before the search, so SafeLocation starts from floor
        // height. The facing is returned unchanged by it.
        return (world.SafeLocation(pos, player.Size, player, 20f, true),
                facing);
    }
}

/// <summary>Which of a module's rooms are being drawn, from the module's VIS graph and the
/// rooms' bounding boxes.<br/>
/// The current room and its VIS list are drawn; before any room is entered, the first room is
/// taken as current. Containment in a room's box is tested in XY only.</summary>
public sealed class RoomVisibility
{
    private readonly string[] _rooms;
    private readonly Vector2[] _min;
    private readonly Vector2[] _max;
    private readonly bool[] _hasBox;
    private readonly int[][] _linked;
    private readonly bool[] _drawn;
    /// <summary>
    /// This is a scratch set rebuilt by Recompute and compared with _drawn to detect a change.
    /// </summary>
    private readonly bool[] _want;
    private readonly bool _hasVis;
    private bool _enabled = true;

    public int Current { get; private set; } = -1;

    /// <summary>The room the camera is in. When set (and <see cref="CameraRoomDrawn"/> is on),
    /// its own room and VIS list are drawn too. <c>-1</c> is none.</summary>
    public int CameraRoomIndex { get; private set; } = -1;

    public RoomVisibility(IReadOnlyList<string> rooms,
                          IReadOnlyList<(Vector3 Min, Vector3 Max)?> boxes, VisFile? vis)
    {
        int n = rooms.Count;
        _rooms = rooms.ToArray();
        _min = new Vector2[n];
        _max = new Vector2[n];
        _hasBox = new bool[n];
        _drawn = new bool[n];
        _want = new bool[n];
        _linked = new int[n][];

        _hasVis = vis != null;
        for (int i = 0; i < n; i++)
        {
            // The box list may be shorter than the room list. Rooms past its end, or with a null
            // box, have no box: BoxHolds is false for them and IsDrawnAt ignores them.
            if (i < boxes.Count && boxes[i] is var b && b.HasValue)
            {
                _min[i] = new Vector2(b.Value.Min.X, b.Value.Min.Y);
                _max[i] = new Vector2(b.Value.Max.X, b.Value.Max.Y);
                _hasBox[i] = true;
            }
            // VIS lists are per room name; a linked room may appear several times in one list,
            // each is counted once, by room index.
            var set = new List<int>();
            // A room never links to itself, and linked names matching no room are dropped. If
            // several rooms share a name, every matching index is added.
            if (vis != null)
                foreach (var id in vis.LinkedInOrder(_rooms[i]))
                    for (int j = 0; j < n; j++)
                        if (j != i && _rooms[j].Equals(id, StringComparison.OrdinalIgnoreCase)
                            && !set.Contains(j))
                            set.Add(j);
            _linked[i] = set.ToArray();
        }
        // Before the first entry the first room stands in for the module's entry point.
        Current = _hasVis && n > 0 ? 0 : -1;
        // _drawn starts all false, so this first pass counts as a change and sets Version to 1
        // whenever any room is drawn.
        Recompute();
    }

    public IReadOnlyList<string> Rooms => _rooms;
    /// <summary>Room <c>i</c>'s VIS list, as indices into <see cref="Rooms"/>; linked names that
    /// match no room are left out.</summary>
    public int[] VisList(int room) => _linked[room];
    /// <summary>True when the point is inside room <c>i</c>'s box (XY only; a room without a box
    /// holds nothing).</summary>
    public bool BoxHolds(int room, Vector3 point)
        => _hasBox[room] && point.X >= _min[room].X && point.X < _max[room].X
                         && point.Y >= _min[room].Y && point.Y < _max[room].Y;

    public string? CurrentRoom => Current >= 0 ? _rooms[Current] : null;
    public bool HasVis => _hasVis;
    /// <summary>
    /// The drawn set is recomputed only on an actual change of value.
    /// </summary>
    public bool Enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; Recompute(); } } }

    // ---- the camera's own room ------------------------------------------------------------
    public string? CameraRoom => CameraRoomIndex >= 0 ? _rooms[CameraRoomIndex] : null;

    private bool _cameraRoomDrawn = true;
    public bool CameraRoomDrawn { get => _cameraRoomDrawn; set { if (_cameraRoomDrawn != value) { _cameraRoomDrawn = value; Recompute(); } } }
    public bool SetCameraRoom(string? room)
    {
        if (room == null) return false;
        int i = IndexOf(room);
        // An unknown name or the same room leaves state and Version untouched and returns false.
        if (i < 0 || i == CameraRoomIndex) return false;
        CameraRoomIndex = i;
        return Recompute();
    }

    /// <summary>Bumped whenever the drawn set actually changes.</summary>
    public int Version { get; private set; }
    /// <summary>True when nothing is culled: either visibility is disabled, or no VIS / current
    /// room is known. The caller then draws everything.</summary>
    public bool AllDrawn => Current < 0 || !_hasVis || !_enabled;
    /// <summary>True when this room's geometry belongs in the drawn set.</summary>
    public bool IsRoomDrawn(int room) => _drawn[room];

    public bool SetCurrentRoom(string? room)
    {
        if (room == null) return false;
        int i = IndexOf(room);
        // The result is whether the drawn set changed, not whether Current did. Moving into a room
        // with the same drawn set returns false.
        if (i < 0 || i == Current) return false;
        Current = i;
        return Recompute();
    }

    public int IndexOf(string room)
    {
        for (int i = 0; i < _rooms.Length; i++)
            if (_rooms[i].Equals(room, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Whether a point belongs in the drawn set: inside any drawn room's box it draws;
    /// inside only undrawn rooms' boxes it doesn't; inside no room's box it draws. Visibility
    /// disabled, or no current room, draws all.</summary>
    public bool IsDrawnAt(Vector3 centre)
    {
        if (AllDrawn) return true;
        bool boxed = false;
        for (int i = 0; i < _rooms.Length; i++)
        {
            // Boxes are half-open, with min inclusive and max exclusive. For X ranges [0,10) and
            // [10,20), x = 10 falls only in the second room.
            if (_hasBox[i] && centre.X >= _min[i].X && centre.X < _max[i].X
                           && centre.Y >= _min[i].Y && centre.Y < _max[i].Y)
            {
                // Where boxes overlap, being inside any drawn room is enough.
                if (_drawn[i]) return true;
                boxed = true;
            }
        }
        // A point outside every box is drawn, so objects outside all room boxes are never culled.
        return !boxed;
    }

    /// <summary>Whether an object is drawn: always when flagged so, otherwise by its centre.</summary>
    public bool IsObjectDrawn(Vector3 centre, bool alwaysDrawn)
        => alwaysDrawn || IsDrawnAt(centre);

    /// <summary>The centre of a geometry object: the object's position plus its local bounding-box
    /// centre rotated by its facing. <c>bare</c> objects have no local centre of their own and are
    /// classified by their position.</summary>
    public static Vector3 ObjectCentre(Vector3 position, float facing, Vector3 boxCentre, bool bare)
    {
        if (bare) return position;
        // This rotates about Z by the facing in radians, and Z is not rotated. With facing π/2, a
        // box centre (1,0,z) becomes (0,1,z).
        float a = MathF.Cos(facing), b = MathF.Sin(facing);
        return position + new Vector3(a * boxCentre.X - b * boxCentre.Y,
                                      b * boxCentre.X + a * boxCentre.Y, boxCentre.Z);
    }

    private bool Recompute()
    {
        bool all = AllDrawn;
        // When everything is drawn, every room is wanted and the culling steps below are skipped.
        Array.Fill(_want, all);
        if (!all)
        {
            // Current is at least 0 here, because a negative Current makes AllDrawn true.
            _want[Current] = true;
            foreach (int j in _linked[Current]) _want[j] = true;
            // The camera's own room and VIS list ride along with the current room.
            if (_cameraRoomDrawn && CameraRoomIndex >= 0 && CameraRoomIndex != Current)
            {
                _want[CameraRoomIndex] = true;
                foreach (int j in _linked[CameraRoomIndex]) _want[j] = true;
            }
        }

        bool changed = false;
        for (int i = 0; i < _drawn.Length; i++)
            if (_want[i] != _drawn[i]) { _drawn[i] = _want[i]; changed = true; }
        // Version rises once per recompute that changes anything, however many rooms flipped.
        if (changed) Version++;
        return changed;
    }
}

/// <summary>A UTS sound object template: activity and playback flags, volume and its variation,
/// repeat times, interval and its variation, pitch variation, the distance range, and the
/// referenced sounds.</summary>
public sealed record SoundTemplate(
    bool Active, bool Positional, bool Looping, bool Continuous, bool Random,
    int Volume, int VolumeVariation, int Times, int Interval, int IntervalVariation,
    float PitchVariation, float MinDistance, float MaxDistance, IReadOnlyList<string> Sounds)
{
    /// <summary>Reads a UTS template; empty sound names are skipped.</summary>
    /// <returns>The UTS.</returns>
    public static SoundTemplate Read(Formats.Gff.GffStruct uts) => new(
        uts.GetBool("Active", true), uts.GetBool("Positional", true),
        uts.GetBool("Looping", false), uts.GetBool("Continuous", false),
        uts.GetBool("Random", false),
        (int)uts.GetInteger("Volume", 127), (int)uts.GetInteger("VolumeVrtn", 0),
        (int)uts.GetInteger("Times", 3), (int)uts.GetInteger("Interval", 0),
        (int)uts.GetInteger("IntervalVrtn", 0), uts.GetFloat("PitchVariation", 0f),
        uts.GetFloat("MinDistance", 10f), uts.GetFloat("MaxDistance", 20f),
        uts.GetList("Sounds").Select(s => s.GetString("Sound", "")).Where(s => s.Length > 0).ToList())
        { FixedVariance = uts.GetFloat("FixedVariance", 1f) };

    /// <summary>The template's <c>FixedVariance</c> field; 1.0 by default.</summary>
    public float FixedVariance { get; init; } = 1f;
}

/// <summary>A UTS sound source's live state.</summary>
public sealed class SoundObject : GameObject
{
    /// <summary>
    /// This starts at 1, the same as the template's default.
    /// </summary>
    public float FixedVariance { get; set; } = 1f;
    public SoundObject(uint id, string tag) : base(id, ObjectKind.Sound, tag) { }
    /// <summary>
    /// Template is required, so the constructor alone does not compile. An object initializer must
    /// set it.
    /// </summary>
    public required SoundTemplate Template { get; init; }
    /// <summary>Whether the source may play.</summary>
    public bool Active { get; set; }
    /// <summary>The live volume.</summary>
    public int Volume { get; set; }
    /// <summary>Seconds over which a volume change fades in; 0 for none.</summary>
    public float FadeSeconds { get; set; }
    /// <summary>How many more times the source is replayed.</summary>
    public int Restarts { get; set; }
    /// <summary>A run-time pitch-variance override; 0 uses the template's own.</summary>
    public float PitchVariance { get; set; }
    /// <summary>The scripted pitch changes still to come.</summary>
    public int PitchChanges { get; set; }
    /// <summary>Whether the last scripted pitch change is fixed rather than random.</summary>
    public bool LastPitchChangeFixed { get; set; }
}
