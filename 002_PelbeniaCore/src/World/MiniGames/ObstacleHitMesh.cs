using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// The obstacle's collision part, built from its model's hook part under the world matrix it is
/// drawn with.
/// </summary>
public sealed class ObstacleHitMesh
{
    /// <summary>The part the hook is taken from.</summary>
    public const string PartName = "hitbump";

    private readonly Vector3[] _v0;
    private readonly Vector3[] _v1;
    private readonly Vector3[] _v2;
    private readonly Vector3[] _normal;

    private ObstacleHitMesh(Vector3[] v0, Vector3[] v1, Vector3[] v2, Vector3[] normal, Vector3 min, Vector3 max)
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

    /// <summary>Reads the part's faces out with the rest placement and the given placement applied.</summary>
    public static ObstacleHitMesh? Build(MdlModel model, Matrix4x4 placement)
    {
        MdlNode? node = model.FindNode(PartName);
        if (node?.Mesh is not { Faces.Length: > 0 } mesh)
            return null;

        // Rest placement first, then placement, so the faces end up stored in world space and
        // Crossed takes world points directly.
        Matrix4x4 world = HookPose.RestWorld(node) * placement;
        Vector3[] positions = mesh.Positions;

        var v0 = new List<Vector3>();
        var v1 = new List<Vector3>();
        var v2 = new List<Vector3>();
        var normal = new List<Vector3>();
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);

        foreach (MdlFace f in mesh.Faces)
        {
            // Out-of-range face indices are skipped, and negative ones are caught by the unsigned
            // cast.
            if ((uint)f.V0 >= (uint)positions.Length || (uint)f.V1 >= (uint)positions.Length || (uint)f.V2 >= (uint)positions.Length)
                continue;

            Vector3 a = Vector3.Transform(positions[f.V0], world);
            Vector3 b = Vector3.Transform(positions[f.V1], world);
            Vector3 c = Vector3.Transform(positions[f.V2], world);
            v0.Add(a); v1.Add(b); v2.Add(c);
            normal.Add(Vector3.TransformNormal(f.Normal, world));

            min = Vector3.Min(min, Vector3.Min(a, Vector3.Min(b, c)));
            max = Vector3.Max(max, Vector3.Max(a, Vector3.Max(b, c)));
        }

        // If no face survives the result is null, so a built mesh always has at least one face.
        return v0.Count == 0 ? null : new ObstacleHitMesh(v0.ToArray(), v1.ToArray(), v2.ToArray(), normal.ToArray(), min, max);
    }

    /// <summary>
    /// Whether the segment crosses a face it is heading through.
    /// </summary>
    public bool Crossed(Vector3 from, Vector3 to)
    {
        // Unlike the bullet mesh, this one needs no inverse: the faces are already in world space.
        if (from == to || !WorldPick.SegmentHitsBox(from, to, BoxMin, BoxMax))
            return false;

        Vector3 d = to - from;
        for (int i = 0; i < _v0.Length; i++)
        {
            // Back faces never keep it out.
            if (Vector3.Dot(d, _normal[i]) >= 0)
                continue;
            // Any crossing will do, so the loop stops at the first front face it finds rather than
            // looking for the nearest.
            if (MiniGameGeometry.SegmentTriangleT(from, to, _v0[i], _v1[i], _v2[i]) is not null)
                return true;
        }

        return false;
    }
}
