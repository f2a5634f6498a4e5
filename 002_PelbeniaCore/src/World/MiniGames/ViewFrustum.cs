namespace Pelbenia.Core.World.MiniGames;

using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

/// <summary>The forward play view's near, far and side planes, normalized once.</summary>
public readonly struct ViewFrustum
{
    public const float Near = 0.1f;
    public const float Far = 10000f;

    /// <param name="verticalFovDegrees">Vertical field of view in degrees.</param>
    /// <param name="aspect">Actual window width over height.</param>
    public ViewFrustum(Matrix4x4 camera, float verticalFovDegrees, float aspect)
    {
        _origin = camera.Translation;
        _right = Unit(new Vector3(camera.M11, camera.M12, camera.M13));
        _up = Unit(new Vector3(camera.M21, camera.M22, camera.M23));
        // Forward is the negated third row, so the camera looks down its own negative Z.
        _forward = -Unit(new Vector3(camera.M31, camera.M32, camera.M33));
        // Degrees times π/360 is half the field of view in radians, so 60° gives tan 30° ≈ 0.577.
        _tanY = MathF.Tan(verticalFovDegrees * (MathF.PI / 360f));
        // This is the tangent of the horizontal half-angle; at aspect 16/9, 0.577 becomes about
        // 1.026.
        _tanX = _tanY * aspect;
        _normX = 1f / MathF.Sqrt(1f + _tanX * _tanX);
        _normY = 1f / MathF.Sqrt(1f + _tanY * _tanY);
    }

    public Vector3 Position => _origin;
    public Vector3 Forward => _forward;

    // -- conservative sphere test ---------------------------------------
    // A sphere's centre must be outside some frustum plane by more than its radius.
    public bool Culls(Vector3 centre, float radius)
    {
        Vector3 d = centre - _origin;
        float right = Vector3.Dot(d, _right);
        float up = Vector3.Dot(d, _up);
        float forward = Vector3.Dot(d, _forward);
        // Near and far are tested along the forward axis only.
        if (forward + radius < Near || forward - radius > Far)
        {
            return true;
        }
        // Scaling by 1/sqrt(1 + tan²) turns each side-plane value into a true distance, so it can
        // be compared with the radius in world units.
        if ((forward * _tanX - right) * _normX < -radius || (forward * _tanX + right) * _normX < -radius)
        {
            return true;
        }
        return (forward * _tanY - up) * _normY < -radius || (forward * _tanY + up) * _normY < -radius;
    }

    private readonly Vector3 _origin;
    private readonly Vector3 _right;
    private readonly Vector3 _up;
    private readonly Vector3 _forward;
    private readonly float _tanX;
    private readonly float _tanY;
    private readonly float _normX;
    private readonly float _normY;

    /// <summary>
    /// A zero axis stays zero instead of becoming NaN through Normalize.
    /// </summary>
    private static Vector3 Unit(Vector3 v) => v.LengthSquared() > 0f ? Vector3.Normalize(v) : v;
}

/// <summary>A model's worst-case radius, around its own origin, parent rotations excluded.</summary>
public readonly record struct ModelSphere(Vector3 Centre, float Radius)
{
    public static readonly ModelSphere Initial = new(Vector3.Zero, 1f);
    public const float Scale = 1.35f;

    /// <param name="playing">The animation being played; emitters it keys use their target radius.</param>
    public static ModelSphere Of(MdlModel model, MdlAnimation? playing = null)
    {
        // Node names compare case-insensitively when keyed nodes are matched against emitters.
        HashSet<string> keyed = new(StringComparer.OrdinalIgnoreCase);
        if (playing is not null)
        {
            foreach (MdlNode node in playing.Root.DescendantsAndSelf())
            {
                if (node.Controllers.Count > 0)
                {
                    keyed.Add(node.Name);
                }
            }
        }
        // Emitters add a sphere only in models classified as an effect.
        bool effect = (model.Classification & MdlClassification.Effect) != 0;
        MdlNode root = model.Root;
        if (PartSphere(root, effect, keyed) is not { } built)
        {
            return Initial;
        }
        // Only the root's position is applied, not its orientation. The scale grows the radius
        // alone, so a radius of 2 becomes 2.7.
        return new ModelSphere(built.Centre + root.Position, built.Radius * Scale);
    }

    /// <summary>The sphere of everything at and under <paramref name="node"/>, in the node's own space; null when there is nothing to cull.</summary>
    private static ModelSphere? PartSphere(MdlNode node, bool effect, HashSet<string> keyed)
    {
        ModelSphere? own = null;
        if (node.Mesh is { } mesh)
        {
            own = new ModelSphere(mesh.AveragePoint, mesh.SphereRadius);
        }
        else if (effect && node.Emitter is not null)
        {
            float radius = keyed.Contains(node.Name) ? EmitterCullRadius.WithTarget(node, 0f) : EmitterCullRadius.FromParameters(node, 0f);
            own = new ModelSphere(Vector3.Zero, radius);
        }

        // Children are visited only when a mesh lies somewhere below, so an emitter in a branch
        // with no mesh adds nothing.
        if (!HasMeshBelow(node))
        {
            return own;
        }
        foreach (MdlNode child in node.Children)
        {
            // The child's sphere is placed in this node's space by the child's own orientation and position.
            if (PartSphere(child, effect, keyed) is not { } childSphere)
            {
                continue;
            }
            // Rotation and translation keep lengths, so the child's radius carries over unchanged.
            Vector3 centre = Vector3.Transform(childSphere.Centre, child.Orientation) + child.Position;
            ModelSphere placed = new(centre, childSphere.Radius);
            own = own is { } accrued ? Merge(accrued, placed) : placed;
        }
        return own;
    }

    /// <summary>True when some *mesh* sits under <paramref name="node"/>.</summary>
    private static bool HasMeshBelow(MdlNode node) => node.Children.Any(c => c.Mesh is not null || HasMeshBelow(c));

    /// <summary>Exact enclosing sphere of two, over-estimating only where a circumscribed ball cannot help.</summary>
    public static ModelSphere Merge(ModelSphere a, ModelSphere b)
    {
        float distance = Vector3.Distance(a.Centre, b.Centre);
        if (distance + b.Radius <= a.Radius)
        {
            return a;
        }
        if (distance + a.Radius <= b.Radius)
        {
            return b;
        }
        // The merged diameter spans both far edges. Sphere a at the origin and sphere b four units
        // away, both with radius 1, give radius 3, centred two units from a.
        float radius = (distance + a.Radius + b.Radius) * 0.5f;
        // Distance is never zero here, because equal centres make one of the containment tests
        // above succeed.
        return new ModelSphere(a.Centre + (b.Centre - a.Centre) / distance * (radius - a.Radius), radius);
    }

}
