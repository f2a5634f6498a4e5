using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Godot;
using GVec2 = Godot.Vector2;
using GVec3 = Godot.Vector3;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The motion trail of a saber blade, drawn as a child of the blade's plane
/// mesh with the plane's material.
/// </summary>
public sealed partial class SaberTrailMesh : MeshInstance3D
{
	/// <summary>Whether trails are drawn at all.</summary>
	public static bool Enabled { get; set; } = true;

	/// <summary>
	/// Every trail in the tree. Updated once per frame by
	/// SaberTrailUpdater rather than from each one's _Process.
	/// </summary>
	internal static readonly List<SaberTrailMesh> Live = new();

	/// <summary>
	/// A fixed box ten units across, so culling never depends on the dynamic vertex data.
	/// </summary>
	private static readonly Aabb Bounds = new(new GVec3(-2.5f, -2.5f, -2.5f), new GVec3(5, 5, 5));

	/// <summary>
	/// 192 vertices, matching the vertex array the mesh is built with and the region rewritten each
	/// frame.
	/// </summary>
	private readonly Vector3[] _vertices = new Vector3[192];
	private MeshInstance3D _plane;
	private SaberTrail _trail;
	private Func<double> _clock;
	private RoundSaberBlade _round;
	private uint _layers;
	private bool _drawn;

	/// <summary>How many trails are currently drawn.</summary>
	public static int DrawnCount
	{
		get
		{
			int count = 0;
			foreach (var trail in Live) if (trail._drawn) count++;
			return count;
		}
	}

	/// <summary>The state of every trail, by plane name.</summary>
	public static string Describe()
	{
		var parts = new List<string>();
		foreach (var trail in Live)
			if (GodotObject.IsInstanceValid(trail._plane))
				parts.Add($"{trail._plane.Name}: {(trail._drawn ? trail._trail.Describe() : "not drawn")}");
		return string.Join("; ", parts);
	}

	/// <summary>Puts a trail under every saber plane mesh of <paramref name="model"/>.</summary>
	/// <param name="clock">The world's clock in seconds, which drives the trail's fading.</param>
	public static void Attach(StaticModel model, MaterialFactory materials, Func<double> clock)
	{
		Dictionary<MdlNode, Node3D> nodes = null;
		RoundSaberBlade round = null;

		foreach (var node in model.Model.AllNodes)
		{
			var mesh = node.Mesh;
			// Saber meshes with fewer than 96 positions or UVs cannot feed a trail and are
			// skipped.
			if (mesh is null || !mesh.Saber || mesh.Positions.Length < 96) continue;
			var posedUv = mesh.Uv0;
			if (posedUv is null || posedUv.Length < 96) continue;

			// Node mapping and the round-blade lookup are done lazily, only once a usable saber
			// mesh is found.
			if (nodes is null)
			{
				nodes = ModelBuilder.MapNodes(model.Model, model.Root);
				round = model.Root.GetNodeOrNull<RoundSaberBlade>("RoundBlades");
			}
			if (!nodes.TryGetValue(node, out Node3D spatial) || spatial is not MeshInstance3D plane) continue;
			var source = plane.Mesh;
			if (source is null || source.GetSurfaceCount() == 0) continue;
			var material = source.SurfaceGetMaterial(0);
			if (material is null) continue;

			uint layers = 0;
			// With round blades the layers come from them; otherwise the plane's own layers are
			// kept so SyncPlane can restore them.
			bool tracking = round is not null && round.TryPlaneLayers(plane, out layers);
			var instance = new SaberTrailMesh
			{
				Name = "SaberTrail",
				_plane = plane,
				_trail = new(mesh.Positions),
				_clock = clock,
				_round = tracking ? round : null,
				_layers = tracking ? layers : plane.Layers,
			};
			// A stride mismatch fails for every plane alike, so the whole model is abandoned, not
			// just this plane.
			if (!instance.BuildMesh(posedUv, material)) { instance.Free(); return; }

			instance.Layers = instance._layers;
			instance.CastShadow = ShadowCastingSetting.Off;
			instance.CustomAabb = Bounds;
			// Stays hidden until the first drawn frame.
			instance.Visible = false;
			plane.AddChild(instance);
			materials.TrackUser(instance, material);
		}
	}

	private bool BuildMesh(Vector2[] posedUv, Material material)
	{
		var uvs = new Vector2[192];
		SaberTrail.Uvs(posedUv, uvs);
		var artUv = new GVec2[uvs.Length];
		for (int i = 0; i < uvs.Length; i++) artUv[i] = GameSpace.V(uvs[i]);

		var surface = new Godot.Collections.Array();
		surface.Resize((int)Mesh.ArrayType.Max);
		surface[(int)Mesh.ArrayType.Vertex] = new GVec3[192];
		surface[(int)Mesh.ArrayType.TexUV] = artUv;
		surface[(int)Mesh.ArrayType.Index] = SaberTrail.Indices;

		var mesh = new ArrayMesh();
		mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, surface, flags: Mesh.ArrayFormat.FlagUseDynamicUpdate);
		surface.Dispose();
		mesh.SurfaceSetMaterial(0, material);

		// Each frame copies 192 packed Vector3 values straight into the vertex buffer, which only
		// works if a vertex is exactly 12 bytes.
		int stride = (int)RenderingServer.MeshSurfaceGetFormatVertexStride((RenderingServer.ArrayFormat)mesh.SurfaceGetFormat(0), 192);
		if (stride != 12)
		{
			GD.PushError($"SaberTrailMesh: unexpected vertex stride {stride}: lightsaber trails not drawn");
			return false;
		}

		Mesh = mesh;
		return true;
	}

	public override void _EnterTree()
	{
		Live.Add(this);
		SaberTrailUpdater.Ensure(this);
	}
	public override void _ExitTree() => Live.Remove(this);

	/// <inheritdoc cref="SaberTrailUpdater"/>
	internal void Refresh()
	{
		if (!GodotObject.IsInstanceValid(_plane)) return;

		// A disabled or hidden trail forgets its history, so it does not streak from a stale
		// position when shown again.
		if (!Enabled || !_plane.IsVisibleInTree())
		{
			_trail.Clear();
			SetDrawn(false);
			SyncPlane();
			return;
		}

		double now = _clock();

		var parent = _plane.GetParentNode3D()?.GlobalTransform ?? Transform3D.Identity;
		// The plane's own local transform is composed with the parent's global one.
		var world = parent * new Transform3D(new Basis(_plane.Quaternion), _plane.Position);
		var up = GameSpace.N(world.Origin);
		var orientation = GameSpace.N(world.Basis.GetRotationQuaternion());
		var segment = _trail.Update(now, up, orientation);

		if (segment != SaberTrailState.Static)
		{
			// A blade scaled to about zero counts as unlit and draws no trail.
			bool drawn = segment == SaberTrailState.Trail && _plane.Scale.X > 0.0002f;
			if (drawn)
			{
				bool uses_untyped_combat_mode = _round is null || !RoundSaberBlade.Round;
				// The parent's scale, from its basis column length, is passed so the trail matches
				// the scaled model.
				_trail.Build(_vertices, parent.Basis.Column0.Length(), uses_untyped_combat_mode);
				RenderingServer.MeshSurfaceUpdateVertexRegion(Mesh.GetRid(), 0, 0,
					MemoryMarshal.AsBytes(new ReadOnlySpan<Vector3>(_vertices)));
			}

			SetDrawn(drawn);
		}
		SyncPlane();
	}

	/// <summary>
	/// Hides the blade plane while the trail is drawn and shows it again
	/// otherwise, unless round blades draw the plane themselves.
	/// </summary>
	private void SyncPlane()
	{
		// Round blades manage the plane themselves, so its layers are left untouched.
		if (_round is not null && RoundSaberBlade.Round) return;
		// A zero layer mask hides the plane while the trail replaces it.
		uint layers = _drawn ? 0 : _layers;
		if (_plane.Layers != layers) _plane.Layers = layers;
	}

	private void SetDrawn(bool drawn)
	{
		if (_drawn == drawn) return;
		_drawn = drawn;
		Visible = drawn;
	}
}

/// <summary>
/// Refreshes every trail once per frame, just before the frame is drawn.
/// </summary>
public partial class SaberTrailUpdater : Node
{
	private static SaberTrailUpdater _instance;

	private SaberTrailUpdater() => Name = nameof(SaberTrailUpdater);

	/// <summary>Adds the updater under the scene root if it is not there yet.</summary>
	internal static void Ensure(Node from)
	{
		// A freed updater is replaced, so after one is freed the next trail to enter adds a new
		// one.
		if (_instance is not null && GodotObject.IsInstanceValid(_instance)) return;
		_instance = new();
		// Deferred because adding children to the root while the tree is being built or changed is
		// not allowed.
		from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, _instance);
	}

	/// <summary>
	/// Hooked to the pre-draw signal so every trail uses the frame's final transforms, and unhooked
	/// on exit so a freed node is not called.
	/// </summary>
	public override void _EnterTree() => RenderingServer.FramePreDraw += Flush;
	public override void _ExitTree() => RenderingServer.FramePreDraw -= Flush;

	private static void Flush()
	{
		var trails = SaberTrailMesh.Live;
		if (trails.Count == 0) return;
		using var _ = Profiler.Scope("SaberTrail");
		// Indexed loop over the live list; Refresh never adds or removes trails.
		for (int i = 0; i < trails.Count; i++) trails[i].Refresh();
	}
}
