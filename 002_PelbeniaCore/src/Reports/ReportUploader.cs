using System;
using System.Globalization;
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Pelbenia.Core.Updates;

namespace Pelbenia.Core.Reports;

/// <summary>Posts a bug-report bundle to Pelbenia's collection server.</summary>
/// <remarks>
/// The answer is an id, a short code, which the reader passes on to us.
/// </remarks>
public sealed class ReportUploader
{
    /// <summary>The environment variable that overrides the address compiled into a build.</summary>
    /// <remarks>
    /// Tests and offline staging point it at a local server rather than rebuilding around a constant.
    /// </remarks>
    public const string UrlVariable = "PELBENIA_REPORT_URL";

    /// <summary>The metadata key naming it in a shipped build's <c>version.txt</c>.</summary>
    public const string MetadataKey = "PelbeniaReportBase";

    /// <summary>The path the server takes a report on, relative to the server's base address.</summary>
    /// <remarks>One place, server side: changing it means the server at the new path before any build speaks it.</remarks>
    public const string ReportPath = "v1/report";

    /// <summary>How long the whole upload may take before we give up on the line.</summary>
    /// <remarks>A small zip over anything but a dead line is a few seconds; this is the dead-line case.</remarks>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    /// <param name="endpoint">Where the server takes the bundle; build it with <see cref="EndpointFor"/>.</param>
    /// <param name="http">The client to use, or null for one of its own.</param>
    /// <param name="timeout">How long the upload may take; <see cref="DefaultTimeout"/> unless a test can't wait that long.</param>
    public ReportUploader(Uri endpoint, HttpClient http = null, TimeSpan? timeout = null)
    {
        Endpoint = endpoint;
        _timeout = timeout ?? DefaultTimeout;
        // The client's own timeout is turned off so that the linked token in SendAsync is the only
        // limit; a caller-supplied client keeps whatever timeout it already has.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>Where this uploader will post (<see cref="ConfiguredBase"/> plus <see cref="ReportPath"/>).</summary>
    public Uri Endpoint { get; }

    /// <summary>The settled server of this copy of Pelbenia, or null when none was configured.</summary>
    /// <remarks>
    /// <paramref name="commandLine"/> wins over the environment, which wins over the shipped build: a person
    /// debugging a server can point Pelbenia at another one.
    /// </remarks>
    public static string ConfiguredBase(string commandLine = null)
    {
        var value = commandLine;
        // Whitespace counts as unset at every level, so an empty variable falls through to the
        // shipped build's value rather than blanking it.
        if (string.IsNullOrWhiteSpace(value)) value = Environment.GetEnvironmentVariable(UrlVariable);
        if (string.IsNullOrWhiteSpace(value)) value = PelbeniaVersion.Metadata(MetadataKey);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Builds the endpoint under <paramref name="baseAddress"/>, or null if it won't make a usable one.
    /// </summary>
    /// <param name="baseAddress">The address a build is given: a server base, with or without its trailing slash.</param>
    /// <remarks>
    /// Only http and https go through, and a query or fragment does not: an address is a base, and what
    /// follows it is the path Pelbenia appends.
    /// </remarks>
    public static Uri EndpointFor(string baseAddress)
    {
        if (string.IsNullOrWhiteSpace(baseAddress)) return null;
        var text = baseAddress.Trim();
        if (!text.EndsWith('/')) text += '/';
        // An address that fails to parse, uses another scheme, or carries a query or fragment
        // yields null rather than a guessed endpoint.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
               && uri.Query.Length == 0 && uri.Fragment.Length == 0
            ? new Uri(uri, ReportPath)
            : null;
    }

    /// <summary>
    /// Posts <paramref name="zip"/> and reads back the id, with how many bytes have gone out along the way.
    /// </summary>
    /// <param name="zip">The bundle, already zipped.</param>
    /// <param name="game">The game being played, which is why the reports are kept apart.</param>
    /// <param name="progress">Given the bytes handed over so far.</param>
    /// <remarks>
    /// A failure of the server or the line is said in the result. The whole thing is bounded by the timeout,
    /// since a dead server that accepts the connection and says nothing is the normal way for it to be down.
    /// </remarks>
    public async System.Threading.Tasks.Task<ReportUploadResult> SendAsync(byte[] zip, string version, string game,
        Action<long> progress = null, System.Threading.CancellationToken cancel = default)
    {
        // Linked to the caller's token so that either one ends the upload; the catch clauses below
        // tell the two apart by checking the caller's token.
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(_timeout);

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
                            { Content = new ProgressContent(zip, progress) };
        // A header that rejects the value is dropped rather than thrown, so an odd version or game
        // name never stops the report from being sent.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        request.Headers.TryAddWithoutValidation("X-Pelbenia-Version", version);
        request.Headers.TryAddWithoutValidation("X-Pelbenia-Game", game);
        // ParseAdd throws on characters a product token can't hold, which is why the version is
        // filtered here and not on the custom headers.
        request.Headers.UserAgent.ParseAdd("Pelbenia/" + SafeToken(version));

        string body;
        int status;
        try
        {
            // ResponseContentRead buffers the whole body under the same token, so a server that
            // sends headers and then stalls still hits the timeout.
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                var why = $"the server answered {status}{Reason(response.StatusCode)}";
                var said = ErrorText(body);
                // The status code is kept even on failure, so a caller can tell a refusal from a
                // line that never answered, where the status is left out.
                return new ReportUploadResult(null, why + (said != null ? ": " + said : ""), status);
            }
            var id = ParseId(body);
            return id != null ? new ReportUploadResult(id, null, status) : new ReportUploadResult(null, "the server's answer had no report id", status);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            return new ReportUploadResult(null, $"no answer from {Endpoint.Host} within {_timeout.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s");
        }
        catch (OperationCanceledException)
        {
            return new ReportUploadResult(null, "cancelled");
        }
        catch (HttpRequestException e)
        {
            // The inner exception usually names the socket or DNS problem, which reads better than
            // the outer wrapper's text.
            return new ReportUploadResult(null, $"couldn't reach {Endpoint.Host} ({e.InnerException?.Message ?? e.Message})");
        }
    }

    /// <summary>Reads the id out of the server's answer; null when the answer has none, which is no answer.</summary>
    /// <remarks>
    /// An id comes back to a reader and gets passed on by hand, so this takes only what reads out plainly:
    /// letters, digits and hyphens, a short one.
    /// </remarks>
    public static string ParseId(string body)
    {
        try
        {
            // A body that isn't JSON throws JsonException and ends up as null, the same as a JSON
            // answer with no id.
            using var answer = JsonDocument.Parse(body);
            if (answer.RootElement.ValueKind == JsonValueKind.Object
                && answer.RootElement.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                && id.GetString() is { Length: > 0 and <= 40 } value
                && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                return value;
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>The server's own account of what it refused and why, when it gave one.</summary>
    private static string ErrorText(string body)
    {
        try
        {
            using var answer = JsonDocument.Parse(body);
            if (answer.RootElement.ValueKind == JsonValueKind.Object
                && answer.RootElement.TryGetProperty("error", out var message) && message.ValueKind == JsonValueKind.String
                && message.GetString() is { Length: > 0 } text)
                return text.Length <= 200 ? text : text[..200];
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>Those two refusals get said out loud: they're the ones that explain themselves.</summary>
    private static string Reason(HttpStatusCode code) => code switch
    {
        HttpStatusCode.RequestEntityTooLarge => " (the report is too big)",
        HttpStatusCode.TooManyRequests => " (too many reports from here: try again in a minute)",
        _ => ""
    };

    /// <summary>The version as it must be to ride a header: it is ours, never a reader's typing, but it is one line.</summary>
    private static string SafeToken(string text)
    {
        // Only token-safe characters are kept; a version with none of them becomes "0" so the
        // User-Agent still parses.
        var kept = new string(text.Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+').ToArray());
        return kept.Length == 0 ? "0" : kept;
    }

    /// <summary>An upload body that reports how much of itself has been written.</summary>
    private sealed class ProgressContent : HttpContent
    {
        /// <remarks>Small enough that the bar moves like the transfer, large enough that writing doesn't crawl.</remarks>
        private const int Chunk = 64 * 1024;

        private byte[] _bytes;
        private Action<long> _progress;

        public ProgressContent(byte[] bytes, Action<long> progress)
        {
            _bytes = bytes;
            _progress = progress;
        }

        protected override async System.Threading.Tasks.Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // The overload without a token writes without cancellation; HttpClient calls the
            // token-taking overload on .NET 8.
            await SerializeToStreamAsync(stream, context, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }

        protected override async System.Threading.Tasks.Task SerializeToStreamAsync(Stream stream, TransportContext context,
            System.Threading.CancellationToken cancellationToken)
        {
            var at = 0;
            while (at < _bytes.Length)
            {
                var count = Math.Min(Chunk, _bytes.Length - at);
                await stream.WriteAsync(_bytes.AsMemory(at, count), cancellationToken).ConfigureAwait(false);
                // The reported count is capped at the true length: for a 150 KiB body the calls
                // are 65536, 131072 and then 153600.
                _progress?.Invoke(at + count); // bytes handed over, not bytes delivered: HttpClient owns its own buffer
                // The position steps by a whole chunk even after a short last write; the loop
                // condition ends it anyway, since the position only needs to reach or pass the
                // length.
                at += Chunk;
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // A known length lets the body go out with a Content-Length rather than chunked
            // encoding.
            length = _bytes.Length;
            return true;
        }
    }
}
