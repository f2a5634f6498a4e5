using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Helpers for the shadow-caster meshes: hidden nodes that exist only to throw a shadow, all bound to one shared
/// ShaderMaterial so every caster shares one program.
/// </summary>
public static class ShadowCasterMesh
{
	/// <summary>Fallback body-proxy resource name.</summary>
	public const string FallbackName = "shadow_fallback";

	/// <summary>Node metadata marking casters for <see cref="Is"/>.</summary>
	public static readonly StringName CasterMeta = "pelbenia_shadow_caster";

	/// <summary>
	/// The fragment body is empty because the caster draws only in the shadow pass, where depth
	/// alone matters.
	/// </summary>
	const string ShaderCode = """
		shader_type spatial;
		render_mode unshaded, cull_back, shadows_disabled, fog_disabled;
		void vertex() {
		    VERTEX = VERTEX;
		}
		void fragment() {
		}
		""";

	static Shader? _shader;
	static ShaderMaterial? _material;

	/// <summary>A hidden, unlit shadow-caster node for a mesh carrying a ShadowCaster classification.</summary>
	public static MeshInstance3D Create(string name, Mesh mesh,
		ShadowCasterLevels levels = ShadowCasterLevels.All, bool sunOnly = false, bool heldItem = false,
		Skin? skin = null)
	{
		var caster = new MeshInstance3D
		{
			Name = name,
			Mesh = mesh,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
			Layers = 786432u,
			Visible = false,
			MaterialOverride = Material,
		};
		// Unskinned meshes keep the default skin.
		if (skin is not null) caster.Skin = skin;
		// Is relies on this metadata; a caster without it is not recognised.
		caster.SetMeta(CasterMeta, true);
		LitMeshRegistration.Connect(caster, new ShadowCaster(sunOnly, levels, heldItem));
		return caster;
	}

	/// <summary>Whether a node is a shadow-caster mesh made here.</summary>
	public static bool Is(Node node) => node is MeshInstance3D mesh && mesh.HasMeta(CasterMeta);

	/// <summary>
	/// Built on first use and cached, so every caster shares the one Shader and one ShaderMaterial.
	/// MaterialOverride replaces any per-surface material.
	/// </summary>
	internal static Shader Shader => _shader ??= PipelineShaders.Register(new Shader
	{
		Code = ShaderCode,
	}, "shadow-proxy");

	internal static ShaderMaterial Material => _material ??= new() { Shader = Shader };
}
