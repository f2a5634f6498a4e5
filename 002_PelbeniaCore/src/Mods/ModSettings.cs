namespace Pelbenia.Core.Mods;

// The game's ModSettings.json (docs/research/mod-loading.md), an object of per-game lists.

/// <summary>The parsed ModSettings.json (docs/research/mod-loading.md): the game's lists and the
/// choices the mods window fills in.</summary>
public sealed record ModSettings
{
    /// <summary>The game's PelbeniaMods entry: the mod ids it holds (presence in this list is what
    /// turns a mod's files into live content).</summary>
    public IReadOnlyList<string> PelbeniaMods { get; init; } = Array.Empty<string>();

    /// <summary>The mod ids in load order.</summary>
    public IReadOnlyList<string> LoadOrder { get; init; } = Array.Empty<string>();

    /// <summary>The mod ids offered to the user.</summary>
    public IReadOnlyList<string> Offered { get; init; } = Array.Empty<string>();

    /// <summary>A setting's submods chosen on the mods window, keyed by the setting's id and using
    /// that setting's own Ids.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Submods { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>The ids of the settings that allow more than one of their submods at once.</summary>
    public IReadOnlyList<string> MultipleOptions { get; init; } = Array.Empty<string>();
}
