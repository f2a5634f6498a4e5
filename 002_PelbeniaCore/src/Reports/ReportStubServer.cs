using System.Net;

namespace Pelbenia.Core.Reports;

/// <summary>
/// A local HTTP server that stores what it is sent, so tests can assert on
/// what a report upload delivered.
/// </summary>
public sealed partial class ReportStubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private int _count;
    public List<(byte[] Body, string Type, string? Content, string? Username)> Received { get; } = [];
    
    public ReportStubServer()
    {
        // The port is chosen by the OS and then released, so another process could take it before
        // the listener starts.
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public int Port { get; }
    public string BaseAddress => $"http://127.0.0.1:{Port}/";

    /// <summary>When set, requests are answered with this status.</summary>
    public int? FailWith { get; set; }

    /// <summary>How long an answer waits before it is sent.</summary>
    public TimeSpan Delay { get; set; }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        // The loop ends when the listener is stopped, since GetContextAsync then throws, not only
        // when the token is cancelled.
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }

            // Each request is answered on its own task, so a Delay on one does not hold back the
            // others.
            _ = Task.Run(() => Answer(context));
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Stopping the listener ends the pending GetContextAsync and with it the Serve loop.
        try { _listener.Stop(); _listener.Close(); }
        catch (ObjectDisposedException) { }
        _stop.Dispose();
    }
}
