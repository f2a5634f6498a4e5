using System.Net;
using System.Text;

namespace Pelbenia.Core.Reports;

public sealed partial class ReportStubServer
{
    /// <summary>
    /// Keeps what one request sent, waits <see cref="Delay"/>, then answers the way the reports
    /// server does: <c>{"id":"stub-N"}</c>, or the <see cref="FailWith"/> status with an
    /// <c>{"error":...}</c> body.
    /// </summary>
    private async Task Answer(HttpListenerContext context)
    {
        try
        {
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body, _stop.Token).ConfigureAwait(false);
            // A zip upload carries no form fields, so Content and Username stay null for it.
            lock (Received)
                Received.Add((body.ToArray(), context.Request.ContentType ?? "", null, null));

            if (Delay > TimeSpan.Zero)
                await Task.Delay(Delay, _stop.Token).ConfigureAwait(false);

            var fail = FailWith;
            var text = fail is { } status
                ? $"{{\"error\":\"stub: answering {status}\"}}"
                : $"{{\"id\":\"stub-{Interlocked.Increment(ref _count)}\"}}";
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = fail ?? 200;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, _stop.Token).ConfigureAwait(false);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or OperationCanceledException or IOException)
        {
            // The stub was stopped, or the client went away, while this request was answered.
        }
    }
}
