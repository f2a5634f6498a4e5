namespace Pelbenia.Core.Updates;


/// <summary>
/// The pipeline cache's ceiling, and which caches it prunes — pure decisions
/// the startup task executes.
///
/// A cache is stamped with the Godot version (and, on a packaged build, the
/// Pelbenia version) that wrote it. Another Godot's cache, or on a packaged
/// build another Pelbenia's, is stale and prunes at any size. A current cache
/// prunes only when it grows over <see cref="CapBytes"/>.
/// </summary>
public sealed record PipelineCachePolicy(bool Packaged, string PelbeniaVersion, string GodotVersion)
{
    /// <summary>
    /// Shifting by 20 multiplies by 1 MiB, so 160L &lt;&lt; 20 is 167,772,160 bytes; the long
    /// suffix keeps the shift from overflowing int.
    /// </summary>
    public const long PackagedCapBytes = 160L << 20;
    public const long DevCapBytes = 64L << 20;

    /// <summary>
    /// What a game regenerates fresh on day one (back-of-envelope — pipelines
    /// compile on first draw rather than preload).
    /// </summary>
    public const long FirstRunBytes = 8L << 20;

    /// <summary>
    /// The ceiling is the only size test; staleness prunes regardless of size.
    /// </summary>
    public long CapBytes => Packaged ? PackagedCapBytes : DevCapBytes;

    /// <summary>
    /// The decision, string or null. A directory with no stamp prunes unless
    /// <paramref name="writtenThisRun"/> and it is still within
    /// <see cref="FirstRunBytes"/>; a stale stamp prunes at any size, as does
    /// a current one over the ceiling.
    /// </summary>
    public string? PruneReason(IReadOnlyDictionary<string, string> stamp, int fileCount, long largestBytes,
        bool writtenThisRun = false)
    {
        // An empty directory has nothing to prune, so it returns null even when the stamp is stale
        // or missing.
        if (fileCount == 0)
        {
            return null;
        }

        if (!stamp.TryGetValue("godot", out var godot))
        {
            // A cache this run created has not been stamped yet; it is spared only while its
            // largest file stays within 8 MiB.
            return writtenThisRun && largestBytes <= FirstRunBytes ? null : "no stamp (a cache from before pruning)";
        }

        if (godot != GodotVersion)
        {
            return "Godot " + godot + " -> " + GodotVersion;
        }

        // On a dev build the pelbenia entry is ignored, so switching dev builds never prunes.
        if (Packaged && (!stamp.TryGetValue("pelbenia", out var pelbenia) || pelbenia != PelbeniaVersion))
        {
            // A packaged build reading a cache with no pelbenia entry reports it as written by a
            // dev build.
            return "Pelbenia " + (stamp.TryGetValue("pelbenia", out var was) ? was : "(dev)") + " -> " + PelbeniaVersion;
        }

        // The size is shown in MiB with one decimal, e.g. 180,000,000 bytes reads "171.7 MB, over
        // the 160 MB cap".
        return largestBytes > CapBytes
            ? FormattableString.Invariant($"{largestBytes / 1048576.0:0.0} MB, over the {CapBytes >> 20} MB cap")
            : null;
    }

    /// <summary>
    /// Defined by the useful parts: the godot version, plus pelbenia on a
    /// packaged build — rewriting a stamp that decides nothing buys nothing.
    /// </summary>
    public bool StampStale(IReadOnlyDictionary<string, string> stamp)
    {
        // This must match the staleness tests in PruneReason, or a restamped cache could still be
        // pruned.
        return !stamp.TryGetValue("godot", out var godot) || godot != GodotVersion
            || (Packaged && (!stamp.TryGetValue("pelbenia", out var pelbenia) || pelbenia != PelbeniaVersion));
    }

    /// <returns>The whole stamp, today's pair over whatever the old one held.</returns>
    public Dictionary<string, string> NewStamp(IReadOnlyDictionary<string, string> old)
    {
        // Old keys carry over, so entries other than godot and pelbenia survive a restamp.
        var stamp = new Dictionary<string, string>(old, StringComparer.OrdinalIgnoreCase)
        {
            ["godot"] = GodotVersion,
        };

        if (Packaged)
        {
            stamp["pelbenia"] = PelbeniaVersion;
        }

        return stamp;
    }

    /// <returns>
    /// Parsed stamp entries — lines without a key and '=' are skipped.
    /// </returns>
    public static Dictionary<string, string> ParseStamp(IEnumerable<string> lines)
    {
        var stamp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            var equals = line.IndexOf('=');
            // Greater than zero, not non-negative, so a line starting with '=' (an empty key) is
            // skipped.
            if (equals > 0)
            {
                // A repeated key keeps its last value; the value keeps any further '=' characters.
                stamp[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        return stamp;
    }

    /// <summary><see cref="ParseStamp"/>'s inverse, stably ordered — diffs stay quiet.</summary>
    public static IEnumerable<string> FormatStamp(IReadOnlyDictionary<string, string> stamp)
    {
        // Ordinal order makes the output independent of dictionary insertion order.
        return stamp.OrderBy(static p => p.Key, StringComparer.Ordinal).Select(static p => p.Key + "=" + p.Value);
    }
}
