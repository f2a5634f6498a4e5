using System.Numerics;

using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// Everything a light field bake reads, gathered up front so the bake itself can run on a
/// worker: the rooms, their lightmaps, the walkable floors, which room sees which and the
/// area's ambient.
/// </summary>
public sealed class LightFieldInputs
{
	public IReadOnlyList<(MdlModel? Model, Vector3 Position)> Rooms { get; }

	/// <summary>Every lightmap the rooms name, by name in any case; null where it did not load.</summary>
	public IReadOnlyDictionary<string, TextureData?> Lightmaps { get; }

	public IReadOnlyList<FloorTriangle> Floors { get; }
	public RoomSight Sight { get; }
	public Vector3 Ambient { get; }

	private LightFieldInputs(IReadOnlyList<(MdlModel? Model, Vector3 Position)> rooms,
		IReadOnlyDictionary<string, TextureData?> lightmaps, IReadOnlyList<FloorTriangle> floors,
		RoomSight sight, Vector3 ambient)
	{
		Rooms = rooms; Lightmaps = lightmaps; Floors = floors; Sight = sight; Ambient = ambient;
	}

	/// <param name="rooms">Every room's model and placement, by room index.</param>
	/// <param name="lightmap">The texture lookup, asked once per lightmap name.</param>
	/// <param name="walkmeshes">Each room's walkmesh, in world space, or null where it has none.</param>
	/// <param name="walkable">Whether a surface material can be walked on.</param>
	public static LightFieldInputs Gather(IReadOnlyList<(MdlModel? Model, Vector3 Position)> rooms,
		Func<string, TextureData?> lightmap, IReadOnlyList<BwmFile?> walkmeshes, Func<int, bool> walkable,
		RoomSight sight, Vector3 ambient)
	{
		var maps = new Dictionary<string, TextureData?>(StringComparer.OrdinalIgnoreCase);

		foreach (var (model, _) in rooms)
		{
			if (model is null)
			{
				continue;
			}

			foreach (MdlNode node in model.NodeList)
			{
				// The same surfaces LightmapSamples reads: rendered, lightmapped, not physics.
				if (node.Is(MdlNodeFlags.Aabb) || node.Mesh is not { Render: true, Lightmapped: true, HasTexture1: true, Uv1: not null } mesh
					|| maps.ContainsKey(mesh.Texture1))
				{
					continue;
				}

				maps[mesh.Texture1] = lightmap(mesh.Texture1);
			}
		}

		var floors = new List<FloorTriangle>();

		for (int room = 0; room < walkmeshes.Count; room++)
		{
			if (walkmeshes[room] is not { } bwm)
			{
				continue;
			}

			foreach (BwmFace face in bwm.Faces)
			{
				if (walkable(face.Material))
				{
					floors.Add(new FloorTriangle(bwm.Vertices[face.V0], bwm.Vertices[face.V1], bwm.Vertices[face.V2], room));
				}
			}
		}

		return new LightFieldInputs(rooms, maps, floors, sight, ambient);
	}
}
