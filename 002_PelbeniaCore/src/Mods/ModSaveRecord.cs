using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Mods;

// Records in a save the mods it was made with and the new-game parts it was started with,
// and compares them with the mods that are on when the save is loaded.
public static class ModSaveRecord
{
	/// <summary>
	/// The list key the saved mods are stored under. Write and Read must use the same key.
	/// </summary>
	private const string Label = "Mods";

	// The new-game parts the save was started with.
	private const string NewGameLabel = "NewGameMods";

	// LeftOut's reason when the mod is on but none of its submods is.
	private const string NoSubmodOn = "No submod is on.";

	public static void Write(GffStruct pelbenia, ModPatcher patcher)
	{
		// Nothing is written when there is no patcher or no mods.
		if (patcher == null || patcher.Mods.Count == 0) return;
		pelbenia.Set(Label, GffFieldType.List,
			new GffList(patcher.Mods.Select(SavedMod.Of).Select(m =>
			{
				var s = new GffStruct(0).Set("Id", GffFieldType.String, m.Id)
					.Set("Version", GffFieldType.String, m.Version);
				// Submods is written only when the mod has a value for it, so Read can tell the
				// two apart.
				if (m.Submods is { } submods)
					s.Set("Submods", GffFieldType.String, submods);
				return s;
			})));
		// No entry at all when the set started nothing.
		var newGame = NewGameParts(patcher.Mods);
		// The NewGameMods entry is set only when at least one part starts a new game.
		if (newGame.Count > 0)
			pelbenia.Set(NewGameLabel, GffFieldType.List, new GffList(newGame.Select(p =>
				new GffStruct(0).Set("Part", GffFieldType.String, p.Part)
					.Set("Title", GffFieldType.String, p.Title)
					.Set("Requires", GffFieldType.String, p.Requires))));
	}

	public static IReadOnlyList<SavedMod> Read(GffStruct? pelbenia)
	{
		if (pelbenia == null) return [];
		return pelbenia.GetList(Label).Select(m => new SavedMod(
			m.GetString("Id"),
			m.GetString("Version"),
			m.GetField("Submods") is null ? null : m.GetString("Submods"))).ToList();
	}

	public static IReadOnlyList<NewGamePart> ReadNewGame(GffStruct? pelbenia)
	{
		if (pelbenia == null) return [];
		return pelbenia.GetList(NewGameLabel).Select(p => new NewGamePart(
			p.GetString("Part"),
			p.GetString("Title"),
			p.GetString("Requires"))).ToList();
	}

	// The part of a set a save is started with: a whole-mod part for each mod whose fixes
	// start one, then one for each block that starts one.
	public static IReadOnlyList<NewGamePart> NewGameParts(IEnumerable<Mod> mods)
	{
		var parts = new List<NewGamePart>();
		foreach (var mod in mods)
		{
			var fixes = mod.ActiveFixes;
			if (fixes.Any(f => f.Submod == null && f.SaveLevel == ModSaveLevel.NewGame))
				parts.Add(new NewGamePart(
					mod.Id, mod.Title, Capabilities(mod.Requires)));
			// Submod parts are named mod/submod, and they need the mod's capabilities as well as
			// their own.
			foreach (var submod in mod.ActiveSubmods)
				if (submod.SaveLevel == ModSaveLevel.NewGame ||
					fixes.Any(f => f.Submod == submod.Id && f.SaveLevel == ModSaveLevel.NewGame))
					parts.Add(new NewGamePart(
						$"{mod.Id}/{submod.Id}", submod.Title,
						Capabilities(mod.Requires.Concat(submod.Requires))));
		}
		return parts;
	}

	// A block starts one by saving new-game, or by a fix of its own doing so.
	private static bool IsNewGame(Mod mod, ModSubmod submod) =>
		submod.SaveLevel == ModSaveLevel.NewGame ||
		mod.Fixes.Any(f => f.Submod == submod.Id && f.SaveLevel == ModSaveLevel.NewGame);

	// Each required capability, named once.
	private static string? Capabilities(IEnumerable<ModRequirement> requires) =>
		string.Join(",", requires.Where(r => r.Kind == ModRequirementKind.Capability)
			.Select(r => r.Name).Distinct());

	// The new-game parts the save was started with that the run doesn't provide.
	public static ModsMissing? MissingFor(
		GffStruct? pelbenia, IReadOnlyList<Mod> active,
		IReadOnlyList<ModLeftOut> leftOut, Func<string, bool> has) =>
		ForLoad(pelbenia, active, leftOut, has).Missing;

	// The mods to run for a save: the new-game parts it was not started with are turned
	// off, and what it was started with that is still missing is named with a reason.
	public static ModLoadPlan ForLoad(
		GffStruct? pelbenia, IReadOnlyList<Mod> active,
		IReadOnlyList<ModLeftOut> leftOut, Func<string, bool> has)
	{
		var started = StartedWith(pelbenia, active);
		var now = NewGameParts(active);
		// Parts the current set would start but the save did not begin with. They are turned off
		// so the load matches how the save started.
		var notStartedWith = now
			.Where(n => started.All(p => p.Part != n.Part))
			.Select(n => n.Part).ToList();
		// Without runs only when some part must be turned off, so kept stays the same instance as
		// active otherwise. The ReferenceEquals check below relies on that to skip PartsLeftOut.
		var kept = notStartedWith.Count == 0 ? active : Without(active, notStartedWith, has);
		var keptParts = NewGameParts(kept);
		// A started part is missing when the kept set no longer yields it. If the current mods
		// still produce it, it was dropped with a part the save lacks. Otherwise the reason comes
		// from left-out lines, capabilities or submod availability.
		var missing = started
			.Where(p => keptParts.All(n => n.Part != p.Part))
			.Select(p => (Part: p, Reason: now.Any(n => n.Part == p.Part)
				? NeedsLeftOut(p, active, notStartedWith) : MissingReason(p, active, leftOut, has)))
			.ToList();
		// Parts turned off for the load that aren't already named as missing.
		var leftOutParts = ReferenceEquals(kept, active) ? new List<ModPartLeftOut>()
			: PartsLeftOut(active, kept)
				.Where(l => missing.All(m => m.Part.Part != l.Part)).ToList();
		return new(kept, leftOutParts, missing.Count > 0 ? new(missing) : null);
	}

	// The new-game parts the save was started with, named by the submod id the mod now
	// uses for them.
	private static List<NewGamePart> StartedWith(GffStruct? pelbenia, IReadOnlyList<Mod> active)
	{
		// Saved part names are rewritten to the submod id the mod now uses. Comparisons by Part
		// then match what NewGameParts yields for the current mods.
		var started = ReadNewGame(pelbenia)
			.Select(p => p.SubmodId is { } id && active.FirstOrDefault(m => m.Id == p.ModId) is { } mod
				&& mod.SubmodIdOf(id) is var now && now != id ? p with { Part = $"{p.ModId}/{now}" } : p)
			.ToList();
		// A part whose submod no longer starts a new game falls away.
		started.RemoveAll(p =>
			p.SubmodId is { } id && active.FirstOrDefault(m => m.Id == p.ModId) is { } mod &&
			mod.FindSubmod(id) is { } submod && !IsNewGame(mod, submod));
		// Parts the saved submod choices start, where not already named.
		foreach (var saved in Read(pelbenia))
			if (saved.Submods is { } chosen && active.FirstOrDefault(m => m.Id == saved.Id) is { } mod)
			{
				// The mod is rebuilt with the submods chosen when the save was made, so it yields
				// the parts those choices started. This covers parts the saved NewGameMods list
				// does not name.
				var then = mod with { ChosenSubmods = chosen.Split(',', StringSplitOptions.RemoveEmptyEntries) };
				foreach (var part in NewGameParts([then]))
					if (started.All(p => p.Part != part.Part))
						started.Add(part);
			}
		return started;
	}

	// The active mods with the named parts turned off, and every requirement re-checked
	// against the result. A part is a mod's id or a submod as mod/submod; turning a submod
	// off turns off the submods that depend on it. A mod left with none of its submods on
	// is dropped.
	private static IReadOnlyList<Mod> Without(
		IReadOnlyList<Mod> mods, IReadOnlyList<string> parts, Func<string, bool> has)
	{
		var whole = new HashSet<string>(StringComparer.Ordinal);
		var submods = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
		foreach (var part in parts)
		{
			var slash = part.IndexOf('/');
			if (slash < 0)
				whole.Add(part);
			else
			{
				var modId = part[..slash];
				var sub = part[(slash + 1)..];
				if (!submods.TryGetValue(modId, out var off))
					submods[modId] = off = new HashSet<string>(StringComparer.Ordinal);
				if (mods.FirstOrDefault(m => m.Id == modId) is { } mod)
				{
					// The name is mapped to the current submod id first, so both the dependents
					// and the id added to off match ActiveSubmods ids.
					sub = mod.SubmodIdOf(sub);
					off.UnionWith(ModSubmods.Dependents(mod, sub));
				}
				// The submod is turned off even when no mod with that id is in the list. In that
				// case the name is kept unmapped and has no dependents.
				off.Add(sub);
			}
		}
		var kept = new List<Mod>();
		foreach (var mod in mods)
		{
			if (whole.Contains(mod.Id)) continue;
			if (submods.TryGetValue(mod.Id, out var off))
			{
				var on = mod.ActiveSubmods.Where(s => !off.Contains(s.Id))
					.Select(s => s.Id).ToList();
				// A mod whose submods are all turned off is dropped rather than kept with none
				// chosen.
				if (on.Count > 0)
					kept.Add(mod with { ChosenSubmods = on });
			}
			else
				kept.Add(mod);
		}
		// Dropping a submod can break another mod's requirement, so the kept list is passed
		// through the start checks again.
		return ModRequirements.ForStart(kept, has).Mods;
	}

	// The active mods and submods that the given run leaves out.
	private static List<ModPartLeftOut> PartsLeftOut(IReadOnlyList<Mod> active, IReadOnlyList<Mod> mods)
	{
		var parts = new List<ModPartLeftOut>();
		foreach (var mod in active)
		{
			var on = mods.FirstOrDefault(m => m.Id == mod.Id);
			// A mod without submods is reported as a whole. A mod with submods is reported once
			// for each active submod the run lacks, and never as a whole.
			if (mod.Submods.Count == 0)
			{
				if (on == null)
					parts.Add(new(mod.Id, mod.Title));
			}
			else
				foreach (var submod in mod.ActiveSubmods)
					if (on == null || !on.ActiveSubmods.Contains(submod))
						parts.Add(new($"{mod.Id}/{submod.Id}", submod.Title));
		}
		return parts;
	}

	// A new-game part a save was started with that is on now, but dropped because it needs
	// a part the save was not started with.
	private static string NeedsLeftOut(
		NewGamePart part, IReadOnlyList<Mod> active, IReadOnlyList<string> notStartedWith)
	{
		if (part.SubmodId is { } id && active.FirstOrDefault(m => m.Id == part.ModId) is { } mod)
		{
			var needs = ModSubmods.Needs(mod, id);
			// For mod "a", the part "a/b" gives submod "b". Only parts of the same mod that this
			// submod needs are named.
			foreach (var other in notStartedWith)
				if (other.StartsWith(mod.Id + "/", StringComparison.Ordinal)
					&& needs.Contains(other[(mod.Id.Length + 1)..])
					&& mod.FindSubmod(other[(mod.Id.Length + 1)..]) is { } submod)
					return "needs " + submod.Title + ", which its save was started without";
		}
		// This general reason is used when no needed submod of the same mod is among the parts
		// turned off.
		return "needs a mod its save was started without";
	}

	// Why a part a save was started with is missing: the reason it was left out, a
	// capability nothing provides, or why its submod is unavailable.
	private static string MissingReason(
		NewGamePart part, IReadOnlyList<Mod> active,
		IReadOnlyList<ModLeftOut> leftOut, Func<string, bool> has)
	{
		// The part's own left-out line, or its mod's unless that only says no submod is on.
		if ((leftOut.FirstOrDefault(l => l.Id == part.Part) ??
			leftOut.FirstOrDefault(l => l.Id == part.ModId && l.Reason != NoSubmodOn)) is { } left)
			return Fragment(left.Reason);
		if (part.Capabilities.FirstOrDefault(c => !has(c)) is { } capability)
			return ModsMissing.Needs(capability);
		// The mod is on, but the submod isn't available.
		if (part.SubmodId is { } id && active.Any(m => m.Id == part.ModId) &&
			Strings.InEnglish(() => new ModRequirements(active, has).SubmodUnavailable(part.ModId, id)) is { } why)
			return Fragment(why);
		return "isn't on";
	}

	private static string Fragment(string sentence)
	{
		// Turns a sentence into a clause. For example, "No submod is on." becomes "no submod is
		// on". A string of only dots comes back empty.
		var rest = sentence.TrimEnd('.');
		return rest.Length == 0 ? rest : char.ToLowerInvariant(rest[0]) + rest[1..];
	}

	// What differs between the saved list and the active one: saved entries missing here,
	// active ones the save predates, and entries whose version or submods changed. Saved
	// submods are mapped to the ids the mod now uses before comparing.
	public static ModSaveDifference Compare(IReadOnlyList<SavedMod> saved, IEnumerable<Mod> active)
	{
		var mods = active.ToList();
		var now = mods.Select(SavedMod.Of).ToList();
		// Saved submods are mapped to current ids before comparing. The lists are compared as
		// joined strings, so a different order counts as a change.
		saved = saved.Select(s => s.Submods is { } submods && mods.FirstOrDefault(m => m.Id == s.Id) is { } mod
			&& mod.Submods is { Count: > 0 }
			? s with { Submods = string.Join(",", submods.Split(',', StringSplitOptions.RemoveEmptyEntries)
				.Select(mod.SubmodIdOf)) }
			: s).ToList();
		return new(saved.Where(s => now.All(n => n.Id != s.Id)).ToList(),
			now.Where(n => saved.All(s => s.Id != n.Id)).ToList(),
			saved.SelectMany(s => now.Where(n => n.Id == s.Id && (n.Version != s.Version || n.Submods != s.Submods))
				.Select(n => (Saved: s, Now: n))).ToList());
	}

	// A note on the mods the save was made with that this run left out.
	public static string? LeftOutNote(IReadOnlyList<SavedMod> saved, IReadOnlyList<ModLeftOut> leftOut)
	{
		// Only left-out mods the save names are reported.
		var missing = leftOut.Where(l => saved.Any(s => s.Id == l.Id)).ToList();
		return missing.Count == 0 ? null
			: "save: made with mods left out of this run: " +
				string.Join("; ", missing);
	}

	public static string? Note(ModSaveDifference difference)
	{
		if (difference.None) return null;
		var parts = new List<string>();
		if (difference.Missing.Count > 0)
			parts.Add("made with " + string.Join(", ", difference.Missing) +
				", not on now");
		if (difference.Added.Count > 0)
			parts.Add("made without " + string.Join(", ", difference.Added) +
				", on now");
		if (difference.Changed.Count > 0)
			parts.Add(string.Join(", ", difference.Changed.Select(c => $"{c.Was} now {c.Now.State}")));
		return "save: mods differ: " + string.Join("; ", parts);
	}
}
