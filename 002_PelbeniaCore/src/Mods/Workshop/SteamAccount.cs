using Pelbenia.Core.Install;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Mods.Workshop;

// The Steam account whose workshop downloads this run uses.
public sealed record SteamAccount(uint Id, SteamAccountSource Source)
{
	// Every individual account's 64-bit Steam id is its 32-bit account number plus this.
	public const ulong IndividualBase = 76561197960265728;

	private const string ActiveProcessKey = @"Software\Valve\Steam\ActiveProcess";

	// The first tier that answers wins: the registry value the running Steam keeps, then Steam's own `registry.vdf`, then the last login in `config/loginusers.vdf`. A missing, unreadable or zero value falls through to the next tier.
	public static SteamAccount? Current(IRegistryReader registry, IReadOnlyList<string> steamFolders, string? home = null)
	{
		registry ??= WindowsRegistryReader.Instance;
		// A zero ActiveUser means no one is logged in, so the next tier is tried.
		if (registry.CurrentUserDWord(ActiveProcessKey, "ActiveUser") is { } running && running != 0)
			return new(running, SteamAccountSource.RunningSteam);

		// Steam's own copy of its registry values, the only one there is on Linux and macOS.
		var files = steamFolders.Select(s => Path.Combine(s, "registry.vdf")).ToList();
		// The home folder's `.steam/registry.vdf` is tried after every Steam folder's own copy.
		if (home is not null)
			files.Add(Path.Combine(home, ".steam", "registry.vdf"));
		foreach (var file in files)
			if (ReadVdf(file) is { } root && ActiveUserOf(root) is { } active && active != 0)
				return new(active, SteamAccountSource.RunningSteam);

		// Login history is the weakest tier, reported as LastLogin rather than RunningSteam.
		foreach (var folder in steamFolders)
			if (PathUtil.ResolveCaseInsensitive(folder, "config/loginusers.vdf") is { } users && ReadVdf(users) is { } doc && LastLogin(doc) is { } login)
				return new(login, SteamAccountSource.LastLogin);
		return null;
	}

	// The account on this machine, looked for in Steam's registered folder and the default Steam folders.
	public static SteamAccount? OnThisMachine()
		=> Current(WindowsRegistryReader.Instance, MachineSteamFolders(), OperatingSystem.IsWindows() ? null : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

	public static IReadOnlyList<string> MachineSteamFolders()
	{
		var folders = new List<string>();
		if (WindowsRegistryReader.Instance.CurrentUser(@"Software\Valve\Steam", "SteamPath") is { Length: > 0 } path)
			folders.Add(path);
		folders.AddRange(InstallDetector.DefaultSteamFolders());
		return folders;
	}

	// Account number, not 64-bit id, is what the registry's `ActiveUser` holds.
	internal static uint? ActiveUserOf(VdfNode root)
		=> root["Registry"]?["HKCU"]?["Software"]?["Valve"]?["Steam"]?["ActiveProcess"] is { } process && uint.TryParse(process.Get("ActiveUser"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var active) ? active : null;

	// The account Steam remembers logging in as last: `MostRecent` is Steam's own flag, the newest `timestamp` the fallback.
	internal static uint? LastLogin(VdfNode root)
	{
		if (root["users"] is not { } users)
			return null;
		uint? best = null;
		var bestStamp = long.MinValue;
		// Keys that are not individual 64-bit ids are skipped without ending the search.
		foreach (var (key, account) in users.Children)
		{
			if (AccountOf(key) is not { } id)
				continue;
			// A `MostRecent` account wins at once, even over a later timestamp seen before it.
			if (account.Get("MostRecent") == "1")
				return id;
			// A missing or unreadable timestamp counts as 0, so such an account still wins when no
			// other has one.
			var stamp = long.TryParse(account.Get("timestamp"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var time) ? time : 0;
			// On equal timestamps the first account read is kept.
			if (best is null || stamp > bestStamp)
				(best, bestStamp) = (id, stamp);
		}
		return best;
	}

	// Only what fits in a 32-bit account number.
	public static uint? AccountOf(string steamId64)
		=> ulong.TryParse(steamId64, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) && id > IndividualBase && id - IndividualBase <= uint.MaxValue
			? (uint)(id - IndividualBase)
			: null;

	/// <summary>
	/// An absent, unreadable or malformed file reads as null so the caller falls through to the
	/// next tier.
	/// </summary>
	private static VdfNode? ReadVdf(string path)
	{
		try
		{
			return File.Exists(path) ? Vdf.Parse(File.ReadAllText(path)) : null;
		}
		catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			return null;
		}
	}
}
