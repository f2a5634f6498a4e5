using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>One triangle for lightmap sampling: A/B/C are the positions, UvA/UvB/UvC the lightmap UVs, Map/Room which lightmap and which zone table it belongs to. Geometry only, no colours.</summary>
public readonly record struct LitTriangle(Vector3 A, Vector3 B, Vector3 C, Vector2 UvA, Vector2 UvB, Vector2 UvC, int Map, int Room);
