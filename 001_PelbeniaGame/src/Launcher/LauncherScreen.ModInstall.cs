/*
 * Installs mod archives that the user picks or drops, one at a time. InstallMods queues the paths,
 * and InstallNext starts the next one only while no other is running. PrepareInstallAsync reads
 * the archive on a worker thread while the main thread polls its progress each frame, then shows
 * the plan in the shared ask modal, where yes commits the mod and no discards it, and either way
 * FinishInstall moves the queue on. The ask modal also serves renames and plain messages; its
 * pending callbacks live in _onYes and _onNo, and Answer consumes them once. After updates the
 * same code offers new recommended mods per game, one game at a time, and it builds the
 * recommended-mod rows of the mod list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Recommended;
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen
{
    /// <summary>
    /// Builds the shared prompt nodes once: the ask modal, the configure and confirmation modals,
    /// the mod context menu and the file picker. Ask, Tell, AskRename and PickMods reuse these
    /// nodes, so this must run first.
    /// </summary>
    private void BuildInstallModal()
    {
        // Closing with the close button counts as a "no", so whatever _onNo holds still runs.
        _ask = new ActionModal("ModsAsk", 520, "settings",
            CloseButton("Ask.Close", () => Answer(false)));
        AddChild(_ask.Root);

        _askName = Named(new LineEdit
        {
            PlaceholderText = Strings.T("launcher.mods.name_placeholder"), SelectAllOnFocus = true, Visible = false,
        }, "Ask.Name");
        _askName.AddThemeFontSizeOverride("font_size", 14);
        // The yes button is disabled for a name that is blank after trimming, so "  " trims to
        // length 0 and disables it. _askYes is assigned further down, but this handler only reads
        // it once text changes.
        _askName.TextChanged += text => _askYes.Disabled = text.Trim().Length == 0;
        // Enter answers yes only when the button is enabled, so a blank name can't be submitted
        // this way either.
        _askName.TextSubmitted += _ => { if (!_askYes.Disabled) Answer(true); };

        _askText = LauncherTheme.Label("", 14, LauncherTheme.Muted, true);
        _ask.Content.AddChild(_askText);
        _ask.Content.AddChild(_askName);

        // The preview strip is a flat, borderless button under the message.
        _askPreview = Named(LauncherTheme.IconButton(Strings.T("launcher.mods.preview"), "chevron_down", 16), "Ask.Preview");
        _askPreview.Flat = true;
        _askPreview.IconAlignment = HorizontalAlignment.Right;
        _askPreview.Alignment = HorizontalAlignment.Left;
        _askPreview.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        _askPreview.FocusMode = Control.FocusModeEnum.None;
        _askPreview.AddThemeFontSizeOverride("font_size", 13);
        _askPreview.AddThemeColorOverride("font_color", LauncherTheme.Faint);
        _askPreview.AddThemeColorOverride("icon_normal_color", LauncherTheme.Faint);
        // Empty style boxes for every state make the strip draw as plain text with its chevron and
        // no button frame.
        foreach (var box in new[] { "normal", "hover", "pressed", "hover_pressed", "focus" })
            _askPreview.AddThemeStyleboxOverride(box, new StyleBoxEmpty());
        _askPreview.Visible = false;
        // Flips the file list against its current visibility, so each press opens or closes it.
        _askPreview.Pressed += () => ShowPreview(!_askFiles.Visible);
        _ask.Content.AddChild(_askPreview);

        _askFiles = LauncherTheme.Label("", 13, LauncherTheme.Faint);
        _askFiles.ClipText = true;
        _askFiles.Visible = false;
        _ask.Content.AddChild(_askFiles);

        _askNo = Named(_ask.AddAction(Strings.T("launcher.common.cancel"), () => Answer(false), false), "Ask.No");
        // The label is left empty here because Ask sets it for each prompt.
        _askYes = Named(_ask.AddAction("", () => Answer(true)), "Ask.Yes");

        BuildConfigureModal();

        _confirm = new ConfirmationModal("ModsConfirm", 520);
        AddChild(_confirm.Root);
        Named(_confirm.No, "Confirm.No");
        Named(_confirm.Yes, "Confirm.Yes");

        _modMenu = new PopupMenu();
        _modMenu.AddItem(Strings.T("launcher.mods.rename"));
        // The menu has a single item, so any id means rename, applied to the entry that
        // OpenModMenu stored.
        _modMenu.IdPressed += _ => { if (_menuEntry is { } entry) AskRename(entry); };
        AddChild(_modMenu);

        // OpenFiles lets several archives be chosen at once, and all the selected paths go to
        // InstallMods together.
        _pickMod = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenFiles, Access = FileDialog.AccessEnum.Filesystem, UseNativeDialog = true };
        _pickMod.Title = Strings.T("launcher.mods.install_title");
        _pickMod.Filters = [$"*.zip,*.rar,*.7z;{Strings.T("launcher.mods.archives")}"];
        _pickMod.FilesSelected += InstallMods;
        AddChild(_pickMod);
    }

    /// <summary>
    /// Opens the picker in the system downloads folder every time.
    /// </summary>
    private void PickMods()
    {
        _pickMod.CurrentDir = OS.GetSystemDir(OS.SystemDir.Downloads);
        _pickMod.Popup();
    }

    /// <summary>
    /// Refused paths are dropped rather than queued. Accepted paths join _toInstall, and if an
    /// install is already running InstallNext returns at once, so the new files wait their turn.
    /// </summary>
    public void InstallMods(string[] files)
    {
        // A mod can only be dropped while this room is open, and never while
        // a download is installing.
        if (!_modsModal.Visible) return;
        if (_modDownloading is not null)
        {
            ConsoleLog.Print("launcher: mods: refused " + string.Join(", ", files.Select(Path.GetFileName)) + ": a download is installing");
            return;
        }
        foreach (var file in files) _toInstall.Enqueue(file);
        InstallNext();
    }

    private void InstallNext()
    {
        // _installing allows only one install in flight, and FinishInstall clears it and calls
        // back here. The queue therefore drains one file per finished prompt, and the started task
        // is not awaited.
        if (_installing || !_toInstall.TryDequeue(out var file)) return;
        _ = PrepareInstallAsync(file);
    }

    private async Task PrepareInstallAsync(string file)
    {
        // The flag is set before the first await, so an InstallNext call during the read does
        // nothing.
        _installing = true;
        var name = Path.GetFileName(file);
        var folder = _paths.ModsDirectory(_modsGame);
        // The game and folder are captured here, so the rest of this install and its commit use
        // these values even if _modsGame changes meanwhile.
        var game = _modsGame;
        var catalog = LoadCatalog(game);
        _modsStatus.Text = Strings.T("launcher.mods.reading", name);
        ConsoleLog.Print("launcher: mods: reading " + file);

        ModInstallPlan plan;
        try
        {
            // The worker writes percent and the main thread reads it through Volatile. -1 means no
            // progress has been reported yet, and shown keeps the last value displayed. For
            // example, done = 0.456 rounds to 46.
            var percent = -1;
            var shown = -1;
            var work = Task.Run(() => ModInstaller.Prepare(file, catalog, folder, game, done =>
                Volatile.Write(ref percent, (int)Math.Round(done * 100))));
            while (!work.IsCompleted)
            {
                // Waiting one frame per loop keeps the launcher drawing while the archive is read.
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                var read = Volatile.Read(ref percent);
                // The label only changes when the percent moves, and not once the work has
                // finished, since the status is replaced right after.
                if (read != shown && read >= 0 && !work.IsCompleted)
                {
                    _modsStatus.Text = Strings.T("launcher.mods.reading_percent", name, shown = read);
                }
            }
            // Awaiting the finished task rethrows the worker's ModInstallException here, which the
            // catch below handles.
            plan = await work;
        }
        catch (ModInstallException error)
        {
            _modsStatus.Text = "";
            ConsoleLog.Print("launcher: mods: refused " + name + ": " + error.Message);
            // error.Whole decides whether error.Text is shown alone or wrapped in a body that
            // names the archive. Passing FinishInstall lets the queue continue once the message is
            // dismissed.
            Tell(Strings.T("launcher.mods.not_installed"), error.Whole ? error.Text : Strings.T("launcher.mods.not_installed_body", name, error.Text), FinishInstall);
            return;
        }

        _modsStatus.Text = "";
        var mod = plan.Mod;
        // The title of the mod being replaced, or the new mod's own title; it feeds both the
        // "replaces" line and the default name.
        var current = plan.Replaces?.Mod?.Title ?? mod.Title;
        // Without game files the message names the mod found. Otherwise it shows only the archive
        // name, and a name field is added below.
        var text = plan.GameFiles == 0 ? Strings.T("launcher.mods.found", name, mod.Title) : name;
        if (plan.Replaces is not null) text += "\n" + Strings.T("launcher.mods.replaces", current);
        ConsoleLog.Print($"launcher: mods: found {mod.Id} {mod.Version}, {plan.GameFiles} game files, {plan.LeftOut} left out ({plan.Skipped.Count} executables not unpacked){(plan.Replaces is null ? "" : ", replaces")}");
        Ask(plan.Replaces is null ? Strings.T("launcher.mods.install_title") : Strings.T("launcher.mods.replace_title"),
            text, plan.Replaces is null ? Strings.T("launcher.common.install") : Strings.T("launcher.mods.replace_yes"), () =>
            {
                try
                {
                    // _askName.Text is read when the user answers. Ask clears it, and only AskName
                    // fills it when the plan has game files, so otherwise the commit gets "".
                    ModInstaller.Commit(plan, folder, _askName.Text);
                    ConsoleLog.Print("launcher: mods: installed " + mod.Id);
                    RefreshCatalog();
                    // A newly installed recommended mod goes in switched on; one
                    // that replaced an older copy keeps its old choice.
                    if (RecommendedMods.ById(mod.Id) is not null && plan.Replaces is null
                        && _catalog is { } warnings)
                        SaveMods(new RecommendedModResult(true, "", mod.Id, false).ApplyTo(ModsNow(), warnings));
                    FinishInstall();
                }
                catch (ModInstallException late)
                {
                    // A failed commit still calls FinishInstall after the message, so the queue
                    // does not stall.
                    Tell(Strings.T("launcher.mods.not_installed"), late.Text, FinishInstall);
                }
            }, () => { ModInstaller.Discard(plan); FinishInstall(); });
        // The name field and preview are set after Ask because Ask hides and clears them.
        if (plan.GameFiles > 0) AskName(current);
        ShowTopLevel(plan.TopLevel);
    }

    private void ShowTopLevel(IReadOnlyList<string> names)
    {
        // At most eight names are listed, then a count line. With 11 names, 8 are shown plus "and
        // more" with 3.
        var shown = names.Take(8).ToList();
        if (names.Count > shown.Count) shown.Add(Strings.T("launcher.mods.and_more", names.Count - shown.Count));
        _askFiles.Text = string.Join("\n", shown);
        // The preview strip appears only when there is at least one name, and the list starts
        // collapsed.
        _askPreview.Visible = shown.Count > 0;
        ShowPreview(false);
    }

    private void ShowPreview(bool open)
    {
        // The list can only open while its strip is visible.
        _askFiles.Visible = open && _askPreview.Visible;
        _askPreview.Icon = LauncherAssets.Icon(open ? "chevron_up" : "chevron_down", 16);
        ConsoleLog.Print("launcher: mods: preview " + (open ? "open" : "closed"));
    }

    private void OpenModMenu(ModEntry entry, Vector2 at)
    {
        _menuEntry = entry;
        // The menu pops up at the given point with no size of its own.
        _modMenu.Popup(new Rect2I((Vector2I)at, Vector2I.Zero));
    }

    private void AskRename(ModEntry entry)
    {
        // The name is refreshed whether the rename worked or not. Tell can open from inside this
        // callback because Answer has already closed the modal and cleared its callbacks.
        Ask(Strings.T("launcher.mods.rename_title"), "", Strings.T("launcher.mods.rename"), () =>
        {
            try
            {
                ModInstaller.Rename(entry, _askName.Text);
                ConsoleLog.Print("launcher: mods: renamed " + entry.Id + " to " + _askName.Text.Trim());
            }
            catch (ModInstallException error)
            {
                Tell(Strings.T("launcher.mods.not_renamed"), error.Text);
            }
            RefreshCatalog();
        });
        // The name field starts at the mod's title, or at its Id when the entry has no Mod.
        AskName(entry.Mod?.Title ?? entry.Id);
    }

    private void AskName(string name)
    {
        _askName.Text = name;
        _askName.Visible = true;
        _askName.GrabFocus();
    }

    public void TypeModName(string name)
    {
        _askName.Text = name;
        // Applies the same blank-name rule as the TextChanged handler, here directly after setting
        // the text.
        _askYes.Disabled = name.Trim().Length == 0;
    }

    private void FinishInstall()
    {
        // The flag must be cleared before InstallNext, or the next file would be left in the
        // queue.
        _installing = false;
        InstallNext();
    }

    /// <summary>
    /// Every prompt resets the whole modal to a plain message, so nothing from an earlier prompt
    /// shows. Callers that need the name field or the preview turn them on after this call, and an
    /// empty text hides the message label.
    /// </summary>
    private void Ask(string title, string text, string yes, Action onYes, Action? onNo = null)
    {
        _ask.Title.Text = title;
        _askText.Text = text;
        _askYes.Text = yes;
        _askNo.Visible = true;
        _askYes.Disabled = false;
        _askName.Visible = false;
        _askName.Text = "";
        _askFiles.Visible = false;
        _askPreview.Visible = false;
        _askText.Visible = text.Length > 0;
        // Replaces any earlier callbacks, so only one prompt can be pending at a time.
        _onYes = onYes; _onNo = onNo;
        _ask.Open();
        ConsoleLog.Print("launcher: mods: asks " + title + ": " + text.ReplaceLineEndings(" "));
    }

    private void Confirm(string text, string yes, Action onYes, Action? onNo = null, string? no = null)
    {
        _confirm.Ask(text, yes, onYes, onNo, no);
        ConsoleLog.Print("launcher: mods: confirms " + text.ReplaceLineEndings(" "));
    }

    /// <summary>
    /// Takes the offered mods at their default choices without showing the offer.
    /// </summary>
    private void AcceptModDefaults(GameSourceRecord record)
    {
        var current = Chosen(record.Game);
        // Without a chosen record for the game there is nothing to apply the defaults to.
        if (current is null) return;
        var offered = ModChoices.ToOffer(LoadCatalog(record.Game), current.Mods);
        if (offered.Count == 0) return;
        // Each offered mod is paired with its default on/off state before Accept merges them into
        // the record's mods.
        var rows = offered.Select(o => (o, ModChoices.OfferedOn(current.Mods, o))).ToList();
        _paths.Sources().Choose(current with { Mods = ModChoices.Accept(current.Mods, rows) });
        ConsoleLog.Print("launcher: mods taken at their defaults: " + string.Join(", ", rows.Where(a => a.Item2).Select(a => a.Item1.Id)));
    }

    private void Tell(string title, string text, Action? then = null)
    {
        // then serves as both yes and no, so dismissing with the close button also continues.
        // Without then, yes does nothing and no is null.
        Ask(title, text, Strings.T("launcher.common.ok"), then ?? (() => { }), then);
        _askNo.Visible = false;
    }

    private void Answer(bool yes)
    {
        // Answers are ignored while the modal is hidden. The callbacks are cleared before Close
        // and the invoke, so a callback that opens a new prompt keeps its own fresh callbacks.
        if (!_ask.Visible) return;
        var go = yes ? _onYes : _onNo;
        _onYes = _onNo = null;
        _ask.Close();
        go?.Invoke();
    }

    private void OfferNewMods()
    {
        // Queues every game that has a panel. OfferNextGame shows at most one offer, and
        // FinishOffer asks for the next.
        foreach (var game in _panels.Keys) _gamesToOffer.Enqueue(game);
        OfferNextGame();
    }

    private void DescribeOffer(List<string> lines)
    {
        if (!_offerModal.Visible || _offerScroll is null) { lines.Add("offer=closed"); return; }
        // The offer's card is the scroll's grandparent. It is checked against the launcher's own
        // rectangle to report whether the card fits on screen.
        var card = _offerScroll.GetParent().GetParent<Control>();
        var inside = new Rect2(Vector2.Zero, Size).Encloses(card.GetGlobalRect());
        lines.Add($"offer=open rows={_offerRows.Count} list={_offerScroll.Size.Y:0}/{_offerList.Size.Y:0} inside={(inside ? 1 : 0)}");
    }

    private void OfferNextGame()
    {
        // Skips games with no chosen record or nothing to offer, and stops at the first game whose
        // offer opens.
        while (_gamesToOffer.TryDequeue(out var game))
        {
            if (Chosen(game) is { } record && OfferMods(record, afterUpdate: true)) return;
        }
    }

    private bool OfferMods(GameSourceRecord record, bool afterUpdate)
    {
        // Test runs offer nothing unless they ask for the offer with --modpopup.
        var testing = OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--probe") || a.StartsWith("--control") || a.StartsWith("--screenshot"));
        // In a test run without --modpopup the list is empty, so OfferMods returns false and
        // nothing opens.
        var offered = !testing || OS.GetCmdlineUserArgs().Contains("--modpopup")
            ? ModChoices.ToOffer(LoadCatalog(record.Game), record.Mods, afterUpdate)
            : [];
        if (offered.Count == 0) return false;

        _offerRecord = record;
        _offerRows.Clear();
        // Old rows are freed at the end of the frame, while _offerRows is cleared now, so only the
        // new toggles are read later.
        foreach (var child in _offerList.GetChildren()) child.QueueFree();
        _offerTitle.Text = afterUpdate ? Strings.T("launcher.mods.offer_title_new", record.Game) : Strings.T("launcher.mods.title", record.Game);
        foreach (var entry in offered)
        {
            // The description sits under its toggle.
            var row = new VBoxContainer();
            row.AddThemeConstantOverride("separation", 0);
            var toggle = Named(new CheckButton
            {
                Text = entry.Mod.Title, ButtonPressed = ModChoices.OfferedOn(record.Mods, entry),
                FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            }, "Offer.Toggle." + entry.Id);
            toggle.AddThemeFontSizeOverride("font_size", 15);
            row.AddChild(toggle);
            row.AddChild(LauncherTheme.Label(entry.Mod.Description, 13, LauncherTheme.Muted, true));
            _offerList.AddChild(row);
            _offerRows.Add((entry, toggle));
        }
        // A long list opens showing its first rows, not wherever the last one
        // was left; the scroll bar is how the rest of it is reached.
        _offerScroll.ScrollVertical = 0;
        FadeIn(_offerModal);
        ConsoleLog.Print("launcher: mods offered: " + string.Join(", ", offered.Select(o => o.Id)));
        return true;
    }

    private void FinishOffer(bool useToggles)
    {
        // Does nothing unless the offer is open, a record is being offered and that game still has
        // a chosen record.
        if (!_offerModal.Visible || _offerRecord is not { } record || Chosen(record.Game) is not { } current) return;
        // With useToggles false, the defaults are saved instead of whatever the user switched.
        var rows = _offerRows.Select(r => (r.Entry, useToggles ? r.Toggle.ButtonPressed : ModChoices.OfferedOn(current.Mods, r.Entry))).ToList();
        var settings = ModChoices.Accept(current.Mods, rows);
        _paths.Sources().Choose(current with { Mods = settings });
        ConsoleLog.Print("launcher: mods accepted: " + string.Join(", ", rows.Where(a => a.Item2).Select(a => a.Item1.Id)));
        FadeOut(_offerModal);
        _offerRecord = null;
        // Lists are rebuilt after saving so they show the new choices, and the next queued game is
        // then offered.
        RebuildLists();
        OfferNextGame();
    }

    /// <summary>
    /// Uses the same flag test as the testing check in OfferMods.
    /// </summary>
    private static bool CheckRun => OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--probe") || a.StartsWith("--control") || a.StartsWith("--screenshot"));

    /// <summary>
    /// A row has a top part (a toggle or the title), a middle of optional warning icon, status
    /// label and update button, and a side control. That side control is remove for a managed mod,
    /// download when the row offers one, and otherwise a gap.
    /// </summary>
    private Control RecommendedRow(RecommendedModRow row)
    {
        var mod = row.Mod;
        var tooltip = row.Tooltip;
        // A mod this launcher manages gets a toggle; any other row keeps the
        // title as the row's one label.
        Control top;
        // A toggle needs both the row's permission and a managed entry for ToggleMod to act on.
        if (row.ShowsToggle && row.Managed is { } entry)
        {
            var toggle = Named(new ModToggle
            {
                Text = mod.Title, ButtonPressed = row.On, FocusMode = Control.FocusModeEnum.None,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand, ClipText = true, TooltipText = tooltip,
            }, "Mods.Toggle." + mod.Id);
            toggle.AddThemeFontSizeOverride("font_size", 14);
            toggle.Toggled += on => ToggleMod(entry, on, toggle);
            top = toggle;
        }
        else
        {
            var title = Named(new TooltipLabel
            {
                Text = mod.Title, TooltipText = tooltip, MouseFilter = Control.MouseFilterEnum.Stop, ClipText = true,
                VerticalAlignment = VerticalAlignment.Center, CustomMinimumSize = new Vector2(0, 32),
            }, "Mods.Title." + mod.Id);
            title.AddThemeFontSizeOverride("font_size", 14);
            title.AddThemeColorOverride("font_color", LauncherTheme.Text);
            var indent = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
            indent.AddThemeConstantOverride("margin_left", 0);
            indent.AddChild(title);
            top = indent;
        }
        var texts = new List<Control>();
        if (row.Warning)
            texts.Add(Named(new TooltipIcon
            {
                Texture = LauncherAssets.Icon("warning", 16), Modulate = LauncherTheme.Warn, StretchMode = TextureRect.StretchModeEnum.KeepCentered,
                CustomMinimumSize = new Vector2(16, 20), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, TooltipText = tooltip,
            }, "Mods.Warning." + mod.Id));
        if (row.StatusLabel is { } status)
        {
            var label = Named(new TooltipLabel { Text = status, TooltipText = tooltip, MouseFilter = Control.MouseFilterEnum.Stop, VerticalAlignment = VerticalAlignment.Center }, "Mods.Status." + mod.Id);
            label.AddThemeFontSizeOverride("font_size", 13);
            label.AddThemeColorOverride("font_color", LauncherTheme.Muted);
            texts.Add(label);
        }
        if (row.ShowsUpdate)
            texts.Add(RowButton(Strings.T("launcher.common.update"), Strings.T("launcher.recommended.fetch_tooltip", mod.Title, mod.Version), "Mods.Update." + mod.Id, () => AskDownload(mod)));

        // A managed mod always gets remove, even when a download is also offered.
        var side = row.Managed is { } removable
            ? IconOnlyButton("delete", 16, RemoveSide, Strings.T("launcher.mods.remove_tooltip"), "Mods.Remove." + mod.Id, () => AskRemove(removable))
            : row.ShowsDownload
                ? IconOnlyButton("arrow_download", 16, RemoveSide, RecommendedIconTooltip(Strings.T("launcher.recommended.download"), Strings.T("launcher.recommended.fetch_tooltip", mod.Title, mod.Version)), "Mods.Download." + mod.Id, () => AskDownload(mod))
                : RemoveGap();
        return ListRow(top, texts, side);
    }

    /// <summary>
    /// The action first, then the piece of detail it acts on.
    /// </summary>
    private static string RecommendedIconTooltip(string action, string detail) => action + "\n" + detail;

    private Button RowButton(string text, string tooltip, string name, Action pressed)
    {
        var button = Named(new Button { Text = text, TooltipText = tooltip, FocusMode = Control.FocusModeEnum.None, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter }, name);
        button.AddThemeFontSizeOverride("font_size", 13);
        button.Pressed += pressed;
        return button;
    }

    private void AskDownload(RecommendedMod mod)
    {
        // A download is refused while an archive install is running, just as InstallMods refuses
        // archives while a download installs.
        if (_installing)
        {
            Tell(Strings.T("launcher.recommended.not_now"), Strings.T("launcher.recommended.busy"));
            return;
        }
        // The download starts only after confirmation, and its task is not awaited.
        Confirm(Strings.T("launcher.recommended.download_question", mod.Title, mod.Version), Strings.T("launcher.recommended.confirm"), () => _ = DownloadModAsync(mod));
    }
}
