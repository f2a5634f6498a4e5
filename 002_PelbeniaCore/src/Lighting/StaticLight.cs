using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// A map light baked into the static-light data, with the evaluation of its contribution at a
/// surface point.
/// </summary>
public readonly record struct StaticLight(
    Vector3 Position,
    Vector3 Color,
    float Radius,
    bool AmbientOnly,
    int Room)
{
    /// <summary>Whether a scene light is baked: it has a radius and a colour, and is dynamic or affects dynamic objects.</summary>
    public static bool Selectable(SceneLight light)
        => light.Radius > 0f && light.HasColor && (light.DynamicType != 0 || light.AffectDynamic);

    /// <summary>The light's contribution at a point: horizontal radius cut-off, falloff, then facing for the non-ambient ones.</summary>
    public Vector3 Term(Vector3 p, Vector3 normal)
    {
        float xy2 = (Position.X - p.X) * (Position.X - p.X) + (Position.Y - p.Y) * (Position.Y - p.Y);
        // The cut-off uses horizontal distance only, so a light lights any point within Radius
        // horizontally whatever the height difference.
        if (xy2 > Radius * Radius)
            return Vector3.Zero;

        Vector3 d = Position - p;
        float d2 = d.LengthSquared();
        float falloff = 1f / (1f + SceneLight.QuadraticFactor(Radius) * d2);
        if (AmbientOnly)
            return Color * falloff;

        // When the point sits on the light the direction is undefined, so facing counts as full.
        float facing = d2 > 1e-8f ? Vector3.Dot(normal, d) / MathF.Sqrt(d2) : 1f;
        // The negated test also rejects NaN, for example from a NaN normal.
        if (!(facing > 0f))
            return Vector3.Zero;
        return Color * (falloff * facing);
    }
}
