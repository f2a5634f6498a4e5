using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Emitter particle parameters: the spawn geometry and grid plus the
/// particle chunk name.
/// </summary>
public sealed class MdlEmitter
{
    /// <summary>
    /// The emitter spawn and blast settings follow as read; units are not fixed here.
    /// </summary>
    public required float DeadSpace { get; init; }

    public required float BlastRadius { get; init; }

    public required float BlastLength { get; init; }

    public int BranchCount { get; init; }

    public float ControlPointSmoothing { get; init; }

    /// <summary>The particle grid columns.</summary>
    public required int XGrid { get; init; }

    /// <summary>The particle grid rows.</summary>
    public required int YGrid { get; init; }

    /// <summary>
    /// Update, Render and Blend are kept as the names that were read.
    /// </summary>
    public required int SpawnType { get; init; }

    public required string Update { get; init; }

    public required string Render { get; init; }

    public required string Blend { get; init; }

    /// <summary>The particle texture.</summary>
    public required string Texture { get; init; }

    /// <summary>The render chunk name.</summary>
    public string ChunkName { get; init; } = "";

    public required bool TwoSided { get; init; }

    public required bool Loop { get; init; }

    public required int RenderOrder { get; init; }

    /// <summary>Whether each particle crossfades its grid frames.</summary>
    public required bool FrameBlending { get; init; }

    /// <summary>The emitter's flags.</summary>
    public required uint Flags { get; init; }
}
