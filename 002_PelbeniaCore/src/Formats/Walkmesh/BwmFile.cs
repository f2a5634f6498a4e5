using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Text;

namespace Pelbenia.Core.Formats.Walkmesh;

/// <summary>
/// One face: three vertex indices, the surface material, the face's
/// normal and the plane distance.
/// </summary>
public readonly record struct BwmFace(
    int V0,
    int V1,
    int V2,
    int Material,
    Vector3 Normal,
    float PlaneDistance);

/// <summary>
/// Face and EdgeIndex come from one stored value split as value / 3 and value % 3.
/// </summary>
public readonly record struct BwmEdge(int Face, int EdgeIndex, int Transition);

/// <summary>
/// One node of the spatial search tree: its bounds, its face and its two
/// child node indices.
/// </summary>
public readonly record struct BwmAabbNode(
    Vector3 Min,
    Vector3 Max,
    int Face,
    int Left,
    int Right);

/// <summary>
/// Walkmesh (.wok) file — decodes BWM V1.0 collision geometry.
/// </summary>
public sealed class BwmFile
{
    private const int HeaderSize = 136;

    public required BwmType Type { get; init; }
    public required Vector3 Position { get; init; }
    public required Vector3[] RelativeUsePositions { get; init; }
    public required Vector3[] AbsoluteUsePositions { get; init; }
    public required Vector3[] Vertices { get; init; }
    public required BwmFace[] Faces { get; init; }
    /// <summary>
    /// Three slots per walkable face, as stored in the file.
    /// </summary>
    public required int[] Adjacency { get; init; }
    public required BwmAabbNode[] AabbNodes { get; init; }
    public required BwmEdge[] Edges { get; init; }
    public required int[] Perimeters { get; init; }

    /// <summary>
    /// The adjacency table holds three slots for each walkable face.
    /// </summary>
    public int WalkableFaceCount => Adjacency.Length / 3;

    public static BwmFile Read(byte[] data)
    {
        // The header must be complete before any field is read; a shorter buffer or another
        // signature is rejected before parsing.
        if (data.Length < HeaderSize || Encoding.ASCII.GetString(data, 0, 8) != "BWM V1.0")
        {
            throw new InvalidDataException("Not a BWM V1.0 walkmesh.");
        }
        try
        {
            return ReadUnchecked(data);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidDataException("BWM data is truncated or has out-of-range offsets.", ex);
        }
    }

    private static BwmFile ReadUnchecked(byte[] d)
    {
        uint U(int o) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o, 4));
        int I(int o) => BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o, 4));
        float F(int o) => BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(o, 4));
        Vector3 V(int o) => new(F(o), F(o + 4), F(o + 8));
        // A stored offset above int.MaxValue throws OverflowException, which Read reports as
        // invalid data.
        int Off(int o) => checked((int)U(o));
        int Count(int o, int offset, int stride)
        {
            uint count = U(o);
            // Dividing the remaining bytes by the stride avoids overflowing count * stride; an
            // offset past the end fails for any non-zero count, e.g. 100 bytes left at stride 12
            // allows at most 8 elements.
            if (count != 0 && (offset > d.Length || count > (uint)((d.Length - offset) / stride)))
            {
                throw new ArgumentOutOfRangeException(nameof(d), $"Table count {count} at {o} does not fit the data.");
            }
            return (int)count;
        }

        // Header. Each table's element count is followed by its absolute
        // offset; the face count serves the four per-face tables.
        int vertexOffset = Off(76);
        int vertexCount = Count(72, vertexOffset, 12);
        int faceVertexOffset = Off(84);
        int faceCount = Count(80, faceVertexOffset, 12);
        int materialOffset = Off(88);
        int normalOffset = Off(92);
        int distanceOffset = Off(96);
        int aabbOffset = Off(104);
        int aabbNodeCount = Count(100, aabbOffset, 44);
        int adjacencyOffset = Off(116);
        // The count is of faces with three four-byte slots each, so the stride is 12 while the
        // array holds three ints per counted entry.
        int adjacencyCount = Count(112, adjacencyOffset, 12);
        int edgeOffset = Off(124);
        int edgeCount = Count(120, edgeOffset, 8);
        int perimeterOffset = Off(132);
        int perimeterCount = Count(128, perimeterOffset, 4);

        var vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = V(vertexOffset + i * 12);
        }

        var faces = new BwmFace[faceCount];
        for (int i = 0; i < faceCount; i++)
        {
            int o = faceVertexOffset + i * 12;
            faces[i] = new BwmFace(
                (int)U(o),
                (int)U(o + 4),
                (int)U(o + 8),
                (int)U(materialOffset + i * 4),
                normalOffset > 0 ? V(normalOffset + i * 12) : Vector3.Zero,
                distanceOffset > 0 ? F(distanceOffset + i * 4) : 0f);
        }

        // The BWM tree is stored as 44-byte node records: min_xyz then
        // max_xyz, the face, and the two child node indices.
        var aabbNodes = new BwmAabbNode[aabbNodeCount];
        for (int i = 0; i < aabbNodeCount; i++)
        {
            int o = aabbOffset + i * 44;
            // The node's four bytes at offset 28 and 32 are not read.
            aabbNodes[i] = new BwmAabbNode(V(o), V(o + 12), I(o + 24), I(o + 36), I(o + 40));
        }

        // Three slots per walkable face.
        var adjacency = new int[adjacencyCount * 3];
        for (int i = 0; i < adjacency.Length; i++)
        {
            adjacency[i] = I(adjacencyOffset + i * 4);
        }

        var edges = new BwmEdge[edgeCount];
        for (int i = 0; i < edgeCount; i++)
        {
            int edgeIndex = I(edgeOffset + i * 8);
            // The stored value packs face and side as face * 3 + side, e.g. 7 becomes face 2, side
            // 1.
            edges[i] = new BwmEdge(edgeIndex / 3, edgeIndex % 3, I(edgeOffset + i * 8 + 4));
        }

        var perimeters = new int[perimeterCount];
        for (int i = 0; i < perimeterCount; i++)
        {
            perimeters[i] = I(perimeterOffset + i * 4);
        }

        return new BwmFile
        {
            Type = (BwmType)U(8),
            RelativeUsePositions = [V(12), V(24)],
            AbsoluteUsePositions = [V(36), V(48)],
            Position = V(60),
            Vertices = vertices,
            Faces = faces,
            Adjacency = adjacency,
            AabbNodes = aabbNodes,
            Edges = edges,
            Perimeters = perimeters
        };
    }
}
