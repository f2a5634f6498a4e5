/*
 * Tests crash-report packaging and upload. ReportBuilder turns a list of sources into a zip that
 * ends with a description entry. Along the way it scrubs home paths out of logs, trims long logs,
 * and drops folders when the package would be too large. ReportUploader posts the bytes to an
 * endpoint derived from a base URL, with a fake handler answering for the server.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Pelbenia.Core.Reports;
using Xunit;

namespace Pelbenia.Core.Tests.Reports;

public class ReportTests {
    /// <summary>
    /// Every test shares this scrubber; the home folder given here is what log text gets rewritten
    /// to ~.
    /// </summary>
    private static readonly ReportScrubber Scrubber = new("/home/ana", "ana");

    private static string Write(string folder, string name, string text) {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void PackageHoldsTheScrubbedFilesAndItsDescription() {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var log = Write(folder, "game.log", "loading /home/ana/games/pelbenia\n");
        var saves = Directory.CreateDirectory(Path.Combine(folder, "save")).FullName;
        Write(saves, "savenfo.res", "raw /home/ana");

        // Three sources: a log, a save folder and a log path that does not exist.
        var package = ReportBuilder.Build(new ReportInfo { Game = "K1", Note = "it crashed" }, [
            new ReportSource("game.log", log, ReportSourceKind.Log, 1024),
            new ReportSource("save", saves, ReportSourceKind.Folder, 1024),
            new ReportSource("gone.log", Path.Combine(folder, "gone.log"), ReportSourceKind.Log, 1024),
        ], Scrubber);

        using var zip = new ZipArchive(new MemoryStream(package.Zip));
        // The log's home path became ~ while the file in the save folder kept its raw text, so
        // only the log was scrubbed.
        Assert.Equal("loading ~/games/pelbenia\n", new StreamReader(zip.GetEntry("game.log")!.Open()).ReadToEnd());
        Assert.Equal("raw /home/ana", new StreamReader(zip.GetEntry("save/savenfo.res")!.Open()).ReadToEnd());
        Assert.True(package.HasSave());
        // A missing source does not fail the build; it becomes a note instead.
        Assert.Contains("gone.log: not found", package.Notes);
        Assert.Contains("it crashed", package.Json);
        // The description entry is written after all the sources.
        Assert.Equal(ReportBuilder.InfoName, package.Entries[^1].Name);
    }

    [Fact]
    public void OversizedPackageLeavesItsFoldersOut() {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var saves = Directory.CreateDirectory(Path.Combine(folder, "save")).FullName;
        // Random bytes barely compress, so 200,000 of them keep the zip above the 100,000-byte
        // limit passed below.
        File.WriteAllBytes(Path.Combine(saves, "big.sav"), RandomNumberGenerator(200_000));
        var log = Write(folder, "game.log", "line\n");

        var package = ReportBuilder.Build(new ReportInfo(), [
            new ReportSource("game.log", log, ReportSourceKind.Log, 1024),
            new ReportSource("save", saves, ReportSourceKind.Folder, 1024),
        ], Scrubber, maxBytes: 100_000);

        Assert.False(package.HasSave());
        // The folder is dropped, the log stays, and exactly one note explains the drop.
        Assert.StartsWith("save left out: the report was", Assert.Single(package.Notes));
    }

    [Fact]
    public void LongLogKeepsBothEndsCutAtLines() {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // 400 lines of nine characters each, 3,600 in all, against a 200-byte cap.
        var text = string.Concat(Enumerable.Range(0, 400).Select(i => $"line {i:D3}\n"));
        var log = Write(folder, "game.log", text);

        var package = ReportBuilder.Build(new ReportInfo(), [new ReportSource("game.log", log, ReportSourceKind.Log, 200)], Scrubber);

        var entry = package.Entries[0];
        Assert.True(entry.Truncated);
        // SourceSize records the full original length even though the kept text is cut.
        Assert.Equal(text.Length, entry.SourceSize);
        using var zip = new ZipArchive(new MemoryStream(package.Zip));
        var kept = new StreamReader(zip.GetEntry("game.log")!.Open()).ReadToEnd();
        // The first and last lines survive whole with a marker between them, so the cut falls on
        // line ends.
        Assert.StartsWith("line 000\n", kept);
        Assert.EndsWith("line 399\n", kept);
        Assert.Contains("of the log cut by the report", kept);
    }

    private static byte[] RandomNumberGenerator(int length) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);

    /// <summary>
    /// Keeps the request and its body bytes for the asserts, then answers with a fixed status and
    /// body.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler {
        public HttpRequestMessage? Request { get; private set; }
        public byte[]? Sent { get; private set; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) {
            Request = request;
            Sent = await request.Content!.ReadAsByteArrayAsync(cancel);
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    [Fact]
    public async Task UploadReturnsTheServersId() {
        var server = new Answer(HttpStatusCode.OK, """{"id":"AB-12"}""");
        var endpoint = ReportUploader.EndpointFor("https://reports.example.invalid/base")!;
        var sent = new List<long>();

        // The progress callback reports bytes sent, here a single call with all 3.
        var result = await new ReportUploader(endpoint, new HttpClient(server)).SendAsync([1, 2, 3], "1.2.0 beta", "K1", sent.Add);

        Assert.True(result.Sent);
        Assert.Equal("AB-12", result.Id);
        // v1/report is appended to the path the base already has.
        Assert.Equal("https://reports.example.invalid/base/v1/report", server.Request!.RequestUri!.ToString());
        // The space in the version is removed, since a User-Agent product version cannot contain
        // one.
        Assert.Equal("1.2.0beta", server.Request.Headers.UserAgent.Single().Product!.Version);
        Assert.Equal([1, 2, 3], server.Sent);
        Assert.Equal([3L], sent);
    }

    [Theory]
    [InlineData(HttpStatusCode.RequestEntityTooLarge, """{"error":"too big"}""", "the server answered 413 (the report is too big): too big")]
    [InlineData(HttpStatusCode.OK, """{"id":"has space"}""", "the server's answer had no report id")]
    [InlineData(HttpStatusCode.OK, "not json", "the server's answer had no report id")]
    public async Task RefusalsAreReportedNotThrown(HttpStatusCode status, string body, string error) {
        // A refusal, an answer without an id, an id containing a space and a body that is not JSON
        // all come back in the result rather than as exceptions, with the numeric status kept.
        var uploader = new ReportUploader(ReportUploader.EndpointFor("https://r.example.invalid")!, new HttpClient(new Answer(status, body)));

        var result = await uploader.SendAsync([1], "1.0.0", "K1");

        Assert.False(result.Sent);
        Assert.Equal(error, result.Error);
        Assert.Equal((int)status, result.Status);
    }

    [Fact]
    public void EndpointNeedsAPlainWebBase() {
        // Another scheme, a query string or a blank base all give no endpoint.
        Assert.Null(ReportUploader.EndpointFor("ftp://r.example.invalid"));
        Assert.Null(ReportUploader.EndpointFor("https://r.example.invalid/?key=1"));
        Assert.Null(ReportUploader.EndpointFor(" "));
    }
}
