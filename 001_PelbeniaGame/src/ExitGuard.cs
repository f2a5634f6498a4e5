using System;
using System.Diagnostics;
using System.Threading;
using Pelbenia.Game.Launcher;
using Pelbenia.Game.Platform;
using Godot;

namespace Pelbenia.Game;

/// <summary>
/// Whether the game is going down. Touching a C++ object then would crash.
/// </summary>
internal static class ExitGuard
{
  /// <summary>
  /// Long enough that nothing flags a stuck exit when the drain finished. A drain still in
  /// flight after this is already worth reporting.
  /// </summary>
  private const int DrainTimeoutMs = 30000;

  /// <summary>
  /// How long the drain waits before it hides the window.
  /// </summary>
  private const int HideAfterMs = 200;
  /// <summary>
  /// Stays 0 until DrainWorkers sets it to 1; an int rather than a bool so it can go through
  /// Volatile.Read and Volatile.Write.
  /// </summary>
  private static int _exiting;
  /// <summary>
  /// Zero means no quit has been recorded yet; Mark relies on that.
  /// </summary>
  private static long _quitStart;
  private static volatile string _step = "Main's teardown";

  /// <summary>Seconds after the quit at which a still running exit is reported.</summary>
  private static readonly int[] ProgressSeconds = [5, 10, 20, 30, 45];

  /// <summary>
  /// How long the process waits for the teardown after a drain that finished before ending itself.
  /// </summary>
  private const int WatchdogSeconds = 60;

  /// <summary>
  /// How long the watchdog waits when the drain gave up instead.
  /// </summary>
  private const int StuckWatchdogSeconds = 15;

  /// <summary>True once shutdown has begun and managed code can no longer call into C++.</summary>
  public static bool Exiting => Volatile.Read(ref _exiting) != 0;

  /// <summary>
  /// Records when the quit was asked for, before Godot tears the tree down, so the time
  /// the exit then takes can be measured from a known point instead of guessed at.
  /// </summary>
  public static void BeginQuit()
  {
    // Only the first call stores a start time and starts the progress thread; later calls keep the
    // first time.
    if (Interlocked.CompareExchange(ref _quitStart, Stopwatch.GetTimestamp(), 0) != 0)
    {
      return;
    }

    // Read back so the thread measures from the stored start time.
    var quit = Volatile.Read(ref _quitStart);
    new Thread(() =>
    {
      foreach (var seconds in ProgressSeconds)
      {
        // Sleeps to a time fixed from the quit, not for a span, so the reports land at 5, 10, 20,
        // 30 and 45 s after the quit. After the 5 s report, the next sleep lasts only about 5 s
        // more.
        SleepUntil(quit + seconds * Stopwatch.Frequency);
        ToConsole($"exit: still running {seconds} s after the quit (last step: {_step})");
      }
    })
    {
      // A background thread does not hold the process open, so an exit that finishes cuts the
      // reports short.
      IsBackground = true,
      Name = "Pelbenia exit progress"
    }.Start();
  }

  private static double SinceQuit => Stopwatch.GetElapsedTime(Volatile.Read(ref _quitStart)).TotalMilliseconds;

  /// <summary>
  /// Records a step the exit has gone through, and flushes the log right away.
  /// </summary>
  public static void Mark(string step)
  {
    // Before BeginQuit there is no start to measure from, so steps are not logged.
    if (Volatile.Read(ref _quitStart) == 0)
    {
      return;
    }

    _step = step;
    ConsoleLog.Print($"exit: {step} {SinceQuit:0} ms after the quit");
    ConsoleLog.Flush(500);
  }

  /// <summary>
  /// Waits, up to <see cref="DrainTimeoutMs"/>, for the work Godot's worker thread pool
  /// already has queued, and hides the window once the wait takes longer than
  /// <see cref="HideAfterMs"/>.
  /// </summary>
  /// <returns>True when every task that was queued finished.</returns>
  public static bool DrainWorkers()
  {
    // Set first, so nothing from here on calls into C++.
    Volatile.Write(ref _exiting, 1);

    // Lets the drain be switched off.
    if (System.Environment.GetEnvironmentVariable("PELBENIA_EXIT_DRAIN") == "0")
    {
      return true;
    }

    var start = Stopwatch.GetTimestamp();
    // The empty task goes in behind the work already queued, and its completion is taken as the
    // sign that this work is done.
    var marker = WorkerThreadPool.AddTask(Callable.From(() => { }), false, "PelbeniaExitDrain");
    bool drained;
    var hid = false;
    // Polls instead of blocking, so the window can be hidden and the wait can end at
    // DrainTimeoutMs. After a timeout, drained is left false by the last check.
    while (!(drained = WorkerThreadPool.IsTaskCompleted(marker))
           && Stopwatch.GetElapsedTime(start).TotalMilliseconds < DrainTimeoutMs)
    {
      // The window is hidden at most once per drain.
      if (!hid && Stopwatch.GetElapsedTime(start).TotalMilliseconds > HideAfterMs)
      {
        hid = true;
        NativeWindow.Hide();
      }

      Thread.Sleep(2);
    }

    // A completed task still has to be waited on to be released.
    if (drained)
    {
      WorkerThreadPool.WaitForTaskCompletion(marker);
    }

    var seconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
    var hidden = hid ? " (the window hidden meanwhile)" : "";
    ConsoleLog.Print(drained
      ? $"exit: Godot's queued background work done in {seconds:0} ms{hidden}"
      : $"exit: Godot's queued background work not done after {seconds:0} ms{hidden}; quitting anyway");
    // Runs whether or not the drain finished, after the result is logged.
    SlowOnPurpose();
    return drained;
  }

  /// <summary>
  /// Holds the process, with the window hidden, for the milliseconds PELBENIA_EXIT_SLOW gives,
  /// so a slow exit can be reproduced.
  /// </summary>
  private static void SlowOnPurpose()
  {
    var spec = System.Environment.GetEnvironmentVariable("PELBENIA_EXIT_SLOW");
    // An unset, non-numeric, zero or negative value adds no delay.
    if (!int.TryParse(spec, System.Globalization.NumberStyles.Integer,
          System.Globalization.CultureInfo.InvariantCulture, out var ms)
        || ms <= 0)
    {
      return;
    }

    NativeWindow.Hide();
    ConsoleLog.Print($"exit: waiting {ms} ms on purpose (PELBENIA_EXIT_SLOW)");
    Thread.Sleep(ms);
  }

  /// <summary>
  /// Backstop for a teardown that never ends: a background thread that ends the process once
  /// its wait has passed.
  /// </summary>
  public static void StartWatchdog(bool drained)
  {
    if (System.Environment.GetEnvironmentVariable("PELBENIA_EXIT_WATCHDOG") == "0")
    {
      return;
    }

    // A shorter wait when the drain already gave up.
    var seconds = drained ? WatchdogSeconds : StuckWatchdogSeconds;
    // Fires 60 s after a finished drain, or 15 s after one that gave up, unless the process is
    // gone by then.
    new Thread(() =>
    {
      Thread.Sleep(seconds * 1000);
      End(
        $"exit: still running {seconds} s after the drain (last step: {_step}); ending the process");
    })
    {
      IsBackground = true,
      Name = "Pelbenia exit watchdog"
    }.Start();
  }

  private static void SleepUntil(long timestamp)
  {
    // A time already past gives a negative span, which Thread.Sleep would reject, so it is
    // skipped.
    var ticks = timestamp - Stopwatch.GetTimestamp();
    if (ticks > 0)
    {
      Thread.Sleep(TimeSpan.FromSeconds((double)ticks / Stopwatch.Frequency));
    }
  }

  /// <summary>
  /// Writes to standard error rather than the log, ignoring any failure to do so.
  /// </summary>
  private static void ToConsole(string line)
  {
    // Called from background threads during shutdown; any exception is caught, so a failed write
    // does not reach those threads as an unhandled exception.
    try
    {
      Console.Error.WriteLine(line);
      Console.Error.Flush();
    }
    catch (Exception)
    {
    }
  }

  /// <summary>
  /// Ends the process with the reason on the console, rather than quitting through Godot.
  /// </summary>
  public static void End(string why)
  {
    ToConsole(why);
    // Kill ends the process at once, so none of Godot's remaining teardown runs.
    Process.GetCurrentProcess().Kill();
  }
}
