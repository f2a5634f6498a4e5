using System;
using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// One frame of the focus model's ground shadow light: the source, the
/// strength it is drawn at and the disc it lights at the focus height.
/// </summary>
public readonly record struct ShadowFrame(SceneLight Light, float Strength, float Range, Vector3 DiscCenter, float DiscRadius)
{
	/// <summary>The range past which the disc is centred on the focus at this radius.</summary>
	public const float DiscCap = 50;

	/// <summary>The alpha a weight draws at: half the weight, quantized to 8 bits.</summary>
	public static float Alpha(float weight) => (int)(weight * 0.5f * 255) / 255f;

	/// <summary>Centre and radius of the source's sphere cut at the focus height, capped.</summary>
	public static (Vector3 Center, float Radius) Disc(Vector3 light, float range, Vector3 focus)
	{
		// Large ranges would light nearly the whole ground, so the disc is recentred on the focus
		// with a fixed radius.
		if (range > DiscCap) return (focus, DiscCap);
		// The disc is the sphere section at the focus plane: radius sqrt(range^2 - drop^2). Range
		// 10 and drop 6 give radius 8.
		var drop = light.Z - focus.Z;
		return (new(light.X, light.Y, focus.Z), MathF.Sqrt(MathF.Max(0, range * range - drop * drop)));
	}

	/// <summary>How bright a ground point is: one at the centre, zero at and past the fade edge.</summary>
	public float Falloff(Vector3 point)
	{
		float distance = Vector2.Distance(new(point.X, point.Y), new(DiscCenter.X, DiscCenter.Y));
		// Linear falloff, reaching zero at DiscRadius; Frame only builds a ShadowFrame when the
		// radius is positive.
		return MathF.Max(0, 1 - distance / DiscRadius);
	}

	/// <summary>Multiplicative darkening of a rim colour under a receiver's shadow sample.</summary>
	public float Darkening(Vector3 point, float shadow) => 1 - Strength * Falloff(point) * Math.Clamp(shadow, 0, 1);
}

/// <summary>The observable state of the model's focus shadow light.</summary>
public sealed class ShadowLightState
{
	/// <summary>Strength lost (or won) per second; a full fade takes a third of a second.</summary>
	public const float FadeRate = 3;

	/// <summary>The least height above the focus a source must stand at to cast a frame.</summary>
	public const float MinHeight = 1.75f;

	/// <summary>The held source, or null when the slot is empty.</summary>
	public SceneLight? Light { get; private set; }

	/// <summary>How strongly the source counts (1 fully on, 0 just handed over).</summary>
	public float Weight { get; private set; }

	/// <summary>
	/// Fades one step: while the held source stays first its weight grows
	/// toward one; a different first source fades the held one out and, once
	/// its weight reaches zero, takes its place at zero weight.
	/// </summary>
	public void Update(SceneLight first, float dt)
	{
		var delta = FadeRate * dt;
		if (Light is null)
		{
			if (first is null) return;
			Light = first;
			// A source arriving in an empty slot starts at one step's weight rather than zero.
			Weight = MathF.Min(1, delta);
		}
		else if (ReferenceEquals(first, Light)) Weight = MathF.Min(1, Weight + delta);
		else
		{
			Weight = MathF.Max(0, Weight - delta);
			// A handed-over source starts at zero weight and then grows on later steps; Frame
			// draws nothing while the weight is zero.
			if (Weight <= 0) { Light = first; Weight = 0; }
		}
	}

	/// <summary>Empties the slot.</summary>
	public void Clear() { Light = null; Weight = 0; }

	/// <summary>The frame to draw for the focus point, or null to draw none.</summary>
	public ShadowFrame? Frame(Vector3 focus)
	{
		var light = Light;
		if (light is null || Weight <= 0) return null;
		var range = light.ShadowRange;
		// A source with no shadow range, or one not standing above the focus by MinHeight, draws
		// nothing.
		if (range <= 0 || light.Position.Z <= focus.Z + MinHeight) return null;
		var (center, radius) = ShadowFrame.Disc(light.Position, range, focus);
		// A sphere that never reaches the focus height gives radius zero.
		if (radius <= 0) return null;
		return new ShadowFrame(light, ShadowFrame.Alpha(Weight), range, center, radius);
	}
}
