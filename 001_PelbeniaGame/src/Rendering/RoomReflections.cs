/*
 * Publishes one on/off setting's scale as a global float shader parameter: 0.25 while on, 1 while
 * off.
 */
namespace Pelbenia.Game.Rendering;

using System.Numerics;
using Godot;

public static class RoomReflections
{
	public const float LightmappedEnvScale = 0.25f;

	public static readonly StringName ScaleParam = "pelbenia_lightmapped_env_scale";

	public static bool Pelbenia { get; private set; } = true;

	public static float Scale => Pelbenia ? LightmappedEnvScale : 1f;

	private static bool _globalAdded;

	public static void EnsureGlobals()
	{
		if (_globalAdded)
			return;

		// The flag is set before the add, so later calls skip it; the add uses the scale in force
		// at that moment.
		_globalAdded = true;
		RenderingServer.GlobalShaderParameterAdd(ScaleParam, RenderingServer.GlobalShaderParameterType.Float,
			Variant.From(Scale));
	}

	public static void Set(bool pelbenia)
	{
		Pelbenia = pelbenia;
		EnsureGlobals();
		RenderingServer.GlobalShaderParameterSet(ScaleParam, Variant.From(Scale));
	}
}
