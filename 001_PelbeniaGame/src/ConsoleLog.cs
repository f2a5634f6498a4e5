using System;
using System.Collections.Concurrent;
using System.Threading;
using Pelbenia.Core.Automation;
using Godot;

namespace Pelbenia.Game;

/// <summary>Console output funnel: lines are queued so printing never stalls a frame, and one background thread prints them in order through
/// GD.Print. Flush waits for the queued tail.</summary>
public static class ConsoleLog
{
    private static readonly BlockingCollection<string> _lines = new();
    private static int _pending;
    /// <summary>
    /// The writer thread starts with the class's static initialisation and runs for the rest of the
    /// process.
    /// </summary>
    private static readonly Thread _writer = StartWriter();

    private static Thread StartWriter()
    {
        var thread = new Thread(() =>
        {
            foreach (var line in _lines.GetConsumingEnumerable())
            {
                try { GD.Print(line); }
                catch (Exception) { }
                Interlocked.Decrement(ref _pending);
            }
        }) { IsBackground = true, Name = "Pelbenia console" };
        thread.Start();
        return thread;
    }

    /// <summary>An optional tap that receives every printed line; null when unused.</summary>
    public static LogTap? Tap { get; set; }

    /// <summary>True on the console's writer thread itself.</summary>
    public static bool IsWriterThread => Thread.CurrentThread == _writer;

    /// <summary>Queue a line. Never blocks the caller: the writer thread prints at its leisure.</summary>
    public static void Print(string line)
    {
        // Reading the field forces static initialisation, so the writer exists before the first
        // line is queued.
        _ = _writer;
        // The count rises before the line is queued, so Flush can never see zero while a line is
        // still waiting.
        Interlocked.Increment(ref _pending);
        Tap?.Add(line);
        _lines.Add(line);
    }

    /// <summary>Block until every queued line has been written or the timeout passes.</summary>
    public static void Flush(int timeoutMs = 2000)
    {
        var deadline = System.Environment.TickCount64 + timeoutMs;
        // TickCount64 does not wrap, so the deadline holds, and Flush gives up after the timeout
        // even if lines remain.
        while (Volatile.Read(ref _pending) > 0 && System.Environment.TickCount64 < deadline)
            Thread.Sleep(1);
    }
}
