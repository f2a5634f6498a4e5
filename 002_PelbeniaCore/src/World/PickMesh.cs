/*
 * Holds one tested node's vertex and face arrays with its index in the model's node list, and
 * precomputes an axis-aligned box and enclosing sphere in the node's local space, which WorldPick
 * uses to reject segments before testing triangles.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>One concrete node of the ray-tested tree, bounds in that node's own space.</summary>
public sealed class PickMesh
{
    public PickMesh(int nodeIndex, MdlMesh mesh)
    {
        NodeIndex = nodeIndex;
        // These are array references taken from the mesh, so later edits to the mesh arrays show
        // here.
        Positions = mesh.Positions;
        Faces = mesh.Faces;
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (Vector3 p in Positions)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        Min = min;
        Max = max;
        Center = (min + max) / 2f;
        Radius = Vector3.Distance(min, max) / 2f;
    }

    public int NodeIndex { get; }

    public Vector3[] Positions { get; }

    public MdlFace[] Faces { get; }

    public Vector3 Min { get; }

    public Vector3 Max { get; }

    public Vector3 Center { get; }

    public float Radius { get; }
}
