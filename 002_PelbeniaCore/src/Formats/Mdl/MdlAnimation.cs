using System.Collections.Generic;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// One animation of a model: a named clip, its length and blend time, its
/// animation root, the event track, and a node tree that mirrors the
/// model's own.
/// </summary>
public sealed class MdlAnimation
{
    /// <summary>The clip name.</summary>
    public required string Name { get; init; }

    /// <summary>In seconds.</summary>
    public required float Length { get; init; }

    /// <summary>The blend into the next clip.</summary>
    public required float TransitionTime { get; init; }

    /// <summary>
    /// The name of the node the clip is rooted at.
    /// </summary>
    public required string AnimationRoot { get; init; }

    /// <summary>The clip's events, with their times.</summary>
    public required IReadOnlyList<(float Time, string Name)> Events { get; init; }

    /// <summary>The root of the clip's node tree.</summary>
    public required MdlNode Root { get; init; }
}
