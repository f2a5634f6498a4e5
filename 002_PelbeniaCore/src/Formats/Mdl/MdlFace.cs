using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// One triangle of a mesh: its plane, material and three vertex indices.
/// </summary>
public sealed class MdlFace
{
    /// <summary>
    /// Face plane normal; together with PlaneDistance it defines the face plane.
    /// </summary>
    public required Vector3 Normal { get; init; }

    public required float PlaneDistance { get; init; }

    public required int Material { get; init; }

    /// <summary>
    /// V0 to V2 index into the mesh's per-vertex arrays.
    /// </summary>
    public required int V0 { get; init; }

    public required int V1 { get; init; }

    public required int V2 { get; init; }
}
