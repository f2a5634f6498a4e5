/*
 * Builds and runs the title screen. Initialize loads the GUI layout into a 4:3 frame over a black
 * rect, puts the 3-D scene preview behind it, wires the original buttons, and then calls
 * ApplyInterface, which shows either the original panel or the Pelbenia title view. Three booleans
 * (options, load and movies open) and the OptionsHost stack count decide which screen owns input,
 * and _UnhandledInput and _Process route keys, pad events and stick timing from them. A switch
 * asked for while a screen covers the menu is held in _interfacePending and retried when that
 * screen closes, and no screen opens before HasDrawn is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.World;
using Godot;
using GodotArray = Godot.Collections.Array;
using GodotNode = Godot.Node;

namespace Pelbenia.Game.Gui;

/// <summary>The title screen (<c>mainmenu8x6.gui</c>).</summary>
/// <remarks>
///     The GUI panel is laid out as 4:3 over a black backdrop, with the scene's 3-D model behind it,
///     viewed from its <c>camerahook</c> node. When the Pelbenia interface is chosen, its own title
///     view, options, load and movie screens replace the original panel.
/// </remarks>
public partial class MainMenu : Node, IOriginalPadHost
{
    /// <summary>
    /// Set by Initialize only after the GUI view is found; while it is null most methods return
    /// early.
    /// </summary>
    private GameData? _data;
    private GuiResources? _gui;
    /// <summary>
    /// The AspectRatioContainer that holds the original GUI view; it is hidden whenever the
    /// Pelbenia title is shown.
    /// </summary>
    private Control? _frame;
    /// <summary>
    /// Found by Show3D in the scene model and possibly null, so every use also checks
    /// IsInstanceValid.
    /// </summary>
    private Node3D? _backdrop;
    private bool _usePelbenia;
    /// <summary>
    /// Set when the interface option changes while a load, movies or original screen covers the
    /// menu; each close path checks it and defers ApplyInterface.
    /// </summary>
    private bool _interfacePending;
    private bool _pelbeniaOptionsOpen;
    /// <summary>
    /// Kept so LeavePelbenia can unsubscribe exactly the delegate that WatchInterface added.
    /// </summary>
    private Action<OptionKey>? _interfaceChanged;
    private Pelbenia.Game.Gui.Prompts.PromptGlyphs? _pelbeniaGlyphs;
    private Pelbenia.Game.Ui.Components.UiRoot? _pelbeniaRoot;
    private Pelbenia.Game.Ui.Menu.UiMainMenu? _pelbeniaView;
    /// <summary>
    /// The options root and shell host both the Pelbenia options page and the Pelbenia load screen,
    /// one visible at a time.
    /// </summary>
    private Pelbenia.Game.Ui.Components.UiRoot? _optionsRoot;
    private Pelbenia.Game.Ui.Components.UiMenuShell? _optionsShell;
    private Pelbenia.Game.Ui.Menu.UiOptionsScreen? _optionsScreen;
    private Pelbenia.Game.Ui.Components.UiMenuHints? _optionsHints;
    private KeyBindings? _keys;
    /// <summary>
    /// Created on the first Pelbenia Load Game and reused after that.
    /// </summary>
    private Pelbenia.Game.Ui.Menu.UiSaveLoadScreen? _loadScreen;
    private bool _pelbeniaLoadOpen;
    /// <summary>
    /// The movie list box is created once by NewMoviesBox; the actions and rows are replaced on
    /// each open.
    /// </summary>
    private Pelbenia.Game.Ui.Menu.UiChoiceListBox? _moviesBox;
    private MainMenuMovies? _moviesActions;
    private MovieMenuList? _moviesRows;
    private bool _pelbeniaMoviesOpen;
    private const string MoviesPlayLabel = "Play";
    private Control? _root;
    /// <summary>
    /// Stack of original screens; Count above zero means an original options, movies or save/load
    /// panel is pushed over the title.
    /// </summary>
    private OptionsHost? _options;
    private ConfirmDialog? _confirm;
    private CharacterPreview? _preview;
    /// <summary>
    /// True only when this class hid a preview that was visible, so a restore never shows a preview
    /// hidden for another reason.
    /// </summary>
    private bool _previewHiddenForOptions;
    private GuiView? _originalView;
    private MainMenuMovies? _movieActions;
    /// <summary>
    /// The original movies panel while it is open; its Left handler clears it.
    /// </summary>
    private MoviesPanel? _moviesPanel;
    private MainMenuScene? _scene;
    /// <summary>
    /// Turns pad events and stick time into UiNavCommand values; it is reset whenever the active
    /// screen changes, so held input does not carry over.
    /// </summary>
    private readonly UiNav _nav = new UiNav();
    /// <summary>
    /// Kept after opening so DescribePelbeniaMovies can report the same count text that was shown.
    /// </summary>
    private string _moviesCount = "";
    private readonly OriginalPadInput _originalPad = new OriginalPadInput();
    /// <summary>
    /// Replaced in Initialize by the layout name for the installed game.
    /// </summary>
    private string _guiName = "mainmenu8x6";
    /// <summary>
    /// Stays "none" unless Show3D finds a figure hook or adds the player figure.
    /// </summary>
    private string _sceneFigure = "none";

    /// <summary>Whether Pelbenia's options screen is open over the title.</summary>
    public bool PelbeniaOptionsOpen => _pelbeniaOptionsOpen;

    /// <summary>Re-apply the interface whenever its option changes.</summary>
    private void WatchInterface()
    {
        // Without options there is nothing to watch, and the interface stays as first applied.
        if (_data?.Options is not { } options)
            return;
        // Only the interface key triggers a switch; CallDeferred runs ApplyInterface at idle time,
        // after the current Changed dispatch has returned.
        _interfaceChanged = key =>
        {
            if (key == OptionsSchema.Interface)
                Callable.From(ApplyInterface).CallDeferred();
        };
        options.Changed += _interfaceChanged;
    }

    /// <summary>Release the option listener and close any open Pelbenia screen.</summary>
    private void LeavePelbenia()
    {
        // Called from _ExitTree; it undoes WatchInterface and closes Pelbenia screens before the
        // node leaves.
        GameOptions? options = _data?.Options;
        if (options is not null && _interfaceChanged is not null)
            options.Changed -= _interfaceChanged;
        _interfaceChanged = null;
        // Each screen is closed only if its flag says it is open, and each flag is cleared
        // afterwards whatever happened.
        if (_pelbeniaOptionsOpen)
            _optionsScreen?.Close();
        _pelbeniaOptionsOpen = false;
        if (_pelbeniaLoadOpen)
            _loadScreen?.Close();
        _pelbeniaLoadOpen = false;
        // The flag is cleared before Close, because Close raises Closed and PelbeniaMoviesClosed
        // returns early once the flag is false.
        bool moviesOpen = _pelbeniaMoviesOpen;
        _pelbeniaMoviesOpen = false;
        if (moviesOpen)
            _moviesBox?.Close();
        // Glyphs are disposed last, after the screens that could still draw prompts with them are
        // closed.
        _pelbeniaGlyphs?.Dispose();
        _pelbeniaGlyphs = null;
    }

    /// <summary>Show Pelbenia for the current setting, or wait until an open overlay returns.</summary>
    private void ApplyInterface()
    {
        // Before Initialize has built _root and _frame, or once the node has left the tree, there
        // is nothing to switch.
        if (_root is null || _frame is null || !IsInsideTree())
            return;
        // Covers both the Pelbenia movie rows and the original MoviesPanel.
        bool moviesOpen = _pelbeniaMoviesOpen || _moviesPanel is not null;
        // Options count as open only when no load or movies screen is active. An original
        // MoviesPanel also makes _options.Count 1, but _moviesPanel being set keeps optionsOpen
        // false, so that case waits instead.
        bool optionsOpen = !_pelbeniaLoadOpen && !moviesOpen
            && (_pelbeniaOptionsOpen || (_options is not null && _options.Count > 0));

        // An open options screen is closed now and reopened in the new interface below; any other
        // covering screen defers the whole switch.
        if (optionsOpen)
            CloseOptionsForSwitch();
        else if (_pelbeniaLoadOpen || moviesOpen || (_options is not null && _options.Count > 0))
        {
            // A screen still covers the menu; the switch happens once it closes.
            _interfacePending = true;
            return;
        }

        _interfacePending = false;
        // The K2 install always uses the Pelbenia title, whatever the option says.
        bool pelbenia = PelbeniaUi.Uses(UiScreen.MainMenu) || _data?.Install.Game == GameKind.TSL;
        // The Pelbenia view is built on first need only, so a later switch back to it reuses the
        // same nodes.
        if (pelbenia)
            EnsurePelbeniaView();
        // _usePelbenia is updated before OpenOptions below, so the options reopen in the newly
        // chosen interface.
        _usePelbenia = pelbenia;
        _frame.Visible = !pelbenia;
        if (_pelbeniaRoot is not null)
            _pelbeniaRoot.Visible = pelbenia;
        // The backdrop is hidden under Pelbenia and shown again for the original panel.
        if (_backdrop is not null && GodotObject.IsInstanceValid(_backdrop))
            _backdrop.Visible = !pelbenia;
        _nav.Reset();
        // Example: changing the interface option in the original options closes them, applies
        // Pelbenia, opens Pelbenia options and jumps to its Pelbenia page; the other way round the
        // original host opens on the interface setting.
        if (optionsOpen && OpenOptions())
        {
            if (_pelbeniaOptionsOpen)
                _optionsScreen?.ShowPelbeniaPage();
            else if (_options is { } host)
                PelbeniaOptionsPanel.OpenOnInterface(host);
        }
    }

    /// <summary>Close the open options screen so it can reopen in the other interface.</summary>
    private void CloseOptionsForSwitch()
    {
        // Pelbenia side: close the page and give the title view back its visibility without
        // focusing or playing sounds.
        if (_pelbeniaOptionsOpen)
        {
            _optionsScreen?.Close();
            _pelbeniaOptionsOpen = false;
            if (_optionsRoot is not null)
                _optionsRoot.Visible = false;
            if (_pelbeniaView is not null)
                _pelbeniaView.Visible = true;
        }

        // Original side: Clear empties the whole stack, and the preview comes back only if this
        // class hid it.
        OptionsHost? original = _options;
        if (original is not null && original.Count > 0)
        {
            original.Clear();
            if (_previewHiddenForOptions && _preview is not null)
            {
                _preview.Visible = true;
                _previewHiddenForOptions = false;
            }
        }
    }

    /// <summary>Create Pelbenia's title view once.</summary>
    private void EnsurePelbeniaView()
    {
        // One-time creation keyed on _pelbeniaRoot; missing _root, _data or _gui leaves the view
        // unbuilt.
        if (_pelbeniaRoot is not null || _root is null || _data is null || _gui is null)
            return;
        _pelbeniaGlyphs = new Pelbenia.Game.Gui.Prompts.PromptGlyphs(_data, Pelbenia.Game.Gui.Prompts.InputMode.Instance);
        _pelbeniaRoot = new Pelbenia.Game.Ui.Components.UiRoot { Name = "PelbeniaMainMenu" };
        _root.AddChild(_pelbeniaRoot);
        _pelbeniaView = Pelbenia.Game.Ui.Menu.UiMainMenu.Create();
        _pelbeniaView.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(_pelbeniaView);
        // Scales the Pelbenia root to fit its Band control, with no margin.
        _pelbeniaRoot.FitTo(0f, _pelbeniaView.GetNode<Control>("Band"));
        _pelbeniaView.Fill(_gui!, _guiName, true, Pelbenia.Core.Updates.PelbeniaVersion.Banner);
        if (_pelbeniaGlyphs is not null)
            _pelbeniaView.Glyphs = _pelbeniaGlyphs;
        // A single Select prompt, bound to pad South, RETURN in the PCGUI context and the left
        // mouse button.
        _pelbeniaView.SetPrompts([new Prompt(_gui.String(CommonStrRefs.Select), PadButton.South, null, InputContexts.PCGUI, "RETURN", MouseInput.Left)]);
        // Selections from the view come back through OnPelbeniaEntry.
        _pelbeniaView.EntryPressed += OnPelbeniaEntry;
    }

    /// <summary>Dispatch Pelbenia's title-menu selection; original buttons keep their own click handlers.</summary>
    private void OnPelbeniaEntry(Pelbenia.Game.Ui.Menu.MainMenuEntry entry)
    {
        // Entries not listed here do nothing.
        switch (entry)
        {
            case Pelbenia.Game.Ui.Menu.MainMenuEntry.NewGame:
                NewGame?.Invoke();
                break;
            case Pelbenia.Game.Ui.Menu.MainMenuEntry.LoadGame:
                OpenLoadGame();
                break;
            case Pelbenia.Game.Ui.Menu.MainMenuEntry.Movies:
                OpenMovies();
                break;
            case Pelbenia.Game.Ui.Menu.MainMenuEntry.Options:
                OpenOptions();
                break;
            case Pelbenia.Game.Ui.Menu.MainMenuEntry.Exit:
                DoQuit();
                break;
        }
    }

    /// <summary>Open Pelbenia's options screen from the title menu.</summary>
    private bool OpenPelbeniaOptions()
    {
        // Both the shell and the page are built lazily; if either could not be built nothing
        // changes and the caller gets false.
        EnsureOptionsView();
        EnsureOptionsScreen();
        if (_optionsRoot is null || _optionsScreen is null)
            return false;
        // The flag is set before Open so that input routing and the hint callback already treat
        // options as active.
        _pelbeniaOptionsOpen = true;
        _optionsRoot.Visible = true;
        _optionsScreen.Visible = true;
        // The shell tab shows the GUI's own Options label, or the Pelbenia word when the layout
        // has none.
        SetShellTabName("BTN_OPTIONS", Pelbenia.Core.Localization.GameStrings.Get(Pelbenia.Core.Ui.GameWords.Options));
        if (_pelbeniaView is not null)
            _pelbeniaView.Visible = false;
        _nav.Reset();
        // The adapter gives the page access to the shell header, prompts, glyphs and confirm
        // dialog.
        _optionsScreen.Open(new OptionsHostAdapter(this));
        _optionsHints?.Restore();
        return true;
    }

    /// <summary>Replace the shell's tab name with the current screen's name.</summary>
    private void SetShellTabName(string tag, string fallback)
    {
        // Example: for "BTN_OPTIONS", if the layout's control has text and _gui.Text resolves it
        // to a non-empty string, that string is used; otherwise the fallback is. The result is
        // upper-cased in the current culture.
        var tabName = _optionsShell?.TabName;
        if (tabName is null || _gui is null)
            return;
        // The GUI's own label text, looked up as a resource, wins; an empty or missing one falls
        // back to the Pelbenia word.
        string name = _gui.Layout(_guiName)?.Find(tag)?.Text is { } text
            ? _gui.Text(text) is { Length: > 0 } resource ? resource : fallback
            : fallback;
        tabName.Text = name.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>The Pelbenia save/load page while Load Game is open.</summary>
    internal Pelbenia.Game.Ui.Menu.UiSaveLoadScreen? PelbeniaLoadScreen => _pelbeniaLoadOpen ? _loadScreen : null;

    /// <summary>Open Pelbenia's title-menu save browser for load.</summary>
    /// <param name="services">The app's current save path and scan.</param>
    /// <returns>True when Load Game owns the scene and further input.</returns>
    private bool OpenPelbeniaLoad(SaveLoadServices services)
    {
        using Profiler.ScopeHandle performance = Profiler.Scope("MainMenu.Load");
        // When MayOpen returns false the method still returns true, so the caller treats Load Game
        // as handled; the callback plays the menu sound and shows its text in the options confirm
        // dialog.
        if (!SaveLoadFlow.MayOpen(services, SaveLoadMode.Load, _gui!.String,
                text =>
                {
                    GuiControlNode.PlaySound(GuiControlNode.GuiSoundMenuShown);
                    _options?.Confirm?.Show(text);
                }))
            return true;
        // Load needs only the shell, not the options page.
        EnsureOptionsView();
        if (_optionsRoot is null || _optionsShell is null)
            return false;
        // Created on the first open and added to the shell content, where it shares space with the
        // options page.
        if (_loadScreen is null)
        {
            _loadScreen = Pelbenia.Game.Ui.Menu.UiSaveLoadScreen.Create(_gui!);
            _loadScreen.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            _optionsShell.Content.AddChild(_loadScreen);
        }

        // The options page shares the shell content, so it is hidden while loading.
        if (_optionsScreen is not null)
            _optionsScreen.Visible = false;
        SetShellTabName("BTN_LOADGAME", Pelbenia.Core.Localization.GameStrings.Get(Pelbenia.Core.Ui.GameWords.LoadGame));
        _pelbeniaLoadOpen = true;
        _optionsRoot.Visible = true;
        if (_pelbeniaView is not null)
            _pelbeniaView.Visible = false;
        _nav.Reset();
        // The adapter routes header, prompts and the close back into this class; closing calls
        // PelbeniaLoadClosed.
        _loadScreen.Open(new LoadHostAdapter(this), SaveLoadMode.Load, services);
        return true;
    }

    /// <summary>Return Pelbenia's title view when save browsing closes.</summary>
    private void PelbeniaLoadClosed()
    {
        // Reached through LoadHostAdapter.Closed; focus goes back to the Load Game entry.
        _pelbeniaLoadOpen = false;
        if (_optionsRoot is not null)
            _optionsRoot.Visible = false;
        if (_pelbeniaView is not null)
        {
            _pelbeniaView.Visible = true;
            _pelbeniaView.FocusEntry(Pelbenia.Game.Ui.Menu.MainMenuEntry.LoadGame);
        }

        _nav.Reset();
        // Listeners learn the title is showing again, then any switch held back while loading is
        // retried.
        ShownAgain?.Invoke();
        if (_interfacePending)
            Callable.From(ApplyInterface).CallDeferred();
    }

    /// <summary>Open Pelbenia's movie rows and play the row chosen.</summary>
    /// <param name="actions">The current unlock state and playback.</param>
    /// <returns>True while Pelbenia owns the state.</returns>
    private bool OpenPelbeniaMovies(MainMenuMovies actions)
    {
        // Needs the root and glyphs made by EnsurePelbeniaView; without them the caller gets false
        // and nothing opens.
        if (_pelbeniaRoot is null || _pelbeniaGlyphs is null || _gui is null)
            return false;
        _moviesBox ??= NewMoviesBox();
        _moviesActions = actions;
        // The rows are stored in a field so the choose callback reads the current list at the time
        // of the choice.
        Core.Movies.MovieMenuList list = _moviesRows = actions.List();
        var labels = new List<string>(list.Rows.Count);
        foreach (Core.Movies.MovieMenuRow item in list.Rows)
            labels.Add(item.Label);
        // The unlocked label is followed by the counts; with 3 of 12 movies unlocked the text ends
        // in "3 / 12".
        _moviesCount = $"{Core.Movies.MovieMenuList.UnlockedLabel(_gui.Data.Install.Game, _gui.String)} {list.Unlocked} / {list.Total}";
        _pelbeniaMoviesOpen = true;
        if (_pelbeniaView is not null)
            _pelbeniaView.Visible = false;
        _nav.Reset();
        _moviesBox.Open(_pelbeniaRoot, _pelbeniaGlyphs, _gui.String(MovieMenuList.TitleStrRef), labels, -1,
            index =>
            {
                Core.Movies.MovieMenuList? rows = _moviesRows;
                // An index outside the current rows is ignored rather than passed to Choose.
                if (rows is not null && index >= 0 && index < rows.Rows.Count)
                    actions.Choose(rows.Rows[index]);
            },
            new Pelbenia.Game.Ui.Menu.ChoiceListLook
            {
                Note = _moviesCount,
                AcceptLabel = MoviesPlayLabel,
                CancelLabel = _gui.String(MovieMenuList.CloseStrRef),
                StayOpen = true,
                Covered = () => actions.Covered,
                Width = 720f,
                CenterRows = true
            });
        // Logs the row and unlock counts for the console.
        ConsoleLog.Print($"movies screen: pelbenia, {list.Rows.Count} rows ({list.Unlocked} / {list.Total} unlocked)");
        return true;
    }

    /// <summary>Pelbenia's movie list, returning to the title when it closes.</summary>
    private Pelbenia.Game.Ui.Menu.UiChoiceListBox NewMoviesBox()
    {
        // Closed is wired once here, so every close of the reused box reaches
        // PelbeniaMoviesClosed.
        var result = new Pelbenia.Game.Ui.Menu.UiChoiceListBox(_gui!, "movies", "MoviesBox");
        result.Closed += PelbeniaMoviesClosed;
        return result;
    }

    /// <summary>Return Pelbenia's title controls when movie rows close.</summary>
    private void PelbeniaMoviesClosed()
    {
        // Guards a second Closed after LeavePelbenia has already cleared the flag.
        if (!_pelbeniaMoviesOpen)
            return;
        // Focus returns to the Movies entry, the nav is reset and a held interface switch is
        // retried.
        _pelbeniaMoviesOpen = false;
        if (_pelbeniaView is not null)
        {
            _pelbeniaView.Visible = true;
            _pelbeniaView.FocusEntry(Pelbenia.Game.Ui.Menu.MainMenuEntry.Movies);
        }

        _nav.Reset();
        ConsoleLog.Print("movies screen: closed");
        ShownAgain?.Invoke();
        if (_interfacePending)
            Callable.From(ApplyInterface).CallDeferred();
    }

    /// <summary>Exact focus and row count for automation.</summary>
    private string DescribePelbeniaMovies()
        => $"focus={_moviesBox?.FocusedIndex ?? -1} scroll={_moviesBox?.ScrollOffset ?? 0f:0} count=\"{_moviesCount}\" "
            + (_moviesActions?.Describe(_moviesBox?.FocusedIndex ?? -1) ?? "closed");

    /// <summary>Create Pelbenia's shell once for the title's options and save/load screens.</summary>
    private void EnsureOptionsView()
    {
        // One-time creation keyed on _optionsRoot; the root stays hidden until a screen opens in
        // it.
        if (_optionsRoot is not null || _root is null || _data is null || _gui is null)
            return;
        _optionsRoot = new Pelbenia.Game.Ui.Components.UiRoot { Name = "PelbeniaMainMenuOptions", Visible = false };
        _root.AddChild(_optionsRoot);
        // A full-rect control that stops the mouse, so clicks do not reach the title underneath.
        var overlay = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _optionsRoot.AddChild(overlay);
        _optionsShell = Pelbenia.Game.Ui.Components.UiMenuShell.Create();
        _optionsShell.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _optionsRoot.AddChild(_optionsShell);
        // The shell is fitted to its Window control with a margin of 20.
        _optionsRoot.FitTo(20f, _optionsShell.GetNode<Control>("Window"));
        // Uses the glyphs EnsurePelbeniaView made, so the shell prompts match the title's.
        _optionsShell.UseGlyphs(_pelbeniaGlyphs!);
        var prompts = _optionsShell.Prompts;
        if (prompts is not null)
            _optionsHints = new Pelbenia.Game.Ui.Components.UiMenuHints(
                prompts, command =>
                {
                    if (_pelbeniaOptionsOpen)
                        Dispatch(command);
                }, () => _pelbeniaLoadOpen || _pelbeniaMoviesOpen);
        // The title shell shows one screen at a time, so tabs and footer are hidden.
        var tabs = _optionsShell.Tabs;
        if (tabs is not null)
            tabs.Visible = false;
        var footer = _optionsShell.Footer;
        if (footer is not null)
            footer.Visible = false;
    }

    /// <summary>Create Pelbenia's full options page once its shell content exists.</summary>
    private void EnsureOptionsScreen()
    {
        // Built only after EnsureOptionsView has given the shell its content node.
        if (_optionsScreen is not null || _optionsShell?.Content is not { } content || _data is null || _gui is null)
            return;
        _optionsScreen = Pelbenia.Game.Ui.Menu.UiOptionsScreen.Create(_data, _gui);
        _optionsScreen.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        content.AddChild(_optionsScreen);
        var shell = _optionsShell!;
        // Grow is copied now and again each time the shell lays out its footer; the validity check
        // covers a page freed before the shell.
        _optionsScreen.Grow = shell.ContentGrow;
        shell.FooterLaid += () =>
        {
            if (_optionsScreen is not null && GodotObject.IsInstanceValid(_optionsScreen))
                _optionsScreen.Grow = shell.ContentGrow;
        };
        // If the load screen was added first, the options page takes its index, which places it
        // just before the load screen in the content's child order.
        if (_loadScreen?.GetParent() == content)
            content.MoveChild(_optionsScreen, _loadScreen.GetIndex());
    }

    /// <summary>Close Pelbenia's options page and restore its Options tile.</summary>
    private void ClosePelbeniaOptions()
    {
        // Repeated calls do nothing once the page is closed.
        if (!_pelbeniaOptionsOpen)
            return;
        _optionsScreen?.Close();
        _pelbeniaOptionsOpen = false;
        if (_optionsRoot is not null)
            _optionsRoot.Visible = false;
        if (_pelbeniaView is not null)
        {
            _pelbeniaView.Visible = true;
            _pelbeniaView.FocusEntry(Pelbenia.Game.Ui.Menu.MainMenuEntry.Options);
        }

        _nav.Reset();
        // Plays the hide sound and reports the Back event to the option save points.
        GuiControlNode.PlaySound(GuiControlNode.GuiSoundMenuHidden);
        if (_data is not null)
            OptionsSavePoints.Reached(_data.Options, OptionsEvent.Back);
        if (_interfacePending)
            Callable.From(ApplyInterface).CallDeferred();
    }

    /// <summary>Only Pelbenia receives keyboard, pad and key hints while its title is visible.</summary>
    private bool PelbeniaTakesInput => _usePelbenia && _pelbeniaView is not null && _options?.Count is 0 or null
        && ModalPrompts.Top is null;

    /// <summary>Route pad and key input to the original pad focus or the active Pelbenia screen.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // The original title takes pad input first; its pad events never reach the Pelbenia routing.
        if (OriginalTakesPad && e is InputEventJoypadButton or InputEventJoypadMotion)
        {
            // The original pad handler gets the event and it is marked handled, so nothing else
            // sees it.
            _originalPad.Feed(e, this);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Under the original interface, or with an original screen or modal on top, key and pad
        // input are left for others.
        if (!PelbeniaTakesInput)
            return;
        // Every pad event is consumed while Pelbenia takes input, even when it yields no command.
        if (e is InputEventJoypadButton or InputEventJoypadMotion)
        {
            UiNavCommand command = _nav.Feed(e);
            if (command != UiNavCommand.None)
                Dispatch(command);
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only pressed keys are handled here, echoes included.
        if (e is not InputEventKey { Pressed: true } key)
            return;
        bool consumed;
        // Priority is load, then movies, then options, then the title view, matching Dispatch.
        if (_pelbeniaLoadOpen && _loadScreen is not null)
            consumed = _loadScreen.HandleKey(key, action => IsAction(key, action));
        else if (_pelbeniaMoviesOpen)
            consumed = true;
        else if (_pelbeniaOptionsOpen && _optionsScreen is not null)
        {
            consumed = _optionsScreen.HandleKey(key, action => IsAction(key, action));
            // A key the page leaves unhandled that matches the GUI binding closes options; echoes
            // are ignored so holding the key does not close again.
            if (!consumed && !key.Echo && IsAction(key, "GUI"))
            {
                ClosePelbeniaOptions();
                consumed = true;
            }
        }
        else
            consumed = _pelbeniaView!.HandleKey(key);
        if (consumed)
            GetViewport().SetInputAsHandled();
    }

    /// <summary>Exact installed key bindings, rather than a hard SPACE/ENTER special case.</summary>
    private bool IsAction(InputEventKey key, string action)
    {
        if (_data is null)
            return false;
        // Bindings are read once from the game data and reused for every later key.
        _keys ??= new KeyBindings(_data);
        return _keys.Is(key, action, InputContexts.PCGUI);
    }

    /// <summary>Route a shared Pelbenia navigation command to the active Pelbenia view.</summary>
    private void Dispatch(UiNavCommand command)
    {
        // Same priority as key routing; while movies are open commands are dropped here.
        if (_pelbeniaLoadOpen && _loadScreen is not null)
            _loadScreen.HandleNav(command);
        else if (_pelbeniaMoviesOpen)
            return;
        else if (_pelbeniaOptionsOpen && _optionsScreen is not null)
        {
            // A command the page does not handle closes options only when it is Back or Start;
            // others are ignored.
            bool unhandled = !_optionsScreen.HandleNav(command);
            if (unhandled)
                unhandled = command is UiNavCommand.Back or UiNavCommand.Start;
            if (unhandled)
                ClosePelbeniaOptions();
        }
        else
            _pelbeniaView?.HandleNav(command);
    }

    /// <summary>Pad stick timing plus ordinary Pelbenia scrolling for the active screen.</summary>
    private void ProcessPelbenia(double delta)
    {
        if (!PelbeniaTakesInput)
            return;
        // Tick produces repeat commands for a held stick between events.
        UiNavCommand command = _nav.Tick(delta);
        if (command != UiNavCommand.None)
            Dispatch(command);
        // Scroll speed is 900 per second per unit of stick; at Scroll 0.5 and delta 1/60 the page
        // scrolls by 7.5.
        if (_nav.Scroll != 0f && _pelbeniaOptionsOpen)
            _optionsScreen?.Scroll(_nav.Scroll * (float)delta * 900f);
        else if (_nav.Scroll != 0f && _pelbeniaLoadOpen)
            _loadScreen?.Scroll(_nav.Scroll * (float)delta * 900f);
    }

    /// <summary>Automation read for the title interface and the active Pelbenia screen.</summary>
    internal string DescribePelbenia()
    {
        // The first true state wins, in this order, so Pelbenia options are reported before any
        // original screen.
        string options = _pelbeniaOptionsOpen ? "pelbenia"
            : _pelbeniaLoadOpen ? "saveload"
            : _pelbeniaMoviesOpen ? "movies"
            : _moviesPanel is not null ? "originalmovies"
            : _options is { Count: > 0 } ? "original"
            : "closed";
        string prefix = $"mainmenu: interface={(_usePelbenia ? "Pelbenia" : "Original")} options={options} "
            + $"backdrop={(_backdrop is not null && GodotObject.IsInstanceValid(_backdrop) && _backdrop.Visible ? 1 : 0)} drawn={(HasDrawn ? 1 : 0)}";
        // Reuse the scene line without its prefix
        string scene = DescribeScene();
        // Drops the "mainmenu: " prefix, so "mainmenu: scene=X figure=Y" becomes "scene=X
        // figure=Y".
        string sceneSuffix = scene["mainmenu: ".Length..];
        // Under the original interface only the header and scene line are returned.
        if (!_usePelbenia || _pelbeniaView is null)
            return $"{prefix}\n{sceneSuffix}";
        string result = $"{prefix} {_pelbeniaView.Describe()}";
        // Options and load each add a line with their own description and the shell header text.
        if (_pelbeniaOptionsOpen && _optionsScreen is not null)
            result += "\n" + _optionsScreen.Describe() + $" header=\"{_optionsShell?.Header?.Title}\"";
        if (_pelbeniaLoadOpen && _loadScreen is not null)
            result += $"\n{_loadScreen.Describe()} header=\"{_optionsShell?.Header?.Title}\" tab=\"{_optionsShell?.TabName?.Text}\"";
        return result + $"\n{sceneSuffix}";
    }

    /// <summary>Automation selects a Pelbenia entry directly, exercising its state handler.</summary>
    internal string PressPelbenia(Pelbenia.Game.Ui.Menu.MainMenuEntry entry)
    {
        // Refuses while the view is hidden or any screen covers it, so the press always hits the
        // bare title.
        if (!_usePelbenia || _pelbeniaView is null)
            return "mainmenu: Pelbenia's main menu isn't shown";
        if (_pelbeniaOptionsOpen || _pelbeniaLoadOpen || _pelbeniaMoviesOpen || _options is { Count: > 0 })
            return "mainmenu: a screen is open over the menu";
        return _pelbeniaView.PressEntry(entry) ? $"mainmenu: pressed {entry}" : $"mainmenu: {entry} is greyed";
    }

    /// <summary>Raised when New Game is chosen; Quit when Exit is.</summary>
    public event Action? NewGame, Quit;

    /// <summary>The host of the original options screens.</summary>
    public OptionsHost? OptionsHost => _options;

    public void Initialize(GameData data, GuiResources gui, CanvasLayer ui)
    {
        // TSL installs use the "_p" layout; any other game uses the plain one.
        _guiName = data.Install.Game == GameKind.TSL ? "mainmenu8x6_p" : "mainmenu8x6";
        var view = GuiView.Create(gui, _guiName);
        // Without the layout nothing is built, and the other methods stay idle because _root and
        // _data remain null.
        if (view is null)
        {
            GD.PushWarning($"main menu: {_guiName}.gui not found");
            return;
        }
        // A full-rect root that stops the mouse; it holds the black rect, the preview, the 4:3
        // frame and later the Pelbenia roots.
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Full-screen black under the 4:3 GUI panel
        var black = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(black);
        // The container keeps the GUI panel at 4:3 while ignoring the mouse so the panel's own
        // controls get clicks.
        var aspect = new AspectRatioContainer { Ratio = 4f / 3f, MouseFilter = Control.MouseFilterEnum.Ignore };
        aspect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(aspect);
        _frame = aspect;
        _data = data;
        _gui = gui;
        view.ScreenPixels = true;
        _originalView = view;
        aspect.AddChild(view);
        // The root goes into the UI canvas layer rather than under this node, so _ExitTree frees
        // it explicitly.
        ui.AddChild(_root);
        // Controls the title doesn't use stay hidden
        foreach (string extra in new[] { "LB_MODULES", "BTN_WARP", "LBL_NEWCONTENT",
            "BTN_MUSIC", "BTN_MOREGAMES", "BTN_TSLRCM" })
        {
            GuiControlNode? control = view.Find(extra);
            if (control is not null)
                control.Visible = false;
        }
        // Each original button is wired only if the layout has it; missing ones are skipped.
        GuiControlNode? movies = view.Find("BTN_MOVIES");
        if (movies is not null)
            movies.Clicked += _ => OpenMovies();
        GuiControlNode? loadGame = view.Find("BTN_LOADGAME");
        if (loadGame is not null)
            loadGame.Clicked += _ => OpenLoadGame();
        GuiControlNode? newGame = view.Find("BTN_NEWGAME");
        if (newGame is not null)
            newGame.Clicked += _ => NewGame?.Invoke();
        GuiControlNode? exit = view.Find("BTN_EXIT");
        if (exit is not null)
            exit.Clicked += _ => DoQuit();
        // Options and confirm are children of this node; the options host draws into _root and
        // uses the confirm dialog.
        _options = new OptionsHost { Name = "Options", OwnInput = true };
        AddChild(_options);
        _confirm = new ConfirmDialog { Name = "Confirm" };
        AddChild(_confirm);
        _options.Initialize(data, gui, _root, _confirm);
        _confirm.Initialize(gui, ui);
        GuiControlNode? optionsButton = view.Find("BTN_OPTIONS");
        if (optionsButton is not null)
            optionsButton.Clicked += _ => OpenOptions();
        // The 3-D scene behind the panel
        _scene = MainMenuScene.For(data.Install.Game, data.Options.Game.CurSithLord);
        _preview = Show3D(data, _scene, view, _root, out _backdrop, out _sceneFigure);
        // Restore the figure when the options screen closes
        _options.Emptied += () =>
        {
            if (_previewHiddenForOptions && _preview is not null && GodotObject.IsInstanceValid(_preview))
                _preview.Visible = true;
            _previewHiddenForOptions = false;
            if (_interfacePending)
                Callable.From(ApplyInterface).CallDeferred();
        };
        // The watcher is added before the first ApplyInterface, so later option changes trigger
        // the switch.
        WatchInterface();
        ApplyInterface();
    }

    /// <summary>
    /// When something subscribes to Quit, it decides what quitting means; otherwise the log is
    /// flushed with 2000 as the limit and the tree quits.
    /// </summary>
    private void DoQuit()
        => (Quit ?? (() =>
        {
            ConsoleLog.Flush(2000);
            GetTree().Quit();
        }))();

    /// <summary>
    /// Unsubscribes from options, closes Pelbenia screens and frees the root, which lives under the
    /// UI layer rather than this node.
    /// </summary>
    public override void _ExitTree()
    {
        LeavePelbenia();
        _root?.QueueFree();
    }

    /// <summary>How long the menu must have been drawn before it opens its screens.</summary>
    public const double DrawnGateSeconds = 4.0 / 30.0;

    /// <summary>Frames processed since the menu appeared.</summary>
    private int _framesDrawn;
    /// <summary>Unscaled time accumulated since the first frame.</summary>
    private double _drawnSeconds;
    /// <summary>
    /// Example at 30 fps: the first _Process adds no time, the next four add 1/30 each, so HasDrawn
    /// turns true on the fifth. The 1e-6 tolerance absorbs rounding in that sum.
    /// </summary>
    public bool HasDrawn => _framesDrawn > 0 && _drawnSeconds >= DrawnGateSeconds - 1e-6;

    public override void _Process(double delta)
    {
        // Dividing by TimeScale undoes engine time scaling, with a floor of 1e-6 against division
        // by zero; at TimeScale 0.5 a delta of 0.008 counts as 0.016.
        if (_framesDrawn > 0)
            _drawnSeconds += delta / Math.Max(Engine.TimeScale, 1e-6);
        _framesDrawn++;
        ProcessPelbenia(delta / Math.Max(Engine.TimeScale, 1e-6));
        // When the original view loses the pad its state is reset, so nothing held carries into
        // its next turn.
        if (OriginalTakesPad)
            _originalPad.Tick(delta / Math.Max(Engine.TimeScale, 1e-6), this);
        else
            _originalPad.Reset();
    }

    /// <summary>The original title takes pad input while it is shown with nothing over it.</summary>
    private bool OriginalTakesPad
        => !_usePelbenia && _originalView?.IsVisibleInTree() == true
            && _options is not { Count: > 0 } && ModalPrompts.Top is null && HasDrawn;

    /// <summary>
    /// The original pad handler sees the view only while it owns the pad, gets no extra key
    /// handling, and starts focus at "*first*".
    /// </summary>
    GuiView? IOriginalPadHost.PadView => OriginalTakesPad ? _originalView : null;
    bool IOriginalPadHost.PadKey(InputEventKey key) => false;
    string? IOriginalPadHost.PadEntryFocus(GuiView view) => "*first*";

    /// <summary>Original title modal first, then options, then the main-menu view.</summary>
    internal string? PadDescribe()
        => _confirm?.PadDescribe()
            ?? (!_usePelbenia && _options?.Top is { } panel
                ? OriginalPadInput.Describe("options", panel.View, _options.PadFocus, panel.SelectedName)
                : OriginalTakesPad
                    ? OriginalPadInput.Describe("mainmenu", _originalView!, _originalPad.FocusIn(_originalView!))
                    : null);

    /// <summary>Open the options screen (Esc); false if it's already open or the GUI lacks it.</summary>
    public bool OpenOptions()
    {
        // Refuses before HasDrawn, while an original screen is stacked or while Pelbenia options
        // are already open.
        if (_options is null || _options.Count > 0 || !HasDrawn || _pelbeniaOptionsOpen)
            return false;
        if (_usePelbenia)
            return OpenPelbeniaOptions();
        // A push the host refuses leaves everything as it was.
        if (!_options.Push(new MainOptionsHub()))
            return false;
        // Hide the 3-D figure behind the options panel
        if (_preview is not null && _preview.Visible)
        {
            _preview.Visible = false;
            _previewHiddenForOptions = true;
        }

        return true;
    }

    /// <summary>Open the save browser for loading.</summary>
    public bool OpenLoadGame()
    {
        // Refuses while any screen is open or before HasDrawn; it also needs the root to hide the
        // title.
        if (_options is null || _root is null || _options.Count > 0 || !HasDrawn || _pelbeniaOptionsOpen || _pelbeniaLoadOpen)
            return false;
        // Pelbenia load needs both the Pelbenia title and the Pelbenia load-screen option; otherwise the
        // original panel is used even under Pelbenia.
        if (_usePelbenia && PelbeniaUi.Uses(UiScreen.SaveLoad) && _options.SaveLoad is { } pelbeniaServices)
            return OpenPelbeniaLoad(pelbeniaServices);
        // A snapshot of the root's visible children other than the black rect, hidden only once
        // the panel opens and shown again when it is left.
        var hidden = _root.GetChildren(false).OfType<CanvasItem>().Where(
            c => c is not ColorRect && c.Visible).ToList();
        var panel = SaveLoadPanel.Open(_options, SaveLoadMode.Load, true);
        if (panel is null)
            return true; // opened the caution modal instead
        foreach (var c in hidden)
            c.Visible = false;
        // Restores only nodes still valid, then tells listeners the title is back.
        panel.Left += () =>
        {
            foreach (var c in hidden)
                if (GodotObject.IsInstanceValid(c))
                    c.Visible = true;
            ShownAgain?.Invoke();
        };
        return true;
    }

    /// <summary>Raised when the title shows again after a screen over it closes.</summary>
    public event Action? ShownAgain;

    /// <summary>Movie playback queue for the Movies screen.</summary>
    public MovieQueue? Movies { get; set; }

    /// <summary>Credits music handed to the movie actions.</summary>
    public ICreditsMusic? CreditsMusic { get; set; }

    /// <summary>Raised when the Movies screen opens.</summary>
    public event Action? MoviesOpening;

    /// <summary>The movie actions, created on first use once the movie services exist.</summary>
    private MainMenuMovies? MovieActions => _movieActions ??= Movies is not null && _data is not null
        && _gui is not null ? new MainMenuMovies(_data, _gui, Movies, this, CreditsMusic)
        : null;

    /// <summary>Open the Main Menu Movies rows.</summary>
    /// <returns>False while Options owns the page or movie services are absent.</returns>
    public bool OpenMovies()
    {
        // The pattern fails when _options is null or has screens stacked; every open flag must
        // also be clear.
        if (_options is not { Count: 0 } || !HasDrawn || _pelbeniaOptionsOpen || _pelbeniaLoadOpen || _pelbeniaMoviesOpen
            || MovieActions is not { } actions)
            return false;
        if (_usePelbenia)
        {
            // MoviesOpening is raised only once the Pelbenia rows actually open.
            if (!OpenPelbeniaMovies(actions))
                return false;
            MoviesOpening?.Invoke();
            return true;
        }
        var panel = new MoviesPanel(actions);
        if (!_options.Push(panel))
            return false;
        MoviesOpening?.Invoke();
        // The panel is kept so ApplyInterface and the Describe methods know original movies are
        // open.
        _moviesPanel = panel;
        // Hide the 3-D figure behind the movies panel
        if (_preview is not null && _preview.Visible)
        {
            _preview.Visible = false;
            _previewHiddenForOptions = true;
        }
        // Leaving the panel clears it and tells listeners the title is back; the preview comes
        // back through the host's Emptied handler.
        panel.Left += () =>
        {
            _moviesPanel = null;
            ConsoleLog.Print("movies screen: closed");
            ShownAgain?.Invoke();
        };
        return true;
    }

    /// <summary>Automation read for the open movies screen.</summary>
    internal string DescribeMovies()
        => _moviesPanel is { } panel && _options?.Top == panel ? "movies: view=original " + panel.Describe()
            : _pelbeniaMoviesOpen ? "movies: view=pelbenia " + DescribePelbeniaMovies()
            : "movies: closed";

    /// <summary>Automation read for the 3-D scene and its figure.</summary>
    internal string DescribeScene()
        => $"mainmenu: scene={_scene?.Model ?? "none"} figure={_sceneFigure}";

    /// <summary>
    /// Builds the 3-D scene behind the panel and returns its preview, or null when the view slot,
    /// the scene's rim path or the model is missing; the out values start as null and "none" so
    /// every early return leaves them set.
    /// </summary>
    private static CharacterPreview? Show3D(GameData data, MainMenuScene? sceneInfo, GuiView view, Control root,
        out Node3D? backdrop, out string figureName)
    {
        backdrop = null;
        figureName = "none";
        // The scene shows through the panel's 3-D view slot
        var slot = view.Find("LBL_3DVIEW");
        if (slot is null)
            return null;
        // Any loaded module is unloaded first, then the scene's rim is added at module priority
        // before the model is built.
        data.Resources.UnloadModule();
        // The scene's own .rim goes in front of the base resources
        string? rim = sceneInfo!.Rim;
        if (rim is not null)
        {
            string? path = data.Install.Resolve(rim);
            if (path is null)
                return null;
            data.Resources.AddSource(RimFile.Open(path), Pelbenia.Core.Resources.ResourcePriority.Module, true);
        }
        var models = AreaLoader.ModelsOnly(data);
        StaticModel? scene = models.BuildModel(sceneInfo.Model);
        if (scene is null)
            return null;

        slot.HideFill = true;
        AddBackdropSkirt(scene, models.Materials);
        backdrop = ModelBuilder.FindNode(scene.Root, Backdrop);
        view.HideRootFill = true;
        var preview = new CharacterPreview { Scene = scene };
        root.AddChild(preview);
        root.MoveChild(preview, 1); // above the black, under the GUI panel
        preview.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // A window wider than 4:3 shows more to the sides, so emitters outside the 4:3 view are pushed
        // sideways to match.
        Action<float> sideEmitters = SideEmitters(scene);
        void OnResized()
        {
            Vector2 size = root.Size;
            if (size.X <= 0f)
                return;
            // Height ratio is the root height over the height of a 4:3 box of the same width; for
            // 1920 by 1080 that is 1080 / 1440 = 0.75, and the aspect passed on is about 1.78.
            preview.SetHeightRatio(size.Y / (size.X * 600f / 800f));
            sideEmitters(size.X / Math.Max(1f, size.Y));
        }

        root.Resized += OnResized;
        // Applied once now and on every later resize.
        OnResized();
        // The scene's first animation name is used, or "default" when it has none.
        string name = scene.Model.Animations.FirstOrDefault()?.Name ?? "default";
        string? hook = sceneInfo.FigureHook;
        Node3D? hookNode = hook is not null ? ModelBuilder.FindNode(scene.Root, hook) : null;
        // A figure is only created when the scene names a hook and the model has that node.
        Creature? figure = hookNode is not null ? models.CreateAnimated(sceneInfo.Model) : null;
        if (figure is not null && hookNode is not null && hook is not null)
        {
            figureName = hook;
            // Keep only the figure: hide the hook node, every light and every unskinned mesh that
            // doesn't hang off the hook's bones.
            hookNode.Visible = false;
            Skeleton3D skeleton = figure.Visual.Skeleton;
            int hookBone = figure.Visual.FindBone(hook);
            // Walks parents from the bone to the root; true when the hook bone is the bone itself
            // or one of its ancestors.
            bool Figure(int bone)
            {
                for (; bone >= 0; bone = skeleton.GetBoneParent(bone))
                    if (bone == hookBone)
                        return true;
                return false;
            }
            // Skinned meshes stay visible; an unskinned mesh stays only when it hangs from a bone
            // under the hook.
            foreach (GodotNode child in figure.Visual.FindChildren("*", "", true, false))
                if (child is Light3D light)
                    light.Visible = false;
                else if (child is MeshInstance3D { Skin: null } mesh
                    && (mesh.GetParent() is not BoneAttachment3D { } attached || !Figure(attached.BoneIdx)))
                    mesh.Visible = false;
        }
        preview.Show(figure, name, name, "camerahook", 0f);
        // Run again after Show so the height ratio and emitter offsets apply to the shown scene.
        OnResized();
        if (figure is not null)
            figure.Visual.Rotation = Vector3.Zero; // face the scene's camera
        if (sceneInfo.PlayerFigure)
        {
            // A player figure's description replaces the hook name in the automation text.
            string? decided = AddPlayerFigure(data, models, scene);
            if (decided is not null)
                figureName = decided;
        }
        return preview;
    }

    /// <summary>
    /// Builds a PC creature from the saved main-menu look, places it in the scene and plays "evil";
    /// returns null when the body or the creature cannot be made.
    /// </summary>
    private static string? AddPlayerFigure(GameData data, AreaLoader models, StaticModel scene)
    {
        MainMenuLook look = data.Options.Game.MainMenuLook;
        ObjectModel? body = ObjectAppearance.ForCreatureBody(data, look.AppearanceType, look.BodyVariation, look.TextureVariation);
        if (body is null)
            return null;
        var actor = new CreatureObject(0, "") { AppearanceType = look.AppearanceType, Gender = look.Gender, IsPC = true };
        Creature? figure = models.CreateCreature(actor, body, false);
        if (figure is null)
            return null;
        scene.Root.AddChild(figure.Visual);
        System.Numerics.Vector3 position = MainMenuScene.PlayerPosition(scene.Model);
        System.Numerics.Vector3 facing = MainMenuScene.PlayerFacing;
        figure.Visual.Position = new(position.X, position.Y, position.Z);
        // Yaw only, toward the scene's facing
        figure.Visual.Rotation = new(0f, 0f, Mathf.Atan2(-facing.X, facing.Y));
        bool played = figure.Play("evil", true);
        // Invariant formatting keeps the automation text the same under any culture.
        return FormattableString.Invariant(
            $"player at={position.X:0.###},{position.Y:0.###},{position.Z:0.###} anim={(played ? figure.Visual.CurrentAnimation : "none")} body={body.Model} head={body.HeadModel ?? "none"} goodevil={actor.GoodEvil} scale={figure.Visual.Scale.X:0.###}");
    }

    /// <summary>
    /// Returns a callback, taking the window aspect, that moves the parents of emitters lying
    /// outside the 4:3 view sideways; with no camerahook the callback does nothing.
    /// </summary>
    private static Action<float> SideEmitters(StaticModel scene)
    {
        Node3D? hook = ModelBuilder.FindNode(scene.Root, "camerahook");
        if (hook is null)
            return _ => { };
        // Scene root to camera
        Transform3D toCamera = scene.Root.Transform * hook.Transform;
        // Multiplied by 4/3 and by depth, this gives the half-width of the 4:3 view at that depth.
        float tanHalf = Mathf.Tan(Mathf.DegToRad(22.726f) / 2f);
        var emitters = new List<GodotNode>();
        // Depth-first collection of every EmitterNode below the root.
        void Collect(GodotNode at)
        {
            foreach (GodotNode child in at.GetChildren())
            {
                if (child is EmitterNode)
                    emitters.Add(child);
                Collect(child);
            }
        }
        Collect(scene.Root);
        var moved = new List<(Node3D Emitter, Vector3 Base, Vector3 Side, float Depth, float Sign)>();
        foreach (GodotNode emitter in emitters)
        {
            // The emitter's parent is moved, so emitters directly under the root or under a
            // non-3-D parent are skipped.
            if (emitter.GetParent() is not Node3D host || host == scene.Root)
                continue;
            Transform3D parent = Transform3D.Identity;
            // Composes the transforms of the host's ancestors up to and including the scene root,
            // matching the space toCamera maps from.
            for (GodotNode? at = host.GetParent(); at is Node3D chain; at = at == scene.Root ? null : at.GetParent())
                parent = chain.Transform * parent;
            Vector3 camera = toCamera.AffineInverse() * (parent * host.Position);
            // The camera looks down its -Z axis, so depth is the negated Z.
            float depth = -camera.Z;
            // Skips emitters behind the camera or inside the 4:3 view; at depth 10 an emitter
            // stays put when |X| is at most tanHalf × 4/3 × 10.
            if (depth <= 0f || Math.Abs(camera.X) <= tanHalf * 4f / 3f * depth)
                continue;
            // The camera's X axis expressed in the host's parent space, so the offset moves the
            // host along the screen's horizontal.
            Vector3 side = (parent.Basis.Inverse() * toCamera.Basis.X).Normalized();
            moved.Add((host, host.Position, side, depth, Math.Sign(camera.X)));
        }
        return aspect =>
        {
            // Zero at 4:3 or narrower, which returns every emitter to its base position.
            float from = Math.Max(0f, aspect - 4f / 3f) * tanHalf;
            foreach (var (emitter, basePosition, side, depth, sign) in moved)
            {
                float extra = from * depth;
                // The push is the extra width plus up to SideMargin more: extra 0.3 gives 0.6 and
                // extra 1 gives 1.4, with the sign keeping each emitter on its own side.
                emitter.Position = basePosition + side * (sign * (extra + Math.Min(extra, SideMargin)));
            }
        };
    }

    /// <summary>Most extra sideways push for emitters outside the 4:3 view.</summary>
    private const float SideMargin = 0.4f;

    /// <summary>The backdrop node of the scene model.</summary>
    private const string Backdrop = "Plane01";

    /// <summary>Width of the skirt, as a share of the backdrop's width.</summary>
    private const float SkirtFraction = 0.125f;

    /// <summary>Add a fading skirt around the flat backdrop quad so it reaches past its edges.</summary>
    private static void AddBackdropSkirt(StaticModel scene, MaterialFactory materials)
    {
        // The skirt is a second surface on the backdrop's mesh
        Node3D? backdrop = ModelBuilder.FindNode(scene.Root, Backdrop);
        // The backdrop node may be the mesh itself or carry the mesh as a direct child.
        MeshInstance3D? mesh = backdrop as MeshInstance3D
            ?? backdrop?.GetChildren(false).OfType<MeshInstance3D>().FirstOrDefault();
        // Only a one-surface ArrayMesh with a ShaderMaterial that has a skirt material is changed;
        // anything else leaves the mesh untouched.
        if (mesh?.Mesh is not ArrayMesh array || array.GetSurfaceCount() != 1
            || array.SurfaceGetMaterial(0) is not ShaderMaterial material
            || materials.SkirtOf(material) is not { } skirt)
            return;
        using GodotArray arrays = array.SurfaceGetArrays(0);
        Vector3[] vertices = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
        Vector2[] uvs = (Vector2[])arrays[(int)Mesh.ArrayType.TexUV];
        Vector3[] normals = (Vector3[])arrays[(int)Mesh.ArrayType.Normal];
        // All three arrays must have one entry per vertex, or the skirt is skipped.
        if (vertices.Length == 0 || uvs.Length != vertices.Length || normals.Length != vertices.Length)
            return;
        float minX = vertices.Min(v => v.X), maxX = vertices.Max(v => v.X);
        float minY = vertices.Min(v => v.Y), maxY = vertices.Max(v => v.Y);
        // Tolerance is a thousandth of the larger extent; a backdrop 10 wide gets 0.01.
        float eps = 1e-3f * Math.Max(maxX - minX, maxY - minY);
        if (vertices.Max(v => v.Z) - vertices.Min(v => v.Z) > eps)
            return; // only a flat backdrop gets the extension
        float strip = SkirtFraction * (maxX - minX);

        // The distinct vertices on one edge, sorted along it
        List<int> Edge(Func<Vector3, bool> on, Func<Vector3, float> along)
        {
            // Adds vertices within tolerance of the edge, dropping ones at a position already
            // taken by shared corners, then sorts them along the edge.
            var result = new List<int>();
            for (int i = 0; i < vertices.Length; i++)
                if (on(vertices[i]) && !result.Any(j => vertices[j].DistanceTo(vertices[i]) < eps))
                    result.Add(i);
            result.Sort((first, second) => along(vertices[first]).CompareTo(along(vertices[second])));
            return result;
        }

        // Each edge with its outward direction
        var sides = new (List<int> Edge, Vector3 Outward)[]
        {
            (Edge(v => v.X - minX < eps, v => v.Y), new(-1, 0, 0)),
            (Edge(v => maxX - v.X < eps, v => v.Y), new(1, 0, 0)),
            (Edge(v => v.Y - minY < eps, v => v.X), new(0, -1, 0)),
            (Edge(v => maxY - v.Y < eps, v => v.X), new(0, 1, 0))
        };
        var positions = new List<Vector3>();
        var texUvs = new List<Vector2>();
        var norms = new List<Vector3>();
        var colors = new List<Color>();
        // Each skirt vertex repeats its source's UV and normal, with alpha 1 on the edge and 0 at
        // the outer rim so the strip fades out.
        void Vertex(int source, Vector3 offset, float alpha)
        {
            positions.Add(vertices[source] + offset);
            texUvs.Add(uvs[source]);
            norms.Add(normals[source]);
            colors.Add(new(1f, 1f, 1f, alpha));
        }
        // Two triangles per quad
        void Quad((int Source, Vector3 Offset, float Alpha) a, (int Source, Vector3 Offset, float Alpha) b,
            (int Source, Vector3 Offset, float Alpha) c, (int Source, Vector3 Offset, float Alpha) d)
        {
            // Winding a, b, c then a, c, d splits the quad along its a-c diagonal.
            foreach (var (source, offset, alpha) in new[] { a, b, c, a, c, d })
                Vertex(source, offset, alpha);
        }
        foreach (var (edge, outward) in sides)
        {
            Vector3 lift = outward * strip;
            // One quad per neighbouring pair of edge vertices; a plain two-vertex edge gives one
            // quad of six vertices.
            for (int i = 0; i + 1 < edge.Count; i++)
            {
                Quad((edge[i], Vector3.Zero, 1f), (edge[i + 1], Vector3.Zero, 1f),
                    (edge[i + 1], lift, 0f), (edge[i], lift, 0f));
            }
        }
        // The four corners
        foreach ((int a, int b) in new[] { (0, 2), (0, 3), (1, 2), (1, 3) })
        {
            (List<int> edge, Vector3 outward) = sides[a];
            (_, Vector3 lateral) = sides[b];
            // A bottom lateral picks the edge's lowest-Y vertex and a top one its highest, since
            // left and right edges are sorted by Y.
            int corner = lateral.Y < 0f ? edge[0] : edge[^1];
            Vector3 offset = outward * strip, extra = lateral * strip;
            Quad((corner, Vector3.Zero, 1f), (corner, offset, 0f), (corner, offset + extra, 0f), (corner, extra, 0f));
        }
        using GodotArray complete = new();
        // Sizing to Max gives every array slot; the ones not filled stay empty.
        complete.Resize((int)Mesh.ArrayType.Max);
        complete[(int)Mesh.ArrayType.Vertex] = positions.ToArray();
        complete[(int)Mesh.ArrayType.Normal] = norms.ToArray();
        complete[(int)Mesh.ArrayType.TexUV] = texUvs.ToArray();
        complete[(int)Mesh.ArrayType.Color] = colors.ToArray();
        // The original surface is kept, and the skirt is added as surface 1 of the copy with the
        // skirt material.
        var widened = (ArrayMesh)array.Duplicate(false);
        widened.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, complete);
        widened.SurfaceSetMaterial(1, skirt);
        mesh.Mesh = widened;
    }

    /// <summary>
    /// Gives the Pelbenia load screen the shell's header, prompts, glyphs and confirm dialog, and
    /// returns its close to PelbeniaLoadClosed.
    /// </summary>
    private sealed class LoadHostAdapter : Pelbenia.Game.Ui.Menu.IUiSaveLoadHost
    {
        private readonly MainMenu menu;

        public LoadHostAdapter(MainMenu menu) => this.menu = menu;

        public Pelbenia.Game.Gui.Prompts.PromptGlyphs? Glyphs => menu._pelbeniaGlyphs;
        public ConfirmDialog? Confirm => menu._options?.Confirm;

        public void SetHeader(string title)
        {
            // The load screen always turns the subtitle band on.
            if (menu._optionsShell is not null)
                menu._optionsShell.SubtitleBand = true;
            if (menu._optionsShell?.Header is { } band)
                band.Title = title;
        }

        public void SetPrompts(IReadOnlyList<Prompt> prompts)
            => menu._optionsShell?.Prompts?.SetPrompts(prompts);

        public Pelbenia.Game.Ui.Components.UiPromptBar? PromptBar => menu._optionsShell?.Prompts;

        public void Closed() => menu.PelbeniaLoadClosed();
    }

    /// <summary>
    /// Gives the Pelbenia options page the shell, glyphs, root and confirm dialog, and reports that
    /// no game is running.
    /// </summary>
    private sealed class OptionsHostAdapter : Pelbenia.Game.Ui.Menu.IUiOptionsHost
    {
        private readonly MainMenu menu;

        public OptionsHostAdapter(MainMenu menu) => this.menu = menu;

        public Pelbenia.Game.Gui.Prompts.PromptGlyphs? Glyphs => menu._pelbeniaGlyphs;
        public Pelbenia.Game.Ui.Components.UiRoot? Root => menu._optionsRoot;
        public bool InGame => false;

        public void SetHeader(string title)
        {
            if (menu._optionsShell is not null)
                menu._optionsShell.SubtitleBand = title.Length > 0;
            if (menu._optionsShell?.Header is { } band)
                band.Title = title;
        }

        public void SetPrompts(IReadOnlyList<Prompt> prompts)
            => menu._optionsShell?.Prompts?.SetPrompts(prompts);

        public void LoadGame() { }
        public void SaveGame() { }
        public void ExitGame() { }
        public void ReportProblem() { }
        public ConfirmDialog? Confirm => menu._options?.Confirm;
    }
}
