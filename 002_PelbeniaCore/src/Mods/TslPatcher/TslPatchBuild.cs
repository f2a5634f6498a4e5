namespace Pelbenia.Core.Mods.TslPatcher;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelbenia.Core.IO;

/// A mod a build ran after: its id, its version, and the fingerprint of its files.
public sealed record TslBasisMod(string Id, string Version, string Fingerprint);

/// What a TSLPatcher build consumed and produced — the manifest stored beside a mod's build output.
public sealed record TslPatchBuild {
    public const string FileName = "tslpatcher-build.json";

    /// The patcher format a build ran under; a manifest with another number never counts as current.
    public const int CurrentPatcherFormat = 5;
    /// <summary>
    /// A manifest written without this field deserializes with the current number, not zero.
    /// </summary>
    public int PatcherFormat { get; init; } = CurrentPatcherFormat;
    /// <summary>
    /// This is what SameInputs compares; SourceFingerprint and Tokens play no part in whether a
    /// build is current.
    /// </summary>
    public string SourceHash { get; init; } = "";

    /// The fingerprints of the patch's source and of the installation the patch ran against.
    public string SourceFingerprint { get; init; } = "";
    public string InstallFingerprint { get; init; } = "";

    /// The mods the build ran after, in order.
    public IReadOnlyList<TslBasisMod> EarlierMods { get; init; } = [];

    /// What the run's TlkList merge was based on; empty when there was nothing.
    public string TableMerge { get; init; } = "";

    /// The tokens the run was fed, by name.
    public SortedDictionary<string, string> Tokens { get; init; } = new(StringComparer.Ordinal);

    /// The message a refused run raised; unset for a run that finished.
    public string? Failure { get; init; }

    /// Whether the input half of two manifests is the same: patcher format, source hash, install fingerprint, the earlier mods and the TlkList merge.
    public bool SameInputs(TslPatchBuild other)
        => PatcherFormat == other.PatcherFormat && SourceHash == other.SourceHash
            && InstallFingerprint == other.InstallFingerprint && EarlierMods.SequenceEqual(other.EarlierMods)
            && TableMerge == other.TableMerge;

    /// The output folder the run wrote, or null.
    public string? Output { get; init; }

    /// Whether this manifest stands for `wanted` against the output of `folder`.
    public bool Stands(TslPatchBuild wanted, string folder) => Stands(wanted, () => PelbeniaModOutput.OutputOf(folder));

    /// Whether this manifest stands for `wanted`: the same inputs, and either a refused run or an output equal to the given one.
    internal bool Stands(TslPatchBuild wanted, Func<string> output)
        => SameInputs(wanted) && (Failure is not null
            || (Output is not null && Output == output()));

    /// Whether a folder's manifest is of a run that finished and names the folder's own output.
    public static bool IsWhole(string folder) {
        // A refused run never counts as whole, even with an output recorded.
        var manifest = Read(folder);
        return manifest is { Failure: null, Output: not null } && manifest.Output == PelbeniaModOutput.OutputOf(folder);
    }

    /// Whether a mod folder's stored manifest stands for `wanted`.
    public static bool IsCurrent(string modFolder, TslPatchBuild wanted) { var manifest = Read(modFolder); return manifest is not null && manifest.Stands(wanted, modFolder); }

    /// What is stored for a mod's build, or null when there isn't one or it can't be read.
    public static TslPatchBuild? Read(string modFolder) {
        var path = Path.Combine(modFolder, FileName);
        if (!File.Exists(path)) return null;
        // EarlierMods is copied into a fresh list so the record holds no reference to the
        // deserializer's collection. I/O errors are not caught here; only malformed JSON gives
        // null.
        try { var manifest = JsonSerializer.Deserialize<TslPatchBuild>(File.ReadAllText(path), Options); return manifest is null ? null : manifest with { EarlierMods = [..manifest.EarlierMods] }; } catch (JsonException) { return null; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// Camel-case names and omitted nulls shape the stored file; changing either makes older
    /// manifests read with missing fields.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// The source hash of the data tree `option` resolves to: the option itself, the root's namespaces.ini, the files of the resolved folder and, when that folder isn't the root, the root's nwscript.nss. Without an option, the hash of the whole of tslpatchdata.
    public static string SourceHashOf(string patchData, string? option) {
        if (option is null) return SourceHashOf(patchData);
        var source = TslPatchRun.Resolve(patchData, option);
        // One 1 MiB buffer is shared by every Hash call; the FileStream's own buffer is 1 so reads
        // go straight into it.
        var buffer = new byte[1024 * 1024];
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Hash(string file, string name) {
            // Each file's name is hashed before its bytes, so renaming a file or moving bytes
            // between files changes the hash.
            sha.AppendData(System.Text.Encoding.UTF8.GetBytes(name + "\n"));
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) sha.AppendData(buffer, 0, read);
        }
        // The option is lowercased, so options differing only in case hash alike.
        sha.AppendData(System.Text.Encoding.UTF8.GetBytes("option " + option.ToLowerInvariant() + "\n"));
        if (PathUtil.ResolveCaseInsensitive(patchData, "namespaces.ini") is { } root && File.Exists(root)) Hash(root, "namespaces.ini");
        // The prefix is empty when the option resolves to the root itself, e.g. "sub/"-style only
        // for a subfolder like "Option A" giving "option a/".
        var prefix = Path.GetFullPath(source.DataFolder).Equals(Path.GetFullPath(patchData), StringComparison.OrdinalIgnoreCase)
            ? ""
            : Path.GetRelativePath(patchData, source.DataFolder).Replace('\\', '/').ToLowerInvariant() + "/";
        // Files sort by lowercased name with ordinal compare, so the order, and the hash, don't
        // depend on the file system or culture.
        foreach (var file in Directory.EnumerateFiles(source.DataFolder).OrderBy(f => Path.GetFileName(f).ToLowerInvariant(), StringComparer.Ordinal)) Hash(file, prefix + Path.GetFileName(file).ToLowerInvariant());
        // nwscript.nss is hashed only for a subfolder; at the root it is already among the
        // folder's files.
        if (prefix.Length > 0 && PathUtil.ResolveCaseInsensitive(patchData, "nwscript.nss") is { } nwscript && File.Exists(nwscript)) Hash(nwscript, "nwscript.nss");

        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// A fingerprint of a folder's files: their relative paths, sizes and last write times.
    public static string FolderFingerprint(string folder) {
        var lines = new List<string>();
        // Subfolders are included, unlike the source hashes, which read one folder level only.
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) {
            var info = new FileInfo(file);
            // Size and write time stand in for content, so a rewrite that keeps both leaves the
            // fingerprint unchanged.
            lines.Add(string.Join('|', new[] { Path.GetRelativePath(folder, file).Replace('\\', '/').ToLowerInvariant(), info.Length.ToString(CultureInfo.InvariantCulture), info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) }));
        }

        // Sorting makes the result independent of enumeration order.
        lines.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\n', lines))));
    }

    /// The source hash of the whole of tslpatchdata: the root's files, and the files of the folder the default option resolves to when that isn't the root.
    public static string SourceHashOf(string patchData) {
        var buffer = new byte[1024 * 1024];
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void HashFolder(string folder, string prefix) {
            foreach (var file in Directory.EnumerateFiles(folder).OrderBy(f => Path.GetFileName(f).ToLowerInvariant(), StringComparer.Ordinal)) {
                sha.AppendData(System.Text.Encoding.UTF8.GetBytes(prefix + Path.GetFileName(file).ToLowerInvariant() + "\n"));
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) sha.AppendData(buffer, 0, read);
            }
        }

        HashFolder(patchData, "");
        TslPatchSource? source = null;
        // A patch with no resolvable default option still gets a hash, of the root alone.
        try { source = TslPatchRun.Resolve(patchData, null); } catch (TslPatchException) { /* nothing resolves: the root alone is hashed */ }
        // Comparing full paths ignoring case avoids hashing the root's files a second time under a
        // prefix.
        if (source is not null && !Path.GetFullPath(source.DataFolder).Equals(Path.GetFullPath(patchData), StringComparison.OrdinalIgnoreCase)) HashFolder(source.DataFolder, Path.GetRelativePath(patchData, source.DataFolder).Replace('\\', '/').ToLowerInvariant() + "/");
        return Convert.ToHexString(sha.GetHashAndReset());
    }
}
