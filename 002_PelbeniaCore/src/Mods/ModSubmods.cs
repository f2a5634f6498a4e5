using System.Linq;

namespace Pelbenia.Core.Mods;

/// What choosing submods means: what each needs, what needs it, and how choosing one changes the rest.
public static class ModSubmods
{
    /// What a submod needs, and what those need in turn, in the module's order.
    public static System.Collections.Generic.IReadOnlyList<string> Needs(Mod mod, string submodId)
    {
        submodId = mod.SubmodIdOf(submodId);
        var found = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var queue = new System.Collections.Generic.Queue<string>([submodId]);
        while (queue.Count > 0)
        {
            var submod = mod.FindSubmod(queue.Dequeue());
            if (submod == null)
                continue;
            foreach (var need in submod.Needs)
            {
                // The starting submod is never listed, even where a cycle of needs leads back to
                // it.
                if (need == submodId || !found.Add(need))
                    continue;
                queue.Enqueue(need);
            }
        }

        // Needs that name no submod in the module are dropped here, as they are only reported when
        // found in Submods.
        return mod.Submods.Where(s => found.Contains(s.Id)).Select(s => s.Id).ToList();
    }

    /// What needs a submod, and what needs those in turn, in the module's order.
    public static System.Collections.Generic.IReadOnlyList<string> Dependents(Mod mod, string submodId)
    {
        submodId = mod.SubmodIdOf(submodId);
        var found = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var queue = new System.Collections.Generic.Queue<string>([submodId]);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            foreach (var submod in mod.Submods)
            {
                // Reached from any submod already found, so dependents of dependents are collected
                // too; the start itself is left out.
                if (submod.Id == submodId || !submod.Needs.Contains(id) || !found.Add(submod.Id))
                    continue;
                queue.Enqueue(submod.Id);
            }
        }

        return mod.Submods.Where(s => found.Contains(s.Id)).Select(s => s.Id).ToList();
    }

    /// Turning a submod on adds what it needs; turning one off drops what needs it, so nothing is left
    /// chosen without what it needs.
    public static System.Collections.Generic.IReadOnlyList<string> Toggle(Mod mod, System.Collections.Generic.IEnumerable<string> chosen, string submodId, bool on)
    {
        // Passing the choice through Ordered first turns old names into current ids and drops
        // unknown ones.
        var next = new System.Collections.Generic.HashSet<string>(Ordered(mod, chosen), System.StringComparer.Ordinal);
        submodId = mod.SubmodIdOf(submodId);
        if (on)
        {
            next.Add(submodId);
            // Only new needs are added; nothing already chosen is removed when turning on.
            next.UnionWith(Needs(mod, submodId));
        }
        else
        {
            next.Remove(submodId);
            next.ExceptWith(Dependents(mod, submodId));
        }

        return Ordered(mod, next);
    }

    /// `ids` in the module's own order, naming a submod by its old name still finding it under its new one.
    public static System.Collections.Generic.IReadOnlyList<string> Ordered(Mod mod, System.Collections.Generic.IEnumerable<string> ids)
    {
        // A set the caller passes keeps its own comparer, so matching may not be ordinal then.
        var set = ids as System.Collections.Generic.ISet<string> ?? new System.Collections.Generic.HashSet<string>(ids, System.StringComparer.Ordinal);
        // An id that is neither a submod's current id nor one of its former names is dropped.
        return mod.Submods.Where(s => set.Contains(s.Id) || s.Formerly.Any(set.Contains)).Select(s => s.Id).ToList();
    }

    /// What choosing a submod needs as one line, or null where it needs nothing.
    public static string NeedsText(Mod mod, string submodId)
    {
        var submod = mod.FindSubmod(submodId);
        if (submod?.Needs is not { Count: > 0 })
            return null;
        // A need with no matching submod shows its raw id in place of a title.
        var names = ModInstaller.ListAnd(submod.Needs.Select(n => mod.FindSubmod(n)?.Title ?? n).ToList());
        return Localization.Strings.T("launcher.configure.needs", new object[] { names });
    }

    /// One line for each pair of chosen submods where the later replaces a file the earlier installs.
    public static System.Collections.Generic.IReadOnlyList<string> Replacing(Mod mod, System.Collections.Generic.IEnumerable<string> chosen)
    {
        // Only pairs in the module's order are compared, so "later" means later in that order, not
        // in the order chosen.
        var installs = Ordered(mod, chosen).Select(id => mod.FindSubmod(id)).ToList();
        var lines = new System.Collections.Generic.List<string>();
        for (var later = 1; later < installs.Count; later++)
            for (var earlier = 0; earlier < later; earlier++)
                if (installs[later].ReplacedFiles.Intersect(installs[earlier].InstalledFiles, System.StringComparer.OrdinalIgnoreCase).Any())
                    lines.Add(ReplacesLine(installs[later].Title, installs[earlier].Title));
        return lines;
    }

    public static string ReplacesLine(string later, string earlier)
    {
        return Localization.Strings.T("launcher.configure.replaces", new object[] { later, earlier });
    }

    /// Walks each submod's needs, returning the first chain that comes back to a submod already on it, or null
    /// where there is none.
    internal static System.Collections.Generic.List<string> Cycle(System.Collections.Generic.IReadOnlyList<ModSubmod> submods)
    {
        // State 0 is unvisited, 1 is on the current path, 2 is finished; a missing key reads as 0.
        var state = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        var path = new System.Collections.Generic.List<string>();
        foreach (var start in submods)
            if (state.GetValueOrDefault(start.Id) == 0)
            {
                var loop = Visit(start);
                if (loop != null)
                    return loop;
            }

        return null;

        // Claims its place in the walk before reading the needs: only a submod already being read can come back
        // to itself, and one already finished proves nothing.
        System.Collections.Generic.List<string> Visit(ModSubmod at)
        {
            state[at.Id] = 1;
            path.Add(at.Id);
            foreach (var need in at.Needs)
            {
                var next = submods.FirstOrDefault(s => s.Id == need);
                if (next == null)
                    continue;
                // The returned chain starts and ends with the same id, e.g. a needs b needs a
                // gives [a, b, a].
                if (state.GetValueOrDefault(need) == 1)
                {
                    var cycle = new System.Collections.Generic.List<string>();
                    cycle.AddRange(path.Skip(path.IndexOf(need)));
                    cycle.Add(need);
                    return cycle;
                }

                if (state.GetValueOrDefault(need) == 0)
                {
                    var loop = Visit(next);
                    if (loop != null)
                        return loop;
                }
            }

            // Popped only on the no-cycle path; a found cycle returns at once and leaves the path
            // as is.
            path.RemoveAt(path.Count - 1);
            state[at.Id] = 2;
            return null;
        }
    }
}
