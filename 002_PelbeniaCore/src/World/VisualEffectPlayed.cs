using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// A visual effect being played: the row being played, the target, the position, whether it persists,
/// and for beams, the source object and node.
/// </summary>
public sealed record VisualEffectPlayed(
    long EffectId,
    int Row,
    GameObject? Target,
    Vector3 Position,
    bool Persistent,
    GameObject? BeamSource = null,
    int BeamNode = 0,
    bool Miss = false,
    string? Node = null,
    bool Point = false,
    GameObject? Object0 = null,
    GameObject? Object1 = null);
