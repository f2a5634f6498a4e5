using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>An emitter's coordinate system: where it sits and the three directions a particle can be
/// launched along.</summary>
public readonly record struct EmitterAxes(
    Vector3 Origin,
    Vector3 X,
    Vector3 Y,
    Vector3 Z)
{
    /// <summary>
    /// The world origin with unit axes, used as the world-Z billboard basis.
    /// </summary>
    public static readonly EmitterAxes Identity = new(
        Vector3.Zero,
        Vector3.UnitX,
        Vector3.UnitY,
        Vector3.UnitZ);
}
