namespace Pelbenia.Core.Mods.TslPatcher;

using System;
using System.Collections.Generic;

using Pelbenia.Core.Formats.Tlk;

/// <summary>
/// What to apply and how: the source folder, the earlier mods' string appends, and the call a long run makes as it goes.
/// </summary>
/// <param name="Source">The folder the mod came in: <c>changes.ini</c>, its <c>append.tlk</c>, and whatever it ships alongside.</param>
/// <param name="EarlierOverlays">The earlier mods' string-reference appends.</param>
public sealed record TslPatchOptions(string Source = "", IReadOnlyList<TlkOverlay>? EarlierOverlays = null)
{
    /// <summary>
    /// What the install already is, beyond its stock files; empty when the caller does not know.
    /// </summary>
    public string InstallFingerprint { get; init; } = "";

    /// <summary>The mods already applied to this install, in order.</summary>
    public IReadOnlyList<TslBasisMod> EarlierMods { get; init; } = System.Array.Empty<TslBasisMod>();

    /// <summary>What was recorded about the source; empty when not known.</summary>
    public string SourceHash { get; init; } = "";

    /// <summary>The call a long run makes as it goes, by step name. Null when nothing listens.</summary>
    public Action<string>? OnStep { get; init; }

    /// <summary>How a game table keeps the rows another mod gave the same one.</summary>
    public TslTableMerge TableMerge { get; init; }

    /// <summary>The scripting namespace to use.</summary>
    public string Namespace { get; init; }
}
