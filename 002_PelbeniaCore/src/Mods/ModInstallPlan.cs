using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods;

/// <summary>
/// GameFiles and LeftOut are counts. Replaces is null when no installed entry is replaced.
/// </summary>
public sealed record ModInstallPlan(string Staging, string Content, Mod Mod, int GameFiles, int LeftOut, ModEntry? Replaces)
{
    /// <summary>What the folder has at its top level.</summary>
    public IReadOnlyList<string> TopLevel { get; init; } = Array.Empty<string>();

    /// <summary>The mod is a TSLPatcher install.</summary>
    public bool IsTslPatcher { get; init; }

    /// <summary>What the mod asks for that this install cannot give.</summary>
    public IReadOnlyList<string> Skipped { get; init; } = Array.Empty<string>();
}
