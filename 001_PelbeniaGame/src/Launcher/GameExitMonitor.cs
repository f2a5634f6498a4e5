/*
 * Logs what the game does while it takes its time exiting. Start opens the process and hands it to
 * a background thread. Watch owns and disposes that process, and ends quietly if the process stops
 * being readable. Run takes a first snapshot, then polls every SampleMs until exit: it logs deltas
 * from SlowMs onward, writes one dump after DumpMs, and at the end logs a whole-exit summary,
 * adding the GLCache report on Windows if the exit was slow. Take builds each Sample, and Delta
 * and Mb turn pairs of samples into text.
 */
using System.Runtime.InteropServices;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// Watches the game while the launcher closes it, so that when it takes a long time, the log says
/// what the game was doing: how much memory it held, how much CPU it used, whether it wrote or
/// read the disk, whether the NVIDIA shader cache grew.
/// </summary>
public static class GameExitMonitor
{
	/// <summary>
	/// Elapsed time at which the first progress line is due, and the minimum exit time for the
	/// GLCache report.
	/// </summary>
	private const int SlowMs = 2000;

	/// <summary>
	/// Gap between progress lines after the first.
	/// </summary>
	private const int EveryMs = 5000;

	/// <summary>
	/// Elapsed time after which a single dump is written.
	/// </summary>
	private const int DumpMs = 10000;

	/// <summary>
	/// Poll interval passed to WaitForExit, and so the spacing between samples.
	/// </summary>
	private const int SampleMs = 250;

	/// <summary>
	/// Begins watching a process.
	/// </summary>
	/// <param name="processId">The game's process id.</param>
	public static void Start(int processId)
	{
		System.Diagnostics.Process process;
		try
		{
			// If the id is unknown or the process is already gone, no thread is started and
			// nothing is logged.
			process = System.Diagnostics.Process.GetProcessById(processId);
		}
		catch (ArgumentException)
		{
			return;
		}
		catch (InvalidOperationException)
		{
			return;
		}

		// A background thread does not keep the launcher alive if the game hangs.
		var thread = new System.Threading.Thread(() => Watch(process))
		{
			IsBackground = true,
			Name = "GameExitMonitor"
		};
		thread.Start();
	}

	private static void Watch(System.Diagnostics.Process process)
	{
		using (process)
		{
			try
			{
				Run(process);
			}
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.IOException or UnauthorizedAccessException or NotSupportedException)
			{
				ConsoleLog.Print($"launcher: the game's way out: no more samples ({ex.GetType().Name}: {ex.Message})");
			}
		}
	}

	private static void Run(System.Diagnostics.Process process)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		var started = DateTime.UtcNow;
		// Without a first snapshot there is no baseline for any delta, so nothing is logged.
		if (Take(process, 0L) is not Sample first)
		{
			return;
		}

		var peak = 0L;
		try
		{
			// Reading the peak can fail once the process has exited; it then stays 0.
			peak = process.PeakPagedMemorySize64;
		}
		catch (InvalidOperationException)
		{
		}

		ConsoleLog.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"launcher: the game's way out begins: private {Mb(first.Private)} MB (peak {Mb(peak)} MB), working set {Mb(first.WorkingSet)} MB, cpu {first.User.TotalSeconds:0}+{first.Kernel.TotalSeconds:0} s over the session, {first.Threads} threads, {first.Handles} handles"));
		var last = first;
		var lastReported = first;
		// Example: a sample at 2010 ms prints a line, which sets the next report to 7010 ms.
		long nextReport = SlowMs;
		var dumped = false;
		while (!process.WaitForExit(SampleMs))
		{
			if (Take(process, clock.ElapsedMilliseconds) is not Sample sample)
			{
				break;
			}

			last = sample;
			// Each line reports the delta since the previous line, not since the start.
			if (sample.Ms >= nextReport)
			{
				ConsoleLog.Print($"launcher: the game still closing after {sample.Ms} ms: {Delta(lastReported, sample)}, {sample.Threads} threads, {sample.Handles} handles");
				lastReported = sample;
				nextReport = sample.Ms + EveryMs;
			}

			// The dumped flag limits this to one dump per exit, however long it takes.
			if (!dumped && sample.Ms >= DumpMs)
			{
				dumped = true;
				Dump(process, sample.Ms);
			}
		}

		var ended = clock.ElapsedMilliseconds;
		// If the final snapshot fails, the summary uses the last sample from the loop.
		var exited = Take(process, ended) ?? last;
		ConsoleLog.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"launcher: the game's way out took {ended} ms: {Delta(first, exited)}"));
		if (ended >= SlowMs && OperatingSystem.IsWindows())
		{
			ConsoleLog.Print("launcher: the game's way out: " + NvidiaCacheText(started));
		}
	}

	private static Sample? Take(System.Diagnostics.Process process, long ms)
	{
		try
		{
			process.Refresh();
			var read = 0UL;
			var written = 0UL;
			var other = 0UL;
			// I/O counters are read only on Windows; elsewhere they stay 0, so read, wrote and
			// other I/O print 0 MB.
			if (OperatingSystem.IsWindows() && GetProcessIoCounters(process.Handle, out var io))
			{
				read = io.ReadTransferCount;
				written = io.WriteTransferCount;
				other = io.OtherTransferCount;
			}

			// After exit, memory, threads and handles are recorded as 0 instead of queried; CPU
			// times are still read.
			var exited = process.HasExited;
			return new Sample(ms, process.UserProcessorTime, process.PrivilegedProcessorTime, exited ? 0L : process.PrivateMemorySize64, exited ? 0L : process.WorkingSet64, read, written, other, exited ? 0 : process.Threads.Count, exited ? 0 : process.HandleCount);
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	private static string Delta(Sample a, Sample b) =>
		string.Create(System.Globalization.CultureInfo.InvariantCulture, $"cpu +{(b.User - a.User).TotalMilliseconds:0}+{(b.Kernel - a.Kernel).TotalMilliseconds:0} ms (user+kernel), private {Mb(a.Private)} -> {Mb(b.Private)} MB, working set {Mb(a.WorkingSet)} -> {Mb(b.WorkingSet)} MB, read {Mb((long)(b.Read - a.Read))} MB, wrote {Mb((long)(b.Written - a.Written))} MB, other I/O {Mb((long)(b.Other - a.Other))} MB");

	/// <summary>
	/// Whole mebibytes; for example 3145728 bytes gives "3".
	/// </summary>
	private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

	private static void Dump(System.Diagnostics.Process process, long ms)
	{
		// A dump is written only on Windows, into an existing LauncherWatchdog.DumpFolder.
		if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(LauncherWatchdog.DumpFolder) || !System.IO.Directory.Exists(LauncherWatchdog.DumpFolder))
		{
			return;
		}

		try
		{
			var path = LauncherWatchdog.NewDumpFile(LauncherWatchdog.DumpFolder, "game-exit");
			var error = LauncherWatchdog.MiniDump(process, path);
			// Success requires error 0 and the file on disk; the size is shown in KB by integer
			// division.
			ConsoleLog.Print(error == 0 && System.IO.File.Exists(path) ? $"launcher: the game still closing after {ms} ms; its threads dumped to {path} ({new System.IO.FileInfo(path).Length / 1024} KB, native stacks)" : $"launcher: the game still closing after {ms} ms; no dump (MiniDumpWriteDump: error {error})");
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
		{
			ConsoleLog.Print($"launcher: the game still closing after {ms} ms; no dump ({ex.Message})");
		}
	}

	private static string NvidiaCacheText(DateTime sinceUtc)
	{
		try
		{
			var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "GLCache");
			if (!System.IO.Directory.Exists(folder))
			{
				return "no NVIDIA GLCache folder";
			}

			var files = new System.IO.DirectoryInfo(folder).GetFiles("*", System.IO.SearchOption.AllDirectories);
			var total = files.Sum(f => f.Length);
			// Uses a one-second margin before the session start and sorts largest first, so
			// recent[0] is the biggest file written meanwhile.
			var recent = files.Where(f => f.LastWriteTimeUtc >= sinceUtc.AddSeconds(-1)).OrderByDescending(f => f.Length).ToList();
			// The largest file is named with its parent folder's name in front.
			var largest = recent.Count > 0 ? $", the largest {System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(recent[0].FullName))}/{recent[0].Name} ({Mb(recent[0].Length)} MB)" : "";
			return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"NVIDIA GLCache: {recent.Count} file(s) written meanwhile, {Mb(recent.Sum(f => f.Length))} MB{largest}; the cache {files.Length} files, {Mb(total)} MB");
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
		{
			return "NVIDIA GLCache not read (" + ex.Message + ")";
		}
	}

	/// <summary>
	/// Ms is stopwatch time since Run began, so the first sample has 0.
	/// </summary>
	private readonly record struct Sample(long Ms, TimeSpan User, TimeSpan Kernel, long Private, long WorkingSet, ulong Read, ulong Written, ulong Other, int Threads, int Handles);

	/// <summary>
	/// Six ulong fields in the order GetProcessIoCounters fills them; only the transfer counts are
	/// read.
	/// </summary>
	private struct IoCounters
	{
		public ulong ReadOperationCount;

		public ulong WriteOperationCount;

		public ulong OtherOperationCount;

		public ulong ReadTransferCount;

		public ulong WriteTransferCount;

		public ulong OtherTransferCount;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool GetProcessIoCounters(nint process, out IoCounters counters);
}
