using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Lighting;

public sealed class BakedLightScene
{
  private const float Cell = 4f; // world units per lit-triangle grid cell

  private readonly LitTriangle[] _lit;
  private readonly Dictionary<(int, int), List<int>> _grid = new();
  private readonly IReadOnlyList<LightmapImage> _maps;
  private readonly TriangleBvh _occluders;

  public BakedLightScene(IEnumerable<LitTriangle> lit,
    IReadOnlyList<LightmapImage> maps,
    IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> occluders)
  {
    _lit = lit.ToArray();
    _maps = maps;
    _occluders = new(occluders);
    for (var i = 0; i < _lit.Length; i++)
    {
      var t = _lit[i];
      var min = Vector3.Min(t.A, Vector3.Min(t.B, t.C));
      var max = Vector3.Max(t.A, Vector3.Max(t.B, t.C));
      // Only X and Y are bucketed, so the grid is a 2D column index; a triangle lands in every
      // 4-unit cell its bounding box touches, e.g. X from 3 to 9 covers cells 0, 1 and 2.
      for (var x = (int)MathF.Floor(min.X / Cell); x <= (int)MathF.Floor(max.X / Cell); x++)
        for (var y = (int)MathF.Floor(min.Y / Cell); y <= (int)MathF.Floor(max.Y / Cell); y++)
        {
          if (!_grid.TryGetValue((x, y), out var cell))
            _grid[(x, y)] = cell = new();
          cell.Add(i);
        }
    }
  }

  public IReadOnlyList<LitTriangle> Lit => _lit;
  public IReadOnlyList<LightmapImage> Maps => _maps;
  public int OccluderCount => _occluders.Count;

  /// <summary>Enumerate every renderable, non-AABB mesh node of every room model together
  /// with its world transform, collecting the lightmapped triangles with their first-UV
  /// coordinates and the opaque triangles as occluders.</summary>
  /// <param name="lightmap">Texture lookup; null or cube-map results leave a node unlit.</param>
  public static BakedLightScene Collect(IReadOnlyList<(MdlModel? Model, Vector3 Position)> rooms,
    Func<string, Formats.Textures.TextureData?> lightmap,
    IReadOnlySet<MdlNode>? glowing = null)
  {
    var lit = new List<LitTriangle>();
    var maps = new List<LightmapImage?>();
    var byName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    var occluders = new List<(Vector3, Vector3, Vector3)>();
    var world = new List<Vector3>();

    for (var room = 0; room < rooms.Count; room++)
    {
      var (model, position) = rooms[room];
      if (model is null) continue;
      foreach (var node in model.NodeList)
      {
        if (node.Is(MdlNodeFlags.Aabb)) continue;
        var mesh = node.Mesh;
        if (mesh is not { Render: true }) continue;
        // Node rest transform is applied first, then the room offset, because System.Numerics
        // multiplies row vectors left to right.
        var t = LightmapSamples.RestWorld(node) * Matrix4x4.CreateTranslation(position);
        world.Clear();
        foreach (var p in mesh.Positions) world.Add(Vector3.Transform(p, t));

        // Self-illuminating or glowing nodes and meshes without the first-lightmap
        // channel get no lit triangles, but still occlude when opaque.
        var map = -1;
        var emittance = ObjectShading.RestSelfIllum(node);
        if (MathF.Max(emittance.X, MathF.Max(emittance.Y, emittance.Z)) <= 0.01f
            && glowing?.Contains(node) != true
            && mesh is { Lightmapped: true, HasTexture1: true, Uv1: not null })
        {
          // Loaded once per texture name; a missing/unreadable map is stored as null.
          if (!byName.TryGetValue(mesh.Texture1!, out map))
          {
            map = maps.Count;
            var content = lightmap(mesh.Texture1!);
            // The null entry still takes an index, so later nodes naming the same texture hit the
            // cache and stay unlit without calling the loader again.
            maps.Add(content is { IsCubeMap: false } ? new(content.ToRgba8(), content.Width, content.Height) : null);
            byName[mesh.Texture1!] = map;
          }
          if (maps[map] is null)
            map = -1; // missing/unreadable lightmap: the node just stays unlit
        }

        foreach (var face in mesh.Faces)
        {
          var p0 = world[face.V0]; var p1 = world[face.V1]; var p2 = world[face.V2];
          // Triangles whose doubled area squared is at most 4e-12 (edge cross product length about
          // 2e-6) are dropped before both lists, so degenerate slivers neither occlude nor get
          // lit.
          if (Vector3.Cross(p1 - p0, p2 - p0).LengthSquared() <= 4e-12f) continue;
          // Only a zero transparency hint makes a face opaque; lit faces with any other hint
          // receive light but never block it.
          if (mesh.TransparencyHint == 0)
            occluders.Add((p0, p1, p2));
          if (map >= 0)
            lit.Add(new(p0, p1, p2, mesh.Uv1![face.V0], mesh.Uv1[face.V1], mesh.Uv1[face.V2], map, room));
        }
      }
    }
    return new(lit, maps, occluders);
  }

  /// <summary>The lit triangles whose grid cells cover a reach of the query point, into
  /// <paramref name="result"/>, which is cleared first.</summary>
  public void Near(Vector3 p, float reach, HashSet<int> result)
  {
    result.Clear();
    // A point exactly on a cell edge with reach 0 still reads only one cell, which is why
    // FloorBelow passes a small nonzero reach.
    for (var x = (int)MathF.Floor((p.X - reach) / Cell); x <= (int)MathF.Floor((p.X + reach) / Cell); x++)
      for (var y = (int)MathF.Floor((p.Y - reach) / Cell); y <= (int)MathF.Floor((p.Y + reach) / Cell); y++)
        if (_grid.TryGetValue((x, y), out var cell))
          foreach (var i in cell) result.Add(i);
  }

  /// <summary>True when any occluder triangle crosses the segment from->to, pulled in
  /// <paramref name="clearance"/> from each end.</summary>
  public bool Blocked(Vector3 from, Vector3 to, float clearance) =>
    _occluders.AnyHit(from, to, clearance);

  /// <summary>Height of the highest upward-facing lit triangle under <paramref name="p"/>,
  /// no more than 0.05 above it and no more than <paramref name="below"/> beneath it;
  /// null when there is none.</summary>
  public float? FloorBelow(Vector3 p, float below = 6f)
  {
    var candidates = new HashSet<int>();
    Near(p, 0.01f, candidates);
    float? best = null;
    foreach (var i in candidates)
    {
      var t = _lit[i];
      // Only triangles whose normal Z exceeds 0.7 count as floor, roughly slopes under 45 degrees;
      // winding decides the sign, so downward-wound triangles are skipped.
      if ((Vector3.Normalize(Vector3.Cross(t.B - t.A, t.C - t.A))).Z <= 0.7f) continue;
      var plane = new FloorTriangle(t.A, t.B, t.C, t.Room);
      if (!LightFieldGrid.HeightAt(plane, p.X, p.Y, out var z)) continue;
      // The 0.05 slack lets a point resting on the floor, or slightly below it from rounding,
      // still find it.
      if (z <= p.Z + 0.05f && z >= p.Z - below && z > (best ?? float.MinValue))
        best = z;
    }
    return best;
  }

  /// <summary>
  /// Callers must pass a map index taken from a lit triangle; those are never negative and never
  /// point at a null entry.
  /// </summary>
  internal Vector3 Lightmap(int map, Vector2 uv) => _maps[map].At(uv);
}
