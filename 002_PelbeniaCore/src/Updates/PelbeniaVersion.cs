using System.Reflection;

namespace Pelbenia.Core.Updates;

/// <summary>The running build's own version identity.</summary>
public static class PelbeniaVersion
{
    /// <summary>
    /// All version data is read from the assembly holding this class, not the entry assembly.
    /// </summary>
    static readonly Assembly Self = typeof(PelbeniaVersion).Assembly;

    /// <summary>The short commit: the token after "+" in InformationalVersion, capped at 12
    /// chars; empty when there is none.</summary>
    static string ShortCommit(string full)
    {
        // Everything after the first "+" counts as the commit, including any later "+" characters.
        int plus = full.IndexOf('+');
        if (plus < 0) return "";
        string commit = full[(plus + 1)..];
        // With "1f3d90a2c4b5e6" after the "+", this gives "1f3d90a2c4b5".
        return commit.Length > 12 ? commit[..12] : commit;
    }

    /// <summary>The full stamp (e.g. "0.3.0+1f3d90a2c4b5").
    /// Prefers InformationalVersion; falls back to the
    /// plain assembly version.</summary>
    public static string Full { get; } = Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Self.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The release this build belongs to (metadata stripped).</summary>
    public static string Current { get; } = SemanticVersion.StripMetadata(Full);

    /// <summary>The 12-char commit this build was packed from, or "" when the
    /// version carries none.</summary>
    public static string Commit { get; } = ShortCommit(Full);

    /// <summary>True when the assembly metadata has PelbeniaPackaged=true.</summary>
    public static bool IsPackaged { get; } =
        string.Equals(Metadata("PelbeniaPackaged"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>One-line identity: "Pelbenia 0.3.0 (1f3d90a2c4b5)", with
    /// " dev build" appended when the build isn't packaged.</summary>
    public static string Banner =>
        "Pelbenia " + Current + (Commit.Length > 0 ? $" ({Commit})" : "") + (IsPackaged ? "" : " dev build");

    /// <summary>
    /// Keys compare case-sensitively, and the first attribute with the key wins over any
    /// duplicates.
    /// </summary>
    internal static string? Metadata(string key) =>
        Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
