using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Lighting;
using Godot;
using Vector3 = System.Numerics.Vector3;
using Vector4 = Godot.Vector4;

namespace Pelbenia.Game.Rendering
{
	/// <summary>
	/// Lighting for particle effects: each particle sums the glow of the nearest lamps, read from the light table
	/// through two row vectors of lamp rows set as shader globals.
	/// </summary>
	internal static class EmitterLighting
	{
		/// <summary>The vertex line the particle lit script inserts.</summary>
		public const string VertexLine = "particle_lit = particle_light((MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz);";

		/// <summary>The fragment line: adds the light to ALBEDO.</summary>
		public const string FragmentLine = "ALBEDO += min(ALBEDO * particle_lit, max(vec3(1.0) - ALBEDO, vec3(0.0)));";

		private static readonly List<SceneLight> Lights = new List<SceneLight>();

		/// <summary>Whether particle lighting is live at all.</summary>
		public static bool Enabled => SaberLightView.Enabled || BoltLightView.Enabled;

		public static bool EffectsEnabled { get; set; } = true;

		public static float EffectStrength { get; set; } = 1f;

		private static bool _globalsAdded;

		/// <summary>The shader declaration: the lamp lookup and the per-particle sum over the lamp rows.</summary>
		public static string Code =>
			$"global uniform sampler2D {LightTable.Param};\r\n"
			+ $"global uniform vec4 {RowsParams[0]};\r\n"
			+ $"global uniform vec4 {RowsParams[1]};\r\n"
			+ $"global uniform vec4 {MixParam};\r\n"
			+ "varying vec3 particle_lit;\r\n"
			+ "vec3 particle_lamp(vec3 P, float code) {\r\n"
			+ $"    int row = int(code + 0.5) - 1;\r\n"
			+ $"    vec4 lp = texelFetch({LightTable.Param}, ivec2(0, row), 0);\r\n"
			+ $"    vec3 lc = texelFetch({LightTable.Param}, ivec2(3, row), 0).rgb;\r\n"
			+ "    vec3 d = lp.xyz - P;\r\n"
			+ "    float d2 = dot(d, d);\r\n"
			+ $"    // ParticleLights.Weight: the attenuation 1/(1 + q·d²) (q = 4.5/r²) × the window (1 - (d/R)⁴)², R = w × r.\r\n"
			+ $"    float x = d2 * lp.w / (4.5 * {MixParam}.x * {MixParam}.x);\r\n"
			+ "    float win = clamp(1.0 - x * x, 0.0, 1.0);\r\n"
			+ "    return win * win / (1.0 + lp.w * d2) * lc;\r\n"
			+ "}\r\n"
			+ "vec3 particle_light(vec3 P) {\r\n"
			+ $"    vec3 s = vec3(0.0);\r\n"
			+ $"    if ({RowsParams[0]}.x == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[0]}.x);\r\n"
			+ $"    if ({RowsParams[0]}.y == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[0]}.y);\r\n"
			+ $"    if ({RowsParams[0]}.z == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[0]}.z);\r\n"
			+ $"    if ({RowsParams[0]}.w == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[0]}.w);\r\n"
			+ $"    if ({RowsParams[1]}.x == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[1]}.x);\r\n"
			+ $"    if ({RowsParams[1]}.y == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[1]}.y);\r\n"
			+ $"    if ({RowsParams[1]}.z == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[1]}.z);\r\n"
			+ $"    if ({RowsParams[1]}.w == 0.0) return s;\r\n"
			+ $"    s += particle_lamp(P, {RowsParams[1]}.w);\r\n"
			+ $"    return s;\r\n"
			+ "}";

		/// <summary>The nearest lamps per particle, as a row vector per data set.</summary>
		internal static readonly StringName[] RowsParams = { "pelbenia_particle_lights_a", "pelbenia_particle_lights_b" };

		/// <summary>The strength the sum is scaled by.</summary>
		internal static readonly StringName MixParam = "pelbenia_particle_light";

		/// <summary>
		/// Eight slots, one per component of the two row vectors. The shader reads each slot as row
		/// = round(code) - 1 and stops at the first 0.0. A lamp in table row k is therefore written
		/// as k + 1, and unused slots must stay zero.
		/// </summary>
		private static readonly float[] Written = new float[8];

		/// <summary>
		/// Positions, Rows and Effect are parallel arrays indexed by the same count n, and Collect
		/// fills them together.
		/// </summary>
		private static readonly Vector3[] Positions = new Vector3[64];

		private static readonly int[] Rows = new int[64];

		private static readonly bool[] Effect = new bool[64];

		public static int Shown { get; private set; }

		public static int EffectsShown { get; private set; }

		public static int EffectsLit { get; private set; }

		/// <summary>Diagnostic: every lit effect lamp, with its name and rounded position.</summary>
		public static string DescribeLitEffects()
		{
			var s = new System.Text.StringBuilder();
			foreach (var l in Lights)
				if (l.EffectLight && l.ParticleColour != Vector3.Zero)
					s.Append(s.Length > 0 ? "," : "").Append(FormattableString.Invariant($"{l.Name}@{l.Position.X:0.##};{l.Position.Y:0.##};{l.Position.Z:0.##}"));
			// An empty result reads "none" rather than an empty string.
			return s.Length > 0 ? s.ToString() : "none";
		}

		/// <summary>Diagnostic: the effect lamps registered (lit or not).</summary>
		public static int EffectsRegistered { get { var n = 0; foreach (var l in Lights) if (l.EffectLight) n++; return n; } }

		public static void EnsureGlobals()
		{
			if (_globalsAdded)
				return;
			// The flag is set before the parameters are added, so a repeated call never adds the
			// globals a second time.
			_globalsAdded = true;

			LightTable.AddGlobal();
			RenderingServer.GlobalShaderParameterAdd(RowsParams[0], RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
			RenderingServer.GlobalShaderParameterAdd(RowsParams[1], RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
			// The x component is the window scale w, 2 by default. The shader sees lp.w = q =
			// 4.5/r², so x = d²·q/(4.5·w²) = (d/(w·r))². With w = 2 and d = r, x = 0.25 and the
			// window is (1 - 0.0625)² ≈ 0.88. At d = 2r it reaches 0.
			RenderingServer.GlobalShaderParameterAdd(MixParam, RenderingServer.GlobalShaderParameterType.Vec4, new Vector4(2f, 0f, 0f, 0f));
		}

		/// <summary>Registers a lamp.</summary>
		public static void Add(SceneLight light)
		{
			// The Contains check stops a lamp being registered twice. Both Add and Remove scan the
			// whole list.
			if (!Lights.Contains(light))
				Lights.Add(light);
		}

		/// <summary>Unregisters a lamp; an effect lamp loses its particle colour.</summary>
		public static void Remove(SceneLight light)
		{
			Lights.Remove(light);
			// Clearing the colour makes both Collect and DescribeLitEffects treat the lamp as
			// unlit from now on.
			if (light.EffectLight)
				light.ParticleColour = Vector3.Zero;
		}

		/// <summary>
		/// Picks the lamps the particles take this frame: the lit ones (effect lamps while effects are on), up to eight,
		/// nearest the camera (its place in the game's space) first, written into the row vectors as 1-based table rows.
		/// </summary>
		public static void Update(Vector3 camera)
		{
			int n = 0;
			int effectsLit = 0;
			foreach (var light in Lights)
			{
				if (light.EffectLight && light.ParticleColour != Vector3.Zero)
					effectsLit++;
				if (Enabled && (!light.EffectLight || EffectsEnabled))
					Collect(light, ref n);
			}
			EffectsLit = effectsLit;
			var order = new int[n];
			var distances = new float[n];
			for (int i = 0; i < n; i++)
			{
				order[i] = i;
				distances[i] = Vector3.DistanceSquared(Positions[i], camera);
			}
			Array.Sort(distances, order);
			Shown = Math.Min(n, Written.Length);
			int effects = 0;
			bool changed = false;
			for (int slot = 0; slot < Written.Length; slot++)
			{
				float code = slot < Shown ? Rows[order[slot]] + 1 : 0f;
				if (slot < Shown && Effect[order[slot]])
					effects++;
				changed |= Written[slot] != code;
				Written[slot] = code;
			}
			EffectsShown = effects;
			if (!changed)
				return;
			EnsureGlobals();
			RenderingServer.GlobalShaderParameterSet(RowsParams[0], new Vector4(Written[0], Written[1], Written[2], Written[3]));
			RenderingServer.GlobalShaderParameterSet(RowsParams[1], new Vector4(Written[4], Written[5], Written[6], Written[7]));
		}

		/// <summary>Adds a lit lamp's row, position and kind to the lists.</summary>
		private static void Collect(SceneLight light, ref int n)
		{
			// At most 64 lamps are gathered, and any further lamps are dropped. A lamp with a zero
			// particle colour counts as unlit and is skipped.
			if (n == Rows.Length || light.ParticleColour == Vector3.Zero)
				return;
			var row = LightTable.RowOf(light);
			// A negative row means the lamp has no entry in the light table, so it cannot be
			// looked up by the shader.
			if (row < 0)
				return;
			Rows[n] = row;
			Positions[n] = light.Position;
			Effect[n] = light.EffectLight;
			// n is shared by reference across calls, so it ends as the number of lamps collected.
			n++;
		}
	}
}
