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

    /// <summary>How far above its position a placeable's light level is taken: about the middle of a crate or a console.</summary>
    public const float PlaceableCentreHeight = 1f;

    /// <summary>How far above its position a door's light level is taken: about the middle of a door.</summary>
    public const float DoorCentreHeight = 1.5f;

    /// <summary>The point a placeable's light level is taken at.</summary>
    public static Vector3 PlaceableCentre(Vector3 position) => position + new Vector3(0f, 0f, PlaceableCentreHeight);

    /// <summary>The point a door's light level is taken at.</summary>
    public static Vector3 DoorCentre(Vector3 position) => position + new Vector3(0f, 0f, DoorCentreHeight);

    /// <summary>Whether a self-illumination colour lights its surface: any channel above <see cref="RoomLamps.GlowSelfIllum"/>.</summary>
    public static bool Glows(Vector3 selfIllum)
        => MathF.Max(selfIllum.X, MathF.Max(selfIllum.Y, selfIllum.Z)) > RoomLamps.GlowSelfIllum;
}
