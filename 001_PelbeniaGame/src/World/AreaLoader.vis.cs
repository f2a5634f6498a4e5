/*
 * Builds the per-room lighting pieces of an area and drives its looping room animations.
 * BuildEmissiveLights plans glowing sources from the room models and the clips their loops play,
 * and records the glowing nodes. RoomLampInputsFor then needs those nodes, and BuildRoomLamps
 * needs the emissive driver, so they must run in that order. StartRoomLoops creates one model
 * handle per clip the world starts in each room. HookRoomAnimations handles the world's later
 * stop, raise and start requests on those handles, reusing stopped ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Animation;
using Godot;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

public sealed partial class AreaLoader
{
    /// <summary>The room lamp view built for the area.</summary>
    public RoomLampView? RoomLamps => _roomLamps;

    /// <summary>The emissive light driver built for the area.</summary>
    public EmissiveLightDriver? EmissiveLights => _emissiveLights;

    /// <param name="roomNodes">Each room's built visual; null for a room whose model did not load.</param>
    private RoomLampView BuildRoomLamps(List<Node3D?> roomNodes, List<(Vector3 Min, Vector3 Max)?> boxes, LytFile lyt,
        VisFile? visFile, SceneLighting lighting, RoomLampInputs inputs)
    {
        // Every room gets a list, which is empty for a room whose visual was not built, so indices
        // match the layout.
        var meshesByRoom = new List<GeometryInstance3D>[roomNodes.Count];
        for (int i = 0; i < roomNodes.Count; i++)
        {
            meshesByRoom[i] = [];
            // The whole subtree is collected, including meshes a split has not moved out of the
            // room node.
            if (roomNodes[i] is { } node) CollectRoomLampMeshes(node, meshesByRoom[i]);
        }
        // Visibility uses the same room names, vis boxes and vis file as the area's own
        // RoomVisibility.
        var visibility = new RoomVisibility(lyt.Rooms.Select(r => r.Model).ToList(), boxes, visFile);
        return new RoomLampView(lighting, _emissiveLights!, meshesByRoom, visibility, inputs);
    }

    /// <summary>Every mesh under a node that draws with room-lamp shading.</summary>
    private static void CollectRoomLampMeshes(Node node, List<GeometryInstance3D> into)
    {
        if (node is MeshInstance3D mesh && TakesRoomLamps(mesh)) into.Add(mesh);
        foreach (var child in node.GetChildren()) CollectRoomLampMeshes(child, into);
    }

    /// <summary>Whether any pass of the mesh draws through a room-lamp-shaded material — an
    /// override wins outright.</summary>
    private static bool TakesRoomLamps(MeshInstance3D mesh)
    {
        // A material override decides on its own. Otherwise the mesh counts if any surface's
        // active material is room-lamp shaded.
        if (mesh.MaterialOverride is { } over) return MaterialFactory.IsRoomLampShaded(over);
        if (mesh.Mesh is not { } surface) return false;
        for (int s = 0; s < surface.GetSurfaceCount(); s++)
            if (MaterialFactory.IsRoomLampShaded(mesh.GetActiveMaterial(s))) return true;
        return false;
    }

    /// <summary>The area's emissive lights, planned from the room models and the clips their
    /// loops play, and the room nodes that glow.</summary>
    private EmissiveLightDriver BuildEmissiveLights(List<(string Room, MdlModel? Model, Vector3 Position)> models,
        Dictionary<MdlNode, Node3D>[] maps, RoomLoopModels[] loops, SceneLighting lighting)
    {
        var sources = new List<(string Room, MdlModel? Model, Vector3 Position, IReadOnlyList<MdlAnimation>)>(models.Count);
        for (int i = 0; i < models.Count; i++)
        {
            // Rooms whose model did not load contribute no sources.
            if (models[i].Model is not { } model) continue;
            var clips = new List<MdlAnimation>();
            // The clips the room's loops play.
            if (loops[i] is { } handles)
                foreach (var (name, _) in handles.Playing)
                    if (model.Animations.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } clip) clips.Add(clip);
            sources.Add((models[i].Room, model, models[i].Position, clips));
        }
        var textures = _builder.Materials.Textures;
        var glowAll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Plan fills glowAll with texture names, which go to the driver.
        var planned = Pelbenia.Core.Lighting.EmissiveLights.Plan(sources, name => textures.Get(name.ToLowerInvariant())?.Data, glowAll);
        var castingPulses = new List<(EmissiveSource Source, GeometryInstance3D? Instance, TextureAnimation? Animation)>(planned.Count);
        foreach (var source in planned)
        {
            // The source's room is found by name. It can be -1, which matters only for sources
            // that need a built node.
            int roomIndex = models.FindIndex(m => m.Room == source.Room);
            GeometryInstance3D? instance = null;
            // A source without frame levels needs the built geometry of its node. It is dropped
            // when the room, the map, the node or its geometry is missing.
            if (source.FrameLevels is null)
            {
                if (roomIndex < 0) continue;
                var map = maps[roomIndex];
                if (map is null || !map.TryGetValue(source.Node, out var found) || found is not GeometryInstance3D geometry) continue;
                instance = geometry;
            }
            // A source with frame levels joins only where its texture animates.
            var animation = source.FrameLevels is not null ? textures.Get(source.Node.Mesh.Texture0.ToLowerInvariant())?.Animation : null;
            if (source.FrameLevels is null || animation is not null) castingPulses.Add((source, instance, animation));
        }
        // Every planned node glows, including those dropped above.
        _glowingRoomNodes = new(planned.Select(p => p.Node));
        // The nodes the played clips pulse glow too.
        foreach (var (_, model, _, animations) in sources)
            _glowingRoomNodes.UnionWith(Pelbenia.Core.Lighting.EmissiveLights.KeyedPulses(model!, animations).Keys);
        var driver = new EmissiveLightDriver(lighting, castingPulses, glowAll);
        return driver;
    }

    /// <summary>Inputs for the lamp field: every room model plus the lightmaps of its
    /// lightmapped meshes and the nodes that glow.</summary>
    private RoomLampInputs RoomLampInputsFor(List<(string Room, MdlModel? Model, Vector3 Position)> models)
    {
        var textures = _builder.Materials.Textures;
        var decoded = new Dictionary<string, TextureData?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (_, model, _) in models)
        {
            if (model is null) continue;
            // Only lightmapped meshes with a second texture contribute, and each lightmap name is
            // decoded once.
            foreach (var node in model.NodeList)
                if (node.Mesh is { Lightmapped: true, HasTexture1: true } mesh && !decoded.ContainsKey(mesh.Texture1))
                    decoded[mesh.Texture1.ToLowerInvariant()] = textures.Get(mesh.Texture1.ToLowerInvariant())?.Data;
        }
        // An empty set is passed when the emissive lights have not recorded any glowing nodes.
        return new(models.Select(m => (m.Model!, m.Position)).ToList(), decoded, _glowingRoomNodes ?? []);
    }

    /// <summary>Starts the looping room animations the world asks for, one instance per
    /// (room, clip).</summary>
    private RoomLoopModels[] StartRoomLoops(List<(string Room, MdlModel? Model, Vector3 Position)> models,
        List<Node3D?> nodes, Dictionary<MdlNode, Node3D>[] maps)
    {
        // Rooms without animations, without a model or without a built node keep a null entry, and
        // the hook later ignores them.
        var loops = new RoomLoopModels[models.Count];
        for (int i = 0; i < models.Count; i++)
        {
            if (models[i].Model is not { } model || model.Animations is not { Count: > 0 } || nodes[i] is not { } node) continue;
            var names = new string[model.Animations.Count];
            for (int j = 0; j < names.Length; j++) names[j] = model.Animations[j].Name;
            var loop = loops[i] = new RoomLoopModels();
            // The world chooses which of the room's clips start. Each started clip gets its own
            // StaticModel over the same room node and node map.
            foreach (var clip in _world!.StartRoomLoops(models[i].Room, names))
            {
                var visual = new StaticModel(model, node, maps[i]);
                visual.Play(clip, true);
                loop.Playing.Add((clip, visual));
            }
        }
        return loops;
    }

    /// <summary>Routes the world's room animation requests to the matching room model.</summary>
    private void HookRoomAnimations(LytFile lyt, List<(string Room, MdlModel? Model, Vector3 Position)> models,
        List<Node3D?> nodes, Dictionary<MdlNode, Node3D>[] maps, RoomLoopModels[] rooms)
    {
        _world!.RoomAnimationRequested += (room, clip, change) =>
        {
            int index = 0;
            while (index < lyt.Rooms.Count && !lyt.Rooms[index].Model.Equals(room, StringComparison.OrdinalIgnoreCase)) index++;
            // Requests for unknown or unloaded rooms, rooms without loops, freed nodes or an empty
            // change are ignored.
            if (index == lyt.Rooms.Count || models[index].Model is not { } model
                || rooms[index] is not { } loop || nodes[index] is not { } node || !GodotObject.IsInstanceValid(node)
                || change == RoomLoopChange.None) return;
            var log = "";
            if (change.StopAll)
            {
                // Each playing handle is stopped and moved to Stopped for reuse, and its clip name
                // is kept for the log.
                var stopped = new string[loop.Playing.Count];
                for (int j = 0; j < stopped.Length; j++)
                {
                    var (playing, handle) = loop.Playing[j];
                    stopped[j] = playing;
                    handle.Stop();
                    loop.Stopped.Add(handle);
                }
                log = string.Join(", ", stopped);
                loop.Playing.Clear();
            }
            // A kept clip is raised to draw on top.
            if (change.Raise >= 0)
            {
                // Raise is an index into Playing. The clip moves to the end and its handle is
                // raised. For Playing [a, b, c] with Raise 0, the result is [b, c, a].
                var kept = loop.Playing[change.Raise];
                loop.Playing.RemoveAt(change.Raise);
                loop.Playing.Add(kept);
                kept.Handle.Raise();
            }
            if (change.Start is { } startClip)
            {
                // Reuse a stopped handle before building another.
                StaticModel first;
                // The most recently stopped handle is reused first. A new handle is built only
                // when none is stopped.
                if (loop.Stopped.Count > 0)
                {
                    first = loop.Stopped[^1];
                    loop.Stopped.RemoveAt(loop.Stopped.Count - 1);
                    first.Raise();
                }
                else first = new StaticModel(model, node, maps[index]);
                // The clip plays looped, and its handle is appended last in Playing.
                first.Play(startClip, true);
                loop.Playing.Add((startClip, first));
            }
            // A raise logs the requested clip as kept on top. Other changes are described by the
            // world, with the stopped names.
            ConsoleLog.Print($"room {room}: " + (change.Raise >= 0 ? clip + " kept, on top" : GameWorld.DescribeRoomChange(change, log)));
        };
    }

    /// <summary>A room's playing loops and the stopped instances kept for reuse.</summary>
    private sealed class RoomLoopModels
    {
        /// <summary>
        /// Playing clips in draw order, with the last one on top.
        /// </summary>
        public List<(string Clip, StaticModel Handle)> Playing { get; } = new();
        /// <summary>
        /// Stopped handles waiting to be reused by a later start.
        /// </summary>
        public List<StaticModel> Stopped { get; } = new();
    }
}
