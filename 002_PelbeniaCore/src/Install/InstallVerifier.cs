using System.Diagnostics;
using System.Security.Cryptography;

namespace Pelbenia.Core.Install;

/// <summary>
/// Hashes the release's own files in a checked folder and compares them with the release's manifest.
/// </summary>
public static class InstallVerifier
{
    /// <summary>
    /// A file whose size already differs is differing without being read; a file of the right size
    /// is hashed, or its hash taken from <paramref name="hashes"/>, and compared with the manifest's.
    /// Progress counts the bytes of the files of the right size.
    /// </summary>
    /// <exception cref="InvalidOperationException">The check recognised no release.</exception>
    public static VerifyResult Verify(InstallCheck check, FileHashCache hashes, IProgress<VerifyProgress>? progress = null,
        CancellationToken cancel = default)
    {
        var release = check.Release ?? throw new InvalidOperationException("Only a recognised release can be verified.");
        var clock = Stopwatch.StartNew();
        var differing = new List<string>();
        var missing = check.Missing.Select(f => f.Path).ToList();
        var toHash = new List<(string Path, ManifestFile Expected)>();
        foreach (var f in check.Files)
        {
            if (f.Status == FileStatus.Differs)
                differing.Add(f.Path);
            else if (f.Status == FileStatus.Match && release.Find(f.Path) is { } expected)
                toHash.Add((f.Path, expected));
        }

        long total = toHash.Sum(f => f.Expected.Size);
        long done = 0;
        int hashed = 0, cached = 0;
        foreach (var (path, expected) in toHash)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(new VerifyProgress(done, total, path));
            var info = new FileInfo(Path.Combine(check.Path, path));
            var hash = hashes.Get(path, info);
            if (hash is null)
            {
                using (var stream = info.OpenRead())
                    hash = SHA256.HashData(stream);
                hashes.Record(path, info, hash);
                hashed++;
            }
            else
            {
                cached++;
            }
            if (!hash.AsSpan().SequenceEqual(expected.Sha256))
                differing.Add(path);
            done += expected.Size;
        }
        progress?.Report(new VerifyProgress(total, total, null));
        return new VerifyResult(differing, missing, hashed, cached, clock.Elapsed);
    }
}
