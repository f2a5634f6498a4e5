/*
 * Builds and runs the launcher's interface-language window and its translation-file tools, as well
 * as the mods window and the modal that offers mods. The small button at the bottom right opens
 * the language modal. Each time it opens, the modal rebuilds its list of choices from the
 * translation files on disk. A choice goes through AskRestart, which writes the setting only after
 * a restart is confirmed; otherwise it refills the list so that it shows what is in effect.
 * OpenMods loads one game's catalog into the shared _modsGame and _catalog fields and starts
 * ScanModsAsync. SaveMods writes each change to that game's record and redraws later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Pelbenia.Core.Updates;
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen
{
    private void BuildLanguageLine()
    {
        // The row ignores the mouse itself, so it doesn't swallow clicks on what lies behind it;
        // the button inside still receives presses.
        var row = new HBoxContainer { Name = "LanguageLine", MouseFilter = MouseFilterEnum.Ignore };
        // Anchored to the bottom-right corner with offsets top -32, bottom -6 and right -18, this
        // gives a strip 26 px tall, 18 px in from the edge. Growing from the start makes the
        // button widen leftwards and upwards as its text gets longer.
        row.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
        row.OffsetRight = -18;
        row.OffsetTop = -22 - 10;
        row.OffsetBottom = -6;
        row.GrowHorizontal = GrowDirection.Begin;
        row.GrowVertical = GrowDirection.Begin;
        AddChild(row);

        // Shows the native name of the language now loaded; a code not found in
        // InterfaceLanguages.All is shown as the raw code.
        var current = InterfaceLanguages.All.FirstOrDefault(l => l.Code == Strings.Catalog.Language)?.NativeName
                      ?? Strings.Catalog.Language;
        _languageButton = Named(new Button
        {
            Text = current,
            TooltipText = Strings.T("launcher.language.title"),
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            Alignment = HorizontalAlignment.Right,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        }, "Language");
        // The same empty style with small margins goes on every state, so the button looks like
        // plain text with no frame whether it is hovered, pressed or disabled.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
            _languageButton.AddThemeStyleboxOverride(state, new StyleBoxEmpty
            {
                ContentMarginTop = 3, ContentMarginBottom = 3, ContentMarginLeft = 4, ContentMarginRight = 4,
            });
        _languageButton.AddThemeFontSizeOverride("font_size", 12);
        _languageButton.AddThemeFontOverride("font", LauncherAssets.Font(500));
        // Faint at rest (alpha 0.36) and brighter (0.82) while hovered or pressed.
        _languageButton.AddThemeColorOverride("font_color",
            new Color(LauncherTheme.Text, 0.36f));
        foreach (var colour in new[] { "font_hover_color", "font_pressed_color", "font_hover_pressed_color" })
            _languageButton.AddThemeColorOverride(colour, new Color(LauncherTheme.Text, 0.82f));
        _languageButton.Pressed += OpenLanguage;
        row.AddChild(_languageButton);
    }

    private void BuildLanguageModal()
    {
        // A 600 px wide modal whose close button runs CloseLanguage.
        _languageModal = new ActionModal("LanguageWindow", 600, "settings", CloseButton("Language.Close", CloseLanguage));
        AddChild(_languageModal.Root);
        _languageModal.Title.Text = Strings.T("launcher.language.title");
        var content = _languageModal.Content;

        _languageChoices = new VBoxContainer();
        _languageChoices.AddThemeConstantOverride("separation", 4);
        content.AddChild(_languageChoices);
        content.AddChild(LauncherTheme.Label(Strings.T("launcher.language.game_note"), 12,
            LauncherTheme.Faint, wrap: true));

        content.AddChild(Rule());
        content.AddChild(LauncherTheme.Heading(Strings.T("launcher.translate.heading")));
        var help = LauncherTheme.Label(Strings.T("launcher.translate.text"), 13, LauncherTheme.Muted, wrap: true);
        help.CustomMinimumSize = new Vector2(540, 0);
        content.AddChild(help);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        content.AddChild(row);

        _translateLanguage = Named(new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill }, "Translate.Language");
        // Cleared before filling so that index i in _translateLanguages is always item i of the
        // option button; OpenLanguage, MakeTranslationFiles and DescribeLanguage all look
        // languages up by the option button's selected index. English is left out of the list.
        _translateLanguages.Clear();
        foreach (var language in InterfaceLanguages.All.Where(l => l.Code != "en"))
        {
            _translateLanguages.Add(language);
            _translateLanguage.AddItem(LanguageName(language));
        }
        row.AddChild(_translateLanguage);

        var make = Named(new Button { Text = Strings.T("launcher.translate.make"), FocusMode = FocusModeEnum.None }, "Translate.Make");
        LauncherTheme.Primary(make);
        make.Pressed += MakeTranslationFiles;
        row.AddChild(make);

        var open = Named(new Button { Text = Strings.T("launcher.translate.open_folder"), FocusMode = FocusModeEnum.None }, "Translate.OpenFolder");
        open.Pressed += OpenTranslationFolder;
        row.AddChild(open);

        _translateStatus = LauncherTheme.Label("", 13, LauncherTheme.Text, wrap: true);
        _translateStatus.CustomMinimumSize = new Vector2(540, 0);
        _translateStatus.Visible = false;
        content.AddChild(_translateStatus);

        // Passes the saved setting, so AskRestart sees no change and restarts without writing
        // anything.
        _languageRestart = Named(_languageModal.AddAction(Strings.T("launcher.translate.restart"),
            () => AskRestart(_settings.Language), false), "Translate.Restart");
        _languageRestart.TooltipText = Strings.T("launcher.translate.restart_tooltip");
    }

    /// <summary>What a language is called in this menu — its own name then its English name, or
    /// the one name when they're the same.</summary>
    private static string LanguageName(InterfaceLanguage language) =>
        language.NativeName == language.EnglishName
            ? language.NativeName
            : Strings.T("launcher.language.entry", language.NativeName, language.EnglishName);

    /// <summary>The language this machine uses.</summary>
    private static InterfaceLanguage SystemLanguage =>
        InterfaceLanguages.All.First(l => l.Code == InterfaceLanguages.ForLocale(OS.GetLocale()));

    private void OpenLanguage()
    {
        // Opening again while already open would rebuild the choices and reset the selection
        // underneath the user.
        if (_languageModal.Visible) return;
        FillLanguageChoices();
        // Preselects the current language unless it is English, in which case the system language
        // is used. Example: catalog "en" with a locale that maps to "de" selects "de". If the code
        // isn't in the list (such as "en", which is excluded), FindIndex gives -1 and Math.Max
        // falls back to the first entry.
        var preferred = Strings.Catalog.Language != "en" ? Strings.Catalog.Language : SystemLanguage.Code;
        var at = _translateLanguages.FindIndex(l => l.Code == preferred);
        _translateLanguage.Selected = Math.Max(at, 0);
        _translateStatus.Visible = false;
        // The restart action is offered only once the translation folder exists.
        _languageRestart.Visible = Directory.Exists(TranslationFolder);
        _languageModal.Open();
        ConsoleLog.Print($"launcher: language window ({Strings.Catalog.Language}, {_settings.Language ?? "system"})");
    }

    private void CloseLanguage()
    {
        if (_languageModal.Visible) _languageModal.Close();
    }

    /// <summary>Rebuilt each time the window opens, so a translation dropped into the folder
    /// while the launcher runs appears without restarting.</summary>
    private void FillLanguageChoices()
    {
        // Each child is removed before being freed, so the new boxes don't sit beside the old ones
        // until the end of the frame, and GetChildCount in DescribeLanguage counts only the new
        // ones.
        foreach (var child in _languageChoices.GetChildren())
        {
            _languageChoices.RemoveChild(child);
            child.QueueFree();
        }

        // A fresh group on each rebuild makes the new check boxes mutually exclusive.
        var group = new ButtonGroup();

        void Choice(string name, string? code, string text)
        {
            // ButtonPressed is set in the initializer, before Toggled is hooked up, so building
            // the list never calls AskRestart. The system entry has a null code and therefore
            // starts checked when no language is saved.
            var box = new CheckBox
            {
                Text = text,
                Name = name,
                ButtonGroup = group,
                ButtonPressed = _settings.Language == code,
                FocusMode = FocusModeEnum.None,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            // A local copy of the code for the handler to capture.
            var pick = code;
            // Toggled fires both for the box being checked and for the one being unchecked; only
            // the newly checked box asks.
            box.Toggled += _ => { if (box.ButtonPressed) AskRestart(pick); };
            _languageChoices.AddChild(box);
        }

        // The system entry is always listed first, labelled with the native name of the machine's
        // language.
        Choice("Language.System", null, Strings.T("launcher.language.system", SystemLanguage.NativeName));
        // Only languages that have files in the translation folder become choices.
        foreach (var language in TranslationFiles.Available([TranslationFolder]))
            Choice("Language." + language.Code, language.Code, LanguageName(language));
    }

    /// <summary>
    /// Offers to restart in that language, naming it in that language, and makes the pick only
    /// if they do — so backing out is no pick at all, and the row shows what is in effect.
    /// </summary>
    private void AskRestart(string? code)
    {
        // True only when the code differs from the saved setting. The Restart action passes the
        // saved value, so it restarts without writing.
        var pick = code != _settings.Language;
        // A null or unknown code falls back to the system language, so the question is always
        // worded with a real native name.
        var nameIn = InterfaceLanguages.All.FirstOrDefault(l => l.Code == code) ?? SystemLanguage;

        // A restart mid-operation (a download, an install, a locked check) would abort it.
        if (_downloading || _installing || _task != TaskState.None)
        {
            ShowTranslateStatus(Strings.T("launcher.language.busy"));
            // Refilling puts the check back on the saved setting, since nothing was picked.
            FillLanguageChoices();
            return;
        }

        // FillLanguageChoices is passed as the final callback, so backing out rebuilds the rows to
        // match the saved setting.
        _confirm.Ask(Strings.T("launcher.language.restart_question", nameIn.NativeName),
            Strings.T("launcher.language.restart"), () =>
            {
                if (pick)
                {
                    _settings = _settings with { Language = code };
                    // If the save fails, the error is only logged and the restart still goes
                    // ahead.
                    try { _settings.Save(_paths.SettingsFile); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    { ConsoleLog.Print("launcher: couldn't save the language: " + e.Message); }
                }
                ConsoleLog.Print($"launcher: language {code ?? "system"} ({nameIn.Code}), restarting");
                RestartRequested?.Invoke();
            }, FillLanguageChoices);
    }

    private void MakeTranslationFiles()
    {
        // Selected is -1 when the option button has no items.
        if (_translateLanguage.Selected < 0) return;
        var language = _translateLanguages[_translateLanguage.Selected];
        var folder = TranslationFolder;
        try
        {
            // Writes the files for this language, built from the built-in English text and any
            // built-in text for that code. The result has one entry per component.
            var results = TranslationFiles.Write(folder, language,
                TranslationFiles.BuiltInEnglish(), TranslationFiles.BuiltIn(language.Code));
            TranslationFiles.WriteReadme(folder);
            // Adds the per-component counts, starting from Zero.
            var counts = results.Aggregate(TranslationCounts.Zero, (a, r) => a + r.Counts);
            // Precedence: "created" if any component was created, otherwise "updated" if any
            // changed, otherwise "unchanged".
            var done = results.Any(r => r.Created) ? Strings.T("launcher.translate.created", language.NativeName, folder)
                : results.Any(r => r.Changed) ? Strings.T("launcher.translate.updated", language.NativeName, folder)
                : Strings.T("launcher.translate.unchanged", language.NativeName, folder);
            var progress = Strings.N("launcher.translate.progress", counts.Total, counts.Translated);
            // The review note is added only when some strings need review.
            if (counts.NeedsReview > 0)
                progress = Strings.T("launcher.translate.progress_review", progress,
                    Strings.N("launcher.translate.review", counts.NeedsReview));
            ShowTranslateStatus(done + " " + progress);
            ConsoleLog.Print($"launcher: translation files {language.Code} in {folder}: " +
                             string.Join(", ", results.Select(r => r.Component + " " +
                                 (r.Created ? "created" : r.Changed ? "updated" : "unchanged"))) +
                             $"; {counts.Translated}/{counts.Total} translated, {counts.NeedsReview} to review, " +
                             $"{counts.Untranslated} untranslated");
            // Refilled so that the language just written appears as a choice straight away; the
            // folder now exists, so the restart action is shown.
            FillLanguageChoices();
            _languageRestart.Visible = true;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ShowTranslateStatus(Strings.T("launcher.translate.failed", e.Message));
            ConsoleLog.Print($"launcher: translation files {language.Code} not written: " + e.Message);
        }
    }

    private void OpenTranslationFolder()
    {
        // The folder is created first, so the readme write and the shell open always have a folder
        // to use.
        Directory.CreateDirectory(TranslationFolder);
        TranslationFiles.WriteReadme(TranslationFolder);
        OpenInstallFolder(TranslationFolder);
    }

    private void ShowTranslateStatus(string text)
    {
        _translateStatus.Text = text;
        _translateStatus.Visible = true;
    }

    private void DescribeLanguage(List<string> lines)
    {
        // Produces lines such as "language=de picked", or "language=en system " followed by the OS
        // locale when nothing is saved.
        lines.Add("language=" + Strings.Catalog.Language
            + " " + (_settings.Language is null ? "system " + OS.GetLocale() : "picked"));
        if (!_languageModal.Visible) return;
        // The name of the checked box, such as "Language.fr", or empty when none is checked.
        var picked = _languageChoices.GetChildren().OfType<CheckBox>().FirstOrDefault(c => c.ButtonPressed);
        lines.Add($"language_window=open choices={_languageChoices.GetChildCount()} " +
                  $"picked={picked?.Name} translate={_translateLanguages.ElementAtOrDefault(_translateLanguage.Selected)?.Code}");
        if (_translateStatus.Visible) lines.Add("translate_status=\"" + _translateStatus.Text + "\"");
    }

    private void FitModsWindow()
    {
        // Returns early if the mods window hasn't been built yet.
        if (_modsPanel == null) return;
        var viewport = Size;
        // Scales ModsWidth in proportion to the viewport width relative to 1100, capped at 1400
        // and at the viewport width minus 80. The Math.Max below keeps it at least ModsWidth even
        // on narrow viewports. Example: a 2200 px viewport gives twice ModsWidth, limited to 1400.
        var width = Math.Min(Math.Max(ModsWidth, viewport.X * (ModsWidth / 1100f)),
            Math.Min(1400, viewport.X - 80));
        // The list height grows by 0.7 px for each pixel of viewport height above 700, and never
        // drops below 340. Example: at 1000 px high, 340 + 300 × 0.7 = 550.
        var tall = Math.Max(340, 340 + (viewport.Y - 700) * 0.7f);
        _modsPanel.CustomMinimumSize = new Vector2(Math.Max(ModsWidth, width), 0);
        // Column put each list inside a ScrollContainer; it is that container's height that is
        // set.
        foreach (var list in new[] { _modsList, _modsOrder })
            list.GetParent<ScrollContainer>().CustomMinimumSize = new Vector2(0, tall);
    }

    private void BuildModsModals()
    {
        // Modal hands back the content box through out; its parent PanelContainer is the frame
        // whose width FitModsWindow sets.
        _modsModal = Modal("ModsWindow", ModsWidth, out var panel);
        _modsPanel = panel.GetParent<PanelContainer>();
        _modsTitle = ModalHeader(panel, "settings", "Mods.Close", CloseMods);

        // Two levels above the title is the header row that also holds the close button.
        var head = _modsTitle.GetParent().GetParent();
        _modsInstallation = Named(LauncherTheme.IconButton(
            Strings.T("launcher.mods.configure_game"), "settings", 16), "Mods.Installation");
        _modsInstallation.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _modsInstallation.Pressed += OpenInstallation;
        // Just before the close button.
        head.AddChild(_modsInstallation);
        // Moved to index count - 2, which is just before the last child, the close button.
        head.MoveChild(_modsInstallation, head.GetChildCount() - 2);

        panel.AddChild(Rule());

        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 24);
        panel.AddChild(columns);
        // Stretch ratios of 3 and 2 give the available column three fifths of the shared width.
        columns.AddChild(Column(Strings.T("launcher.mods.available"), 3, out _modsList));
        columns.AddChild(Column(Strings.T("launcher.mods.activated"), 2, out _modsOrder));

        _modsStatus = LauncherTheme.Label("", 13, LauncherTheme.Muted);
        _modsStatus.ClipText = true;
        _modsStatus.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _modsStatus.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _modsStatus.VerticalAlignment = VerticalAlignment.Center;
        panel.AddChild(Rule());
        var foot = new HBoxContainer();
        foot.AddThemeConstantOverride("separation", 16);
        panel.AddChild(foot);
        foot.AddChild(_modsStatus);
        var install = Named(new Button
        {
            Text = Strings.T("launcher.mods.install"), TooltipText = Strings.T("launcher.mods.install_tooltip"),
            FocusMode = FocusModeEnum.None, SizeFlagsVertical = SizeFlags.ShrinkCenter,
        }, "Mods.Install");
        install.Pressed += PickMods;
        foot.AddChild(install);
        var refresh = Named(new Button
        {
            Text = Strings.T("launcher.mods.refresh"), FocusMode = FocusModeEnum.None,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        }, "Mods.Refresh");
        refresh.Pressed += RefreshCatalog;
        foot.AddChild(refresh);
        var openFolder = Named(new Button
        {
            Text = Strings.T("launcher.mods.open_folder"), FocusMode = FocusModeEnum.None,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        }, "Mods.OpenFolder");
        openFolder.Pressed += OpenModsFolder;
        foot.AddChild(openFolder);

        _offerModal = Modal("ModsOffer", 560, out var offer);
        // Closing the offer counts as FinishOffer(false); Continue counts as FinishOffer(true).
        _offerTitle = ModalHeader(offer, "settings", "Offer.Close", () => FinishOffer(false));
        _offerScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, Name = "OfferList" };
        offer.AddChild(_offerScroll);
        _offerList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _offerList.AddThemeConstantOverride("separation", 10);
        _offerScroll.AddChild(Padded(_offerList));
        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        offer.AddChild(bar);
        var go = Named(LauncherTheme.IconButton(Strings.T("launcher.common.continue"), "checkmark_circle", 16), "Offer.Continue");
        LauncherTheme.Primary(go);
        go.Pressed += () => FinishOffer(true);
        bar.AddChild(go);

        BuildInstallModal();
    }

    /// <summary>One of the two columns of the window: a title over a list that scrolls itself.</summary>
    private static Control Column(string title, int stretch, out VBoxContainer list)
    {
        // The stretch ratio sets this column's share of the row against its sibling.
        var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = stretch };
        column.AddThemeConstantOverride("separation", 8);
        column.AddChild(LauncherTheme.Heading(title));
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0, 340),
        };
        column.AddChild(scroll);
        list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(list);
        return column;
    }

    private ModCatalog LoadCatalog(GameKind game) =>
        ModCatalog.Load(ModCatalog.FindShipped([
            ProjectSettings.GlobalizePath("res://"), AppContext.BaseDirectory,
        ]), _paths.ModsDirectory(game), game, null);

    private void OpenGameMenu(GameKind game)
    {
        // A game with a chosen installation opens its mods; otherwise it goes to setup.
        if (Chosen(game) != null) OpenMods(game);
        else OpenSetup(game);
    }

    /// <summary>Open from the mods window, and return there once the game's configuration is settled.</summary>
    private void OpenInstallation()
    {
        // The flag tells ReturnToMods to reopen this window once configuration is done.
        _configFromMods = true;
        FadeOut(_modsModal);
        OpenConfig(_modsGame);
    }

    private void ReturnToMods()
    {
        // Acts only when configuration was opened from the mods window. Clearing the flag stops
        // later configuration closes from reopening mods.
        if (!_configFromMods) return;
        _configFromMods = false;
        // Reopens only if the game still has a chosen installation.
        if (Chosen(_modsGame) != null) OpenMods(_modsGame);
    }

    private void OpenMods(GameKind game)
    {
        _modsGame = game;
        _catalog = LoadModsCatalog(game);
        // Reset on each open, so nothing carries over from another game.
        _blocked = [];
        _modsTitle.Text = Strings.T("launcher.mods.title", game);
        // A warning icon shows when the chosen installation is modified or unrecognised.
        var changed = Chosen(game) is { } g && (g.Modified || g.Unrecognised);
        _modsInstallation.Icon = LauncherAssets.Icon(changed ? "warning" : "settings", 16);
        _modsInstallation.TooltipText = changed
            ? Strings.T("launcher.config.manage_tooltip_changed")
            : Strings.T("launcher.mods.configure_game_tooltip");
        _modsStatus.Text = "";
        RefreshMods();
        FadeIn(_modsModal);
        ConsoleLog.Print($"launcher: mods {game}: {_catalog.Entries.Count} found");
        // The scan starts after the window is shown, with the catalog already drawn.
        ScanModsAsync(game);
    }

    private void RefreshCatalog()
    {
        _catalog = LoadModsCatalog(_modsGame);
        RefreshMods();
        ScanModsAsync(_modsGame);
        ConsoleLog.Print($"launcher: mods {_modsGame}: {_catalog.Entries.Count} found");
    }

    private void OpenModsFolder()
    {
        var folder = _paths.ModsDirectory(_modsGame);
        Directory.CreateDirectory(folder);
        // The portable-mode opener is tried first, and Godot's OS.ShellOpen is used if it doesn't
        // succeed.
        if (!PortableMode.TryShellOpen(folder)) OS.ShellOpen(folder);
        ConsoleLog.Print("launcher: mods folder " + folder);
    }

    private void CloseMods()
    {
        // Returns early if the window is already hidden.
        if (!_modsModal.Visible) return;
        FadeOut(_modsModal);
        SeeWorkshopItems();
        RebuildLists();
    }

    private ModSettings ModsNow()
    {
        // Uses the mods from the chosen record, or an empty set when there is none. Once a catalog
        // is loaded, the workshop defaults are merged in.
        var fromState = Chosen(_modsGame)?.Mods ?? new ModSettings();
        return _catalog == null ? fromState : ModChoices.WithWorkshopDefaults(_catalog, fromState);
    }

    /// <summary>Saves the set to the game's record and redraws.</summary>
    private void SaveMods(ModSettings settings)
    {
        var record = Chosen(_modsGame);
        // Returns early if this game has no chosen record.
        if (record is null) return;
        // Every change writes straight away, for this game and no other.
        _paths.Sources().Choose(record with { Mods = settings });
        // Deferred, so the lists are rebuilt at idle time instead of inside the handler that
        // called SaveMods.
        Callable.From(RefreshMods).CallDeferred();
        ScanModsAsync(_modsGame);
    }
}
