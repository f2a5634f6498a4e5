/*
 * Sealed record of report metadata: text fields, a packaged flag, a creation timestamp and several
 * string lists. Every property uses an init accessor, so values are fixed once built, and
 * with-expressions produce altered copies.
 */
using System.Collections.Immutable;

namespace Pelbenia.Core.Reports;

public sealed record ReportInfo
{
    /// <summary>
    /// String properties start as empty rather than null, so unset fields read as "".
    /// </summary>
    public string PelbeniaVersion { get; init; } = "";
    public string Channel { get; init; } = "";
    public bool Packaged { get; init; }

    public string Game { get; init; } = "";
    public string ReleaseId { get; init; } = "";
    public string Os { get; init; } = "";
    public string Arch { get; init; } = "";
    public string Module { get; init; } = "";
    public string Interface { get; init; } = "";

    public DateTimeOffset Created { get; init; }
    public string Note { get; init; } = "";

    /// <summary>
    /// Unset lists default to empty collections, so enumerating them yields nothing instead of
    /// throwing.
    /// </summary>
    public IReadOnlyList<string> Mods { get; init; } = [];
    public IReadOnlyList<string> Features { get; init; } = [];
    public IReadOnlyList<string> BlockedFixes { get; init; } = [];
    public IReadOnlyList<string> ModRequires { get; init; } = [];
    public IReadOnlyList<string> ModsLeftOut { get; init; } = [];
    public IReadOnlyList<string> SaveMods { get; init; } = [];

    public string GameFolder { get; init; } = "";
    public string SaveGameFolder { get; init; } = "";
}
