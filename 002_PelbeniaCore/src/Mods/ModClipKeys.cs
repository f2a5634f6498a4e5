using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods;

/// <summary>one explicit per-frame override inside a <see cref="ModClipKeys"/> (ModActions.ts
/// <c>key</c>) — where each modified key lands and what it says.</summary>
public sealed record ModClipKeys(
    ResourceId File, string Clip, string Node, MdlControllerType Controller,
    float? ReplaceAfter, IReadOnlyList<float[]> Keys)
{
    /// <summary>the column count the destination key's controller has — 3 for a position
    /// controller, 4 for a quaternion orientation.</summary>
    public int Columns =>
        Controller == MdlControllerType.Orientation ? 4 : 3;
}
