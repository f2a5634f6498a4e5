using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Godot;

namespace Pelbenia.Game.Launcher;
using Log = ConsoleLog;

public sealed partial class LauncherScreen : Control
{
    /// <summary>A mod's row: a toggle when it is safe, its name otherwise.</summary>
    Control WorkshopItemRow(WorkshopRow row)
    {
        var id = row.Item.ModId;
        var hint = row.Tooltip;
        Control title;
        // Only rows that may be switched and have a settings entry get a toggle; every other row
        // shows just its name.
        if (row.ShowsToggle && row.Entry is { } entry)
        {
            var toggle = Named(
                new ModToggle
                {
                    Text = row.Name,
                    ButtonPressed = row.On,
                    FocusMode = FocusModeEnum.None,
                    MouseDefaultCursorShape = CursorShape.PointingHand,
                    ClipText = true,
                    TooltipText = hint,
                },
                $"Mods.Toggle.{id}");
            toggle.AddThemeFontSizeOverride("font_size", 14);
            // The toggle is passed along with the entry so ToggleMod can act on the control that
            // raised the change.
            toggle.Toggled += on => ToggleMod(entry, on, toggle);
            title = toggle;
        }
        else title = RowTitle(row.Name, hint, $"Mods.Title.{id}");

        var state = new List<Control>();
        if (row.Warning) state.Add(Named(
            new TooltipIcon
            {
                Texture = LauncherAssets.Icon("warning", 16),
                Modulate = LauncherTheme.Warn,
                StretchMode = TextureRect.StretchModeEnum.KeepCentered,
                CustomMinimumSize = new Vector2(16, 20),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                TooltipText = hint,
            },
            $"Mods.Warning.{id}"));
        if (row.StateLabel is { } label)
            state.Add(RowStatus(label, hint, $"Mods.State.{id}"));

        var steam = Named(
            new WorkshopBadge
            {
                TooltipText = Strings.T("launcher.workshop.open_in_steam"),
                CustomMinimumSize = new Vector2(36, 28),
            },
            $"Mods.Steam.{id}");
        // The store page is opened by the item's Id, while the node names above use its ModId.
        steam.Pressed += () => OpenUrl(TslrcmRow.SteamPage(row.Item.Id));
        return ListRow(title, state, steam);
    }

    /// <summary>
    /// A row's name: held at the row's height so the row always draws the same
    /// size whether a badge sits beside the name or not, centred the way a
    /// toggle's text is, and never running the row wider than the name shows.
    /// </summary>
    Control RowTitle(string text, string tooltip, string name)
    {
        var label = Named(
            new TooltipLabel
            {
                Text = text,
                TooltipText = tooltip,
                MouseFilter = MouseFilterEnum.Stop,
                ClipText = true,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                CustomMinimumSize = new Vector2(0, 32),
            },
            name);
        label.AddThemeFontSizeOverride("font_size", 14);
        label.AddThemeColorOverride("font_color", LauncherTheme.Text);

        var row = new MarginContainer { MouseFilter = MouseFilterEnum.Pass };
        // Left margin held at zero so a plain name lines up with a toggle's text.
        row.AddThemeConstantOverride("margin_left", 0);
        row.AddChild(label);
        return row;
    }

    /// <summary>A small line of caption under a row's title.</summary>
    Label RowStatus(string text, string tooltip, string name)
    {
        var label = Named(
            new TooltipLabel
            {
                Text = text,
                TooltipText = tooltip,
                MouseFilter = MouseFilterEnum.Stop,
                VerticalAlignment = VerticalAlignment.Center,
            },
            name);
        label.AddThemeFontSizeOverride("font_size", 13);
        label.AddThemeColorOverride("font_color", LauncherTheme.Muted);
        return label;
    }

    /// The community copy's row, when the game offers one: subscribing to its
    /// Workshop item, with no install and no remove button of its own.
    (Control row, string tooltip)? TslrcmRecommendedRow(ModCatalog catalog, ModSettings settings)
    {
        // Cleared first so a game without the recommended row leaves no stale state for
        // DescribeWorkshop to report.
        _shownTslrcm = null;
        if (_modsGame is not GameKind.TSL || Chosen(GameKind.TSL) is not { } source) return null;
        var tslrcm = TslrcmRow.For(source.SourceKind, _tslrcmItem, _workshop, catalog, settings);
        // Kept even when no subscribe button is shown, so the description still reports its
        // status.
        _shownTslrcm = tslrcm;
        if (!tslrcm.ShowsSubscribe) return null;
        var tooltip = tslrcm.Tooltip;
        var button = IconOnlyButton(
            "arrow_download",
            16,
            RemoveSide,
            Strings.T("launcher.workshop.open_in_steam"),
            "Mods.Subscribe.tslrcm",
            () => OpenUrl(TslrcmRow.SteamPage(tslrcm.ItemId)));
        var row = ListRow(RowTitle(Strings.T("launcher.workshop.tslrcm.name"), tooltip, "Mods.Title.tslrcm"), [], button);
        return (row, tooltip);
    }

    static void OpenUrl(string url)
    {
        // A check run logs the link without opening a browser, so automated runs never leave the
        // launcher.
        if (CheckRun)
        {
            Log.Print($"launcher: open {url} (not opened: a check run)");
            return;
        }
        Log.Print($"launcher: open {url}");
        OS.ShellOpen(url);
    }

    /// The modal's own reading, for the launcher's description: the rows in the
    /// order they are drawn, and the wait screen when one is open. Only ever
    /// looks while a modal is, so it never reads the disk on its own.
    void DescribeWorkshop(List<string> lines)
    {
        // Rows are only read while the modal is open and showing TSL, so this never builds them
        // itself.
        if (_modsModal.Visible && _modsGame is GameKind.TSL)
        {
            // "none" means no workshop at all, as against an empty list when the workshop has no
            // items.
            lines.Add("mods.workshop=" + (_workshop == null
                ? "none"
                : string.Join(',', _shownWorkshop.Select(r => r.Item.Id))));
            foreach (var row in _shownWorkshop)
                lines.Add(
                    $"mods.workshop.{row.Item.Id}={WorkshopItem.StateName(row.Item.State)} " +
                    $"toggle={(row.ShowsToggle ? row.On ? "on" : "off" : "none")} " +
                    $"changed={(row.Changed ? 1 : 0)} overlaps={row.Overlaps.Count} " +
                    $"label=\"{Strings.InEnglish(() => row.StateLabel) ?? ""}\" " +
                    $"name=\"{Strings.InEnglish(() => WorkshopMemory.DisplayName(row.Item.Id))}\"");
            if (_shownTslrcm is { } tslrcm)
                lines.Add($"mods.tslrcm={tslrcm.Status} item={tslrcm.ItemId} subscribe={(tslrcm.ShowsSubscribe ? 1 : 0)}");
        }
        // The wait screen is described even with the modal closed, since it can be open on its own
        // before play.
        if (_workshopWait is { } waiting) waiting.Describe(lines);
        else lines.Add("workshop_wait=closed");
    }

    /// The warning screen for the Workshop items a profile's mods overlap, or
    /// false when none do (or the folder cannot be read), so the launch goes on.
    /// Called at one place only, where a profile is about to be played, by the
    /// one that may go on with it.
    bool WaitForWorkshop(LaunchRequest request, Action next)
    {
        // No library for this game or path means nothing to check, so false lets the caller launch
        // at once.
        if (WorkshopLibraryFor(request.Game, request.Path) is not { } library) return false;
        _workshopRecord = null;
        WorkshopSnapshot workshop;
        // A folder that cannot be read is treated as having no overlaps; the launch goes on rather
        // than blocking on a scan error.
        try { workshop = library.ScanCurrent(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        // The chosen source's mod settings win over the ones stored in the launch record, so the
        // check matches what will actually be played.
        var settings = Chosen(request.Game)?.Mods ?? request.Record.Mods;
        var overlaps = WorkshopStartWait.ToWaitFor(workshop, settings, WorkshopMemory);
        // False tells the caller to go on itself; true means this screen now owns calling next.
        if (overlaps.Count == 0) return false;
        Log.Print($"launcher: {workshop.Describe()}");
        Names.Ask(overlaps);
        var screen = _workshopWait = new WorkshopWaitScreen(
            library, workshop, overlaps, WorkshopMemory, (parent, name) => Named(parent, name), CheckRun);
        // Both a finished download and launching anyway continue the same launch; cancelling only
        // closes the screen, so next is never called. Each outcome closes the screen first.
        void Close() { _workshopWait = null; screen.QueueFree(); }
        screen.Downloaded += _ => { Close(); next(); };
        screen.LaunchAnyway += () => { Close(); next(); };
        screen.Cancelled += Close;
        AddChild(screen);
        // Placed just under the chrome so the launcher's own frame still draws above the wait
        // screen.
        MoveChild(screen, _chrome.GetIndex());
        Log.Print($"launcher: shows the Workshop wait: {string.Join(", ", overlaps)}");
        return true;
    }
}
