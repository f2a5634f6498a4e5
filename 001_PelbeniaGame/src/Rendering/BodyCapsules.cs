using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Game.Rendering;

/// <summary>Capsules fitted to a model's own vertices, one per bone that carries the model — built once
/// per model and cached.</summary>
internal sealed class BodyCapsules
{
    /// <summary>
    /// Keyed weakly on the model, so a model that is no longer referenced elsewhere drops its
    /// capsules with it; each model is fitted at most once.
    /// </summary>
    private static readonly ConditionalWeakTable<MdlModel, BodyCapsules> Cache = new();

    /// <summary>At most sixteen capsules per model.</summary>
    private const int MaxPerModel = 16;

    /// <summary>(a bone carrying under eight model points is a flap or a rivet, not part of a body).</summary>
    private const int MinVertices = 8;

    /// <summary>(a bone's capsule must reach at least 7% of the figure's height, or it is noise).</summary>
    private const float MinSize = 0.07f;

    public readonly record struct Capsule(int Bone, Vector3 A, Vector3 B, float Radius);

    public Capsule[] Capsules { get; }

    private BodyCapsules(Capsule[] capsules) => Capsules = capsules;

    public static BodyCapsules Of(MdlModel model) =>
        Cache.GetValue(model, static m => Fit(m));

    private static BodyCapsules Fit(MdlModel model)
    {
        IReadOnlyList<MdlNode> nodes = model.NodeList;
        int count = nodes.Count;
        Matrix4x4[] pose = new Matrix4x4[count];
        for (int n = 0; n < count; n++)
        {
            MdlNode node = nodes[n];
            Matrix4x4 local = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(node.Orientation));
            if (ModelBuilder.RestScale(node) is { } rest)
            {
                local = Matrix4x4.CreateScale(rest) * local;
            }

            local.Translation = node.Position;
            MdlNode? parent = node.Parent;
            int parentIndex = parent is null ? -1 : model.IndexOf(parent);
            // Parents are read from pose before this node is written, so this relies on every
            // parent coming earlier in NodeList; a parent not found in the list leaves the node in
            // its own local space.
            pose[n] = parentIndex >= 0 ? local * pose[parentIndex] : local;
        }

        // Each rendered mesh node's vertices, grouped in the local space of the bone the mesh actually
        // carries with: a skinned vertex rides its heaviest skin bone, an unskinned one the node itself.
        Matrix4x4?[] inverse = new Matrix4x4?[count];
        var points = new List<Vector3>?[count];
        for (int n = 0; n < count; n++)
        {
            MdlNode node = nodes[n];
            if (node.Mesh is not { } mesh || !ModelBuilder.ShouldRender(node, mesh))
            {
                continue;
            }

            Vector3[] local = mesh.Positions;
            MdlSkin? skin = mesh.Skin;
            if (skin is null)
            {
                (points[n] ??= []).AddRange(local); // already in the node's local space
                continue;
            }

            for (int v = 0; v < local.Length; v++)
            {
                int leader = -1;
                float strongest = 0f;
                for (int slot = 0; slot < 4; slot++)
                {
                    // Four bone slots per vertex, laid out flat; a negative index marks an empty
                    // slot, and a vertex with no positive weight keeps leader at -1.
                    int bone = skin.BoneIndices[v * 4 + slot];
                    float weight = skin.BoneWeights[v * 4 + slot];
                    if (bone >= 0 && weight > strongest)
                    {
                        (leader, strongest) = (bone, weight);
                    }
                }

                MdlNode? bearer = model.SkinBoneNode(skin, leader);
                // A leader that maps to no node in the list falls back to the mesh node itself.
                int at = bearer is { } b && model.IndexOf(b) is { } index and >= 0 ? index : n;
                // The vertex is taken to model space through the mesh node's rest pose, then
                // brought into the bearer bone's local space, so each bone's points share one
                // frame.
                Vector3 skinned = Vector3.Transform(local[v], pose[n]);
                // Each bone's inverse is computed once and reused; a singular pose falls back to
                // identity rather than failing.
                inverse[at] ??= Matrix4x4.Invert(pose[at], out Matrix4x4 inv) ? inv : Matrix4x4.Identity;
                (points[at] ??= []).Add(Vector3.Transform(skinned, inverse[at]!.Value));
            }
        }

        // Each bone fits an axis capsule through its mass — a line through the centroid along its widest
        // direction (power iteration over the covariance), cap centres where the rest of the points end,
        // radius the 67th percentile of the perpendicular distances: a torso wants heft, not a scrape at
        // its widest point. Capsules and their footprints are gathered first, because the size gate reads
        // the whole figure — its height is the span of every capsule's reach in the rest pose.
        var found = new List<(Capsule Capsule, float Volume, float Footprint)>();
        float top = float.MinValue, floor = float.MaxValue;
        for (int n = 0; n < count; n++)
        {
            if (points[n] is not { Count: >= MinVertices } hull)
            {
                continue;
            }

            Capsule capsule = FitOne(n, hull);
            float length = Vector3.Distance(capsule.A, capsule.B);
            float volume = MathF.PI * capsule.Radius * capsule.Radius * (length + (4f / 3f) * capsule.Radius);
            found.Add((capsule, volume, length + (2f * capsule.Radius)));
            foreach (Vector3 end in new[] { capsule.A, capsule.B })
            {
                // Capsule ends sit in bone-local space, so they go back through the rest pose
                // before the height is read off Z.
                float level = Vector3.Transform(end, pose[n]).Z;
                top = MathF.Max(top, level + capsule.Radius);
                floor = MathF.Min(floor, level - capsule.Radius);
            }
        }

        // Body parts by volume, each with a footprint that reaches 7% of the height, and never more than
        // sixteen of them.
        float height = found.Count > 0 ? top - floor : 0f;
        // With no capsules the height is zero, so the filter keeps everything, which is nothing.
        return new BodyCapsules(found
            .Where(f => f.Footprint >= MinSize * height)
            .OrderByDescending(f => f.Volume).Take(MaxPerModel).Select(f => f.Capsule).ToArray());
    }

    private static Capsule FitOne(int bone, List<Vector3> points)
    {
        Vector3 centre = Vector3.Zero;
        foreach (Vector3 p in points)
        {
            centre += p;
        }

        centre /= points.Count;
        float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        foreach (Vector3 p in points)
        {
            var d = p - centre;
            xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z;
            yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
        }

        // The starting guess is the axis with the largest variance, so power iteration starts
        // close to the dominant direction and cannot begin orthogonal to it in the common case.
        Vector3 axis = xx >= yy && xx >= zz ? Vector3.UnitX : yy >= zz ? Vector3.UnitY : Vector3.UnitZ;
        for (int i = 0; i < 24; i++)
        {
            var next = new Vector3(
                xx * axis.X + xy * axis.Y + xz * axis.Z,
                xy * axis.X + yy * axis.Y + yz * axis.Z,
                xz * axis.X + yz * axis.Y + zz * axis.Z);
            float length = next.Length();
            // Zero covariance, as when every point coincides, leaves the last axis in place
            // instead of dividing by zero.
            if (length < 1e-12f)
            {
                break;
            }

            axis = next / length;
        }

        float low = float.MaxValue, high = float.MinValue;
        var radii = new float[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            Vector3 d = points[i] - centre;
            float along = Vector3.Dot(d, axis);
            low = MathF.Min(low, along);
            high = MathF.Max(high, along);
            radii[i] = (d - (axis * along)).Length();
        }

        Array.Sort(radii);
        // For 100 points the index is 67, the 68th-smallest distance; the 0.01 floor keeps a flat
        // or collinear set from giving a zero radius.
        float radius = MathF.Max(radii[(int)(radii.Length * 0.67f)], 0.01f);
        // The ends are pulled in by 0.7 radius, so the hemispherical caps reach roughly back to
        // the extreme points instead of far past them.
        low += 0.7f * radius;
        high -= 0.7f * radius;
        if (high < low) // a bone too short for its own radius is a blob: collapse the span, keep the sheath
        {
            low = high = 0.5f * (low + high);
        }

        return new Capsule(bone, centre + (axis * low), centre + (axis * high), radius);
    }
}
