using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Lighting;

/// <summary>The self-illumination a model's mesh shows at rest, and whether it makes the mesh glow.</summary>
public static class ObjectShading
{
    /// <summary>
    /// The node's self-illumination colour at rest: its first key frame, or black when it has no
    /// colour controller with three columns.
    /// </summary>
    public static Vector3 RestSelfIllum(MdlNode node)
        => node.GetController(MdlControllerType.MeshSelfIllumColor) is { RowCount: > 0, Columns: >= 3 } c
            ? c.RowVector3(0)
            : Vector3.Zero;

    /// <summary>Whether a self-illumination colour lights its surface: any channel above <see cref="RoomLamps.GlowSelfIllum"/>.</summary>
    public static bool Glows(Vector3 selfIllum)
        => MathF.Max(selfIllum.X, MathF.Max(selfIllum.Y, selfIllum.Z)) > RoomLamps.GlowSelfIllum;
}
