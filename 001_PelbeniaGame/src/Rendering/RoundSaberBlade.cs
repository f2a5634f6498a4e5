/*
 * Lays round-blade proxy meshes over a static model's saber emitters and switches between them and
 * the model's flat saber planes. Attach reads the model's blade layout, adds one proxy under each
 * emitter mesh that has a material, saves each plane's own render layers, and parents one tracking
 * node to the model root. Nodes in the tree sit in a static set, so a Mode change re-applies each
 * one: round zeroes the planes' layers and shows the proxies, flat restores the layers and hides
 * the proxies.
 */
namespace Pelbenia.Game.Rendering;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Godot;
using Vector3 = Godot.Vector3;

// Swaps a model's flat saber planes for round blades, following the blade setting.
public sealed partial class RoundSaberBlade : Node
{
	public const string NodeName = "RoundBlades";

	/// <summary>
	/// Kept by _EnterTree and _ExitTree, so only nodes in the tree follow a Mode change.
	/// </summary>
	static readonly HashSet<RoundSaberBlade> Live = [];

	// The blade setting: a change re-shows every live blade.
	static LightsaberBladeMode _mode = LightsaberBladeMode.Round;

	/// <summary>
	/// Weakly keyed by model: SaberBlades.Find runs once per model, and its result is dropped along
	/// with the model.
	/// </summary>
	static readonly ConditionalWeakTable<MdlModel, IReadOnlyList<SaberBlade>> Layouts = new();

	// Each plane with its own layers, restored when the round blades are off.
	(GeometryInstance3D, uint)[] _planes = [];
	MeshInstance3D[] _proxies = [];
	(Node3D Emitter, SaberBlade Blade)[] _blades = [];
	bool? _round; // the mode applied

	public static LightsaberBladeMode Mode
	{
		get => _mode;
		set
		{
			if (_mode == value)
				return;

			_mode = value;
			foreach (RoundSaberBlade blade in Live)
				blade.Apply();
		}
	}

	public static bool Round => _mode == LightsaberBladeMode.Round;

	internal static IReadOnlyList<SaberBlade> LayoutOf(MdlModel model) => Layouts.GetValue(model, SaberBlades.Find);

	// The first blade's ends in world space, caps included.
	public bool TryBladeEnds(out Vector3 bottom, out Vector3 top)
	{
		bottom = top = default;
		// False with no blades or a freed first emitter; both outs then stay default.
		if (_blades.Length == 0 || !IsInstanceValid(_blades[0].Emitter))
			return false;

		(Node3D emitter, SaberBlade blade) = _blades[0];
		// Example: base (0, 0, 0), tip (0, 0, 2) and caps 0.1 and 0.2 give ends at z = −0.1 and
		// 2.2, then converted and moved by the emitter's global transform.
		System.Numerics.Vector3 axis = System.Numerics.Vector3.Normalize(blade.Tip - blade.Base);
		Transform3D xf = emitter.GlobalTransform;
		bottom = xf * GameSpace.V(blade.Base - axis * blade.BaseCap);
		top = xf * GameSpace.V(blade.Tip + axis * blade.TipCap);
		return true;
	}

	public bool TryPlaneLayers(GeometryInstance3D plane, out uint layers)
	{
		foreach ((GeometryInstance3D node, uint own) in _planes)
			if (node == plane)
			{
				layers = own;
				return true;
			}

		layers = 0;
		return false;
	}

	public override void _EnterTree() => Live.Add(this);

	public override void _ExitTree() => Live.Remove(this);

	void Apply()
	{
		bool round = _mode == LightsaberBladeMode.Round;
		// _round starts null, so the first Apply always writes; later calls touch the nodes only
		// on a real change.
		if (_round == round)
			return;

		_round = round;
		foreach ((GeometryInstance3D plane, uint layers) in _planes)
			if (IsInstanceValid(plane))
				plane.Layers = round ? 0 : layers;
		foreach (MeshInstance3D proxy in _proxies)
			if (IsInstanceValid(proxy))
				proxy.Visible = round;
	}

	// Puts a round blade over each of the model's saber blades that has a mesh and material; nothing without one.
	public static void Attach(StaticModel model, MaterialFactory materials)
	{
		IReadOnlyList<SaberBlade> blades = LayoutOf(model.Model);
		if (blades.Count == 0)
			return;

		var nodes = ModelBuilder.MapNodes(model.Model, model.Root);
		var planes = new List<(GeometryInstance3D, uint)>();
		var proxies = new List<MeshInstance3D>();
		var emitters = new List<(Node3D, SaberBlade)>();
		foreach (SaberBlade blade in blades)
		{
			// The round material is made from the emitter's first-surface material, so a blade
			// without one gets no proxy and its planes are left as they are.
			if (!nodes.TryGetValue(blade.Reference, out Node3D emitter)
				|| emitter is not MeshInstance3D bin
				|| bin.Mesh is not { } binMesh
				|| binMesh.GetSurfaceCount() == 0
				|| binMesh.SurfaceGetMaterial(0) is not { } binMaterial)
				continue;

			foreach (MdlNode plane in blade.Planes)
				if (nodes.TryGetValue(plane, out Node3D node) && node is GeometryInstance3D geometry)
					planes.Add((geometry, geometry.Layers));

			MeshInstance3D proxy = new()
			{
				Name = "RoundBlade",
				Mesh = RoundSaberShader.Mesh(materials, blade, materials.RoundSaber(binMaterial, model.Model.AffectedByFog)),
				Transform = RoundSaberShader.Frame(blade),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			};
			// The proxy takes the emitter's layers, so the same cameras see it.
			proxy.Layers = bin.Layers;
			bin.AddChild(proxy);
			proxies.Add(proxy);
			emitters.Add((bin, blade));
		}

		if (proxies.Count == 0)
			return;

		RoundSaberBlade root = new()
		{
			Name = NodeName,
			_planes = [.. planes],
			_proxies = [.. proxies],
			_blades = [.. emitters],
		};
		model.Root.AddChild(root);
		root.Apply();
	}
}
