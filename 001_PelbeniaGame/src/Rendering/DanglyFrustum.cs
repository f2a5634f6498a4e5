using System.Numerics;
using Godot;
using Plane = Godot.Plane;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// A camera frustum as six planes, with containment tests that may err towards yes.
/// </summary>
internal readonly struct DanglyFrustum
{
    private readonly Vector4 _near, _far, _left, _top, _right, _bottom;
    private readonly bool _valid;

    private DanglyFrustum(Projection projection, Transform3D camera)
    {
        // The projection planes are in camera space; the camera transform turns them into world
        // space.
        _near = Of(camera * projection.GetProjectionPlane(Projection.Planes.Near));
        _far = Of(camera * projection.GetProjectionPlane(Projection.Planes.Far));
        _left = Of(camera * projection.GetProjectionPlane(Projection.Planes.Left));
        _top = Of(camera * projection.GetProjectionPlane(Projection.Planes.Top));
        _right = Of(camera * projection.GetProjectionPlane(Projection.Planes.Right));
        _bottom = Of(camera * projection.GetProjectionPlane(Projection.Planes.Bottom));

        // A point half a unit ahead of the camera must lie inside every plane but the far one;
        // if it does not, the planes are unusable and every test answers yes.
        var eye = GameSpace.N(camera.Origin - camera.Basis.Z * 0.5f);
        // The far plane is left out because a point so close to the eye can never be beyond it.
        _valid = !Outside(_near, eye, 0) && !Outside(_left, eye, 0) && !Outside(_right, eye, 0)
                 && !Outside(_top, eye, 0) && !Outside(_bottom, eye, 0);
    }

    private static Vector4 Of(Plane plane) =>
        new(plane.Normal.X, plane.Normal.Y, plane.Normal.Z, -plane.D);

    /// <summary>No camera or a degenerate projection makes <see cref="Contains"/> answer yes, so a
    /// scene with no camera in it flushes everything.</summary>
    public static DanglyFrustum Of(Camera3D? camera) => camera is null
        ? default
        : new DanglyFrustum(camera.GetCameraProjection(), camera.GetCameraTransform());

    /// <summary>Whether the sphere of the given centre and radius is within this frustum.</summary>
    public bool Contains(Vector3 centre, float radius)
    {
        // A sphere is counted out only when it lies wholly outside one plane; one straddling a
        // corner still counts as in.
        return !_valid || (!Outside(_near, centre, radius) && !Outside(_far, centre, radius)
                           && !Outside(_left, centre, radius) && !Outside(_top, centre, radius)
                           && !Outside(_right, centre, radius) && !Outside(_bottom, centre, radius));
    }

    /// <summary>Whether the sphere lies entirely on the plane's outer side.</summary>
    private static bool Outside(Vector4 plane, Vector3 centre, float radius) =>
        Vector4.Dot(plane, new Vector4(centre, 1)) > radius;
}
