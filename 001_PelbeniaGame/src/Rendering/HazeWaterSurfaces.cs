using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Finds the water surface near a haze emitter, from the meshes the water reflection tracks.
/// The face cache is rebuilt when the set of waters changes, at most once per frame.
/// </summary>
internal static class HazeWaterSurfaces
{
    private const int RingPoints = 8;

    private static int _version = -1;
    private static ulong _builtFrame = ulong.MaxValue;
    private static readonly List<(Aabb Bounds, Vector3[] Faces)> Surfaces = new();
    private static readonly float[] Rings = { 0.5f, 1f };

    internal readonly record struct Plane(float X, float Z, float Height, float SlopeX, float SlopeZ);

    /// <summary>
    /// The surface straight at the point, else the highest one found on two rings of sample
    /// points around it. The point is in MDL axes (Z up).
    /// </summary>
    internal static bool Find(System.Numerics.Vector3 at, float radius, float below, float above, out Plane plane)
    {
        Refresh();
        plane = default;
        if (Surfaces.Count == 0) return false;

        float x = at.X;
        // MDL axes are Z up; Godot is Y up, so MDL Y maps to negated Godot Z and MDL Z is the
        // height.
        float z = -at.Y;
        if (At(x, z, at.Z, below, above, out plane)) return true;

        bool found = false;
        foreach (float ring in Rings)
        {
            for (int i = 0; i < RingPoints; i++)
            {
                // The inner ring is turned half a step against the outer one.
                float angle = (i + (ring < 1f ? 0.5f : 0f)) * (MathF.Tau / RingPoints);
                float sampleX = x + MathF.Cos(angle) * radius * ring;
                float sampleZ = z + MathF.Sin(angle) * radius * ring;
                if (!At(sampleX, sampleZ, at.Z, below, above, out var candidate)) continue;
                // Around the point the highest surface wins, unlike At, which prefers the nearest
                // one.
                if (!found || candidate.Height > plane.Height)
                {
                    plane = candidate;
                    found = true;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// The nearest surface above the height within <paramref name="above"/>, else the nearest
    /// one below it within <paramref name="below"/>.
    /// </summary>
    private static bool At(float x, float z, float y, float below, float above, out Plane plane)
    {
        plane = default;
        float aboveHeight = float.MaxValue;
        float belowHeight = float.MinValue;
        Plane abovePlane = default;
        Plane belowPlane = default;

        foreach (var (bounds, faces) in Surfaces)
        {
            // The cheap bounds test on the XZ footprint skips meshes the point cannot fall inside
            // before testing each triangle.
            if (x < bounds.Position.X || x > bounds.End.X || z < bounds.Position.Z || z > bounds.End.Z) continue;

            // GetFaces yields three vertices per triangle; a trailing partial triangle is ignored.
            for (int i = 0; i + 2 < faces.Length; i += 3)
            {
                if (!HeightAt(faces[i], faces[i + 1], faces[i + 2], x, z, out float height, out float slopeX, out float slopeZ))
                    continue;

                // A surface exactly at the height counts as above. Example: y=2, above=1, faces at
                // 2.5 and 2.8 gives 2.5.
                if (height >= y && height - y <= above && height < aboveHeight)
                {
                    aboveHeight = height;
                    abovePlane = new Plane(x, z, height, slopeX, slopeZ);
                }
                else if (height < y && y - height <= below && height > belowHeight)
                {
                    belowHeight = height;
                    belowPlane = new Plane(x, z, height, slopeX, slopeZ);
                }
            }
        }

        // The MaxValue and MinValue sentinels mean "none found"; an above match always wins over a
        // below one.
        if (aboveHeight != float.MaxValue) plane = abovePlane;
        else if (belowHeight != float.MinValue) plane = belowPlane;
        else return false;
        return true;
    }

    private static void Refresh()
    {
        ulong frame = Engine.GetProcessFrames();
        // Rebuilds only when the waters version changed, and at most once per process frame even
        // if the rebuild stays incomplete.
        if (_version == WaterReflection.WatersVersion || frame == _builtFrame) return;

        _builtFrame = frame;
        Surfaces.Clear();
        // A water not yet in the tree has no transform; try again on a later frame.
        bool complete = true;
        foreach (var surface in WaterReflection.Surfaces)
        {
            if (!GodotObject.IsInstanceValid(surface)) continue;
            if (surface is not MeshInstance3D instance) continue;
            var mesh = instance.Mesh;
            if (mesh == null) continue;
            if (!instance.IsInsideTree())
            {
                complete = false;
                continue;
            }

            // Faces are moved into world space once here so At can compare them directly with
            // world heights.
            var faces = mesh.GetFaces();
            var xform = instance.GlobalTransform;
            for (int i = 0; i < faces.Length; i++)
                faces[i] = xform * faces[i];
            Surfaces.Add((xform * mesh.GetAabb(), faces));
        }

        // The version is stored only when every water was in the tree, so a partial build is
        // retried on a later frame.
        if (complete) _version = WaterReflection.WatersVersion;
    }

    private static bool HeightAt(Vector3 a, Vector3 b, Vector3 c, float x, float z,
                                 out float height, out float slopeX, out float slopeZ)
    {
        height = slopeX = slopeZ = 0f;

        // Barycentric weights of the point in the triangle, seen from above.
        float det = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
        // A triangle seen edge-on from above has no XZ area and cannot give a height.
        if (Math.Abs(det) < 1e-9f) return false;
        float weightA = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / det;
        float weightB = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / det;
        float weightC = 1f - weightA - weightB;
        // A negative weight puts the point outside the triangle; points on an edge are accepted by
        // every triangle sharing it.
        if (weightA < 0f || weightB < 0f || weightC < 0f) return false;

        // Faces steeper than 60 degrees are not water surfaces.
        var normal = (b - a).Cross(c - a);
        // |normal.Y| < 0.5*|normal| means the face tilts more than 60 degrees; this also keeps
        // normal.Y away from zero for the slope division below.
        if (Math.Abs(normal.Y) < 0.5f * normal.Length()) return false;

        height = weightA * a.Y + weightB * b.Y + weightC * c.Y;
        // Slopes are dHeight/dX and dHeight/dZ of the face plane; a flat face gives 0 and 0.
        slopeX = -normal.X / normal.Y;
        slopeZ = -normal.Z / normal.Y;
        return true;
    }
}
