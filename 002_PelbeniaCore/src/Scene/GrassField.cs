using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Scene;

/// <summary>The grass that grows on a module's ground.
///
/// Grass is a property of the <i>room</i>, not of the mesh: every triangle of an AABB-flagged node in a room model
/// whose SURFACEMAT row grows grass carries blades.
///
/// For each grass triangle a blade is planted per unit of area times <c>grass_density</c>, rounded half-even, at a
/// point drawn from barycentric coordinates. The blade stands <c>QuadSize</c> tall on the face and takes one leaf of
/// a four-leaf UV atlas, chosen by the area's odds.
///
/// <b>Sway</b> is one expression. Each blade's top corners decay toward the local wind vector
/// <see cref="WindField.GrassGust"/>, optionally summed with the nearby sources, at a rate of the quad size:
/// <code>offset += (windGust + Σ sources − offset) × quadSize × dt</code>
/// and the far corner follows the near one exactly. <c>dt</c> is capped at a tenth of a second. Z never moves.
///
/// <b>Fade</b> is linear in the squared distance: full colour inside a quarter of the squared reach (15 units at the
/// default 30), zero at the reach, a straight line in between.</summary>
public sealed class GrassField
{
    /// <summary>The edge of one bucket, in units.</summary>
    public const float CellSize = 2.6f;

    /// <summary>30 squared: the default reach, where the fade reaches zero.</summary>
    public const float BuildReachSquared = 30 * 30;

    /// <summary>10000, because the buckets are out to 100 units.</summary>
    public const float HighReachSquared = 100 * 100;

    /// <summary>15 squared: sway is skipped entirely beyond it.</summary>
    public const float SwayReachSquared = 15 * 15;

    /// <summary>The spread of a blade's height: its scale is 1 ± half of this.</summary>
    public const float HeightSpread = 0.4f;

    /// <summary>Corners per blade quad.</summary>
    public const int Corners = 4;

    /// <summary>The per-frame cap on the grass sway step.</summary>
    public const float MaxSwayStep = 0.1f;

    /// <summary>The squared reach, high while the override is up.</summary>
    public static float ReachSquared(bool high) => high ? HighReachSquared : BuildReachSquared;

    /// <summary>
    /// Built only by the two Build methods; Blades is summed once here, so patches must be complete
    /// before construction.
    /// </summary>
    private GrassField(GrassSettings settings, List<GrassPatch> patches, GroundCheck? ground = null)
    {
        Settings = settings;
        Patches = patches;
        Ground = ground;
        foreach (var patch in patches) Blades += patch.Blades;
    }

    public GrassSettings Settings { get; }

    public GroundCheck? Ground { get; }

    public IReadOnlyList<GrassPatch> Patches { get; }

    public int Blades { get; }

    /// <summary>Full inside a quarter of the squared reach, zero at and beyond it, linear in between.</summary>
    public static float Fade(float distanceSquared, float reachSquared = BuildReachSquared)
    {
        // Example at the default reach of 900: near is 225 (15 units), so a squared distance of
        // 562.5 fades to 0.5.
        var near = reachSquared * 0.25f;
        if (distanceSquared < near) return 1;
        if (distanceSquared >= reachSquared) return 0;
        return 1 - (distanceSquared - near) / (reachSquared - near);
    }

    // ---------------------------------------------------------------- buckets

    /// <param name="rooms">(room, translation), once per MDL. The rooms' own ground check rides along: the grass is
    /// snapped down onto that same surface.</param>
    public static GrassField Build(GrassSettings settings, IReadOnlyList<(MdlModel Room, Vector3 Position)> rooms)
    {
        var patches = new List<GrassPatch>();
        // No grass at all gives an empty field with no ground check.
        if (!settings.Any) return new GrassField(settings, patches);

        var triangles = new List<GrassTriangle>();
        for (var room = 0; room < rooms.Count; room++)
        {
            if (rooms[room].Room is not { } model) continue;
            triangles.Clear();
            // The list is reused across rooms, so it is cleared first; the room index still
            // advances for a skipped room.
            var box = RoomTriangles(model, rooms[room].Position, null, triangles);
            if (box is not { } bounds) continue;
            BuildRoom(settings, room, triangles, patches, bounds);
        }
        // The rooms' own ground check, so the grass is snapped against the same surface the player walks on.
        return new GrassField(settings, patches, patches.Count > 0 ? GroundCheck.Of(rooms) : null);
    }

    /// <summary>World-space grass triangles of one room: the node tree, transformed down to the room, every triangle
    /// of an AABB-flagged node with a mesh. Drawn or not, so a hidden room's grass still grows.</summary>
    /// <param name="settings">When given, only faces whose SURFACEMAT row grows grass are kept. Null keeps every face,
    /// for the game-free geometry tests.</param>
    /// <returns>The room's bounds over every qualifying mesh's vertices, whether or not its material grows grass, or
    /// null if no mesh qualified.</returns>
    public static (Vector3 Min, Vector3 Max)? RoomTriangles(MdlModel model, Vector3 roomPosition,
        GrassSettings? settings, List<GrassTriangle> into)
    {
        var mesh = 0;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        void Walk(MdlNode node, Matrix4x4 parent)
        {
            // Child-to-parent order: the node's rotation, then its translation, then the parent's
            // transform, with the room translation at the root.
            var ctm = Matrix4x4.CreateFromQuaternion(node.Orientation) * Matrix4x4.CreateTranslation(node.Position) * parent;
            // Only AABB nodes with vertices count; a node with an empty mesh adds neither bounds
            // nor a mesh index.
            if (node.Is(MdlNodeFlags.Aabb) && node.Mesh is { Positions.Length: > 0 } m)
            {
                var positions = m.Positions;
                // Lightmap UVs are used only when there is one per position, so indexing luv by a
                // face vertex cannot overrun.
                var lightmapped = m.Lightmapped && m.HasTexture1 && m.Uv1 is { } uv1s && uv1s.Length == positions.Length;
                var texture = lightmapped ? m.Texture1.ToLowerInvariant() : null;
                var luv = lightmapped ? m.Uv1! : null;
                // The bounds take in every vertex, even of faces rejected below, so the grid spans
                // the whole room.
                foreach (var position in positions)
                {
                    var p = Vector3.Transform(position, ctm);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                foreach (var face in m.Faces)
                {
                    // Faces with an out-of-range index are skipped; the unsigned cast also catches
                    // negative indices.
                    if ((uint)face.V0 >= (uint)positions.Length || (uint)face.V1 >= (uint)positions.Length
                        || (uint)face.V2 >= (uint)positions.Length) continue;
                    if (settings is not null && !settings.Grows(face.Material)) continue;
                    into.Add(new GrassTriangle(
                        Vector3.Transform(positions[face.V0], ctm), Vector3.Transform(positions[face.V1], ctm),
                        Vector3.Transform(positions[face.V2], ctm), face.Normal, face.Material, mesh, texture,
                        luv is null ? default : luv[face.V0], luv is null ? default : luv[face.V1],
                        luv is null ? default : luv[face.V2]));
                }
                // The mesh index advances once per qualifying node even if none of its faces grew
                // grass, so indices stay aligned with node order.
                mesh++;
            }
            foreach (var child in node.Children) Walk(child, ctm);
        }
        Walk(model.Root, Matrix4x4.CreateTranslation(roomPosition));
        return mesh > 0 ? (min, max) : null;
    }

    /// <param name="rooms">World-space triangles per room (see <see cref="RoomTriangles"/>). With no room bounds at
    /// hand, each room's grid falls back to its grass triangles' own bounds.</param>
    public static GrassField Build(GrassSettings settings, IReadOnlyList<IReadOnlyList<GrassTriangle>> rooms)
    {
        var patches = new List<GrassPatch>();
        for (var room = 0; room < rooms.Count; room++) BuildRoom(settings, room, rooms[room], patches, null);
        return new GrassField(settings, patches);
    }

    private static void BuildRoom(GrassSettings settings, int room, IReadOnlyList<GrassTriangle> triangles,
        List<GrassPatch> patches, (Vector3 Min, Vector3 Max)? box)
    {
        if (triangles.Count == 0) return;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        if (box is { } bounds) (min, max) = bounds;
        else foreach (var t in triangles)
            {
                min = Vector3.Min(min, Vector3.Min(t.V0, Vector3.Min(t.V1, t.V2)));
                max = Vector3.Max(max, Vector3.Max(t.V0, Vector3.Max(t.V1, t.V2)));
            }
        // At least one cell each way, so a flat or single-point room still gets a one-by-one grid.
        var width = Math.Max(1, (int)MathF.Ceiling((max.X - min.X) / CellSize));
        var length = Math.Max(1, (int)MathF.Ceiling((max.Y - min.Y) / CellSize));
        var inRoom = new Dictionary<int, GrassPatch>();
        var built = new Dictionary<(GrassPatch, int), GrassSegment>();
        // Patches of earlier rooms are already finished; only those added from here on get their
        // sphere below.
        var roomFirst = patches.Count;

        foreach (var t in triangles)
        {
            if (!settings.Grows(t.Material)) continue;
            // Example: a right triangle with legs 2 and 3 has area 3; at density 0.5 that is 1.5
            // blades, which rounds to 2.
            var blades = BladeCount(t.V0, t.V1, t.V2, settings.Density);
            // Tiny faces round to zero blades and never create a patch, so a patch always holds at
            // least one blade.
            if (blades <= 0) continue;
            var centroid = (t.V0 + t.V1 + t.V2) / 3f;
            // Rounding keeps a centroid sitting on a cell line from splitting between cells on
            // float noise.
            var cx = RoundMillimetre(centroid.X);
            var cy = RoundMillimetre(centroid.Y);
            // Clamped because a centroid can sit on or past the max edge; a centroid at exactly
            // max.X would floor to width.
            var column = Math.Clamp((int)MathF.Floor((cx - min.X) / CellSize), 0, width - 1);
            var row = Math.Clamp((int)MathF.Floor((cy - min.Y) / CellSize), 0, length - 1);
            // Row-major key, unique within the room only; inRoom is per room, so patches never
            // span rooms.
            var key = row * width + column;
            if (!inRoom.TryGetValue(key, out var patch))
            {
                patch = new GrassPatch { Room = room, Column = column, Row = row, Material = t.Material };
                inRoom[key] = patch;
                patches.Add(patch);
            }
            var segment = patch.SegmentFor(t.Mesh, t.Lightmap, built);
            segment.Faces.Add(new GrassFace(t.V0, t.V1, t.V2, t.Normal, t.T0, t.T1, t.T2, blades));
            segment.Blades += blades;
            patch.Blades += blades;
            patch.BoxMin = Vector3.Min(patch.BoxMin, Vector3.Min(t.V0, Vector3.Min(t.V1, t.V2)));
            patch.BoxMax = Vector3.Max(patch.BoxMax, Vector3.Max(t.V0, Vector3.Max(t.V1, t.V2)));
        }
        // The sphere last, over the final box — mid-build growth must not leave a centre behind.
        for (var i = roomFirst; i < patches.Count; i++)
        {
            var patch = patches[i];
            patch.Centre = (patch.BoxMin + patch.BoxMax) / 2;
            patch.Radius = Vector3.Distance(patch.BoxMin, patch.BoxMax) / 2;
        }
    }

    /// <summary>The triangle centroid, rounded to the millimetre, picks the cell while the density draws still run
    /// off the exact vertices: <c>floor(x / 0.001 + 0.5) * 0.001</c> in single precision, a round-half-UP.</summary>
    public static float RoundMillimetre(float x) => MathF.Floor(x / 0.001f + 0.5f) * 0.001f;

    /// <summary>The triangle's area — <c>Length(Cross(v1 - v0, v2 - v0)) / 2</c> — times density, rounded
    /// half-EVEN.</summary>
    public static int BladeCount(Vector3 v0, Vector3 v1, Vector3 v2, float density)
        => (int)MathF.Round(Vector3.Cross(v1 - v0, v2 - v0).Length() * 0.5f * density, MidpointRounding.ToEven);

    // ---------------------------------------------------------------- blades

    /// <summary>The face's random seed: <c>v0.x + v1.y + v2.z</c>, rounded half-EVEN.</summary>
    public static uint Seed(GrassFace face) => (uint)(int)MathF.Round(face.V0.X + face.V1.Y + face.V2.Z, MidpointRounding.ToEven);

    /// <summary><c>random % 10000 * 0.0001f</c> — a four-decimal draw. Keep the integer.</summary>
    private static float Draw(CrtRandom random) => (random.Next() % 10000) * 0.0001f;

    /// <summary>Fills the blade arrays, four entries per blade: <c>positions</c> are the two base corners and then the
    /// two top corners; <c>uvs</c> pick one quarter of the atlas; <c>lightmapUvs</c> are the face's lightmap UVs at
    /// the blade's root.</summary>
    public static void Generate(GrassFace face, GrassSettings settings,
        Span<Vector3> positions, Span<Vector2> uvs, Span<Vector2> lightmapUvs)
    {
        // The same face always seeds the same sequence, so its blades come out the same on every
        // build.
        var random = new CrtRandom(Seed(face));
        var half = settings.QuadSize / 2;
        for (var k = 0; k < face.Blades; k++)
        {
            var a = Draw(random);
            var b = Draw(random);
            var c = Draw(random);
            var sum = a + b + c;
            // Normalising makes the three weights sum to one so the point lies on the face; all
            // three zero leaves the point at the origin.
            if (sum != 0) { a /= sum; b /= sum; c /= sum; }
            var point = a * face.V0 + b * face.V1 + c * face.V2;
            var lightmap = a * face.T0 + b * face.T1 + c * face.T2;
            // The draws must stay in this order (a, b, c, angle, quarter, scale) to reproduce the
            // same blades for a seed.
            var angle = Draw(random) * MathF.PI * 2;
            var quarter = settings.Quarter(Draw(random));
            // Draws range over [0, 0.9999], so the scale is between 0.8 and about 1.2 with
            // HeightSpread at 0.4.
            var scale = 1 + (Draw(random) - 0.5f) * HeightSpread;
            var xOffset = MathF.Cos(angle) * half;
            var yOffset = MathF.Sin(angle) * half;
            var offset = new Vector3(xOffset, yOffset, 0);
            var directional = new Vector3(0, 0, settings.QuadSize);

            // The spans need at least Blades × 4 entries.
            var i = k * Corners;
            positions[i] = point - offset;
            positions[i + 1] = point + offset;
            // Only the top corners are scaled, so a blade's width at the base stays QuadSize.
            positions[i + 2] = point + scale * (offset + directional);
            positions[i + 3] = point + scale * (directional - offset);

            // Quarter 0 is u 0, v 0; 1 is u 0.5; 2 is v 0.5; 3 is both.
            var u = quarter is 1 or 3 ? 0.5f : 0f;
            var v = quarter >= 2 ? 0.5f : 0f;
            uvs[i] = new Vector2(u, v);                  // topleft
            uvs[i + 1] = new Vector2(u + 0.5f, v);       // topright
            uvs[i + 2] = new Vector2(u + 0.5f, v + 0.5f); // bottomright
            uvs[i + 3] = new Vector2(u, v + 0.5f);       // bottomleft
            lightmapUvs[i] = lightmapUvs[i + 1] = lightmapUvs[i + 2] = lightmapUvs[i + 3] = lightmap;
        }
    }

    // ---------------------------------------------------------------- sway

    /// <summary>One update step, applied to each blade's top corners in XY: the near top corner moves toward the
    /// base corner plus the wind at the blade's base, and the far top corner keeps its offset. Z never moves.
    ///
    /// The step is capped at a tenth of a second first, so a long frame cannot slingshot the grass.</summary>
    public static void Sway(
        Span<Vector3> corners, int blades, float quadSize, float dt,
        WindField wind, bool sources = true)
    {
        // A non-positive dt after the cap means no step at all.
        dt = MathF.Min(dt, MaxSwayStep);
        if (dt <= 0) return;
        // Each frame the top corner covers step of its gap; with QuadSize 2 and dt 0.1 that is a
        // fifth.
        var step = quadSize * dt;
        for (var k = 0; k < blades; k++)
        {
            var i = k * Corners;
            var v0 = corners[i];
            var v1 = corners[i + 1];
            var v3 = corners[i + 3];
            var centre = new Vector3((v0.X + v1.X) / 2, (v0.Y + v1.Y) / 2, v0.Z);
            var push = sources ? wind.GrassGust(centre) + wind.GrassSources(centre) : wind.GrassGust(centre);
            // The target is the base corner v0 plus the push, so with no wind the top corner
            // settles over its base.
            var x = push.X + v0.X - v3.X;
            var y = push.Y + v0.Y - v3.Y;
            // Skips blades already at rest, which also leaves the far corner untouched.
            if (x == 0 && y == 0) continue;
            v3.X += x * step;
            v3.Y += y * step;
            corners[i + 3] = v3;
            // The far top corner is set so the top edge keeps the base edge's XY offset (v1 − v0);
            // its Z is kept.
            corners[i + 2] = new Vector3(v3.X - v0.X + v1.X, v3.Y - v0.Y + v1.Y, corners[i + 2].Z);
        }
    }
}
