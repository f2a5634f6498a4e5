using System.Numerics;

namespace Pelbenia.Core.Scene;

/// <summary>
/// The mark's surface patch: positions in the mark's local frame — x (u) and y (v) as fractions
/// of the sheet's width and height, -0.5..0.5 each way — with z the height along the plane's
/// normal plus the lift.
/// </summary>
public sealed record GroundMarkMesh(Vector3[] Vertices, int[] Indices);
