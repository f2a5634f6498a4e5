using System.Numerics;

using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;


/// <summary>
/// Which meshes of a model a shadow pass draws, and from how far.
/// </summary>
public static class ShadowCasting
{
	public enum DrawnCaster
	{
		None,
		Solid,
		Cutout,
		Blended,
	}
	/// <summary>
	/// The radius round the camera's focus inside which a caster is drawn.
	/// </summary>
	public const float FocusRange = 35f;

	/// <summary>The smallest extent, on its longest axis, a model needs to count as a sun caster.</summary>
	public const float SunCasterMinSize = 0.6f;

	/// <summary>
	/// The fixed cast alpha a translucent part writes into the shadow buffer.
	/// </summary>
	public const float BlendedCasterAlpha = 0.5f;

	/// <summary>
	/// The share of the sampled texels under a face an alpha-tested caster needs to clear the alpha test for the
	/// face to be kept.
	/// </summary>
	public const float CutoutCasterSolidShare = 0.5f;
	/// <summary>
	/// whether a model casts anything at all: only characters and placeables do.
	/// </summary>
	public static bool ModelCasts(MdlClassification classification)
	{
		return (classification & (MdlClassification.Character | MdlClassification.Placeable)) != 0;
	}

	/// <summary>
	/// whether a mesh takes part in the shadow pass at all: it has to be a shadow or beaming mesh, carry no skin,
	/// not be a saber and have both faces and positions.
	/// </summary>
	public static bool MeshCasts(MdlNode node)
	{
		// A mesh needs the shadow or beaming flag and must be unskinned; a saber node or a mesh
		// with no faces or no positions is dropped even when flagged.
		if (node.Mesh is not ({ Shadow: true } or { Beaming: true }) || node.Mesh.Skin != null || node.Is(MdlNodeFlags.Saber) || node.Mesh.Faces.Length == 0 || node.Mesh.Positions.Length == 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// whether a caster is inside both ranges, the fade-in circle round the camera's focus and the
	/// light's reach, measured to the caster's own origin.
	/// </summary>
	public static bool InRange(Vector3 position, Vector3 focus, ShadowFrame frame)
	{
		// Both checks use the caster's origin, not its bounds, so a large model whose origin is
		// out of range is dropped whole.
		return Vector3.Distance(position, focus) <= FocusRange && Vector3.Distance(position, frame.Light.Position) <= frame.Range;
	}

	/// <summary>
	/// whether anything in a model is allowed to cast: a model of a casting classification with at least one
	/// mesh that passes <see cref="MeshCasts" />.
	/// </summary>
	public static bool CastsAnything(MdlModel model)
	{
		if (!ModelCasts(model.Classification))
		{
			return false;
		}
		var nodes = model.NodeList;
		for (int index = 0; index < nodes.Count; index++)
		{
			if (MeshCasts(nodes[index]))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// whether a model that <see cref="CastsAnything" /> rejects is still large enough, by its rest bounds, to be
	/// drawn into the sun's shadow map.
	/// </summary>
	public static bool SunCasterModel(MdlModel model)
	{
		// Only models the main caster path rejects get here; a null rest bounds also yields false.
		if (!CastsAnything(model) && model.ComputeRestBounds() is (var min, var max))
		{
			// The longest of the three extents decides: bounds of 0.5 by 0.7 by 0.2 give 0.7,
			// which clears the 0.6 minimum.
			return MathF.Max(max.X - min.X, MathF.Max(max.Y - min.Y, max.Z - min.Z)) >= SunCasterMinSize;
		}
		return false;
	}

	/// <summary>
	/// whether a model's drawn parts feed the sun's shadow map: the same models that cast anything.
	/// </summary>
	public static bool DrawnCreatureCasters(MdlModel model) => CastsAnything(model);

	/// <summary>
	/// whether a mesh would be fed into the sun's shadow map by the drawn caster path: it has to render, carry no
	/// dangly data, be neither a saber nor an <c>aabb</c> node and have both faces and positions. Unlike
	/// <see cref="SunCasterMesh" /> it keeps skinned meshes.
	/// </summary>
	public static bool DrawnCreatureCasterMesh(MdlNode node)
	{
		var mesh = node.Mesh;
		if (mesh == null)
		{
			return false;
		}
		return mesh.Render && mesh.Dangly == null && !node.Is(MdlNodeFlags.Saber) && !node.Is(MdlNodeFlags.Aabb) && mesh.Faces.Length != 0 && mesh.Positions.Length != 0;
	}

	/// <summary>
	/// Which shadow-caster pass a drawn part is fed into.
	/// <list type="bullet">
	/// <item><description><see cref="DrawnCaster.Solid" />: an opaque part with no alpha test.</description></item>
	/// <item><description><see cref="DrawnCaster.Cutout" />: an opaque part with an alpha test.</description></item>
	/// <item><description><see cref="DrawnCaster.Blended" />: an alpha-blended part whose alpha comes from its
	/// texture and whose part alpha is full.</description></item>
	/// <item><description><see cref="DrawnCaster.None" />: every other part.</description></item>
	/// </list>
	/// </summary>
	public static ShadowCasting.DrawnCaster DrawnCasterOf(MeshRenderState state, float partAlpha)
	{
		if (state.Blend == MeshBlendMode.Blend)
		{
			// The negated comparison also sends a NaN part alpha to None, as does any part alpha
			// below 1.
			if (!state.AlphaFromTexture || !(partAlpha >= 1f))
			{
				return DrawnCaster.None;
			}
			return DrawnCaster.Blended;
		}
		// Additive and any other non-opaque blend never cast.
		if (state.Blend != MeshBlendMode.Opaque)
		{
			return DrawnCaster.None;
		}
		if (state.AlphaTest > 0f)
		{
			return DrawnCaster.Cutout;
		}
		return DrawnCaster.Solid;
	}

	/// <summary>
	/// Which of a model's faces an alpha-tested shadow caster keeps, measured in texels of the texture's level-0
	/// alpha rather than geometrically.
	/// <para>
	/// A face is kept when at least half of the texels sampled under it clear <paramref name="alphaTest" />. When
	/// nothing could be sampled, the alpha at the face's uv centre decides instead.
	/// </para>
	/// <para>
	/// The faces come back whole when there are no uvs, when the texture has no alpha channel, or when even its
	/// lowest level-0 alpha clears the test.
	/// </para>
	/// </summary>
	public static MdlFace[] CutoutCasterFaces(TextureData texture, Vector2[]? uv, MdlFace[] faces, float alphaTest = 0.35f)
	{
		// Without uvs or an alpha-capable format there is nothing to sample, so every face is
		// kept.
		if ((uv == null || uv.Length == 0) || texture.Format is not (TextureFormat.Rgba8 or TextureFormat.Dxt5))
		{
			return faces;
		}
		// every texel clears the test: nothing is cut out.
		if (texture.LevelZeroAlphaStats.Min / 255f >= alphaTest)
		{
			return faces;
		}
		var alpha = texture.LevelZeroAlphaMap;
		int width = texture.Width, height = texture.Height;
		// One sample step is shared by all faces so that every face is measured at the same
		// density.
		float step = OpaqueModelParts.SampleStep(width, height, uv, faces);
		var opaque = new List<MdlFace>(faces.Length);
		foreach (var face in faces)
		{
			var (count, clipped) = OpaqueModelParts.FaceSamples(alpha, width, height, uv, face, alphaTest, step);
			bool keep;
			if (count > 0)
			{
				// Exactly half clearing keeps the face: 4 samples with 2 clipped gives 2 >= 2.
				keep = count - clipped >= count * 0.5f;
			}
			else if (face.V0 < uv.Length && face.V1 < uv.Length && face.V2 < uv.Length)
			{
				// nothing sampled: the bilinear alpha at the face's uv centre decides.
				var centre = (uv[face.V0] + uv[face.V1] + uv[face.V2]) / 3f * new Vector2(width, height);
				keep = OpaqueModelParts.Bilinear(alpha, width, height, centre.X, centre.Y) >= alphaTest;
			}
			else
			{
				// A face whose indices run past the uvs cannot be measured and is kept rather than
				// dropped.
				keep = true;
			}
			if (keep)
			{
				opaque.Add(face);
			}
		}
		// When nothing was cut, the caller gets back the same array instance.
		return opaque.Count == faces.Length ? faces : opaque.ToArray();
	}

	/// <summary>
	/// whether a model casts through the held-item path: the complement of <see cref="CastsAnything" />.
	/// </summary>
	public static bool HeldItemCasters(MdlModel model) => !CastsAnything(model);

	/// <summary>
	/// the meshes of a <see cref="HeldItemCasters" /> model drawn into a shadow pass: its
	/// <see cref="SunCasterMesh" /> meshes minus every one carrying a texture a saber node of the same model
	/// carries.
	/// </summary>
	public static IReadOnlyList<MdlNode> HeldItemCasterMeshes(MdlModel model)
	{
		if (!HeldItemCasters(model))
		{
			return [];
		}
		var nodes = model.NodeList;
		HashSet<string>? beams = null;
		for (int index = 0; index < nodes.Count; index++)
		{
			// Saber textures are gathered first so that meshes sharing a blade's texture are left
			// out of the shadow pass.
			if (nodes[index].Mesh is { } mesh && nodes[index].Is(MdlNodeFlags.Saber) && mesh.Texture0.Length > 0)
			{
				(beams ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(mesh.Texture0);
			}
		}
		List<MdlNode>? casters = null;
		for (int index = 0; index < nodes.Count; index++)
		{
			var node = nodes[index];
			// A null set (no saber textures) makes the check fail to equal true, so every sun
			// caster mesh is kept.
			if (SunCasterMesh(node) && beams?.Contains(node.Mesh!.Texture0) != true)
			{
				(casters ??= new List<MdlNode>()).Add(node);
			}
		}
		// An empty result is returned as a shared empty array, not a new list.
		return casters ?? (IReadOnlyList<MdlNode>)Array.Empty<MdlNode>();
	}

	/// <summary>
	/// whether a mesh would be fed into the sun's shadow map: it has to render, carry neither skin nor dangly
	/// data, be neither a saber nor an <c>aabb</c> node and have both faces and positions.
	/// </summary>
	public static bool SunCasterMesh(MdlNode node)
	{
		var mesh = node.Mesh;
		return mesh != null && mesh.Render && mesh.Skin == null && mesh.Dangly == null && !node.Is(MdlNodeFlags.Saber) && !node.Is(MdlNodeFlags.Aabb) && mesh.Faces.Length != 0 && mesh.Positions.Length != 0;
	}
}
