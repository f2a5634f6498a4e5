using Pelbenia.Core.IO;
using Pelbenia.Core.Install;
using Pelbenia.Core.Game;
using Pelbenia.Core.Updates;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Recommended;
using Pelbenia.Core.Mods.Workshop;
using Pelbenia.Core.Localization;
using Godot;

namespace Pelbenia.Game.Launcher;

// The native launcher window: one panel per game, each pairing its action button with the cog
// that opens that game's menu.
public sealed partial class LauncherScreen : Control
{
    public event Action<LaunchRequest>? PlayRequested;
    /// <summary>
    /// Raised when the window chrome's close button is pressed; the handler is wired in _Ready.
    /// </summary>
    public event Action? QuitRequested;

    private LauncherPaths _paths = null!;
    /// <summary>
    /// The selected game starts as K1, and Initialize replaces it with the last game saved in the
    /// settings when one is recorded.
    /// </summary>
    private GameKind _game = GameKind.K1;
    private bool _checkUpdates;
    private bool _detecting;
    private bool _detectedOnce;
    private GameSourceRecord? _shownChosen;
    private WindowChrome _chrome = null!;
    private LauncherArtCache _art = null!;

    private Control _config = null!;
    private Label _configTitle = null!;
    private VBoxContainer _configBody = null!;
    private Button _configManage = null!;
    /// <summary>
    /// Set by ManageInstallations so that the setup panel knows it was opened from the config panel
    /// rather than directly.
    /// </summary>
    private bool _setupFromConfig;

    private Control _setup = null!;
    private Label _setupTitle = null!;
    private VBoxContainer _chosenSection = null!;
    private VBoxContainer _chosenList = null!;
    private VBoxContainer _installSection = null!;
    private VBoxContainer _installList = null!;
    private Label _installHeading = null!;
    private ScrollContainer _setupScroll = null!;
    private VBoxContainer _setupContent = null!;
    private FileDialog _selectFolder = null!;
    /// <summary>
    /// A frame countdown read by _Process. RebuildConfig sets it to 2: on the first frame 2 drops
    /// to 1 and FitSetup runs, on the second 1 drops to 0 and it runs again, and on the third the
    /// guard 0 &gt; 0 fails.
    /// </summary>
    private int _fitFrames;
    private TaskState _task;
    private Control _overlay = null!;
    private Label _taskTitle = null!;
    private Label _taskBody = null!;
    private Label _taskProgress = null!;
    private Label _taskFile = null!;
    private HBoxContainer _taskButtons = null!;
    private ItemList _taskList = null!;
    private ProgressBar _taskBar = null!;
    private PanelContainer _taskPanel = null!;
    private LauncherSpinner _taskSpinner = null!;
    /// <summary>
    /// Together with _taskShownMsec and PlayCheckQuietMs, this controls how long the verifying
    /// spinner may stay up before _Process shows the task again.
    /// </summary>
    private bool _taskPlayCheck;
    private ulong _taskShownMsec;
    private const ulong PlayCheckQuietMs = 1500;
    private Button _taskConfigure = null!;
    private GameKind _taskGame;
    private Button _taskCancel = null!;
    private Button _taskClose = null!;
    private Button _taskPlay = null!;
    private Button _taskOpenLog = null!;
    private Button _taskShowLog = null!;
    private GameSourceRecord? _taskRecord;
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Passed by reference to the progress source's TryTake on each frame while verifying.
    /// </summary>
    private long _progressSeen;
    private (long, long) _download;
    private long _downloadVersion;
    private long _downloadSeen;
    private bool _downloading;
    /// <summary>
    /// The tick of the last screen-scale check, which limits Main.FollowScreenScale to one call
    /// every 500 ms.
    /// </summary>
    private ulong _scaleCheckedMsec;
    private ModBuildAtPlay? _modBuild;
    private long _modBuildSeen;
    private LaunchRequest _modsRequest;
    private Button _taskModsPlay = null!;
    private Button _taskModsCancel = null!;
    private Button _taskModsRetry = null!;
    private ModBuildAtPlay? _modsHeldBuild;
    private string? _taskLog;
    private Button _languageButton = null!;
    private ActionModal _languageModal;
    private VBoxContainer _languageChoices = null!;
    private OptionButton _translateLanguage = null!;
    private Label _translateStatus = null!;
    private Button _languageRestart = null!;
    private const int ModsWidth = 900;
    private const int ModsListHeight = 340;
    private const int RemoveSide = 28;
    private const int ModsMaxWidth = 1400;
    private PanelContainer _modsPanel = null!;
    private const int RemoveWidth = 36;
    private const int TopLevelShown = 8;
    private Control _modsModal = null!;
    private Control _offerModal = null!;
    private Label _modsTitle = null!;
    private Label _modsStatus = null!;
    private Label _offerTitle = null!;
    private VBoxContainer _modsList = null!;
    private VBoxContainer _modsOrder = null!;
    private VBoxContainer _offerList = null!;
    private ScrollContainer _offerScroll = null!;
    private ModCatalog _catalog;
    private ModRequirements _requirements;
    private GameKind _modsGame;
    private Button _modsInstallation = null!;
    private bool _configFromMods;
    private GameSourceRecord? _offerRecord;
    private ActionModal _ask;
    private ConfirmationModal _confirm;
    private ConfigureWindow _configure;
    private Label _askText = null!;
    private LineEdit _askName = null!;
    private Label _askFiles = null!;
    private Button _askPreview = null!;
    private PopupMenu _modMenu = null!;
    private ModEntry _menuEntry;
    private Button _askYes = null!;
    private Button _askNo = null!;
    private FileDialog _pickMod = null!;
    private Action? _onYes;
    private Action? _onNo;
    private bool _installing;
    private CancellationTokenSource? _modDownloadCancel;
    private RecommendedModProgress _modDownloadProgress;
    private RecommendedMod _modDownloading;
    private bool _movingSaves;
    private string? _taskFolder;
    private Button _taskSteam = null!;
    private ConfirmationModal _steamConfirm;
    private ActionModal _steamWindow;
    private Label _steamText = null!;
    private LineEdit _steamLine = null!;
    private Button _steamCopy = null!;
    private Button _steamOk = null!;
    private InstallSource? _taskSource;
    private Button _versionButton = null!;
    private Label _updateLabel = null!;
    private Button _updateButton = null!;
    private CheckButton _previewSwitch = null!;
    private int _updateCheckRun;
    private UpdateCheck _updateCheck;
    private UpdateRelease _update;
    private UpdateFeed _updateFeed;
    private bool _downgrade;
    private CancellationTokenSource? _downloadCancel;
    private Control _versionModal = null!;
    private Label _versionLane = null!;
    private Label _versionStatus = null!;
    private TextureRect _versionStatusIcon = null!;
    private Button _versionUpdate = null!;
    private Control _channelRow = null!;
    private ScrollContainer _versionScroll = null!;
    private VBoxContainer _versionNotes = null!;
    private Control _updateModal = null!;
    private Label _updateTitle = null!;
    private Label _updateSubtitle = null!;
    private Label _updateDialogStatus = null!;
    private ProgressBar _updateBar = null!;
    private Button _updateDialogUpdate = null!;
    private Button _updateDialogCancel = null!;
    private ScrollContainer _updateScroll = null!;
    private VBoxContainer _updateNotes = null!;
    private NotesFetch _notesFetch;
    private UpdateChannel _notesLane;
    private static System.Net.Http.HttpClient? _notesHttp;
    /// <summary>
    /// Parsed once, when the type is initialised, from the running build's version string.
    /// </summary>
    private static readonly SemanticVersion Installed = SemanticVersion.Parse(PelbeniaVersion.Current);
    private const int ModalMarginTop = 52;
    private const int ModalMarginBottom = 40;
    private WorkshopRecord _workshopRecord;
    private WorkshopNames _workshopNames;
    private WorkshopSnapshot _workshop;
    private IReadOnlyList<WorkshopOverlap> _workshopOverlaps;
    private TslrcmRow _shownTslrcm;
    private WorkshopWaitScreen? _workshopWait;

    /// <summary>
    /// Must run before the node enters the tree, because _Ready reads _art, _checkUpdates and the
    /// panels' cached art. If it doesn't, the null! fields are still null when _Ready runs.
    /// </summary>
    public void Initialize(LauncherPaths paths, bool checkUpdates, bool detect = true)
    {
        _paths = paths;
        _checkUpdates = checkUpdates;
        _detect = detect;
        _settings = LauncherSettings.Load(paths.SettingsFile);
        // Changes the game only when the settings hold a last game; otherwise K1 stays selected.
        if (_settings.LastGame is { } last)
        {
            _game = last;
        }

        // The art cache is built here and closed in _ExitTree.
        _art = new LauncherArtCache(paths.ArtCacheDirectory);
        RefreshSteamLaunch();
    }

    public override void _Ready()
    {
        // Gives the node a fixed name, builds the theme and stretches the control over the whole
        // window.
        Name = "Launcher";
        Theme = LauncherTheme.Build();
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var background = new ColorRect { Color = LauncherTheme.Background, MouseFilter = MouseFilterEnum.Ignore };
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(background);

        // The game panels, side by side across the window.
        var split = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        split.AddThemeConstantOverride("separation", 0);
        split.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(split);

        // Both panels expand with a stretch ratio of 1, so each takes half of the window's width.
        _panels[GameKind.K1] = new GamePanel(GameKind.K1)
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1f,
        };
        _panels[GameKind.TSL] = new GamePanel(GameKind.TSL)
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1f,
        };
        foreach (var game in new[] { GameKind.K1, GameKind.TSL })
        {
            // Gives each panel's buttons a lookup name such as K1.Play or TSL.Setup; Find and
            // ShownControls later look controls up by these names.
            Named(_panels[game].Action, $"{game}.Play");
            Named(_panels[game].Cog, $"{game}.Setup");
            var picked = game;
            // The action button and the cog call ActionPressed and OpenGameMenu with the game of
            // their own panel.
            _panels[game].Action.Pressed += () => ActionPressed(picked);
            _panels[game].Cog.Pressed += () => OpenGameMenu(picked);
            split.AddChild(_panels[game]);
            // Put up whatever art the cache already holds.
            foreach (var kind in new[] { LauncherArtCache.Kind.Logo, LauncherArtCache.Kind.Background })
            {
                var shown = _art.Shown(game, kind);
                // A kind with nothing in the cache is skipped, and the panel keeps its default
                // look until other art arrives.
                if (shown == null)
                {
                    continue;
                }
                // Records which cached art name is on screen for this game and kind.
                _artShown[(game, kind)] = _art.ShownName(game, kind);
                if (kind == LauncherArtCache.Kind.Logo)
                {
                    _panels[game].SetLogo(shown, false);
                }
                else
                {
                    _panels[game].SetBackground(shown, false);
                }
            }
        }

        // A one-pixel vertical line drawn on the border between the two panels.
        var seam = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        // The two end stops are almost transparent (alpha 0.02 at the top, 0.04 at the bottom),
        // and an extra stop at 0.45 with alpha 0.22 makes the line brightest just above the
        // middle.
        var wash = new Gradient();
        wash.SetColor(0, new Color(1, 1, 1, 0.02f));
        wash.SetColor(1, new Color(1, 1, 1, 0.04f));
        wash.AddPoint(0.45f, new Color(1, 1, 1, 0.22f));
        // A 1 by 128 texture filled from (0,0) to (0,1), so the gradient runs top to bottom.
        // IgnoreSize and Scale stretch it to whatever height the rect has.
        seam.Texture = new GradientTexture2D
        {
            Gradient = wash,
            Width = 1,
            Height = 128,
            FillFrom = Vector2.Zero,
            FillTo = new Vector2(0, 1),
        };
        // With both horizontal anchors at 0.5 and offsets of -0.5 and +0.5, the line is one pixel
        // wide, centred on the seam. The bottom anchor at 1 makes it span the full height.
        seam.AnchorLeft = seam.AnchorRight = 0.5f;
        seam.AnchorBottom = 1f;
        seam.OffsetLeft = -0.5f;
        seam.OffsetRight = 0.5f;
        AddChild(seam);

        // The header starts 22 pixels plus the chrome's left inset from the left edge and 14
        // pixels from the top, so it clears the window buttons.
        var header = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = new Vector2(22 + WindowChrome.LeftInset, 14),
        };
        header.AddThemeConstantOverride("separation", 14);
        AddChild(header);
        var word = LauncherTheme.Caps("Pelbenia", 14, new Color(LauncherTheme.Text, 0.72f), 700, 5);
        word.MouseFilter = MouseFilterEnum.Ignore;
        word.VerticalAlignment = VerticalAlignment.Center;
        word.CustomMinimumSize = new Vector2(0, 26);
        header.AddChild(word);

        BuildVersionLine();
        BuildLanguageLine();

        // The window's own minimize/maximize/close buttons; close raises the quit request.
        _chrome = new WindowChrome();
        Named(_chrome.Minimize, "Window.Minimize");
        Named(_chrome.Maximize, "Window.Maximize");
        Named(_chrome.Close, "Window.Close");
        _chrome.CloseRequested += () => QuitRequested?.Invoke();
        AddChild(_chrome);

        // Later children draw over earlier ones. The task dialog and the Steam launch modals are
        // built last so they sit above the other modals; afterwards the chrome is moved above them
        // all.
        BuildSetup();
        BuildConfig();
        BuildVersionModal();
        BuildUpdateModal();
        BuildLanguageModal();
        BuildModsModals();
        BuildTaskDialog();
        BuildSteamLaunchModals();

        // Files dropped on the window are installed as mods.
        GetWindow().FilesDropped += InstallMods;

        // The chrome sits above every modal.
        MoveChild(_chrome, GetChildCount() - 1);

        // Local notes are loaded before the version modal is refreshed, so its first refresh can
        // show them.
        LoadLocalNotes();
        RefreshVersionModal();

        // The panels are drawn from what is already known, and only then does the asynchronous
        // refresh start.
        UpdatePanels();
        RefreshAsync();

        // The update check runs only if Initialize was asked for it; offerSwitch is false for this
        // automatic check.
        if (_checkUpdates)
        {
            CheckForUpdateAsync(offerSwitch: false);
        }

        OfferNewMods();
    }

    public override void _ExitTree()
    {
        // Removes the drop handler added in _Ready. Each null-conditional Cancel skips an
        // operation that never created its source, and the art cache is closed last.
        GetWindow().FilesDropped -= InstallMods;
        _cancel?.Cancel();
        _downloadCancel?.Cancel();
        _modDownloadCancel?.Cancel();
        _art.Close();
    }

    public override void _Process(double delta)
    {
        // The watchdog is ticked on every frame, before any other per-frame work.
        LauncherWatchdog.Tick();
        // Follow the screen's scale, checked every half second.
        var ticks = Godot.Time.GetTicksMsec();
        // Both values are millisecond ticks, so for example 1200 - 600 = 600 is at least 500 and
        // the scale is checked again.
        if (ticks - _scaleCheckedMsec >= 500)
        {
            _scaleCheckedMsec = ticks;
            Main.FollowScreenScale(GetWindow());
        }

        if (_fitFrames > 0 && --_fitFrames >= 0)
        {
            FitSetup();
        }

        // Verifying progress is only taken while the task is still verifying.
        if (_task == TaskState.Verifying && _progress.TryTake(ref _progressSeen, out var done))
        {
            ShowProgress(done);
        }

        // After the spinner has been up for 1500 ms during verifying, the task is shown again with
        // its current title and body and no colour.
        if (_taskSpinner.Visible && _task == TaskState.Verifying && Godot.Time.GetTicksMsec() - _taskShownMsec >= PlayCheckQuietMs)
        {
            ShowTask(_task, _taskTitle.Text, _taskBody.Text, null);
        }

        // While a mod build is held, its progress is redrawn on every frame.
        if (_modBuild is { } build)
        {
            ShowModBuildProgress(build);
        }

        if (_task == TaskState.DownloadingMod)
        {
            ShowModDownloadProgress();
        }

        if (_downloading)
        {
            ShowDownloadProgress();
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only the ui_cancel action is handled here; every other input passes through untouched.
        if (!@event.IsActionPressed("ui_cancel"))
        {
            return;
        }

        // Escape goes to the topmost layer: the Steam launch modals first, then the workshop wait,
        // a running task, and then the modals in a fixed order down to the config panel.
        if (SteamLaunchEscape())
        {
            GetViewport().SetInputAsHandled();
        }
        else if (_workshopWait is { } wait)
        {
            wait.Escape();
        }
        else if (_task != TaskState.None)
        {
            if (_taskClose.Visible)
            {
                CloseTask();
            }
            else if (_task is TaskState.ModsStopped or TaskState.ModsHeld)
            {
                CancelModsPlay();
            }
        }
        else if (_confirm.Visible)
        {
            _confirm.Answer(false);
        }
        else if (_ask.Visible)
        {
            Answer(false);
        }
        else if (_configure.Visible)
        {
            CancelConfigure();
        }
        else if (_languageModal.Visible)
        {
            CloseLanguage();
        }
        else if (_offerModal.Visible)
        {
            FinishOffer(false);
        }
        else if (_modsModal.Visible)
        {
            CloseMods();
        }
        else if (_updateModal.Visible)
        {
            CancelUpdateDialog();
        }
        else if (_versionModal.Visible)
        {
            CloseVersion();
        }
        else if (_setup.Visible)
        {
            CloseSetup();
        }
        else if (_config.Visible)
        {
            CloseConfig();
        }
        else
        {
            // When no layer is open, the input is left unhandled so that other nodes can still
            // receive it.
            return;
        }

        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Returns null both for an unknown name and for a control that has been freed since it was
    /// named.
    /// </summary>
    public Control? Find(string name) =>
        _named.TryGetValue(name, out var control) && GodotObject.IsInstanceValid(control) ? control : null;

    /// <summary>
    /// Lists the names of controls that still exist, are visible in the tree and are not hidden
    /// behind a layer, sorted without regard to case.
    /// </summary>
    public IEnumerable<string> ShownControls() =>
        _named.Where(n => GodotObject.IsInstanceValid(n.Value) && n.Value.IsVisibleInTree() && !Covered(n.Value))
            .Select(n => n.Key)
            .Order(StringComparer.OrdinalIgnoreCase);

    private bool Covered(Control control)
    {
        // A Steam launch modal settles the question when SteamLaunchCovers returns a value; null
        // passes the decision on to the checks below.
        if (SteamLaunchCovers(control) is { } steam)
        {
            return steam;
        }
        // The Steam-wait screen covers everything beneath it.
        if (_workshopWait is { } screen)
        {
            return !screen.IsAncestorOf(control);
        }

        // A running task blocks everything outside its overlay.
        if (_task != TaskState.None)
        {
            return !_overlay.IsAncestorOf(control);
        }

        // The first visible modal covers everything but itself and the window chrome.
        foreach (var modal in new Control[] { _confirm.Root, _ask.Root, _configure.Root, _languageModal.Root, _updateModal, _versionModal, _setup, _config })
        {
            if (modal.Visible)
            {
                return !modal.IsAncestorOf(control) && !_chrome.IsAncestorOf(control);
            }
        }

        return false;
    }

    private void BuildConfig()
    {
        // The body stays empty here; RebuildConfig fills it for the chosen installation.
        _config = Modal("Config", 700, out var box);
        _configTitle = ModalHeader(box, "settings", "Config.Close", CloseConfig);
        box.AddChild(Rule());
        _configBody = new VBoxContainer();
        _configBody.AddThemeConstantOverride("separation", 10);
        box.AddChild(_configBody);
        box.AddChild(Rule());
        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        box.AddChild(buttons);
        _configManage = Named(LauncherTheme.IconButton(Strings.T("launcher.config.manage"), "folder", 16), "Config.ManageInstallations");
        _configManage.FocusMode = FocusModeEnum.None;
        _configManage.Pressed += ManageInstallations;
        buttons.AddChild(_configManage);
    }

    private void OpenConfig(GameKind game)
    {
        // The game is selected even when the panel then stays shut, which happens if it is already
        // open or the game has no chosen installation.
        SelectGame(game);
        if (_config.Visible || Chosen(game) is null)
        {
            return;
        }

        FadeIn(_config);
        ConsoleLog.Print($"launcher: config {game}");
    }

    private void CloseConfig()
    {
        // Does nothing when the panel is hidden, so calling it again has no effect.
        if (!_config.Visible)
        {
            return;
        }

        FadeOut(_config);
        UpdatePanels();
        // After the panel fades out, the game panels are refreshed and control goes back to the
        // mods flow.
        ReturnToMods();
    }

    private void ManageInstallations()
    {
        _setupFromConfig = true;
        // The config panel is hidden at once, without a fade, before the setup panel for the same
        // game opens.
        HideNow(_config);
        OpenSetup(_game);
    }

    private void RebuildConfig(GameSourceRecord? record)
    {
        // RemoveChild detaches each old row at once, while QueueFree only frees it at the end of
        // the frame. Detaching first keeps the old rows out of the layout of the new ones.
        foreach (var child in _configBody.GetChildren())
        {
            _configBody.RemoveChild(child);
            child.QueueFree();
        }

        // The warning icon and tooltip appear only for a record that is modified or unrecognised;
        // with no record, the plain folder icon is used.
        var changed = record is not null && (record.Modified || record.Unrecognised);
        _configManage.Icon = LauncherAssets.Icon(changed ? "warning" : "folder", 16);
        _configManage.TooltipText = changed
            ? Strings.T("launcher.config.manage_tooltip_changed")
            : Strings.T("launcher.config.manage_tooltip");
        // With no record the body stays empty, although the manage button's icon and tooltip have
        // already been reset above.
        if (record is null)
        {
            return;
        }

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        _configBody.AddChild(row);

        var details = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        details.AddThemeConstantOverride("separation", 10);
        row.AddChild(details);

        var pathRow = new HBoxContainer { CustomMinimumSize = new Vector2(0, 36) };
        pathRow.AddThemeConstantOverride("separation", 8);
        details.AddChild(pathRow);
        pathRow.AddChild(new TextureRect
        {
            Texture = LauncherAssets.Icon("folder", 24),
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Modulate = new Color(LauncherTheme.Text, 0.5f),
            CustomMinimumSize = new Vector2(24, 28),
        });
        var path = TitlePath(record.Path);
        path.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        path.VerticalAlignment = VerticalAlignment.Center;
        pathRow.AddChild(Named(path, "Chosen.Path"));

        var options = new VBoxContainer();
        options.AddThemeConstantOverride("separation", 6);
        details.AddChild(options);

        var actions = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        actions.AddThemeConstantOverride("separation", 8);
        row.AddChild(actions);

        var open = Named(LauncherTheme.IconButton(Strings.T("launcher.config.open_directory"), "folder_open", 16), "Chosen.OpenDirectory");
        open.TooltipText = Strings.T("launcher.config.open_directory_tooltip");
        // The handler captures this record, so the button opens this record's folder even if the
        // selected game changes later.
        open.Pressed += () => OpenInstallFolder(record.Path);
        actions.AddChild(open);

        // The switch appears whenever the record supports the Steam launch. The extra button for
        // launching the original appears only when that launch is also switched on for this game
        // and path.
        var steamLaunch = ShowsSteamLaunch(record);
        if (steamLaunch && IsSteamLaunchOn(record.Game, record.Path))
        {
            actions.AddChild(LaunchOriginalButton(record));
        }
        if (steamLaunch)
        {
            options.AddChild(SteamLaunchSwitch(record));
        }
        // The options appear in a fixed order: the Steam launch switch if shown, then the saves
        // folder choice, then cheats.
        options.AddChild(SavesFolderChoice(record));
        options.AddChild(CheatsSwitch(record));
        // Asks _Process to fit the setup panel on the next two frames, after the new rows have
        // been laid out.
        _fitFrames = 2;
    }

    private Control CheatsSwitch(GameSourceRecord record)
    {
        // The switch starts in the state read from disk, and every toggle writes the new value
        // straight back.
        var toggle = Named(new CheckButton
        {
            Text = Strings.T("launcher.config.cheats"),
            ButtonPressed = CheatsOn(record),
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            TooltipText = Strings.T("launcher.config.cheats_tooltip"),
        }, "Chosen.Cheats");
        toggle.AddThemeFontSizeOverride("font_size", 14);
        toggle.Toggled += on => SetCheats(record, on, toggle);
        return toggle;
    }

    private bool CheatsOn(GameSourceRecord record)
    {
        try
        {
            // The launcher's own options file in the user directory takes priority whenever it
            // exists.
            if (File.Exists(GameOptions.FilePath(_paths.UserDirectory, record.Game)))
            {
                return OpenOptions(record.Game, record.Path).Game.EnableCheats == 1;
            }

            // Otherwise the game folder's ini is found with a case-insensitive match. A missing
            // file, or any value other than 1, reads as off.
            var ini = PathUtil.ResolveCaseInsensitive(record.Path, GameOptions.FileName(record.Game));
            var key = OptionsSchema.EnableCheats;
            return ini != null && File.Exists(ini) && IniFile.Load(ini).GetInt(key.Section, key.Key) == 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Read or permission errors are treated as cheats being off, so the panel can still be
            // built.
            return false;
        }
    }

    private void SetCheats(GameSourceRecord record, bool on, CheckButton toggle)
    {
        try
        {
            // A write that returns false is turned into an IOException, so it shares the error
            // handling below with real I/O failures.
            if (!OpenOptions(record.Game, record.Path).WriteNow(OptionsSchema.EnableCheats, on ? 1 : 0))
            {
                throw new IOException(Strings.T("launcher.config.cant_write", GameOptions.FilePath(_paths.UserDirectory, record.Game)));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowTask(TaskState.CheckFailed, Strings.T("launcher.config.cheats_failed"), e.Message, LauncherTheme.Bad);
            ConsoleLog.Print("launcher: cheats change failed: " + e.Message);
            // The toggle may already have been freed, for example by a later rebuild of the config
            // body, so it is checked before use.
            if (GodotObject.IsInstanceValid(toggle))
            {
                // Resets the switch to the value on disk without raising Toggled again; raising it
                // would start another write.
                toggle.SetPressedNoSignal(CheatsOn(record));
            }
            return;
        }

        // Reached only after a successful write.
        Status($"cheats for {record.Game}: {(on ? "on" : "off")}", true);
    }
}
