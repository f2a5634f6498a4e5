using System.Globalization;

namespace Pelbenia.Core.Automation;

/// <summary>
/// A control named by its place in a form's tree: <c>ui/NAME</c>, <c>ui/SCOPE/.../NAME</c>. After the
/// name, an optional <c>:PART[:N]</c> per part, and a trailing <c>#K</c>: the 0-based occurrence among
/// the shown matches. Without <c>#K</c> the first match is meant. The scopes match NAME's ancestors as a
/// subsequence, in order. An empty name between <c>/</c>s is an error.
/// </summary>
public sealed record UiControlName(IReadOnlyList<string> Scopes, string Name,
    IReadOnlyList<(string Part, int Instance)> Parts, int? Index)
{
    /// <summary>
    /// Parse, ToString and the error texts all start with this; Is compares it ignoring case.
    /// </summary>
    public const string Prefix = "ui/";
    public const string Usage = "ui/[SCOPE/...]NAME[:PART[:N]...][#K]";

    /// <summary>A <c>ui/</c> name at all; whether it is well-formed is <see cref="Parse"/>'s word.</summary>
    public static bool Is(string spec) => spec.TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws FormatException on a malformed name and never returns null.
    /// </summary>
    public static UiControlName Parse(string spec)
    {
        // Trimming first lets surrounding spaces pass, and the spaces never reach a name or a
        // part.
        var text = spec.Trim();
        if (!Is(text))
            throw new FormatException($"control '{spec}': a Pelbenia control starts with '{Prefix}' ({Usage})");
        text = text[Prefix.Length..];

        int? index = null;
        // The last '#' is taken, so with "ui/a#b#2" only "2" is read as K and "a#b" is left for
        // the path.
        var hash = text.LastIndexOf('#');
        if (hash >= 0)
        {
            // NumberStyles.None rejects a sign or spaces, so "#-1" and "# 1" fail; a K past
            // int.MaxValue fails as well.
            if (!int.TryParse(text[(hash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var k))
                throw new FormatException($"control '{spec}': #K must be a whole number from 0 ({Usage})");
            index = k;
            text = text[..hash];
        }

        // Splitting on every '/' means "ui/" alone, "ui//x" and a trailing '/' each give an empty
        // segment and throw.
        var segments = text.Split('/');
        if (segments.Any(s => s.Length == 0))
            throw new FormatException($"control '{spec}': an empty name between '/' ({Usage})");
        // Parts come only off the last segment; a ':' in a scope stays part of that scope's text.
        var name = SplitParts(segments[^1], spec, out var parts);
        var scopes = segments[..^1];
        return new UiControlName(scopes, name, parts, index);
    }

    /// <summary>
    /// Splits the part text - <c>:PART[:N]</c> per part - off a path's last segment and returns the
    /// path without it, keeping the leading scopes and a trailing <c>#K</c>.
    /// </summary>
    public static string SplitParts(string spec, out IReadOnlyList<(string Part, int Instance)> parts)
    {
        // The trailing #K is split off first (it has no colons).
        var text = spec.Trim();
        // The part text is cut from the last segment only, so "ui/a/b:x:1#2" becomes "ui/a/b#2".
        var hash = text.LastIndexOf('#');
        var k = hash >= 0 ? text[hash..] : "";
        if (hash >= 0) text = text[..hash];
        var cut = text.LastIndexOf('/');
        var prefix = cut >= 0 ? text[..(cut + 1)] : "";
        var segment = text[(cut + 1)..];

        return prefix + SplitParts(segment, spec, out parts) + k;
    }

    private static string SplitParts(string segment, string spec, out IReadOnlyList<(string Part, int Instance)> parts)
    {
        // "name:" or "name::x" gives an empty piece and throws, so colon[i][0] below is never out
        // of range.
        var colon = segment.Split(':');
        if (colon.Any(s => s.Length == 0))
            throw new FormatException($"control '{spec}': an empty part between ':' ({Usage})");

        var result = new List<(string Part, int Instance)>();
        for (var i = 1; i < colon.Length; i++)
        {
            // An index before any part ("name:0") has nothing to index.
            if (char.IsAsciiDigit(colon[i][0]))
                throw new FormatException($"control '{spec}': index '{colon[i]}' without a part before it ({Usage})");
            var instance = 0;
            // A digit piece right after a part is that part's N, and i++ skips it, so "b:x:2:y"
            // gives (x,2) and (y,0).
            if (i + 1 < colon.Length && char.IsAsciiDigit(colon[i + 1][0]))
            {
                // A digit start with a non-digit tail, like "2a", fails here instead of being read
                // as a part.
                if (!int.TryParse(colon[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out instance))
                    throw new FormatException($"control '{spec}': part index '{colon[i + 1]}' must be a whole number from 0 ({Usage})");
                result.Add((colon[i].ToLowerInvariant(), instance));
                i++;
            }
            else result.Add((colon[i].ToLowerInvariant(), instance));
        }
        // Part names are lowered and the bare name is not, so names compare ignoring case in
        // Matches.
        parts = result;
        return colon[0];
    }

    /// <summary>
    /// Whether <paramref name="path"/> (topmost first, ending in the control) is meant by this name:
    /// its last segment is the name, its ancestors hold the scopes as a subsequence.
    /// </summary>
    public bool Matches(IReadOnlyList<string> path)
    {
        // An empty path never matches, and the last segment must equal Name ignoring case.
        if (path.Count == 0 || !path[^1].Equals(Name, StringComparison.OrdinalIgnoreCase)) return false;
        var need = 0;
        // The scopes are taken greedily against the ancestors: path a/b/c/x matches scopes a/c but
        // not c/a.
        for (var i = 0; i < path.Count - 1 && need < Scopes.Count; i++)
            if (path[i].Equals(Scopes[need], StringComparison.OrdinalIgnoreCase)) need++;
        return need == Scopes.Count;
    }

    /// <summary>The control's own name - <c>ui/[SCOPE/...]NAME[#K]</c> - as <see cref="Parse"/> reads it back.</summary>
    public string ControlText => Prefix + string.Concat(Scopes.Select(s => s + "/"))
                                        + Name + (Index is { } k ? "#" + k.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>Each part as <c>":PART:N"</c> - <see cref="Parse"/> reads a part's index back.</summary>
    public static string PartsText(IEnumerable<(string Part, int Instance)> parts)
        => string.Concat(parts.Select(p => ":" + p.Part + ":" + p.Instance.ToString(CultureInfo.InvariantCulture)));

    /// <summary>The name as typed back: <c>ui/[SCOPE/...]NAME:PART:N...[#K]</c>.</summary>
    public override string ToString()
        => Prefix + string.Concat(Scopes.Select(s => s + "/")) + Name + PartsText(Parts)
           + (Index is { } k ? "#" + k.ToString(CultureInfo.InvariantCulture) : "");
}
