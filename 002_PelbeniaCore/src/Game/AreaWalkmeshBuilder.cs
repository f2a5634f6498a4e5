using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Game;

/// <summary>Assembles one area's walkmesh: its rooms' WOKs plus the GIT's placeable and door walkmeshes (spec SF.Hazards.13-5; data-flows.md).</summary>
public static class AreaWalkmeshBuilder
{
    /// <summary>
    /// Room WOKs in LYT-array order (which folds into room indices for <c>AreaWalkmesh.LocateFace</c>, data-flows.md).
    /// WOKs are authored in world space, so the WOK geometry is added untransformed (spec SF.CameraRender.9-29).
    /// </summary>
    public static AreaWalkmesh Build(GameData data, LytFile layout, GitFile? git)
    {
        var walkmesh = new AreaWalkmesh();
        // The LYT position is passed as the room index even when earlier rooms had no WOK, so
        // indices can have gaps but always match the layout.
        for (int index = 0; index < layout.Rooms.Count; index++)
        {
            LytRoom room = layout.Rooms[index];
            byte[]? wok = data.Resources.TryRead(new ResourceId(room.Model, ResourceType.Wok));
            // A room with no WOK adds no geometry; it is skipped silently.
            if (wok is not null)
            {
                // The walk and walkcheck predicates are rebuilt for every room, so surfacemat is
                // fetched once per room.
                walkmesh.AddRoom(BwmFile.Read(wok), IsWalkable(data), room.Model, WalkCheck(data), roomIndex: index);
            }
        }
        // A null GIT contributes no placeables; only room geometry is built.
        foreach (GitObject placeable in git?.OfKind(GitObjectKind.Placeable) ?? [])
        {
            GffFile? template = data.TryReadGff(placeable.TemplateResRef, ResourceType.Utp);
            if (template is null)
            {
                // A placeable whose UTP can't be read adds nothing, and the loop moves on to the
                // next one.
                continue;
            }
            // The same appearance helper geometry and occlusion use, so the walkmesh follows the rendered placeable.
            ObjectModel? appearance = ObjectAppearance.ForPlaceable(data, template.Root);
            if (appearance is not null)
            {
                AddPlaceable(data, walkmesh, appearance.Model, placeable.Position, placeable.Facing);
            }
        }
        return walkmesh;
    }

    /// <summary>Adds a PWK at <paramref name="position"/>, rotating around the object's own origin by <paramref name="facing"/>.</summary>
    public static int AddPlaceable(
        GameData data, AreaWalkmesh walkmesh, string model, Vector3 position, float facing)
    {
        // Empty or unresolved model: no placeable walkmesh — -1.
        if (model.Length == 0)
        {
            return -1;
        }
        byte[]? pwk = data.Resources.TryRead(new ResourceId(model, ResourceType.Pwk));
        // -1 marks that no object was added, the same value the empty-model path returns.
        return pwk is null
            ? -1
            : walkmesh.AddObject(BwmFile.Read(pwk), position, facing, ObjectFaceWalkable, true, false);
    }

    /// <summary>
    /// Adds the door's three state meshes (ResRef suffix 0/1/2) posed at the GIT
    /// world position; only the initial state folds in until state changes rebuild the working mesh.
    /// </summary>
    public static DoorWalkmeshes AddDoor(GameData data, AreaWalkmesh walkmesh, GitObject door, string model, int initialState = 0)
    {
        // Each slot stays -1 unless that state's DWK loads, so callers can tell which states
        // exist.
        var uses = new int[3];
        IReadOnlyList<Vector3>[] hooks = new IReadOnlyList<Vector3>[3];
        // Rotation comes before translation (row vectors), so the door turns about its own origin
        // before moving to the GIT position.
        var poseByEngine = Matrix4x4.CreateRotationZ(door.Facing) * Matrix4x4.CreateTranslation(door.Position);
        for (int state = 0; state < 3; state++)
        {
            uses[state] = -1;
            hooks[state] = [];
            // State meshes are named model + "0", "1" and "2"; any of them may be absent.
            byte[]? dwk = data.Resources.TryRead(new ResourceId(model + state, ResourceType.Dwk));
            if (dwk is null)
            {
                continue;
            }
            BwmFile mesh = BwmFile.Read(dwk);
            // All three states are added, but only the state equal to initialState is passed true
            // for the fifth argument.
            uses[state] = walkmesh.AddObject(mesh, door.Position, door.Facing, ObjectFaceWalkable, state == initialState, true);
            // Authored coordinates are in DWK-local space; pose them by the GIT placement's rotation about Z then translation (spec SF.Walkmesh.15-19/15-21).
            hooks[state] = mesh.RelativeUsePositions.Select(p => Vector3.Transform(p, poseByEngine)).ToList();
        }
        // The closed state's use points when present, else the placement position stands in (spec SF.Walkmesh.15-22).
        IReadOnlyList<Vector3> usePoints = hooks[0].Count > 0 ? hooks[0] : [door.Position];
        return new DoorWalkmeshes(uses[0], uses[1], uses[2], usePoints, hooks);
    }

    /// <summary>
    /// Footprint corners of the door's closed (state 0) mesh: the BWM's own bounding box rotated and translated,
    /// so the quad follows both the door mesh and the GIT placement.
    /// </summary>
    public static Vector2[]? DoorFootprint(GameData data, string model, Vector3 position, float facing)
    {
        if (model.Length == 0)
        {
            return null;
        }
        // The footprint always uses the closed mesh, whatever the door's current state.
        byte[]? dwk = data.Resources.TryRead(new ResourceId(model + "0", ResourceType.Dwk));
        if (dwk is null)
        {
            return null;
        }
        BwmFile mesh = BwmFile.Read(dwk);
        // Without vertices, min and max would keep their MaxValue and MinValue sentinels, which
        // would give a meaningless quad.
        if (mesh.Vertices.Length == 0)
        {
            return null;
        }
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        // The mesh's own Position is added to every vertex, so the box is measured in the door's
        // local frame before the GIT pose is applied.
        var offset = new Vector2(mesh.Position.X, mesh.Position.Y);
        foreach (Vector3 vertex in mesh.Vertices)
        {
            min = Vector2.Min(min, new Vector2(vertex.X, vertex.Y) + offset);
            max = Vector2.Max(max, new Vector2(vertex.X, vertex.Y) + offset);
        }
        return DoorFootprint(min, max, position, facing);
    }

    /// <summary>
    /// The box's four corners, rotated by the facing then translated by the position.
    /// </summary>
    public static Vector2[] DoorFootprint(Vector2 min, Vector2 max, Vector3 position, float facing)
    {
        // System.Numerics vectors are row vectors (v * M), so the corners rotate about the local origin first
        // and are then translated to the world position (spec SF.Walkmesh.13-14).
        Matrix3x2 transform = Matrix3x2.CreateRotation(facing) * Matrix3x2.CreateTranslation(position.X, position.Y);
        // The corners run (min,min), (max,min), (max,max), (min,max), so they walk the box's
        // perimeter in order, not diagonally.
        return
        [
            Vector2.Transform(new Vector2(min.X, min.Y), transform),
            Vector2.Transform(new Vector2(max.X, min.Y), transform),
            Vector2.Transform(new Vector2(max.X, max.Y), transform),
            Vector2.Transform(new Vector2(min.X, max.Y), transform),
        ];
    }

    /// <summary>A placeable's use points in engine world space.</summary>
    public static IReadOnlyList<Vector3> PlaceableUsePoints(GameData data, GitObject placeable, string model)
        => PlaceableUsePoints(data, model, placeable.Position, placeable.Facing);

    /// <summary>
    /// A PWK's use points rotated about its own origin by <paramref name="facing"/> then translated to
    /// <paramref name="position"/> — the same pose the walkmesh applies (spec SF.Walkmesh.13-20).
    /// </summary>
    public static IReadOnlyList<Vector3> PlaceableUsePoints(GameData data, string model, Vector3 position, float facing)
    {
        // Empty or unresolved model: no use points.
        if (model.Length == 0)
        {
            return [];
        }
        byte[]? pwk = data.Resources.TryRead(new ResourceId(model, ResourceType.Pwk));
        return pwk is null ? [] : PlaceableUsePoints(BwmFile.Read(pwk), position, facing);
    }

    /// <summary>Poses an already-read PWK's use points at <paramref name="position"/> and <paramref name="facing"/>.</summary>
    public static IReadOnlyList<Vector3> PlaceableUsePoints(BwmFile pwk, Vector3 position, float facing)
    {
        var transform = Matrix4x4.CreateRotationZ(facing) * Matrix4x4.CreateTranslation(position);
        // Unlike door hooks, PWK use points are first offset by the mesh's Position and only then
        // rotated and translated.
        return pwk.RelativeUsePositions.Select(p => Vector3.Transform(pwk.Position + p, transform)).ToList();
    }

    /// <summary>Object walkmesh faces never count as walkable, whatever their material.</summary>
    private static bool ObjectFaceWalkable(int material) => false;

    private static Func<int, bool> IsWalkable(GameData data)
    {
        TwoDATable surfaces = data.Get2DA("surfacemat");
        // A material counts as walkable only when its surfacemat "walk" cell is exactly 1.
        return material => surfaces.GetInt(material, "walk") == 1;
    }

    private static Func<int, bool> WalkCheck(GameData data)
    {
        TwoDATable surfaces = data.Get2DA("surfacemat");
        // Same rule for the "walkcheck" column, which is passed alongside walkability for each
        // room.
        return material => surfaces.GetInt(material, "walkcheck") == 1;
    }
}
