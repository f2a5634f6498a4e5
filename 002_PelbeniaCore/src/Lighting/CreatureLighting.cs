using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>Lighting of creatures by scene lights: light classes, attenuated light terms and luma-based colour scaling.</summary>
public static class CreatureLighting
{
	/// <summary>
	/// These constants take no part in the methods shown here.
	/// </summary>
	public const float StaticLightShare = 0.25f;
	public const float BandLow = 0.9f;
	public const float VertexFloor = 1f;
	public const float BandHigh = 1.25f;
	public const float XboxFactor = 1f;
	public const float HueShare = 0.5f;
	public const float IsotropicDiffuse = 0.25f;

	/// <summary>How a scene light contributes: Baked static lights, Live static lights of dynamic type 1, and Effect lights, which are not static.</summary>
	public enum LightClass { Baked, Effect, Live }

	/// <summary>A light as the creature lighting takes it.</summary>
	public readonly record struct Light(Vector3 Position, float Radius, Vector3 Colour, bool AmbientOnly, LightClass Class, float Shadow = 1f);

	/// <summary>The parts of one creature lighting evaluation and its lit colour.</summary>
	public readonly record struct Result(Vector3 Baked, Vector3 StaticLights, Vector3 EffectLights, Vector3 Reference, float Ratio, float Scale, Vector3 Lit);

	/// <summary>ITU-R BT.601 luma weights.</summary>
	public static readonly Vector3 Luma = new(0.299f, 0.587f, 0.114f);

	public static float Y(Vector3 c) => Vector3.Dot(c, Luma);

	/// <summary>Moves the colour toward its own <see cref="Y"/> grey by <paramref name="amount"/>.</summary>
	public static Vector3 Desaturate(Vector3 c, float amount) => Vector3.Lerp(c, new(Y(c)), amount);

	/// <summary>The factor that brings the ratio <paramref name="yStatic"/>/<paramref name="yRef"/> into <paramref name="lo"/>..<paramref name="hi"/>, or 1 when either luma is near zero.</summary>
	public static float BandScale(float yStatic, float yRef, float lo = 0.9f, float hi = 1.25f)
	{
		// Near-black lighting on either side would make the ratio blow up or vanish, so no scaling
		// is applied.
		if (yRef <= 1e-4f || yStatic <= 1e-4f)
		{
			return 1f;
		}

		float s = yStatic / yRef;

		// The result multiplies the static colour so that the ratio lands inside the band. For
		// example, a ratio of 2 gives 1.25/2 = 0.625, and a ratio inside the band gives 1.
		return Math.Clamp(s, lo, hi) / s;
	}

	/// <summary>
	/// Only static lights can be Live; every non-static light is an Effect regardless of its
	/// dynamic type.
	/// </summary>
	public static LightClass ClassOf(SceneLight light) => light.Static
		? (light.DynamicType == 1 ? LightClass.Live : LightClass.Baked)
		: LightClass.Effect;

	/// <summary>One light's term at a point: attenuated by <c>1/(1+k*d^2)</c> with k from <see cref="SceneLight.QuadraticFactor"/>; ambient-only lights scale <paramref name="ka"/>, others <paramref name="kd"/> by the clamped cosine to the normal, zero at the light's own centre.</summary>
	public static Vector3 Term(in Light light, Vector3 point, Vector3 normal, Vector3 ka, Vector3 kd)
	{
		Vector3 l = light.Position - point;
		float d2 = l.LengthSquared();

		// Attenuation is 1 at the light and falls smoothly with distance, without the hard cutoff
		// of the radius.
		float attn = 1f / (1f + SceneLight.QuadraticFactor(light.Radius) * d2);

		if (light.AmbientOnly)
		{
			return attn * light.Colour * ka;
		}

		// Dividing by the length normalizes l; at zero distance the direction is undefined, so the
		// diffuse is 0.
		float n = d2 > 1e-8f ? MathF.Max(Vector3.Dot(normal, l / MathF.Sqrt(d2)), 0f) : 0f;

		return attn * light.Colour * kd * n;
	}

	/// <summary>
	/// One creature vertex lit as the surface shader lights it (CreatureFieldShading): the held lights' terms, effect
	/// lights apart; with the light field, the field's light (<paramref name="fieldNormal"/>, <paramref name="fieldMean"/>,
	/// desaturated by <paramref name="hue"/>) plus the static lights' share, scaled so its luma ratio to
	/// <paramref name="reference"/> times the original's light stays in <paramref name="low"/>..<paramref name="high"/>, never
	/// below <see cref="VertexFloor"/> times the original's light, and blended toward the original's rule by
	/// <paramref name="blend"/>; without the field, the original's rule: the ambient plus the lights.
	/// </summary>
	public static Result Evaluate(Vector3 point, Vector3 normal, bool field, Vector3 fieldNormal, Vector3 fieldMean,
		Vector3 ambient, Vector3 ka, Vector3 kd, IReadOnlyList<Light> lights,
		float share, float low, float high, float hue, float reference, float blend)
	{
		Vector3 st = Vector3.Zero, iso = Vector3.Zero, sh = Vector3.Zero, sharedIso = Vector3.Zero, fx = Vector3.Zero;
		foreach (var light in lights)
		{
			Vector3 t = light.Shadow * Term(light, point, normal, ka, kd);
			if (light.Class == LightClass.Effect)
			{
				fx += t;
				continue;
			}
			Vector3 i = light.Shadow * IsotropicTerm(light, point, ka, kd);
			float s = light.Class == LightClass.Live ? 1f : share;
			st += t;
			iso += i;
			sh += s * t;
			sharedIso += s * i;
		}
		Vector3 amb = ambient * ka;
		Vector3 original = amb + st;
		Vector3 refLight = reference * (amb + iso);
		if (!field || blend >= 1f)
		{
			return new Result(Vector3.Zero, st, fx, refLight, 1f, 1f, original + fx);
		}
		Vector3 fn = Desaturate(fieldNormal, hue), fm = Desaturate(fieldMean, hue);
		Vector3 baked = Vector3.Max(fm * ka + (fn - fm) * kd, Vector3.Zero);
		Vector3 cl = baked + sh;
		float ys = Y(fm * ka + sharedIso);
		float yr = reference * Y(amb + iso);
		float ratio = 1f, scale = 1f;
		Vector3 lit;
		if (yr <= 1e-4f)
			lit = cl;
		else if (ys <= 1e-4f)
			lit = MathF.Max(low, VertexFloor) * reference * original;
		else
		{
			ratio = ys / yr;
			scale = Math.Clamp(ratio, low, high) / ratio;
			lit = cl * scale;
			// The per-vertex floor: the shortfall below VertexFloor times the original's light is filled in the
			// original's hue.
			Vector3 rf = reference * original;
			float yr0 = Y(rf), yv = Y(lit), yf = VertexFloor * yr0;
			if (yv < yf && yr0 > 1e-6f)
				lit += rf * ((yf - yv) / yr0);
		}
		return new Result(baked, st, fx, refLight, ratio, scale, Vector3.Lerp(lit, original, blend) + fx);
	}

	/// <summary>The same attenuation without the normal: ambient-only lights scale <paramref name="ka"/>, others a quarter of <paramref name="kd"/>.</summary>
	public static Vector3 IsotropicTerm(in Light light, Vector3 point, Vector3 ka, Vector3 kd)
	{
		float d2 = (light.Position - point).LengthSquared();

		float attn = 1f / (1f + SceneLight.QuadraticFactor(light.Radius) * d2);

		// A quarter matches IsotropicDiffuse and stands in for the average cosine over directions.
		return attn * light.Colour * (light.AmbientOnly ? ka : kd * 0.25f);
	}
}
