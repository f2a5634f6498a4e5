namespace Pelbenia.Core.World.MiniGames;

using System.Numerics;

/// <summary>
/// The camera frustum test for spheres: depth is compared against the near and
/// far limits, and the four edge planes use normals scaled by <c>1/sqrt(1+t²)</c>.
/// </summary>
public readonly struct ViewFrustum
{
    public const float Near = 0.1f;
    public const float Far = 10000.0f;

    private readonly Vector3 _origin, _right, _up, _forward;
    private readonly float _tanX, _tanY, _normX, _normY;

    public ViewFrustum(Matrix4x4 camera, float verticalFovDegrees, float aspect)
    {
        _origin = camera.Translation;
        _right = Unit(new Vector3(camera.M11, camera.M12, camera.M13));
        _up = Unit(new Vector3(camera.M21, camera.M22, camera.M23));
        // The third matrix row points backwards, so it is negated to give the viewing direction.
        _forward = -Unit(new Vector3(camera.M31, camera.M32, camera.M33));
        _tanY = MathF.Tan(verticalFovDegrees * (MathF.PI / 180.0f) * 0.5f);
        // The horizontal tangent follows from the vertical one. For example, a 90 degree fov gives
        // tanY 1, and aspect 1.5 then gives tanX 1.5.
        _tanX = _tanY * aspect;
        // Scaling by 1/sqrt(1+t²) turns each edge-plane value into a true distance, so it can be
        // compared with the radius.
        _normX = 1.0f / MathF.Sqrt(1.0f + (_tanX * _tanX));
        _normY = 1.0f / MathF.Sqrt(1.0f + (_tanY * _tanY));
    }

    public Vector3 Position => _origin;
    public Vector3 Forward => _forward;

    /// <summary>True when a sphere at <paramref name="centre"/> is certainly off-screen.</summary>
    public bool Culls(Vector3 centre, float radius)
    {
        Vector3 d = centre - _origin;
        float x = Vector3.Dot(d, _right), y = Vector3.Dot(d, _up), z = Vector3.Dot(d, _forward);
        // A sphere that straddles the near or far limit is kept.
        if (z + radius < Near || z - radius > Far)
        {
            return true;
        }
        // Each term is the signed distance inside a side plane. A sphere is culled only when it
        // lies wholly beyond that plane.
        if (((z * _tanX) - x) * _normX < -radius || ((z * _tanX) + x) * _normX < -radius)
        {
            return true;
        }
        return ((z * _tanY) - y) * _normY < -radius || ((z * _tanY) + y) * _normY < -radius;
    }

    /// <summary>
    /// A zero row stays zero, so Normalize never divides by zero.
    /// </summary>
    private static Vector3 Unit(Vector3 v) => v.LengthSquared() > 0.0f ? Vector3.Normalize(v) : v;
}
