using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelbenia.Core.Install;

/// <summary>What <see cref="InstallCheck"/>'s report amounts to, as one small comparable
/// value: which release, how many files changed or were added, and a hash of those files.</summary>
/// <remarks>
/// <see cref="SameAs"/> tells whether two fingerprints describe the same build. Comparing a
/// <see cref="Vanilla"/> fingerprint against a patched build's is a different operation than
/// recomparing against an earlier fingerprint of the same kind.
/// </remarks>
public sealed record InstallFingerprint
{
    /// <summary>The recognised release's id, or null when no release was recognised.</summary>
    public string? Release { get; init; }

    /// <summary>Release files whose contents no longer match what that release shipped,
    /// missing ones included.</summary>
    public int Changed { get; init; }

    /// <summary>Files <see cref="Release"/>'s own manifest doesn't know — data mods, overrides,
    /// anything.</summary>
    public int Added { get; init; }

    /// <summary>SHA-256 (first 8 bytes, lowercase hex) over the changed and added files' paths,
    /// sizes and content hashes (sizes only when no release was recognised) — stable across runs
    /// and machines for the same contents. Content hashes are cached per
    /// <see cref="FileHashCache"/>. Empty when there are no such files.</summary>
    public string Hash { get; init; } = "";

    /// <summary>Every recognised patch id, ordinally sorted.</summary>
    public IReadOnlyList<string> Patches { get; init; } = [];

    /// <summary><see cref="Changed"/> + <see cref="Added"/> — one number for "anything at all
    /// is off".</summary>
    public int Count => Changed + Added;

    /// <summary>A recognised release sitting on its own pristine baseline: nothing changed, and
    /// no extra files of any kind — true only when a release was recognised at all.</summary>
    public bool Vanilla => Release is not null && Count == 0;

    /// <summary>Release, count, hash and recognised patches joined into one line.</summary>
    public string Describe()
    {
        var counts = new StringBuilder(Release ?? "unrecognised release");
        if (Vanilla)
        {
            return counts.Append(", vanilla").ToString();
        }
        // A release-less fingerprint only says "N files", since nothing there is known to be
        // changed.
        counts.Append(CultureInfo.InvariantCulture, $", {Plural(Count)}{(Release is null ? "" : " changed or added")} (hash {Hash})");
        foreach (string id in Patches)
        {
            counts.Append(", ").Append(KnownPatches.NameOf(id));
        }
        return counts.ToString();
    }

    private static string Plural(int n) => n == 1 ? "1 file" : $"{n} files";

    /// <summary>Equal means the same build: the same release, the same amount changed, and the
    /// same contents (<see cref="Hash"/>) — including none at all.</summary>
    public bool SameAs(InstallFingerprint other)
        => Release == other.Release && Changed == other.Changed && Added == other.Added
           && Hash == other.Hash;

    /// <summary>One saved form: five <c>|</c>-separated fields, every one invariant culture —
    /// <see cref="Release"/> empty when none was recognised, <see cref="Patches"/> comma-joined
    /// ids.</summary>
    public string Encode()
        => string.Create(CultureInfo.InvariantCulture,
            $"{Release}|{Changed}|{Added}|{Hash}|{string.Join(',', Patches)}");

    /// <summary>The inverse of <see cref="Encode"/> — null for anything unrecognisable rather
    /// than an exception, so a format change drops the recording rather than breaking
    /// anything.</summary>
    public static InstallFingerprint? Parse(string? text)
    {
        if (text is null)
        {
            return null;
        }
        string[] parts = text.Split('|');
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits parse as
        // counts.
        if (parts.Length != 5
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int changed)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int added))
        {
            return null;
        }
        return new InstallFingerprint
        {
            Release = parts[0].Length == 0 ? null : parts[0],
            Changed = changed,
            Added = added,
            Hash = parts[3],
            Patches = parts[4].Split(',', StringSplitOptions.RemoveEmptyEntries),
        };
    }

    /// <summary>Derives the fingerprint from one full check plus the files it found differing.
    /// <see cref="FileHashCache"/> spares re-reading files whose hashes are already known.</summary>
    public static InstallFingerprint Of(
        InstallCheck check, IReadOnlyList<string> differing, FileHashCache cache,
        CancellationToken cancel = default)
    {
        // Patch ids are sorted so two checks with the same patches encode identically.
        List<string> patches = check.Patches.Select(p => p.Id).Order(StringComparer.Ordinal).ToList();
        var lines = new List<string>();

        // With no release there is no manifest, so nothing can count as changed; every extra file
        // counts as added and only sizes are hashed.
        if (check.Release is null)
        {
            // Unrecognised release: every extra file, by path and size only, all counted as added.
            foreach (FileCheck f in check.Extras)
            {
                lines.Add($"{f.Path.ToLowerInvariant()}\t{f.ActualSize}");
            }
            return Build(null, 0, lines.Count, lines, patches);
        }

        var missing = check.Missing.Select(f => f.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        int changed = 0;
        // A file both differing and missing is counted once, as missing.
        foreach (string path in differing.Concat(missing).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            changed++;
            // Missing files contribute dashes for size and hash, so a missing file and a
            // zero-length one hash differently.
            lines.Add(missing.Contains(path) ? path.ToLowerInvariant() + "\t-\t-"
                : Line(check.Path, path, cache, cancel));
        }
        int added = 0;
        foreach (FileCheck f in check.Extras)
        {
            added++;
            lines.Add(Line(check.Path, f.Path, cache, cancel));
        }
        return Build(check.Release.Id, changed, added, lines, patches);
    }

    private static InstallFingerprint Build(
        string? release, int changed, int added, List<string> lines, IReadOnlyList<string> patches)
    {
        // Lines are sorted ordinally before hashing so the result does not depend on enumeration
        // order.
        lines.Sort(StringComparer.Ordinal);
        // Sixteen hex characters are the first 8 bytes of the SHA-256; no lines gives an empty
        // hash rather than the hash of empty text.
        string hash = lines.Count == 0 ? "" : Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines)))).Substring(0, 16).ToLowerInvariant();
        return new InstallFingerprint
        {
            Release = release, Changed = changed, Added = added, Hash = hash, Patches = patches,
        };
    }

    private static string Line(string root, string relative, FileHashCache cache, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var info = new FileInfo(Path.Combine(root, relative));
        // A null cache is tolerated and every file is then read and hashed.
        byte[]? hash = cache?.Get(relative, info);
        if (hash is null)
        {
            using FileStream stream = info.OpenRead();
            hash = SHA256.HashData(stream);
            cache?.Record(relative, info, hash);
        }
        // Paths are lowercased so the hash matches across file systems that differ only in case.
        return $"{relative.ToLowerInvariant()}\t{info.Length}\t{Convert.ToHexString(hash).ToLowerInvariant()}";
    }
}
