using System.Text;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.World;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Hides the loaded area's room models and object nodes that the current room does not see, by the area's room
/// visibility. The current room comes from the audio environment unless pinned; the camera's room from the walkmesh
/// under the camera.
///
/// Room nodes are written only when the visibility's state changes; object nodes are re-checked on such a change, and
/// creatures every frame, since they move between rooms.
/// </summary>
public partial class RoomCulling : Node
{
    private LoadedArea _area = null!;
    private AudioEnvironment _environment = null!;
    private RoomVisibility _rooms = null!;
    private int _version = -1;

    public void Initialize(LoadedArea area, AudioEnvironment environment, bool enabled)
    {
        // Always keeps culling running while the tree is paused, so a paused view still shows the
        // right rooms.
        ProcessMode = ProcessModeEnum.Always;
        _area = area;
        _environment = environment;
        _rooms = area.Visibility;
        // The enabled flag lives on the area's visibility, so the Enabled property reads and
        // writes it there.
        _rooms.Enabled = enabled;
        if (area.World.Trace)
        {
            ConsoleLog.Print($"[trace] vis: {(_rooms.HasVis ? "" : "no VIS file, ")}{_rooms.Rooms.Count} rooms,"
                + $" culling {(enabled ? "on" : "off")}");
        }
    }

    /// <summary>Holds the current room at one name, <c>null</c> for normal updates from the environment.</summary>
    public string? PinnedRoom { get; set; }

    /// <summary>On when the current room culls everything else.</summary>
    public bool Enabled
    {
        get => _rooms.Enabled;
        set => _rooms.Enabled = value;
    }

    /// <summary>The current room state.</summary>
    public string Describe()
    {
        int drawn = 0;
        for (int i = 0; i < _rooms.Rooms.Count; i++)
        {
            drawn += _rooms.IsRoomDrawn(i) ? 1 : 0;
        }
        (int drawnObjects, int totalObjects) = ObjectCounts();
        return $"vis {(_rooms.Enabled ? "on" : "off")}{(_rooms.HasVis ? "" : " (no VIS file)")}: room {_rooms.CurrentRoom ?? "none"}, "
            + $"camera room {_rooms.CameraRoom ?? "none"} ({(_rooms.CameraRoomDrawn ? "drawn" : "off")}), "
            + $"{drawn} of {_rooms.Rooms.Count} rooms and {drawnObjects} of {totalObjects} objects drawn";
    }

    /// <summary>How many of the object nodes the culling knows of are drawn, and how many there are.</summary>
    public (int Drawn, int Total) ObjectCounts()
    {
        int total = 0;
        int drawn = 0;
        foreach (RoomCullNode node in _area.Loader.CullNodes)
        {
            // Freed nodes can stay in the loader's list; they are skipped rather than counted.
            if (!GodotObject.IsInstanceValid(node))
            {
                continue;
            }
            total++;
            drawn += node.Visible ? 1 : 0;
        }
        return (drawn, total);
    }

    public RoomVisibility Rooms => _rooms;

    /// <summary>Which rooms are drawn: "all", or the drawn rooms' names.</summary>
    public string DrawnRooms()
    {
        if (_rooms.AllDrawn)
        {
            return "all";
        }
        List<string> rooms = [];
        for (int i = 0; i < _rooms.Rooms.Count; i++)
        {
            if (_rooms.IsRoomDrawn(i))
            {
                rooms.Add(_rooms.Rooms[i]);
            }
        }
        return string.Join(' ', rooms);
    }

    /// <summary>Whether the camera's room is drawn.</summary>
    public bool CameraRoomDrawn
    {
        get => _rooms.CameraRoomDrawn;
        set => _rooms.CameraRoomDrawn = value;
    }

    /// <summary>One line per object node the culling knows of: its centre and whether it is drawn.</summary>
    public string DescribeObjects()
    {
        StringBuilder builder = new();
        foreach (RoomCullNode node in _area.Loader.CullNodes)
        {
            if (!GodotObject.IsInstanceValid(node))
            {
                continue;
            }
            Vector3 centre = RoomVisibility.ObjectCentre(node.Core.Position, node.Core.Facing, node.BoxCentre, node.Bare);
            builder.AppendLine($"{node.Core.Tag} at ({centre.X:0.#}, {centre.Y:0.#}): {(node.Visible ? "drawn" : "culled")}"
                + (node.Flyer ? " (flyer)" : node.StuntPlaced ? " (stunt)" : ""));
        }
        return builder.ToString();
    }

    public override void _Process(double delta)
    {
        using Profiler.ScopeHandle profile = Profiler.Scope(nameof(RoomCulling));

        // The previous room indices are kept only to trace a change at the end of the frame.
        int current = _rooms.Current;
        // A pinned room overrides the environment's room every frame until it is set back to null.
        _rooms.SetCurrentRoom(PinnedRoom ?? _environment.Room);
        int cameraRoom = _rooms.CameraRoomIndex;
        // Without a camera or walkmesh the camera room keeps its last value.
        if (GetViewport()?.GetCamera3D() is { } camera && _area.World.Walkmesh is { } walkmesh)
        {
            _rooms.SetCameraRoom(walkmesh.RoomAt(GameSpace.ToGame(camera.GlobalPosition)));
        }

        // A changed visibility state rewrites every room node whose state differs.
        bool rebuilt = _rooms.Version != _version;
        _version = _rooms.Version;
        if (rebuilt)
        {
            // Room nodes are matched to rooms by index, and a null entry is a room with no node.
            IReadOnlyList<Node3D?> roomNodes = _area.RoomNodes;
            for (int i = 0; i < roomNodes.Count; i++)
            {
                // Visible is only written when it differs, so unchanged rooms cause no engine
                // update.
                if (roomNodes[i] is { } room && room.Visible != _rooms.IsRoomDrawn(i))
                {
                    room.Visible = _rooms.IsRoomDrawn(i);
                }
            }
        }

        IReadOnlyList<RoomCullNode> cullNodes = _area.Loader.CullNodes;
        bool miniGame = _area.MiniGame != null;
        GameWorld world = _area.World;
        for (int i = 0; i < cullNodes.Count; i++)
        {
            RoomCullNode node = cullNodes[i];
            // A changed state re-evaluates every node; otherwise only creatures, which move between rooms.
            if (!rebuilt && node.Core is not CreatureObject || !GodotObject.IsInstanceValid(node))
            {
                continue;
            }
            GameObject core = node.Core;
            // During a mini-game the party's creatures are not culled.
            bool drawn = !(miniGame && core is CreatureObject && world.IsPartyMember(core))
                && _rooms.IsObjectDrawn(RoomVisibility.ObjectCentre(core.Position, core.Facing, node.BoxCentre, node.Bare),
                    node.AlwaysDrawn);
            if (node.Visible != drawn)
            {
                node.Visible = drawn;
            }
        }
        if (_rooms.Current != current || _rooms.CameraRoomIndex != cameraRoom)
        {
            if (_area.World.Trace)
            {
                ConsoleLog.Print($"[trace] vis room {_rooms.CurrentRoom}: {Describe()}");
            }
        }
    }
}
