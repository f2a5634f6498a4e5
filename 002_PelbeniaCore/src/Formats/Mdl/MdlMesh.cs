using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Triangle geometry plus its material and render state. Skinned and dangly
/// meshes carry their extra data in <see cref="Skin"/> and
/// <see cref="Dangly"/>.
/// </summary>
public sealed class MdlMesh
{
    /// <summary>First texture map.</summary>
    public required string Texture0 { get; init; }

    public required string Texture1 { get; init; }

    /// <summary>Diffuse color.</summary>
    public required Vector3 Diffuse { get; init; }

    /// <summary>Ambient color.</summary>
    public required Vector3 Ambient { get; init; }

    /// <summary>
    /// The mesh's bounding sphere radius.
    /// </summary>
    public float SphereRadius { get; init; }

    /// <summary>
    /// The mesh's bounding sphere center, local to the node.
    /// </summary>
    public Vector3 AveragePoint { get; init; }

    /// <summary>
    /// The transparency hint - the draw order group: meshes render
    /// ascending by hint, opaque geometry at 0.
    /// </summary>
    public required int TransparencyHint { get; init; }

    /// <summary>
    /// When false the mesh is left out of ComputeRestBounds.
    /// </summary>
    public required bool Render { get; init; }

    public required bool Shadow { get; init; }

    public required bool Lightmapped { get; init; }

    public required bool BackgroundGeometry { get; init; }

    public required bool Beaming { get; init; }

    /// <summary>
    /// Drawn without writing depth.
    /// </summary>
    public bool HologramDoNotDraw { get; init; }

    public required bool RotateTexture { get; init; }

    // UV animation, with its direction and jitter.
    public required bool AnimateUv { get; init; }

    public required Vector2 UvDirection { get; init; }

    public required float UvJitter { get; init; }

    public required float UvJitterSpeed { get; init; }

    // Vertex data, parallel arrays.
    public required Vector3[] Positions { get; init; }

    // Parallel to Positions.
    public Vector3[] Normals { get; init; }

    public Vector2[] Uv0 { get; init; }

    public Vector2[] Uv1 { get; init; }

    // Three color components and an opacity per vertex. Parallel to
    // Positions; null when the mesh carries none.
    public Vector4[] Colors { get; init; }

    /// <summary>The mdx flags of the originating mesh.</summary>
    public uint MdxFlags { get; init; }

    // The tangent space vectors; null when the mesh carries none.
    public Vector3[] TangentSpace { get; init; }

    /// <summary>The faces.</summary>
    public required MdlFace[] Faces { get; init; }

    // Whether the mesh is a saber blade, drawn through SaberStrips.
    public bool Saber { get; init; }

    // Triangle lists over two blade sections starting at vertex 0 and 88:
    // three quads each, between a row of four vertices and the next four.
    public static readonly int[] SaberStrips = BuildSaberStrips();

    /// <summary>
    /// Two sections of four-vertex rows: three quads between a row and the next, two triangles
    /// each, 36 indices in all.
    /// </summary>
    private static int[] BuildSaberStrips()
    {
        var strips = new List<int>();
        foreach (var first in new[] { 0, 88 })
        {
            for (int i = 0; i < 3; i++)
            {
                var a = first + i;
                var b = first + 4 + i;
                // Each quad becomes triangles (a, b, a+1) and (a+1, b, b+1); example for first 0
                // and i 0: 0,4,1,1,4,5.
                strips.AddRange([a, b, a + 1, a + 1, b, b + 1]);
            }
        }

        return [.. strips];
    }

    /// <summary>
    /// Per-vertex weights and the skin bone tables, or <c>null</c> for a rigid
    /// mesh.
    /// </summary>
    public MdlSkin Skin { get; init; }

    /// <summary>
    /// Rest positions and spring constants, or <c>null</c> for a rigid mesh.
    /// </summary>
    public MdlDangly Dangly { get; init; }

    public bool HasTexture0 => IsTextureSet(Texture0);

    public bool HasTexture1 => IsTextureSet(Texture1);

    /// <summary>
    /// An empty name or a literal "NULL", in any case, both mean no texture; a null name would
    /// throw.
    /// </summary>
    private static bool IsTextureSet(string name)
        => name.Length > 0 && !name.Equals("NULL", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Bone weights and the per-vertex bone references of a skinned mesh.
/// <see cref="BoneWeights"/> holds four floats per vertex;
/// <see cref="BoneIndices"/> the bone reference of each of those four
/// weights, negative when unused.
/// </summary>
public sealed class MdlSkin
{
    /// <summary>The length of the skin's slot table.</summary>
    public const int SlotTableLength = 17;

    /// <summary>
    /// Four weights per vertex, so the length is four times the vertex count.
    /// </summary>
    public required float[] BoneWeights { get; init; }

    /// <summary>
    /// Parallel to BoneWeights; a negative entry marks an unused weight.
    /// </summary>
    public required int[] BoneIndices { get; init; }

    /// <summary>The node number of each skin bone.</summary>
    public required int[] BoneNodeNumbers { get; init; }

    /// <summary>
    /// The skin's slot table; empty when none was read.
    /// </summary>
    public ushort[] SlotTable { get; init; } = [];
}

/// <summary>
/// Danglymesh extension: per-vertex settle targets and constraint weights.
/// </summary>
public sealed class MdlDangly
{
    /// <summary>
    /// One constraint weight per vertex.
    /// </summary>
    public required float[] Constraints { get; init; }

    /// <summary>
    /// The cap a vertex moves within about its settled position.
    /// </summary>
    public required float Displacement { get; init; }

    /// <summary>
    /// How hard each vertex holds its settled position.
    /// </summary>
    public required float Tightness { get; init; }

    /// <summary>
    /// The period of the motion.
    /// </summary>
    public required float Period { get; init; }

    /// <summary>
    /// The settle anchors, one per vertex. Null when absent.
    /// </summary>
    public Vector3[] RestPositions { get; init; }
}

/// <summary>
/// Light-node data.
/// </summary>
public sealed class MdlLight
{
    /// <summary>Lens flares of the light.</summary>
    public IReadOnlyList<MdlFlare> Flares { get; init; } = [];

    /// <summary>The number of flare color shifts.</summary>
    public int FlareColorShiftCount { get; init; }

    public required float FlareRadius { get; init; }

    /// <summary>The light priority.</summary>
    public required int Priority { get; init; }

    public required bool AmbientOnly { get; init; }

    /// <summary>The dynamic type of the light.</summary>
    public required int DynamicType { get; init; }

    public required bool AffectDynamic { get; init; }

    /// <summary>Whether the light casts a shadow.</summary>
    public required bool Shadow { get; init; }

    public required bool Flare { get; init; }

    /// <summary>
    /// Whether the light fades in and out.
    /// </summary>
    public required bool Fading { get; init; }
}

/// <summary>
/// A single lens flare: its texture, size, position and color shift.
/// </summary>
public readonly record struct MdlFlare(string Texture, float Size, float Position, Vector3 ColorShift);
