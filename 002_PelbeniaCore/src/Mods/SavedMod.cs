using System;
using System.Linq;

namespace Pelbenia.Core.Mods;

/// <summary>
/// One saved mod: the deterministic identity written in a save.
/// Privacy-bounded by construction - only Id, Version, and the
/// selected submod ids are ever produced here.
/// </summary>
public sealed record SavedMod(string Id, string Version, string? Submods = null) {
    /// <summary>
    /// Null marks a mod with no submods at all; a mod whose submods are all switched off gets an
    /// empty string, so the two cases stay distinct.
    /// </summary>
    public static SavedMod Of(Mod mod)
        => new(mod.Id, mod.Version,
            mod.Submods.Count == 0 ? null
                : string.Join(",", mod.ActiveSubmods.Select(s => s.Id)));

    /// <summary>
    /// "1.6.0 [adaptive-enemies, thunder-island]" - missing submods show
    /// as an empty bracket rather than a half-written state.
    /// </summary>
    public string State => Submods is null ? Version
        : $"{Version} [{string.Join(", ", Submods.Split(',', StringSplitOptions.RemoveEmptyEntries))}]"
            .TrimStart();

    /// <summary>
    /// The trim drops the trailing space when State is empty.
    /// </summary>
    public override string ToString() => $"{Id} {State}".TrimEnd();
}
