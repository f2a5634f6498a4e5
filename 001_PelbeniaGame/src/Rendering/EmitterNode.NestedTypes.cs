/*
 * Holds small nested data types for the emitter: a deconstructor that unpacks LifeCurves into nine
 * size, alpha, color and percent values, immutable spawn and streak parameter records, and a
 * mutable Bolt point buffer that grows on demand.
 */
using System;
using System.Linq;
using Godot;

namespace Pelbenia.Game.Rendering
{
	public partial class EmitterNode : MultiMeshInstance3D
	{
		private readonly partial record struct LifeCurves
		{
			/// <summary>
			/// Out parameters follow the listed order, so positional deconstruction must match it:
			/// three Godot vectors, then three numerics colors, then three percents.
			/// </summary>
			public void Deconstruct(out Godot.Vector3 Sizes, out Godot.Vector3 SizesY, out Godot.Vector3 Alphas, out System.Numerics.Vector3 ColorStart, out System.Numerics.Vector3 ColorMid, out System.Numerics.Vector3 ColorEnd, out float PercentStart, out float PercentMid, out float PercentEnd)
			{
				Sizes = this.Sizes;
				SizesY = this.SizesY;
				Alphas = this.Alphas;
				ColorStart = this.ColorStart;
				ColorMid = this.ColorMid;
				ColorEnd = this.ColorEnd;
				PercentStart = this.PercentStart;
				PercentMid = this.PercentMid;
				PercentEnd = this.PercentEnd;
			}
		}

		private readonly record struct SpawnSettings(float XSize, float YSize, float Spread, float Velocity, float RandomVelocity, float Life, float FrameStart, float FrameEnd, System.Numerics.Vector3 Camera);

		private readonly record struct StreakView(Godot.Transform3D Inverse, Godot.Vector3 Right, Godot.Vector3 Up, float Scale);

		private sealed class Bolt
		{
			public int Count;
			public bool Active;
			public Godot.Vector3[] Points = new Godot.Vector3[16];
			public float SizeFactor = 1f;

			public void Ensure(int count)
			{
				if (Points.Length < count)
				{
					// Grows to whichever is larger, the request or double the current length; for
					// example 16 slots with count 20 gives 32, and count 40 gives 40. The new
					// array starts empty, with no earlier points copied over.
					Points = new Godot.Vector3[Math.Max(count, Points.Length * 2)];
				}
			}
		}
	}
}
