using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>
/// The pieces the room and visibility subscribers need from an MDL, worked out
/// from the model's geometry.
/// </summary>
public static class VisBoxes
{
    /// <summary>The part of a room model a creature stands on: its root node plus "a".</summary>
    public static string AnimatedPartName(string roomModel) => roomModel + "a";

    /// <summary>
    /// The part of a room model a creature stands on - the part found by
    /// <see cref="AnimatedParts"/>, or null when there is none.
    /// </summary>
    public static MdlNode? AnimatedPart(MdlModel model, string roomModel)
        => AnimatedParts(model, roomModel).Part;

    /// <summary>
    /// Every part of a room model named "&lt;model&gt;a", searched below the root
    /// without descending into a match: the last in node order is the part, the
    /// rest are the others.
    /// </summary>
    public static (MdlNode? Part, IReadOnlyList<MdlNode> Others) AnimatedParts(MdlModel model, string roomModel)
    {
        // Every "a", in node order: the room is filed under the last of them.
        string name = AnimatedPartName(roomModel);
        // Created only on the first match, so a model without the part allocates no list.
        List<MdlNode>? parts = null;
        var pending = new Queue<MdlNode>();
        pending.Enqueue(model.Root);
        while (pending.Count > 0)
        {
            // Breadth-first, one level at a time, so "last in node order" means the last match at
            // the deepest level reached, and later levels come after earlier ones.
            foreach (MdlNode child in pending.Dequeue().Children)
            {
                // A match is not queued, so a part nested inside another part is never found.
                if (child.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    (parts ??= []).Add(child);
                else
                    pending.Enqueue(child);
            }
        }
        // No match gives a null part and an empty list, never a null list.
        if (parts is null) return (null, Array.Empty<MdlNode>());
        MdlNode part = parts[^1];
        // The part is taken off the end so the others keep their node order without it.
        parts.RemoveAt(parts.Count - 1);
        return (part, parts);
    }

    /// <summary>Every node that moves with the animated part: the root and the "a" branch.</summary>
    public static List<MdlNode> LoopNodes(MdlModel model, MdlNode? part)
    {
        var nodes = new List<MdlNode>();
        // With no animated part nothing moves, so even the root is left out.
        if (part is null) return nodes;
        nodes.Add(model.Root);
        // When the part is the root itself, adding its subtree would list the root twice.
        if (!ReferenceEquals(part, model.Root)) AddSubtree(part, nodes);
        return nodes;
    }

    /// <summary>
    /// The box a room is checked against: the extremes of its mesh vertices placed
    /// at the room's position and rounded to thousandths, the animated part, animated
    /// nodes and background geometry left out. Null when the model has no AABB node
    /// or no vertices.
    /// </summary>
    public static (Vector3 Min, Vector3 Max)? RoomBox(
        MdlModel model, string roomModel, Vector3 roomPosition)
    {
        // Start values are inverted extremes: any vertex pulls them inward, and if none does min.X
        // stays above max.X, which the return check reads as empty.
        var min = new Vector3(100000f);
        var max = new Vector3(-100000f);
        bool aabb = false;
        // The animated part and everything under it stay out of the box.
        string animated = AnimatedPartName(roomModel);

        void Walk(MdlNode node, Matrix4x4 parent)
        {
            // Returning before the children are walked drops the whole branch under the part, not
            // just the node.
            if (node.Name.Equals(animated, StringComparison.OrdinalIgnoreCase)) return;
            // Orientation first, then the node's offset, then the parent's transform, so each
            // vertex ends in room space; the root's parent is the room's position.
            Matrix4x4 world = Matrix4x4.CreateFromQuaternion(node.Orientation)
                * Matrix4x4.CreateTranslation(node.Position) * parent;
            // Checked on every node walked, so an AABB node anywhere outside the animated branch
            // is enough.
            if (node.Is(MdlNodeFlags.Aabb)) aabb = true;

            MdlMesh? geometry = node.Mesh;
            // Background geometry and animated nodes do not count towards the box.
            if (geometry is { BackgroundGeometry: false }
                && !node.Is(MdlNodeFlags.Anim))
            {
                foreach (Vector3 p in geometry.Positions)
                {
                    // Rounded per vertex before comparing: 1.23456 becomes 1.235, so the box edges
                    // are always multiples of a thousandth.
                    Vector3 v = Round(Vector3.Transform(p, world));
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                }
            }
            foreach (MdlNode child in node.Children) Walk(child, world);
        }

        Walk(model.Root, Matrix4x4.CreateTranslation(roomPosition));
        // Vertices without an AABB node still give no box.
        return aabb && min.X <= max.X ? (min, max) : null;
    }

    private static Vector3 Round(Vector3 v) => new(
        MathF.Round(v.X * 1000f) / 1000f, MathF.Round(v.Y * 1000f) / 1000f,
        MathF.Round(v.Z * 1000f) / 1000f);

    /// <summary>
    /// The middle of a model's geometry: the extremes of the vertices its faces use,
    /// saber meshes and saber nodes left out. Zero when there is no such vertex.
    /// </summary>
    public static Vector3 InstanceBoxCentre(MdlModel model)
    {
        // Inverted extremes again, but emptiness is tracked by the flag, so vertices far beyond
        // the room box's start values still count.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        bool any = false;

        void Walk(MdlNode node, Matrix4x4 parent)
        {
            Matrix4x4 world = Matrix4x4.CreateFromQuaternion(node.Orientation)
                * Matrix4x4.CreateTranslation(node.Position) * parent;

            // A mesh with no positions is skipped, since every face index would be out of range.
            if (node.Mesh is { Saber: false } mesh
                && !node.Is(MdlNodeFlags.Saber)
                && mesh.Positions.Length > 0)
            {
                foreach (MdlFace face in mesh.Faces)
                {
                    Add(mesh, face.V0, world);
                    Add(mesh, face.V1, world);
                    Add(mesh, face.V2, world);
                }
            }

            foreach (MdlNode child in node.Children) Walk(child, world);
        }

        void Add(MdlMesh mesh, int index, Matrix4x4 world)
        {
            // The unsigned cast rejects negative and too-large indices in one comparison; such a
            // face corner is just skipped.
            if ((uint)index >= (uint)mesh.Positions.Length) return;
            Vector3 v = Vector3.Transform(mesh.Positions[index], world);
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
            any = true;
        }

        Walk(model.Root, Matrix4x4.Identity);
        // Centre of the box: min (0,0,0) and max (2,4,6) give (1,2,3).
        return any ? (min + max) / 2f : Vector3.Zero;
    }

    /// <summary>Whether a classification is always drawn: flyers are.</summary>
    public static bool AlwaysDrawn(MdlClassification classification)
        => (classification & MdlClassification.Flyer) != 0;

    /// <summary>Whether a classification is filed by its position: characters are.</summary>
    public static bool FiledByPosition(MdlClassification classification)
        => (classification & MdlClassification.Character) != 0;

    /// <summary>Whether an animation places its creature at the origin: cutscene clips do.</summary>
    public static bool PlacesAtOrigin(int animationId) => Conversation.IsCutsceneClip(animationId);

    private static void AddSubtree(MdlNode node, List<MdlNode> nodes)
    {
        nodes.Add(node);
        foreach (MdlNode child in node.Children) AddSubtree(child, nodes);
    }
}
