/*
 * Downloads the objects for one commit from a git server over HTTPS and writes them to disk as a
 * packfile. ShallowPackAsync posts the body built by Request and hands the streamed answer to
 * ReadResponse. ReadResponse removes the pkt-line and side-band framing and writes only the pack
 * bytes. ReadExactly supplies the fixed-size reads that ReadResponse depends on. If anything
 * throws once the try begins, the file at packPath is deleted and the exception is rethrown.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Pelbenia.Core.IO.Git;

/// <summary>
/// Talks the git smart protocol (version 2) over plain https: asks the server for one
/// commit, in a single packfile, without anything before the commit itself.
/// </summary>
public static class GitFetch
{
    public static async Task ShallowPackAsync(
        HttpClient               http,
        string                   repositoryUrl,
        string                   commit,
        string                   packPath,
        string                   userAgent,
        Action<long, long?>?     progress,
        CancellationToken        ct)
    {
        // TrimEnd means a URL given with or without a trailing slash reaches the same endpoint,
        // with no doubled slash.
        using var request = new HttpRequestMessage(
            HttpMethod.Post, repositoryUrl.TrimEnd('/') + "/git-upload-pack");

        request.Content = new ByteArrayContent(Request(commit));
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/x-git-upload-pack-request");

        request.Headers.Accept.ParseAdd("application/x-git-upload-pack-result");
        // The version 2 fetch command that Request writes depends on this header.
        request.Headers.TryAddWithoutValidation("Git-Protocol", "version=2");
        request.Headers.UserAgent.ParseAdd(userAgent);

        try
        {
            // ResponseHeadersRead lets the pack stream into the file as it arrives instead of
            // first being buffered whole in memory.
            using var response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"the server answered {(int)response.StatusCode} {response.ReasonPhrase}",
                    null, response.StatusCode);

            // This may be null, and it is passed to progress unchanged. It counts the whole framed
            // body, so the pack bytes written stay somewhat below it.
            long? total = response.Content.Headers.ContentLength;

            await using var body = await response.Content.ReadAsStreamAsync(ct)
                .ConfigureAwait(false);

            // CreateNew makes this throw an IOException if a file already exists at packPath,
            // instead of overwriting it.
            await using var pack = new FileStream(
                packPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                65536, true);

            await ReadResponse(body, pack, total, progress, ct).ConfigureAwait(false);
        }
        catch
        {
            // Only IO and access errors from the delete are swallowed, so the caller sees the
            // original exception.
            try { File.Delete(packPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    // ---------------- the wire ----------------

    /// <summary>The body of the request, in git's pkt-line framing.</summary>
    internal static byte[] Request(string commit)
    {
        // Uppercase hex passes this check and is lowercased where the want line is written.
        if (commit.Length != 40 || !commit.All(Uri.IsHexDigit))
            throw new ArgumentException("a commit is 40 hex digits", nameof(commit));

        var lines = new StringBuilder();
        // Each pkt-line is prefixed by its total length in four lowercase hex digits, counting
        // those four. For example, "done\n" is 5 bytes and goes out as "0009done\n".
        void Line(string s) => lines.Append((s.Length + 4).ToString("x4")).Append(s);

        Line("command=fetch\n");
        lines.Append("0001");                 // delimiter: the arguments follow

        Line("ofs-delta\n");
        // A depth of 1 asks for the commit without any of its parents.
        Line("deepen 1\n");
        Line("no-progress\n");
        Line("want " + commit.ToLowerInvariant() + "\n");
        Line("done\n");

        lines.Append("0000");                 // and that's all there is
        // ASCII is enough because the commit was checked to be hex and every other piece is fixed
        // text.
        return Encoding.ASCII.GetBytes(lines.ToString());
    }

    /// <summary>
    /// Walks the packets of the answer, telling apart the band-2 progress lines, the
    /// band-3 errors, the 'ERR ' lines and the pack that the band-1 lines wrap. Everything
    /// else the answer carries before the pack is discarded.
    /// </summary>
    internal static async Task ReadResponse(
        Stream               body,
        Stream               pack,
        long?                total,
        Action<long, long?>? progress,
        CancellationToken    ct)
    {
        var header = new byte[4];
        var line   = new byte[65520];       // the most a pkt-line carries
        // This stays false until the "packfile" section line is seen. Text lines before it are
        // skipped unless they start with "ERR ".
        bool inPack = false;
        long written = 0, reported = 0;

        while (true)
        {
            await ReadExactly(body, header, 4, ct).ConfigureAwait(false);
            // A header such as "0009" parses to 9. A header that isn't hex makes the answer
            // invalid.
            if (!int.TryParse(Encoding.ASCII.GetString(header),
                              System.Globalization.NumberStyles.HexNumber, null, out int size))
                throw new InvalidDataException("the server's answer isn't a git fetch response");

            if (size == 0)                    // flush: the end of what this server says
            {
                if (inPack) break;
                throw new InvalidDataException("the server sent no pack");
            }

            // In protocol version 2, "0001" separates sections and "0002" ends a response.
            if (size is 1 or 2)               // delimiter / response end: no payload
                continue;

            // Sizes 3 and under are impossible here, since the header alone takes 4 bytes.
            if (size < 4 || size - 4 > line.Length)
                throw new InvalidDataException("the server's answer isn't a git fetch response");

            int length = size - 4;
            await ReadExactly(body, line, length, ct).ConfigureAwait(false);

            if (!inPack)
            {
                string text = Encoding.ASCII.GetString(line, 0, length).TrimEnd('\n');
                if (text == "packfile")
                {
                    inPack = true;
                    continue;
                }
                if (text.StartsWith("ERR ", StringComparison.Ordinal))
                    throw new InvalidDataException("the server refused: " + text[4..]);
                continue;
            }

            // An empty "0004" packet has no band byte, so it must be skipped before line[0] is
            // read.
            if (length == 0)
                continue;

            byte band = line[0];
            switch (band)
            {
                case 1:                        // the pack itself
                    await pack.WriteAsync(line.AsMemory(1, length - 1), ct).ConfigureAwait(false);
                    written += length - 1;
                    // With full 65519-byte pack chunks, the first report comes after the fifth
                    // chunk, at 327595 bytes, because four chunks fall just short of 262144.
                    if (written - reported >= 256 * 1024)
                    {
                        reported = written;
                        progress?.Invoke(written, total);
                    }
                    break;

                case 2:                        // remote progress, discarded
                    break;

                case 3:                        // fatal, and the connection ends here
                    throw new InvalidDataException(
                        "the server reported an error: " +
                        Encoding.UTF8.GetString(line, 1, length - 1).TrimEnd('\n'));

                default:
                    throw new InvalidDataException("the server's answer isn't a git fetch response");
            }
        }

        // The loop only leaves through the break, so the caller always gets the final count even
        // when little was written since the last report.
        progress?.Invoke(written, total);
    }

    private static async Task ReadExactly(
        Stream body, byte[] buffer, int count, CancellationToken ct)
    {
        int at = 0;
        while (at < count)
        {
            // ReadAsync may return fewer bytes than requested, so the loop continues until count
            // bytes are filled.
            int n = await body.ReadAsync(buffer.AsMemory(at, count - at), ct)
                .ConfigureAwait(false);
            if (n == 0)
                throw new InvalidDataException("the server's answer was cut short");
            at += n;
        }
    }
}
