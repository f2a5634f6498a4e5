/*
 * Builds a debug overlay mesh from every face of the given walkmeshes. Each face becomes one
 * vertex-coloured triangle: green when its material row has a walk value of 1, red otherwise.
 * Vertices are converted with GameSpace.V and raised by Lift. The result is one unshaded,
 * alpha-blended surface.
 */
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Game.Rendering;

using Godot;

namespace Pelbenia.Game.World;

/// <summary>Builds a translucent overlay of walkable vs. unwalkable triangles for a MOD's
/// walkmesh, for troubleshooting collision problems in-game.</summary>
public static class WalkmeshDebug
{
    /// <summary>Lifts the overlay off the floor so it doesn't z-fight the level geometry.</summary>
    private const float Lift = 0.03f;

    public static Node3D Build(IEnumerable<BwmFile> walkmeshes, TwoDATable surfaceMaterials)
    {
        var vertices = new List<Vector3>();
        var colors = new List<Color>();
        var walkable = new Color(0.1f, 0.9f, 0.2f, 0.35f);
        var blocked = new Color(0.9f, 0.1f, 0.1f, 0.35f);

        foreach (BwmFile bwm in walkmeshes)
        {
            foreach (BwmFace face in bwm.Faces)
            {
                // The face's material indexes a row of the surface material table. Only a walk
                // column equal to exactly 1 counts as walkable; any other value draws red.
                Color color = surfaceMaterials.GetInt(face.Material, "walk") == 1
                    ? walkable
                    : blocked;

                // Emitting V0, V2, V1 reverses the stored winding. Culling is disabled on the
                // material below, so both sides draw anyway.
                foreach (int idx in new[] { face.V0, face.V2, face.V1 })
                {
                    System.Numerics.Vector3 v = bwm.Vertices[idx];
                    // Lift is added after conversion, so it offsets along Z of the converted
                    // Godot-space vector.
                    vertices.Add(GameSpace.V(v) + new Vector3(0, 0, Lift));
                    colors.Add(color);
                }
            }
        }

        var node = new MeshInstance3D { Name = "WalkmeshDebug" };

        // With no faces the node is returned without a mesh, so callers always get a node and no
        // surface is built from empty arrays.
        if (vertices.Count == 0)
        {
            return node;
        }

        var arrays = new Godot.Collections.Array();
        // The surface array needs one slot per Mesh.ArrayType. Slots that are not filled stay
        // null.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = colors.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);

        // Surface 0 is the only surface. Its material takes albedo from the 0.35-alpha vertex
        // colours, ignores lighting and blends by alpha. It keeps depth testing, so walls still
        // hide the overlay.
        mesh.SurfaceSetMaterial(0, new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = false,
        });

        node.Mesh = mesh;

        return node;
    }
}
