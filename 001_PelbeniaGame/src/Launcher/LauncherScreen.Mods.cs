/*
 * Builds the launcher's mods tab from the mod catalog and the saved mod settings. RefreshMods
 * recomputes requirements and incompatibilities first, then rebuilds both panels: the mod list,
 * with its toggles, recommendations, extras and warnings, and the load-order panel. The actions
 * that change something (moving, setting submods, removing) each turn the settings from ModsNow
 * into new settings through ModChoices and pass the result to SaveMods. _requirements,
 * _incompatible, _shownRows and _shownRecommended are shared between the rebuild and the row
 * builders and actions.
 */
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Recommended;
using Pelbenia.Core.Mods.Workshop;
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
    /// <summary>
    /// Rebuilds both panels from scratch. _requirements and _incompatible must be computed before
    /// any row is built, because ModRow reads them to decide which toggles are disabled and which
    /// rows get a warning icon.
    /// </summary>
    private void RefreshMods()
    {
        // Without a catalog the method returns before the clearing below, so the rows already
        // shown stay in place.
        if (_catalog is not { } catalog) return;
        var settings = ModsNow();
        // Capabilities depend on the tab's game, on whether a TSL install is chosen, and on the
        // dialog language found in the chosen install's folder (null when no install is chosen).
        _requirements = ModRequirements.For(
            catalog, ModCapabilities.For(_modsGame, Chosen(GameKind.TSL) is not null,
                Chosen(_modsGame)?.Path is { } modsPath ? GameInstall.DialogLanguageAt(modsPath) : null),
            RequiredFileLookup(catalog, settings));
        // Only entries switched on in the current settings are checked, together with the patches
        // the chosen install's fingerprint reports.
        _incompatible = ModIncompatibilities.Among(
            catalog.Entries.Where(e => ModChoices.IsOn(settings, e)).Select(e => e.Id), Chosen(_modsGame)?.Fingerprint?.Patches);
        // QueueFree frees the old rows at the end of the frame rather than at once.
        foreach (var list in new[] { _modsList, _modsOrder })
            foreach (var child in list.GetChildren())
                child.QueueFree();
        var patchedSource = Chosen(_modsGame);
        // Recommendations appear only when an install is chosen for the tab's game, which is what
        // makes the null-forgiving use of patchedSource in the loop below hold.
        var recommended = patchedSource is null ? [] : RecommendedMods.For(_modsGame);
        var own = catalog.Entries.Where(e => e.Shipped).ToList();
        var extras = catalog.Entries.Where(e => !e.Shipped).ToList();
        var workshop = catalog.Entries.Where(e => e.Workshop is not null).ToList();
        // _shownRows records the visible list as (id, tooltip) pairs in display order, with "|"
        // standing for the divider; _shownRecommended maps each recommendation id to its row data.
        _shownRows.Clear();
        _shownRecommended.Clear();
        // The recommendations lead the list, above the extras.
        var rows = own.Select(e => (Row: ModRow(e, settings), e.Id, Tooltip: Describe(e))).ToList();
        foreach (var recommendation in recommended)
        {
            var row = RecommendedMods.Row(recommendation, patchedSource!.Path, settings, catalog);
            rows.Add((RecommendedRow(row), recommendation.Id, row.Tooltip));
            _shownRecommended[recommendation.Id] = row;
        }
        if (TslrcmRecommendedRow(catalog, settings) is { } tslrcm)
            rows.Add((tslrcm.Item1, "tslrcm-recommended", tslrcm.Item2));
        // Extras whose id matches a recommendation are dropped so the same mod is not listed
        // twice.
        var extraRows = extras.Where(e => !recommended.Any(r => r.Id == e.Id))
            .Select(e => (Row: ModRow(e, settings), e.Id, Tooltip: Describe(e))).ToList();
        foreach (var (row, _, _) in rows)
            _modsList.AddChild(row);
        _shownRows.AddRange(rows.Select(r => (r.Id, r.Tooltip)));
        if (extraRows.Count > 0)
        {
            // The divider appears only when both groups have rows; for example, 3 leading rows and
            // 2 extras give _shownRows 3 entries, then "|", then 2 more.
            if (rows.Count > 0)
            {
                _modsList.AddChild(Named(ListDivider(), "Mods.Divider"));
                _shownRows.Add(("|", ""));
            }
            foreach (var (row, _, _) in extraRows)
                _modsList.AddChild(row);
            _shownRows.AddRange(extraRows.Select(r => (r.Id, r.Tooltip)));
        }
        // The last argument tells whether anything is listed above the workshop rows.
        AddWorkshopRows(catalog, settings, rows.Count + extraRows.Count > 0);
        // _shownWorkshop is filled by AddWorkshopRows, so this empty-list check has to come after
        // that call.
        if (rows.Count + extraRows.Count + _shownWorkshop.Count == 0)
            _modsList.AddChild(LauncherTheme.Label(Strings.T("launcher.mods.none_available"), 14, LauncherTheme.Faint));
        // Patches the install already has, other than recommendations, are checked against the
        // settings; each line returned becomes a warning label.
        if (Chosen(_modsGame) is { } patchedSourceForCheck)
            foreach (var line in KnownPatches.Duplicates(
                (patchedSourceForCheck.Fingerprint?.Patches ?? []).Where(patch => !recommended.Any(r => r.Id == patch)), settings))
                _modsList.AddChild(Named(LauncherTheme.Label(line, 13, LauncherTheme.Warn, true),
                    "Mods.Duplicate"));
        foreach (var block in _incompatible)
            _modsList.AddChild(Named(LauncherTheme.Label(block.Line, 13, LauncherTheme.Warn, true),
                "Mods.Incompatible." + block.Id));
        // Only non-shipped and workshop entries can be dragged in the order panel.
        var orderable = extras.Concat(workshop).ToList();
        // The fixed rows are the base names in the load order, sorted by rank and matched to
        // non-workshop catalog entries (names with no entry are dropped by OfType), followed by
        // the switched-on shipped entries; entries without a Mod are left out.
        var fixedRows = settings.LoadOrder.Where(ModLoadHints.IsBase)
            .OrderBy(name => ModLoadHints.Rank(name))
            .Select(name => catalog.Entries.FirstOrDefault(m => m.Workshop is null && m.Id == name))
            .OfType<ModEntry>()
            .Concat(own.Where(m => ModChoices.IsOn(settings, m)))
            .Where(m => m.Mod is not null)
            .ToList();
        // A requirement goes above what it backs.
        if (_requirements is { Any: true })
            fixedRows = [.. ModRequirements.Order(fixedRows.Select(e => e.Mod!).ToList()).Select(m => fixedRows.First(e => e.Mod == m))];
        // Fixed rows are built without an id or move callback, so they cannot be moved.
        for (var index = 0; index < fixedRows.Count; index++)
            _modsOrder.AddChild(new ModOrderRow(index, OrderTitle(fixedRows[index]), fixedRows[index].IsWorkshop));
        // The movable rows follow the load order, skipping base names and names with no orderable
        // entry; their indexes start at 0, and fixedRows.Count is passed alongside each one.
        var active = settings.LoadOrder.Where(name => !ModLoadHints.IsBase(name) && orderable.Any(m => m.Id == name)).ToList();
        for (var index = 0; index < active.Count; index++)
        {
            var entry = orderable.First(m => m.Id == active[index]);
            _modsOrder.AddChild(Named(new ModOrderRow(index, fixedRows.Count, OrderTitle(entry),
                entry.Id, MoveMod, entry.IsWorkshop), "Mods.Order." + entry.Id));
        }
        if (fixedRows.Count + active.Count == 0)
        {
            var none = new CenterContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
            none.AddChild(LauncherTheme.Label(Strings.T("launcher.mods.none_activated"), 14, LauncherTheme.Faint));
            _modsOrder.AddChild(none);
        }
    }

    /// <summary>
    /// Workshop entries take their display name from WorkshopMemory by item id; others use the mod
    /// title, falling back to the entry id.
    /// </summary>
    private string OrderTitle(ModEntry entry) =>
        entry.Workshop is { } item ? WorkshopMemory.DisplayName(item.Id)
            : entry.Mod?.Title ?? entry.Id;

    /// <summary>
    /// The index counts only the non-base load-order entries. ModChoices.Move may place the mod
    /// elsewhere to keep requirements ahead of the mods that need them, so landed is read back from
    /// the returned settings using the same count; asking to move B to 0 while B needs A there
    /// could land it at 1.
    /// </summary>
    private void MoveMod(string id, int index)
    {
        var settings = ModChoices.Move(ModsNow(), id, index, _requirements);
        var landed = settings.LoadOrder.Where(x => !ModLoadHints.IsBase(x)).ToList().IndexOf(id);
        SaveMods(settings);
        ConsoleLog.Print(landed == index ? $"launcher: mods: {id} moved to {index}"
            : $"launcher: mods: {id} moved to {landed}, not {index}: requirements load before the mods that need them");
    }

    /// <summary>
    /// Moves the entry to position <paramref name="index"/> of the load order and returns the position
    /// it landed on, which requirements may change.
    /// </summary>
    public int DropModAt(string id, int index)
    {
        // The position is read again from ModsNow after the save; IndexOf gives -1 when the id is
        // not in the load order.
        MoveMod(id, index);
        return ModsNow().LoadOrder.Where(x => !ModLoadHints.IsBase(x)).ToList().IndexOf(id);
    }

    /// <summary>
    /// Sets the mod's submods to <paramref name="submods"/>, and its "allow multiple" switch to
    /// <paramref name="multiple"/> when given. Returns the submods the mod ends up with, empty when
    /// it is off, or null when there is no such mod.
    /// </summary>
    public IReadOnlyList<string>? SetModSubmods(string id, IReadOnlyList<string> submods,
        bool? multiple = null)
    {
        // Null is returned when there is no catalog, no computed requirements, or no entry whose
        // Mod id matches; the lookup uses the mod's id, not the entry id.
        if (_catalog is not { } catalog || _requirements is not { } dependencies
            || catalog.Entries.FirstOrDefault(e => e.Mod?.Id == id) is not { } entry) return null;
        // The allow-multiple switch is applied first so that SetSubmods works on settings that
        // already include it.
        var settings = multiple is { } allows ? ModChoices.SetAllowsMultiple(ModsNow(), id, allows) : ModsNow();
        settings = ModChoices.SetSubmods(catalog, dependencies, settings, entry, submods);
        SaveMods(settings);
        // A mod that is off reports an empty list, whatever submods its settings hold.
        var applied = ModChoices.IsOn(settings, entry)
            ? ModChoices.SubmodsOf(dependencies, settings, entry) : [];
        ConsoleLog.Print($"launcher: mods: {id} submods " +
            (applied.Count == 0 ? "none (off)" : string.Join(", ", applied)));
        return applied;
    }

    /// <summary>
    /// The dependents, meaning the entries that would also change when this one is switched off,
    /// are gathered before asking, so the question can name them.
    /// </summary>
    private void AskRemove(ModEntry entry)
    {
        var name = entry.Mod?.Title ?? entry.Id;
        var dependents = _catalog is { } catalog && _requirements is { } relations
            ? ModChoices.AlsoChanged(catalog, relations, ModsNow(), entry, false)
                : [];
        var sentence = dependents.Count == 0 ? Strings.T("launcher.mods.remove_question", name)
            : Strings.N("launcher.mods.remove_question_dependents", dependents.Count, name,
                Bullets(dependents.Select(e => e.Mod?.Title ?? e.Id)));
        // The files are removed before any settings change. If Remove throws ModInstallException,
        // the settings are left untouched and the error is shown; the catalog is refreshed in
        // either case.
        Confirm(sentence, Strings.T("launcher.mods.remove"), () =>
        {
            try
            {
                ModInstaller.Remove(entry);
                var settings = ModsNow();
                // Each dependent is switched off, and then the removed entry is forgotten in the
                // settings.
                foreach (var dependent in dependents)
                    settings = ModChoices.Set(settings, dependent, false);
                SaveMods(ModChoices.Forget(settings, entry.Id));
                ConsoleLog.Print("launcher: mods: removed " + entry.Id);
            }
            catch (ModInstallException error) { Tell(Strings.T("launcher.mods.not_removed"), error.Text); }
            RefreshCatalog();
        });
    }

    /// <summary>
    /// The lead expands to fill the row, which pushes the marks and the tail to its right edge.
    /// </summary>
    private static HBoxContainer ListRow(Control lead, IEnumerable<Control> marks, Control tail)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        lead.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(lead);
        foreach (var mark in marks) row.AddChild(mark);
        row.AddChild(tail);
        return row;
    }

    /// <summary>
    /// The rule between the recommendations and the extras; it takes no clicks.
    /// </summary>
    private static Control ListDivider()
    {
        var divider = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        divider.AddThemeConstantOverride("margin_top", 4);
        divider.AddThemeConstantOverride("margin_bottom", 4);
        divider.AddThemeConstantOverride("margin_right", 44);
        divider.AddChild(Rule());
        return divider;
    }

    /// <summary>
    /// An entry without a Mod still gets a row, but its toggle is disabled. An unavailable mod
    /// stays enabled while it is on, so it can still be switched off.
    /// </summary>
    private Control ModRow(ModEntry entry, ModSettings settings)
    {
        var bare = entry.Mod is null;
        var on = ModChoices.IsOn(settings, entry);
        var broken = !bare && _requirements?.Broken(entry.Id) is not null;
        var unavailable = !bare && _requirements?.Unavailable(entry.Id) is not null;
        var description = Describe(entry);
        var toggle = Named(new ModToggle
        {
            Text = entry.Mod?.Title ?? entry.Id,
            ButtonPressed = on,
            Disabled = bare || (unavailable && !on),
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            ClipText = true, // a long title is cut down rather than pushing the row apart
            TooltipText = description,
        }, "Mods.Toggle." + entry.Id);
        toggle.AddThemeFontSizeOverride("font_size", 14);
        toggle.Toggled += now => ToggleMod(entry, now, toggle);

        // Right-clicking the row opens its menu where the click landed.
        if (!entry.Shipped && !bare)
            toggle.GuiInput += input =>
            {
                if (input is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } click)
                    OpenModMenu(entry, toggle.GlobalPosition + click.Position);
            };

        var marks = new List<Control>();
        MarginContainer? lead = null;
        if (entry.Mod is not null)
        {
            // The save level worked out from the requirements takes precedence over the mod's own;
            // only NewGame adds the chip.
            var saves = _requirements?.SaveLevel(entry.Id) ?? entry.Mod.OwnSaveLevel;
            if (saves == ModSaveLevel.NewGame)
                lead = WithChipAfterTitle(Stacked(toggle), toggle, NewGameChip());
        }
        // The warning icon shares the toggle's tooltip, so both show the same explanation.
        if (bare || broken || (unavailable && on) || entry.BuildProblem is not null
            || _blocked.Any(b => b.ModId == entry.Id)
            || _incompatible.Any(c => c.Id == entry.Id))
            marks.Add(Named(new TooltipIcon
            {
                Texture = LauncherAssets.Icon("warning", 16),
                Modulate = LauncherTheme.Warn,
                StretchMode = TextureRect.StretchModeEnum.KeepCentered,
                CustomMinimumSize = new Vector2(16, 20), // the toggle's height: center the icon on the title
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                TooltipText = description,
            }, "Mods.Warning." + entry.Id));
        // Shipped entries cannot be removed here; a gap takes the place of the button.
        var remove = entry.Shipped ? RemoveGap() : IconOnlyButton("delete", 16, RemoveSide,
            Strings.T("launcher.mods.remove_tooltip"), "Mods.Remove." + entry.Id, () => AskRemove(entry));
        // A switched-on mod with submods shows a "Configure" button left of its switch.
        if (on && entry.Mod?.Submods is { Count: > 0 })
            lead = WithButtonBeforeSwitch(lead ?? Stacked(toggle), toggle, RowButton(
                Strings.T("launcher.mods.configure"), Strings.T("launcher.mods.configure_tooltip", Title(entry)),
                "Mods.Configure." + entry.Id, () => OpenConfigure(entry)));
        return ListRow(lead ?? (Control)toggle, marks, remove);
    }

    internal static Label NewGameChip()
    {
        var chip = LauncherTheme.Caps(Strings.T("launcher.mods.new_game_chip"), 11, LauncherTheme.Accent, 600, 1);
        chip.VerticalAlignment = VerticalAlignment.Center;
        chip.MouseFilter = Control.MouseFilterEnum.Ignore;
        return chip;
    }

    internal static string NewGameLine => Strings.T("launcher.mods.new_game_line");

    /// <summary>
    /// The margin container places the toggle and any strip added later over the same area.
    /// </summary>
    private static MarginContainer Stacked(CheckButton toggle)
    {
        var stack = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        stack.AddChild(toggle);
        return stack;
    }

    private static MarginContainer WithChipAfterTitle(MarginContainer stack, CheckButton toggle, Control chip)
    {
        var strip = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        strip.AddThemeConstantOverride("separation", 0);
        stack.AddChild(strip);
        var gap = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        strip.AddChild(gap);
        strip.AddChild(chip);
        // The chip sits just past the title's text.
        toggle.Ready += () => gap.CustomMinimumSize = new Vector2(
            toggle.GetThemeStylebox("normal").GetMargin(Side.Left)
                + toggle.GetThemeFont("font").GetStringSize(toggle.Text, HorizontalAlignment.Left, -1,
                    toggle.GetThemeFontSize("font_size")).X + 8, 0);
        return stack;
    }

    private static MarginContainer WithButtonBeforeSwitch(MarginContainer stack, CheckButton toggle, Button button)
    {
        var strip = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.End,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        strip.AddThemeConstantOverride("separation", 0);
        stack.AddChild(strip);
        strip.AddChild(button);
        var gap = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        strip.AddChild(gap);
        // The button ends just before the switch's icon.
        toggle.Ready += () => gap.CustomMinimumSize = new Vector2(
            toggle.GetThemeIcon("checked").GetWidth() + toggle.GetThemeStylebox("normal").GetMargin(Side.Right) + 8, 0);
        return stack;
    }

    /// <summary>
    /// Capability requirements are described by ModCapabilities. Mod requirements use the found
    /// title when it is non-empty, otherwise the raw name, and add the minimum version when one is
    /// set.
    /// </summary>
    private string RequirementName(ModRequirement requirement)
    {
        if (requirement.Kind == ModRequirementKind.Capability)
            return ModCapabilities.Describe(requirement.Name);
        var name = _requirements?.Find(requirement.Name) is { Title: { Length: > 0 } title } ? title : requirement.Name;
        return requirement.MinVersion is { } minVersion
            ? Strings.T("launcher.mods.requirement_min_version", name, minVersion)
            : name;
    }
}
