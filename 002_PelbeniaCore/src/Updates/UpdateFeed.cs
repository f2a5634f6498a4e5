using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelbenia.Core.Install;

namespace Pelbenia.Core.Updates;

/// Fetches the update feed, compares it to the running build, downloads the
/// installer and hands it over. The HTTP client is injectable so the
/// parsing/comparing/verifying is testable without sockets or an internet
/// connection.
public sealed class UpdateFeed(Uri feedUrl, HttpClient? http = null, byte[]? publicKey = null)
{
    /// The Inno Setup unattended switches: /SILENT shows the wizard's own progress page (no full-screen takeover),
    /// and /CLOSEAPPLICATIONS closes Pelbenia if it's still running, so the installer's in-use-file prompt never shows
    /// up in front of the user.
    public const string SetupArguments = "/SILENT /CLOSEAPPLICATIONS";

    /// A dev/test override: an absolute http(s) URL replaces the configured feed URL for a run.
    public const string FeedUrlVariable = "PELBENIA_UPDATE_FEED";

    /// A dev/test override: a base address whose stable.json/rc.json is fetched.
    public const string FeedBaseVariable = "PELBENIA_UPDATE_FEED_BASE";

    /// A dev/test override: a key (or file path) verifies a relocated feed.
    public const string KeyVariable = "PELBENIA_UPDATE_KEY";
    /// <summary>
    /// Only a self-made client gets the 30-minute timeout; an injected client keeps whatever
    /// timeout it was built with, and a large installer download has to finish inside it.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Besides being fetched, this is the base for resolving a relative asset url in the feed.
    /// </summary>
    public Uri FeedUrl { get; } = feedUrl;

    /// <summary>
    /// Null here makes ParseFeed throw when the feed is opened, so a feed without a key never
    /// reaches parsing.
    /// </summary>
    public byte[]? PublicKey { get; } = publicKey;

    /// The folder under the user's temp dir that downloads go to.
    public const string DownloadFolderName = "Pelbenia-update";

    /// The address {base}/{stable|rc}.json when an update base is configured for this channel. Null for no feed.
    /// A trailing slash is forced: Uri's relative resolution treats the final segment of a base without it as a
    /// file, so a base ending in .../updates would resolve not to .../updates/stable.json but to .../stable.json.
    public static Uri? FeedUrlFor(string? baseAddress, UpdateChannel channel)
    {
        if (string.IsNullOrWhiteSpace(baseAddress))
            return null;
        var b = baseAddress.Trim();
        if (!b.EndsWith('/'))
            b += "/";
        // A base with a query or fragment is refused because relative resolution would drop it, so
        // the json would not come from the address that was configured.
        if (!Uri.TryCreate(b, UriKind.Absolute, out var baseUri) || !IsWeb(baseUri)
            || baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0)
            return null;
        return new Uri(baseUri, UpdateChannels.Name(channel) + ".json");
    }

    /// <summary>
    /// The environment variable wins over build metadata, and a blank value counts as unset. The
    /// returned value is trimmed but not yet checked as a URL.
    /// </summary>
    public static string? ConfiguredBase(UpdateChannel channel)
    {
        var e = Environment.GetEnvironmentVariable(FeedBaseVariable);
        if (string.IsNullOrWhiteSpace(e))
            e = PelbeniaVersion.Metadata(LaneMetadata("PelbeniaUpdateFeedBase", channel));
        return string.IsNullOrWhiteSpace(e) ? null : e.Trim();
    }

    /// <summary>
    /// When the direct override is set but isn't an absolute http(s) URL, the result is null with
    /// no fallback to the base, so a bad override turns the feed off instead of quietly using the
    /// shipped one.
    /// </summary>
    public static Uri? ConfiguredUrl(UpdateChannel channel)
    {
        var env = Environment.GetEnvironmentVariable(FeedUrlVariable);
        if (!string.IsNullOrWhiteSpace(env))
            return Uri.TryCreate(env.Trim(), UriKind.Absolute, out var direct) && IsWeb(direct) ? direct : null;
        return FeedUrlFor(ConfiguredBase(channel), channel);
    }

    public static bool HasFeed => ConfiguredUrl(UpdateChannels.BuildDefault) is not null;

    public static bool HasBothLanes => ConfiguredUrl(UpdateChannel.Stable) is not null
        && ConfiguredUrl(UpdateChannel.Rc) is not null;

    /// The channel's verification key: the override variable (inline or a file path), else the build's metadata
    /// for that channel's lane.
    public static byte[]? ConfiguredKey(UpdateChannel channel)
    {
        var env = Environment.GetEnvironmentVariable(KeyVariable);
        // A value that names an existing file is replaced by that file's text. Any other value is
        // passed on as the key text itself.
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env.Trim()))
            env = File.ReadAllText(env.Trim());
        if (string.IsNullOrWhiteSpace(env))
            env = PelbeniaVersion.Metadata(LaneMetadata("PelbeniaUpdateKey", channel));
        return string.IsNullOrWhiteSpace(env) ? null : FeedSignature.ParsePublicKey(env);
    }
    /// <summary>
    /// Build metadata names carry an "Rc" suffix only for the Rc lane, e.g. PelbeniaUpdateKey becomes
    /// PelbeniaUpdateKeyRc. Every other lane reads the unsuffixed name.
    /// </summary>
    private static string LaneMetadata(string name, UpdateChannel channel) => UpdateChannels.Lane(channel) switch { UpdateChannel.Rc => name + "Rc", _ => name };

    public static UpdateFeed? ForThisBuild(UpdateChannel channel, HttpClient? http = null)
    {
        var url = ConfiguredUrl(channel);
        return url is null ? null : new UpdateFeed(url, http, ConfiguredKey(channel));
    }

    /// Parses a (possibly wrapped) feed with its verification key. Throws when the wrap is bad or the key is missing.
    public static UpdateRelease ParseFeed(string json, Uri? baseUrl, byte[]? publicKey)
        => Parse(FeedSignature.Open(json, publicKey), baseUrl);

    /// Parses feed JSON. Malformed content throws InvalidDataException, the same exception class the other load
    /// paths use, so a caller can treat every "bad input file" one way.
    public static UpdateRelease Parse(string json, Uri? baseUrl = null)
    {
        JsonDocument doc;
        try
        {
            // A leading byte-order mark is stripped because JsonDocument rejects it. Comments and
            // trailing commas are tolerated so a hand-edited feed still loads.
            doc = JsonDocument.Parse(json.TrimStart('\uFEFF'), new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("update feed: not JSON (" + ex.Message + ")", ex);
        }

        // The document owns pooled buffers; every value taken from it is copied into strings or
        // numbers before it is disposed.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("update feed: not a JSON object");
            // Feed format, absent = 1. A format bump is a reason to stop and tell the user to update the updater.
            if (root.TryGetProperty("feed", out var f) && (!f.TryGetInt32(out var fv) || fv != 1))
                throw new InvalidDataException($"update feed: unsupported feed format {f}");
            var version = RequiredString(root, "version");
            if (!SemanticVersion.TryParse(version, out var semantic))
                throw new InvalidDataException("update feed: bad version '" + version + "'");
            // The Windows asset is required at the root, while "linux" is optional but must be a
            // full, valid asset if it is present.
            var windows = Asset(root, baseUrl, "update feed");
            UpdateAsset? linux = null;
            if (root.TryGetProperty("linux", out var lx))
            {
                if (lx.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("update feed: 'linux' isn't an object");
                linux = Asset(lx, baseUrl, "update feed linux");
            }

            return new UpdateRelease(
                semantic,
                windows.Url,
                windows.Size,
                windows.Sha256,
                OptionalString(root, "notes"),
                OptionalString(root, "published"),
                linux);
        }
    }

    /// Same-or-older is UpToDate, so a republished feed or a rollback offers nothing, by design.
    public static UpdateCheck Compare(UpdateRelease latest, SemanticVersion running)
        => new(latest.Version > running ? UpdateStatus.Available : UpdateStatus.UpToDate, running, latest);

    /// The whole check: fetch, parse, compare. Network/parse failures propagate, so the caller reports them.
    public async Task<UpdateCheck> CheckAsync(SemanticVersion? running = null, CancellationToken cancel = default)
    {
        running ??= SemanticVersion.Parse(PelbeniaVersion.Current);
        // The whole feed is read into memory before the signature check; there is no size limit
        // apart from the client's own.
        var json = await _http.GetStringAsync(FeedUrl, cancel).ConfigureAwait(false);
        return Compare(ParseFeed(json, FeedUrl, PublicKey), running);
    }

    /// Downloads the release's `-setup.exe` and checks size + SHA-256. On success returns the installer's path and removes the
    /// `.part`; on any failure the `.part` is deleted and the exception propagates. Data goes to `{path}.part`, never to a
    /// path that could already exist as a good download.
    /// `progress.Report((done, total))` follows the download, total being the feed's number and authoritative.
    public Task<string> DownloadAsync(UpdateRelease release, string? directory = null,
        IProgress<(long Done, long Total)>? progress = null, CancellationToken cancel = default)
    {
        // The file name includes the version, so two releases never share a download path.
        return DownloadAsync(new UpdateAsset(release.Url, release.Size, release.Sha256),
            $"Pelbenia-{release.Version}-setup.exe", directory, progress, cancel);
    }

    /// The Linux package's file name for a release. Keeps the `-setup.exe` style of the Windows asset so a downloads
    /// folder reads the same on either OS.
    public static string LinuxPackageName(SemanticVersion version) => $"Pelbenia-{version}-linux-x64.tar.gz";

    /// Where the updater puts what it downloads: the neutral DownloadFolderName under the user's own temp dir.
    public static string DownloadFolder => Path.Combine(Path.GetTempPath(), DownloadFolderName);

    /// The download core, shared by the Windows installer and the Linux package. Everything from the `.part` handling to the
    /// SHA-256 check is platform-blind; only the file name and the next step at the other end differ.
    public async Task<string> DownloadAsync(UpdateAsset release, string name, string? directory = null,
        IProgress<(long Done, long Total)>? progress = null, CancellationToken cancel = default)
    {
        directory ??= DownloadFolder;
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        var partial = path + ".part";

        try
        {
            // ResponseHeadersRead streams the body instead of buffering all of it, so the size
            // guard below can stop an oversized response early.
            using var response = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
            await using (var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None,
                65536, FileOptions.Asynchronous))
            {
                var buffer = new byte[65536];
                // A zero report goes out first, so a progress bar shows the total before the first
                // chunk arrives.
                progress?.Report((0, release.Size));
                int n;
                while ((n = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
                {
                    done += n;
                    // The check runs per chunk, before hashing or writing, so a body longer than
                    // the feed's size is never fully stored.
                    if (done > release.Size)
                        throw new InvalidDataException(
                            $"update: the download is larger than the feed's {release.Size} bytes");
                    hash.AppendData(buffer, 0, n);
                    await target.WriteAsync(buffer.AsMemory(0, n), cancel).ConfigureAwait(false);
                    progress?.Report((done, release.Size));
                }
            }

            // A short body, such as a truncated connection, ends the loop without error, so the
            // exact length is checked again here.
            if (done != release.Size)
                throw new InvalidDataException($"update: downloaded {done} bytes, the feed says {release.Size}");
            // The feed's hash was lowercased in Asset, so both sides compare as 64 lowercase hex
            // characters.
            var got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (got != release.Sha256)
                throw new InvalidDataException("update: SHA-256 " + got + " doesn't match the feed's " + release.Sha256);
            // close the handle before the move, so the checked file is the one left behind
            File.Move(partial, path, overwrite: true);
            return path;
        }
        catch
        {
            // This cleanup also runs on cancellation. The bare rethrow keeps the original
            // exception and its stack.
            TryDelete(partial);
            throw;
        }
    }

    /// Re-hashes an already-verified setup: the updater remembers the path it downloaded, and if the user comes
    /// back later and the file is still there it can skip the download and install it.
    public static bool Verify(string path, UpdateRelease release)
    {
        // The size is checked first, so a file of the wrong length is rejected without being
        // hashed.
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != release.Size)
            return false;
        using var s = info.OpenRead();
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant() == release.Sha256;
    }

    /// Starts a verified installer with the unattended switches, through the shell so an installer that requires
    /// elevation can still prompt for it. The caller closes itself once the process is alive.
    public static Process StartSetup(string setupPath)
    {
        // UseShellExecute is needed for the elevation prompt, and it also means output can't be
        // redirected.
        var info = new ProcessStartInfo(setupPath, SetupArguments) { UseShellExecute = true };
        info.WorkingDirectory = Path.GetDirectoryName(setupPath) ?? "";
        return Process.Start(info) ?? throw new InvalidOperationException("update: couldn't start " + setupPath);
    }

    private static UpdateAsset Asset(JsonElement root, Uri? baseUrl, string what)
    {
        var url = RequiredString(root, "url");
        // An absolute http(s) url is used as it is. Anything else is resolved against the feed
        // URL, e.g. "Pelbenia-setup.exe" under .../updates/stable.json becomes
        // .../updates/Pelbenia-setup.exe.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsWeb(uri))
            if (baseUrl is null || !Uri.TryCreate(baseUrl, url, out uri) || !IsWeb(uri))
                throw new InvalidDataException(what + ": bad setup url '" + url + "'");
        // The size must be a positive 64-bit integer. DownloadAsync depends on it both as the
        // progress total and as the exact length.
        if (!root.TryGetProperty("size", out var sizeElement) || !sizeElement.TryGetInt64(out var size) || size <= 0)
            throw new InvalidDataException(what + ": missing or bad 'size'");
        var sha = RequiredString(root, "sha256").Trim().ToLowerInvariant();
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new InvalidDataException(what + ": bad sha256 '" + sha + "'");
        return new(uri, size, sha);
    }

    /// Does the running build update itself from a feed? A Windows build does unless it runs portable; a Linux
    /// build does when there is a release and the in-place swap is ready for it.
    public static bool SelfUpdates(UpdateRelease? release, string appDir) =>
        OperatingSystem.IsWindows() && !PortableMode.IsOn
        || OperatingSystem.IsLinux() && release is not null
           && LinuxSelfUpdate.Ready(LinuxAppPlaces.FromEnvironment(), appDir, release, PelbeniaVersion.IsPackaged);

    /// Where the updater falls back to: the folder that holds the feed file.
    public static Uri DownloadPage(Uri feedUrl) => new(feedUrl, "./");

    private static bool IsWeb(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp;

    private static string RequiredString(JsonElement root, string name)
    {
        // An empty string counts as missing.
        if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } s)
            return s;
        throw new InvalidDataException("update feed: missing '" + name + "'");
    }

    private static string OptionalString(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    private static void TryDelete(string path)
    {
        try
        {
            // Deleting a file that doesn't exist does not throw. Only lock and permission errors
            // are swallowed, so cleanup never hides the original failure.
            File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
