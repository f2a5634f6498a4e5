using System;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// How a mesh part is drawn: its blend, its alpha test if any, whether it
/// writes depth, and whether its alpha comes from the texture.
/// </summary>
public readonly record struct MeshRenderState(MeshBlendMode Blend, float? AlphaTest, bool DepthWrite, bool AlphaFromTexture);
