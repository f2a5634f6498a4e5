using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// One sample of the baked lighting field: a triangle of a lightmapped surface placed in the world. <see cref="Centroid"/> and <see cref="Normal"/> are where and which way the
/// triangle faces; <see cref="Light"/> is the light its lightmap stores for it.
/// </summary>
public readonly record struct LightmapSample(
    Vector3 Centroid,
    Vector3 Normal,
    float Area,
    Vector3 Light,
    int Room,
    int Texture
);

/// <summary>
/// Every triangle of every rendered, lightmapped surface of the loaded rooms, placed in the world with the light its baked lightmap holds for it.
/// The set is independent of room geometry, so it is collected once.
/// </summary>
public sealed class LightmapSamples
{
    /// <param name="rooms">Every loaded room: its model and its world placement.</param>
    /// <param name="lightmap">The lightmap an MDL's surface names, or null where it has none.</param>
    public static LightmapSamples Collect(IReadOnlyList<(MdlModel? Model, Vector3 Position)> rooms, Func<string, TextureData?> lightmap)
    {
        LightmapSamples set = new();
        // The cache holds misses too, so a lightmap that failed to load or is a cube map is asked
        // for once, not once per surface.
        Dictionary<string, (byte[] Rgba, int W, int H)?> maps = new(StringComparer.OrdinalIgnoreCase); // null where the texture is not a readable 2D lightmap
        Dictionary<string, int> texture = new(StringComparer.OrdinalIgnoreCase);                        // a texture's index in Textures, so every surface of it shares one id
        List<Vector3> world = [];

        for (int room = 0; room < rooms.Count; room++)
        {
            MdlModel? model = rooms[room].Model;
            if (model is null)
            {
                continue;
            }

            foreach (MdlNode node in model.NodeList)
            {
                if (node.Is(MdlNodeFlags.Aabb))
                {
                    continue; // physics geometry only
                }

                MdlMesh? mesh = node.Mesh;
                if (mesh is null || !mesh.Render || !mesh.Lightmapped || !mesh.HasTexture1 || mesh.Uv1 is null)
                {
                    continue; // no rendered lightmapped surface
                }

                if (!maps.TryGetValue(mesh.Texture1, out (byte[] Rgba, int W, int H)? map))
                {
                    TextureData? texture2d = lightmap(mesh.Texture1);
                    maps[mesh.Texture1] = map = texture2d is null || texture2d.IsCubeMap ? null : (texture2d.ToRgba8(), texture2d.Width, texture2d.Height);
                }
                if (map is null)
                {
                    continue; // the lightmap is missing or not a 2D texture
                }

                // Texture names are lowered before lookup, so surfaces differing only in case
                // share one id; a surface with no diffuse texture shares the empty name.
                string name = mesh.HasTexture0 ? mesh.Texture0.ToLowerInvariant() : "";
                if (!texture.TryGetValue(name, out int id))
                {
                    id = set.Textures.Count;
                    set.Textures.Add(name);
                    texture[name] = id;
                }

                // The surface's world placement: its node's rest pose under its model's placement in the level.
                Matrix4x4 rest = RestWorld(node) * Matrix4x4.CreateTranslation(rooms[room].Position);
                // One buffer is reused across meshes; it must be cleared so face indices address
                // only this mesh's vertices.
                world.Clear();
                foreach (Vector3 p in mesh.Positions)
                {
                    world.Add(Vector3.Transform(p, rest));
                }

                foreach (MdlFace face in mesh.Faces)
                {
                    Vector3 a = world[face.V0], b = world[face.V1], c = world[face.V2];
                    Vector3 cross = Vector3.Cross(b - a, c - a);
                    // The cross product's length is twice the triangle's area, so the normal below
                    // is cross divided by it and the area is half of it.
                    float doubleArea = cross.Length();
                    // A triangle with legs of about 0.002 units in both directions is skipped;
                    // dividing by a near-zero length would give a meaningless normal.
                    if (doubleArea <= 2e-6f)
                    {
                        continue; // a sliver has no normal to speak of
                    }

                    // The average of the three vertices' texels and the centroid's texel.
                    Vector3 light = (Texel(map.Value, mesh.Uv1[face.V0]) + Texel(map.Value, mesh.Uv1[face.V1]) + Texel(map.Value, mesh.Uv1[face.V2])
                        + Texel(map.Value, (mesh.Uv1[face.V0] + mesh.Uv1[face.V1] + mesh.Uv1[face.V2]) / 3f)) * 0.25f;
                    // Room is the index into the rooms list, including the null models skipped
                    // above, so it stays aligned with the caller's list.
                    set.Samples.Add(new LightmapSample((a + b + c) / 3f, cross / doubleArea, doubleArea * 0.5f, light, room, id));
                }
            }
        }

        return set;
    }

    /// <summary>The nearest texel of a lightmap at a surface coordinate, wrapped into [0, 1), as RGB in [0, 1].</summary>
    internal static Vector3 Texel((byte[] Rgba, int W, int H) map, Vector2 uv)
    {
        // Only the fractional part is kept, so a coordinate of 1.25 or -0.75 both read the texel
        // at 0.25; tiling lightmap coordinates wrap rather than clamp.
        float fu = uv.X - MathF.Floor(uv.X), fv = uv.Y - MathF.Floor(uv.Y);
        // Clamping to W - 1 guards a fraction that rounds up to exactly 1 in float, which would
        // otherwise index one texel past the row.
        int x = Math.Min((int)(fu * map.W), map.W - 1);
        int y = Math.Min((int)(fv * map.H), map.H - 1);
        // Four bytes per texel in row-major order; alpha at o + 3 is never read.
        int o = (y * map.W + x) * 4;
        return new Vector3(map.Rgba[o], map.Rgba[o + 1], map.Rgba[o + 2]) / 255f;
    }

    /// <summary>The rest pose's world matrix of a model's node, without animation.</summary>
    internal static Matrix4x4 RestWorld(MdlNode node)
    {
        Matrix4x4 world = Matrix4x4.Identity;
        for (MdlNode? n = node; n is not null; n = n.Parent)
        {
            // Walking up the parent chain, each ancestor's transform is applied after the child's
            // under row-vector order, so the root's placement applies last.
            world *= Matrix4x4.CreateFromQuaternion(n.Orientation) * Matrix4x4.CreateTranslation(n.Position);
        }
        return world;
    }

    public List<LightmapSample> Samples { get; } = [];
    public List<string> Textures { get; } = [];
}

/// <summary>A floor and the room it belongs to: its three vertices in world space.</summary>
public readonly record struct FloorTriangle(Vector3 A, Vector3 B, Vector3 C, int Room);
