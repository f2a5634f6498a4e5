using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Formats.Mdl;

/**
 * A lightsaber blade found in a model: the mesh node it was read from, the
 * other planes drawn in the same place, and the measurements of the blade
 * along its axis, its radius, its caps and its texture coordinates.
 */
public sealed record SaberBlade(
    MdlNode Reference, IReadOnlyList<MdlNode> Planes,
    Vector3 Base, Vector3 Tip,
    float Radius, float BaseRadius, float TipRadius,
    float BaseCap, float TipCap,
    float EdgeBase, float EdgeTip,
    float CentreU, float EdgeU, float EdgeU2,
    Vector4 CentreV, Vector4 EdgeV);
