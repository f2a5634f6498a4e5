using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Updates;
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
    public void Describe(List<string> lines)
    {
        foreach ((GameKind game, GamePanel panel) in _panels)
        {
            lines.Add($"{game.ToString().ToLowerInvariant()}={panel.ActionText}" +
                (panel.Action.Disabled ? " disabled" : "") + (panel.Cog.Visible ? " cog" : "") +
                (panel.Warning is null ? "" : " warning") + $" \"{panel.Caption}\"");
            string? warning = panel.Warning;
            if (warning is not null)
                lines.Add($"warning.{game}={warning}");
            lines.Add($"art.{game}=logo:{_artShown.GetValueOrDefault((game, LauncherArtCache.Kind.Logo)) ?? "title"} background:{_artShown.GetValueOrDefault((game, LauncherArtCache.Kind.Background)) ?? "plain"}");
        }
        // Setup and config lines name the current game only while their window is visible.
        lines.Add("setup=" + (_setup.Visible ? _game.ToString() : "none"));
        lines.Add("config=" + (_config.Visible ? _game.ToString() : "none"));
        lines.Add($"game={_game}");
        UpdateChannel channel = _settings.EffectiveChannel;
        // The feed URL is reported only when update checks are on, so snapshots taken with checks
        // off read "off".
        lines.Add($"channel={UpdateChannels.Name(channel)} {(_settings.ChannelPicked ? "picked" : "default")} " +
            $"feed={(_checkUpdates ? UpdateFeed.ConfiguredUrl(channel)?.ToString() ?? "none" : "off")} " +
            $"preview_switch={(PreviewSwitchShown ? (_previewSwitch.ButtonPressed ? "on" : "off") : "hidden")}");
        // When the update label is hidden, the internal update state is reported instead, so the
        // line is never empty of state.
        lines.Add($"update={(_update is { } u ? $"available {u.Version}" : "none")} \"{(_updateLabel.Visible ? _updateLabel.Text : _updateState)}\"");
        DescribeUpdates(lines);
        DescribeLanguage(lines);
        lines.Add($"window={(_chrome.Maximized ? "maximized" : "windowed")} {DisplayServer.WindowGetSize()}");
        lines.Add("font=" + LauncherAssets.Family.ToString().ToLowerInvariant() +
            " icons=" + (LauncherAssets.FilledIcons ? "filled" : "regular"));
        lines.Add($"detecting={(_detecting ? 1 : 0)}");
        GameSourceRecord? chosen = _shownChosen;
        lines.Add(chosen is null
            ? "chosen=none"
            : $"chosen={chosen.Path} source={chosen.SourceKind} release={chosen.ReleaseId ?? "unrecognised"} verified={(chosen.Verified ? 1 : 0)} changed={chosen.Changed} added={chosen.Added} patches={string.Join(',', chosen.Fingerprint?.Patches ?? [])} fingerprint={chosen.Fingerprint?.Encode() ?? "none"}");
        lines.Add($"installs={_shownInstalls.Count}");
        for (int i = 0; i < _shownInstalls.Count; i++)
        {
            (DetectedInstall install, InstallCheck? check) = _shownInstalls[i];
            string text = "checking";
            if (check is not null)
            {
                InstallStatus status = InstallStatus.Of(check);
                // The snapshot must be identical regardless of the launcher's language.
                string summary = Strings.InEnglish(() => status.Summary);
                text = $"{status.State} \"{summary}\"";
            }
            lines.Add($"install.{i}={install.Source} {install.Path} {text}");
        }
        lines.Add($"task={_task}");
        if (_task != TaskState.None)
        {
            lines.Add("task_title=" + _taskTitle.Text);
            // Newlines are escaped so that each snapshot entry stays on one line.
            lines.Add("task_body=" + _taskBody.Text.Replace("\n", "\\n"));
            if (_taskBar.Visible)
                lines.Add("task_progress=" + _taskBar.Value.ToString("0.0", CultureInfo.InvariantCulture));
        }
        lines.Add("status=" + _status.Replace("\n", "\\n"));
        lines.Add($"frames_drawn={Engine.GetFramesDrawn()}");
        // Each figure is shifted right by 20 bits, giving whole mebibytes: 5,242,880 bytes becomes
        // 5.
        lines.Add($"memory=managed {GC.GetTotalMemory(false) >> 20} MB, engine {OS.GetStaticMemoryUsage() >> 20} MB, video {(long)Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) >> 20} MB, process {System.Environment.WorkingSet >> 20} MB");
        lines.Add("controls=" + string.Join(',', ShownControls()));
        DescribeOffer(lines);
        lines.Add("steam_launch=" + (SteamLaunchByOptions ? "options" : "dll") + ' ' +
            ((SteamLaunchByOptions ? ShippedSteamScript() : ShippedSteamDll()) ?? "none"));
        lines.Add($"self_update={(SelfUpdating ? 1 : 0)}");
        DescribeMods(lines);
        DescribeWorkshop(lines);
    }

    /// <summary>Names the control for a scripted input source.</summary>
    private T Named<T>(T control, string name) where T : Control
    {
        // Dots are not allowed in node names.
        control.Name = name.Replace('.', '_');
        // The map is keyed by the original dotted name, so scripted input finds controls by the
        // name it was given rather than by the node name.
        _named[name] = control;
        return control;
    }

    private void Status(string text, bool log = true)
    {
        _status = text;
        if (log)
            ConsoleLog.Print("launcher: " + text);
    }

    /// <summary>The chosen source of a game, or null.</summary>
    private GameSourceRecord? Chosen(GameKind game) => _paths.Sources().Chosen(game);

    /// <summary>Refreshes each card's action and warning from the current chosen sources.</summary>
    private void UpdatePanels()
    {
        foreach ((GameKind game, GamePanel panel) in _panels)
        {
            GameSourceRecord? chosen = Chosen(game);
            // Added files count together with differing ones in the warning; missing files are
            // passed separately.
            panel.SetWarning(chosen is { Modified: true }
                ? Strings.T("launcher.panel.modified_warning", InstallStatus.Modified(chosen.Differing.Count + chosen.Added, chosen.Missing.Count))
                : null);
            if (chosen is not null)
            {
                panel.SetAction(Strings.T("launcher.common.play"), enabled: true, play: true, cog: true, SourceCaption(chosen));
                continue;
            }
            List<DetectedInstall> unset = _detected.Where(detected => detected.Game == game).ToList();
            // Until the first detection pass has finished, the card says it is still looking
            // rather than claiming nothing was found.
            string caption = _detecting && !_detectedOnce
                ? "Looking for your installation…"
                : unset.Count > 0
                    ? "Found your " + SourceName(unset[0].Source) + " installation: set up how to play"
                    : _detect
                        ? "Not found: point Pelbenia at your installation"
                        : "Set up where your game is installed";
            panel.SetAction(Strings.T("launcher.panel.initialize"), enabled: true, play: false, cog: false, caption);
        }
    }

    private static string SourceCaption(GameSourceRecord record) =>
        "Your " + SourceName(record.SourceKind) + " installation (" +
        (record.Unrecognised ? "unrecognised release" : record.Modified ? "modified" : "verified") + ")";

    /// <summary>The name of a source kind as shown in captions.</summary>
    private static string SourceName(InstallSource source) => source switch
    {
        InstallSource.Steam => "Steam",
        InstallSource.Gog => "GOG",
        InstallSource.Retail => "disc",
        _ => "folder",
    };

    /// <summary>
    /// Play: plays the chosen source; Initialize sets one up, from the only
    /// installation found when there is exactly one of this game's, or from
    /// its setup otherwise.
    /// </summary>
    private void ActionPressed(GameKind game)
    {
        GameSourceRecord? chosen = Chosen(game);
        // A chosen source always wins: Play never falls through to initialization.
        if (chosen is not null)
        {
            PlaySource(chosen);
            return;
        }
        DetectedInstall? only = OnlyInstallation(game);
        if (only is not null)
        {
            ConsoleLog.Print($"launcher: initialize {game}: the only installation, {only.Path}");
            // The game is selected before choosing, because ChooseInstallation works on the
            // current game.
            _game = game;
            ChooseInstallation(only.Path, only.Source);
            return;
        }
        OpenSetup(game);
    }

    /// <summary>
    /// This game's installation, when exactly one is known and it has been
    /// checked as a recognised release of this game. Detected ones count at
    /// once and picked folders only once checked as this game, and a picked
    /// folder that was also detected counts once.
    /// </summary>
    private DetectedInstall? OnlyInstallation(GameKind game)
    {
        // Until one detection pass has finished, a later find could add a second candidate, so no
        // installation counts as the only one yet.
        if (_detecting || !_detectedOnce)
            return null;
        List<DetectedInstall> candidates = _detected.Where(detected => detected.Game == game).ToList();
        foreach (string folder in _picked)
        {
            // A picked folder that detection also found is already a candidate; adding it again
            // would make one installation count as two and block the single-candidate path.
            if (candidates.Any(detected => SamePath(detected.Path, folder)))
                continue;
            // A picked folder counts only once its check has identified it as this game; an
            // unchecked or other-game folder adds nothing.
            if (_checks.GetValueOrDefault(folder) is { Game: GameKind chosen } && chosen == game)
                candidates.Add(new DetectedInstall(game, InstallSource.Folder, folder));
        }
        // Exactly one candidate is not enough on its own: its check must also show a recognised
        // release of this same game, otherwise setup opens instead.
        return candidates.Count == 1
            && _checks.GetValueOrDefault(candidates[0].Path) is { IsGame: true, Release: not null } check
            && check.Game == game
                ? candidates[0]
                : null;
    }

    /// <summary>
    /// The game files behind a card's artwork: the chosen source's, or else a
    /// detected installation checked as the game; null when there is neither.
    /// For a chosen source the filter is the recognised release's own, and
    /// none otherwise.
    /// </summary>
    private (string Root, Func<string, bool> Filter)? ArtSource(GameKind game)
    {
        GameSourceRecord? chosen = Chosen(game);
        if (chosen is not null)
        {
            ReleaseManifest? known = chosen.ReleaseId is null ? null : ReleaseManifest.KnownById(chosen.ReleaseId);
            // With no recognised release the filter is null, despite the non-nullable tuple type;
            // the art cache receives null in that case.
            return (chosen.Path, known is null ? null! : InstallCheck.VanillaFilter(known));
        }
        // Takes the first detected installation checked as the game; later ones are ignored.
        foreach (DetectedInstall detected in _detected.Where(detected => detected.Game == game))
            if (_checks.GetValueOrDefault(detected.Path) is { IsGame: true } check)
                return (detected.Path, check.VanillaFilter());
        return null;
    }

    /// <summary>
    /// Fetches both artwork images for a game's source (when there is one)
    /// and puts each onto its card; a no-op while this game's images are
    /// already loading. On a failed read the card keeps what it shows and
    /// the failure is only logged.
    /// </summary>
    private async Task UpdateArtAsync(GameKind game)
    {
        // The HashSet add fails when a load for this game is already running, so overlapping calls
        // return at once rather than fetching the same images twice.
        if (ArtSource(game) is not { } source || !_artLoading.Add(game))
            return;
        try
        {
            foreach (LauncherArtCache.Kind kind in new[] { LauncherArtCache.Kind.Logo, LauncherArtCache.Kind.Background })
            {
                string name = LauncherArtCache.NameFor(game, kind, source.Root);
                // Skips the read when the card already shows the artwork this name stands for.
                if (_artShown.GetValueOrDefault((game, kind)) == name)
                    continue;
                Texture2D? delivered;
                try
                {
                    (delivered, name) = await _art.LoadAsync(game, kind, source.Root, source.Filter);
                }
                catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    ConsoleLog.Print($"launcher: couldn't read the {game} {kind.ToString().ToLowerInvariant()} from {source.Root}: {error.Message}");
                    continue;
                }
                // The await can outlive this node, so it is checked before touching the cards. A
                // second check of the shown name catches a result that is already on the card.
                if (!GodotObject.IsInstanceValid(this) || delivered is null || _artShown.GetValueOrDefault((game, kind)) == name)
                    continue;
                _artShown[(game, kind)] = name;
                if (kind == LauncherArtCache.Kind.Logo)
                    _panels[game].SetLogo(delivered, true);
                else
                    _panels[game].SetBackground(delivered, true);
                ConsoleLog.Print($"launcher: {game} {kind.ToString().ToLowerInvariant()} {name}");
            }
        }
        finally
        {
            // Clearing in finally lets a later call load this game's art even after an unexpected
            // exception.
            _artLoading.Remove(game);
        }
    }

    /// <summary>
    /// The setup window: the chosen source above the detected installations,
    /// with a button to select a folder.
    /// </summary>
    private void BuildSetup()
    {
        _setup = Modal("Setup", 780, out VBoxContainer box);
        _setupTitle = ModalHeader(box, "folder", "Setup.Close", CloseSetup);
        box.AddChild(Rule());
        _setupScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box.AddChild(_setupScroll);
        _setupContent = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _setupContent.AddThemeConstantOverride("separation", 10);
        _setupScroll.AddChild(_setupContent);
        _chosenSection = new VBoxContainer();
        _chosenSection.AddThemeConstantOverride("separation", 10);
        _chosenSection.AddChild(LauncherTheme.Heading(Strings.T("launcher.setup.in_use")));
        _chosenList = new VBoxContainer();
        _chosenList.AddThemeConstantOverride("separation", 8);
        _chosenSection.AddChild(_chosenList);
        _setupContent.AddChild(_chosenSection);
        _installSection = new VBoxContainer();
        _installSection.AddThemeConstantOverride("separation", 10);
        _installHeading = LauncherTheme.Heading(Strings.T("launcher.setup.detected"));
        _installSection.AddChild(_installHeading);
        _installList = new VBoxContainer();
        _installList.AddThemeConstantOverride("separation", 8);
        _installSection.AddChild(_installList);
        _setupContent.AddChild(_installSection);
        box.AddChild(Rule());
        HBoxContainer footer = new() { Alignment = BoxContainer.AlignmentMode.End };
        footer.AddThemeConstantOverride("separation", 10);
        box.AddChild(footer);
        Button choose = Named(LauncherTheme.IconButton(Strings.T("launcher.setup.select_folder"), "folder_open", 16), "Setup.SelectFolder");
                // Without focus the button leaves keyboard focus where it was when the picker
                // opens.
                choose.FocusMode = FocusModeEnum.None;
                choose.TooltipText = Strings.T("launcher.setup.select_folder_tooltip");
        choose.Pressed += OpenSelectFolder;
        footer.AddChild(choose);
        // A native folder picker: a source can live anywhere the player puts it.
        _selectFolder = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenDir,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
        };
        // Godot reports paths with forward slashes, so they are converted to the platform
        // separator before comparing with detected and picked paths.
        _selectFolder.DirSelected += dir => SelectFolder(dir.Replace('/', Path.DirectorySeparatorChar));
        AddChild(_selectFolder);
    }

    /// <summary>Opens the folder picker in the folder holding this game's chosen or detected installation.</summary>
    private void OpenSelectFolder()
    {
        _selectFolder.Title = Strings.T("launcher.setup.select_folder_title", GameName(_game));
        string? containing = Chosen(_game)?.Path ?? _detected.FirstOrDefault(d => d.Game == _game)?.Path;
        string? parent = containing is null ? null : Path.GetDirectoryName(containing);
        // The picker falls back to Documents when there is no known installation or its parent
        // folder no longer exists.
        _selectFolder.CurrentDir = parent is not null && Directory.Exists(parent)
            ? parent
            : OS.GetSystemDir(OS.SystemDir.Documents);
        _selectFolder.PopupCentered(new Vector2I(800, 520));
    }

    /// <summary>
    /// Takes a folder the player picked as this game's source: refused when it
    /// holds another game or none, otherwise remembered and set up.
    /// </summary>
    public bool SelectFolder(string folder)
    {
        // The picked folder is normalised to the game folder first, so identification,
        // deduplication and the stored path all use the same root.
        folder = InstallDetector.GameFolder(folder);
        GameKind? identified = InstallDetector.IdentifyGame(folder);
        // A folder of another game, or of none, is refused and nothing is remembered.
        if (identified != _game)
        {
            string detail = identified is not null
                ? Strings.T("launcher.setup.other_game", GameName(identified.Value), ShortName(identified.Value))
                : Strings.T("launcher.setup.no_game", GameName(_game));
            ShowTask(TaskState.CheckFailed, Strings.T("launcher.task.cant_play", GameName(_game)), folder + "\n" + detail, LauncherTheme.Bad);
            ConsoleLog.Print($"launcher: select refused {folder}: {identified?.ToString() ?? "not a game"}");
            return false;
        }
        // Duplicates are compared with SamePath, so the same folder written differently is stored
        // only once.
        if (!_picked.Any(p => SamePath(p, folder)))
            _picked.Add(folder);
        // A picked folder that detection also found keeps its detected source kind, such as Steam;
        // otherwise it is a plain folder.
        InstallSource source = _detected.FirstOrDefault(d => SamePath(d.Path, folder))?.Source ?? InstallSource.Folder;
        ConsoleLog.Print($"launcher: select {identified} {folder}");
        ChooseInstallation(folder, source);
        return true;
    }

    /// <summary>
    /// Sizes the setup's scrolling area to its content, between a floor and
    /// what the screen leaves, then fits the other windows likewise.
    /// </summary>
    private void FitSetup()
    {
        if (!GodotObject.IsInstanceValid(this))
            return;
        float wanted = _setupContent.GetCombinedMinimumSize().Y;
        // The cap leaves 300px of the screen for the rest of the window but never drops below 160.
        // For example, a 700px-tall screen gives a cap of 400, and content wanting 80 is raised to
        // the 120 floor.
        float cap = Mathf.Max(160, Size.Y - 300);
        _setupScroll.CustomMinimumSize = new Vector2(0, Mathf.Min(Mathf.Max(wanted, 120), cap));
        FitUpdateModals();
        FitModsWindow();
    }

    /// <summary>Refits the setup window whenever the screen is resized.</summary>
    public override void _Notification(int what)
    {
        // The null check skips resizes that arrive before BuildSetup has created the scroll area.
        if (what == NotificationResized && _setupScroll is not null)
            FitSetup();
    }

    /// <summary>A 1px rule in the palette's own muted colour.</summary>
    private static Control Rule() => new ColorRect
    {
        Color = LauncherTheme.Border,
        CustomMinimumSize = new Vector2(0, 1),
        MouseFilter = MouseFilterEnum.Ignore,
    };

    /// <summary>Opens the setup window on a game's Setup choice.</summary>
    public void OpenSetup(GameKind game)
    {
        SelectGame(game);
        if (_setup.Visible)
            return;
        FadeIn(_setup);
        ConsoleLog.Print($"launcher: setup {game}");
    }

    /// <summary>Closes the setup window, returning to the config window when it was opened from there and a source is chosen.</summary>
    private void CloseSetup()
    {
        if (!_setup.Visible)
            return;
        FadeOut(_setup);
        UpdatePanels();
        // The flag is cleared either way, so the next close returns to the mods view unless setup
        // is opened from config again.
        if (_setupFromConfig)
        {
            _setupFromConfig = false;
            // Config is reopened only when a source now exists; without one there would be nothing
            // in it to configure.
            if (Chosen(_game) is not null)
            {
                OpenConfig(_game);
                return;
            }
        }
        ReturnToMods();
    }

    /// <summary>Points every future action (and the windows already open) at a game.</summary>
    private void SelectGame(GameKind game)
    {
        _game = game;
        // Both titles are refreshed so that windows already open follow the newly selected game.
        _setupTitle.Text = Strings.T("launcher.setup.title", game);
        _configTitle.Text = Strings.T("launcher.config.title", game);
        RebuildLists();
    }
}
