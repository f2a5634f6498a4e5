namespace Pelbenia.Core.Updates;

/// <summary>
/// A version as SemVer 2.0 writes it: MAJOR.MINOR.PATCH with an optional pre-release after "-",
/// e.g. "0.3.0" or "0.3.0-rc.2". Build metadata ("+...") is no part of it; strip it first with
/// <see cref="StripMetadata"/>. Versions compare by SemVer precedence.
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    private SemanticVersion(int major, int minor, int patch, IReadOnlyList<string> preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    /// <summary>The dot-separated pre-release identifiers; empty for a release.</summary>
    public IReadOnlyList<string> PreRelease { get; }

    /// <summary>The text before the first "+": "0.3.0+1f3d90a" gives "0.3.0".</summary>
    public static string StripMetadata(string version)
    {
        int plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }

    public static SemanticVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' isn't a version as SemVer (1.2.0).");

    /// <summary>
    /// Numbers carry no leading zero ("01" is refused), and every identifier is made of ASCII
    /// letters, digits and '-'.
    /// </summary>
    public static bool TryParse(string? text, out SemanticVersion version)
    {
        version = null!;
        if (string.IsNullOrEmpty(text))
            return false;
        int dash = text.IndexOf('-');
        string core = dash < 0 ? text : text[..dash];
        string[] numbers = core.Split('.');
        if (numbers.Length != 3 || !TryNumber(numbers[0], out int major) || !TryNumber(numbers[1], out int minor)
            || !TryNumber(numbers[2], out int patch))
            return false;
        string[] preRelease = dash < 0 ? [] : text[(dash + 1)..].Split('.');
        foreach (string identifier in preRelease)
        {
            if (identifier.Length == 0 || !identifier.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
                || (identifier.All(char.IsAsciiDigit) && identifier.Length > 1 && identifier[0] == '0'))
                return false;
        }
        version = new SemanticVersion(major, minor, patch, preRelease);
        return true;
    }

    private static bool TryNumber(string text, out int value)
    {
        value = 0;
        return text.Length > 0 && text.All(char.IsAsciiDigit) && (text.Length == 1 || text[0] != '0')
            && int.TryParse(text, out value);
    }

    /// <summary>
    /// A pre-release comes before its release; identifiers compare one by one, numbers as numbers
    /// and below any text, text ordinally; when one list is the start of the other, the shorter
    /// comes first.
    /// </summary>
    public int CompareTo(SemanticVersion? other)
    {
        if (other is null)
            return 1;
        int order = Major.CompareTo(other.Major);
        if (order == 0) order = Minor.CompareTo(other.Minor);
        if (order == 0) order = Patch.CompareTo(other.Patch);
        if (order != 0)
            return order;
        if (PreRelease.Count == 0 || other.PreRelease.Count == 0)
            return other.PreRelease.Count.CompareTo(PreRelease.Count);
        for (int i = 0; i < Math.Min(PreRelease.Count, other.PreRelease.Count); i++)
        {
            string a = PreRelease[i], b = other.PreRelease[i];
            bool aNumber = a.All(char.IsAsciiDigit), bNumber = b.All(char.IsAsciiDigit);
            order = aNumber && bNumber ? (a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b))
                : aNumber ? -1
                : bNumber ? 1
                : string.CompareOrdinal(a, b);
            if (order != 0)
                return Math.Sign(order);
        }
        return PreRelease.Count.CompareTo(other.PreRelease.Count);
    }

    public bool Equals(SemanticVersion? other) => CompareTo(other) == 0;

    public override bool Equals(object? obj) => obj is SemanticVersion other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, string.Join('.', PreRelease));

    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}" + (PreRelease.Count == 0 ? "" : "-" + string.Join('.', PreRelease));

    public static bool operator <(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) >= 0;
}
