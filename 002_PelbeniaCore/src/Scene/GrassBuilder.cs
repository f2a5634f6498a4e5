using System.Numerics;

namespace Pelbenia.Core.Scene;

public sealed record GrassFace(Vector3 V0, Vector3 V1, Vector3 V2, Vector3 Normal, Vector2 T0, Vector2 T1, Vector2 T2, int Blades);

/// <summary>One lightmap's worth of faces sharing a single texture bind.</summary>
public sealed class GrassSegment
{
    public string? Lightmap { get; init; }
    public List<GrassFace> Faces { get; } = [];
    public int Blades { get; internal set; }
}

/// <summary>
/// A patch of the grass field (one room cell): the triangles sharing a grass texture within that
/// cell, and their bounding box.
/// </summary>
public sealed class GrassPatch
{
    /// <summary>The owning room's index.</summary>
    public int Room { get; init; }
    public int Column { get; init; }
    public int Row { get; init; }
    public int Material { get; init; }
    public List<GrassSegment> Segments { get; } = [];
    public int Blades { get; internal set; }
    /// <summary>
    /// Starts inverted so the first point taken in replaces both corners.
    /// </summary>
    public Vector3 BoxMin { get; internal set; } = new(float.MaxValue);
    public Vector3 BoxMax { get; internal set; } = new(float.MinValue);
    /// <summary>Bounding sphere of <see cref="BoxMin"/>/<see cref="BoxMax"/>, for the draw filter.</summary>
    public Vector3 Centre { get; internal set; }
    public float Radius { get; internal set; }

    /// <summary>
    /// The squared distance from the camera to this patch's bounding sphere; zero when the camera is inside it.
    /// </summary>
    public float DistanceSquared(Vector3 camera)
    {
        // Subtracting the radius measures to the sphere surface; with a centre 10 away and radius
        // 4, d is 6 and the result 36.
        var d = MathF.Max(0f, Vector3.Distance(camera, Centre) - Radius);
        return d * d;
    }

    /// <summary>
    /// One segment per patch and mesh pair; the first lightmap seen for that pair is kept and later
    /// ones are ignored.
    /// </summary>
    internal GrassSegment SegmentFor(int mesh, string? lightmap, Dictionary<(GrassPatch Patch, int Mesh), GrassSegment> segments)
    {
        if (!segments.TryGetValue((this, mesh), out var segment))
        {
            segment = new GrassSegment { Lightmap = lightmap };
            // Registered in the shared map and in this patch's list together so both stay in step.
            segments[(this, mesh)] = segment;
            Segments.Add(segment);
        }
        return segment;
    }
}

/// <param name="Material">Index into the model's texture filename list, which is what separates the grass types.</param>
public readonly record struct GrassTriangle(
    Vector3 V0, Vector3 V1, Vector3 V2, Vector3 Normal, int Material, int Mesh, string? Lightmap,
    Vector2 T0, Vector2 T1, Vector2 T2);
