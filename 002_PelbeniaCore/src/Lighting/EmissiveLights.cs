using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/**
 * Glowing panels and screens in the room models, as coloured, pulsing light sources.
 *
 * A panel is a rendered, textured mesh node whose glow pulses, either through a keyed
 * brightness controller in the room's clips or through the frames of its animated texture.
 * Its colour is that brightness times the texture's mean colour, and it counts as a source
 * only where that colour is saturated enough and the pulse swings far enough, slowly enough.
 * Each source is split into patches, each with a centre, a normal and an area in world space,
 * which can be paired with the runtime lights near them.
 */
public static class EmissiveLights
{
	public const float MinSaturation = 0.35f;
	public const int MinFrames = 8;
	public const float MinSwing = 0.25f;
	public const float MinPeriod = 0.8f;
	public const float PairDistance = 2f;
	public const float MergeDistance = 0.5f;
	public const float PairedDepth = 0.5f;
	// How far a paired light's colour leans towards the patch's hue, against the light's own.
	public const float HueShare = 0.75f;
	// A panel's own light: its colour alone, pulsing with its brightness.
	public const float OwnStrength = 0.4f;
	public const float OwnRadius = 4f;
	public const int OwnPriority = 9;
	public const float Smoothing = 0.12f;
	// How far in front of the surface the patch's own light is reckoned to sit, along its normal.
	public const float Offset = 0.3f;
	// How nearly a runtime light's colour has to match the patch's hue for it to count as
	// the patch's own.
	public const float MinHueDot = 0.97f;

	/** Whether one panel's pulse is an animation to read: levels that never change, or that
	    jump back and forth between frames far more than their range, are not. */
	public static bool Smooth(float[] levels)
	{
		float min = levels.Min(), max = levels.Max();

		if (max - min <= 1e-5f)
		{
			return false;
		}

		float variation = 0;

		for (int f = 0; f < levels.Length; f++)
		{
			// The modulo wraps the last frame onto the first.
			variation += MathF.Abs(levels[(f + 1) % levels.Length] - levels[f]);
		}

		return variation <= 3 * (max - min);
	}

	/** The pulse controlling each mesh node, where one does: its darkest and brightest
	    keyframed brightness, its shortest cycle and its brightest keyframed colour, across
	    every clip. */
	public static Dictionary<MdlNode, PulseKeys> KeyedPulses(MdlModel model, IEnumerable<MdlAnimation> clips)
	{
		var pulses = new Dictionary<MdlNode, PulseKeys>();

		foreach (var clip in clips)
		{
			foreach (var (node, anim) in AnimationBinding.Bind(model, clip.Root))
			{
				if (node.Mesh is not { Render: true })
				{
					continue;
				}

				// Only rendered meshes with at least two keyed rows of three or more columns are
				// read.
				var controller = anim.GetController(MdlControllerType.LightVerticalDisplacement);

				if (controller is not { RowCount: > 1 } || controller.Columns < 3)
				{
					continue;
				}

				float min = float.MaxValue, max = float.MinValue;
				var peak = Vector3.Zero;

				for (int row = 0; row < controller.RowCount; row++)
				{
					var v = controller.RowVector3(row);
					// A row's brightness is its strongest channel, so the hue of a key does not
					// lower its level.
					float b = MathF.Max(v.X, MathF.Max(v.Y, v.Z));
					min = MathF.Min(min, b);

					if (b > max)
					{
						max = b;
						peak = v;
					}
				}

				// Across clips the pulse keeps the widest range and the shortest clip length as
				// its period. The peak colour is replaced only when this clip's brightest key
				// beats every earlier one.
				pulses[node] = pulses.TryGetValue(node, out var p)
					? new PulseKeys(MathF.Min(p.Min, min), MathF.Max(p.Max, max), MathF.Min(p.Period, clip.Length), max > p.Max ? peak : p.Peak)
					: new PulseKeys(min, max, clip.Length, peak);
			}
		}

		return pulses;
	}

	/** Every emissive patch in a set of rooms, each with the model, where it stands and how it
	    pulses. The callback reads a texture once, however many patches show it. */
	public static List<EmissiveSource> Plan(IEnumerable<(string, MdlModel, Vector3, IReadOnlyList<MdlAnimation>)> rooms, Func<string, TextureData> textures, ISet<string>? keyedLights = null)
	{
		var sources = new List<EmissiveSource>();
		// Texture results are cached under case-insensitive names. A null result is cached as
		// well, so a texture that yields nothing is not read again.
		var infos = new Dictionary<string, (Vector3 Hue, float[]? Pulse, float Rate)?>(StringComparer.OrdinalIgnoreCase);

		foreach (var (room, model, origin, clips) in rooms)
		{
			var pulses = KeyedPulses(model, clips);

			if (keyedLights != null)
			{
				KeyedLightNames(model, clips, keyedLights);
			}

			var world = new Dictionary<MdlNode, Matrix4x4>();
			Matrix4x4 root = Matrix4x4.CreateTranslation(origin);

			void Walk(MdlNode node, Matrix4x4 parent)
			{
				// System.Numerics multiplies row vectors, so this applies the node's rotation
				// first, then its offset, then the parent's transform.
				var w = Matrix4x4.CreateFromQuaternion(node.Orientation) * Matrix4x4.CreateTranslation(node.Position) * parent;
				world[node] = w;

				foreach (var child in node.Children)
				{
					Walk(child, w);
				}
			}

			Walk(model.Root, root);

			foreach (var node in model.NodeList)
			{
				if (node.Mesh is not { Render: true } mesh
					|| node.Is(MdlNodeFlags.Aabb)
					|| !mesh.HasTexture0)
				{
					continue;
				}

				if (!infos.TryGetValue(mesh.Texture0, out var info))
				{
					info = infos[mesh.Texture0] = TextureInfo(textures(mesh.Texture0));
				}

				if (info is not { } t)
				{
					continue;
				}

				var pulse = node.GetController(MdlControllerType.LightVerticalDisplacement);
				var own = pulse is { RowCount: > 0, Columns: >= 3 } ? pulse.RowVector3(0) : Vector3.Zero;

				PulseKeys pulseKeys;
				float[]? levels2 = null;

				if (pulses.TryGetValue(node, out var keyed))
				{
					pulseKeys = keyed;
				}
				else
				{
					// Without keyed brightness, a panel needs enough animated texture frames, a
					// positive rate, a nonzero own brightness key and a smooth pulse.
					if (t.Pulse == null || t.Pulse.Length < MinFrames || !(t.Rate > 0) || !(own != Vector3.Zero) || !Smooth(t.Pulse))
					{
						continue;
					}

					float ownMax = MathF.Max(own.X, MathF.Max(own.Y, own.Z));
					levels2 = new float[t.Pulse.Length];

					for (int i = 0; i < t.Pulse.Length; i++)
					{
						// Frame levels are relative to the brightest frame. Scaling them by the
						// node's own brightness gives absolute levels.
						levels2[i] = t.Pulse[i] * ownMax;
					}
					// Period is frames over rate: 16 frames at 8 fps give 2 seconds.
					pulseKeys = new PulseKeys(levels2.Min(), levels2.Max(), t.Pulse.Length / t.Rate, own);
				}
				var colour = pulseKeys.Peak * t.Hue;

				if (!Qualifies(colour, pulseKeys.Min, pulseKeys.Max, pulseKeys.Period))
				{
					continue;
				}

				sources.Add(new EmissiveSource(
					room, node, Hue(colour), pulseKeys, levels2, Patches(mesh, world[node])
				));
			}
		}

		return sources;
	}

	/** A texture's mean colour on a small mip and, where it animates as frames, how bright
	    each frame is against the brightest one, with its frame rate. */
	public static (Vector3 Hue, float[]? Pulse, float Rate)? TextureInfo(TextureData? data)
	{
		if (data == null || data.IsCubeMap)
		{
			return null;
		}

		Vector3 MeanOf(int layer)
		{
			// This takes the mip four levels above the smallest: with 10 mips it reads mip 6, and
			// with fewer than 4 it reads mip 0.
			int mip = Math.Max(0, data.MipCount - 4);
			var pixels = data.ToRgba8(layer, mip);
			double r = 0, g = 0, b = 0;
			int n = pixels.Length / 4;

			for (int i = 0; i < n; i++)
			{
				r += pixels[i * 4];
				g += pixels[i * 4 + 1];
				b += pixels[i * 4 + 2];
			}

			return n == 0 ? Vector3.Zero : new Vector3((float)(r / n / 255), (float)(g / n / 255), (float)(b / n / 255));
		}

		float fps = data.Txi?.GetFloat("fps") ?? 0;
		int frames = data.Layers.Count;

		if (fps <= 0 || frames < 2 || data.Layout != TextureLayout.Frames)
		{
			return (MeanOf(0), null, 0);
		}

		var pulse = new float[frames];
		var hue = Vector3.Zero;

		for (int i = 0; i < frames; i++)
		{
			var mean = MeanOf(i);
			hue += mean;
			pulse[i] = MathF.Max(mean.X, MathF.Max(mean.Y, mean.Z));
		}

		float max = pulse.Max();

		for (int i = 0; i < frames; i++)
		{
			// This puts the brightest frame at 1. Where every frame is black, every level is 0.
			pulse[i] = max > 0 ? pulse[i] / max : 0;
		}

		// The hue is the mean colour over all frames.
		return (hue / frames, pulse, fps);
	}

	/** Adds to names the lights whose colour a room's clips animate. */
	public static void KeyedLightNames(MdlModel model, IEnumerable<MdlAnimation> clips, ISet<string> names)
	{
		foreach (var clip in clips)
		{
			foreach (var (node, anim) in AnimationBinding.Bind(model, clip.Root))
			{
				if (node.Light == null)
				{
					continue;
				}

				var colour = anim.GetController(MdlControllerType.LightColor);

				if (colour is { RowCount: > 1 })
				{
					names.Add(node.Name);
				}
			}
		}
	}

	public static float Saturation(Vector3 c)
	{
		float max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));

		return max <= 1e-5f ? 0 : (max - MathF.Min(c.X, MathF.Min(c.Y, c.Z))) / max;
	}

	/** The colour with its brightness taken out: a light takes the patch's character, and its
	    own radius and falloff take the brightness back. */
	public static Vector3 Hue(Vector3 c)
	{
		float max = MathF.Max(c.X, MathF.Max(c.Y, c.Z));

		return max <= 1e-5f ? Vector3.One : c / max;
	}

	public static bool Qualifies(Vector3 colour, float min, float max, float period) =>
		max > 1e-3f
		&& Saturation(colour) >= MinSaturation
		&& (max - min) / max >= MinSwing
		&& period >= MinPeriod;

	/** The part of a light that is the patch's own: the patch's colour, at the light's
	    brightness, kept dark where the screen behind it is. */
	public static Vector3 PairedColour(Vector3 light, Vector3 patchHue, bool lightAnimates, float level, float min, float max)
	{
		float brightness = MathF.Max(light.X, MathF.Max(light.Y, light.Z));

		if (brightness <= 0)
		{
			return Vector3.Zero;
		}

		// The light's hue and the patch's hue are each taken at full brightness before they are
		// blended, so only their hues mix. The blend is normalised again afterwards.
		var hue = Hue(Vector3.Lerp(Hue(light), patchHue, HueShare));
		float gate = 1;

		// A light the clips animate already carries its own pulse, so it is not gated.
		if (!lightAnimates && max > 1e-5f)
		{
			// The gate is 1 at the midpoint of the pulse. With min 0.2 and max 1, a level of 0.2
			// gives 0.6 and a level of 1 gives 1.4. It is floored at 0 but has no upper bound.
			gate = MathF.Max(0, 1 + 1 * (level - 0.5f * (min + max)) / max);
		}

		return hue * brightness * gate;
	}

	/** What a panel throws over whatever is next to it: the colour its screen currently puts
	    out, at that brightness. */
	public static Vector3 OwnColour(Vector3 patchHue, float level, float max)
	{
		if (!(max > 1e-5f))
		{
			return Vector3.Zero;
		}

		// Level over max is clamped, so this light never exceeds OwnStrength times the hue.
		return patchHue * (OwnStrength * Math.Clamp(level / max, 0, 1));
	}

	/** Where a patch's own light sits: in front of its surface, along its own normal. */
	public static Vector3 LightPosition(EmissivePatch patch) => patch.Centre + patch.Normal * Offset;

	/** The connected pieces a node's mesh is made up of, in world space, each with its
	    area-weighted centre, normal and area. */
	public static List<EmissivePatch> Patches(MdlMesh mesh, Matrix4x4 world)
	{
		var positions = new Vector3[mesh.Positions.Length];

		for (int i = 0; i < positions.Length; i++)
		{
			positions[i] = Vector3.Transform(mesh.Positions[i], world);
		}

		var parent = new int[positions.Length];

		for (int i = 0; i < parent.Length; i++)
		{
			parent[i] = i;
		}

		// Vertices at the same position are joined whether or not they are the same vertex.
		var cells = new Dictionary<(int, int, int), int>();

		for (int i = 0; i < positions.Length; i++)
		{
			var p = positions[i];
			// Positions are keyed on a 0.01-unit grid. Two points just either side of a rounding
			// boundary stay apart here unless a face joins them.
			var key = ((int)MathF.Round(p.X * 100), (int)MathF.Round(p.Y * 100), (int)MathF.Round(p.Z * 100));

			if (cells.TryGetValue(key, out int j))
			{
				Union(parent, i, j);
			}
			else
			{
				cells[key] = i;
			}
		}

		foreach (var f in mesh.Faces)
		{
			// Faces indexing past the vertex list are skipped, here and in the area pass.
			if (f.V0 >= positions.Length || f.V1 >= positions.Length || f.V2 >= positions.Length)
			{
				continue;
			}

			Union(parent, f.V0, f.V1);
			Union(parent, f.V0, f.V2);
		}

		var areas = new Dictionary<int, (Vector3 Centre, Vector3 Normal, float Area)>();

		foreach (var f in mesh.Faces)
		{
			if (f.V0 >= positions.Length || f.V1 >= positions.Length || f.V2 >= positions.Length)
			{
				continue;
			}

			var a = positions[f.V0];
			var b = positions[f.V1];
			var c = positions[f.V2];
			var cross = Vector3.Cross(b - a, c - a);
			// The cross product's length is twice the triangle's area. Degenerate faces are left
			// out of every sum.
			float area = cross.Length() * 0.5f;

			if (area <= 1e-6f)
			{
				continue;
			}

			int root = Find(parent, f.V0);
			areas.TryGetValue(root, out var acc);
			// The centre is summed weighted by area and divided by the total area at the end. The
			// normal sum is also area-weighted, so opposite-facing faces cancel.
			areas[root] = (acc.Centre + (a + b + c) / 3 * area, acc.Normal + cross * 0.5f, acc.Area + area);
		}

		var groups = new List<(Vector3 Centre, Vector3 Normal, float Area)>();

		foreach (var g in areas.Values)
		{
			groups.Add(g);
		}

		// Pieces whose centres lie close together are one patch, so their glow is not counted twice.
		bool merged = true;

		// After each merge the scan starts again from the beginning, because removing an entry
		// shifts the indices. A merged group's centre moves, so groups that were too far apart
		// before can merge later.
		while (merged)
		{
			merged = false;

			for (int i = 0; i < groups.Count && !merged; i++)
			{
				for (int j = i + 1; j < groups.Count; j++)
				{
					// These are the area-weighted centres of the two groups.
					var normalI = groups[i].Centre / groups[i].Area;
					var normalJ = groups[j].Centre / groups[j].Area;

					if (Vector3.Distance(normalI, normalJ) <= MergeDistance)
					{
						groups[i] = (groups[i].Centre + groups[j].Centre, groups[i].Normal + groups[j].Normal, groups[i].Area + groups[j].Area);
						groups.RemoveAt(j);
						merged = true;

						break;
					}
				}
			}
		}

		var patches = new List<EmissivePatch>(groups.Count);

		foreach (var (centre, normal, area) in groups)
		{
			float length = normal.Length();
			patches.Add(new EmissivePatch(
				centre / area,
				length > 1e-6f ? normal / length : Vector3.Zero,
				area
			));
		}

		return patches;
	}

	/** Whether two colours are nearly the same hue. */
	public static bool HueClose(Vector3 a, Vector3 b) =>
		a.Length() > 1e-5f && b.Length() > 1e-5f
		&& Vector3.Dot(Vector3.Normalize(a), Vector3.Normalize(b)) >= MinHueDot;

	/** Which runtime light each patch is the other half of: a light near the patch that is of
	    the patch's colour or is animated by the room's clips. Closest first, each light at most
	    one patch, and -1 where a patch has none. */
	public static int[] Pair(IReadOnlyList<EmissivePatch> patches, IReadOnlyList<SceneLight> lights, Vector3 hue, IReadOnlySet<string>? keyedLights = null)
	{
		var candidates = new List<(float Distance, int Patch, int Light)>();

		for (int p = 0; p < patches.Count; p++)
		{
			for (int l = 0; l < lights.Count; l++)
			{
				var light = lights[l];

				// && binds tighter than ||: this skips lights with no radius, and lights with
				// DynamicType 0 that do not affect dynamic objects.
				if (light.Radius <= 0 || light.DynamicType == 0 && !light.AffectDynamic)
				{
					continue;
				}

				if (light.AmbientOnly)
				{
					continue;
				}

				// Lights the clips animate are paired whatever their colour. All other lights must
				// match the patch's hue.
				bool paired = keyedLights != null && keyedLights.Contains(light.Name);

				if (!paired && !HueClose(light.Color, hue))
				{
					continue;
				}

				float distance = Vector3.Distance(patches[p].Centre, light.Position);

				if (distance <= PairDistance)
				{
					candidates.Add((distance, p, l));
				}
			}
		}

		// Matching is greedy, closest pair first. A patch can miss out on a light that a closer
		// patch has already taken.
		candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));

		var match = new int[patches.Count];
		Array.Fill(match, -1);
		var taken = new bool[lights.Count];

		foreach (var (_, p, l) in candidates)
		{
			if (match[p] < 0 && !taken[l])
			{
				match[p] = l;
				taken[l] = true;
			}
		}

		return match;
	}

	private static int Find(int[] parent, int i)
	{
		while (parent[i] != i)
		{
			// Path halving: each step points a node at its grandparent, which shortens later
			// lookups.
			parent[i] = parent[parent[i]];
			i = parent[i];
		}

		return i;
	}

	private static void Union(int[] parent, int a, int b)
	{
		int ra = Find(parent, a), rb = Find(parent, b);

		if (ra != rb)
		{
			parent[ra] = rb;
		}
	}
}

public readonly record struct PulseKeys(float Min, float Max, float Period, Vector3 Peak);

/**
 * One emissive node of a room: its hue, how it pulses, its brightness per texture frame where
 * that drives the pulse, and the patches its mesh is made up of, in world space.
 */
public sealed record EmissiveSource(
	string Room,
	MdlNode Node,
	Vector3 Hue,
	PulseKeys Pulse,
	float[]? FrameLevels,
	List<EmissivePatch> Patches
);
