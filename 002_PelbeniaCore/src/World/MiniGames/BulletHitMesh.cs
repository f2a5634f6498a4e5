/*
 * Builds a bullet's collision triangles from the model node named by PartName, placed in that
 * node's rest pose, and tests a world-space segment against them. Build flattens each usable face
 * into parallel corner and normal arrays and a bounding box. Hit moves the segment into model
 * space with the inverse world matrix and rejects it early by the box. It then keeps the nearest
 * crossing of a face turned towards the shot and maps the point and normal back to world space.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>The bullet's own hook part.</summary>
public sealed class BulletHitMesh
{
    /// <summary>The part the hook is taken from.</summary>
    public const string PartName = "hitbullet";

    /// <summary>
    /// Index i of these four arrays describes one face: its three corners and its normal, all in
    /// model space with the rest pose applied.
    /// </summary>
    private readonly Vector3[] _v0;
    private readonly Vector3[] _v1;
    private readonly Vector3[] _v2;
    private readonly Vector3[] _normal;

    private BulletHitMesh(Vector3[] v0, Vector3[] v1, Vector3[] v2, Vector3[] normal, Vector3 min, Vector3 max)
    {
        _v0 = v0; _v1 = v1; _v2 = v2; _normal = normal;
        BoxMin = min; BoxMax = max;
    }

    /// <summary>The lowest corner, for rejecting a shot before it goes any further.</summary>
    public Vector3 BoxMin { get; }

    /// <summary>The highest corner.</summary>
    public Vector3 BoxMax { get; }

    /// <summary>How many faces it has.</summary>
    public int FaceCount => _v0.Length;

    /// <summary>Reads the part's faces out with the rest placement applied.</summary>
    public static BulletHitMesh? Build(MdlModel model)
    {
        MdlNode? node = model.FindNode(PartName);
        // A missing node, a node without a mesh, or a mesh with no faces gives no hook.
        if (node?.Mesh is not { Faces.Length: > 0 } mesh)
            return null;

        Matrix4x4 rest = HookPose.RestWorld(node);
        Vector3[] positions = mesh.Positions;

        var v0 = new List<Vector3>();
        var v1 = new List<Vector3>();
        var v2 = new List<Vector3>();
        var normal = new List<Vector3>();
        // The box starts inverted, so the first face's corners set both bounds.
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);

        foreach (MdlFace f in mesh.Faces)
        {
            // The uint cast turns a negative index into a huge one, so each single compare drops
            // both negative and too-large indices.
            if ((uint)f.V0 >= (uint)positions.Length || (uint)f.V1 >= (uint)positions.Length || (uint)f.V2 >= (uint)positions.Length)
                continue;

            Vector3 a = Vector3.Transform(positions[f.V0], rest);
            Vector3 b = Vector3.Transform(positions[f.V1], rest);
            Vector3 c = Vector3.Transform(positions[f.V2], rest);
            v0.Add(a); v1.Add(b); v2.Add(c);
            // The normal is not normalised here; Hit only tests its sign against the shot's
            // direction.
            normal.Add(Vector3.TransformNormal(f.Normal, rest));

            min = Vector3.Min(min, Vector3.Min(a, Vector3.Min(b, c)));
            max = Vector3.Max(max, Vector3.Max(a, Vector3.Max(b, c)));
        }

        // If every face was skipped, the result is null, the same as a missing part.
        return v0.Count == 0 ? null : new BulletHitMesh(v0.ToArray(), v1.ToArray(), v2.ToArray(), normal.ToArray(), min, max);
    }

    /// <summary>The nearest face the segment crosses, in world space.</summary>
    public bool Hit(Vector3 from, Vector3 to, Matrix4x4 modelWorld, out Vector3 point, out Vector3 normal)
    {
        point = default;
        normal = default;
        // A zero-length segment or a matrix that cannot be inverted counts as a miss.
        if (from == to || !Matrix4x4.Invert(modelWorld, out Matrix4x4 inverse))
            return false;

        Vector3 f = Vector3.Transform(from, inverse);
        Vector3 t = Vector3.Transform(to, inverse);
        if (!WorldPick.SegmentHitsBox(f, t, BoxMin, BoxMax))
            return false;

        // best holds the fraction along f to t; a face at 0.25 replaces one at 0.6, so the nearest
        // crossing wins.
        Vector3 d = t - f;
        float best = float.MaxValue;
        int hit = -1;
        for (int i = 0; i < _v0.Length; i++)
        {
            // Back faces never stop it.
            if (Vector3.Dot(d, _normal[i]) >= 0)
                continue;
            if (MiniGameGeometry.SegmentTriangleT(f, t, _v0[i], _v1[i], _v2[i]) is { } step && step < best)
            {
                best = step;
                hit = i;
            }
        }

        if (hit < 0)
            return false;

        point = Vector3.Transform(f + d * best, modelWorld);
        Vector3 n = Vector3.TransformNormal(_normal[hit], modelWorld);
        // A zero-length normal gives +Z instead of the NaN that normalising it would produce.
        normal = n.LengthSquared() > 0F ? Vector3.Normalize(n) : Vector3.UnitZ;
        return true;
    }
}
