using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>Light query: one point with the light's colour, radius and multiplier, and whether only the ambient part is wanted.</summary>
public readonly record struct BakedLightQuery(Vector3 Position, Vector3 Color, float Radius, float Multiplier = 1f, bool AmbientOnly = false);

/// <summary>Shading surface sample: <see cref="Point"/> and <see cref="Normal"/>, eye <see cref="Distance"/>, the <see cref="Lightmap"/> colour, the additive colour <see cref="Adds"/> and the received light <see cref="Visible"/>.</summary>
public readonly record struct SurfacePoint(Vector3 Point, Vector3 Normal, float Distance, Vector3 Lightmap, Vector3 Adds, float Visible);
