using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The inputs an area's lighting works from: the loaded rooms with their placements, the lightmaps by resource name,
/// the glowing nodes, and the glow triangles of the requesting object, accumulated by <see cref="AddObjectGlows"/>
/// from its own model alone.
/// </summary>
public sealed class RoomLampInputs
{
    /// <summary>
    /// The collections are held as given, not copied.
    /// </summary>
    public RoomLampInputs(IReadOnlyList<(MdlModel Model, Vector3 Offset)> rooms,
        IReadOnlyDictionary<string, TextureData> lightmaps, IReadOnlySet<MdlNode> glowing)
    {
        Rooms = rooms;
        Lightmaps = lightmaps;
        Glowing = glowing;
    }

    /// <summary>The loaded rooms with their placements.</summary>
    public IReadOnlyList<(MdlModel Model, Vector3 Offset)> Rooms { get; }

    /// <summary>The lightmaps by resource name.</summary>
    public IReadOnlyDictionary<string, TextureData> Lightmaps { get; }

    /// <summary>The node identities of the area's glowing meshes.</summary>
    public IReadOnlySet<MdlNode> Glowing { get; }

    /// <summary>The triangles of the requesting object's glowing meshes, in world space.</summary>
    public List<(Vector3 A, Vector3 B, Vector3 C)> ObjectGlows { get; } = [];

    /// <summary>Adds the placed model's glowing triangles, moved to <paramref name="position"/> and turned by
    /// <paramref name="facing"/> about the vertical axis.</summary>
    public void AddObjectGlows(MdlModel model, Vector3 position, float facing)
    {
        GlowSurfaces glow = new();
        // The rotation is applied before the translation, so the model turns about its own origin
        // and is then moved into place.
        glow.Add(model, Matrix4x4.CreateRotationZ(facing) * Matrix4x4.CreateTranslation(position), null);
        foreach ((Vector3, Vector3, Vector3) triangle in glow.Triangles)
        {
            ObjectGlows.Add(triangle);
        }
    }
}
