using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods.TslPatcher;
using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Core.Mods;

// The one answer to "which mods does this start run, and what does running them take?", so that every way of starting the game asks it and answers it alike.
public static class RunMods
{
	// Only one option can turn the mods off: `--nomods`. The mods are resolved no more than that.
	public static RunModsRequest Request(GameKind game, string installRoot, IReadOnlyList<string> searchFrom, IReadOnlyDictionary<string, string> options, bool checkRun)
		=> new(game, installRoot, searchFrom, LauncherPaths.ForRun(options.GetValueOrDefault("userdir")))
		{
			ContentMods = options.GetValueOrDefault("contentmod"),
			NoMods = options.ContainsKey("nomods"),
			CheckRun = checkRun,
			// What the player subscribed to is read along with what they enabled, unless the mods are off.
			Workshop = options.ContainsKey("nomods") ? null
				: WorkshopLibrary.ForRun(game, installRoot, options.GetValueOrDefault("workshoplibrary"), checkRun)?.ScanCurrent(),
		};

	// A line that names an account (`player`) or a folder to play from (`userdir`) is speaking for a player of its own.
	public static bool IsToolPlayer(IReadOnlyDictionary<string, string> options)
		=> options.ContainsKey("player") || NonBlank(options.GetValueOrDefault("userdir"));

	/// <summary>
	/// Only an empty string counts as blank here; a value of spaces still names a folder.
	/// </summary>
	private static bool NonBlank(string? value)
		=> value is { Length: > 0 };

	// A tool line that speaks for a player runs with the player's mods; any other is a check run, and with no content mods named it runs none.
	public static RunModsRequest ToolRequest(GameKind game, string installRoot, IReadOnlyList<string> searchFrom, IReadOnlyDictionary<string, string> options)
	{
		// A line speaking for a player is never a check run, so the player's own choices are read.
		var player = IsToolPlayer(options);
		var request = Request(game, installRoot, searchFrom, options, checkRun: !player);

		// A check run with no content mods named, or only whitespace, runs nothing rather than the
		// default-on set.
		return player || !string.IsNullOrWhiteSpace(request.ContentMods) ? request : request with { NoMods = true };
	}

	public static RunModsList Resolve(RunModsRequest request, Action<string>? log = null)
	{
		// The content mods are read first because both the no-mods and the check-run branches
		// still run them.
		var content = ModPatcher.ReadList(request.ContentMods, request.SearchFrom);

		if (request.NoMods)
		{
			// No shipped list is read at all: only the content mods run, if any.
			return content.Count > 0
				? new RunModsList(RunModsSource.ContentMods, content)
				: new RunModsList(RunModsSource.None, Array.Empty<Mod>());
		}

		var shipped = ModCatalog.FindShipped(request.SearchFrom);

		// A check run reads only the shipped catalog: the player's mods folder and workshop items
		// are not passed.
		if (request.CheckRun)
		{
			var checkCatalog = ModCatalog.Load(shipped, null, request.Game);
			return new RunModsList(RunModsSource.CheckRun, checkCatalog.ForCheckRun(content));
		}

		// Named content mods replace the player's choices outright; nothing from the catalog is
		// added to them.
		if (content.Count > 0)
			return new RunModsList(RunModsSource.ContentMods, content);

		// The player's choice for this game and this install folder, if there is one; the first
		// match wins.
		var chosen = request.Paths.Sources().List().FirstOrDefault(r => r.Game == request.Game && GameSources.SameFolder(r.Path, request.InstallRoot));

		// A workshop library that was found says what it holds.
		var workshop = request.Workshop;
		if (workshop is { Found: true } && log is not null)
			log(workshop.Describe());

		// Catalog entries with a problem are left out, and the transcript says why.
		var catalog = ModCatalog.Load(shipped, request.Paths.ModsDirectory(request.Game), request.Game, request.Workshop?.Installed);
		foreach (var entry in catalog.Entries.Where(e => e.Problem is not null))
			log?.Invoke("mod " + entry.Id + ": left out: " + entry.Problem);
		var enabled = catalog.ForRun(chosen?.Mods);

		// With no chosen entry and nothing enabled the run is vanilla; a chosen entry that enables
		// nothing still reports as the player's.
		return chosen is null && enabled.Count == 0
			? new RunModsList(RunModsSource.None, Array.Empty<Mod>())
			: new RunModsList(RunModsSource.Player, enabled, Known, chosen);

		// Whether the catalog has an entry of this id.
		bool Known(string id) => catalog.Entries.Any(e => e.Id == id);
	}

	// The one translation every start, dock and tool run follows the mods through: what the capabilities and requirements allow, then the TSLPatcher cache, then a warning for each incompatibility.
	// `installFingerprint` is the game's identity this run relies on (`GameFiles.Fingerprint(install)`).
	// `playerModsRoot` is the player's own mods folder, `LauncherPaths.PlayerModsRoot` when not given; a run not driven by the player's choices leaves out a managed mod there whose TSLPatcher output is not current, since a running game reads it.
	// `hold` is passed on to the TSLPatcher cache's locks; `log` is the transcript's sink.
	public static RunModsStart Start(GameInstall install, RunModsList list, string installFingerprint, Action<string>? log = null, string? playerModsRoot = null, ModFolderLocks hold = default)
	{
		// A vanilla run skips every step below, so no capability or cache work happens.
		if (list.Source == RunModsSource.None)
			return new RunModsStart(Array.Empty<Mod>(), Array.Empty<ModLeftOut>(), Array.Empty<string>(), null);

		var supports = ModCapabilities.For(install.Game, install.TslInstallPath is not null, install.DialogLanguage);
		var capable = ModRequirements.ForStart(list.Mods, supports, log, list.Installed);
		var mods = capable.Mods;

		// Only runs not driven by the player's choices leave out player-folder mods with pending
		// builds.
		if (list.Source != RunModsSource.Player)
			mods = WithoutStalePlayerBuilds(mods, install, installFingerprint, playerModsRoot ?? LauncherPaths.PlayerModsRoot, log);

		// The TSLPatcher cache is touched only when some mod is managed by it.
		if (mods.Any(m => TslPatchCache.IsManaged(m.Folder)))
		{
			var built = TslPatchCache.EnsureCurrent(install, mods, installFingerprint, log, locks: new TslCacheLocks { Hold = hold });
			mods = built.Mods;
		}

		var leftOut = capable.LeftOut;

		// A count that differs means the cache dropped mods; a count that matches reuses the first
		// requirements result.
		if (mods.Count != capable.Mods.Count)
		{
			// What was dropped is gone already this run, so the requirements are checked again on what remains.
			capable = ModRequirements.ForStart(mods, supports, log, list.Installed);
			mods = capable.Mods;
			// Mods left out by both passes are reported together, the first pass's first.
			leftOut = leftOut.Concat(capable.LeftOut).ToArray();
		}

		foreach (var clash in ModIncompatibilities.Among(mods.Select(m => m.Id)))
			log?.Invoke("mods: warning: " + Strings.InEnglish(() => clash.Line));

		return new RunModsStart(mods, leftOut,
			ModRequirements.ReportLines(mods, supports),
			ModPatcher.ForMods(mods, install.Game, log));
	}

	// A managed mod in the player's own mods folder whose TSLPatcher output is still pending is left out; this run does not rebuild it there.
	private static IReadOnlyList<Mod> WithoutStalePlayerBuilds(IReadOnlyList<Mod> mods, GameInstall install, string installFingerprint, string playerModsRoot, Action<string>? log)
	{
		// The trailing separator keeps a sibling such as "mods2" from matching a root of "mods".
		var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(playerModsRoot)) + Path.DirectorySeparatorChar;
		bool Under(Mod mod) => Path.GetFullPath(mod.Folder).StartsWith(root, StringComparison.OrdinalIgnoreCase);

		if (!mods.Any(m => Under(m) && TslPatchCache.IsManaged(m.Folder)))
			return mods;

		// Pending ids may carry a "/" suffix; only the part before the first "/" is compared with
		// mod ids.
		var stale = TslPatchCache.Pending(mods, installFingerprint, install, null).Select(id => id.Split('/')[0]).ToHashSet(StringComparer.Ordinal);
		var kept = new List<Mod>();
		foreach (var mod in mods)
		{
			if (Under(mod) && TslPatchCache.IsManaged(mod.Folder) && stale.Contains(mod.Id))
				log?.Invoke("mod " + mod.Id + ": left out: its TSLPatcher output in the player's mods folder isn't current for this run, which doesn't rebuild it there (a running game reads it); give this run a copy of its own (scenarios/probes/README.md, PELBENIA_K1CP_MOD)");
			else
				kept.Add(mod);
		}
		return kept;
	}

	// The one TSL install a run speaks for: the named root, else the chosen TSL source, else none.
	public static string? KnownTslInstall(GameKind game, string? tslPathArgument, LauncherPaths? paths)
		=> game != GameKind.TSL ? null
			: !string.IsNullOrEmpty(tslPathArgument) ? tslPathArgument
			: paths?.Sources().Chosen(GameKind.TSL)?.Path;

	// The line a transcript and `--explain` share: what runs, and from where.
	public static string Describe(RunModsList list)
	{
		var from = list.Source switch
		{
			RunModsSource.ContentMods => "the content mods alone",

			// No player to speak for, so Pelbenia's own default stands and is said aloud.
			RunModsSource.CheckRun => "a check run's (Pelbenia's default-on, then the content mods)",

			RunModsSource.Player => "the player's choices",
			_ => "none",
		};

		// A list from a non-vanilla source that ends up empty still says where it came from, then
		// "none".
		return list.Source == RunModsSource.None ? "mods: none (vanilla)" : "mods: " + from + ": " + (list.Mods.Count == 0 ? "none" : string.Join(", ", list.Mods.Select(m => m.Id)));
	}
}
