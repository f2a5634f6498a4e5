using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Rendering;
using Pelbenia;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Platform;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Menu;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The in-game menu: a tab strip over the frozen world, each tab showing its GUI page
/// or the Pelbenia menu's own screen. Esc or a Back button closes it.
/// </summary>
public partial class GameMenu : Node, IOriginalPadHost
{
    static GameMenu() => PelbeniaMenu.Register(PelbeniaUi.Registry);

    public static readonly MenuTab[] Tabs =
    [
        new("EQU", "equip", "Equip", 1, MenuTabId.Equip, UiScreen.Equip),
        new("INV", "inventory", "Inventory", 2, MenuTabId.Inventory, UiScreen.Inventory),
        new("CHAR", "character", "Character", 3, MenuTabId.Character, UiScreen.Character, "CHA"),
        new("ABI", "abilities", "SkillsAndFeats", 4, MenuTabId.Abilities, UiScreen.Abilities),
        new("MSG", "messages", "Messages", 8, MenuTabId.Messages, UiScreen.Messages),
        new("JOU", "journal", "Quests", 6, MenuTabId.Journal, UiScreen.Journal),
        new("MAP", "map", "Map", 5, MenuTabId.Map, UiScreen.Map),
        new("OPT", OptionsGui, "Options", 7, MenuTabId.Options, UiScreen.Options),
        new("PTY", "", "", 5, MenuTabId.Party, UiScreen.PartySelection),
    ];
    // GUI buttons that close the menu.
    private static readonly string[] CloseButtons = ["BTN_EXIT", "BTN_BACK", "BTN_CLOSE"];
    private static readonly UiNavCommand[] MapHintOrder =
        [UiNavCommand.Accept, UiNavCommand.Secondary, UiNavCommand.Back];
    private const UiNavCommand MemberCommand = UiNavCommand.NextMember;
    private readonly Dictionary<string, GuiView> _screens = [];
    private readonly Dictionary<string, MenuScreen> _behaviors = [];
    private readonly OriginalPadInput _pad = new();
    private Pelbenia.Core.World.GameWorld _world = null!;
    private GuiResources _gui = null!;
    private KeyBindings _keys = null!;
    private Godot.Control _root = null!;
    private GuiView? _top;
    private GuiRect? _tabStrip;
    private OptionsScreen? _options;
    private const string OptionsGui = "optionsingame";
    private JournalScreen? _journal;
    private GuiControlNode? _journalIcon;
    private GuiControlNode? _inventoryIcon;
    private bool _padShown;
    private LevelUpGui? _levelUp;
    private bool _pelbeniaShown;
    private PelbeniaMenu? _pelbenia;
    private CanvasLayer? _ui;
    private bool _covered;
    private int _current = -1;
    private int _optionsOverPelbenia = -1;
    public bool IsOpen => _current >= 0;
    public event Action? Closed;

    public static int IndexOf(MenuTabId kind) => System.Array.FindIndex(Tabs, t => t.Kind == kind);

    /// <summary>Builds a creature node, for the character sheet.</summary>
    internal System.Func<Pelbenia.Core.World.CreatureObject, Pelbenia.Game.World.Creature?> CreateCreature { get; private set; } = _ => null;
    /// <summary>Builds a loaded model, for the character sheet.</summary>
    internal System.Func<string, StaticModel?> BuildModel { get; private set; } = _ => null;
    /// <summary>The abilities tab's session state.</summary>
    internal AbilitiesTabSession Abilities { get; } = new();
    /// <summary>Blocks menu input while it returns true.</summary>
    public System.Func<bool>? Blocked { get; set; }
    /// <summary>The modal yes/no box.</summary>
    public ConfirmDialog? Confirm { get; set; }
    /// <summary>The tutorial's popups.</summary>
    public TutorialWindow? Tutorial { get; set; }

    public void Initialize(
        Pelbenia.Core.World.GameWorld world, GuiResources gui, CanvasLayer ui,
        System.Func<Pelbenia.Core.World.CreatureObject, Pelbenia.Game.World.Creature?> createCreature,
        System.Func<string, StaticModel?> buildModel)
    {
        CreateCreature = createCreature;
        BuildModel = buildModel;

        _world = world;
        _gui = gui;
        _ui = ui;
        _keys = new KeyBindings(world.Data);
        _root = new Godot.Control { Visible = false, MouseFilter = Godot.Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        // Match the original's black frame around the fixed-resolution UI, so a viewport the aspect
        // doesn't match never shows the world around the edges.
        var backdrop = new ColorRect { Color = Colors.Black, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        backdrop.SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        _root.AddChild(backdrop);
        ui.AddChild(_root);

        _behaviors["equip"] = new EquipScreen(world, gui);
        _behaviors["inventory"] = new InventoryScreen(world, gui);
        _behaviors["map"] = new MapScreen(world, gui);
        _behaviors["journal"] = _journal = new JournalScreen(world, gui);
        _behaviors["character"] = new CharacterScreen(world, gui, createCreature, buildModel);
        _behaviors["abilities"] = new AbilitiesTabScreen(world, gui, Abilities);
        _behaviors["messages"] = new MessagesScreen(world, gui);
        var options = new OptionsHost { Name = "Options", StretchBackground = true };
        AddChild(options);
        options.Initialize(world.Data, gui, _root, Confirm);
        _behaviors[OptionsGui] = _options = new OptionsScreen(options);
        // Level-up is wired only when a confirm dialog was set before Initialize; otherwise
        // LevelUp stays null and OpenLevelUp returns false.
        if (Confirm is not null)
        {
            _levelUp = new LevelUpGui { Name = "LevelUp" };
            AddChild(_levelUp);
            _levelUp.Initialize(world, gui, ui, Confirm, createCreature, Tutorial);
            _levelUp.Finished += _ => LevelUpClosed();
            _levelUp.Cancelled += _ => LevelUpClosed();
            _levelUp.Opened += LevelUpShown;
        }

        _top = GuiView.Create(gui, "top");
        // Without the top view no tab strip or icons get wired. Only tabs shown through the Pelbenia
        // menu can open then, because Open rejects the rest while _top is null.
        if (_top is null)
        {
            return;
        }

        for (var i = 0; i < Tabs.Length; i++)
        {
            // Copied per iteration so that each handler captures its own tab index rather than the
            // loop variable.
            var index = i;
            var icon = _top.Find($"LBLH_{Tabs[i].Icon}");
            if (icon is not null)
            {
                icon.Clickable = false;
            }
            if (Tabs[i].Id == "JOU")
            {
                _journalIcon = icon;
            }
            else if (Tabs[i].Id == "INV")
            {
                _inventoryIcon = icon;
            }
            var tab = _top.Find($"BTN_{Tabs[i].Id}");
            if (tab is not null)
            {
                tab.Clicked += _ => Open(index);
                tab.MouseEntered += () =>
                {
                    if (icon is not null)
                    {
                        icon.ForceHilight = true;
                    }
                };
                tab.MouseExited += () =>
                {
                    if (icon is not null)
                    {
                        // On mouse exit the highlight stays only on the tab currently shown.
                        icon.ForceHilight = index == _current;
                    }
                };
            }
        }

        // The tab strip's bounds, for the controller's shoulder hints at its edges.
        foreach (var tab in Tabs)
        {
            if (_top.Find($"LBLH_{tab.Icon}") is not { Visible: true } icon)
            {
                continue;
            }
            var r = icon.Definition.Extent;
            // Grows a union of the visible tab icon extents; the width and height come from the
            // merged right and bottom minus the merged left and top.
            _tabStrip = _tabStrip is { } s
                ? new GuiRect(
                    Math.Min(s.Left, r.Left), Math.Min(s.Top, r.Top),
                    Math.Max(s.Right, r.Right) - Math.Min(s.Left, r.Left),
                    Math.Max(s.Bottom, r.Bottom) - Math.Min(s.Top, r.Top))
                : r;
        }
        // Mounted only by whichever menu system is active.
    }

    public override void _ExitTree()
    {
        OpenPrompts.Closed(this);
        _root?.QueueFree();
        // The top view is freed by hand only while it has no parent; once attached under _root, it
        // goes with _root.
        if (_top is { } top && GodotObject.IsInstanceValid(top) && top.GetParent() is null)
        {
            top.QueueFree();
        }
    }

    /// <summary>Journal/inventory highlights pulse for as long as their news is unread.</summary>
    public override void _Process(double delta)
    {
        if (_journalIcon is not null)
        {
            // The pulses are cleared whenever the menu is closed.
            _journalIcon.PulseFill = IsOpen && _world.Journal.ActiveUnread;
        }
        if (_inventoryIcon is not null)
        {
            _inventoryIcon.PulseFill = IsOpen && _world.PartyRepository.NewCount != 0;
        }
        _pelbenia?.UpdateTabUnread(IsOpen);
        // With 2D on top a confirmation box owns the pad.
        var focused = OriginalPadShown && Blocked?.Invoke() != true && Confirm is not { IsOpen: true };
        // Steps on real time: the world is frozen while the menu is open, so hold times must run against the wall clock.
        var stepped = delta / Math.Max(Engine.TimeScale, 0.000001);
        if (OriginalPadShown && !LevelUpOpen && !OptionsShowing)
        {
            CurrentBehavior?.PadUpdate();
        }
        if (focused)
        {
            _pad.Tick(stepped, this);
        }
        else
        {
            // Resets the pad once, on the frame it loses focus, so held buttons don't carry over
            // when focus comes back.
            if (_padShown)
            {
                _pad.Reset();
            }
            if (OriginalPadShown)
            {
                OriginalPadInput.UpdateHints(this);
            }
        }
        if (OriginalPadShown && _top is { } top && _tabStrip is { } strip)
        {
            var hints = OriginalPadHints.For(top);
            hints.SetEdges(strip, PadButton.LeftTrigger, PadButton.RightTrigger);
            hints.Refresh(false);
        }
        _padShown = focused;
        // Level-up gets its pad tick whether or not the menu is open, gated only by the blocker
        // and the confirm box.
        _levelUp?.PadTick(stepped, Blocked?.Invoke() != true && Confirm is not { IsOpen: true });
    }

    /// <summary>Level while the menu is open rather than after closing it. Null while no levelling dialogue is wired.</summary>
    public LevelUpGui? LevelUp => _levelUp;
    public bool LevelUpOpen => _levelUp?.IsOpen == true;

    public bool OpenLevelUp(Pelbenia.Core.World.CreatureObject? creature = null, bool fromCharacterScreen = false)
    {
        if (_levelUp is null || (creature ?? _world.Leader) is not { } owner)
        {
            return false;
        }
        // The world is frozen only when the menu isn't already holding it paused.
        return _levelUp.Open(owner, pause: !IsOpen, fromCharacterScreen);
    }

    private void LevelUpShown()
    {
        if (_levelUp?.PelbeniaShown == true)
        {
            _pelbenia?.SetCovered(true);
        }
    }

    private void LevelUpClosed()
    {
        // Restores the covered state the menu had before level-up took over the Pelbenia screen.
        _pelbenia?.SetCovered(_covered);
        RefreshCurrent();
    }

    private void RefreshCurrent()
    {
        if (_pelbeniaShown)
        {
            _pelbenia?.Refresh();
        }
        else if (_current >= 0 && _screens.TryGetValue(Tabs[_current].Gui, out var view)
                               && _behaviors.TryGetValue(Tabs[_current].Gui, out var behavior))
        {
            behavior.Refresh(view);
        }
    }

    private InGameMenuState State => _world.Campaign.Menu;

    /// <summary>
    /// Resolves the options tab by its Id, so its position in Tabs can change without touching
    /// this.
    /// </summary>
    public void OpenFromGuiKey() => Open(System.Array.FindIndex(Tabs, t => t.Id == "OPT"));

    public void OpenDefault()
    {
        var character = IndexOf(MenuTabId.Character);
        // A leader who can level up sends the menu to the Character tab ahead of the remembered
        // one.
        if (_world.Leader is { } leader && LevelRules.CanLevelUp(_world, leader))
        {
            Open(character);
            return;
        }
        // The pane reopens where it was last left.
        var saved = State.LastTab is { } last ? IndexOf(last) : -1;
        // Falls back to the first tab when the saved tab is unknown or can't show anything.
        Open(saved >= 0 && (Tabs[saved].Gui.Length > 0 || UsesPelbenia(saved)) ? saved : 0);
    }

    /// <summary>The menu's scriptselect console verb, driving the Character tab's Scripts dialog
    /// through its own handlers. Reports the dialog's visible contents.</summary>
    public string? ScriptSelectCommand(string action)
    {
        var screen = _behaviors.GetValueOrDefault("character") as CharacterScreen;
        var onCharacter = _current >= 0 && Tabs[_current].Gui == "character" && _screens.ContainsKey("character");
        var dialog = screen?.Scripts;
        // The action is matched after trimming and lower-casing, and an empty one only reports the
        // dialog's state.
        action = action.Trim().ToLowerInvariant();
        if (action.Length > 0)
        {
            if (action == "open")
            {
                if (!onCharacter || screen is null)
                {
                    throw new ConsoleException("scriptselect: the Character tab isn't shown");
                }
                if (!screen.OpenScripts(_screens["character"]))
                {
                    throw new ConsoleException("scriptselect: no leader");
                }
                dialog = screen.Scripts;
            }
            else
            {
                if (dialog is not { IsOpen: true } open)
                {
                    throw new ConsoleException("scriptselect: not open");
                }
                if (action == "up" || action == "down")
                {
                    open.Step(action == "up" ? -1 : 1);
                }
                else if (action == "accept")
                {
                    open.Accept();
                }
                else if (action == "cancel")
                {
                    open.Cancel();
                }
                else if (
                    (action.StartsWith("click=", System.StringComparison.Ordinal)
                     || action.StartsWith("dclick=", System.StringComparison.Ordinal))
                    && int.TryParse(action[(action.IndexOf('=') + 1)..], out var row))
                {
                    // A leading 'd' marks the double-click form.
                    if (!open.ClickRow(row, action[0] == 'd'))
                    {
                        throw new ConsoleException($"scriptselect: no row {row}");
                    }
                }
                else
                {
                    throw new ConsoleException(
                        "usage: world.scriptselect [open|click=N|dclick=N|up|down|accept|cancel]");
                }
            }
        }

        var leader = _world.Leader;
        return dialog?.Describe(_world)
            ?? $"scriptselect: open=0 (not built) leader={leader?.Tag ?? "none"} aistyle={leader?.AiStyle.ToString() ?? "-"}";
    }

    /// <summary>Whether the tab shows through the Pelbenia menu rather than its GUI page.</summary>
    private static bool UsesPelbenia(int tab) =>
        PelbeniaUi.Uses(UiScreen.GameMenu) && PelbeniaUi.Uses(Tabs[tab].Screen);

    public bool PelbeniaShown => (_pelbeniaShown && IsOpen) || _levelUp?.PelbeniaShown == true;
    public Pelbenia.Game.Ui.Menu.PelbeniaMenu? Pelbenia => _pelbenia;

    /// <summary>Opens the tab of the given kind; false when there is no such tab.</summary>
    public bool Open(MenuTabId kind)
    {
        var index = IndexOf(kind);
        if (index < 0)
        {
            return false;
        }
        Open(index);
        return true;
    }

    public void Open(int tab)
    {
        if (tab < 0 || tab >= Tabs.Length)
        {
            return;
        }
        var pelbenia = UsesPelbenia(tab);
        if (Tabs[tab].Gui.Length == 0 && !pelbenia)
        {
            return;
        }
        if (_top is null && !pelbenia)
        {
            return;
        }
        // Leaving the Pelbenia screen may ask first; the retry callback reopens this same tab once
        // the question is answered, so nothing below runs now.
        if (IsOpen && _pelbeniaShown && _pelbenia?.AskBeforeLeaving(() => Open(tab)) == true)
        {
            return;
        }
        var wasOpen = IsOpen;
        if (!wasOpen)
        {
            // Only the first open pauses the world and registers the dismiss prompt; switching
            // tabs while open must not pause twice, because Close unpauses only once.
            _world.Pause(PauseSource.Menu, GameWorld.PausedStrRef);
            // A modal blocks every other verb while the menu is up, so leaving it open with no
            // reachable close would brick the session. Hand Esc the dismiss.
            OpenPrompts.Opened(this, "menu", Tabs[tab].KeyAction + " tab", "dismiss menu", _ =>
            {
                if (!IsOpen)
                {
                    return "not open";
                }
                Close();
                return null;
            });
        }
        if (_pelbeniaShown)
        {
            _pelbenia?.Hide();
        }
        else if (_current >= 0 && _screens.TryGetValue(Tabs[_current].Gui, out var previous))
        {
            previous.Visible = false;
            CurrentBehavior?.Hidden();
        }
        if (_current != tab)
        {
            ConsoleLog.Print($"menu: tab {Tabs[tab].Id}");
        }
        _current = tab;
        State.LastTab = Tabs[tab].Kind;
        // A switch to a tab with no GUI page, such as a Pelbenia-only tab, doesn't report a new menu
        // screen to the world; the first open always does.
        if (!wasOpen || Tabs[tab].Gui.Length > 0)
        {
            _world.MenuOpened(Tabs[tab].SubScreen);
        }
        if (!wasOpen)
        {
            GuiControlNode.PlaySound(4);
        }

        _pelbeniaShown = pelbenia;
        if (pelbenia)
        {
            _root.Visible = false;
            // The Pelbenia menu is built lazily on the first tab that needs it and reused after
            // that.
            _pelbenia ??= PelbeniaMenu.Create(this, _world, _gui, _ui!);
            _pelbenia.Show(Tabs[tab].Kind, _covered);
            return;
        }

        var screen = Screen(Tabs[tab].Gui);
        if (screen is not null)
        {
            screen.Visible = true;
            if (_behaviors.TryGetValue(Tabs[tab].Gui, out var behavior))
            {
                behavior.Refresh(screen);
            }
        }
        // The tab strip is attached on first use and moved last each time, so it draws over
        // whichever page was just added.
        if (_top!.GetParent() is null)
        {
            _root.AddChild(_top);
        }
        _root.MoveChild(_top, -1);
        for (var i = 0; i < Tabs.Length; i++)
        {
            var highlight = _top.Find($"LBLH_{Tabs[i].Icon}");
            if (highlight is not null)
            {
                highlight.ForceHilight = i == tab;
            }
        }
        _root.Visible = true;
    }

    /// <summary>
    /// Set while another window covers the menu: its pages are hidden until it's uncovered.
    /// </summary>
    public bool Covered
    {
        get => _covered;
        set
        {
            _covered = value;
            // The GUI pages stay hidden while covered or while the Pelbenia menu shows the tab.
            _root.Visible = IsOpen && !value && !_pelbeniaShown;
            _pelbenia?.SetCovered(value);
        }
    }

    private void StepTab(int step)
    {
        if (_pelbeniaShown && _pelbenia is { } pelbenia)
        {
            pelbenia.StepTab(step);
        }
        else
        {
            Open(Step(step));
        }
    }

    private int Step(int step)
    {
        for (var i = 1; i <= Tabs.Length; i++)
        {
            // Wraps in both directions: with 9 tabs, _current 0 and step -1 gives (0 + -1 % 9 + 9)
            // % 9 = 8. Trying i = 1..Length skips tabs with no page and no Pelbenia screen, and
            // stays put if none qualifies.
            var candidate = (_current + (step * i) % Tabs.Length + Tabs.Length) % Tabs.Length;
            if (Tabs[candidate].Gui.Length > 0 || UsesPelbenia(candidate))
            {
                return candidate;
            }
        }
        return _current;
    }

    /// <summary>
    /// After an interface change, closes and reopens the options tab, which also drops the
    /// stale control views, and lands back on the interface page.
    /// </summary>
    public void ReopenOptionsForInterface()
    {
        if (_current < 0 || Tabs[_current].Id != "OPT")
        {
            return;
        }
        var optionsTab = _current;
        // Close runs first so that Open takes the first-open path, pausing again and rebuilding
        // state, before landing on the interface page.
        Close();
        Open(optionsTab);
        if (_pelbeniaShown)
        {
            _pelbenia?.OptionsScreen?.ShowPelbeniaPage();
        }
        else if (OptionsHost is { } host)
        {
            PelbeniaOptionsPanel.OpenOnInterface(host);
        }
    }

    /// <summary>The options tab's host.</summary>
    public OptionsHost? OptionsHost => _options?.Host;

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        if (_pelbeniaShown && _pelbenia?.AskBeforeLeaving(Close) == true)
        {
            return;
        }
        // Read before _current is cleared, because OptionsShowing depends on it.
        var leaving = OptionsShowing;
        GuiControlNode.PlaySound(5);
        if (_pelbeniaShown)
        {
            _pelbenia?.Hide();
        }
        else
        {
            CurrentBehavior?.Hidden();
        }
        _pelbeniaShown = false;
        // _current is still valid here; it's cleared only afterwards.
        if (_screens.TryGetValue(Tabs[_current].Gui, out var screen))
        {
            screen.Visible = false;
        }
        _current = -1;
        _root.Visible = false;
        OpenPrompts.Closed(this);
        _world.MenuClosed();
        // Unpauses after MenuClosed, undoing the single pause taken on the first open.
        _world.Unpause(PauseSource.Menu);
        Closed?.Invoke();
        // Options changed on the tab are saved once the menu has been left.
        if (leaving)
        {
            OptionsSavePoints.Reached(_world.Data.Options, OptionsEvent.HubClosed);
        }
    }

    private GuiView? Screen(string name)
    {
        if (_screens.TryGetValue(name, out var found))
        {
            return found;
        }
        var view = GuiView.Create(_gui, name);
        if (view is null)
        {
            return null;
        }
        view.StretchBackground = true;
        _root.AddChild(view);
        // Each close button first offers Back to the page's behavior, so a page can step back a
        // level and keep the menu open.
        _behaviors.TryGetValue(name, out var behavior);
        foreach (var tag in CloseButtons)
        {
            var button = view.Find(tag);
            if (button is not null)
            {
                button.Clicked += _ =>
                {
                    if (behavior?.Back() != true)
                    {
                        Close();
                    }
                };
            }
        }
        // Build runs after the view is parented and its close buttons are wired.
        behavior?.Build(view, this);
        _screens[name] = view;
        return view;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (_levelUp is { PelbeniaShown: true } levelUp)
        {
            if (Blocked?.Invoke() != true)
            {
                if (@event is InputEventJoypadButton or InputEventJoypadMotion)
                {
                    if (Confirm?.IsOpen != true && levelUp.HandlePad(@event))
                    {
                        GetViewport().SetInputAsHandled();
                    }
                    return;
                }
                // Only repeated presses are routed here; a first press falls through to MenuKey,
                // which sends it to the level-up dialogue.
                if (@event is InputEventKey { Pressed: true, Echo: true } levelKey && Confirm?.IsOpen != true)
                {
                    if (levelUp.HandleKey(levelKey))
                    {
                        GetViewport().SetInputAsHandled();
                    }
                    return;
                }
            }
        }

        // A pad event always counts as handled while the original level-up page shows, even when
        // it is blocked, so it never reaches the world behind the menu.
        if (_levelUp is { OriginalShown: true } original
            && @event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            if (Blocked?.Invoke() != true && Confirm?.IsOpen != true)
            {
                original.PadFeed(@event);
            }
            GetViewport().SetInputAsHandled();
            return;
        }
        // With 2D on top a confirmation box owns input too; ignore the pad exactly as MenuKey does the keys.
        if (_pelbeniaShown && IsOpen && @event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            if (Blocked?.Invoke() != true && Confirm?.IsOpen != true && !LevelUpOpen && _pelbenia!.HandlePad(@event))
            {
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        if (OriginalPadShown && @event is InputEventJoypadButton or InputEventJoypadMotion)
        {
            if (Blocked?.Invoke() != true && Confirm?.IsOpen != true)
            {
                _pad.Feed(@event, this);
            }
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only key presses go on; releases, and every key while something blocks input or the
        // confirm box is open, are left for other handlers.
        if (@event is not InputEventKey { Pressed: true } key || Blocked?.Invoke() == true || Confirm?.IsOpen == true)
        {
            return;
        }
        if (MenuKey(key))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    private bool MenuKey(InputEventKey key)
    {
        // Key repeats only drive the Pelbenia screen, for held scrolling; they never close, switch
        // tabs or open anything.
        if (key.Echo)
        {
            return _pelbeniaShown && IsOpen && !LevelUpOpen && _pelbenia!.HandleKey(key, action => Is(key, action));
        }
        if (LevelUpOpen)
        {
            return _levelUp!.HandleKey(key);
        }
        // A panel that captures keys (rebinding) takes whatever is pressed, Escape included.
        if (_optionsOverPelbenia >= 0 && _options is { Host: var overHost })
        {
            if (overHost.Top is { CapturesKeys: false } && (Is(key, "GUI") || Is(key, "Options")))
            {
                overHost.Top?.Escape();
            }
            else
            {
                overHost.HandleKey(key);
            }
            return true;
        }
        if (OptionsShowing && !_pelbeniaShown && _options is { Host: var host })
        {
            if (host.SubScreenOpen)
            {
                if (host.Top is { CapturesKeys: false } && (Is(key, "GUI") || Is(key, "Options")))
                {
                    host.Top?.Escape();
                }
                else
                {
                    host.HandleKey(key);
                }
                return true;
            }
            else if (!Is(key, "GUI") && host.HandleKey(key))
            {
                return true;
            }
        }
        // Scroll/browse keys go to the screen before closing and tab switching.
        if (IsOpen)
        {
            var handled = _pelbeniaShown
                ? _pelbenia!.HandleKey(key, action => Is(key, action))
                : CurrentBehavior?.HandleKey(key, action => Is(key, action)) == true;
            if (handled)
            {
                return true;
            }
        }
        if (IsOpen)
        {
            if (Is(key, "GUI"))
            {
                Close();
            }
            else if (Is(key, "PrevMenu"))
            {
                StepTab(-1);
            }
            else if (Is(key, "NextMenu"))
            {
                StepTab(1);
            }
            else if (Is(key, "ChangeChar") && _behaviors.TryGetValue(Tabs[_current].Gui, out var behavior)
                     && behavior is CharacterScreen charScreen && _screens.TryGetValue(Tabs[_current].Gui, out var view))
            {
                charScreen.ChangeCharacter(view, 1);
            }
            else
            {
                var index = TabFor(key);
                if (index is not { } tab)
                {
                    return false;
                }
                // The shown tab's own key closes the menu.
                if (index == _current)
                {
                    Close();
                }
                else
                {
                    Open(tab);
                }
            }
        }
        else if (Is(key, "GUI"))
        {
            OpenFromGuiKey();
        }
        else
        {
            if (TabFor(key) is not { } tab2)
            {
                return false;
            }
            Open(tab2);
        }
        return true;
    }

    /// <summary>Whether the original GUI pages own the pad.</summary>
    private bool OriginalPadShown =>
        IsOpen && !_pelbeniaShown && !_covered && !LevelUpOpen && _optionsOverPelbenia < 0;

    GuiView? IOriginalPadHost.PadView
    {
        get
        {
            // Null whenever the Pelbenia menu, a cover, level-up or save/load over Pelbenia owns
            // input.
            if (!OriginalPadShown || LevelUpOpen)
            {
                return null;
            }
            // The options tab's top panel owns the pad.
            if (OptionsShowing)
            {
                return _options?.Host.Top?.View;
            }
            return _current >= 0 && _screens.TryGetValue(Tabs[_current].Gui, out var view)
                ? CurrentBehavior?.PadView(view)
                : null;
        }
    }

    bool IOriginalPadHost.PadKey(InputEventKey key) => MenuKey(key);

    string? IOriginalPadHost.PadHint(UiNavCommand command)
    {
        if (!OriginalPadShown || LevelUpOpen)
        {
            return null;
        }
        if (OptionsShowing)
        {
            if (_options is not { Host: var host })
            {
                return null;
            }
            return host.SubScreenOpen
                ? OptionsHost.PadButtonTag(host, command)
                : command is UiNavCommand.Back ? "BTN_EXIT" : null;
        }
        // The screen's own hints come first.
        if (CurrentBehavior?.PadHint(command) is { } own)
        {
            return own;
        }
        return command switch
        {
            UiNavCommand.Back => "BTN_EXIT",
            _ => PadButtonTag(command),
        };
    }

    /// <summary>The hint buttons the current tab keeps for itself.</summary>
    bool IOriginalPadHost.PadHintKeepsButton(UiNavCommand command) =>
        OriginalPadShown && !LevelUpOpen && !OptionsShowing && _current >= 0
        && Tabs[_current].Gui switch
        {
            "character" => command is UiNavCommand.Accept or UiNavCommand.Tertiary,
            "abilities" => command == UiNavCommand.Secondary,
            _ => false,
        };

    int IOriginalPadHost.PadHintStrRef(UiNavCommand command) =>
        OriginalPadShown && !LevelUpOpen && !OptionsShowing && CurrentBehavior is { } behavior
            ? behavior.PadHintStrRef(command)
            : -1;

    GuiView? IOriginalPadHost.PadHintView
    {
        get
        {
            if ((this as IOriginalPadHost).PadView is { } padView)
            {
                return padView;
            }
            if (!OriginalPadShown || LevelUpOpen || OptionsShowing || _current < 0
                || !_screens.TryGetValue(Tabs[_current].Gui, out var view))
            {
                return null;
            }
            return CurrentBehavior?.PadHintView(view);
        }
    }

    ReadOnlySpan<UiNavCommand> IOriginalPadHost.PadHintOrder =>
        _current >= 0 && !OptionsShowing && Tabs[_current].Gui == "map"
            ? MapHintOrder
            : OriginalPadHints.DefaultOrder;

    /// <summary>The party-member switcher's pad button, when the page shows one.</summary>
    (string Tag, UiNavCommand Command)? IOriginalPadHost.PadSwitcher
    {
        get
        {
            if (!OriginalPadShown || LevelUpOpen || OptionsShowing || (this as IOriginalPadHost).PadHintView is not { } view)
            {
                return null;
            }
            var slot = view.Find("BTN_CHANGE1") is { Visible: true, Icon: not null } c1
                ? c1
                : view.Find("BTN_CHANGE2") is { Visible: true, Icon: not null } c2 ? c2 : null;
            if (slot is null)
            {
                return null;
            }
            if (view.Find("BTN_CHARRIGHT") is { Visible: true })
            {
                return ("BTN_CHARRIGHT", MemberCommand);
            }
            return view.Find("BTN_CHANGE2") is not null
                ? ("BTN_CHANGE2", MemberCommand)
                : ("BTN_CHANGE1", MemberCommand);
        }
    }

    bool IOriginalPadHost.PadCommand(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Back or UiNavCommand.Start:
                return SendAction("GUI", Key.Escape);
            case UiNavCommand.PrevTab:
                return PadStepTab("PrevMenu", Key.Q);
            case UiNavCommand.NextTab:
                return PadStepTab("NextMenu", Key.E);
            case UiNavCommand.NextMember:
                return SendAction("ChangeChar", Key.Tab);
            case UiNavCommand.Accept or UiNavCommand.Secondary or UiNavCommand.Tertiary:
            {
                // A grabbed item owns A until it drops.
                if (command == UiNavCommand.Accept && _pad.FocusIn((this as IOriginalPadHost).PadView) is not null)
                {
                    return false;
                }
                // The options panels own the face buttons while the options tab is up.
                if (OptionsShowing && !LevelUpOpen)
                {
                    return _options is { Host: var host } && OptionsHost.PadButton(host, command);
                }
                if (PadButtonTag(command) is { } tag
                    && (this as IOriginalPadHost).PadView?.Find(tag) is { Selectable: true } button
                    && button.IsVisibleInTree())
                {
                    return Click(button);
                }
                return false;
            }
            default:
                return false;
        }
    }

    private bool PadStepTab(string action, Godot.Key fallback)
    {
        var before = _current;
        SendAction(action, fallback);
        // The tab-switch click plays only when the tab actually changed.
        TabClickIfChanged(before);
        return true;
    }

    /// <summary>Opens a tab with the tab-switch click; a press that doesn't switch tabs stays silent.</summary>
    internal void OpenTabWithClick(MenuTabId kind)
    {
        var before = _current;
        Open(kind);
        TabClickIfChanged(before);
    }

    private void TabClickIfChanged(int before)
    {
        if (IsOpen && _current != before)
        {
            GuiControlNode.PlaySound(0);
        }
    }

    private static bool Click(GuiControlNode button)
    {
        button.Click();
        return true;
    }

    private bool SendAction(string action, Godot.Key fallback)
    {
        // When the action has no bound key, a synthetic press of the fallback key is sent so pad
        // commands still work.
        var key = _keys.PressOf(action, IsOpen ? InputContexts.PCGUI : InputContexts.PC) ?? new InputEventKey
        {
            Keycode = fallback,
            PhysicalKeycode = fallback,
            Pressed = true,
        };
        MenuKey(key);
        return true;
    }

    private string? PadButtonTag(UiNavCommand command)
    {
        if (_current < 0 || LevelUpOpen)
        {
            return null;
        }
        return Tabs[_current].Gui switch
        {
            "inventory" => command switch
            {
                UiNavCommand.Accept => "BTN_USEITEM",
                UiNavCommand.Secondary => "BTN_QUESTITEMS",
                _ => null,
            },
            "journal" => command switch
            {
                UiNavCommand.Accept => "BTN_QUESTITEMS",
                UiNavCommand.Secondary => "BTN_SORT",
                UiNavCommand.Tertiary => "BTN_SWAPTEXT",
                _ => null,
            },
            "messages" => command == UiNavCommand.Secondary ? "BTN_SHOW" : null,
            "map" => command switch
            {
                UiNavCommand.Accept => "BTN_PRTYSLCT",
                UiNavCommand.Secondary => "BTN_RETURN",
                _ => null,
            },
            "character" => command switch
            {
                UiNavCommand.Accept => "BTN_LEVELUP",
                UiNavCommand.Secondary when !AiBehaviours.Shown(_world) => "BTN_SCRIPTS",
                UiNavCommand.Tertiary => "BTN_AUTO",
                _ => null,
            },
            "abilities" when command == UiNavCommand.Secondary
                => AbilitiesTabScreen.NextViewTag(_screens.GetValueOrDefault("abilities")),
            _ => null,
        };
    }

    /// <summary>The pad's focused control, for the console.</summary>
    internal string? PadDescribe()
    {
        if (!OriginalPadShown)
        {
            return null;
        }
        var view = (this as IOriginalPadHost).PadView
            ?? (_current >= 0 ? _screens.GetValueOrDefault(Tabs[_current].Gui) : null);
        var selected = OptionsShowing
            ? _options?.Host.Top?.SelectedName
            : CurrentBehavior?.PadSelected;
        return OriginalPadInput.Describe("menu", view, _pad.FocusIn(view), selected);
    }

    /// <summary>Save or load from the Pelbenia menu's options, through the shared options window.</summary>
    internal void PelbeniaOptionsSaveLoad(Pelbenia.Core.World.SaveLoadMode mode)
    {
        if (_options?.Host is not { } host || _optionsOverPelbenia >= 0)
        {
            return;
        }
        // When the Pelbenia menu has its own save/load screen, it draws that screen through the
        // hub's services, and the GUI page is never covered.
        if (PelbeniaUi.Uses(UiScreen.SaveLoad) && _pelbenia is { } pelbenia)
        {
            InGameOptionsHub.OpenSaveLoad(host, mode, services => pelbenia.OpenSaveLoad(mode, services, host.Confirm));
            return;
        }
        // Records the options stack depth before the save/load window is pushed. OnOptionsPopped
        // restores the menu only once the stack falls back to this depth.
        var before = _optionsOverPelbenia = host.Count;
        _pelbenia?.SetCovered(true);
        if (_top is not null)
        {
            _top.Visible = false;
        }
        _root.Visible = true;
        host.Popped += OnOptionsPopped;
        // Back out of a failed open too, which leaves the host intact.
        if (!InGameOptionsHub.OpenSaveLoad(host, mode, null) || host.Count <= before)
        {
            OnOptionsPopped();
        }
    }

    private void OnOptionsPopped()
    {
        // Ignores pops of deeper windows: it restores only when the host's stack is back at or
        // below the depth it had before the save/load window.
        if (_optionsOverPelbenia < 0 || _options?.Host is not { } host || host.Count > _optionsOverPelbenia)
        {
            return;
        }
        host.Popped -= OnOptionsPopped;
        _optionsOverPelbenia = -1;
        if (_top is not null)
        {
            _top.Visible = true;
        }
        _root.Visible = IsOpen && !_covered && !_pelbeniaShown;
        _pelbenia?.SetCovered(_covered);
    }

    internal void PelbeniaOptionsQuit()
    {
        InGameOptionsHub.QuitGame(_world.Data.Options, Confirm, _gui, QuitToMainMenu);
    }

    public System.Action? ReportProblem { get; set; }
    public System.Action? QuitToMainMenu { get; set; }

    /// <summary>
    /// Null while the Pelbenia menu shows the tab, so page behaviors never see its input.
    /// </summary>
    private MenuScreen? CurrentBehavior =>
        _current >= 0 && !_pelbeniaShown && _behaviors.TryGetValue(Tabs[_current].Gui, out var behavior) ? behavior : null;

    private int? TabFor(InputEventKey key)
    {
        for (var i = 0; i < Tabs.Length; i++)
        {
            if (Is(key, Tabs[i].KeyAction))
            {
                return i;
            }
        }
        return null;
    }

    private bool Is(InputEventKey key, string action) =>
        _keys.Is(key, action, IsOpen ? InputContexts.PCGUI : InputContexts.PC);

    /// <summary>Whether the options tab is the one shown.</summary>
    private bool OptionsShowing =>
        _current >= 0 && Tabs[_current].Gui == OptionsGui;
}
