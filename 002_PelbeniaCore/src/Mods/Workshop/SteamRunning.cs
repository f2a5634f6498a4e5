using System.ComponentModel;
using System.Diagnostics;
using Pelbenia.Core.Install;

namespace Pelbenia.Core.Mods.Workshop;

// Whether Steam is running. On Windows that is the process whose pid Steam publishes at `HKCU\Software\Valve\Steam\ActiveProcess`, never any other process of the same name.
public static class SteamRunning
{
	// A fixed answer, when set: nonempty and not `0` means running.
	public const string OverrideVariable = "PELBENIA_STEAM_RUNNING";

	private const string ActiveProcessKey = @"Software\Valve\Steam\ActiveProcess";

	public static bool Check(IRegistryReader? registry = null)
	{
		// The override comes before any platform check, so it decides on every system.
		if (Environment.GetEnvironmentVariable(OverrideVariable) is { Length: > 0 } forced)
			return forced != "0";
		if (OperatingSystem.IsWindows())
			return (registry ?? WindowsRegistryReader.Instance).CurrentUserDWord(ActiveProcessKey, "pid") is { } pid && pid != 0 && Alive((int)pid);
		if (OperatingSystem.IsLinux())
			// There is no registry value to ask on Linux, so the client's own process is the fact it has.
			return SteamClient.IsRunning();
		return OperatingSystem.IsMacOS() && Named("steam_osx");
	}

	private static bool Alive(int pid)
	{
		try
		{
			// A pid no longer in use throws ArgumentException, which reads as not running.
			using var process = Process.GetProcessById(pid);
			return !process.HasExited;
		}
		catch (Exception exc) when (exc is ArgumentException or InvalidOperationException or Win32Exception)
		{
			return false;
		}
	}

	private static bool Named(string name)
	{
		// The process objects are disposed; only the count is needed.
		var processes = Process.GetProcessesByName(name);
		foreach (var process in processes)
			process.Dispose();
		return processes.Length > 0;
	}
}
