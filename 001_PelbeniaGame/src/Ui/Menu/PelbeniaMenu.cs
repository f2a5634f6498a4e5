using Godot;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;

using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The pause-menu screens in the pelbenia UI substrate - every tab in one overlay, switching
/// which screen sits in the shared shell. Shell controls: the tab strip (= PageTab, the menu's
/// own order, a click showing that tab), the party footer and the tab's name, plus the hub's
/// prompts. The screens are built from flat instances and registered over the engine's stock
/// slots (Register).
/// </summary>
public sealed partial class PelbeniaMenu : Node
{
    /// <summary>
    /// Routes the menu tabs to their pelbenia screens over the engine's stock slots (Register).
    /// </summary>
    public static void Register(UiScreenRegistry registry)
    {
        registry.RegisterPelbenia(UiScreen.Map);
        registry.RegisterPelbenia(UiScreen.Inventory);
        registry.RegisterPelbenia(UiScreen.Character);
        registry.RegisterPelbenia(UiScreen.Journal);
        registry.RegisterPelbenia(UiScreen.Messages);
        registry.RegisterPelbenia(UiScreen.Options);
        registry.RegisterPelbenia(UiScreen.Abilities);
        registry.RegisterPelbenia(UiScreen.PartySelection);
        registry.RegisterPelbenia(UiScreen.Equip);
    }

    /// <summary>The options screen, when it is the shown one.</summary>
    internal UiOptionsScreen OptionsScreen => _screen as UiOptionsScreen;

    private GameMenu _owner;
    private GameWorld _world;
    private GuiResources _gui;
    private UiRoot _root;
    private UiMenuShell _shell;
    private PromptGlyphs _glyphs;
    private CreatureObject _footerLeader;
    private IUiMenuScreen _screen;

    private readonly UiNav _nav = new();
    private readonly Dictionary<MenuTabId, IUiMenuScreen> _screens = new();
    /// <summary>The switcher's stage, refilled on every footer refresh.</summary>
    private readonly List<UiPartyMember> _party = new(3);

    /// <summary>The creatures behind the switcher's buttons - the shown one first, then party
    /// order - for the hub gestures (PartyMember).</summary>
    private readonly List<CreatureObject> _partyShown = new(3);

    /// <summary>The prompt for switching to another party member.</summary>
    internal static readonly Prompt SwapPrompt =
        new(Label: "", Pad: PadButton.LeftBumper, KeyAction: "ChangeChar",
            Context: InputContexts.PCGUI);

    private MenuTabId _tab;
    private bool _shown;
    private bool _covered;
    private UiMenuHints _hints;
    private UiSaveLoadScreen _saveLoad;

    internal static PelbeniaMenu Create(GameMenu owner, GameWorld world, GuiResources gui, CanvasLayer layer)
    {
        var menu = new PelbeniaMenu { Name = "PelbeniaMenu" };
        menu.Build(owner, world, gui, layer);
        return menu;
    }

    private void Build(GameMenu owner, GameWorld world, GuiResources gui, CanvasLayer layer)
    {
        _owner = owner;
        _world = world;
        _gui = gui;
        UiStyle.Use(world.Data.Install.Game);
        _glyphs = new PromptGlyphs(world.Data, InputMode.Instance);

        // One host per hosting surface (UiRoot): the layer this PelbeniaMenu overlays hosts its own
        // root, off by default.
        _root = new UiRoot { Name = "PelbeniaMenuUi", Visible = false };
        layer.AddChild(_root);

        // The region behind the window that no press escapes; MOUSE_FILTER_STOP, its own
        // screens' buttons handling their inputs.
        Control region = new() { MouseFilter = Control.MouseFilterEnum.Stop };
        region.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(region);

        _shell = UiMenuShell.Create();
        _shell.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_shell);
        // Fits the root to the shell's Window node with a 20 margin.
        _root.FitTo(20f, _shell.GetNode<Control>("Window"));
        _shell.UseGlyphs(_glyphs);

        // The hub's prompts: the bar's own hints run the hub's verbs, the current screen's
        // prompts go to the screen.
        _hints = _shell.Prompts is { } bar
            ? new UiMenuHints(bar, HintCommand, () => SaveLoadShown,
                  i => _shown && (_screen?.PromptActs(i) ?? false), i => _screen?.PromptPressed(i))
            : null;

        // The tab strip IS PageTab: order, names, a press showing that tab.
        if (_shell.Tabs is { } strip)
        {
            strip.SetTabs(UiTabIcons.Order);

            // A tab gated off by the module shows disabled rather than vanishing
            // (GameMenu.IndexOf): the strip renders every tab, the gate refuses the open.
            for (int i = 0; i < UiTabIcons.Order.Count; i++)
                strip.SetDisabled(i, GameMenu.IndexOf((MenuTabId)i) < 0);

            strip.TabPressed += OnTabPressed;

            // The tabs' tooltips, worded through the shell's chain; a tab with none shows none.
            strip.TabTooltip = (i) =>
            {
                var tooltip = ControlTooltips.MenuTab(_world.Data.Install.Game, (MenuTabId)i);
                return tooltip != null ? Tip(tooltip.Value) : null;
            };
        }

        // The footer's switcher: a member button goes to the shown screen (OnPartyPressed).
        if (_shell.Footer?.Party is { } switcher)
        {
            switcher.MemberPressed += OnPartyPressed;

            // The change-character tooltips on the two side buttons (ControlTooltips.ChangeCharacter),
            // on the character-like tabs only - the other tabs show none.
            switcher.MemberTooltip = (place) =>
            {
                bool charLike = _tab is MenuTabId.Character or MenuTabId.Inventory
                    or MenuTabId.Equip or MenuTabId.Abilities;
                // Only places 1 and 2, the side buttons, carry a tooltip; place 1 picks the first
                // direction of ChangeCharacter.
                var tooltip = charLike && (place == 1 || place == 2)
                    ? ControlTooltips.ChangeCharacter(_world.Data.Install.Game, place == 1)
                    : null;
                return tooltip != null ? Tip(tooltip.Value) : null;
            };
        }

        owner.AddChild(this);
    }

    /// <summary>The tooltip's wording through the shell's chain (UiTooltip.ControlText).</summary>
    string Tip(ControlTooltip tooltip) => UiTooltip.ControlText(
        tooltip, id => _world.Data.Tlk.GetString(id), _world.Data.KeyMap,
        InputContexts.PCGUI, _glyphs);

    public override void _ExitTree()
    {
        _glyphs.Dispose();
        if (GodotObject.IsInstanceValid(_root)) _root.QueueFree();
    }

    /// <summary>The shell, for the flow's dialogs.</summary>
    internal UiMenuShell Shell => _shell;

    /// <summary>The shell's prompt glyph cache - the screens build prompts through it.</summary>
    internal PromptGlyphs Glyphs => _glyphs;

    /// <summary>The owner flow.</summary>
    internal GameMenu Owner => _owner;

    /// <summary>The layer root the menu hosts on.</summary>
    internal UiRoot Root => _root;

    /// <summary>The shown tab.</summary>
    public MenuTabId Tab => _tab;

    public bool Visible => _shown;

    /// <summary>
    /// Show a tab. <paramref name="covered"/> is the note-over-menu case: the menu stays
    /// hidden while the note stands.
    /// </summary>
    internal void Show(MenuTabId tab, bool covered)
    {
        _tab = tab;
        _shown = true;
        _covered = covered;
        // A covered menu still counts as shown, keeping its tab and state, while its root stays
        // hidden; SetCovered restores visibility later.
        _root.Visible = !covered;
        // Clears any held pad direction so autorepeat does not carry over into the newly shown
        // tab.
        _nav.Reset();

        // The strip before the screen.
        if (_shell.Tabs is { } strip)
            strip.Current = (int)tab;

        // The shell names the tab upper-cased and builds whichever screen the tab opens - once,
        // kept for later visits, only the shown one visible.
        if (_shell.TabName is { } name)
            name.Text = _gui.String(MenuTabNames.StrRef(_world.Data.Install.Game, tab))
                .ToUpper(CultureInfo.CurrentCulture);

        // The save-load overlay closes before the new screen is chosen, so its closing callback
        // restores the previous screen rather than the new one.
        CloseSaveLoad();
        _screen = Screen(tab);
        // Screens are cached per tab, so every held screen is toggled to keep just the chosen one
        // visible; a tab with no screen hides them all.
        foreach (IUiMenuScreen held in _screens.Values)
            held.Control.Visible = held == _screen;
        _shell.SubtitleBand = true;
        _shell.FooterPortrait = _screen?.FooterPortrait ?? false;
        _footerLeader = _world.Leader;
        _screen?.Opened(this);
        HintsClickable();
    }

    /// <summary>Restores the hint bar's clicks.</summary>
    private void HintsClickable() => _hints?.Restore();

    /// <summary>
    /// A click on one of the hub's prompt hints: runs the SAME verb a pad press runs through
    /// Dispatch, so the click and button routes agree.
    /// </summary>
    private void HintCommand(UiNavCommand command)
    {
        if (!_shown || _covered) return;
        GuiControlNode.PlaySound(GuiSound.Default);
        Dispatch(command);
    }

    /// <summary>Asks the options screen before leaving - while the menu shows, no save-load
    /// overlay is open and the options screen is the shown one; false otherwise.</summary>
    internal bool AskBeforeLeaving(Action leave)
        => _shown && !SaveLoadShown && _screen is UiOptionsScreen options
            && options.AskBeforeLeaving(leave);

    internal void Hide()
    {
        // Hiding an already hidden menu does nothing, so Left runs once per showing.
        if (!_shown) return;
        _shown = false;
        CloseSaveLoad();
        _screen?.Left();
        _root.Visible = false;
        _nav.Reset();
    }

    /// <summary>The overlay toggled during a note: re-show or hide the menu under it.</summary>
    internal void SetCovered(bool covered)
    {
        _covered = covered;
        // Uncovering only reveals the root if the menu is still shown; a menu hidden during the
        // note stays hidden.
        _root.Visible = _shown && !covered;
    }

    internal void Refresh() => _screen?.Refresh();

    private IUiMenuScreen Screen(MenuTabId tab)
    {
        if (_screens.TryGetValue(tab, out IUiMenuScreen held)) return held;
        IUiMenuScreen screen = tab switch
        {
            MenuTabId.Equip => UiEquipScreen.Create(_world, _gui),
            MenuTabId.Map => UiMapScreen.Create(_world, _gui),
            MenuTabId.Abilities => UiAbilitiesScreen.Create(_world, _gui, _owner.Abilities),
            MenuTabId.Journal => UiJournalScreen.Create(_world, _gui),
            MenuTabId.Messages => UiMessagesScreen.Create(_world, _gui),
            MenuTabId.Character => UiCharacterScreen.Create(_world, _gui, _owner),
            MenuTabId.Inventory => UiInventoryScreen.Create(_world, _gui),
            MenuTabId.Options => UiOptionsScreen.Create(_world.Data, _gui, _world),
            MenuTabId.Party => UiPartyTabScreen.Create(_world, _gui, _owner),
            _ => null,
        };
        // Tabs outside the switch get no screen and nothing is cached for them, so a later visit
        // tries to build again.
        if (screen == null) return null;
        screen.Control.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The screen is added once on first build and stays in the content for later visits.
        _shell.Content.AddChild(screen.Control);
        _screens[tab] = screen;
        return screen;
    }

    /// <summary>
    /// Keyboard: the save-load overlay's while it is shown, else the screen's own.
    /// </summary>
    internal bool HandleKey(InputEventKey key, Func<string, bool> isAction)
        => _shown && (SaveLoadShown ? _saveLoad!.HandleKey(key, isAction) : _screen?.HandleKey(key, isAction) == true);

    internal bool HandlePad(InputEvent e)
    {
        // While shown and uncovered, every pad event is swallowed even when it yields no command,
        // so nothing reaches the world behind the menu.
        if (!_shown || _covered) return false;
        UiNavCommand command = _nav.Feed(e);
        if (command != UiNavCommand.None) Dispatch(command);
        return true;
    }

    /// <summary>
    /// One hub verb, wherever it came from - a pad press or one of the hub's own prompt hints.
    /// </summary>
    private void Dispatch(UiNavCommand command)
    {
        // Tab steps and Start are handled before the save-load check, so they work even while the
        // overlay is up; every other verb goes to the overlay first.
        if (command is UiNavCommand.NextTab or UiNavCommand.PrevTab)
        {
            StepTab(command == UiNavCommand.NextTab ? 1 : -1);
            return;
        }
        if (command == UiNavCommand.Start)
        {
            // Start leaves the menu through the flow's own close.
            _owner.Close();
            return;
        }

        if (SaveLoadShown)
        {
            _saveLoad.HandleNav(command);
            return;
        }
        // Back closes the menu only when the screen does not consume it; a missing screen counts
        // as not consuming.
        if (_screen?.HandleNav(command) != true && command == UiNavCommand.Back)
            _owner.Close();
    }

    /// <summary>
    /// The member step for a party gesture: one forward, or for the previous member the step
    /// that wraps round to it - so a two-member party hops to the other member and a solo one
    /// changes nothing.
    /// </summary>
    internal int MemberFor(UiNavCommand command)
        => command == UiNavCommand.PrevMember ? Math.Max(1, _world.PartyMembers.Count - 1) : 1;

    /// <summary>
    /// One tab over, skipping the tabs the module gates off (GameMenu.IndexOf - the menu's own
    /// page order).
    /// </summary>
    internal void StepTab(int step)
    {
        int count = UiTabIcons.Order.Count;
        for (int i = 1; i < count; i++)
        {
            // The step is multiplied by i and reduced modulo count before adding count, so a
            // negative step stays non-negative. Example with 9 tabs, tab 0, step -1, i 1: -1 % 9
            // is -1, plus 9 gives 8, plus 0 and mod 9 lands on 8. The loop stops short of i ==
            // count, so the shown tab itself is never re-opened; if every other tab is gated off,
            // nothing opens.
            var tab = (MenuTabId)(((int)_tab + step * i % count + count) % count);
            if (GameMenu.IndexOf(tab) >= 0)
            {
                _owner.OpenTabWithClick(tab);
                return;
            }
        }
    }

    /// <summary>The strip's press (TabPressed): another tab than the shown one opens.</summary>
    private void OnTabPressed(int index)
    {
        if (index != (int)_tab)
            _owner.OpenTabWithClick((MenuTabId)index);
    }

    /// <summary>
    /// One footer button: the shown screen handles the press.
    /// </summary>
    private void OnPartyPressed(int index)
    {
        if (_screen is { } screen)
            screen.PartyPressed(index);
    }

    public override void _Process(double delta)
    {
        if (!_shown || _covered) return;

        // Follow the focus: another character leading - a switch from outside - re-reads
        // the screen.
        if (!ReferenceEquals(_world.Leader, _footerLeader) && _screen != null)
        {
            _footerLeader = _world.Leader;
            _screen.LeaderChanged();
        }

        UiNavCommand command = _nav.Tick(delta);

        // The save-load overlay owns the whole-panel nav while it is up: its own
        // autorepeat, its own focus walk.
        if (command != UiNavCommand.None)
        {
            if (SaveLoadShown) _saveLoad.HandleNav(command);
            else _screen?.HandleNav(command);
        }

        // The pad's right stick (UiNav), driven through whichever panel is up, the overlay's
        // included.
        if (_nav.Scroll != 0f)
        {
            // Stick deflection scaled by frame time into pixels: full deflection for a 1/60 s
            // frame scrolls 15.
            if (SaveLoadShown) _saveLoad.Scroll(_nav.Scroll * (float)delta * 900f);
            else _screen?.Scroll(_nav.Scroll * (float)delta * 900f);
        }
    }

    /// <summary>
    /// Show a character into the footer: the shown member first in the switcher, then the
    /// party behind them, no more than three buttons in all. The footer carries the shown
    /// creature's name and class lines.
    /// </summary>
    internal void ShowCharacter(CreatureObject shown, bool party = true)
    {
        _footerLeader = _world.Leader;

        _party.Clear();
        _partyShown.Clear();
        _party.Add(Member(shown));
        _partyShown.Add(shown);

        // The other slots come from the party list in order, after its first entry, no more
        // than three buttons in all.
        IReadOnlyList<CreatureObject> memberList = _world.PartyMembers;
        // Entries from index 1 onward only, and only indexes 1 and 2, so the switcher never
        // exceeds three buttons; a false party argument leaves the shown creature alone.
        for (int i = 1; party && i < memberList.Count && i <= 2; i++)
        {
            _party.Add(Member(memberList[i]));
            _partyShown.Add(memberList[i]);
        }
        _shell.Footer?.Show(shown.Name, ClassLevel(shown), _party);
    }

    /// <summary>The footer over a hub dialogue's browsed stage: the plain party footer when
    /// no browsing goes on, else the stage's own button creatures.</summary>
    internal void ShowCharacter(CreatureObject shown, HubPartyBrowser hub)
    {
        if (!MenuPartyControls.Browsing(_world))
        {
            ShowCharacter(shown);
            return;
        }
        _footerLeader = _world.Leader;
        _party.Clear();
        _partyShown.Clear();
        _party.Add(Member(shown));
        _partyShown.Add(shown);
        // Stops at the first slot with no creature, so buttons never skip a gap; at most two side
        // buttons join the shown one.
        for (int i = 1; i <= 2; i++)
        {
            CreatureObject button = MenuPartyControls.ButtonCreature(_world, hub, i);
            if (button == null) break;
            _party.Add(Member(button));
            _partyShown.Add(button);
        }
        _shell.Footer?.Show(shown.Name, ClassLevel(shown), _party);
    }

    /// <summary>
    /// The focus moves to that party member (GameWorld.ChangeLeaderFromMenu) and the footer
    /// follows the new leader. True on a switch.
    /// </summary>
    internal bool ChangeLeader(int member, bool picked = false)
    {
        if (!_world.ChangeLeaderFromMenu(member, picked)) return false;
        GuiControlNode.PlaySound(GuiSound.PartyChange);

        // A leaderless party pages nothing and keeps the shown creature on screen.
        if (_world.Leader is { } leader)
            ShowCharacter(leader);
        return true;
    }

    /// <summary>
    /// A named anchor's point for the probe's intent lines: tab:N the tab strip's nth tab,
    /// party:N the footer's switcher slot N (0 the shown creature, its party after).
    /// </summary>
    internal Vector2? Point(string spec)
    {
        string[] parts = spec.ToLowerInvariant().Split(':');
        // A missing or non-numeric index becomes -1 and is passed on to the anchor lookups
        // unchanged.
        int index = (parts.Length > 1 && int.TryParse(parts[1], out int n)) ? n : -1;
        return parts[0] switch
        {
            "party" => _shell.Footer?.Party?.MemberCentre(index),
            "tab" => _shell.Tabs?.TabCentre(index),

            // The screens' own views, through the ViewSwitch control - whichever one
            // shows: "view:N" its segment N, 0 the left one.
            "view" => _screen is { Control: { } screen } ? ViewSwitchIn(screen)?.SegmentCentre(index) : null,
            _ => null,
        };
    }

    /// <summary>The visible <see cref="UiViewSwitch"/> under a node, in tree order.</summary>
    private static UiViewSwitch ViewSwitchIn(Node node)
    {
        // Depth-first in child order; a hidden switcher is passed over but its children are still
        // searched.
        foreach (Node child in node.GetChildren())
        {
            if (child is UiViewSwitch switcher && switcher.Visible)
                return switcher;
            if (ViewSwitchIn(child) is { } deeper)
                return deeper;
        }
        return null;
    }

    /// <summary>The switcher's creature behind a slot index - the hub gestures read the
    /// creature the probe's intent names.</summary>
    internal CreatureObject PartyMember(int index)
    {
        // Out-of-range indexes, negatives included, give null rather than throwing.
        if (index < 0 || index >= _partyShown.Count)
            return null;
        return _partyShown[index];
    }

    /// <summary>A switcher button over a creature, with its portrait.</summary>
    private UiPartyMember Member(CreatureObject c)
    {
        // A creature with no portrait falls back to an empty texture name.
        string portrait = ObjectAppearance.PortraitTexture(_world.Data, c) ?? "";
        return new UiPartyMember(
            _gui.Texture(portrait),
            PointsBar.Vitality(c),
            PointsBar.Force(c),
            // A member with no Force side keeps the whole bottom band out of the fill.
            c.MaxForcePoints > 0,
            LevelRules.CanLevelUp(_world, c),
            c.Poisoned);
    }

    private List<string> ClassLevel(CreatureObject c) => ClassLevels(_world, _gui, c);

    /// <summary>
    /// Every class line, one per class in order of taking, the class's own name (classes.2da
    /// name, through the string table) over its level (menu.footer.class_level). Shared by every
    /// screen's footer and the screens' own class lines.
    /// </summary>
    internal static List<string> ClassLevels(GameWorld world, GuiResources gui, CreatureObject c)
    {
        TwoDATable classes = world.Data.Get2DA("classes");

        // A class whose name cell is empty shows its level alone.
        return c.Classes.Select(e => classes.GetInt(e.Class, "name") is int nameRef
            ? Strings.T("menu.footer.class_level", gui.String(nameRef), e.Level)
            : e.Level.ToString(CultureInfo.InvariantCulture)).ToList();
    }

    /// <summary>
    /// The tab strip's unread cue (PageTab.set_unread/show) - journal and inventory read from
    /// the world (MenuTabUnread). Recomputed on every screen refresh, so whatever changed
    /// the flags while the menu is open shows at once.
    /// </summary>
    internal void UpdateTabUnread(bool open)
    {
        if (_shell.Tabs is not { } strip) return;

        // When the menu is closed both cues are cleared, whatever the world's flags are.
        bool journal = open && MenuTabUnread.Of(_world, MenuTabId.Journal);
        bool inventory = open && MenuTabUnread.Of(_world, MenuTabId.Inventory);
        strip.SetUnread((int)MenuTabId.Journal, journal);
        strip.SetUnread((int)MenuTabId.Inventory, inventory);
    }

    /// <summary>The tabs carrying the unread cue, for the description.</summary>
    private string UnreadText()
    {
        if (_shell.Tabs is not { } strip) return "none";

        bool journal = strip.IsUnread((int)MenuTabId.Journal);
        bool inventory = strip.IsUnread((int)MenuTabId.Inventory);
        if (journal && inventory) return "journal,inventory";
        if (journal) return "journal";
        if (inventory) return "inventory";
        return "none";
    }

    /// <summary>The switcher's side buttons, by tag ("player" for the player).</summary>
    private string SwitcherText() => string.Join(",",
        _partyShown.Skip(1).Select(c => ReferenceEquals(c, _world.Player) ? "player" : c.Tag));

    /// <summary>A one-line state of the menu, then the shown panel's own description.</summary>
    internal string Describe()
    {
        // An empty switcher gives an empty character; a leaderless world gives an empty leader
        // field.
        string character = _partyShown.Count == 0 ? ""
            : ReferenceEquals(_partyShown[0], _world.Player) ? "player" : _partyShown[0].Tag;
        string leader = ReferenceEquals(_world.Leader, _world.Player) ? "player" : _world.Leader?.Tag;

        string line = $"pelbenia menu: shown={(_shown ? 1 : 0)} tab={_tab} covered={(_covered ? 1 : 0)}"
            + $" input={_glyphs.Mode} unread={UnreadText()}"
            + $" footer={(_shell.FooterPortrait ? "portrait" : "party")} character={character}"
            + $" switcher=\"{SwitcherText()}\" leader={leader}"
            + $" classlines={_shell.Footer?.ClassLines ?? 0}";

        // The overlay's description replaces the screen's while it is up, matching where input
        // goes.
        if (_shown && SaveLoadShown) return line + "\n" + _saveLoad.Describe();
        if (_shown && _screen != null) return line + "\n" + _screen.Describe();
        return line;
    }

    /// <summary>Whether the save-load overlay is up.</summary>
    internal bool SaveLoadShown => _saveLoad != null && _saveLoad.IsOpen;

    /// <summary>The save-load overlay while it is up, else null.</summary>
    internal UiSaveLoadScreen SaveLoad => SaveLoadShown ? _saveLoad : null;

    /// <summary>
    /// Opens the save-load overlay in the shell's content, over the shown screen; built
    /// on first use.
    /// </summary>
    internal void OpenSaveLoad(SaveLoadMode mode, SaveLoadServices services, ConfirmDialog confirm)
    {
        if (!_shown) return;
        // Built lazily once, then reused across opens.
        if (_saveLoad == null)
        {
            _saveLoad = UiSaveLoadScreen.Create(_gui);
            _saveLoad.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            _shell.Content.AddChild(_saveLoad);
        }
        // The shown screen is hidden, not left, so it keeps its state for when the overlay closes.
        if (_screen != null) _screen.Control.Visible = false;
        _nav.Reset();
        _saveLoad.Open(new SaveLoadHost(this, confirm), mode, services);
    }

    private void CloseSaveLoad()
    {
        if (SaveLoadShown) _saveLoad.Close();
    }

    /// <summary>The overlay gone: the shown screen comes back - the options screen resumes,
    /// any other re-opens.</summary>
    private void SaveLoadClosed()
    {
        _nav.Reset();
        // Nav is reset even when the menu was hidden, so stale input is dropped before a later
        // show.
        if (!_shown || _screen == null) return;
        _screen.Control.Visible = true;
        HintsClickable();
        // The options screen resumes in place instead of re-opening, keeping its edits; any other
        // screen runs Opened again to re-read the world.
        if (_screen is UiOptionsScreen options)
        {
            options.Resume();
            return;
        }
        _screen.Opened(this);
    }

    /// <summary>The menu's shell as the save-load overlay's host.</summary>
    private sealed class SaveLoadHost : IUiSaveLoadHost
    {
        private readonly PelbeniaMenu _menu;
        private readonly ConfirmDialog _confirm;

        public SaveLoadHost(PelbeniaMenu menu, ConfirmDialog confirm)
        {
            _menu = menu;
            _confirm = confirm;
        }

        public PromptGlyphs Glyphs => _menu._glyphs;

        public ConfirmDialog Confirm => _confirm;

        public void SetHeader(string title)
        {
            // The subtitle band is switched on again, since the overlay's header title lives in
            // it.
            _menu._shell.SubtitleBand = true;
            if (_menu._shell.Header is { } header)
                header.Title = title;
        }

        public void SetPrompts(IReadOnlyList<Prompt> prompts) => _menu._shell.Prompts?.SetPrompts(prompts);

        public UiPromptBar PromptBar => _menu._shell.Prompts;

        public void Closed() => _menu.SaveLoadClosed();
    }
}
