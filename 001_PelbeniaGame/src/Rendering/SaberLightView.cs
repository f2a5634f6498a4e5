using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Lighting;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The colour a lit saber blade sheds onto the room around it.
/// </summary>
public sealed partial class SaberLightView : Node
{
	/// <summary>Whether lit blades light their surroundings at all.</summary>
	public static bool Enabled { get; set; } = true;

	/// <summary>
	/// Bumped on every change of Parameters; each blade compares it with its own Version so a
	/// parameter change repaints even unchanged blades.
	/// </summary>
	private static int _version;

	public static SaberLightParameters Parameters
	{
		get => _parameters;
		set
		{
			// Assigning an equal value keeps the version, so no blade is rewritten.
			if (value == _parameters) return;
			_parameters = value;
			_version++;
			LightTable.SetSurfaceCap(value.Cap);
		}
	}
	private static SaberLightParameters _parameters = SaberLightParameters.Default;

	private Node3D _root;

	/// <summary>Prefix of the names of every light built here.</summary>
	private const string LightPrefix = "saber:";

	private Blade[] _blades = System.Array.Empty<Blade>();

	/// <summary>Every view currently in the tree.</summary>
	private static readonly HashSet<SaberLightView> Live = new();

	/// <summary>
	/// One blade carries two lights: one that reaches only creatures and one that lights the room.
	/// </summary>
	private sealed class Blade(Node3D node, Vector3 hue, SceneLight creature, SceneLight room)
	{
		public Node3D Node { get; } = node;
		public Vector3 Hue { get; } = hue;
		public SceneLight Creature { get; } = creature;
		public SceneLight Room { get; } = room;

		/// <summary>The power last applied to the lights; negative until the first frame.</summary>
		public float Shown = -1f;

		/// <summary>The parameter version last applied to the lights.</summary>
		public int Version = -1;
	}

	/// <summary>
	/// Puts a creature light and a room light on the hilt of every blade of
	/// <paramref name="model"/>, tinted with the blade's colour.
	/// </summary>
	public static void Attach(StaticModel model, MaterialFactory materials)
	{
		var layout = RoundSaberBlade.LayoutOf(model.Model);
		if (layout.Count == 0) return;
		var nodes = ModelBuilder.MapNodes(model.Model, model.Root);

		var set = new List<Blade>();
		var view = new SaberLightView { Name = "SaberLight", _root = model.Root };
		var reference = _parameters;
		for (int i = 0; i < layout.Count; i++)
		{
			SaberBlade shape = layout[i];
			if (!nodes.TryGetValue(shape.Reference, out Node3D node)) continue;

			// The hilt is the mesh's parent.
			if (node.GetParent() is not Node3D hilt) continue;

			// Each blade's colour is scaled by its share of the blade count, so a model with
			// several blades need not shed more light than one.
			var hue = SaberLights.LightHue(materials.Textures.BladeHue(shape.Reference.Mesh?.Texture0 ?? ""))
				* SaberLights.BladeShare(layout.Count);
			string name = $"{LightPrefix}{model.Model.Name}#{i}";

			var flare = new SceneLight
			{
				Name = name,
				Radius = reference.Radius,
				Priority = 2,
				DynamicType = 2,
				CreaturesOnly = true,
				SurfaceCapped = true,
			};

			var room = new SceneLight
			{
				Name = name + "^room",
				Radius = reference.Radius,
				Priority = 2,
				DynamicType = 2,
				RoomLamp = true,
				MovingLamp = true,
				SurfaceCapped = true,
			};

			// The lights sit at the blade's midpoint, expressed in the hilt's space because they
			// are added to the hilt rather than to the blade node.
			var position = node.Position + node.Quaternion * GameSpace.V((shape.Base + shape.Tip) * 0.5f);
			hilt.AddChild(new ModelLight { Light = flare, Name = "SaberLight" + i, Position = position });
			hilt.AddChild(new ModelLight { Light = room, Name = "SaberRoomLight" + i, Position = position });

			set.Add(new Blade(node, hue, flare, room));
		}

		// A model whose blades all lacked a mapped node or a 3D parent gets no view at all.
		if (set.Count == 0) return;

		view._blades = set.ToArray();
		model.Root.AddChild(view);
	}

	public override void _EnterTree()
	{
		Live.Add(this);
		// Only the room light is registered with EmitterLighting, and it is removed again on exit
		// so none outlive the view.
		foreach (var blade in _blades) EmitterLighting.Add(blade.Room);
	}
	public override void _ExitTree()
	{
		Live.Remove(this);
		foreach (var blade in _blades) EmitterLighting.Remove(blade.Room);
	}

	public override void _Process(double delta)
	{
		bool show = Enabled && _root.IsVisibleInTree();
		var parameters = _parameters;
		foreach (var blade in _blades)
		{
			// The blade's scale is its ignition state.
			float target = show && GodotObject.IsInstanceValid(blade.Node) ? SaberLights.Power(blade.Node.Scale.X) : 0;
			// Skips unchanged blades; Shown starts negative so the first frame always writes.
			if (target == blade.Shown && blade.Version == _version) continue;

			blade.Shown = target;
			blade.Version = _version;
			// The creature and room radii are always set together, so checking one covers both.
			if (blade.Creature.Radius != parameters.Radius)
			{
				blade.Creature.Radius = parameters.Radius;
				blade.Room.Radius = parameters.Radius;
			}
			blade.Creature.Color = SaberLights.Colour(blade.Hue, parameters.Creature, target);
			blade.Room.Color = SaberLights.Colour(blade.Hue, parameters.Object, target);
			blade.Room.PulseRoomColour = SaberLights.Colour(blade.Hue, parameters.Room, target);
			blade.Room.ParticleColour = SaberLights.Colour(blade.Hue, parameters.Smoke, target);

			// Only the room light is written to LightTable each time it changes.
			LightTable.Write(blade.Room);
		}
	}

	/// <summary>Whether <paramref name="light"/> is one of a sabre's hilt lamps.</summary>
	public static bool IsSaberLight(SceneLight light) => light.Name.StartsWith(LightPrefix, StringComparison.Ordinal);

	/// <summary>How many lamps there are and how many of them are out, with any lit colour.</summary>
	public static (int Blades, int Out, Vector3? Hue) Count()
	{
		int blades = 0, outCount = 0;
		Vector3? hue = null;
		foreach (var view in Live)
			foreach (var blade in view._blades)
			{
				blades++;
				// Shown of zero or below counts as unlit, including blades never processed yet.
				if (blade.Shown <= 0) continue;
				outCount++;
				hue ??= blade.Hue;
			}
		return (blades, outCount, hue);
	}
}
