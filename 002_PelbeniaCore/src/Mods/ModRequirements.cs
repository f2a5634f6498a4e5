using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods.Recommended;

namespace Pelbenia.Core.Mods;

/// <summary>
/// What the mods require of each other and of the game (<see cref="ModRequirement"/>): what comes
/// on with a mod and what goes off with it, what can't be on here and why, and the order that puts
/// a requirement before what needs it.
/// </summary>
public sealed class ModRequirements
{
    private readonly IReadOnlyList<Mod> _mods;
    private readonly Func<string, bool> _has;
    private readonly Func<string, bool>? _file;

    /// <param name="mods">The mods requirements are met from.</param>
    /// <param name="has">Whether a capability holds.</param>
    /// <param name="requiredFile">Whether a file a submod requires is there; null when that isn't known.</param>
    public ModRequirements(IReadOnlyList<Mod> mods, Func<string, bool> has, Func<string, bool>? requiredFile = null)
    {
        _mods = mods;
        _has = has;
        _file = requiredFile;
    }

    /// <summary>The requirements among a catalog's mods.</summary>
    public static ModRequirements For(ModCatalog catalog, Func<string, bool> has, Func<string, bool>? requiredFile = null) =>
        new(catalog.Entries.Where(e => e.Mod is not null).Select(e => e.Mod!).ToList(), has, requiredFile);

    /// <summary>Whether any mod requires another, or another's submod.</summary>
    public bool Any => _mods.Any(m => m.Requires.Concat(m.Submods.SelectMany(s => s.Requires)).Any(r => r.Kind == ModRequirementKind.Mod));

    public Mod? Find(string id) => _mods.FirstOrDefault(m => m.Id == id);

    /// <summary>A mod's requirements: its own and its active submods'.</summary>
    private static IEnumerable<ModRequirement> RequiresOf(Mod mod) =>
        mod.Requires.Concat(mod.ActiveSubmods.SelectMany(s => s.Requires));

    private static IEnumerable<string> ModsRequiredBy(Mod mod) =>
        RequiresOf(mod).Where(r => r.Kind == ModRequirementKind.Mod).Select(r => r.Name).Distinct();

    /// <summary>The mods a mod needs, and what those need in turn, nearest first.</summary>
    public IReadOnlyList<string> Requirements(string id) =>
        Closure(id, at => Find(at) is { } mod ? ModsRequiredBy(mod) : []);

    /// <summary>The mods that need a mod, and what needs those in turn, nearest first.</summary>
    public IReadOnlyList<string> Dependents(string id) =>
        Closure(id, at => _mods.Where(m => ModsRequiredBy(m).Contains(at)).Select(m => m.Id));

    private static List<string> Closure(string id, Func<string, IEnumerable<string>> next)
    {
        var found = new List<string>();
        var queue = new Queue<string>([id]);
        while (queue.Count > 0)
            foreach (var other in next(queue.Dequeue()))
                if (other != id && !found.Contains(other))
                {
                    found.Add(other);
                    queue.Enqueue(other);
                }
        return found;
    }

    /// <summary>The mods that need one of a mod's submods, with what needs those.</summary>
    public IReadOnlyList<string> DependentsOfSubmod(string modId, string submodId)
    {
        var of = Find(modId);
        var direct = _mods.Where(m => RequiresOf(m).Any(r => r.Kind == ModRequirementKind.Mod && r.Name == modId
            && r.Submod is { } part && (of?.SubmodIdOf(part) ?? part) == submodId)).Select(m => m.Id).ToList();
        return direct.Concat(direct.SelectMany(Dependents)).Distinct().ToList();
    }

    /// <summary>The submods of a mod that any of the given mods requires.</summary>
    public IReadOnlyList<string> SubmodsRequiredBy(string modId, IEnumerable<string> parties)
    {
        var of = Find(modId);
        return parties.Select(Find).OfType<Mod>().SelectMany(RequiresOf)
            .Where(r => r.Kind == ModRequirementKind.Mod && r.Name == modId && r.Submod is not null)
            .Select(r => of?.SubmodIdOf(r.Submod!) ?? r.Submod!).Distinct().ToList();
    }

    /// <summary>Why a mod can't be on here: a capability it needs doesn't hold. Null when it can be.</summary>
    public string? Unavailable(string id) =>
        Find(id)?.Requires.FirstOrDefault(r => r.Kind == ModRequirementKind.Capability && !_has(r.Name)) is { } lacking
            ? Needs(lacking.Name) : null;

    /// <summary>Why a mod's requirements can't be met from these mods: one is missing, too old or
    /// without the submod asked for. Null when they can be.</summary>
    public string? Broken(string id) =>
        Find(id) is { } mod ? mod.Requires.Where(r => r.Kind == ModRequirementKind.Mod).Select(Unmet).FirstOrDefault(w => w is not null) : null;

    private string? Unmet(ModRequirement requirement)
    {
        if (Find(requirement.Name) is not { } required)
            return Strings.T("launcher.mod_requirements.missing", requirement.Name);
        if (requirement.MinVersion is { } min && RecommendedMods.IsOlder(required.Version, min))
            return Strings.T("launcher.mod_requirements.too_old", required.Title, min);
        if (requirement.Submod is { } part && required.FindSubmod(part) is null)
            return Strings.T("launcher.mod_requirements.no_submod", required.Title, part);
        return null;
    }

    /// <summary>Why a submod can't be chosen here: what it requires doesn't hold, or a file it
    /// requires isn't there. Null when it can be.</summary>
    public string? SubmodUnavailable(string modId, string submodId)
    {
        if (Find(modId)?.FindSubmod(submodId) is not { } submod) return null;
        foreach (var requirement in submod.Requires)
        {
            if (requirement.Kind == ModRequirementKind.Capability)
            {
                if (!_has(requirement.Name)) return Needs(requirement.Name);
            }
            else if (Unmet(requirement) is { } unmet) return unmet;
        }
        if (_file is { } file && submod.RequiredFiles.FirstOrDefault(f => !file(f)) is { } missing)
            return submod.RequiredMessage ?? Strings.T("launcher.mod_requirements.missing_file", missing);
        return null;
    }

    /// <summary>How much a mod alters a running game, with what it needs.</summary>
    public ModSaveLevel SaveLevel(string id) =>
        Find(id) is not { } mod ? ModSaveLevel.Any
            : Requirements(id).Select(Find).OfType<Mod>().Select(m => m.OwnSaveLevel).Append(mod.OwnSaveLevel).Max();

    /// <summary>What a capability needs, as a sentence.</summary>
    public static string Needs(string capability) =>
        Strings.T("launcher.mod_requirements.needs", ModCapabilities.Describe(capability));

    /// <summary>The mods with each after the mods it requires, otherwise in the order given.</summary>
    public static IReadOnlyList<Mod> Order(IReadOnlyList<Mod> mods)
    {
        var left = mods.ToList();
        var ordered = new List<Mod>();
        while (left.Count > 0)
        {
            // A mod goes when nothing it requires is still waiting; in a cycle, the first waiting goes.
            var next = left.FirstOrDefault(m => !ModsRequiredBy(m).Any(id => left.Any(w => w.Id == id))) ?? left[0];
            ordered.Add(next);
            left.Remove(next);
        }
        return ordered;
    }

    /// <summary>The mods a start can run, in requirement order, and those it leaves out with why:
    /// submods whose requirements don't hold are turned off (a mod left with none goes too), and a
    /// mod goes when a capability or a mod it requires isn't there -- again until nothing more goes.
    /// <paramref name="installed"/> tells a mod that isn't installed from one that isn't on.</summary>
    public static ModStartList ForStart(IReadOnlyList<Mod> mods, Func<string, bool> has, Action<string>? log = null, Func<string, bool>? installed = null)
    {
        var kept = mods.ToList();
        var leftOut = new List<ModLeftOut>();
        void Leave(string id, Mod mod, string reason)
        {
            leftOut.Add(new ModLeftOut(id, mod.Version, reason));
            log?.Invoke($"mod {id}: left out: {reason}");
        }
        for (var changed = true; changed;)
        {
            changed = false;
            var requirements = new ModRequirements(kept, has);
            for (var i = 0; i < kept.Count; i++)
            {
                var mod = kept[i];
                if (mod.Submods.Count > 0)
                {
                    var off = mod.ActiveSubmods.Where(s => Strings.InEnglish(() => requirements.SubmodUnavailable(mod.Id, s.Id)) is not null).ToList();
                    foreach (var submod in off)
                        Leave(mod.Id + "/" + submod.Id, mod, Strings.InEnglish(() => requirements.SubmodUnavailable(mod.Id, submod.Id))!);
                    if (off.Count > 0)
                    {
                        mod = kept[i] = mod with { ChosenSubmods = mod.ActiveSubmods.Except(off).Select(s => s.Id).ToList() };
                        changed = true;
                    }
                    if (mod.ActiveSubmods.Count == 0)
                    {
                        Leave(mod.Id, mod, "No submod is on.");
                        kept.RemoveAt(i--);
                        changed = true;
                        continue;
                    }
                }
                if (Why(mod) is { } reason)
                {
                    Leave(mod.Id, mod, reason);
                    kept.RemoveAt(i--);
                    changed = true;
                }
            }
        }
        return new ModStartList(Order(kept), leftOut);

        string? Why(Mod mod)
        {
            foreach (var requirement in RequiresOf(mod))
            {
                if (requirement.Kind == ModRequirementKind.Capability)
                {
                    if (!has(requirement.Name)) return Strings.InEnglish(() => Needs(requirement.Name));
                    continue;
                }
                var required = kept.FirstOrDefault(m => m.Id == requirement.Name);
                if (required is null)
                    return installed?.Invoke(requirement.Name) == true
                        ? $"It needs {requirement.Name}, which isn't on."
                        : $"It needs {requirement.Name}, which isn't installed.";
                if (requirement.MinVersion is { } min && RecommendedMods.IsOlder(required.Version, min))
                    return $"It needs {requirement.Name} {min} or later.";
                if (requirement.Submod is { } part && !required.ActiveSubmods.Any(s => s.Answers(part)))
                    return $"It needs {requirement.Name}/{part}, which isn't on.";
            }
            return null;
        }
    }

    /// <summary>What the mods require, one line each, with whether it holds: for a run's transcript.</summary>
    public static IReadOnlyList<string> ReportLines(IReadOnlyList<Mod> mods, Func<string, bool> has) =>
        mods.SelectMany(m => RequiresOf(m).Select(r => $"{m.Id} requires {r}" + (r.Kind == ModRequirementKind.Capability
            ? has(r.Name) ? "" : " (doesn't hold)"
            : mods.Any(o => o.Id == r.Name) ? "" : " (not on)"))).ToList();
}
