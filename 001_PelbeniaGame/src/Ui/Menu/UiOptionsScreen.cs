/*
 * Runs the options menu as a Godot control: a category list, the setting rows of the open page, a
 * description panel and Back, Default, Cancel and OK buttons, plus an in-game hub of save, load,
 * options, report and exit entries when the host reports InGame. Each page is built into Setting
 * records whose delegates read and write GameOptions or a per-page draft; ShowPage turns them into
 * list data and redraws the whole screen after each change. Focus sits in one of three areas (hub,
 * categories, rows), and both keyboard and pad input funnel into Move, Sideways, Accept and
 * BackOut. Create, then _Ready, then Open must come before input; Close leaves the current page.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Input;
using Pelbenia.Core.IO;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelbenia.Game.Ui.Menu;

public partial class UiOptionsScreen : Control, IUiMenuScreen
{
    /// <summary>
    /// Scene loaded by Create; its tree must hold the Categories, Pages, Settings, Back, Default,
    /// Cancel, Ok, Description and five Hub nodes that _Ready fetches by name.
    /// </summary>
    public const string ScenePath = "res://Ui/Menu/OptionsScreen.tscn";

    /// <summary>
    /// Talk-table references resolved through _gui.String for the Select, Cancel and Close prompt
    /// captions; the Cancel reference also labels the Cancel button.
    /// </summary>
    private const int SelectStrRef = 236;
    private const int CancelStrRef = 1581;
    private const int CloseStrRef = 1582;

    /// <summary>
    /// Layout in pixels: visible page buttons are ButtonWidth wide on a 220 pixel pitch starting at
    /// SettingsLeft, the settings list spans SettingsLeft to SettingsRight (782 wide), and the
    /// controller diagram and credits page reach out to DiagramRight.
    /// </summary>
    private const float ButtonWidth = 208;
    private const float SettingsLeft = 360;
    private const float SettingsRight = 1142;
    private const float DiagramRight = 1620;

    /// <summary>
    /// Values of _controlsTab; ShowControlsTab wraps any index into this 0 to 1 range.
    /// </summary>
    private const int KeyboardTab = 0;
    private const int ControllerTab = 1;

    /// <summary>
    /// _rows holds the open page's row definitions and _rowData is rebuilt from it by ShowPage with
    /// the same indices, so _row indexes both. _pageButtons holds Back, Default, Cancel and Ok in
    /// that order, which is the order _button indexes and NextButton walks.
    /// </summary>
    private readonly List<Setting> _rows = [];
    private readonly List<UiSettingRowData> _rowData = [];
    private readonly List<UiTextRowData> _categoryRows = [];
    private readonly List<Prompt> _prompts = new(4);
    private readonly List<UiButton> _pageButtons = new(4);
    /// <summary>
    /// Indexed by the HubEntry value cast to int, which matches HubEntries because that array lists
    /// the entries in enum order.
    /// </summary>
    private readonly UiButton[] _hubButtons = new UiButton[5];

    /// <summary>
    /// Filled by Create before the node enters the tree; in the editor they stay unset, which is
    /// why _Ready stops early there.
    /// </summary>
    private GameData _data = null!;
    private GameWorld? _world;
    private GuiResources _gui = null!;
    /// <summary>
    /// Null until Open and again after Close; members that can run outside that window reach it
    /// through ?. or a null test.
    /// </summary>
    private IUiOptionsHost _host = null!;
    private PelbeniaMenu? _menu;

    private UiTextList _categories = null!;
    private UiViewSwitch _pages = null!;
    private UiSettingList _settings = null!;
    private UiButton _back = null!, _default = null!, _cancel = null!, _ok = null!;
    private UiDescriptionPanel _description = null!;
    private UiControllerDiagram _diagram = null!;
    private UiCreditsPage _credits = null!;
    private UiButtonColumn _hub = null!;

    /// <summary>
    /// Navigation state. _area says which column has focus, _category indexes Categories, _row is
    /// the focused row or -1 and _button the focused page button or -1. Focusing a button sets _row
    /// to -1 and focusing a row sets _button to -1, so at most one is active.
    /// </summary>
    private Page _page = Page.Gameplay;
    private Area _area = Area.Categories;
    private int _category;
    private int _row = -1;
    private int _button = -1;
    /// <summary>
    /// Index into PelbeniaGroups for the PelbeniaGroup page; BackOut also uses it to find the group
    /// row that opened that page.
    /// </summary>
    private int _pelbeniaGroup;
    private IReadOnlyList<PelbeniaOptionGroup>? _pelbeniaGroups;
    /// <summary>
    /// Per-page drafts that exist only while their page is open: OpenPage creates them from current
    /// options and LeavePage commits or drops them. Rows on those pages edit the draft, not
    /// GameOptions.
    /// </summary>
    private AutopauseDraft? _autopause;
    private AdvancedGraphicsDraft? _graphicsDraft;
    private KeyMappingSession? _keyMap;
    private int _controlsTab;
    /// <summary>
    /// Loaded on the first visit to Controls and kept for the screen's lifetime; KeyName needs both
    /// to turn a key id into text.
    /// </summary>
    private BindableKeys? _bindable;
    private GodotKeys? _godotKeys;
    private ValuePicker? _difficulty;

    /// <summary>
    /// Reused lists that ShowControllerDiagram refills for the diagram's two columns.
    /// </summary>
    private readonly List<UiControllerDiagram.Callout> _leftCallouts = [];
    private readonly List<UiControllerDiagram.Callout> _rightCallouts = [];

    private UiChoiceListBox? _resolutionBox;
    /// <summary>
    /// _grow is extra height added to the bottoms of the settings list, description and credits and
    /// to the top of the button row; the three base values are the scene's own offsets, recorded in
    /// _Ready.
    /// </summary>
    private float _grow;
    private float _settingsBottom, _buttonsTop, _descriptionBottom;

    /// <summary>
    /// Built on first read and cached for the screen's lifetime.
    /// </summary>
    private IReadOnlyList<PelbeniaOptionGroup> PelbeniaGroups =>
        _pelbeniaGroups ??= PelbeniaOptionGroups.For(Game, PelbeniaOptionsView.Pelbenia);

    private GameOptions Options => _data.Options;

    private enum Area { Hub, Categories, Rows }
    private enum HubEntry { SaveGame, LoadGame, Options, ReportProblem, ExitGame }

    /// <summary>
    /// Credits, PelbeniaGroup and GraphicsAdvanced are sub-pages reached from a row; Parent maps
    /// each back to the page that opened it.
    /// </summary>
    internal enum Page
    {
        Gameplay, Feedback, Autopause, Graphics, Sound, Pelbenia, Controls, GraphicsAdvanced, Credits,
        PelbeniaGroup
    }

    /// <summary>
    /// Defines the category list and its indices: the first five line up with CategoryTags and with
    /// OptionsHubs.OptionButtons in CategoryDescription, while Controls and Pelbenia take their
    /// captions and descriptions from elsewhere.
    /// </summary>
    private static readonly Page[] Categories =
        [Page.Gameplay, Page.Feedback, Page.Autopause, Page.Graphics, Page.Sound, Page.Controls, Page.Pelbenia];

    private static readonly HubEntry[] HubEntries =
    [HubEntry.SaveGame, HubEntry.LoadGame, HubEntry.Options, HubEntry.ReportProblem, HubEntry.ExitGame];
    /// <summary>
    /// Five tags for seven categories; CategoryLabel reads this array only for indices 0 to 4,
    /// because Controls (5) and Pelbenia (6) are answered before it.
    /// </summary>
    private static readonly string[] CategoryTags = ["BTN_GAMEPLAY", "BTN_FEEDBACK", "BTN_AUTOPAUSE", "BTN_GRAPHICS", "BTN_SOUND"];

    /// <summary>
    /// Pad buttons for each side of the controller diagram in listed order; a button whose
    /// CalloutText is null is left off.
    /// </summary>
    private static readonly PadButton[] LeftCallouts =
        [PadButton.LeftTrigger, PadButton.LeftBumper, PadButton.Dpad, PadButton.Select, PadButton.LeftStick, PadButton.LeftStickPress];

    private static readonly PadButton[] RightCallouts =
        [PadButton.RightTrigger, PadButton.RightBumper, PadButton.North, PadButton.East, PadButton.West,
            PadButton.South, PadButton.Start, PadButton.RightStick, PadButton.RightStickPress];

    /// <summary>
    /// True only while a host reporting InGame is attached, so the hub never shows before Open.
    /// </summary>
    private Boolean HasHub => _host?.InGame == true;

    /// <summary>
    /// Hub captions come from the in-game options layout when it has the tag, otherwise from the
    /// fallback game strings.
    /// </summary>
    private string HubLabel(HubEntry entry) => entry switch
    {
        HubEntry.SaveGame => Label("optionsingame", "BTN_SAVEGAME", GameStrings.Get(GameWords.SaveGame)),
        HubEntry.LoadGame => Label("optionsingame", "BTN_LOADGAME", GameStrings.Get(GameWords.LoadGame)),
        HubEntry.Options => GameStrings.Get(GameWords.Options),
        HubEntry.ReportProblem => OptionsHubs.ReportButtonText,
        _ => Label("optionsingame", "BTN_QUIT", GameStrings.Get(new GameStrRef(48581, 48776, "Exit Game")))
    };

    /// <summary>
    /// Save, load, exit and report are passed to the host. The Options entry leaves the hub for the
    /// category list with the first category open, no row or button focused and that category's
    /// description shown.
    /// </summary>
    private void ActivateHub(int index)
    {
        switch (HubEntries[index])
        {
            case HubEntry.SaveGame: _host?.SaveGame(); break;
            case HubEntry.LoadGame: _host?.LoadGame(); break;
            case HubEntry.ExitGame: _host?.ExitGame(); break;
            case HubEntry.ReportProblem: _host?.ReportProblem(); break;
            default:
                _category = 0;
                _area = Area.Categories; _row = -1; _button = -1;
                OpenPage(Categories[0]);
                ShowCategoryDescription();
                break;
        }
    }

    /// <summary>
    /// Extra height for the stretching parts. Setting it before the node is ready only stores the
    /// value, since the control fields are assigned in _Ready, which then calls ApplyGrow itself.
    /// </summary>
    internal float Grow
    {
        get => _grow;
        set
        {
            if (_grow == value)
            {
                return;
            }

            _grow = value;
            if (IsNodeReady())
            {
                ApplyGrow();
            }
        }
    }

    /// <summary>
    /// Positions are recomputed from the base values each call, so repeated calls do not add up.
    /// With a grow of 40 every page button moves down 40 while keeping its own height, and the
    /// credits page ends 16 pixels above the buttons' top.
    /// </summary>
    private void ApplyGrow()
    {
        _settings.OffsetBottom = _settingsBottom + _grow;
        _credits.OffsetBottom = _buttonsTop + _grow - 16;
        _description.OffsetBottom = _descriptionBottom + _grow;
        foreach (var button in new[] { _back, _default, _cancel, _ok })
        {
            var height = button.OffsetBottom - button.OffsetTop;
            button.OffsetTop = _buttonsTop + _grow;
            button.OffsetBottom = _buttonsTop + _grow + height;
        }
    }

    public Control Control => this;

    /// <summary>
    /// Instantiates the scene and fills data, gui and the optional world before _Ready runs.
    /// </summary>
    internal static UiOptionsScreen Create(GameData data, GuiResources gui, GameWorld? world = null)
    {
        var screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiOptionsScreen>();
        (screen._data, screen._gui, screen._world) = (data, gui, world);
        return screen;
    }

    /// <summary>
    /// Fetches the scene nodes, adds the controller diagram and credits page as code-built
    /// children, records base offsets and wires every event handler. Open is expected after it.
    /// </summary>
    public override void _Ready()
    {
        _categories = GetNode<UiTextList>("Categories");
        _pages = GetNode<UiViewSwitch>("Pages");
        _settings = GetNode<UiSettingList>("Settings");
        _back = GetNode<UiButton>("Back");
        _default = GetNode<UiButton>("Default");
        _cancel = GetNode<UiButton>("Cancel");
        _ok = GetNode<UiButton>("Ok");
        _description = GetNode<UiDescriptionPanel>("Description");
        _diagram = new UiControllerDiagram { Name = "ControllerDiagram", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_diagram);
        (_diagram.OffsetLeft, _diagram.OffsetTop) = (SettingsLeft, 180);
        _diagram.OffsetRight = DiagramRight;
        _diagram.OffsetBottom = 640;
        _credits = new UiCreditsPage { Name = "Credits", Visible = false };
        AddChild(_credits);
        _credits.OffsetLeft = SettingsLeft;
        _credits.OffsetTop = 16;
        _credits.OffsetRight = DiagramRight;
        _hubButtons[(Int32)HubEntry.SaveGame] = GetNode<UiButton>("HubSave");
        _hubButtons[(Int32)HubEntry.LoadGame] = GetNode<UiButton>("HubLoad");
        _hubButtons[(Int32)HubEntry.Options] = GetNode<UiButton>("HubOptions");
        _hubButtons[(Int32)HubEntry.ReportProblem] = GetNode<UiButton>("HubReport");
        _hubButtons[(Int32)HubEntry.ExitGame] = GetNode<UiButton>("HubExit");
        // The base offsets must be captured before ApplyGrow moves anything, otherwise a grow
        // would be added on top of an earlier one.
        _settingsBottom = _settings.OffsetBottom;
        _buttonsTop = _back.OffsetTop;
        _descriptionBottom = _description.OffsetBottom;
        ApplyGrow();
        // In the editor there is no GameData or GuiResources, so building captions and wiring
        // handlers stops here.
        if (Engine.IsEditorHint())
        {
            return;
        }

        _categoryRows.Clear();
        for (var c = 0; c < Categories.Length; c++)
        {
            _categoryRows.Add(new UiTextRowData(CategoryLabel(c), UiColorRole.TitleText, ""));
        }

        _categories.SetRows(_categoryRows);
        _categories.RowPressed += OnCategoryPressed;
        _categories.HoverRole = UiColorRole.SelectedBorder;
        for (var i = 0; i < _hubButtons.Length; i++)
        {
            _hubButtons[i].Label = HubLabel(HubEntries[i]);
        }

        // The column tracks hub focus and presses; a press calls ActivateHub with the entry's
        // index.
        _hub = new UiButtonColumn(_hubButtons, true);
        _hub.Pressed += ActivateHub;
        foreach (var button in new[] { _back, _default, _cancel, _ok })
        {
            button.HoverSelects = true;
        }

        // The bumper prompts mark the segment switch used for the Controls tabs; HandleNav maps
        // PrevMember and NextMember to the same switch.
        _pages.SetPrompts(new Prompt("", PadButton.LeftBumper), new Prompt("", PadButton.RightBumper));
        _pages.ViewPressed += OnPagePressed;
        _settings.RowPressed += OnRowPressed;
        _settings.RowHovered += OnRowHovered;
        // Pointer stepping and slider dragging move focus to that row first, so later keyboard
        // input continues from it.
        _settings.RowStepped += (row, step) =>
            {
                Focus(Area.Rows, row);
                GuiControlNode.PlaySound(GuiSound.ButtonSelected);
                StepRow(row, step);
            };
        _settings.RowSliderChanged += (row, value, dragging) =>
            {
                Focus(Area.Rows, row);
                SetSlider(row, value, dragging);
            };
        _back.Pressed += _ => BackOut();
        _default.Pressed += _ => PressDefault();
        _cancel.Pressed += _ => PressCancel();
        _ok.Pressed += _ => PressOk();
        // This order is the index order that _button and NextButton use.
        _pageButtons.Add(_back);
        _pageButtons.Add(_default);
        _pageButtons.Add(_cancel);
        _pageButtons.Add(_ok);
    }

    /// <summary>
    /// Binds a host for this visit: glyphs for every part that shows prompts, fixed pad prompts for
    /// the page buttons, and starting focus on the hub when the host is in game or on the category
    /// list otherwise. The first category opens either way; its description is shown only without
    /// the hub, because the hub hides the description panel.
    /// </summary>
    internal void Open(IUiOptionsHost host)
    {
        _host = host;
        _description.Glyphs = _pages.Glyphs = _diagram.Glyphs = host.Glyphs;
        foreach (var button in (UiButton[])[_back, _default, _cancel, _ok, .. _hubButtons])
        {
            button.Glyphs = host.Glyphs;
        }

        _back.Prompt = new Prompt("", PadButton.East);
        _default.Prompt = new Prompt("", PadButton.West);
        _cancel.Prompt = new Prompt("", PadButton.East);
        _ok.Prompt = new Prompt("", PadButton.North);
        _category = 0;
        _hub.Glyphs = host.Glyphs;
        _hub.SetFocus(0, false);
        _area = HasHub ? Area.Hub : Area.Categories;
        _button = -1;
        OpenPage(Categories[0]);
        if (_area != Area.Hub)
        {
            ShowCategoryDescription();
        }
    }

    /// <summary>
    /// Closes the resolution box if open and leaves the current page without committing. LeavePage
    /// still commits Autopause and key mapping edits whatever its flag says, so only advanced
    /// graphics edits are dropped here.
    /// </summary>
    internal void Close()
    {
        _resolutionBox?.Close();
        LeavePage(_page, commit: false);
        _hub.Glyphs = null;
        _diagram.Glyphs = null;
        _host = null!;
    }

    /// <summary>
    /// Entry from the in-game menu: shows the party leader when a world is attached, clears the
    /// party swap prompt and opens with a MenuHost, whose InGame is true, so the hub comes up.
    /// </summary>
    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        var leader = _world?.Leader;
        if (leader is not null)
        {
            menu.ShowCharacter(leader, true);
        }

        menu.Shell.Footer?.Party?.SetSwapPrompt(null, menu.Glyphs);
        Open(new MenuHost(menu));
    }

    public void Refresh() => ShowPage();

    /// <summary>
    /// Goes straight into the first Pelbenia group: enters the Pelbenia category, then opens group
    /// 0 as a sub-page with its first selectable row focused.
    /// </summary>
    internal void ShowPelbeniaPage()
    {
        SelectCategory(Array.IndexOf(Categories, Page.Pelbenia), enter: true);
        // Stops if the Pelbenia page didn't open, for example while a leave prompt is waiting for an
        // answer.
        if (_page != Page.Pelbenia)
        {
            return;
        }

        _pelbeniaGroup = 0;
        OpenPage(Page.PelbeniaGroup, 0);
        DescribeRow();
    }

    internal void Resume()
    {
        ShowPage();
        ShowPrompts();
    }

    public void Left() => Close();

    /// <summary>
    /// On the credits page with rows focused the wheel scrolls the credits; everywhere else it
    /// scrolls the description panel.
    /// </summary>
    public void Scroll(Single referencePixels)
    {
        if (_page == Page.Credits && _area == Area.Rows)
        {
            _credits.ScrollBy(referencePixels);
            return;
        }

        _description.ScrollBy(referencePixels);
    }

    public void PartyPressed(Int32 index)
    {
    }

    /// <summary>
    /// Reads a caption from a GUI layout: the game-specific layout name, the control with that tag,
    /// then its text resolved through _gui.Text. A missing layout, control or text, or an empty
    /// result, gives the fallback.
    /// </summary>
    private String Label(String gui, String tag, String fallback = "")
    {
        return _gui.Layout(OptionsStrings.GuiName(Game, gui))?.Find(tag)?.Text is { } text
                && _gui.Text(text) is { Length: > 0 } value
            ? value
            : fallback;
    }

    private GameKind Game => _data.Install.Game;

    /// <summary>
    /// Maps the reference to this game's own; when the game has none the text is empty, which
    /// CategoryDescription treats as absent.
    /// </summary>
    private string OptionString(Int32 k1StrRef) =>
        OptionsStrings.StrRef(Game, k1StrRef) is { } strRef ? _gui.String(strRef) : "";

    /// <summary>
    /// Index 3 gives the BTN_GRAPHICS caption, or "Graphics" when the layout lacks it; index 5
    /// gives the Controls caption and index 6 the fixed word Pelbenia.
    /// </summary>
    private String CategoryLabel(Int32 index) =>
        Categories[index] == Page.Pelbenia ? "Pelbenia"
        : Categories[index] == Page.Controls ? ControlsLabel
        : Label("optionsingame", CategoryTags[index], Categories[index].ToString());

    /// <summary>
    /// For the first five categories the option-button description is used; if it resolves to
    /// empty, the page's own row captions are listed instead through PageSummary.
    /// </summary>
    private String CategoryDescription(Int32 index) =>
        Categories[index] == Page.Pelbenia ? OptionsHubs.PelbeniaButtonDescription(Game, PelbeniaOptionsView.Pelbenia)
        : Categories[index] == Page.Controls ? ControlsDescription
        : OptionString(OptionsHubs.OptionButtons[index].Item2) is { Length: > 0 } text ? text
            : PageSummary(Categories[index]);

    private static String ControlsLabel => Strings.T("menu.options.controls");
    private static String ControlsDescription => Strings.T("menu.options.controls_description");

    /// <summary>The page's own row captions joined, built without disturbing the current page.</summary>
    private String PageSummary(Page page)
    {
        // Only _page and the row list are swapped out and restored. No draft or key session is
        // created, so builders that need one read a fallback or add no rows; only each row's Label
        // is used.
        var saved = _page;
        var rows = _rows.ToList();
        _page = page;
        BuildRows();
        var summary = string.Join("\n", _rows.Select(r => r.Label));
        _page = saved;
        _rows.Clear();
        _rows.AddRange(rows);
        return summary;
    }

    /// <summary>
    /// GUI layout names per page, used to find the Default button caption; pages without their own
    /// layout fall back to the feedback layout.
    /// </summary>
    private static string GuiOf(Page page) => page switch
    {
        Page.Gameplay => "optgameplay",
        Page.Feedback => "optfeedback",
        Page.Autopause => "optautopause",
        Page.Graphics => "optgraphics",
        Page.Sound => "optsound",
        Page.Controls => "optkeymapping",
        Page.GraphicsAdvanced => "optgraphicsadv",
        _ => "optfeedback"
    };

    /// <summary>
    /// A non-null parent makes Back visible on that page and makes BackOut return to the parent
    /// instead of the category list.
    /// </summary>
    private static Page? Parent(Page page) => page switch
    {
        Page.GraphicsAdvanced => Page.Graphics,
        Page.Credits or Page.PelbeniaGroup => Page.Pelbenia,
        _ => null
    };

    /// <summary>
    /// Only advanced graphics edits a draft behind explicit OK and Cancel; every page except
    /// Credits has a Default button.
    /// </summary>
    private static Boolean HasOk(Page page) => page == Page.GraphicsAdvanced;

    private static Boolean HasDefault(Page page) => page != Page.Credits;

    /// <summary>
    /// Sets _page, creates that page's draft or key session fresh from current options, rebuilds
    /// rows and redraws. A focusRow of 0 or more moves to the nearest non-header row at or after
    /// it, wrapping; -1 leaves no row focused. The description follows the focused row only when
    /// rows have focus.
    /// </summary>
    private void OpenPage(Page page, Int32 focusRow = -1)
    {
        _page = page;
        switch (page)
        {
            case Page.Gameplay:
                // The picker's range comes from the difficultyopt table's row count and it starts
                // at the stored difficulty.
                _difficulty = ValuePicker.Difficulty(_data.Get2DA("difficultyopt").RowCount, Options.Game.Difficulty);
                break;
            case Page.Autopause:
                _autopause = new AutopauseDraft(Options.Autopause);
                break;
            case Page.GraphicsAdvanced:
                _graphicsDraft = new AdvancedGraphicsDraft(Options.Graphics, Options.Pelbenia, false, false);
                break;
            case Page.Controls:
                StartControls();
                break;
            case Page.Credits:
                _credits.ScrollToTop();
                break;
        }

        BuildRows();
        _row = focusRow >= 0 ? Selectable(focusRow) : focusRow;
        _button = -1;
        _settings.ScrollToTop();
        ShowPage();
        if (_area == Area.Rows)
        {
            DescribeRow();
        }
    }

    /// <summary>
    /// Ends a page. Autopause and key mapping are committed whatever commit says; advanced graphics
    /// is applied only when commit is true and otherwise dropped, with a log line if it had
    /// changes. Then only that page's draft field is cleared and the sub-screen-closed save point
    /// is reported.
    /// </summary>
    private void LeavePage(Page page, Boolean commit)
    {
        switch (page)
        {
            case Page.Autopause:
                _autopause?.Commit();
                break;
            case Page.GraphicsAdvanced:
                if (_graphicsDraft is not null)
                {
                    if (commit)
                    {
                        ApplyPage(page);
                    }
                    else if (HasUnappliedChanges(page))
                    {
                        ConsoleLog.Print("options: advanced graphics cancelled");
                    }
                }

                break;
            case Page.Controls:
                if (_keyMap is { } session)
                {
                    // written lists the bindings the commit stored; the log shows them as
                    // key=value pairs, or nothing.
                    var written = session.Commit(Options.Keymapping);
                    ConsoleLog.Print($"keymap: applied, wrote {(written.Count == 0 ? "nothing" : string.Join(", ", written.Select(r => $"{r.Action.IniKey}={r.Pending}")))}");
                }

                break;
        }

        // Clearing by page means that leaving Autopause keeps any advanced graphics draft, and the
        // other way round.
        _autopause = page == Page.Autopause ? null : _autopause;
        _graphicsDraft = page == Page.GraphicsAdvanced ? null : _graphicsDraft;
        _keyMap = page == Page.Controls ? null : _keyMap;
        OptionsSavePoints.Reached(Options, OptionsEvent.SubScreenClosed);
    }

    /// <summary>
    /// Commits the advanced graphics draft into options and logs the committed values; no other
    /// page has anything to apply.
    /// </summary>
    private void ApplyPage(Page page)
    {
        if (page == Page.GraphicsAdvanced && _graphicsDraft is { } draft)
        {
            draft.Commit();
            ConsoleLog.Print($"options: advanced graphics OK (texture quality {draft.TextureQuality}, AA {draft.AntiAliasing}, anisotropy {draft.Anisotropy}, " +
                             $"frame buffer {draft.FrameBuffer}, SMAA {draft.Smaa})");
        }
    }

    private Boolean HasUnappliedChanges(Page page) =>
        page == Page.GraphicsAdvanced && (_graphicsDraft?.HasUnappliedChanges == true);

    /// <summary>Asks before leaving a page with unapplied changes: Apply runs that page's OK, otherwise the
    /// changes are reverted; <paramref name="leave"/> runs afterwards.</summary>
    internal Boolean AskBeforeLeaving(Action leave)
    {
        // Without a host or without pending advanced graphics changes there is nothing to ask, and
        // false lets the caller go on at once.
        if (_host is null || !HasUnappliedChanges(_page))
        {
            return false;
        }

        // The page is captured so the answer applies or reloads only if the user is still on that
        // page when it arrives; leave runs either way. Callers stop on true and pass a leave that
        // repeats their own step.
        var page = _page;
        return UnappliedChanges.Ask(_host.Confirm, apply =>
            {
                if (_page == page)
                {
                    if (apply)
                    {
                        ApplyPage(page);
                    }
                    else if (page == Page.GraphicsAdvanced)
                    {
                        _graphicsDraft?.Reload();
                    }
                }

                leave();
            });
    }

    /// <summary>
    /// With ask set, pending advanced graphics changes raise the prompt first and the answer
    /// re-enters with ask off. Then: from a category list under a hub, back to the hub on its
    /// Options entry; from a sub-page, back to its parent; from a top-level page's rows, back to
    /// the category list.
    /// </summary>
    private void BackOut(Boolean commit = false, Boolean ask = true)
    {
        if (!commit && ask && AskBeforeLeaving(() => BackOut(ask: false)))
        {
            return;
        }

        GuiControlNode.PlaySound(GuiSound.ButtonSelected);
        if (_area == Area.Categories && HasHub)
        {
            LeavePage(_page, commit: false);
            // _page is reset without OpenPage, so the rows are not rebuilt; the hub hides them
            // anyway.
            _page = Categories[0];
            _area = Area.Hub;
            _hub.SetFocus(Array.IndexOf(HubEntries, HubEntry.Options), false);
            _row = -1; _button = -1;
            ShowPage();
            return;
        }

        // Sub-pages return to their parent with the row focused that opened them; Pelbenia group
        // rows share one Opens value, so the group index tells them apart.
        if (Parent(_page) is { } up)
        {
            var child = _page;
            LeavePage(child, commit);
            _area = Area.Rows;
            // OpenPage is called with no focus row and _row is set right after; a FindIndex miss
            // of -1 becomes row 0 through Math.Max.
            OpenPage(up);
            // back on the row that opened the sub-page
            _row = Math.Max(0, _rows.FindIndex(r => r.Opens == child && (child != Page.PelbeniaGroup || r.OpensGroup == _pelbeniaGroup)));
            ShowPage();
            DescribeRow();
            return;
        }

        // Going from rows back to the category list keeps the page shown: autopause edits are
        // committed and a fresh draft started, and key mapping is committed and a new session
        // built along with its rows, so the visible page still works.
        if (_page == Page.Autopause)
        {
            LeavePage(_page, commit: false);
            _autopause = new AutopauseDraft(Options.Autopause);
        }
        else if (_page == Page.Controls)
        {
            LeavePage(_page, commit: true);
            StartControls();
            BuildRows();
        }

        _area = Area.Categories;
        _row = -1;
        _button = -1;
        ShowPage();
        ShowCategoryDescription();
    }

    /// <summary>
    /// Each call starts a new session over the current key map; the two lookup tables load only
    /// once.
    /// </summary>
    private void StartControls()
    {
        _bindable ??= BindableKeys.Load(_data);
        _godotKeys ??= GodotKeys.For(_data);
        _keyMap = new KeyMappingSession(_data.KeyMap, _bindable);
        ConsoleLog.Print($"keymap: opened, {_keyMap.Draft.Rows.Count} rows");
    }

    /// <summary>
    /// Finds the first non-header row from `from` in the direction of step, wrapping both ways; -1
    /// when there are no rows or all are headers. With 5 rows, from 4 and step 1 tries 4, 0, 1, 2,
    /// 3, and from 4 and step -1 tries 4, 3, 2, 1, 0. Adding Count before the second modulo keeps
    /// negative sums in range.
    /// </summary>
    private Int32 Selectable(Int32 from, Int32 step = 1)
    {
        for (var i = _rows.Count; i > 0; i--)
        {
            var candidate = ((from + (step * (_rows.Count - i))) % _rows.Count + _rows.Count) % _rows.Count;
            if (_rows[candidate].Kind != UiSettingKind.Header)
            {
                return candidate;
            }
        }

        return -1;
    }

    /// <summary>
    /// Out-of-range rows count as non-headers, which ends Move's header-skipping loop at the list
    /// edges.
    /// </summary>
    private Boolean IsHeader(Int32 row) => row >= 0 && row < _rows.Count && _rows[row].Kind == UiSettingKind.Header;

    /// <summary>
    /// Switches category, staying on the category list or entering its rows. Pending advanced
    /// graphics changes prompt first and the answer repeats this call. An open sub-page is left and
    /// its parent treated as the current page: on Advanced graphics, choosing Graphics gives
    /// reentered true but _page still differs, so Graphics is reopened; with Graphics itself open
    /// it is only refocused, keeping its drafts.
    /// </summary>
    private void SelectCategory(Int32 index, Boolean enter)
    {
        if (index < 0 || index >= Categories.Length || AskBeforeLeaving(() => SelectCategory(index, enter)))
        {
            return;
        }

        var page = _page;
        if (Parent(page) is { } up)
        {
            LeavePage(page, commit: false);
            page = up;
        }

        var reentered = index == _category && page == Categories[index];
        if (!reentered)
        {
            LeavePage(page, commit: false);
        }

        _category = index;
        _area = enter ? Area.Rows : Area.Categories;
        if (!reentered || _page != page)
        {
            OpenPage(Categories[index], enter ? 0 : -1);
        }
        else
        {
            _row = enter ? Selectable(0) : -1;
            _button = -1;
            ShowPage();
        }

        if (enter)
        {
            DescribeRow();
        }
        else
        {
            ShowCategoryDescription();
        }
    }

    /// <summary>
    /// Rebuilds _rows for _page from scratch; pages without a builder, such as Credits, get no
    /// rows.
    /// </summary>
    private void BuildRows()
    {
        _rows.Clear();
        switch (_page)
        {
            case Page.Gameplay: BuildGameplay(); break;
            case Page.Controls: BuildControls(); break;
            case Page.Feedback: BuildFeedback(); break;
            case Page.Autopause: BuildAutopause(); break;
            case Page.Graphics: BuildGraphics(); break;
            case Page.GraphicsAdvanced: BuildGraphicsAdvanced(); break;
            case Page.Sound: BuildSound(); break;
            case Page.Pelbenia: BuildPelbenia(); break;
            case Page.PelbeniaGroup: BuildPelbeniaGroup(); break;
        }

        // Rows tied to an option the current renderer cannot use are greyed and get a replacement
        // description, overriding what the builder set.
        foreach (var row in _rows)
        {
            if (row.Option is { } key && Rendering.RenderPath.Unavailable(key))
            {
                row.Disabled = () => true;
                row.Description = () => Strings.T("options.common.unavailable_renderer");
            }
        }
    }

    /// <summary>
    /// Deferred, so the text is looked up when the description is shown.
    /// </summary>
    private Func<String>? Strref(Int32 strRef) => () => OptionString(strRef);

    /// <summary>
    /// Toggle row; the optional option key feeds the renderer check in BuildRows and the file
    /// lookup in Describe.
    /// </summary>
    private Setting Check(String label, Int32 description, Func<Boolean> get, Action toggle, OptionKey? option = null) => new()
    {
        Label = label, Kind = UiSettingKind.Toggle, Description = Strref(description), Get = get, Toggle = toggle, Option = option
    };

    /// <summary>
    /// Action row that opens another page when activated; when given, value supplies the row's
    /// right-hand text.
    /// </summary>
    private Setting Opener(String gui, String tag, String fallback, Page page, Int32 description, Func<String>? value = null) => new()
    {
        Label = Label(gui, tag, fallback), Kind = UiSettingKind.Action, Opens = page,
        ActionValue = value, Description = Strref(description)
    };

    /// <summary>
    /// Builds the difficulty row, the gameplay checkboxes with three camera rows after the minigame
    /// Y-axis one, then the mouse rows and the screen edge turning row.
    /// </summary>
    private void BuildGameplay()
    {
        var table = _data.Get2DA("difficultyopt");
        _rows.Add(new Setting
        {
            Label = GameStrings.Get(GameWords.Difficulty), Kind = UiSettingKind.Choice, Description = Strref(42265), Option = OptionsSchema.DifficultyLevel,
            Text = () => _difficulty is { } picker && table.GetInt(picker.Value, "name") is { } name ? _gui.String(name) : "",
            CanLeft = () => _difficulty?.ShowsLeft == true, CanRight = () => _difficulty?.ShowsRight == true,
            Step = delta =>
            {
                // Options change only when the picker really moved; false tells StepRow to skip
                // the sound and redraw.
                if (_difficulty is not { } picker || !picker.Step(delta))
                {
                    return false;
                }

                Options.Game.Difficulty = picker.Value;
                return true;
            }
        });
        foreach (var (tag, key, description) in OptionsScreenRows.GameplayChecks)
        {
            _rows.Add(Check(Label("optgameplay", tag, key.Key), description, () => Options.Game.Get(key), () => Options.Game.Set(key, !Options.Game.Get(key)), key));
            // The three extra camera rows go directly after this checkbox so they sit with it in
            // the list.
            if (key == OptionsSchema.ReverseMinigameYAxis)
            {
                var reverse = OptionsSchema.ReverseIngameYAxis;
                _rows.Add(new Setting
                {
                    Label = reverse.DisplayLabel,
                    QueryLabel = reverse.Label,
                    Kind = UiSettingKind.Toggle, Description = () => reverse.DisplayDescription, Get = () => Options.Game.ReverseMouseYAxis,
                    Toggle = () => Options.Game.ReverseMouseYAxis = !Options.Game.ReverseMouseYAxis, Option = reverse
                });
                var pad = OptionsSchema.PadInvertCameraY;
                _rows.Add(new Setting
                {
                    Label = pad.DisplayLabel,
                    QueryLabel = pad.Label,
                    Kind = UiSettingKind.Toggle, Description = () => pad.DisplayDescription, Get = () => Options.Pelbenia.PadInvertCameraY,
                    Toggle = () => Options.Pelbenia.PadInvertCameraY = !Options.Pelbenia.PadInvertCameraY, Option = pad
                });
                var noTilt = OptionsSchema.DisableVerticalCamera;
                _rows.Add(new Setting
                {
                    Label = noTilt.DisplayLabel,
                    QueryLabel = noTilt.Label,
                    Kind = UiSettingKind.Toggle, Description = () => noTilt.DisplayDescription, Get = () => Options.Pelbenia.DisableVerticalCamera,
                    Toggle = () => Options.Pelbenia.DisableVerticalCamera = !Options.Pelbenia.DisableVerticalCamera, Option = noTilt
                });
            }
        }

        AddMouseRows();
        _rows.Add(PelbeniaRow(OptionsSchema.ScreenEdgeTurning));
    }

    private void AddMouseRows()
    {
        // Reads and writes the stored mouse sensitivity directly; Data gives every slider a 0 to
        // 100 range.
        _rows.Add(new Setting
        {
            Label = Label("optmouse", "LBL_MOUSESEN", GameStrings.Get(new GameStrRef(48007, 48778, "Mouse Sensitivity"))), Kind = UiSettingKind.Slider, Description = Strref(48013), Option = OptionsSchema.MouseSensitivity,
            Value = () => Options.Game.MouseSensitivity, SetValue = v => Options.Game.MouseSensitivity = v
        });
        _rows.Add(Check(Label("optmouse", "CB_REVBUTTONS", GameStrings.Get(new GameStrRef(48448, 48779, "Reverse Mouse Buttons"))), 48450, () => Options.Game.ReverseMouseButtons,
            () => Options.Game.WriteReverseMouseButtons(!Options.Game.ReverseMouseButtons), OptionsSchema.ReverseMouseButtons));
    }

    /// <summary>
    /// Controller tab: a single scheme row. Keyboard tab: up to three sections from the session's
    /// draft, each under a header; empty sections are skipped, and without a session no rows are
    /// built.
    /// </summary>
    private void BuildControls()
    {
        if (_controlsTab == ControllerTab)
        {
            BuildController();
            return;
        }

        if (_keyMap is not { } session)
        {
            return;
        }

        var sections = KeyboardSections;
        for (var section = 0; section < 3; section++)
        {
            var rows = session.Draft.Page(section);
            if (rows.Count == 0)
            {
                continue;
            }

            _rows.Add(Header(sections[section]));
            foreach (var row in rows)
            {
                _rows.Add(new Setting
                {
                    Label = _gui.String(row.Action.ActionStrRef.GetValueOrDefault()), Kind = UiSettingKind.Key, Description = () => row.Action.DescStrRef is { } desc ? _gui.String(desc) : null,
                    Binding = row
                });
            }
        }
    }

    /// <summary>
    /// Section captions in the same order as the session's pages 0, 1 and 2 read in BuildControls.
    /// </summary>
    private String[] KeyboardSections =>
    [
        Label("optkeymapping", "BTN_Filter_Move", GameStrings.Get(new GameStrRef(49074, 48999, "Movement"))),
        Label("optkeymapping", "BTN_Filter_Game", GameStrings.Get(new GameStrRef(49075, 49000, "Game"))),
        Label("optkeymapping", "BTN_Filter_Mini", GameStrings.Get(new GameStrRef(49076, 49001, "Mini Games")))
    ];

    private static Setting Header(String title) => new() { Label = title, Kind = UiSettingKind.Header };

    /// <summary>
    /// The scheme has two values: a left step always asks for Classic and a right step for
    /// PartyBumpers, so stepping toward the value already set returns false and changes nothing.
    /// </summary>
    private void BuildController()
    {
        var key = OptionsSchema.ControllerScheme;
        _rows.Add(new Setting
        {
            Label = key.DisplayLabel,
            QueryLabel = key.Label,
            Kind = UiSettingKind.Choice, Description = () => key.DisplayDescription, Option = key,
            Text = () => key.DisplayChoice(Options.Pelbenia.GetChoice(key)),
            CanLeft = () => Options.Pelbenia.ControllerScheme != PadScheme.Classic,
            CanRight = () => Options.Pelbenia.ControllerScheme != PadScheme.PartyBumpers,
            Step = delta =>
            {
                var wanted = delta < 0 ? PadScheme.Classic : PadScheme.PartyBumpers;
                if (wanted == Options.Pelbenia.ControllerScheme)
                {
                    return false;
                }

                Options.Pelbenia.ControllerScheme = wanted;
                ConsoleLog.Print($"controller: {wanted}");
                return true;
            }
        });
    }

    /// <summary>
    /// Fills both callout columns for the current scheme and hands them to the diagram; ShowPage
    /// calls it only while the controller tab is shown.
    /// </summary>
    private void ShowControllerDiagram()
    {
        var scheme = Options.Pelbenia.ControllerScheme;

        void Fill(List<UiControllerDiagram.Callout> list, PadButton[] buttons)
        {
            list.Clear();
            foreach (var button in buttons)
            {
                if (CalloutText(scheme, button) is { } text)
                {
                    list.Add(new UiControllerDiagram.Callout(button, text));
                }
            }
        }

        Fill(_leftCallouts, LeftCallouts);
        Fill(_rightCallouts, RightCallouts);
        _diagram.SetCallouts(_leftCallouts, _rightCallouts);
    }

    /// <summary>The callout caption for a pad button under a scheme; null for a button without one.</summary>
    private static String? CalloutText(PadScheme scheme, PadButton button) => button switch
    {
        PadButton.LeftStick => Strings.T("menu.options.pad_move"),
        PadButton.RightStick => Strings.T("menu.options.pad_camera"),
        PadButton.RightStickPress => GameStrings.Get(new GameStrRef(48017, 48898, "Free look")),
        PadButton.Dpad => Strings.T("menu.options.pad_action_bar"),
        _ => PadSchemes.For(scheme, button) switch
        {
            WorldPadAction.Use => GameStrings.Get(new GameStrRef(366, "Use")),
            WorldPadAction.Queue => Strings.T("menu.options.pad_queue_action"),
            WorldPadAction.FlourishOrUnqueue => Strings.T("menu.options.pad_remove_queued_flourish"),
            WorldPadAction.Cancel => Strings.T("menu.options.pad_cancel_disengage"),
            WorldPadAction.PrevTarget => Strings.T("menu.options.pad_previous_target"),
            WorldPadAction.NextTarget => Strings.T("menu.options.pad_next_target"),
            WorldPadAction.ChangeLeader => Strings.T("menu.options.pad_next_party_member"),
            WorldPadAction.PrevLeader => Strings.T("menu.options.pad_previous_party_member"),
            WorldPadAction.Solo => GameStrings.Get(GameWords.SoloMode),
            WorldPadAction.Pause => GameStrings.Get(GameWords.Pause),
            WorldPadAction.Menu => Strings.T("menu.options.pad_menu"),
            _ => null
        }
    };

    /// <summary>
    /// One checkbox per feedback row this game defines, reading and writing stored game options
    /// directly.
    /// </summary>
    private void BuildFeedback()
    {
        foreach (var (key, captions, description) in OptionsScreenRows.FeedbackRows(Game))
        {
            _rows.Add(Check(OptionString(captions), description, () => Options.Game.Get(key), () => Options.Game.Set(key, !Options.Game.Get(key)), key));
        }
    }

    /// <summary>
    /// Checkboxes show the draft's value when a draft exists and the stored value otherwise;
    /// toggling changes only the draft, which LeavePage commits.
    /// </summary>
    private void BuildAutopause()
    {
        foreach (var (tag, key, description) in OptionsScreenRows.AutopauseChecks)
        {
            _rows.Add(Check(Label("optautopause", tag, key.Key), description, () =>_autopause?[key] ?? Options.Autopause.Get(key), () => _autopause?.Toggle(key), key));
        }
    }

    /// <summary>
    /// Graphics rows write stored options at once; only the Advanced opener leads to a drafted
    /// page.
    /// </summary>
    private void BuildGraphics()
    {
        _rows.Add(new Setting
        {
            Label = Label("optgraphics", "LBL_GAMMA", GameStrings.Get(new GameStrRef(42306, "Brightness"))), Kind = UiSettingKind.Slider, Description = Strref(42310), Option = OptionsSchema.Brightness,
            Value = () => Options.Graphics.Brightness, SetValue = v => Options.Graphics.Brightness = v
        });
        // Ignores the step's direction and flips the current state, so left and right both toggle
        // it.
        _rows.Add(new Setting
        {
            Label = Strings.T("menu.options.fullscreen_mode"), Kind = UiSettingKind.Choice,
            Description = () => Strings.T("menu.options.fullscreen_mode_description"),
            Text = () => ResolutionOptionsPanel.IsFullScreen ? ExeWords.Fullscreen : ExeWords.Windowed,
            CanLeft = () => true, CanRight = () => true,
            Step = _ => { ResolutionOptionsPanel.SetFullScreen(Options, !ResolutionOptionsPanel.IsFullScreen); return true; }
        });
        _rows.Add(ChoiceRow(OptionsSchema.FrameRateLimit));
        _rows.Add(Check(Label("optgraphicsadv", "CB_VSYNC", GameStrings.Get(new GameStrRef(47968, 48774, "V-Sync"))), 47969, () => Options.Graphics.VSync, () => Options.Graphics.VSync = !Options.Graphics.VSync, OptionsSchema.VSync));
        // ActionValue shows the live window size; activating the row opens the resolution list
        // box.
        _rows.Add(new Setting
        {
            // greyed while full screen
            Label = Label("optgraphics", "BTN_RESOLUTION", GameStrings.Get(new GameStrRef(47966, 48765, "Screen Resolution"))), Kind = UiSettingKind.Button,
            Description = Strref(47967), Disabled = () => ResolutionOptionsPanel.IsFullScreen,
            ActionValue = () => ExeWords.WindowSize(DisplayServer.WindowGetSize().X, DisplayServer.WindowGetSize().Y),
            Activate = OpenResolutionBox
        });
        _rows.Add(new Setting
        {
            Label = Label("optgraphics", "CB_SHADOWS", GameStrings.Get(GameWords.Shadows)), Kind = UiSettingKind.Choice, Description = () => ShadowsLevels.DisplayDescription,
            Option = OptionsSchema.Shadows,
            Text = () => ShadowsLevels.DisplayName(Options.Graphics.ShadowsLevel),
            CanLeft = () => true, CanRight = () => true,
            Step = delta =>
            {
                var count = ShadowsLevels.Names.Count;
                // Wraps both ways: if Names held 3 levels, a left step from 0 gives (0 - 1 + 3) %
                // 3 = 2 and a right step from 2 gives 0.
                var next = ((Int32)Options.Graphics.ShadowsLevel + Math.Sign(delta) + count) % count;
                Options.Graphics.ShadowsLevel = (ShadowsLevel)next;
                return true;
            }
        });
        var grass = new Setting
        {
            Label = Label("optgraphics", "CB_GRASS", GameStrings.Get(GameWords.Grass)), Kind = UiSettingKind.Choice, Description = () => OptionsSchema.GrassDistance.DisplayDescription,
            Option = OptionsSchema.Grass,
            Text = () => OptionsScreenRows.GrassLevelName(GrassLevel),
            CanLeft = () => true, CanRight = () => true,
            Step = delta =>
            {
                // off / low / high, wrapping
                var level = ((GrassLevel + Math.Sign(delta) + 3) % 3);
                // Level 0 turns grass off and leaves the distance flag as it was; 1 and 2 turn it
                // on with low or high distance. A left step from 0 gives (0 - 1 + 3) % 3 = 2,
                // setting both flags true.
                Options.Graphics.Grass = level > 0;
                if (level > 0)
                {
                    Options.Pelbenia.GrassDistanceHigh = level == 2;
                }

                return true;
            }
        };
        _rows.Add(grass);
        _rows.Add(ForceSpeedRow());
        _rows.Add(ChoiceRow(OptionsSchema.Ssao));
        _rows.Add(ChoiceRow(OptionsSchema.AdditionalLighting));
        _rows.Add(ChoiceRow(OptionsSchema.Water));
        _rows.Add(ChoiceRow(OptionsSchema.Weather));
        _rows.Add(ChoiceRow(OptionsSchema.FireEffects));
        _rows.Add(ChoiceRow(OptionsSchema.Haze));
        // The opener's description lists the advanced page's row captions rather than a fixed
        // string.
        var advanced = Opener("optgraphics", "BTN_ADVANCED", GameStrings.Get(new GameStrRef(48580, 48768, "Advanced Options")), Page.GraphicsAdvanced, 49070);
        advanced.Description = () => PageSummary(Page.GraphicsAdvanced);
        _rows.Add(advanced);
    }

    private Setting ForceSpeedRow()
    {
        return ChoiceRow(OptionsSchema.ForceSpeed);
    }

    /// <summary>A choice key's row: captions and description off the key, each step wrapping around.</summary>
    private Setting ChoiceRow(OptionKey key) => new()
    {
        Label = key.DisplayLabel, QueryLabel = key.Label, Kind = UiSettingKind.Choice, Description = () => key.DisplayDescription, Option = key,
        Text = () => key.DisplayChoice(Options.Pelbenia.GetChoice(key)),
        CanLeft = () => true, CanRight = () => true,
        Step = delta =>
        {
            Options.Pelbenia.StepChoice(key, delta);
            return true;
        }
    };

    /// <summary>
    /// 0 when grass is off whatever the distance flag holds; otherwise 1 for low distance and 2 for
    /// high.
    /// </summary>
    private Int32 GrassLevel => Options.Graphics.Grass ? (Options.Pelbenia.GrassDistanceHigh ? 2 : 1) : 0;

    /// <summary>
    /// Works only in windowed mode with a host. Lists the window sizes without the full-screen
    /// entry, reuses one list box across openings, preselects the current size and, on a pick,
    /// applies it and redraws.
    /// </summary>
    private void OpenResolutionBox()
    {
        if (_host is null || ResolutionOptionsPanel.IsFullScreen)
        {
            return;
        }

        var sizes = ResolutionOptionsPanel.Rows().Where(r => !r.FullScreenToggle).ToList();
        _resolutionBox ??= new UiChoiceListBox(_gui, "resolution", "ChoiceListBox");
        _resolutionBox.Open(_host.Root, _host.Glyphs, Label("optgraphics", "BTN_RESOLUTION", GameStrings.Get(new GameStrRef(47966, 48765, "Screen Resolution"))),
            sizes.Select(r => r.Text(false)).ToList(), ResolutionOptionsPanel.CurrentRow(sizes), index =>
            {
                ResolutionOptionsPanel.ApplyRow(Options, sizes[index]);
                ShowPage();
            });
    }

    /// <summary>
    /// Every row here edits _graphicsDraft, never stored options; the values reach options only
    /// through ApplyPage on OK. Without a draft the rows show empty or off and refuse to step.
    /// </summary>
    private void BuildGraphicsAdvanced()
    {
        var table = _data.Get2DA("texpacks");
        _rows.Add(new Setting
        {
            Label = Label("optgraphicsadv", "BTN_TEXQUAL", GameStrings.Get(new GameStrRef(47964, 48769, "Texture Quality"))), Kind = UiSettingKind.Choice, Description = Strref(47965),
            Option = OptionsSchema.TextureQuality,
            Text = () => _graphicsDraft is { } draft && table.GetInt(draft.TextureQuality, "strrefname") is { } name and > 0 ? _gui.String(name) : "",
            CanLeft = () => _graphicsDraft is { } d && TextureQualityPicker.CanStepLeft(d.TextureQuality),
            CanRight = () => _graphicsDraft is { } d && TextureQualityPicker.CanStepRight(d.TextureQuality),
            Step = delta =>
            {
                if (_graphicsDraft is not { } draft)
                {
                    return false;
                }

                var next = TextureQualityPicker.Step(draft.TextureQuality, delta);
                if (next == draft.TextureQuality)
                {
                    return false;
                }

                draft.TextureQuality = next;
                return true;
            }
        });
        _rows.Add(new Setting
        {
            Label = Label("optgraphicsadv", "BTN_ANTIALIAS", GameStrings.Get(new GameStrRef(47970, 48770, "Anti-Aliasing"))), Kind = UiSettingKind.Choice, Description = Strref(47971),
            Option = OptionsSchema.AntiAliasing,
            Text = () => _graphicsDraft is { } draft && AntiAliasingPicker.StrRef(draft.AntiAliasing) is { } name ? OptionString(name) : "",
            CanLeft = () => _graphicsDraft is { } d && AntiAliasingPicker.Previous(d.AntiAliasing) is not null,
            CanRight = () => _graphicsDraft is { } d && AntiAliasingPicker.Next(d.AntiAliasing) is not null,
            Step = delta =>
            {
                if (_graphicsDraft is not { } draft)
                {
                    return false;
                }

                var next = delta < 0 ? AntiAliasingPicker.Previous(draft.AntiAliasing) : AntiAliasingPicker.Next(draft.AntiAliasing);
                if (next is not { } value)
                {
                    return false;
                }

                draft.AntiAliasing = value;
                return true;
            }
        });
        var anisotropyText = "";
        _rows.Add(new Setting
        {
            Label = Label("optgraphicsadv", "BTN_ANISOTROPY", GameStrings.Get(new GameStrRef(47960, 48771, "Anisotropy"))), Kind = UiSettingKind.Choice, Description = Strref(47961),
            Option = OptionsSchema.Anisotropy,
            Text = () => _graphicsDraft is { } draft && AnisotropyPicker.StrRef(draft.Anisotropy) is { } name ? OptionString(name) : anisotropyText,
            CanLeft = () => _graphicsDraft is { } d && AnisotropyPicker.CanStepLeft(d.Anisotropy),
            CanRight = () => _graphicsDraft is { } d && AnisotropyPicker.CanStepRight(d.Anisotropy, 16),
            Step = delta =>
            {
                // Uses the same bounds as CanLeft and CanRight, with 16 as the right-hand limit;
                // false skips the sound and redraw.
                if (_graphicsDraft is not { } draft || (delta < 0 ? !AnisotropyPicker.CanStepLeft(draft.Anisotropy) : !AnisotropyPicker.CanStepRight(draft.Anisotropy, 16)))
                {
                    return false;
                }

                draft.Anisotropy = delta < 0 ? AnisotropyPicker.Left(draft.Anisotropy) : AnisotropyPicker.Right(draft.Anisotropy, 16);
                return true;
            }
        });
        _rows.Add(new Setting
        {
            Label = OptionsSchema.Smaa.DisplayLabel, QueryLabel = OptionsSchema.Smaa.Label, Kind = UiSettingKind.Toggle,
            Description = () => OptionsHubs.PelbeniaSwitchDescription(OptionsSchema.Smaa),
            Option = OptionsSchema.Smaa,
            Get = () => _graphicsDraft?.Smaa == true,
            Toggle = () =>
            {
                if (_graphicsDraft is { } draft)
                {
                    draft.Smaa = !draft.Smaa;
                }
            }
        });
        _rows.Add(Check(Label("optgraphicsadv", "CB_FRAMEBUFF", GameStrings.Get(new GameStrRef(47956, 48772, "Frame Buffer Effects"))), 47957,
            () => _graphicsDraft?.FrameBuffer == true,
            () =>
            {
                if (_graphicsDraft is { } draft)
                {
                    draft.FrameBuffer = !draft.FrameBuffer;
                }
            }, OptionsSchema.FrameBuffer));
    }

    /// <summary>
    /// The option key is chosen by slider tag for the renderer check and Describe's file lookup;
    /// any tag besides the three named maps to movie volume.
    /// </summary>
    private void BuildSound()
    {
        foreach (var (tag, captions, description) in OptionsScreenRows.SoundSliders)
        {
            _rows.Add(new Setting
            {
                Label = Label("optsound", captions, tag), Kind = UiSettingKind.Slider, Description = Strref(description),
                Option = tag switch
                {
                    "SLI_MUSIC" => OptionsSchema.MusicVolume, "SLI_VO" => OptionsSchema.VoiceoverVolume,
                    "SLI_FX" => OptionsSchema.SoundEffectsVolume, _ => OptionsSchema.MovieVolume
                },
                Value = () => OptionsScreenRows.SoundVolume(Options.Sound, tag), SetValue = v => OptionsScreenRows.SetSoundVolume(Options.Sound, tag, v)
            });
        }
    }

    // one row per option group, then Credits
    private void BuildPelbenia()
    {
        var groups = PelbeniaGroups;
        for (var i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            // OpensGroup records the group's index so ActivateRow opens the right group and
            // BackOut can refocus this row later.
            _rows.Add(new Setting
            {
                Label = group.DisplayLabel,
                QueryLabel = group.Label,
                Kind = UiSettingKind.Action, Opens = Page.PelbeniaGroup, OpensGroup = i,
                Description = () => PelbeniaOptionGroups.Description(group)
            });
        }

        _rows.Add(new Setting
        {
            Label = PelbeniaCreditsText.ButtonText, Kind = UiSettingKind.Action, Opens = Page.Credits,
            Description = () => PelbeniaCreditsText.Description
        });
    }

    // the group's keys in order, a header per titled section
    private void BuildPelbeniaGroup()
    {
        var groups = PelbeniaGroups;
        // An out-of-range group index leaves the page without rows.
        if (_pelbeniaGroup < 0 || _pelbeniaGroup >= groups.Count)
        {
            return;
        }

        foreach (var section in groups[_pelbeniaGroup].Sections)
        {
            // Sections without a display title add their keys with no header.
            if (section.DisplayTitle is { } caption)
            {
                _rows.Add(Header(caption));
            }

            foreach (var key in section.Keys)
            {
                _rows.Add(PelbeniaRow(key));
            }
        }
    }

    /// <summary>
    /// Keys with a choice list get a wrapping choice row and the rest a toggle; both write stored
    /// options at once. QueryLabel falls back to the raw key name.
    /// </summary>
    private Setting PelbeniaRow(OptionKey key)
    {
        var description = () => OptionsHubs.PelbeniaSwitchDescription(key);
        if (key.Choices is not null)
        {
            return new Setting
            {
                Label = key.DisplayLabel, QueryLabel = key.Label ?? key.Key, Kind = UiSettingKind.Choice, Description = description, Option = key,
                Text = () => key.DisplayChoice(Options.Pelbenia.GetChoice(key)),
                CanLeft = () => true, CanRight = () => true,
                Step = delta =>
                {
                    Options.Pelbenia.StepChoice(key, delta);
                    return true;
                }
            };
        }

        return new Setting
        {
            Label = key.DisplayLabel, QueryLabel = key.Label ?? key.Key, Kind = UiSettingKind.Toggle, Description = description, Option = key,
            Get = () => Options.Pelbenia.Get(key), Toggle = () => Options.Pelbenia.Set(key, !Options.Pelbenia.Get(key))
        };
    }

    /// <summary>
    /// Redraws everything from current state after each change. On Graphics the shadow rule is
    /// enforced first, so the shown values already reflect it.
    /// </summary>
    private void ShowPage()
    {
        if (_page == Page.Graphics)
        {
            Options.Graphics.EnforceShadowRule();
        }

        // Row data is rebuilt from the delegates on every call, so values track the live options
        // and drafts.
        _rowData.Clear();
        foreach (var row in _rows)
        {
            _rowData.Add(Data(row));
        }

        var controls = _page == Page.Controls;
        _pages.Visible = controls;
        if (controls)
        {
            // The segments are set once; later calls only change the current tab.
            if (_pages.Count != 2)
            {
                _pages.SetSegments(ControlsTabs);
            }

            _pages.Current = _controlsTab;
        }

        // The list starts lower on Controls to clear the tab switch; on the controller tab it
        // moves to x 599 (960 - 361) with the same 782 width, elsewhere it spans 360 to 1142.
        _settings.OffsetTop = controls ? 88 : 16;
        var left = controls && _controlsTab == ControllerTab ? 960 - 361 : SettingsLeft;
        _settings.OffsetLeft = left;
        _settings.OffsetRight = left + 782;
        _settings.SetRows(_rowData);
        // key rows carry their description as a tooltip
        for (var i = 0; i < _rows.Count; i++)
        {
            UiTooltip.Set(_settings.Row(i), _rows[i].Binding is not null ? _rows[i].Description : null, false, false);
        }

        // A focused page button takes focus away from the list.
        _settings.FocusedIndex = _area == Area.Rows && _button < 0 ? _row : -1;
        var atHub = _area == Area.Hub;
        for (var i = 0; i < _hubButtons.Length; i++)
        {
            _hubButtons[i].Visible = atHub;
        }

        // captureOnly is the controller tab, where the diagram replaces the description panel; on
        // Credits the credits page replaces both the list and the description.
        var captureOnly = !atHub && controls && _controlsTab == ControllerTab;
        var credits = !atHub && _page == Page.Credits;
        _categories.Visible = !atHub;
        _description.Visible = !atHub && !captureOnly && !credits;
        _diagram.Visible = captureOnly;
        _credits.Visible = credits;
        if (captureOnly)
        {
            ShowControllerDiagram();
        }

        _categories.FocusedIndex = _area == Area.Categories ? _category : -1;
        _categories.SelectedIndex = atHub || _area == Area.Categories ? -1 : _category;
        _settings.Visible = !atHub && !credits;
        _pages.Visible = controls && !atHub;
        // Back appears only on sub-pages without OK, Cancel and OK only on advanced graphics,
        // Default on every page except Credits.
        _back.Visible = !atHub && Parent(_page) is not null && !HasOk(_page);
        _back.Label = GameStrings.Get(GameWords.Back);
        _default.Visible = !atHub && HasDefault(_page);
        _cancel.Visible = _ok.Visible = !atHub && HasOk(_page);
        _default.Label = Label(GuiOf(_page), _page == Page.Controls ? "BTN_Default" : "BTN_DEFAULT", GameStrings.Get(GameWords.Default));
        _cancel.Label = _gui.String(CancelStrRef);
        _ok.Label = UnappliedChanges.ApplyText;
        // Visible buttons are packed left to right from SettingsLeft on a 220 pixel pitch: on
        // Advanced graphics Default sits at 360, Cancel at 580 and OK at 800. Hidden buttons keep
        // their old offsets but still get their focus flag updated.
        var x = SettingsLeft;
        for (var i = 0; i < _pageButtons.Count; i++)
        {
            var button = _pageButtons[i];
            button.Focused = _area == Area.Rows && _button == i;
            if (!button.Visible)
            {
                continue;
            }

            button.OffsetLeft = x;
            button.OffsetRight = x + ButtonWidth;
            x += 220;
        }

        _host?.SetHeader("");
        ShowPrompts();
    }

    /// <summary>
    /// Converts a setting to list data by kind; missing delegates give off, 0, empty text or no
    /// arrow. Sliders run 0 to 100. Key rows grey locked bindings, colour changed ones and flag the
    /// binding being captured; Action and Button rows show ActionValue.
    /// </summary>
    private UiSettingRowData Data(Setting s) => s.Kind switch
    {
        UiSettingKind.Toggle => new(s.Label, s.Kind) { On = s.Get?.Invoke() ?? false, Disabled = s.Disabled?.Invoke() ?? false },
        UiSettingKind.Slider => new(s.Label, s.Kind) { Value = s.Value?.Invoke() ?? 0, Max = 100 },
        UiSettingKind.Choice => new(s.Label, s.Kind) { ValueText = s.Text?.Invoke() ?? "", CanLeft = s.CanLeft?.Invoke() ?? false, CanRight = s.CanRight?.Invoke() ?? false, Disabled = s.Disabled?.Invoke() ?? false },
        UiSettingKind.Key when s.Binding is { } binding => new(s.Label, s.Kind)
        {
            ValueText = KeyName(binding.Key), Disabled = binding.Locked,
            ValueRole = binding.Changed && !binding.Locked ? UiColorRole.Accent : UiColorRole.TitleText,
            Capturing = _keyMap?.Capturing == binding
        },
        UiSettingKind.Header => new(s.Label, s.Kind),
        _ => new(s.Label, s.Kind) { ValueText = s.ActionValue?.Invoke() ?? "", Disabled = s.Disabled?.Invoke() ?? false }
    };

    private static String[] ControlsTabs => [Strings.T("menu.options.tab_keyboard"), Strings.T("menu.options.tab_controller")];

    /// <summary>The binding's current name: the "none" caption for an unbound key, else the key's name.</summary>
    private String KeyName(Int32 id)
    {
        // An id of 0 or less, or one the bindable table lacks, counts as unbound; otherwise the
        // engine key name is preferred, then the talk-table name, then the none caption.
        var none = OptionString(48144);
        if (id <= 0 || _bindable?.Get(id) is null)
        {
            return none;
        }

        return _godotKeys?.Name(id, _bindable) ?? KeyMap.TalkTableName(_data, _bindable, id) ?? none;
    }

    /// <summary>
    /// Prompts follow focus: select and close on the hub or a hub-less category list, select and
    /// back on a category list under a hub, only cancel while capturing a key, only back on
    /// Credits, otherwise select plus cancel on OK pages or back elsewhere.
    /// </summary>
    private void ShowPrompts()
    {
        _prompts.Clear();
        if (_area == Area.Hub || (_area == Area.Categories && !HasHub))
        {
            _prompts.Add(new Prompt(_gui.String(SelectStrRef), PadButton.South, Key: "RETURN", Mouse: MouseInput.Left));
            _prompts.Add(new Prompt(_gui.String(CloseStrRef), PadButton.Start, "GUI"));
        }
        else if (_area == Area.Categories)
        {
            _prompts.Add(new Prompt(_gui.String(SelectStrRef), PadButton.South, Key: "RETURN", Mouse: MouseInput.Left));
            _prompts.Add(new Prompt(GameStrings.Get(GameWords.Back), PadButton.East, "GUI"));
        }
        else if (_keyMap?.IsCapturing == true)
        {
            _prompts.Add(new Prompt(_gui.String(CancelStrRef), null, Key: "ESCAPE"));
        }
        else if (_page == Page.Credits)
        {
            _prompts.Add(new Prompt(GameStrings.Get(GameWords.Back), PadButton.East, "GUI"));
        }
        else
        {
            _prompts.Add(new Prompt(_gui.String(SelectStrRef), PadButton.South, Key: "RETURN", Mouse: MouseInput.Left));
            _prompts.Add(new Prompt(HasOk(_page) ? _gui.String(CancelStrRef) : GameStrings.Get(GameWords.Back), PadButton.East, "GUI"));
        }

        _host?.SetPrompts(_prompts);
    }

    private void Describe(String text, String title)
    {
        _description.Title = title;
        _description.Text = text;
    }

    private void DescribeRow()
    {
        // Without a focused row nothing changes, so the previous description stays up.
        if (_row < 0 || _row >= _rows.Count)
        {
            return;
        }

        Describe(RowDescription(_row), _rows[_row].Label);
    }

    private String RowDescription(Int32 row) => _rows[row].Description?.Invoke() ?? "";

    private void ShowCategoryDescription() => Describe(CategoryDescription(_category), CategoryLabel(_category));

    /// <summary>
    /// Moves focus to a row or area and clears button focus. Redraw, description and the optional
    /// hover sound happen only when something changed, so focusing the same row again with no
    /// button focused is silent.
    /// </summary>
    private void Focus(Area area, Int32 row, Boolean sound = false)
    {
        var changed = area != _area || row != _row || _button >= 0;
        (_area, _row, _button) = (area, row, -1);
        if (changed && sound)
        {
            GuiControlNode.PlaySound(GuiSound.ButtonHover);
        }

        if (changed)
        {
            ShowPage();
            DescribeRow();
        }
    }

    /// <summary>
    /// Focusing a button clears row focus; focusing the same button again does nothing.
    /// </summary>
    private void FocusButton(Int32 index)
    {
        if (index == _button)
        {
            return;
        }

        (_button, _row) = (index, -1);
        GuiControlNode.PlaySound(GuiSound.ButtonHover);
        ShowPage();
    }

    /// <summary>
    /// Scans for a visible button from the next index in step's direction, without wrapping; -1
    /// when none. NextButton(-1, 1) finds the first visible one.
    /// </summary>
    private Int32 NextButton(Int32 from, Int32 step)
    {
        for (var i = from + step; i >= 0 && i < _pageButtons.Count; i += step)
        {
            if (_pageButtons[i].Visible)
            {
                return i;
            }
        }

        return -1;
    }

    private void OnCategoryPressed(Int32 index)
    {
        GuiControlNode.PlaySound(GuiSound.ButtonSelected);
        SelectCategory(index, enter: false);
    }

    private void OnPagePressed(Int32 segment)
    {
        // Only the Controls page has segments, and pressing the current tab does nothing.
        if (_page != Page.Controls || segment == _controlsTab)
        {
            return;
        }

        GuiControlNode.PlaySound(GuiSound.ButtonSelected);
        ShowControlsTab(segment);
    }

    /// <summary>
    /// Any key capture is ended first. The tab wraps: -1 becomes ((-1 % 2) + 2) % 2 = 1 and 2
    /// becomes 0. Rows are rebuilt and, when rows have focus, the first selectable one is focused.
    /// </summary>
    private void ShowControlsTab(Int32 tab)
    {
        if (_page != Page.Controls)
        {
            return;
        }

        _keyMap?.EndCapture();
        _controlsTab = ((tab % ControlsTabs.Length) + ControlsTabs.Length) % ControlsTabs.Length;
        BuildRows();
        _row = _area == Area.Rows ? Selectable(0) : -1;
        _button = -1;
        _settings.ScrollToTop();
        ShowPage();
        DescribeRow();
    }

    private Boolean Capturing => _keyMap?.IsCapturing == true;

    /// <summary>
    /// Hover only updates the description and plays a sound without moving focus; it is ignored
    /// during key capture and over headers.
    /// </summary>
    private void OnRowHovered(Int32 row)
    {
        if (Capturing || row < 0 || row >= _rows.Count || IsHeader(row))
        {
            return;
        }

        GuiControlNode.PlaySound(GuiSound.ButtonHover);
        Describe(RowDescription(row), _rows[row].Label);
    }

    private void OnRowPressed(Int32 row)
    {
        if (Capturing || IsHeader(row))
        {
            return;
        }

        Focus(Area.Rows, row);
        ActivateRow(row);
    }

    /// <summary>
    /// Disabled rows do nothing. Toggles run Activate when set, else their toggle; choices step
    /// forward, except the controller scheme, which steps toward its other value; buttons run
    /// Activate; action rows open their page at the first selectable row, setting the group first
    /// for Pelbenia group rows; key rows start capturing.
    /// </summary>
    private void ActivateRow(Int32 row)
    {
        if (row < 0 || row >= _rows.Count)
        {
            return;
        }

        var setting = _rows[row];
        if (setting.Disabled?.Invoke() == true)
        {
            return;
        }

        switch (setting.Kind)
        {
            case UiSettingKind.Toggle:
                if (setting.Activate is not null)
                {
                    GuiControlNode.PlaySound(GuiSound.ButtonSelected);
                    setting.Activate();
                    return;
                }

                if (setting.Toggle is null)
                {
                    break;
                }

                GuiControlNode.PlaySound(GuiSound.Checkbox);
                setting.Toggle();
                ShowPage();
                break;
            case UiSettingKind.Choice:
                // the controller scheme toggles between its two values; other choices step forward
                if (setting.Option == OptionsSchema.ControllerScheme)
                {
                    StepRow(row, Options.Pelbenia.ControllerScheme == PadScheme.Classic ? 1 : -1);
                }
                else
                {
                    StepRow(row, 1);
                }
                break;
            case UiSettingKind.Button:
                if (setting.Activate is { } opener && setting.Disabled?.Invoke() != true)
                {
                    GuiControlNode.PlaySound(GuiSound.ButtonSelected);
                    opener();
                }

                break;
            case UiSettingKind.Action when setting.Opens is { } page:
                GuiControlNode.PlaySound(GuiSound.ButtonSelected);
                _area = Area.Rows;
                if (page == Page.PelbeniaGroup)
                {
                    _pelbeniaGroup = setting.OpensGroup;
                }

                OpenPage(page, 0);
                break;
            case UiSettingKind.Key when setting.Binding is { } key && _keyMap is { } session:
                // The session keeps a current page of rows; it is switched to the binding's page
                // so the index below is found in that page's list.
                if (session.Page != key.Action.Page)
                {
                    session.ShowPage(key.Action.Page);
                }

                // Rows are matched by reference, not by value.
                var index = IndexOf(session.PageRows, key);
                if (!session.StartCapture(index))
                {
                    return; // locked
                }

                GuiControlNode.PlaySound(GuiSound.ButtonSelected);
                ConsoleLog.Print($"keymap: capturing {key.Action.Name} ({key.Action.IniKey})");
                ShowPage();
                break;
        }
    }

    private static Int32 IndexOf(IReadOnlyList<KeyMappingRow> rows, KeyMappingRow row)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (ReferenceEquals(rows[i], row))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Choice rows redraw only when Step reports a change. Sliders move through SliderRules.Step
    /// with a maximum of 100 and write only a changed value. A toggle turns on for a positive step
    /// and off for a negative one: on with step -1 gives true != false, so it toggles; on with step
    /// 1 gives true != true, so nothing happens.
    /// </summary>
    private void StepRow(Int32 row, Int32 step)
    {
        if (row < 0 || row >= _rows.Count || _rows[row] is not { } setting || setting.Disabled?.Invoke() == true)
        {
            return;
        }

        switch (setting.Kind)
        {
            case UiSettingKind.Choice when setting.Step?.Invoke(step) == true:
                GuiControlNode.PlaySound(GuiSound.ButtonHover);
                ShowPage();
                break;
            case UiSettingKind.Slider when setting.Value is { } read && setting.SetValue is { } write:
                var value = SliderRules.Step(read(), step, 100);
                if (value != read())
                {
                    write(value);
                    GuiControlNode.PlaySound(GuiSound.ButtonHover);
                    ShowPage();
                }

                break;
            case UiSettingKind.Toggle when setting.Toggle is { } toggle && setting.Get is { } read && read() != step > 0:
                GuiControlNode.PlaySound(GuiSound.Checkbox);
                toggle();
                ShowPage();
                break;
        }
    }

    /// <summary>
    /// The sound is held back while dragging, so it plays once when the drag ends.
    /// </summary>
    private void SetSlider(Int32 row, Int32 value, Boolean dragging)
    {
        if (row < 0 || row >= _rows.Count || _rows[row].SetValue is not { } write)
        {
            return;
        }

        write(value);
        if (!dragging)
        {
            GuiControlNode.PlaySound(GuiSound.ButtonHover);
        }

        ShowPage();
    }

    /// <summary>
    /// Works only with rows focused. Draft pages reset their draft, which still waits for the page
    /// to be left or confirmed. Gameplay also resets mouse options and syncs the difficulty picker;
    /// Graphics then forces medium shadows and V-Sync off; Controls resets key bindings on the
    /// keyboard tab or the scheme to Classic on the controller tab.
    /// </summary>
    private void PressDefault()
    {
        if (_area != Area.Rows || !HasDefault(_page))
        {
            return;
        }

        GuiControlNode.PlaySound(GuiSound.ButtonSelected);
        switch (_page)
        {
            case Page.Gameplay:
                Options.Game.SetGameplayDefaults();
                Options.Game.SetMouseDefaults();
                _difficulty?.Set(Options.Game.Difficulty);
                break;
            case Page.Feedback:
                Options.Game.SetFeedbackDefaults(Game);
                break;
            case Page.Autopause:
                _autopause?.Default();
                break;
            case Page.Graphics:
                Options.Graphics.SetGraphicsDefaults();
                Options.Graphics.ShadowsLevel = ShadowsLevel.Medium;
                Options.Graphics.VSync = false;
                break;
            case Page.GraphicsAdvanced:
                _graphicsDraft?.Default();
                break;
            case Page.Sound:
                Options.Sound.SetDefaults();
                break;
            case Page.Pelbenia:
                Options.Pelbenia.SetDefaults();
                break;
            case Page.PelbeniaGroup when _pelbeniaGroup >= 0 && _pelbeniaGroup < PelbeniaGroups.Count:
                Options.Pelbenia.SetDefaults(PelbeniaGroups[_pelbeniaGroup]);
                break;
            case Page.Controls when _controlsTab == KeyboardTab:
                if (_keyMap is { } session)
                {
                    session.Default();
                    ConsoleLog.Print($"keymap: default, {session.Draft.Rows.Count(r => r.Changed)} rows changed");
                }

                break;
            case Page.Controls when _controlsTab == ControllerTab:
                Options.Pelbenia.ControllerScheme = PadScheme.Classic;
                ConsoleLog.Print("controller: default, Scheme 1");
                break;
        }

        ShowPage();
    }

    private void PressCancel()
    {
        // Leaves the OK page without asking; LeavePage with commit false drops the draft.
        if (_area == Area.Rows && HasOk(_page))
        {
            BackOut(ask: false);
        }
    }

    // applies and closes
    private void PressOk()
    {
        // BackOut with commit skips the prompt and makes LeavePage apply the draft.
        if (_area != Area.Rows || !HasOk(_page))
        {
            return;
        }

        BackOut(commit: true);
    }

    /// <summary>
    /// While capturing, every key is consumed: repeats are dropped, a key with no id keeps capture
    /// running, and a bound or cancelled result logs and redraws. Otherwise Space and Enter accept
    /// on first press, arrows move or step including repeats, and the GUI action backs out from
    /// rows or from a category list under a hub. Anything else returns false.
    /// </summary>
    public Boolean HandleKey(InputEventKey key, Func<String, Boolean> isAction)
    {
        if (_keyMap is { IsCapturing: true } session && _godotKeys is { } keys)
        {
            if (key.Echo)
            {
                return true;
            }

            var binding = session.Capturing!;
            var result = keys.IdOf(key) is { } id ? session.Press(id) : CaptureResult.Ignored;
            if (result == CaptureResult.Ignored)
            {
                return true; // a key with no id: still capturing
            }

            ConsoleLog.Print(result == CaptureResult.Cancelled ? "keymap: capture cancelled"
                : $"keymap: {binding.Action.Name} → {KeyName(binding.Key)} (id {binding.Key}{(binding.Changed ? ", changed" : "")})");
            GuiControlNode.PlaySound(GuiSound.ButtonSelected);
            ShowPage();
            return true;
        }

        // A repeated Enter skips Accept and falls to the GUI check below, where Echo stops it, so
        // it returns false.
        if (key.Keycode is Key.Space or Key.Enter or Key.KpEnter)
        {
            if (!key.Echo)
            {
                Accept();
                return true;
            }
        }
        else if (key.Keycode is Key.Up or Key.Down)
        {
            Move(key.Keycode == Key.Up ? -1 : 1);
            return true;
        }
        else if (key.Keycode is Key.Left or Key.Right)
        {
            Sideways(key.Keycode == Key.Left ? -1 : 1);
            return true;
        }

        if (!key.Echo && isAction("GUI") && (_area == Area.Rows || (_area == Area.Categories && HasHub)))
        {
            BackOut();
            return true;
        }

        return false;
    }

    /// <summary>
    /// All navigation is swallowed during key capture. Back stays unhandled on a hub-less category
    /// list so the host can close the screen. Secondary is Default and Tertiary is OK; the
    /// member-switch commands flip the Controls tabs.
    /// </summary>
    public Boolean HandleNav(UiNavCommand command)
    {
        if (_keyMap?.IsCapturing == true)
        {
            return true;
        }

        switch (command)
        {
            case UiNavCommand.Up:
            case UiNavCommand.Down:
                Move(command == UiNavCommand.Up ? -1 : 1);
                return true;
            case UiNavCommand.Left:
            case UiNavCommand.Right:
                Sideways(command == UiNavCommand.Left ? -1 : 1);
                return true;
            case UiNavCommand.Accept:
                Accept();
                return true;
            case UiNavCommand.Back when _area == Area.Rows || (_area == Area.Categories && HasHub):
                BackOut();
                return true;
            case UiNavCommand.Back:
                return false;
            case UiNavCommand.Secondary:
                PressDefault();
                return true;
            case UiNavCommand.Tertiary:
                PressOk();
                return true;
            case UiNavCommand.PrevMember:
            case UiNavCommand.NextMember:
                if (_page == Page.Controls && _area != Area.Hub)
                {
                    GuiControlNode.PlaySound(GuiSound.ButtonHover);
                    ShowControlsTab(_controlsTab + (command == UiNavCommand.NextMember ? 1 : -1));
                }

                return true;
        }

        return false;
    }

    /// <summary>
    /// Hub moves its column; the category list wraps and selects without entering, so -1 from
    /// category 0 gives 6; Credits scrolls 60 pixels per step. From a page button, up goes to the
    /// last selectable row and down to the first. Within rows headers are skipped; past the end
    /// focus goes to the first visible button, or back to the top if none; before the start it
    /// wraps to the last selectable row.
    /// </summary>
    private void Move(Int32 step)
    {
        if (_area == Area.Hub)
        {
            _hub.Move(step);
            return;
        }

        if (_area == Area.Categories)
        {
            var next = ((_category + step) % Categories.Length + Categories.Length) % Categories.Length;
            if (next == _category)
            {
                return;
            }

            GuiControlNode.PlaySound(GuiSound.ButtonHover);
            SelectCategory(next, enter: false);
            return;
        }

        if (_page == Page.Credits && _button < 0)
        {
            _credits.ScrollBy(step * 60);
            return;
        }

        if (_button >= 0)
        {
            if (_rows.Count > 0)
            {
                Focus(Area.Rows, step < 0 ? Selectable(_rows.Count - 1, -1) : Selectable(0), sound: true);
            }

            return;
        }

        if (_rows.Count == 0)
        {
            return;
        }

        var row = _row + step;
        while (IsHeader(row))
        {
            row += step;
        }

        if (row >= _rows.Count)
        {
            var next = NextButton(-1, 1);
            if (next >= 0)
            {
                FocusButton(next);
            }
            else
            {
                Focus(Area.Rows, Selectable(0), sound: true);
            }
        }
        else
        {
            Focus(Area.Rows, row < 0 ? Selectable(_rows.Count - 1, -1) : row, sound: true);
        }
    }

    /// <summary>
    /// Right on the hub's Options entry presses it and right on the category list enters the rows;
    /// left does nothing there. Among page buttons it moves without wrapping; on a row it steps the
    /// value.
    /// </summary>
    private void Sideways(Int32 step)
    {
        if (_area == Area.Hub)
        {
            if (step > 0 && _hub.Focus >= 0 && HubEntries[_hub.Focus] == HubEntry.Options)
            {
                _hub.Press(_hub.Focus);
            }

            return;
        }

        if (_area == Area.Categories)
        {
            if (step > 0)
            {
                Enter();
            }

            return;
        }

        if (_button >= 0)
        {
            var next = NextButton(_button, step);
            if (next >= 0)
            {
                FocusButton(next);
            }

            return;
        }

        if (_row >= 0)
        {
            StepRow(_row, step);
        }
    }

    private void Enter()
    {
        GuiControlNode.PlaySound(GuiSound.ButtonSelected);
        SelectCategory(_category, enter: true);
    }

    /// <summary>
    /// The hub activates its focused entry, the category list enters the rows, a focused page
    /// button is pressed, and otherwise the focused row is activated, which does nothing when no
    /// row is focused.
    /// </summary>
    private void Accept()
    {
        if (_area == Area.Hub)
        {
            _hub.Activate();
            return;
        }

        if (_area == Area.Categories)
        {
            Enter();
            return;
        }

        if (_button >= 0)
        {
            _pageButtons[_button].Press();
        }
        else
        {
            ActivateRow(_row);
        }
    }

    /// <summary>
    /// Builds a one-line snapshot of the screen: page, area, focused row caption and value, that
    /// row's value in the options file, binding, category, group label, resolution box, hub entry,
    /// page button, controls tab, scheme with its pad mapping, credits scroll, and the header and
    /// description text. Choice values are rendered in English.
    /// </summary>
    public String Describe()
    {
        var setting = _row is >= 0 and var i && i < _rows.Count && i < _rowData.Count ? _rows[i] : null;
        var row = setting?.QueryLabel ?? setting?.Label ?? "-";
        var value = setting is null ? "-"
            : setting.Kind == UiSettingKind.Choice && setting.Text is { } text
                ? Strings.InEnglish(text) + (_rowData[_row].Disabled ? " (greyed)" : "")
                : ValueText(_rowData[_row]);
        var capture = _keyMap?.Capturing;
        // the row's current value as stored in the options file
        var file = "-";
        if (_row >= 0 && _row < _rows.Count && _rows[_row].Option is { } option)
        {
            var path = Options.Path;
            // The options file is read from disk on each call; a missing key shows as (absent) and
            // a missing file leaves -.
            if (path is not null && File.Exists(path))
            {
                file = IniFile.Load(path).Get(option.Section, option.Key) ?? "(absent)";
            }
        }

        var binding = _row >= 0 && _row < _rows.Count && _rows[_row].Binding is { } bound
            ? $" binding={bound.Action.Name}:{bound.Key}{(bound.Changed ? ",changed" : "")}"
            : "";

        var tab = _page == Page.Controls ? Strings.InEnglish(() => ControlsTabs[_controlsTab]) : "-";
        var scheme = Options.Pelbenia.ControllerScheme;
        var padmap = string.Join(",", PadSchemes.Buttons.Select(b => $"{b}:{PadSchemes.For(scheme, b)}"));
        // Holds the open Pelbenia group's label on a group page, else -.
        var credits = _page == Page.PelbeniaGroup && _pelbeniaGroup >= 0 && _pelbeniaGroup < PelbeniaGroups.Count ? PelbeniaGroups[_pelbeniaGroup].Label : "-";
        // Line breaks in the description become | and double quotes become single ones, so the
        // text stays on one line and inside its quotes.
        return $"options: page={_page} area={_area} focused={_row} row=\"{row}\" value=\"{value}\" file=\"{file}\"{binding} category={_category} group={credits} resolution={_resolutionBox?.Describe() ?? "closed"} hub={(_area == Area.Hub && _hub.Focus >= 0 ? HubEntries[_hub.Focus].ToString() : "-")} rows={_rowData.Count} " +
               $"button={(_button >= 0 ? _pageButtons[_button].Label : "-")} tab={tab} " +
               $"capturing={capture?.Action.Name ?? "-"} scheme={scheme} padmap={padmap} " +
               $"credits={(_credits.Visible ? $"{_credits.ScrollOffset:0}/{_credits.MaxScroll:0}" : "-")} " +
               $"header=\"{_menu?.Shell.Header?.Title}\" description=\"{_description.Title}\" " +
               $"text=\"{_description.Text.Replace("\r", "").Replace('\n', '|').Replace('"', '\'')}\"";
    }

    /// <summary>
    /// Short value text for Describe: on or off, the slider number in invariant form, or the shown
    /// text with a greyed marker.
    /// </summary>
    private static String ValueText(UiSettingRowData d) => d.Kind switch
    {
        UiSettingKind.Toggle => d.On ? "on" : "off",
        UiSettingKind.Slider => d.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => d.ValueText + (d.Disabled ? " (greyed)" : "")
    };

    /// <summary>
    /// Host for the in-game menu: forwards glyphs, root, header, prompts, the confirm dialog and
    /// the save, load, exit and report actions to the menu and its owner. InGame is always true
    /// here, so the hub is shown.
    /// </summary>
    private sealed class MenuHost(PelbeniaMenu menu) : IUiOptionsHost
    {
        public PromptGlyphs Glyphs => menu.Glyphs;
        public UiRoot Root => menu.Root;
        public Boolean InGame => true;

        public void SetHeader(String title)
        {
            // The subtitle band shows only for a non-empty title, and ShowPage always passes an
            // empty one.
            menu.Shell.SubtitleBand = title.Length > 0;
            if (menu.Shell.Header is { } header)
            {
                header.Title = title;
            }
        }

        public void SetPrompts(IReadOnlyList<Prompt> prompts) => menu.Shell.Prompts?.SetPrompts(prompts);

        public void LoadGame() => menu.Owner.PelbeniaOptionsSaveLoad(SaveLoadMode.Load);

        public void SaveGame() => menu.Owner.PelbeniaOptionsSaveLoad(SaveLoadMode.Save);

        public void ExitGame() => menu.Owner.PelbeniaOptionsQuit();

        public void ReportProblem() => menu.Owner.ReportProblem?.Invoke();

        public ConfirmDialog Confirm => menu.Owner.Confirm;
    }

    /// <summary>
    /// One row's definition; the fields that matter depend on Kind: Get and Toggle for toggles,
    /// Value and SetValue for sliders, Text, CanLeft, CanRight and Step for choices, Opens and
    /// OpensGroup for actions, Activate for buttons, Binding for key rows. Option ties the row to a
    /// stored key, and QueryLabel takes precedence over Label in Describe.
    /// </summary>
    private sealed class Setting
    {
        public required String Label;
        public UiSettingKind Kind;
        public Func<String>? Description;
        public Func<Boolean>? Get;
        public Action? Toggle;
        public Func<Int32>? Value;
        public Action<Int32>? SetValue;
        public Func<String>? Text;
        public Func<Boolean>? CanLeft, CanRight;
        /// <summary>
        /// Returns whether the value changed; StepRow plays the sound and redraws only on true.
        /// </summary>
        public Func<Int32, Boolean>? Step;
        public Func<Boolean>? Disabled;
        public Page? Opens;
        public Action? Activate;
        /// <summary>
        /// Stays -1 unless the row opens a Pelbenia group.
        /// </summary>
        public Int32 OpensGroup = -1;
        public Func<String>? ActionValue;
        public KeyMappingRow? Binding;
        public OptionKey? Option;
        public String? QueryLabel;
    }
}
