using System.Numerics;

using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Lighting;


/// <summary>Scrolling texture coordinates on meshes that animate their uvs.</summary>
public static class UvAnimation
{
	public const double StepsPerSecond = 30d;

	public static bool Scrolls(MdlMesh mesh) => mesh.AnimateUv && mesh.UvDirection != Vector2.Zero;

	/// <summary>The uv offset after <paramref name="steps" /> steps, wrapped into [0, 1) on each axis.</summary>
	public static Vector2 Offset(Vector2 direction, float jitter, float jitterSpeed, double steps)
		=> new(Axis(direction.X, jitter, jitterSpeed, steps), Axis(direction.Y, jitter, jitterSpeed, steps));

	private static float Axis(float direction, float jitter, float jitterSpeed, double steps)
	{
		double offset = direction * steps;
		// a still jitter shifts the scroll back by half of itself.
		if (direction != 0f && jitterSpeed == 0f && (int)(jitter * 1000f) != 0)
		{
			offset -= Math.Sign(direction) * jitter / 2d;
		}
		// Subtracting the floor wraps negatives too: -0.25 becomes 0.75.
		return (float)(offset - Math.Floor(offset));
	}
}
