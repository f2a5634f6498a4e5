using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Core.Ui;
using Godot;
using Pelbenia.Core.Diagnostics;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The in-game hud: party status, the active combat line, the targeting boxes. Everything it
/// shows is already computed in the core. This class renders what the core says.
/// </summary>
public partial class Hud : Node, IHudPadSource
{
    /// <summary>Where this node's file starts to play here. Called once by the core node, after its file has spawned it.</summary>
    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui, GameMenu menu, Func<Pelbenia.Game.World.InteractionController> interaction, Func<Camera3D> camera)
    {
        _world = world;
        _gui = gui;
        _interaction = interaction;
        _camera = camera;
        _uiLayer = ui;
        TslLayout = world.Data.Install.Game == GameKind.TSL;
        _padLayoutExists = gui.Layout(OriginalPadHud.LayoutName(world.Data.Install.Game)) != null;
        _line = world.CombatLine;

        // PC panel: the game's own hud layout, placed under the rest of the UI layer.
        _view = TslLayout
            ? GuiView.Create(gui, "mipc28x6_p") ?? throw new InvalidOperationException("The game has no mipc28x6.gui.")
            : GuiView.Create(gui, "mipc28x6") ?? throw new InvalidOperationException("The game has no mipc28x6.gui.");
        ui.AddChild(_view);
        // Moved to index 0 so the hud panel draws beneath every other child of the UI layer.
        ui.MoveChild(_view, 0);
        if (TslLayout)
        {
            // Each control anchors by the mode its tag belongs to.
            _view.AnchorJallevex(
                control => JallevexHudLayout.ModeOf(control.Tag));
        }
        else if (gui.Layout("mipc216x12") is GuiFile upscale)
            _view.AnchorLike(upscale);
        AddK1FormBox();

        // Controls without a runtime data source stay hidden until one is wired.
        foreach (string tag in Hidden.Concat(TargetControls))
            SetVisible(tag, false);
        for (int slot = 1; slot <= 3; slot++)
        {
            foreach (string name in SlotControls)
                SetVisible($"{name}{slot}", false);

            if (TslLayout)
            {
                foreach (string bar in new[] { "PB_VIT", "PB_FORCE" })
                    if (_view.Find($"{bar}{slot}") is { } bound)
                        bound.ProgressCropped = true;
            }

            // Copied per iteration so each click handler keeps its own slot; the loop variable's
            // final value would be 4, past the last slot.
            int clickedSlot = slot;
            // Left click on the leader's portrait opens their menu, on another member's takes control.
            if (_view.Find($"BTN_CHAR{slot}") is { } portrait)
                portrait.Clicked += _ =>
                {
                    // A negative index means no member sits in the slot, so the click does
                    // nothing.
                    int slotIndex = MemberInSlot(clickedSlot);
                    if (slotIndex == 0)
                        OpenLeaderMenu();
                    else if (slotIndex > 0)
                        TakeControl(slotIndex);
                };

            // A separate copy for the tooltip closure, for the same reason as the click's slot
            // copy.
            int tooltipSlot = slot;
            if (_view.Find($"BTN_CHAR{slot}") is { } charButton)
            {
                // Recomputed each time it is shown.
                charButton.TooltipProvider = () => PortraitTooltipText(tooltipSlot);
                // Live tooltips call the provider again while shown, so hit points or experience
                // changing under the cursor update the text.
                charButton.TooltipLive = true;
            }

            // Status overlays sit over the portrait button; making them unclickable lets clicks
            // reach the portrait beneath.
            foreach (string prefix in StatusOverlays)
                if (_view.Find(prefix + slot) is { } overlay)
                    overlay.Clickable = false;
        }

        _menu = menu;
        menu.Closed += OnMenuClosed;
        for (int t = 0; t < GameMenu.Tabs.Length; t++)
        {
            // Captured copy of the tab index; the handler runs long after the loop has finished.
            int tab = t;
            if (_view.Find("BTN_" + GameMenu.Tabs[t].Id) is { } button)
                button.Clicked += _ => menu.Open(tab);
        }
        // Every part of a target box takes a click, not just its name.
        for (int box = 0; box < _boxes.Length; box++)
        {
            // Captured copy of the box index, shared by every handler wired for this box.
            int targetBox = box;
            GuiControlNode? head = _view.Find($"BTN_TARGET{box}");
            if (head != null)
            {
                // Target box parts click without the usual sound.
                head.ClickSilent = true;
                head.Clicked += _ => RunBox(targetBox, ShiftHeld());
            }
            if (_view.Find($"BTN_TARGETUP{box}") is { } up)
            {
                up.ClickSilent = true;
                up.Clicked += _ => StepBox(targetBox, -1);
            }
            if (_view.Find($"BTN_TARGETDOWN{box}") is { } down)
            {
                down.ClickSilent = true;
                down.Clicked += _ => StepBox(targetBox, 1);
            }
            if (_view.Find($"LBL_TARGET{box}") is { } label)
            {
                label.ClickSilent = true;
                label.Clicked += _ => RunBox(targetBox, ShiftHeld());
            }
            // The whole box scrolls the list; the head button owns the other parts.
            foreach (GuiControlNode part in BoxParts(box))
            {
                // The head is the parent of the other parts; a null head leaves them with no
                // parent control.
                if (part != head)
                    part.ParentControl = head;
                // Every part, head included, forwards wheel steps, so scrolling anywhere over the
                // box moves its list.
                part.Wheel += (_, step) => WheelBox(targetBox, step);
            }
        }
        if (_view.Find("TB_PAUSE") is { } pause)
            pause.Clicked += _ => PauseScreen.TogglePlayerPause(world, "TB_PAUSE");

        // Disengages the leader.
        if (_view.Find("BTN_CLEARALL") is { } clearAll)
            clearAll.Clicked += _ =>
            {
                if (world.Leader is { } leader)
                    world.Disengage(leader);
            };

        // Clears one of the leader's queued actions.
        GuiControlNode? clearOne = _view.Find("BTN_CLEARONE");
        GuiControlNode? clearOne2 = _view.Find("BTN_CLEARONE2");
        // Either clear-one button, when present, runs the same action; a missing one is skipped.
        foreach (GuiControlNode? clear in new[] { clearOne, clearOne2 })
            if (clear != null)
                clear.Clicked += _ =>
                {
                    if (world.Leader is { } leader)
                        world.ClearOneAction(leader);
                };

        for (int i = 0; i < 4; i++)
            if (_view.Find($"LBL_QUEUE{i}") is { } queued)
                queued.Clickable = false;
        if (_view.Find("TB_SOLO") is { } solo)
        {
            // The toggle takes no keyboard focus.
            solo.Focusable = false;
            solo.Clicked += toggle =>
            {
                // The checked state is reset to the current solo mode before the request is
                // raised, so the box shows the core's state and not the click's own toggle.
                toggle.Checked = world.Party.SoloMode;
                SoloModeRequested?.Invoke();
            };
        }

        if (_view.Find("TB_STEALTH") is { } stealth)
        {
            stealth.Focusable = false;
            stealth.Clicked += toggle =>
            {
                // As with solo, the box mirrors the leader's shown stealth state, with no leader
                // reading as unchecked.
                toggle.Checked = world.Leader is { } leader && leader.StealthShown;
                StealthRequested?.Invoke();
            };
        }

        if (_view.Find("BTN_SWAPWEAPONS") is { } weapons)
        {
            weapons.Clicked += toggle =>
            {
                // The swap button is a toggle in the layout but acts as a plain button, so it is
                // unchecked at once.
                toggle.Checked = false;
                RequestWeaponSwap();
            };
            weapons.TooltipProvider = () => ControlTooltips.SwapWeapons(world.Data.Install.Game) is { } tip
                ? ControlTooltips.Text(tip, id => world.Data.Tlk.GetString(id), world.Data.KeyMap, InputContexts.PC)
                : null;
        }

        BuildMinimap(menu);
        _topRow = new HudTopRow(_view, gui.Layout(OriginalPadHud.LayoutName(world.Data.Install.Game)), world.Data.Install.Game == GameKind.TSL,
            GameMenu.Tabs.Select(tab => MenuButtonTag(tab.Id)).Prepend("LBL_MENUBG"));

        // The first two clear-space groups for the band; the corner panel is appended later once
        // it exists.
        _pcBandGroups = [_topRow.ToolbarAndNotices, _topRow.Minimap];

        // The pc combat message is the band's line now: the engine's own label pair
        // shows nothing.
        foreach (string tag in new[] { "LBL_CMBT" + "MODE" + "MSG", "LBL_CMBT" + "MSG" + "BG" })
            if (_view.Find(tag) is { } strip)
                strip.Modulate = Colors.Transparent;
        // Tlk lookups take an unsigned id; the line's string reference is cast here.
        _lineText = id => world.Data.Tlk.GetString((uint)id);

        // The combat band, added last so it draws over the panel.
        _band = new OriginalCombatBand(gui, world.Data, () => world.Data.Options.Pelbenia.ControllerScheme);
        // Added after every other child of the view so it draws on top of the panel.
        _view.AddChild(_band);
        BuildReticles();
        InitActionBar();

        // Subscribed only after every control is built, then refreshed once so the first frame is
        // correct before any event fires.
        world.PartyChanged += RefreshParty;
        world.PauseChanged += RefreshPause;
        RefreshParty();
        RefreshPause();
    }

    public override void _ExitTree()
    {
        // Unsubscribed here because the world outlives this node; left subscribed, it would call
        // into a freed view.
        _world.PartyChanged -= RefreshParty;
        _world.PauseChanged -= RefreshPause;
        if (_menu != null)
            _menu.Closed -= OnMenuClosed;
        _view.QueueFree();
        FreePelbeniaView();
        FreePadView();
    }

    public override void _Process(double delta)
    {
        // Inside a mini-game only the Pelbenia view is updated.
        if (_world.InMiniGame)
        {
            // The Pelbenia view still runs inside a mini-game; every other update is skipped.
            UpdatePelbeniaView((float)delta);
            return;
        }

        using var profileHud = Profiler.Scope("Hud");
        SyncView();
        // Slot layout depends on whether the Pelbenia view is in use, which can change at runtime; a
        // mismatch rebuilds the party slots.
        if (_tslSlots != (TslLayout && !UsesPelbeniaView))
            RefreshParty();
        UpdateBars();
        UpdatePortraits();
        // The combat line's clock stands still on a paused frame.
        _world.TickCombatLine(_world.IsPaused ? 0f : (float)delta);
        UpdateStatus();
        UpdateSolo();
        UpdateStealth();
        // The target's badge under the band: extra panel controls, built once.
        if (TargetWidget == TargetWidgetMode.Cornered && !UsesPelbeniaView && !PadViewShown && _cornerPanel == null)
            _cornerPanel = BuildCornerPanel();
        _gutter.Update(_view);
        // The top row is placed after the corner panel exists, so it can keep clear of it.
        _topRow?.Place(CornerPanelRect());
        UpdateTarget((float)delta);
        UpdateCombat();
        UpdateActionBar((float)delta);
        UpdateMenuButtons();
        UpdateMinimap();
        UpdateNotifications((float)delta);
        UpdatePadView();
        UpdatePelbeniaView((float)delta);
    }

    /// <summary>The in-game map gui's minimap view, beside the arrow that turns at its middle.</summary>
    void BuildMinimap(GameMenu menu)
    {
        SetVisible("LBL_MAPVIEW", false);
        SetVisible("LBL_ARROW", false);
        if (_view.Find("LBL_MAPVIEW") is { } view && view.GetParent() is { } parent)
        {
            _minimap = new MinimapView { Name = "Minimap", Visible = false };
            // The arrow may be absent; null is passed through when the layout has no LBL_ARROW.
            _minimap.Initialize(_gui, view, _view.Find("LBL_ARROW"));
            parent.AddChild(_minimap);
            // Over the view, under its border.
            if (_view.Find("LBL_MAPBORDER") is { } border)
                parent.MoveChild(_minimap, border.GetIndex());
            // Load the area's map texture once up front.
            if (_world.Map is { } map)
                _gui.Texture(map.Info.Texture);
        }

        // Yields -1 when no MAP tab exists; the handler then passes -1 to Open.
        int mapTab = Array.FindIndex(GameMenu.Tabs, t => t.Id == "MAP");
        if (_view.Find("BTN_MINIMAP") is { } toggle)
        {
            toggle.Clicked += _ => menu.Open(mapTab);
        }
    }

    void UpdateMinimap()
    {
        // The toggle button shows whenever a map exists and the option is on, even while the map
        // itself is disabled.
        bool toggleShown = _world.Map != null && _world.Data.Options.Game.MiniMap;
        bool shown = toggleShown && !_world.MapDisabled;
        SetVisibleIfChanged("BTN_MINIMAP", toggleShown);
        SetVisibleIfChanged("LBL_MAPBORDER", shown);
        MinimapShown = shown;
        if (_minimap == null)
            return;
        if (_minimap.Visible != shown)
            _minimap.Visible = shown;
        _minimap.Map = shown ? _world.Map : null;
        if (!shown)
            return;
        // The heading in degrees, from the camera's up vector.
        float heading = 0f;
        // The given camera is preferred; the viewport's active camera is used when it returns
        // null.
        if ((_camera() ?? _view.GetViewport().GetCamera3D()) is { } camera)
        {
            Vector3 up = camera.GlobalBasis.Y;
            // A camera looking straight along the vertical axis has no horizontal up component, so
            // the heading stays 0 rather than taking atan2 of zeros.
            if (up.X != 0 || up.Z != 0)
                heading = Mathf.RadToDeg(Mathf.Atan2(-up.X, -up.Z));
        }
        MinimapHeading = heading;
        _minimap.UpdateFrame(heading);
    }

    void UpdateMenuButtons()
    {
        bool shown = !_world.Data.Options.Game.HideInGameGui;
        foreach (MenuTab tab in GameMenu.Tabs)
            SetVisibleIfChanged(MenuButtonTag(tab.Id), shown);
        SetVisibleIfChanged("LBL_MENUBG", shown);
    }

    void UpdateCombat()
    {
        bool combat = _world.InCombatMode;
        foreach (string tag in CombatPanel)
            SetVisibleIfChanged(tag, combat);

        // The queued rounds, up to four of them, read from the core's own queue.
        int count = 0;
        bool active = false;
        if (combat && _world.Leader is { } leaderRow)
        {
            (count, active) = _world.CombatQueue(leaderRow, _queueEntries);
        }
        // With no combat or no leader, the count is 0 and every queue label hides.
        QueueCount = count;
        QueueActive = active;
        for (int i = 0; i < 4; i++)
        {
            SetVisibleIfChanged($"LBL_QUEUE{i}", i < count);
            if (i < count)
            {
                // The icon is only looked up when the queued entry changes, not every frame.
                if (_queueIcons[i] != _queueEntries[i])
                {
                    _queueIcons[i] = _queueEntries[i];
                    (string? decorator, string action) = Pelbenia.Core.World.CombatRules.QueueIcon(_world, _queueEntries[i].GetValueOrDefault());
                    // The decorator texture is preferred; the action's texture is the fallback
                    // when there is no decorator or it fails to load.
                    _queueTextures[i] = (decorator == null ? null : _gui.Texture(decorator)) ?? _gui.Texture(action);
                    _queueItemIcons[i] = (decorator == null ? null : _gui.ItemIcon(decorator)) ?? _gui.ItemIcon(action);
                    if (_view.Find($"LBL_QUEUE{i}") is { } queueControl)
                        queueControl.Icon = _queueTextures[i];
                }
                // The first row dims while the queue isn't active.
                if (_view.Find($"LBL_QUEUE{i}") is { } queued)
                    queued.Modulate = new Color(1, 1, 1, i == 0 && !active ? 0.25f : 1f);
            }
        }

        // The line hears when the combat panel opens and closes.
        if (!combat && _wasCombat)
            _line.PanelHidden();
        else if (combat && !_wasCombat)
            _line.PanelShown();
        _wasCombat = combat;
        _world.PushCombatStatus();
        SetVisibleIfChanged("LBL_CMBT" + "MODE" + "MSG", combat);
        SetVisibleIfChanged("LBL_CMBT" + "MSG" + "BG", combat);
        // Push the line only when it changed.
        if (_view.Find("LBL_CMBT" + "MODE" + "MSG") is { } status
            && (_lineShown != _line.StrRef
                || _lineColor != _line.Color
                || _lineAlpha != _line.Alpha
                || !ReferenceEquals(_lineLabel, status)))
        {
            _lineShown = _line.StrRef;
            _lineColor = _line.Color;
            _lineAlpha = _line.Alpha;
            _lineLabel = status;
            // A string reference of 0 stands for no message and clears the label.
            status.Text = _line.StrRef != 0 ? _world.Data.Tlk.GetString((uint)_line.StrRef) : "";
            status.TextColor = new Color(_line.Color.R, _line.Color.G, _line.Color.B, _line.Alpha);
            status.QueueRedraw();
        }
        UpdateCombatBand(combat);
    }

    /// <summary>
    /// The pc panel's combat line as a band, plus the target's badge under it when that
    /// panel exists. The band pushes the clear spaces of whichever view is shown.
    /// </summary>
    void UpdateCombatBand(bool combat)
    {
        if (_band == null)
            return;
        _band.Update(combat && !UsesPelbeniaView, _line, _lineText, _view.Size);
        // The length checks append the corner panel once: it must have its three parts, and the
        // group list grows only from two to three.
        if (_cornerPanel is { Length: 3 } && _pcBandGroups.Length < 3)
            _pcBandGroups = [.. _pcBandGroups, _cornerPanel];
        // The pc view's push is the shown one unless the pad view is up, in which case the pad's
        // result replaces it.
        BandPushed = _band.PushClear(_view, _pcBandGroups, !PadViewShown);
        if (_padHud != null)
        {
            // Both views are pushed every frame so the hidden one stays laid out, but only the
            // visible one's result counts.
            int padPushed = _band.PushClear(_padHud.View, _padHud.BandGroups, PadViewShown);
            if (PadViewShown)
                BandPushed = padPushed;
        }
    }

    /// <summary>Whether the pc panel's combat band is up this frame, and where its bottom edge is.</summary>
    internal bool CombatBandShown => _band?.Visible == true;
    internal float CombatBandBottom => _band?.Bottom ?? 0f;

    int BandPushed { get; set; }

    /// <summary>
    /// The band after a frame, for the check the trace runs: where it is and which
    /// clear spaces it pushed.
    /// </summary>
    internal string DescribeCombatBand()
    {
        if (_band is not { Shown: { } rect })
            return "combatband: shown=0";
        string[] kinds = PadViewShown ? ["notices", "minimap", "corner"] : ["toolbar", "minimap", "corner"];
        // Bit i of BandPushed marks kinds[i]; for example a value of 5 means toolbar and corner on
        // the pc view.
        string pushed = string.Join(",", kinds.Where((_, i) => (BandPushed & (1 << i)) != 0));
        return FormattableString.Invariant(
            $"combatband: shown=1 text=\"{_band.Text}\" rect={rect.Position.X:0},{rect.Position.Y:0},{rect.Size.X:0},{rect.Size.Y:0} pushed={(pushed.Length > 0 ? pushed : "none")}");
    }

    /// <summary>Control tags that end in a member number, built once.</summary>
    static string Numbered(string prefix, int n)
    {
        // Each prefix starts with room for eight numbers.
        if (!NumberedTags.TryGetValue(prefix, out string[]? tags))
            NumberedTags[prefix] = tags = new string[8];
        // Grows to fit when n is 8 or more; the resized array is stored back because Resize makes
        // a new one.
        if (n >= tags.Length)
            Array.Resize(ref tags, n + 1);
        NumberedTags[prefix] = tags;
        // Each tag string is built the first time and reused after, so per-frame lookups build no
        // new strings.
        return tags[n] ??= prefix + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>BTN_ based menu button tags, built once.</summary>
    static string MenuButtonTag(string tabId)
        => MenuButtonTags.TryGetValue(tabId, out string? tag) ? tag : MenuButtonTags[tabId] = "BTN_" + tabId;

    void SetVisibleIfChanged(string tag, bool visible)
    {
        // The visibility is written only when it differs, so no change is signalled on frames
        // where nothing changed.
        if (_view.Find(tag) is { } control && control.Visible != visible)
            control.Visible = visible;
    }

    void SetVisible(string tag, bool visible)
    {
        if (_view.Find(tag) is { } control)
            control.Visible = visible;
    }

    /// <summary>
    /// Takes control of a party member: the character must be here, not the leader,
    /// and have hit points left.
    /// </summary>
    void TakeControl(int index)
    {
        IReadOnlyList<CreatureObject> members = _world.PartyMembers;
        // Index 0 is the leader and is refused, as are indexes out of range and members below one
        // hit point.
        if (index > 0 && index < members.Count && members[index].CurrentHitPoints >= 1)
            _world.SwitchPartyLeader(index, true);
    }

    /// <summary>
    /// The leader's portrait click: the character page when the leader can level up,
    /// otherwise the equipment page.
    /// </summary>
    public void OpenLeaderMenu()
    {
        if (_menu == null || _world.Leader is not { } leader)
            return;
        string tab = LevelRules.CanLevelUp(_world, leader) ? "CHAR" : "EQU";
        _menu.Open(Array.FindIndex(GameMenu.Tabs, t => t.Id == tab));
    }

    void UpdateStatus()
    {
        bool leaderActive = false, anyActive = false;
        // One status per slot: dead, level up, then debilitated.
        for (int slot = 1; slot <= 3; slot++)
        {
            int memberSlot = MemberInSlot(slot);
            CreatureObject? member = MemberAt(slot);
            int status = 0;
            if (member != null)
            {
                // Dead wins over every other status; a living member with no hit points counts as
                // dead too.
                if (member.IsDead || member.CurrentHitPoints < 1)
                {
                    status = 1;
                }
                else if (LevelRules.CanLevelUp(_world, member))
                {
                    // Members set to auto-level level up here, but only while the hud is shown;
                    // they get no status marker.
                    if (!_world.HudAutoLevels(member))
                        status = 4; // manual mode: the hud invites a manual level-up
                    else if (HudShown)
                        _world.HudAutoLevel(member);
                }
                else if (CharacterRules.IsDebilitated(_world, member))
                    status = 2;
            }
            _slotStatus[slot] = status;
            SetVisibleIfChanged($"LBL_DEBILATATED{slot}", status == 2);
            SetVisibleIfChanged($"LBL_LVLUPBG{slot}", status == 4);
            SetVisibleIfChanged($"LBL_LEVELUP{slot}", status == 4);
            // The set records each member once, so the notice plays the first time the marker
            // shows and not again.
            if (status == 4 && HudShown && _levelUpSounded.Add(member!))
                // Once per member as the level-up marker shows.
                _world.Notify(NotificationType.LevelUpSound, 0);
            UpdatePips(slot, member, status);
            if (status == 2)
            {
                anyActive = true;
                // Slot 0 in MemberInSlot is the leader, so a debilitated leader sets both flags.
                if (memberSlot == 0)
                    leaderActive = true;
            }
        }

        _line.UpdateParty(leaderActive, anyActive);
    }

    void UpdatePips(int slot, CreatureObject? member, int status)
    {
        if (_view.Find($"LBL_CHAR{slot}") is { } portrait)
            DrawPips(_view, portrait, slot, member, status, _pipsShown);
    }

    /// <summary>
    /// The stacked effect pips over a panel's portrait: the counts of increasing and
    /// reducing effect icons, drawn with the art of the panel's effect labels.
    /// </summary>
    internal void DrawPips(
        GuiView view, GuiControlNode portrait, int slot, CreatureObject? member, int status,
        (CreatureObject? Member, int Status, int IconsVersion)[] shown)
    {
        // Redrawn only when the member, its status or its effect icons change.
        int version = member?.EffectIconsVersion ?? 0;
        // Compared by reference, so another member in the slot redraws even if status and version
        // match.
        if (ReferenceEquals(shown[slot].Member, member) && shown[slot].Status == status && shown[slot].IconsVersion == version)
            return;
        shown[slot] = (member, status, version);
        // Overlays are cleared before the null check, so an emptied slot loses its old pips.
        portrait.ClearOverlays();
        if (member == null)
            return;
        (int inc, int red) = HudEffectPips.Count(status, member.EffectIcons, _world.Data.Get2DA("effecticon"));
        AddPips(view, portrait, slot, $"LBL_CMBTEFCTINC{slot}", inc, true);
        AddPips(view, portrait, slot, $"LBL_CMBTEFCTRED{slot}", red, false);
    }

    void AddPips(GuiView view, GuiControlNode portrait, int slot, string labelTag, int count, bool inc)
    {
        if (count == 0 || view.Find(labelTag) is not { } label)
            return;
        if (label.Definition.Border?.Fill is not { Length: > 0 } art)
            return;
        if (_gui.Texture(art) is not { } icon)
            return;
        GuiRect cs = portrait.Definition.Extent;
        GuiRect ls = label.Definition.Extent;
        int x = ls.Left - cs.Left;
        int top = ls.Top - cs.Top;
        // The returned count can be below the requested count; only that many pip positions in
        // _pipYs are filled.
        int n = HudEffectPips.Place(slot == 1, inc, count, top, cs.Height, ls.Height, _pipYs);
        for (int i = 0; i < n; i++)
            portrait.AddOverlay(icon, new Rect2(x, _pipYs[i], ls.Width, ls.Height));
    }

    /// <summary>Raised when the solo toggle is clicked.</summary>
    public Action? SoloModeRequested { get; set; }

    void UpdateSolo()
    {
        if (_soloToggle == null
            && _view.Find("TB_SOLO") is { } toggle)
            _soloToggle = toggle;
        if (_soloToggle is not { } control)
            return;

        bool needed = _world.Party.Members.Count > 0;
        if (control.Visible != needed)
            control.Visible = needed;
        control.Checked = _world.Party.SoloMode;
    }

    /// <summary>Raised when the stealth toggle is clicked.</summary>
    public Action? StealthRequested { get; set; }

    void UpdateStealth()
    {
        if (_stealthToggle == null
            && _view.Find("TB_STEALTH") is { } toggle)
            _stealthToggle = toggle;
        if (_stealthToggle is not { } control)
            return;

        CreatureObject? leader = _world.Leader;
        bool needed = _world.CanToggleStealth(leader);
        if (control.Visible != needed)
            control.Visible = needed;
        control.Checked = leader is { StealthShown: true };
    }

    void RefreshPause()
    {
        // Only player or script pauses check the box; pauses from other sources leave it
        // unchecked.
        if (_view.Find("TB_PAUSE") is { } pause)
            pause.Checked = (_world.PausedBy & (PauseSource.Player | PauseSource.Script)) != 0;
    }

    void RefreshParty()
    {
        _tslSlots = TslLayout && !UsesPelbeniaView;
        for (int slot = 1; slot <= 3; slot++)
        {
            CreatureObject? member = MemberAt(slot);
            foreach (string name in SlotShown)
                SetVisible($"{name}{slot}", member != null);
        }
        // Clearing the cache forces every portrait texture to be set again on the next update.
        Array.Clear(_portraitShown);
        UpdatePortraits();
        UpdateBars();
    }

    /// <summary>The portrait's tooltip text, cached until the member's shown values change.</summary>
    string? PortraitTooltipText(int slot, bool requireButton = true)
    {
        CreatureObject? member = MemberAt(slot);
        if (member == null || (requireButton
            && _view.Find($"BTN_CHAR{slot}") is not { Visible: true }))
            return null;

        int level = LevelRules.TotalLevel(member);
        ref var cell = ref _tooltipShown[slot];
        // The name is compared by reference, and any change in hit points, force, level or
        // experience rebuilds the text.
        if (cell.Text == null || cell.Member != member || !ReferenceEquals(cell.Name, member.Name)
            || cell.Points != member.HitPointsWithTemporary || cell.MaxPoints != member.MaxHitPoints
            || cell.Force != member.CurrentForcePoints || cell.MaxForce != member.MaxForcePoints
            || cell.Level != level || cell.Xp != member.Experience)
        {
            TlkFile tlk = _world.Data.Tlk;
            cell = (member, member.Name, member.HitPointsWithTemporary, member.MaxHitPoints,
                member.CurrentForcePoints, member.MaxForcePoints, level, member.Experience,
                PortraitTooltip.Text(PortraitTooltip.Of(_world.Data, member), id => tlk.GetString(id)));
        }
        return cell.Text;
    }

    void UpdatePortraits()
    {
        for (int slot = 1; slot <= 3; slot++)
        {
            CreatureObject? member = MemberAt(slot);
            if (member == null)
                continue;
            if (_view.Find($"LBL_CHAR{slot}") is not { } portrait)
                continue;
            // Only when the portrait changes.
            string portraitRes = ObjectAppearance.PortraitTexture(_world.Data, member) ?? "";
            // A member with no portrait maps to an empty string, which is compared like any other
            // name.
            if (portraitRes != _portraitShown[slot])
            {
                _portraitShown[slot] = portraitRes;
                // The layout's own fill is hidden so only the portrait texture shows.
                portrait.HideFill = true;
                portrait.Icon = _gui.Texture(portraitRes);
            }
        }
    }

    void UpdateBars()
    {
        for (int slot = 1; slot <= 3; slot++)
        {
            CreatureObject? member = MemberAt(slot);
            if (member == null)
                continue;

            if (_view.Find($"PB_VIT{slot}") is { } vitality)
            {
                vitality.Value = PointsBar.HudVitality(member);
                // The fill's colour tells a healthy bar from a poisoned one.
                if (TslLayout)
                    vitality.ProgressColor = member.Poisoned ? TslVitalityPoisoned : TslVitality;
                else
                    vitality.ProgressFill = TargetPresentation.VitalityBarFill(member);
            }
            if (_view.Find($"PB_FORCE{slot}") is { } force)
                force.Value = PointsBar.Force(member);
        }
    }

    void UpdateTarget(float delta)
    {
        for (int i = 0; i < _boxFlash.Length; i++)
        {
            // Flash timers count down to zero and stop there; they never go negative.
            if (_boxFlash[i] > 0)
                _boxFlash[i] = Math.Max(0f, _boxFlash[i] - delta);
        }
        _boxReason.Tick(delta);
        UpdateTargetGroup();
    }
}
