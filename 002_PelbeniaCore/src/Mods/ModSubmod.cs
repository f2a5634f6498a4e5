/*
 * Holds the description of one selectable part of a mod, with its dependencies and file lists;
 * optional members default to empty lists or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Mods;

public sealed record ModSubmod(
    string Id,
    string Title,
    string Description,
    ModSaveLevel SaveLevel,
    IReadOnlyList<string> Needs,
    IReadOnlyList<string> Features,
    IReadOnlyList<ModRequirement> Requires)
{
    public bool DefaultOn { get; init; } = true;   // Whether a fresh install applies this submod.
    public string? TslNamespace { get; init; }
    public IReadOnlyList<string> RequiredFiles { get; init; } = Array.Empty<string>();
    public string? RequiredMessage { get; init; }
    public string? BundledTlk { get; init; }

    public IReadOnlyList<string> InstalledFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ReplacedFiles { get; init; } = Array.Empty<string>();

    /// IDs this submod was known by before a rename.
    public IReadOnlyList<string> Formerly { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Matching is ordinal and case-sensitive against Id and every former ID, so a lookup for "Foo"
    /// misses a submod whose Id is "foo".
    /// </summary>
    public bool Answers(string id) =>
        Id == id || Formerly.Contains(id, StringComparer.Ordinal);
}
