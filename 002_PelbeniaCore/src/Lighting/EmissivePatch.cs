using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>An emissive surface patch: its centre, normal and area.</summary>
	public readonly record struct EmissivePatch(Vector3 Centre, Vector3 Normal, float Area);
