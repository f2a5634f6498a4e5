using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>The area-of-effect shapes. Pure geometry; one source.</summary>
public static class Shapes
{
    /// <summary>The shape ids Contains understands.</summary>
    public const int SpellCylinder = 0, Cone = 1, Cube = 2, SpellCone = 3, Sphere = 4;

    /// <summary>The spell cylinder's radius around its axis.</summary>
    public const float CylinderRadius = 1.5f;

    /// <summary>The Odyssey spell cone swings 30 degrees off its direction.</summary>
    public const float SpellConeCosine = 0.866f;

    /// <summary>
    /// Whether a point falls inside the area. The Cone shape never contains a
    /// point; an unknown shape gives null.
    /// </summary>
    public static bool? Contains(int shape, float size, Vector3 target, Vector3 origin, Vector3 position) =>
        shape switch
        {
            Sphere => Vector3.DistanceSquared(position, target) <= size * size,
            Cube =>
                Vector3.Abs(position - target) is var box
                && box.X <= size && box.Y <= size && box.Z <= size,
            SpellCone =>
                (target - origin) is var aim
                && (position - origin) is var d && d.LengthSquared() <= size * size
                && (aim.LengthSquared() < 1e-12f || d.LengthSquared() < 1e-12f
                    || Vector3.Dot(Vector3.Normalize(aim), Vector3.Normalize(d)) >= SpellConeCosine),
            SpellCylinder => Cylinder(size, target, origin, position),
            Cone => false,
            _ => default(bool?),
        };

    private static bool? Cylinder(float size, Vector3 target, Vector3 origin, Vector3 position)
    {
        // The cylinder's axis runs from origin toward target and is size long.
        var direction = target - origin;
        // With origin and target on the same spot there is no axis to normalize, so the area falls
        // back to a sphere of the cylinder radius around the origin.
        if (direction.LengthSquared() < 1e-12f)
            return Vector3.DistanceSquared(position, origin) <= CylinderRadius * CylinderRadius;

        direction = Vector3.Normalize(direction);
        var along = Vector3.Dot(position - origin, direction);
        // Points behind the origin or past the axis length are outside, so the cylinder has flat
        // ends rather than rounded caps.
        if (along < 0f || along > size) return false;

        // The offset is measured from the point's projection onto the axis; for example a point 1
        // unit off a 4-long axis at along 2 is inside the 1.5 radius.
        var offset = position - (origin + direction * along);
        return offset.LengthSquared() <= CylinderRadius * CylinderRadius;
    }
}
