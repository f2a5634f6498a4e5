namespace Pelbenia.Core.Mods;

using System;
using System.Collections.Generic;
using System.Linq;

using Pelbenia.Core.Mods.Workshop;

// Which mods the player has chosen for this game: shipped mods are on and off
// by their own list, the rest by their place in the load order.
public static class ModChoices
{
    // A shipped mod is on when it is in PelbeniaMods.
    public static bool IsOn(ModSettings settings, ModEntry entry)
    {
        // A Workshop mod counts as on until answered for, so the prompt and the defaults treat it
        // as chosen.
        if (!entry.Shipped)
        {
            // A mod that does not ship is on when it has a place in the load
            // order, or when it is a Workshop mod nobody has answered for yet.
            return settings.LoadOrder.Contains(entry.Id)
                || (entry.IsWorkshop && !settings.Offered.Contains(entry.Id));
        }
        return settings.PelbeniaMods.Contains(entry.Id);
    }

    public static ModSettings Set(ModSettings settings, ModEntry entry, bool on)
    {
        // Any change to a mod counts as an answer for it, so later prompts and defaults leave it
        // alone.
        var offered = settings.Offered.Contains(entry.Id)
            ? settings.Offered
            : settings.Offered.Concat([entry.Id]).ToList();

        if (entry.Shipped)
        {
            return settings with { PelbeniaMods = With(settings.PelbeniaMods, entry.Id, on), Offered = offered };
        }

        // A mod turned on that has a known place goes there rather than at
        // the end.
        if (on
            && !settings.LoadOrder.Contains(entry.Id)
            && ModLoadHints.Rank(entry.Id) is not null)
        {
            var order = settings.LoadOrder.ToList();
            // Goes after every early mod of equal or lower rank already at the front of the order.
            order.Insert(ModLoadHints.InsertAt(order, entry.Id), entry.Id);
            return settings with { LoadOrder = order, Offered = offered };
        }
        return settings with { LoadOrder = With(settings.LoadOrder, entry.Id, on), Offered = offered };
    }

    // Move a mod to an index in the load order. The base mods keep their
    // places, and with requirements a mod stays after what it needs and before
    // what needs it.
    public static ModSettings Move(ModSettings settings, string id, int index) => Move(settings, id, index, null);

    public static ModSettings Move(ModSettings settings, string id, int index, ModRequirements requirements)
    {
        if (ModLoadHints.IsBase(id))
        {
            return settings;
        }

        // Base mods are taken out and put back in front afterwards, so indexes and requirement
        // bounds count only the movable mods.
        var order = settings.LoadOrder.Where(x => !ModLoadHints.IsBase(x)).ToList();
        if (!order.Remove(id))
        {
            return settings;
        }

        var lowest = 0;
        var highest = order.Count;
        if (requirements is not null && requirements.Any)
        {
            // After everything this mod needs.
            foreach (var required in requirements.Requirements(id))
            {
                var at = order.IndexOf(required);
                if (at >= 0)
                {
                    lowest = Math.Max(lowest, at + 1);
                }
            }

            // Before everything that needs it.
            foreach (var dependent in requirements.Dependents(id))
            {
                var at = order.IndexOf(dependent);
                if (at >= 0)
                {
                    highest = Math.Min(highest, at);
                }
            }

            // Requirements that cannot both hold leave the order untouched rather than break one
            // of them.
            if (lowest > highest)
            {
                return settings;
            }
        }

        // The index is clamped into the window left by requirements, so a drop past a mod this one
        // needs lands just after it; indexes refer to the list without the base mods.
        order.Insert(Math.Clamp(index, lowest, highest), id);

        // Moving a Workshop mod counts as an answer for it.
        var offered = WorkshopMods.IsWorkshopId(id) && !settings.Offered.Contains(id)
            ? settings.Offered.Concat([id]).ToList()
            : settings.Offered;

        // Base mods go back first in their old relative order, whatever index was asked for.
        return settings with
        {
            LoadOrder = settings.LoadOrder.Where(ModLoadHints.IsBase).Concat(order).ToList(),
            Offered = offered,
        };
    }

    // Other mods that change with a mod: what it needs when it goes on, what
    // needs it when it goes off.
    public static IReadOnlyList<ModEntry> AlsoChanged(ModCatalog catalog, ModRequirements requirements, ModSettings settings, ModEntry entry, bool on)
    {
        if (!requirements.Any)
        {
            return [];
        }

        return (on ? requirements.Requirements(entry.Id) : requirements.Dependents(entry.Id))
            .Select(id => catalog.Entries.FirstOrDefault(e => e.Mod?.Id == id))
            .OfType<ModEntry>()
            .Where(e => IsOn(settings, e) != on)
            .ToList();
    }

    // Turn a mod on or off with its requirements: what it needs comes on with
    // it, what needs it goes off with it.
    public static ModSettings SetWithRequirements(ModCatalog catalog, ModRequirements requirements, ModSettings settings, ModEntry entry, bool on)
    {
        // Parts are chosen before the mods come on, so AlsoChanged and Set see the parts already
        // saved.
        if (on)
        {
            // Parts that the mod or what it needs require are turned on first.
            foreach (var auto in SubmodsTurnedOn(catalog, requirements, settings, entry))
            {
                // Settings change on each pass, so the current choice is read again before
                // toggling.
                settings = WithSubmods(settings, auto.entry.Mod!,
                    ModSubmods.Toggle(auto.entry.Mod!, SubmodsOf(requirements, settings, auto.entry), auto.submod, true));
            }
        }

        // Only the mod's direct requirements or dependents are changed here, each with Set, not
        // recursively.
        foreach (var other in AlsoChanged(catalog, requirements, settings, entry, on))
        {
            settings = Set(settings, other, on);
        }
        return Set(settings, entry, on);
    }

    // The optional parts chosen for a mod: the saved choice, or the defaults
    // when there is none. Parts that cannot run are left out.
    public static IReadOnlyList<string> SubmodsOf(ModRequirements requirements, ModSettings settings, ModEntry entry)
    {
        var mod = entry.Mod;
        if (mod is null || mod.Submods is not { Count: > 0 })
        {
            return [];
        }

        // A saved choice is kept in the mod's order, cut to one where the mod
        // picks one.
        if (!settings.Submods.TryGetValue(mod.Id, out var saved))
        {
            return DefaultSubmods(requirements, entry);
        }
        // A saved choice is filtered by what can run now, so a part that became unavailable drops
        // out without changing the saved list.
        return OneIfPicksOne(settings, mod, ModSubmods.Ordered(mod, saved)
            .Where(id => requirements.SubmodUnavailable(mod.Id, id) is null).ToList());
    }

    public static bool PicksOne(Mod mod) =>
        mod.HasTslOptions
        && !TslPatcher.KnownTslPatcherMods.IsKnown(mod.Id);

    // Whether the player let a pick-one mod keep several options at once.
    public static bool AllowsMultiple(ModSettings settings, string modId) =>
        settings.MultipleOptions.Contains(modId, StringComparer.Ordinal);

    public static ModSettings SetAllowsMultiple(ModSettings settings, string modId, bool on) => settings with
    {
        MultipleOptions = on
            ? settings.MultipleOptions.Contains(modId, StringComparer.Ordinal)
                ? settings.MultipleOptions
                : [.. settings.MultipleOptions, modId]
            : settings.MultipleOptions.Where(id => id != modId).ToList(),
    };

    /// <summary>
    /// Keeps the first part in the mod's order when a pick-one mod has several and multiple options
    /// are not allowed.
    /// </summary>
    public static IReadOnlyList<string> OneIfPicksOne(ModSettings settings, Mod mod, IReadOnlyList<string> chosen) =>
        chosen.Count > 1 && PicksOne(mod) && !AllowsMultiple(settings, mod.Id) ? [chosen[0]] : chosen;

    public static bool HasSavedSubmods(ModSettings settings, ModEntry entry) =>
        settings.Submods.ContainsKey(entry.Id);

    // The parts on by default for a mod, among those that can run.
    public static IReadOnlyList<string> DefaultSubmods(ModRequirements requirements, ModEntry entry)
    {
        var mod = entry.Mod;
        return mod is null ? [] : mod.Submods
            .Where(s => s.DefaultOn && requirements.SubmodUnavailable(mod.Id, s.Id) is null)
            .Select(s => s.Id).ToList();
    }

    // The mods now on that need a part the choice leaves out, or all that need
    // the mod when no part is left.
    public static IReadOnlyList<ModEntry> SubmodsAlsoChanged(ModCatalog catalog, ModRequirements requirements, ModSettings settings, ModEntry entry, IEnumerable<string> chosen)
    {
        var mod = entry.Mod;
        if (mod is null)
        {
            return [];
        }
        var keep = Usable(requirements, mod, chosen);
        if (keep.Count == 0)
        {
            // Turned off with its last part gone.
            return AlsoChanged(catalog, requirements, settings, entry, false);
        }
        var ids = mod.Submods.Where(s => !keep.Contains(s.Id))
            .SelectMany(s => requirements.DependentsOfSubmod(mod.Id, s.Id)).ToHashSet(StringComparer.Ordinal);
        return catalog.Entries.Where(e => e.Mod is not null && ids.Contains(e.Mod.Id) && IsOn(settings, e)).ToList();
    }

    // Set a mod's optional parts. With none left the mod goes off; mods that
    // need a dropped part go off; the mod comes on if it was off.
    public static ModSettings SetSubmods(ModCatalog catalog, ModRequirements requirements, ModSettings settings, ModEntry entry, IEnumerable<string> chosen)
    {
        var mod = entry.Mod;
        if (mod is null)
        {
            return settings;
        }
        // An empty result after filtering counts the same as choosing nothing, and the mod goes
        // off.
        var keep = OneIfPicksOne(settings, mod, Usable(requirements, mod, chosen)).ToList();
        if (keep.Count == 0)
        {
            settings = SetWithRequirements(catalog, requirements, settings, entry, false);
            // The saved parts are dropped too, so turning the mod on again starts from the
            // defaults.
            return settings with { Submods = Without(settings.Submods, mod.Id) };
        }
        foreach (var other in SubmodsAlsoChanged(catalog, requirements, settings, entry, keep))
        {
            // Each dependent goes off with its own dependents before the new parts are saved.
            settings = SetWithRequirements(catalog, requirements, settings, other, false);
        }
        settings = WithSubmods(settings, mod, keep);
        // Turning on last also brings in what the mod needs and the parts those need.
        return IsOn(settings, entry) ? settings : SetWithRequirements(catalog, requirements, settings, entry, true);
    }

    // A configure window's answer: whether the mod may keep several parts,
    // then its parts, with what they bring on and what they turn off.
    public static ModSettings ConfiguredWithDependencies(ModCatalog catalog, ModRequirements requirements, ModSettings settings, ModEntry entry, IEnumerable<string> chosen, bool multiple) =>
        SetSubmods(catalog, requirements, SetAllowsMultiple(settings, entry.Id, multiple), entry, chosen);

    // The parts that the mod and what it needs require of other mods and that
    // are not already chosen: on a mod that is on without the part, or on a
    // mod that is off and would not get the part by default.
    public static IReadOnlyList<(ModEntry entry, string submod)> SubmodsTurnedOn(ModCatalog catalog, ModRequirements requirements, ModSettings settings, ModEntry entry)
    {
        if (!requirements.Any)
        {
            return [];
        }
        // The mod itself is included so parts it needs directly are counted too.
        var parties = requirements.Requirements(entry.Id).Append(entry.Id).ToList();
        var needed = new List<(ModEntry, string)>();
        foreach (var other in catalog.Entries.Where(e => e.Mod is { Submods.Count: > 0 }))
        {
            var chosen = SubmodsOf(requirements, settings, other);
            var on = IsOn(settings, other);
            foreach (var submod in requirements.SubmodsRequiredBy(other.Id, parties))
            {
                if (on && chosen.Contains(submod))
                {
                    continue;
                }
                // Off, with no saved choice, and the part among its defaults:
                // nothing to turn on.
                if (!on && !HasSavedSubmods(settings, other) && chosen.Contains(submod))
                {
                    continue;
                }
                needed.Add((other, submod));
            }
        }
        return needed;
    }

    // The chosen parts the mod can run under the rest of the modlist.
    private static List<string> Usable(ModRequirements requirements, Mod mod, IEnumerable<string> chosen) =>
        ModSubmods.Ordered(mod, chosen)
            .Where(id => requirements.SubmodUnavailable(mod.Id, id) is null)
            .ToList();

    private static ModSettings WithSubmods(ModSettings settings, Mod mod, IReadOnlyList<string> chosen) =>
        settings with
        {
            Submods = new Dictionary<string, IReadOnlyList<string>>(settings.Submods, StringComparer.Ordinal)
            {
                [mod.Id] = ModSubmods.Ordered(mod, chosen),
            },
        };

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> Without(IReadOnlyDictionary<string, IReadOnlyList<string>> map, string id)
    {
        if (!map.ContainsKey(id))
        {
            return map;
        }
        var copy = new Dictionary<string, IReadOnlyList<string>>(map, StringComparer.Ordinal);
        copy.Remove(id);
        return copy;
    }

    // Drop a mod from the load order, the answers and the saved parts.
    public static ModSettings Forget(ModSettings settings, string id) => settings with
    {
        LoadOrder = settings.LoadOrder.Where(x => x != id).ToList(),
        Offered = settings.Offered.Where(x => x != id).ToList(),
        Submods = Without(settings.Submods, id),
    };

    // list ends up with id at the end if on, without it if not.
    private static List<string> With(IReadOnlyList<string> list, string id, bool on)
    {
        // Already present and on: a copy keeps its place rather than moving it to the end.
        if (on && list.Contains(id))
        {
            return [.. list];
        }
        var copy = list.Where(x => x != id).ToList();
        if (on)
        {
            copy.Add(id);
        }
        return copy;
    }

    // The mods not answered for yet: every one the first time, only the
    // shipped ones otherwise or after an update.
    public static IReadOnlyList<ModEntry> ToOffer(ModCatalog catalog, ModSettings settings, bool afterUpdate = false)
    {
        // An empty Offered list means the first run, when every mod is offered; after an update
        // only shipped mods are.
        var everyMod = !afterUpdate && settings.Offered.Count == 0;
        return catalog.Entries
            .Where(e => e.Mod is not null && !settings.Offered.Contains(e.Id) && (everyMod || e.Shipped))
            .ToList();
    }

    // Whether a mod is shown on when offered: on already, or shipped and on by
    // default.
    public static bool OfferedOn(ModSettings settings, ModEntry entry)
    {
        if (IsOn(settings, entry))
        {
            return true;
        }
        return entry.Shipped ? entry.Mod?.DefaultOn ?? false : false;
    }

    // Place the Workshop mods nobody has answered for into the load order, and
    // keep them in the catalog's order among themselves.
    public static ModSettings WithWorkshopDefaults(ModCatalog catalog, ModSettings settings)
    {
        // The catalog's order of those Workshop mods.
        var steamRank = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in catalog.Entries)
        {
            if (entry.IsWorkshop && entry.Mod is not null
                && !settings.Offered.Contains(entry.Id)
                && !ModLoadHints.IsBase(entry.Id))
            {
                // Ranks count up from 0 in catalog order, skipping the base mods, which keep their
                // own places.
                steamRank[entry.Id] = steamRank.Count;
            }
        }

        List<string>? order = null;
        foreach (var entry in catalog.Entries)
        {
            if (!entry.IsWorkshop || entry.Mod is null || settings.Offered.Contains(entry.Id)
                || (order ?? settings.LoadOrder).Contains(entry.Id))
            {
                continue;
            }
            // The load order is copied only on the first insert, so settings with nothing to place
            // come back as the same object.
            order ??= [.. settings.LoadOrder];
            int at;
            if (ModLoadHints.Rank(entry.Id) is not null)
            {
                at = ModLoadHints.InsertAt(order, entry.Id);
            }
            else
            {
                // After the last of those Workshop mods, else after the last
                // Workshop mod, else after the base mods.
                var last = order.FindLastIndex(steamRank.ContainsKey);
                if (last < 0)
                {
                    last = order.FindLastIndex(id => WorkshopMods.IsWorkshopId(id) && !ModLoadHints.IsBase(id));
                }
                // With no Workshop mod placed and no base mod, FindLastIndex gives -1 and the mod
                // goes to index 0.
                at = last >= 0 ? last + 1 : order.FindLastIndex(ModLoadHints.IsBase) + 1;
            }
            order.Insert(at, entry.Id);
        }

        // Those Workshop mods in the catalog's order, in the places they hold.
        var current = order ?? settings.LoadOrder;
        var positions = new List<int>();
        for (var i = 0; i < current.Count; i++)
        {
            if (steamRank.ContainsKey(current[i]))
            {
                positions.Add(i);
            }
        }
        // Only the order of the unanswered Workshop mods is rewritten, in the slots they already
        // hold: with them at slots 2 and 5 as B, A and ranks A=0, B=1, slot 2 gets A and slot 5
        // gets B. Other mods never move.
        var sorted = positions.Select(i => current[i]).OrderBy(id => steamRank[id]).ToList();
        if (!sorted.SequenceEqual(positions.Select(i => current[i])))
        {
            order ??= [.. settings.LoadOrder];
            for (var i = 0; i < positions.Count; i++)
            {
                order[positions[i]] = sorted[i];
            }
        }

        return order is null ? settings : settings with { LoadOrder = order };
    }

    // Shipped mods on by default that were never answered for come on, then
    // the Workshop defaults apply.
    public static ModSettings WithUnansweredDefaults(ModCatalog catalog, ModSettings settings)
    {
        var on = settings.PelbeniaMods.ToList();
        foreach (var entry in catalog.Entries)
        {
            // Mods already answered for keep the player's choice, even if it was off.
            if (entry.Shipped && entry.Mod?.DefaultOn == true && !settings.Offered.Contains(entry.Id) && !on.Contains(entry.Id))
            {
                on.Add(entry.Id);
            }
        }
        // Settings stay the same object when nothing new came on.
        var settled = on.Count == settings.PelbeniaMods.Count
            ? settings
            : settings with { PelbeniaMods = on };
        return WithWorkshopDefaults(catalog, settled);
    }

    // Record the prompt's answers onto the settings.
    public static ModSettings Accept(ModSettings settings, IEnumerable<(ModEntry entry, bool on)> answers)
    {
        foreach (var (entry, on) in answers)
        {
            settings = Set(settings, entry, on);
        }
        return settings;
    }
}
