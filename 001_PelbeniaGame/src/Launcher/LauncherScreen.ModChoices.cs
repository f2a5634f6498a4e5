using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Pelbenia.Game.Launcher;

using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Mods = Pelbenia.Core.Mods;
using Workshop = Pelbenia.Core.Mods.Workshop;
using Resources = Pelbenia.Core.Resources;

public sealed partial class LauncherScreen : Control
{
    /// <summary>
    /// A mod's title — what every message about it reads by — falling back to its id when
    /// there is nothing to show.
    /// </summary>
    private static string Title(Mods.ModEntry entry) => entry.Mod?.Title ?? entry.Id;

    /// <summary>The given lines as a bulleted list, for a notice that names what else it turns on or off.</summary>
    private static string Bullets(IEnumerable<string> lines) => string.Join("\n", lines.Select(l => "•  " + l));

    /// <summary>
    /// The notice for what switches on along with a mod: the parts form when any line names a
    /// mod's part ("X: part"), the plain one otherwise.
    /// </summary>
    private static string NeedsTurnedOn(string title, IReadOnlyList<string> lines) =>
        Strings.N(lines.Any(l => l.Contains(": ", StringComparison.Ordinal))
            ? "launcher.mods.needs_parts_turned_on"
            : "launcher.mods.needs_turned_on",
            lines.Count, title, Bullets(lines));

    /// <summary>
    /// What ticking a mod on will also switch on, in the order those turned on are listed: a
    /// mod with no part turned on as a plain "X", every turned-on part as "X: part".
    /// </summary>
    private static List<string> TurnedOnWith(Mods.ModCatalog catalog, Mods.ModRequirements requirements,
        Mods.ModSettings settings, Mods.ModEntry entry)
    {
        var also = Mods.ModChoices.AlsoChanged(catalog, requirements, settings, entry, on: true);
        var subs = Mods.ModChoices.SubmodsTurnedOn(catalog, requirements, settings, entry);
        var lines = new List<string>();
        foreach (var mod in also)
        {
            // A mod that has turned-on parts is listed once per part and never again as a plain
            // title.
            var theirs = subs.Where(s => s.entry.Id == mod.Id).ToList();
            if (theirs.Count == 0) lines.Add(Title(mod));
            else lines.AddRange(theirs.Select(s => $"{Title(s.entry)}: {s.submod}"));
        }
        // Parts whose mod is not among those switched on are listed after the others, so a part of
        // a mod that was already on still appears in the notice.
        lines.AddRange(subs.Where(s => !also.Any(e => e.Id == s.entry.Id)).Select(s => $"{Title(s.entry)}: {s.submod}"));
        return lines;
    }

    /// <summary>
    /// The tick on a mod, asking first when it would switch other mods on or off too.
    /// </summary>
    private void ToggleMod(Mods.ModEntry entry, bool on, BaseButton toggle)
    {
        var settings = ModsNow();
        if (_catalog is not { } catalog || _requirements is not { } requirements)
        {
            // With no catalog or requirements, the tick is saved as it stands, and nothing that
            // depends on it changes.
            SaveMods(Mods.ModChoices.Set(settings, entry, on)); // the window isn't open: no notice — save as the tick has it
            return;
        }

        // Switching a mod on that has parts opens the configure window instead, with the
        // tick put back off.
        if (on && entry.Mod is { Submods.Count: > 0 })
        {
            // The tick is reset without raising its signal, so this handler does not run a second
            // time.
            toggle.SetPressedNoSignal(false);
            OpenConfigure(entry);
            return;
        }

        var also = Mods.ModChoices.AlsoChanged(catalog, requirements, settings, entry, on);
        var lines = on
            ? TurnedOnWith(catalog, requirements, settings, entry)
            : also.Select(Title).ToList();
        // When nothing else changes, the choice is saved at once with no notice.
        if (lines.Count == 0)
        {
            SaveMods(Mods.ModChoices.SetWithRequirements(catalog, requirements, settings, entry, on));
            return;
        }

        // The box goes back until the player agrees.
        toggle.SetPressedNoSignal(!on);
        var title = Title(entry);
        var message = on
            ? NeedsTurnedOn(title, lines)
            : Strings.N("launcher.mods.needed_turned_off", also.Count, title, Bullets(lines));
        // These part ids feed only the log line, as "mod/part", after the mods that change with
        // the tick.
        var subIds = on
            ? Mods.ModChoices.SubmodsTurnedOn(catalog, requirements, settings, entry).Select(s => s.entry.Id + "/" + s.submod).ToList()
            : [];
        Confirm(message, on ? Strings.T("launcher.mods.turn_on") : Strings.T("launcher.mods.turn_off"),
            () =>
            {
                // The settings are read again when the player agrees rather than taken from before
                // the dialog opened, so changes made while it was open are kept.
                SaveMods(Mods.ModChoices.SetWithRequirements(catalog, requirements, ModsNow(), entry, on));
                ConsoleLog.Print($"launcher: mods: {entry.Id} turned {(on ? "on" : "off")} with {string.Join(", ", also.Select(e => e.Id).Concat(subIds))}");
            },
            () => Callable.From(RefreshMods).CallDeferred());
    }

    /// <summary>
    /// The one configure modal, built once like the other modals, with its Close button.
    /// </summary>
    private void BuildConfigureModal()
    {
        _configure = new ConfigureWindow(
            (control, name) => Named<Control>(control, name),
            CloseButton("Configure.Close", CancelConfigure));
        AddChild(_configure.Root);
    }

    /// <summary>
    /// Opens the configure window on a mod with parts, showing the parts it has now; the
    /// player's choice is applied through <see cref="DoneConfigure"/>.
    /// </summary>
    private void OpenConfigure(Mods.ModEntry entry)
    {
        if (_requirements is not { } requirements || entry.Mod is not { Submods.Count: > 0 } mod) return;
        var settings = ModsNow();
        // The window is in its "continue" form when this mod has no saved parts yet, and in its
        // "save" form once it has some.
        var first = !Mods.ModChoices.HasSavedSubmods(settings, entry);
        var chosen = Mods.ModChoices.SubmodsOf(requirements, settings, entry);
        _configure!.Show(mod, chosen, first,
            id => requirements.SubmodUnavailable(entry.Id, id),
            (picked, multiple) => DoneConfigure(entry, picked, multiple),
            () => ConsoleLog.Print("launcher: mods: configure " + entry.Id + " cancelled"),
            Mods.ModChoices.PicksOne(mod), Mods.ModChoices.AllowsMultiple(settings, entry.Id));
        ConsoleLog.Print($"launcher: mods: configure {entry.Id} ({(first ? "continue" : "save")}): {string.Join(", ", chosen)}");
    }

    /// <summary>Closes the configure window without applying, leaving the mods' states untouched.</summary>
    private void CancelConfigure() => _configure!.Cancel();

    /// <summary>
    /// The lookup of whether a file the mods' parts require is present, in the chosen
    /// installation of the mods window's game.
    /// </summary>
    private Func<string, bool> RequiredFileLookup(Mods.ModCatalog catalog, Mods.ModSettings settings)
        => Mods.TslPatcher.TslPatchSubmods.RequiredFileLookup(Chosen(_modsGame)?.Path, _modsGame, catalog, settings);

    /// <summary>
    /// Applies a mod's configure choices when the player continues, asking first when they
    /// would switch other mods on or off too.
    /// </summary>
    private void DoneConfigure(Mods.ModEntry entry, IReadOnlyList<string> picked, bool multiple)
    {
        if (_catalog is null || _requirements is not { } requirements) return;
        var settings = ModsNow();
        var wasOn = Mods.ModChoices.IsOn(settings, entry);
        // Other mods can switch on here only when the mod was off and at least one part was
        // picked; picking nothing for an off mod asks nothing.
        var also = !wasOn && picked.Count > 0 ? TurnedOnWith(_catalog, requirements, settings, entry) : [];
        // Other mods can switch off here only when the mod was already on, since only a change to
        // its parts can drop their requirements.
        var off = wasOn
            ? Mods.ModChoices.SubmodsAlsoChanged(_catalog, requirements, settings, entry, picked)
            : [];
        if (also.Count + off.Count > 0)
        {
            // Choosing a part for a mod that isn't on offers to turn it on too, with the same
            // notice the tick gives; deselecting a mod's last part turns it off the same way.
            var title = Title(entry);
            var notes = new List<string>();
            if (also.Count > 0) notes.Add(NeedsTurnedOn(title, also));
            if (off.Count > 0)
            {
                // With no parts picked the whole mod goes off, so the notice names the mod;
                // otherwise it names a part.
                var part = picked.Count == 0 ? title : Strings.T("launcher.mods.a_part_turned_off");
                notes.Add(Strings.N("launcher.mods.needed_turned_off", off.Count, part, Bullets(off.Select(Title))));
            }

            // When both notes are present they are shown together, and the button reads "turn
            // off", because that is the larger change.
            Confirm(string.Join("\n\n", notes),
                off.Count > 0 ? Strings.T("launcher.mods.turn_off") : Strings.T("launcher.mods.turn_on"),
                () => SaveMods(Mods.ModChoices.ConfiguredWithDependencies(_catalog, _requirements, ModsNow(), entry, picked, multiple)),
                null);
        }
        else
        {
            SaveMods(Mods.ModChoices.ConfiguredWithDependencies(_catalog, _requirements, ModsNow(), entry, picked, multiple));
        }
    }

    /// <summary>The gap between the two toggle columns, with no control of its own.</summary>
    private static Control RemoveGap() => new() { CustomMinimumSize = new Vector2(36, 0), MouseFilter = Control.MouseFilterEnum.Ignore };

    /// <summary>The title and the version, as one string — a row's left cell and its name.</summary>
    private static string TitleAndVersion(Mods.Mod mod) => (mod.Title + " " + mod.Version).TrimEnd();

    /// <summary>
    /// What hovering or focusing a mod's name reports: its title and version, its description,
    /// then — each as a line of its own, the problems "⚠ "-prefixed — whether it needs a new
    /// game, what failed to build, what it requires, why it can't be on, the mods it is
    /// incompatible with and the fixes of its that something else overrides. Empty when there
    /// is nothing to say beyond the title.
    /// </summary>
    private string Describe(Mods.ModEntry entry)
    {
        var mod = entry.Mod;
        if (mod is null)
            return entry.Id + "\n⚠ " + Strings.T("launcher.mods.tooltip_unreadable", entry.Problem);
        var lines = new List<string> { TitleAndVersion(mod) };
        if (mod.Description.Length > 0 && !Mods.ModInstaller.IsInstallNote(mod.Description)) lines.Add(mod.Description);
        // The save level comes from the requirements when they are loaded; before that, from the
        // mod's own setting.
        if ((_requirements?.SaveLevel(entry.Id) ?? mod.OwnSaveLevel) is Mods.ModSaveLevel.NewGame)
            lines.Add(NewGameLine);
        if (entry.BuildProblem is { } buildProblem)
            foreach (var line in buildProblem.Split('\n'))
                lines.Add("⚠ " + Strings.T("launcher.mods.tooltip_build_failed", line));
        if (mod.Requires.Count > 0)
            lines.Add(Strings.T("launcher.mods.tooltip_requires", string.Join(", ", mod.Requires.Select(RequirementName))));
        // A broken mod shows only that it is broken; the unavailable note is used only when the
        // mod is not broken.
        if (_requirements?.Broken(entry.Id) is { } broken)
            lines.Add("⚠ " + Strings.T("launcher.mods.tooltip_broken", broken));
        else if (_requirements?.Unavailable(entry.Id) is { } lacks)
            lines.Add("⚠ " + Strings.T(Mods.ModChoices.IsOn(ModsNow(), entry)
                ? "launcher.mods.tooltip_left_out" : "launcher.mods.tooltip_cant_turn_on", lacks));
        foreach (var incompat in _incompatible.Where(c => c.Id == entry.Id))
            lines.Add("⚠ " + incompat.Line);
        var fixBlocks = _blocked.Where(b => b.ModId == entry.Id).ToList();
        if (fixBlocks.Count > 0)
            lines.Add("⚠ " + Strings.T("launcher.mods.tooltip_fixes_overridden",
            fixBlocks.Count, mod.Fixes.Count, string.Join(", ", fixBlocks.Select(b => FixReplaced(mod.Fixes.First(f => f.Id == b.FixId).Title, b)))));
        // Nothing beyond the title: no tooltip.
        return lines.Count <= 1 ? "" : string.Join("\n", lines);
    }

    /// <summary>
    /// One mod fix's tooltip line per what keeps it from applying: a missing file, a newer
    /// version needed, or the file it edits replaced in the override, by another mod's folder
    /// or in the game folder.
    /// </summary>
    private string FixReplaced(string fix, Mods.BlockedFix blocked) => blocked.Kind switch
    {
        Mods.BlockedBy.GameFiles => Strings.T("launcher.mods.tooltip_fix_missing_game_file", fix),
        Mods.BlockedBy.ModFiles => Strings.T("launcher.mods.tooltip_fix_missing_mod_file", fix),
        Mods.BlockedBy.ThisBuild => Strings.T("launcher.mods.tooltip_fix_needs_newer", fix),
        Mods.BlockedBy.OverrideFolder => Strings.T("launcher.mods.tooltip_fix_replaced_in_override", fix, blocked.ByFile ?? blocked.By),
        _ when blocked.ByFolder is { } folder
            // A catalog mod's own folder: named by that mod's title.
            => _catalog?.Entries.FirstOrDefault(e => string.Equals(
                    Path.GetFullPath(e.Folder).TrimEnd('/', '\\'), Path.GetFullPath(folder).TrimEnd('/', '\\'),
                    StringComparison.OrdinalIgnoreCase)) is { } of && blocked.ByFile is { } name
                ? Strings.T("launcher.mods.tooltip_fix_replaced_by_mod", fix, OrderTitle(of), name)
                : Strings.T("launcher.mods.tooltip_fix_replaced", fix, blocked.By),
        _ => Strings.T("launcher.mods.tooltip_fix_replaced_in_game_folder", fix, blocked.ByFile ?? blocked.By),
    };

    /// <summary>
    /// Writes the mods window's state into the harness's lines as "key=value" text, with newlines
    /// escaped so each value stays on one line.
    /// </summary>
    private void DescribeMods(List<string> lines)
    {
        if (!_modsModal.Visible) { lines.Add("mods=closed"); return; }
        lines.Add("mods=open rows=" + string.Join(',', _shownRows.Select(r => r.Kind)));
        lines.Add("mods.incompatible=" + string.Join(';', _incompatible.Select(c => c.Id + "+" + c.Other)));
        // Rows of kind "|" have no tooltip and are left out.
        foreach (var (kind, text) in _shownRows.Where(r => r.Kind is not "|"))
            lines.Add("mods.tooltip." + kind + "=" + text.Replace("\n", "\\n"));
        // What each part's configure modal offers, and which ones the current game can't take.
        if (_catalog is not null && _requirements is not null)
            foreach (var e in _catalog.Entries.Where(e => e.Mod is { Submods.Count: > 0 }))
            {
                lines.Add("mods.submods." + e.Id + "=" + string.Join(',', Mods.ModChoices.SubmodsOf(_requirements, ModsNow(), e)));
                foreach (var sub in e.Mod!.Submods)
                {
                    // The reasons are taken in English so the harness output does not depend on
                    // the player's language.
                    var why = Strings.InEnglish(() => _requirements.SubmodUnavailable(e.Id, sub.Id));
                    if (why is not null) lines.Add($"mods.submod.{e.Id}/{sub.Id}=unavailable \"{why}\"");
                }
            }
        _configure!.Describe(lines);
        foreach (var (folder, row) in _shownRecommended)
        {
            lines.Add($"mods.recommended.{folder}={row.Status} toggle={(row.ShowsToggle ? (row.On ? "on" : "off") : "none")} download={(row.ShowsDownload ? 1 : 0)} "
                + $"update={(row.ShowsUpdate ? 1 : 0)} warning={(row.Warning ? 1 : 0)} label=\"{Strings.InEnglish(() => row.StatusLabel)}\" version={row.Managed?.Mod?.Version ?? "none"}");
        }
    }

    /// <summary>
    /// The mods screen's off-main scan: the fixes that other files block among the installed
    /// selection's mods, plus the workshop overlaps — shown once it lands, on the same visit's
    /// game.
    /// </summary>
    private async Task ScanModsAsync(GameKind game)
    {
        if (Chosen(game) is not { } installRecord || _catalog is not { } catalog) return;
        var active = catalog.Active(
            Mods.ModChoices.WithWorkshopDefaults(catalog, installRecord.Mods));
        IReadOnlyCollection<Mods.BlockedFix> blocked;
        IReadOnlyList<Workshop.WorkshopOverlap> overlaps;
        try
        {
            (blocked, overlaps) = await Task.Run(() =>
            {
                var found = Workshop.WorkshopOverlaps.Find(active.Select(m => m.Folder).ToList());
                var patcher = Mods.ModPatcher.ForMods(active, game, log: null);
                // With no patcher for these mods there are no fixes to block, but the workshop
                // overlaps still count.
                if (patcher is null) return ([], found);

                var install = GameInstall.Open(
                        installRecord.Path, game, null,
                        null)
                    .WithMods(patcher.Folders);
                using var manager = Resources.ResourceManager.ForInstall(install);
                manager.Patcher = patcher;
                // The scan records the blocked fixes on the patcher, and that is where they are
                // read back from.
                Mods.ModConflictScan.Run(patcher, install, manager);
                return ((IReadOnlyCollection<Mods.BlockedFix>)patcher.Blocked, found);
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // An unreadable file during a background scan is not a crash: the
            // results are discarded, the log keeps the reason.
            ConsoleLog.Print("launcher: mods: the scan failed: " + ex.Message);
            // Nothing is shown after a failure: the earlier results stay as they were.
            return;
        }
        // No UI updates when the window closed during the scan (or was reopened
        // on another game): the screen may already be gone, and the refresh
        // would rebuild a dead modal.
        if (!IsInsideTree() || !_modsModal.Visible || game != _modsGame) return;
        // The results are stored before the refresh, because the rebuilt rows and tooltips read
        // them.
        _blocked = blocked;
        _workshopOverlaps = overlaps;
        RefreshMods();
    }
}
