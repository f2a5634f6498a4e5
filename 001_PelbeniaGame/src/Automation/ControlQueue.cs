using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Pelbenia.Game.Automation;

/// <summary>One request from the socket: a command line and where its replies go.</summary>
public sealed class ControlRequest
{
    public ControlRequest(string line, string source, Action<IReadOnlyList<string>> respond)
    {
        Line = line;
        Source = source;
        Respond = respond;
    }

    /// <summary>The command line as read (unframed).</summary>
    public string Line { get; }
    /// <summary>Where the request came from, for the console log.</summary>
    public string Source { get; }
    /// <summary>Delivers the reply lines back to whoever sent the request.</summary>
    public Action<IReadOnlyList<string>> Respond { get; }
}

/// <summary>A loopback TCP control endpoint: one client at a time, requests queued from a receive thread
/// for the game thread to answer, replies written straight back.</summary>
public sealed class ControlServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Thread _thread;
    private volatile bool _stopping;

    public ControlServer(int port)
    {
        Port = port;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _thread = new Thread(Serve) { IsBackground = true, Name = "Pelbenia control" };
        _thread.Start();
    }

    /// <summary>The endpoint's port.</summary>
    public int Port { get; }

    /// <summary>Requests waiting for the game thread, oldest first.</summary>
    public ConcurrentQueue<ControlRequest> Requests { get; } = new();

    private void Serve()
    {
        while (!_stopping)
        {
            TcpClient client;
            // Stop on the listener makes the accept throw; while stopping, that ends the loop, and
            // any other socket error only drops that attempt.
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) when (_stopping) { break; }
            catch (SocketException) { continue; }
            try
            {
                // Clients are served one at a time on this thread, so a second connection waits
                // until the first one closes.
                using (client)
                    Talk(client);
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
                // A client that hangs up mid-line costs nothing but its own connection.
            }
        }
    }

    private void Talk(TcpClient client)
    {
        client.NoDelay = true;
        using NetworkStream stream = client.GetStream();
        using StreamReader reader = new(stream, new System.Text.UTF8Encoding(false));
        using StreamWriter writer = new(stream, new System.Text.UTF8Encoding(false)) { NewLine = "\n", AutoFlush = false };
        ConsoleLog.Print($"control: client connected from {client.Client.RemoteEndPoint}");
        while (!_stopping)
        {
            string line = reader.ReadLine();
            // A null line means the client closed its end.
            if (line == null) break;
            using ManualResetEventSlim done = new();
            // Written by the game thread inside the callback; reading it after done is set is
            // ordered by the event.
            IReadOnlyList<string> reply = null;
            Requests.Enqueue(new ControlRequest(line, "tcp", lines =>
            {
                reply = lines;
                done.Set();
            }));
            // Wait for the game thread to answer. The timeout only keeps a stopping server from
            // waiting on a reply that will never come.
            while (!done.Wait(250))
                if (_stopping) return;
            // Replies are buffered and flushed once, so each reply goes out as a whole.
            foreach (string written in reply) writer.WriteLine(written);
            writer.Flush();
        }
        ConsoleLog.Print("control: client disconnected");
    }

    public void Dispose()
    {
        _stopping = true;
        // Stopping the listener releases a blocked accept; a client that is connected leaves
        // within 250 ms of its next wait, or when its read fails.
        _listener.Stop();
    }
}
