using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// The game's ground-plane geometry: distance and facing on X/Y, with Z excluded throughout.
/// </summary>
public static class GameGeometry
{
    /// <summary>The horizontal projection of a world-space point, in engine coordinates.</summary>
    public static Vector2 Flat(Vector3 v) => new(v.X, v.Y);

    /// <summary>The distance between two points measured on the ground plane, in metres.</summary>
    public static float Distance2D(Vector3 a, Vector3 b) => Vector2.Distance(Flat(a), Flat(b));

    /// <summary>
    /// The facing looking along a ground-plane direction, in radians: 0 toward +Y, increasing
    /// counter-clockwise seen from above.
    /// </summary>
    public static float FacingOf(Vector2 direction) => MathF.Atan2(-direction.X, direction.Y);

    /// <summary>The three-component overload; the Z component is ignored.</summary>
    public static float FacingOf(Vector3 direction) => MathF.Atan2(-direction.X, direction.Y);

    /// <summary>
    /// A direction as degrees: 0 toward +Y, increasing counter-clockwise seen from above.
    /// Zero for a zero vector.
    /// </summary>
    public static float HeadingDegrees(Vector2 v) => v.X == 0 && v.Y == 0
        ? 0f : MathF.Atan2(-v.X, v.Y) * (180f / MathF.PI);

    /// <summary>The three-component overload; the Z component is ignored.</summary>
    public static float HeadingDegrees(Vector3 v) => v.X == 0 && v.Y == 0
        ? 0f : MathF.Atan2(-v.X, v.Y) * (180f / MathF.PI);
}
