/*
 * Runs the equip screen, which has two modes: browsing the paper doll of slots, and picking a
 * replacement item for one slot. Selecting is true exactly while _selection is set. ClickSlot
 * enters picking, and Leave ends it with or without committing. The focused slot index is kept in
 * the campaign's menu state (State.EquipSlotIndex), not on this node. PointSlot, BuildList and
 * UpdateHeaderAndPrompts all read it through Slot. Create must set _world and _gui before the node
 * enters the tree, because _Ready reads them. The menu then drives the screen through Opened,
 * Refresh, LeaderChanged, Left and the input handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui.Menu;

// The equip screen. A paper doll of the equip slots next to the list of items that fit the
// focused slot, with the picked item's description and the weapon stats.
public partial class UiEquipScreen : Control, IUiMenuScreen
{
    /// <summary>
    /// Create instantiates this scene as UiEquipScreen, so the scene's root node must carry this
    /// script.
    /// </summary>
    public const string ScenePath = "res://Ui/Menu/EquipScreen.tscn";

    // "Equip" and the attack-roll notice.
    private const int EquipStrRef = 31387;
    private const int AttackModifierStrRef = 38566;

    // "DEF".
    private const int DefStrRef = 32170;

    // The weapon slots of both sets.
    private const int RightWeaponSlot = 4;
    private const int LeftWeaponSlot = 5;
    private const int RightWeapon2Slot = 18;
    private const int LeftWeapon2Slot = 19;

    // The two second-set badges, one a circled "1" and the other a circled "2".
    private readonly UiSetBadge[] _setBadges = new UiSetBadge[2];
    /// <summary>
    /// The entries line up by index with _setBadges; _Ready gives badge i the rectangle
    /// SetBadgeRects[i].
    /// </summary>
    private static readonly Rect2[] SetBadgeRects = [new Rect2(1548, 406, 48, 48), new Rect2(1548, 530, 48, 48)];

    // The swap button's prompt.
    private static readonly Prompt SwapPrompt = new("", PadButton.West, null, InputContexts.PCGUI,
        null, MouseInput.Left);

    /// <summary>
    /// This is the only mode flag: every browse-or-pick branch tests whether a selection exists.
    /// </summary>
    private bool Selecting => _selection != null;
    private InGameMenuState State => _world.Campaign.Menu;
    private EquipSlot Slot => State.EquipSlot;

    public Control Control => this;

    // Where the two-set layout puts each slot-area control; the one-set rectangles are read
    // from the scene when it is ready.
    private readonly Dictionary<Control, Rect2> _oneSetLayout = [];
    /// <summary>
    /// Each name is a child of the "Slots" node; a name with no matching node is skipped both when
    /// recording and when applying the layout.
    /// </summary>
    private static readonly (string Name, float X, float Y, float Width, float Height)[] TwoSetLayout =
    [
        ("IMPLANT", 922, 10, 112, 112),
        ("HEAD", 1082, 10, 112, 112),
        ("HANDS", 1242, 10, 112, 112),
        ("ARM_L", 922, 130, 112, 112),
        ("BODY", 1082, 130, 112, 112),
        ("ARM_R", 1242, 130, 112, 112),
        ("Def", 1372, 112, 110, 150),
        ("BELT", 1082, 250, 112, 112),
        ("Strip", 740, 380, 790, 100),
        ("WEAP_L", 897, 374, 112, 112),
        ("WEAP_R", 1267, 374, 112, 112),
        ("DamageLabel", 1017, 386, 242, 42),
        ("AttackLabel", 1017, 432, 242, 42),
        ("LeftDamage", 731, 386, 140, 42),
        ("LeftToHit", 731, 432, 140, 42),
        ("RightDamage", 1405, 386, 120, 42),
        ("RightToHit", 1405, 432, 120, 42),
        ("WEAP_L2", 897, 498, 112, 112),
        ("WEAP_R2", 1267, 498, 112, 112),
        ("SwitchWeapons", 897, 612, 482, 44),
    ];

    private Pelbenia.Core.World.GameWorld _world;
    private GuiResources _gui;
    private PelbeniaMenu _menu;
    private UiItemList _list;
    private Control _slotArea;
    private UiDefBadge _def;
    private UiText _leftDamage, _leftHit, _rightDamage, _rightHit;
    private UiButton _swap;
    private bool _sets;
    private UiDescriptionPanel _description;
    private EquipSelection _selection;
    private CreatureObject _shown;
    private List<EquipRow> _rows = [];
    /// <summary>
    /// -1 means no row is focused; only FocusRow sets a real index, and Leave resets it.
    /// </summary>
    private int _focusedRow = -1;

    // Each slot's own rest color, remembered the first time a lock recolors it.
    private readonly UiSlot[] _slots = new UiSlot[EquipRules.Slots.Length];
    private readonly UiColorRole?[] _restRoles = new UiColorRole?[EquipRules.Slots.Length];
    /// <summary>
    /// A reused buffer for MoveSlot, one entry per element of _slots so that indices match,
    /// including a default rectangle for any slot with no node.
    /// </summary>
    private readonly List<FocusRect> _slotRects = new(EquipRules.Slots.Length);
    private readonly List<UiItemRowData> _rowData = [];
    /// <summary>
    /// A reused list holding the two footer prompts that UpdateHeaderAndPrompts rebuilds each time.
    /// </summary>
    private readonly List<Prompt> _prompts = new(3);

    /// <summary>
    /// The fields set here are read by _Ready for captions and the swap label, so this must run
    /// before the screen is added to the tree.
    /// </summary>
    internal static UiEquipScreen Create(GameWorld world, GuiResources gui)
    {
        var screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiEquipScreen>();
        screen._world = world;
        screen._gui = gui;
        return screen;
    }

    public override void _Ready()
    {
        // List, Slots and Description are used without null checks; the later lookups are
        // optional, and every use of them checks for null.
        _list = GetNode<UiItemList>("List");
        _slotArea = GetNode<Control>("Slots");
        _description = GetNode<UiDescriptionPanel>("Description");
        _def = GetNodeOrNull<UiDefBadge>("Slots/Def");
        _leftDamage = GetNodeOrNull<UiText>("Slots/LeftDamage");
        _leftHit = GetNodeOrNull<UiText>("Slots/LeftToHit");
        _rightDamage = GetNodeOrNull<UiText>("Slots/RightDamage");
        _rightHit = GetNodeOrNull<UiText>("Slots/RightToHit");
        _swap = GetNodeOrNull<UiButton>("Slots/SwitchWeapons");

        // Nothing below runs in the editor.
        if (Engine.IsEditorHint())
            return;

        // Built in code rather than in the scene, under the slot area so they paint beneath
        // the swap button.
        for (int i = 0; i < _setBadges.Length; i++)
        {
            // The badges start hidden and ApplyWeaponSets shows them only for two weapon sets;
            // Ignore lets clicks reach the controls beneath.
            var badge = new UiSetBadge { Name = $"SetBadge{i + 1}", Number = (i + 1).ToString(),
                Visible = false, MouseFilter = MouseFilterEnum.Ignore,
                Position = SetBadgeRects[i].Position, Size = SetBadgeRects[i].Size };
            _slotArea.AddChild(badge);
            _setBadges[i] = badge;
        }
        // The scene positions are recorded here, before ApplyWeaponSets can move anything, so they
        // remain the true one-set rectangles.
        foreach (var (name, x, y, width, height) in TwoSetLayout)
        {
            var child = GetNodeOrNull<Control>("Slots/" + name);
            if (child != null)
                _oneSetLayout[child] = new Rect2(child.Position, child.Size);
        }
        if (_swap is not null)
            _swap.Pressed += _ => SwapWeapons();

        // The list takes no input until SetMode starts a pick; a double click commits through Ok
        // without Ok's own sound.
        _list.ScreenFocus = true;
        _list.Interactive = false;
        _list.RowPressed += OnRowPressed;
        _list.RowDoubleClicked += _ => Ok(false);

        for (int i = 0; i < EquipRules.Slots.Length; i++)
        {
            // The loop variable is copied so that each lambda captures its own slot number;
            // capturing i would give every handler the final value.
            int index = i;
            // Slots are looked up by their tag, and a tag with no node leaves a null entry that
            // later loops skip.
            if (GetNodeOrNull<UiSlot>("Slots/" + EquipRules.Slots[i].Tag) is { } slot)
            {
                _slots[i] = slot;
                slot.MouseFilter = MouseFilterEnum.Stop;
                // Hovering moves the slot focus with the cursor sound; PointSlot ignores this
                // during a pick.
                slot.MouseEntered += () => PointSlot(index, true);
                slot.GuiInput += e =>
                {
                    if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                    {
                        // Accepting the event keeps the click from propagating to other controls.
                        slot.AcceptEvent();
                        GuiControlNode.PlaySound(0);   // a click
                        ClickSlot(index);
                    }
                };
            }
        }
        // Captions, read from the game's string table.
        if (GetNodeOrNull<UiText>("Slots/AttackLabel") is { } attack)
            attack.Text = _gui.String(AttackModifierStrRef);
        if (GetNodeOrNull<UiText>("Slots/DamageLabel") is { } damage)
            damage.Text = _gui.String(CommonStrRefs.Damage);   // "Attack / Damage"
        if (_def is not null)
            _def.Caption = _gui.String(DefStrRef);
        if (_swap is not null)
            _swap.Label = PelbeniaStrings.Get(_world.Data.Install.Game, 48536, id => _gui.String((int)id));   // "Switch Weapons"
    }

    /// <summary>
    /// Switches the slot area between the one-set and two-set layouts to match the world's
    /// weapon-set setting. The focus correction runs on every call, even when nothing else changes.
    /// Because _sets starts false, a first call with sets disabled leaves the scene layout
    /// untouched. Enabling sets moves, for example, WEAP_L2 to (897, 498) at 112 by 112 and shows
    /// the second-set slots, the swap button and both badges. Disabling sets returns each node to
    /// its recorded rectangle.
    /// </summary>
    private void ApplyWeaponSets()
    {
        bool sets = _world.WeaponSetsEnabled;

        // Losing the second set must not leave the focus on a slot that no longer draws.
        if (!sets && InventorySlots.IsSecondSet(Slot.Slot))
            State.EquipSlotIndex = EquipRules.BodySlotIndex;

        if (sets == _sets)
            return;
        _sets = sets;

        foreach (var (name, x, y, width, height) in TwoSetLayout)
        {
            var node = GetNodeOrNull<Control>("Slots/" + name);
            if (node is null || !_oneSetLayout.TryGetValue(node, out var one))
                continue;
            // Nodes that had no recorded rectangle were already skipped above, so every node
            // reaching this line has a place to return to.
            var position = sets ? new Rect2(x, y, width, height) : one;
            node.Position = position.Position;
            node.Size = position.Size;
        }
        for (int i = 0; i < EquipRules.Slots.Length; i++)
        {
            if (!InventorySlots.IsSecondSet(EquipRules.Slots[i].Slot))
                continue;
            if (_slots[i] is { } slot)
                slot.Visible = sets;
        }
        if (_swap is not null)
            _swap.Visible = sets;
        foreach (var badge in _setBadges)
            badge.Visible = sets;
    }

    /// <summary>
    /// Used by FocusNavigation as the reachability test, so slots with no node or hidden second-set
    /// slots can never receive focus.
    /// </summary>
    private bool SlotShown(int index) => _slots[index] is { Visible: true };

    /// <summary>
    /// Any unfinished pick is dropped without committing, and the shown creature resets to the
    /// leader. ApplyWeaponSets runs before ShowCreature, so the slot index is already corrected and
    /// the layout placed when the list and icons are drawn.
    /// </summary>
    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        _description.Glyphs = menu.Glyphs;
        if (Selecting)
            Leave(commit: false);
        MenuPartyControls.Opened(_world, State.EquipHub);
        _shown = _world.Leader;

        ApplyWeaponSets();
        _swap?.SetPrompt(SwapPrompt, menu.Glyphs);
        SetMode(selecting: false);
        ShowCreature();
    }

    public void Refresh()
    {
        // While a replacement is being picked the item list, description, and stats belong to
        // the pick.
        if (!Selecting)
            ShowCreature();
    }

    /// <summary>
    /// Ignored during a pick, so the creature being shown stays the one the open selection belongs
    /// to.
    /// </summary>
    public void LeaderChanged()
    {
        if (Selecting)
            return;
        _shown = MenuPartyControls.Shown(_world, State.EquipHub);
        ShowCreature();
    }

    /// <summary>
    /// Abandons any pick first, then clears the world's pending previews that RefreshStats would
    /// otherwise keep showing.
    /// </summary>
    public void Left()
    {
        if (Selecting)
            Leave(commit: false);
        EquipRules.ForgetPendingPreviews(_world);
    }

    /// <summary>
    /// Returns true when the key was consumed. During a pick, the GUI action cancels before keys
    /// are matched, and ChangeChar is swallowed so the shown character cannot change mid-pick.
    /// </summary>
    public bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        // Held arrow keys repeat; every other key acts once.
        bool arrowKey = key.Keycode is Key.Left or Key.Up or Key.Right or Key.Down;

        if (key.Echo && !arrowKey)
            return false;
        if (Selecting)
        {
            if (isAction("GUI"))
            {
                Cancel();
                return true;
            }
            switch (key.Keycode)
            {
                case Key.Up:
                case Key.Down:
                    StepRow(key.Keycode == Key.Up ? -1 : 1);
                    return true;
                case Key.Left:
                case Key.Right:
                    TurnPage(key.Keycode == Key.Left ? -1 : 1);
                    return true;
                case Key.Enter or Key.KpEnter:
                    Ok(true);
                    return true;
            }
            return arrowKey || isAction("ChangeChar");
        }

        // Outside a pick, ChangeChar steps forward one party member.
        if (!key.Echo && isAction("ChangeChar"))
        {
            ChangeLeader(+1);
            return true;
        }
        switch (key.Keycode)
        {
            case Key.Up or Key.Down or Key.Left or Key.Right:
                // Up, Left and Right map directly; any other arrow, which can only be Down, takes
                // the default arm.
                MoveSlot(key.Keycode switch { Key.Up => FocusDirection.Up, Key.Left => FocusDirection.Left,
                    Key.Right => FocusDirection.Right, _ => FocusDirection.Down });
                return true;
            case Key.Enter or Key.KpEnter:
                GuiControlNode.PlaySound(0);
                ClickSlot(State.EquipSlotIndex);
                return true;
        }
        return false;
    }

    /// <summary>
    /// The controller counterpart of HandleKey, with the same split: row and page movement, accept
    /// and back during a pick; slot movement, accept, swap and member change while browsing.
    /// </summary>
    public bool HandleNav(UiNavCommand command)
    {
        if (Selecting)
        {
            switch (command)
            {
                case UiNavCommand.Up:
                case UiNavCommand.Down:
                    StepRow(command == UiNavCommand.Up ? -1 : 1);
                    return true;
                case UiNavCommand.Left:
                case UiNavCommand.Right:
                    TurnPage(command == UiNavCommand.Left ? -1 : 1);
                    return true;
                case UiNavCommand.Accept:
                    Ok(true);
                    return true;
                case UiNavCommand.Back:
                    Cancel();
                    return true;
                default:
                    return false;
            }
        }
        if (UiNav.Direction(command) is { } direction)
        {
            MoveSlot(direction);
            return true;
        }
        switch (command)
        {
            case UiNavCommand.Accept:
                GuiControlNode.PlaySound(0);
                ClickSlot(State.EquipSlotIndex);
                return true;
            // The swap button does nothing while there is only one weapon set.
            case UiNavCommand.Secondary when _sets:
                _swap?.Press();
                return true;
            case UiNavCommand.PrevMember or UiNavCommand.NextMember:
                // The step comes from the menu's mapping of the command, with +1 used when there
                // is no menu yet.
                ChangeLeader(_menu?.MemberFor(command) ?? 1);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the description scrolls, and it is visible only during a pick.
    /// </summary>
    public void Scroll(float referencePixels)
    {
        if (Selecting)
            _description.ScrollBy(referencePixels);
    }

    public void PartyPressed(int index)
    {
        if (!Selecting)
            ChangeLeader(index, picked: true);
    }

    /// <summary>
    /// Builds a one-line state summary such as mode=browse, rows=3, focused=-1 and row="-". The row
    /// field reads "-" whenever _focusedRow is outside the current rows.
    /// </summary>
    public string Describe()
    {
        string row = _focusedRow >= 0 && _focusedRow < _rows.Count
            ? _world.DisplayText(EquipRules.RowName(_rows[_focusedRow], _gui.String))
            : "-";
        return $"equip: mode={(Selecting ? "select" : "browse")} slot={Slot.Tag} shown=\"{_shown?.Name}\" "
            + $"header=\"{_menu?.Shell.Header?.Title}\" "
            + $"rows={_rows.Count} focused={_focusedRow} row=\"{row}\" equipped=\"{EquippedName()}\" "
            + $"prompts=\"{PromptText()}\" "
            + $"sets={(_sets ? 2 : 1)} swap={(_swap is { Visible: true } ? (_swap.Disabled ? "disabled" : "enabled") : "hidden")} "
            + $"hands=\"{SlotItem(RightWeaponSlot)}/{SlotItem(LeftWeaponSlot)}\" "
            + $"set2=\"{SlotItem(RightWeapon2Slot)}/{SlotItem(LeftWeapon2Slot)}\" "
            + $"locked=\"{LockedText()}\"";
    }

    /// <summary>
    /// Gives "-" both when no creature is shown and when the slot is empty, while EquippedName
    /// gives an empty string in those cases.
    /// </summary>
    private string SlotItem(int slot)
        => _shown?.Equipment.TryGetValue(slot, out var item) == true
            ? _world.DisplayText(EquipRules.ItemName(item)) : "-";

    private string EquippedName()
        => _shown?.Equipment.TryGetValue(Slot.Slot, out var item) == true
            ? _world.DisplayText(EquipRules.ItemName(item)) : "";

    /// <summary>
    /// Prompts with labels A and B, where B is disabled, give "A, B (disabled)".
    /// </summary>
    private string PromptText()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var prompt in _prompts)
            builder.Append(builder.Length > 0 ? ", " : "").Append(prompt.Label).Append(prompt.Disabled ? " (disabled)" : "");
        return builder.ToString();
    }

    // The header names the focused slot as the shown character calls it; the prompts are EQUIP, dim
    // while a pick can't be committed, then CANCEL a pick or CLOSE the menu.
    private void UpdateHeaderAndPrompts()
    {
        if (_menu is null)
            return;
        if (_menu.Shell.Header is { } header && _shown is { } creature)
            header.Title = _gui.String(EquipRules.SlotNameStrRef(creature, Slot));
        _prompts.Clear();
        _prompts.Add(new Prompt(_gui.String(EquipStrRef), PadButton.South, null, InputContexts.PCGUI, "RETURN")
            { Disabled = Selecting && _selection is not { CanCommit: true } });
        _prompts.Add(Selecting
            ? new Prompt(_gui.String(CommonStrRefs.Cancel), PadButton.East, null, InputContexts.PCGUI, "ESCAPE")
            : new Prompt(_gui.String(CommonStrRefs.Close), PadButton.Start, "GUI", InputContexts.PCGUI));
        _menu.Shell.Prompts?.SetPrompts(_prompts);
        _menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, _menu.Glyphs);
    }

    // Moves the slot cursor only; a click plays the select sound on its own.
    private void PointSlot(int index, bool sound)
    {
        if (Selecting || index == State.EquipSlotIndex)
            return;
        if (sound)
            GuiControlNode.PlaySound(1);
        State.EquipSlotIndex = index;
        ShowSlotFocus();
        BuildList();
        UpdateHeaderAndPrompts();
    }

    /// <summary>
    /// The rectangles are rebuilt from current positions on every move, because ApplyWeaponSets may
    /// have moved the slots; a negative result means nothing lies that way.
    /// </summary>
    private void MoveSlot(FocusDirection direction)
    {
        _slotRects.Clear();
        foreach (var slot in _slots)
            _slotRects.Add(slot is null
                ? default
                : new FocusRect(slot.Position.X, slot.Position.Y, slot.Size.X, slot.Size.Y));
        int next = FocusNavigation.Next(_slotRects, State.EquipSlotIndex, direction, SlotShown);
        if (next >= 0)
            PointSlot(next, sound: true);
    }

    /// <summary>
    /// A click enters picking only when browsing with a creature shown. PointSlot first makes _rows
    /// the list for the clicked slot, so the refusal check sees that slot's rows.
    /// </summary>
    private void ClickSlot(int index)
    {
        if (Selecting || _shown is not { } creature)
            return;

        // The click re-targets at once even when it then refuses.
        PointSlot(index, sound: false);
        if (EquipRules.SlotClickRefusal(_world, creature, Slot.Slot, _rows) is { } notice)
        {
            if (EquipRules.RefusalClicks(notice))
                GuiControlNode.PlaySound(0);
            _menu?.Owner.Confirm?.Show(_gui.String(notice), false);
            return;
        }

        _selection = new EquipSelection(_world, creature, Slot.Slot);
        SetMode(selecting: true);
        BuildList();
        // Focus starts on the equipped row; when FindIndex gives -1, Math.Max picks row 0. An
        // empty list leaves nothing focused, because FocusRow rejects the index.
        FocusRow(Math.Max(0, _rows.FindIndex(r => r.State == EquipRowState.Equipped)), sound: false);

        _world.ShowTutorial(11);
    }

    /// <summary>
    /// Works only while browsing, with a creature shown and the swap button visible and enabled.
    /// </summary>
    private void SwapWeapons()
    {
        if (Selecting || _shown is not { } creature || _swap is not { Visible: true } button || button.Disabled)
            return;

        GuiControlNode.PlaySound(0);
        _world.RequestWeaponSwap(creature, _world.RealClockMs(), immediate: true);
        _world.RunPausedEquips(creature);
        // The button rests for a second after each swap.
        button.Disabled = true;
        // The timer may fire after the button has been freed, so it re-enables the button only if
        // the object is still valid.
        GetTree().CreateTimer(1).Timeout += () => { if (GodotObject.IsInstanceValid(button)) button.Disabled = false; };
        // The hands have changed, so icons, stats, the list for the focused slot and the prompts
        // are all redrawn.
        ShowSlotIcons();
        RefreshStats();
        BuildList();
        UpdateHeaderAndPrompts();
    }

    private void StepRow(int step)
    {
        // PaneNavigation.Cycle supplies the target row; when it returns the current row, there is
        // no refocus and no sound.
        int wanted = PaneNavigation.Cycle(_focusedRow, step, _rows.Count);
        if (wanted != _focusedRow)
            FocusRow(wanted, sound: true);
    }

    private void TurnPage(int direction)
    {
        int wanted = _list.TurnPage(_focusedRow, direction);
        if (wanted != _focusedRow)
            FocusRow(wanted, sound: true);
    }

    /// <summary>
    /// Pressing the already focused row is ignored, so the row sounds do not replay.
    /// </summary>
    private void OnRowPressed(int index)
    {
        if (Selecting && index != _focusedRow)
            FocusRow(index, sound: true, click: true);
    }

    /// <summary>
    /// Works only during a pick and with an index inside _rows. Select runs before Describe, so
    /// selection.Refusal describes the new row, and the prompts refresh because CanCommit may have
    /// changed.
    /// </summary>
    private void FocusRow(int index, bool sound, bool click = false)
    {
        if (_selection is not { } selection || index < 0 || index >= _rows.Count)
            return;
        var row = _rows[index];
        _focusedRow = index;
        if (sound)
        {
            GuiControlNode.PlaySound(1);    // "cursor1"
            if (click)
                GuiControlNode.PlaySound(0);    // a row click also plays "select1"
        }
        selection.Select(row);
        _list.FocusedIndex = index;
        Describe(row, selection.Refusal);
        UpdateHeaderAndPrompts();
    }

    /// <summary>
    /// Nothing happens unless the current selection can be committed, so a refused row neither
    /// closes the pick nor plays a sound.
    /// </summary>
    private void Ok(bool sound = true)
    {
        if (_selection is not { CanCommit: true })
            return;
        if (sound)
            GuiControlNode.PlaySound(0);
        Leave(commit: true);
    }

    private void Cancel()
    {
        GuiControlNode.PlaySound(0);
        Leave(commit: false);
    }

    /// <summary>
    /// The selection and row focus are cleared before the redraws, so Selecting is already false.
    /// BuildList then leaves row focus unset, and the prompts switch back to Close.
    /// </summary>
    private void Leave(bool commit)
    {
        if (commit && _selection is { } selection)
        {
            selection.Commit();
            _world.RunPausedEquips(selection.Creature);
        }
        _selection = null;
        _focusedRow = -1;
        SetMode(selecting: false);
        ShowSlotIcons();
        RefreshStats();
        BuildList();
        UpdateHeaderAndPrompts();
    }

    /// <summary>
    /// With no creature shown, nothing is redrawn; otherwise the slot marks, icons, stats, list and
    /// prompts are refreshed in turn.
    /// </summary>
    private void ShowCreature()
    {
        if (_shown is not { } creature)
            return;

        _menu?.ShowCharacter(creature, State.EquipHub);
        ShowSlotFocus();
        ShowSlotIcons();
        RefreshStats();
        BuildList();
        UpdateHeaderAndPrompts();
    }

    // The browse and select arrangements: the slots away and the description up while a
    // pick runs.
    private void SetMode(bool selecting)
    {
        _slotArea.Visible = !selecting;
        _description.Visible = selecting;
        _list.Interactive = selecting;
        if (!selecting)
        {
            _list.FocusedIndex = -1;
            Describe(null);
        }
    }

    // The focused slot is marked, and slots the character cannot use are recolored and dimmed.
    private void ShowSlotFocus()
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i] is not { } slot)
                continue;
            slot.State = i == State.EquipSlotIndex ? UiSlotState.Focused : UiSlotState.Rest;
            bool locked = _shown is not null && EquipRules.SlotLocked(_world, _shown, EquipRules.Slots[i].Slot);
            _restRoles[i] ??= slot.RestRole;
            slot.RestRole = locked ? UiColorRole.Combat : _restRoles[i]!.Value;
            slot.Dimmed = locked;
        }
    }

    /// <summary>
    /// Gives a comma-separated list of the locked slots' tags, or an empty string when no creature
    /// is shown.
    /// </summary>
    private string LockedText()
    {
        var builder = new System.Text.StringBuilder();
        if (_shown is not null)
            foreach (var slot in EquipRules.Slots)
                if (EquipRules.SlotLocked(_world, _shown, slot.Slot))
                    builder.Append(builder.Length > 0 ? "," : "").Append(slot.Tag);
        return builder.ToString();
    }

    // The slot icons, plus a faint picture of a two-handed right weapon in the empty left
    // slot of its set.
    private void ShowSlotIcons()
    {
        if (_shown is not { } creature)
            return;

        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i] is not { } slot)
                continue;
            var table = EquipRules.Slots[i];
            slot.PictureAlpha = 1f;
            slot.PictureDim = slot.PictureLight = null;
            slot.PictureRole = UiColorRole.None;
            if (creature.Equipment.TryGetValue(table.Slot, out var item))
            {
                slot.Picture = _gui.ItemIcon(ItemRules.Icon(_world, item) ?? "");
            }
            else if (UiPaperDollArt.Get(UiPaperDollArt.Name(table, EquipRules.IsDroid(creature))) is var (bare, dim, light) and not (null, _, _))
            {
                // The paper-doll art, tinted with the accent color.
                slot.Picture = bare;
                slot.PictureRole = UiColorRole.Accent;
                slot.PictureDim = dim;
                slot.PictureLight = light;
            }
            else
            {
                slot.Picture = _gui.Texture(EquipRules.EmptyIcon(creature, table));
            }
        }

        // The index is taken from EquipRules.Slots, which _slots mirrors entry for entry.
        int leftWeapon = System.Array.FindIndex(EquipRules.Slots, s => s.Slot == LeftWeaponSlot);
        // The first set also shows the faint picture for a double weapon, while the second set
        // shows it only for a two-handed item.
        if (!creature.Equipment.ContainsKey(LeftWeaponSlot)
            && creature.Equipment.TryGetValue(RightWeaponSlot, out var rightItem)
            && (EquipRules.TwoHandedInRight(_world, creature, RightWeaponSlot)
                || CombatRules.IsDouble(_world, CombatRules.Weapon(creature, offHand: false))))
            if (_slots[leftWeapon] is { } leftSlot)
                ShowFaint(leftSlot, rightItem);

        int left2Slot = System.Array.FindIndex(EquipRules.Slots, s => s.Slot == LeftWeapon2Slot);
        if (!creature.Equipment.ContainsKey(LeftWeapon2Slot)
            && creature.Equipment.TryGetValue(RightWeapon2Slot, out var right2)
            && EquipRules.TwoHandedInRight(_world, creature, RightWeapon2Slot))
            if (_slots[left2Slot] is { } left2)
                ShowFaint(left2, right2);
    }

    /// <summary>
    /// A quarter-alpha copy of the right-hand icon, placed after the main pass so it replaces
    /// whatever that pass drew in the empty left slot.
    /// </summary>
    private void ShowFaint(UiSlot slot, ItemObject right)
    {
        slot.Picture = _gui.ItemIcon(ItemRules.Icon(_world, right) ?? "");
        // Clear what the paper-doll art may have left on the slot.
        slot.PictureRole = UiColorRole.None;
        slot.PictureDim = slot.PictureLight = null;
        slot.PictureAlpha = .25f;
    }

    /// <summary>
    /// Builds display rows for the focused slot. A row without an item becomes the None entry with
    /// the "inone" texture, and an item the creature cannot equip is drawn as CantUse.
    /// SelectedIndex marks the equipped row, or -1 when none is equipped. During a pick, the
    /// focused row is set again after the new rows are applied.
    /// </summary>
    private void BuildList()
    {
        if (_shown is not { } creature)
            return;

        _rows = EquipRules.Rows(_world, creature, Slot.Slot, _world.Data.Options.Game.HideUnequippable);
        _rowData.Clear();
        string equipped = "(" + _gui.String(CommonStrRefs.Equipped) + ")";  // Equipped
        foreach (var row in _rows)
        {
            if (row.Item is not { } item)
            {
                _rowData.Add(new UiItemRowData(_gui.Texture("inone"), _gui.String(CommonStrRefs.None), "",
                    UiItemRowState.Rest));
                continue;
            }
            var state = row.CanEquip ? UiItemRowState.Rest : UiItemRowState.CantUse;
            _rowData.Add(new UiItemRowData(_gui.ItemIcon(ItemRules.Icon(_world, item) ?? ""),
                _world.DisplayText(EquipRules.ItemName(item)),
                row.State == EquipRowState.Equipped ? equipped : "",
                state, item.StackSize));
        }
        _list.SetRows(_rowData);
        _list.SelectedIndex = _rows.FindIndex(r => r.State == EquipRowState.Equipped);
        if (Selecting && _focusedRow >= 0)
            _list.FocusedIndex = _focusedRow;
    }

    // The pick's description text and, when the pick is refused, the refusal notice.
    private void Describe(EquipRow row, int? refusal = null)
    {
        if (row?.Item is not { } item)
        {
            _description.Notice = "";
            _description.Title = row == null ? "" : _gui.String(CommonStrRefs.None);  // "<None>"
            _description.Text = "";
            return;
        }
        _description.Notice = refusal is { } textRef ? _gui.String(textRef) : "";
        _description.Title = _world.DisplayText(EquipRules.ItemName(item));
        string text = EquipRules.Description(_world, row);
        _description.Text = text.Length > 0 ? text : _gui.String(CommonStrRefs.NoDescription);  // No Information
    }

    // The defense and both hands' damage and to-hit, previewing any pending change.
    private void RefreshStats()
    {
        if (_shown is not { } creature)
            return;

        // PendingPreview is passed so that these figures already include any equip change the
        // world has not yet applied.
        var stats = EquipRules.Stats(_world, creature, EquipRules.PendingPreview(creature));
        if (_def is not null)
            _def.Value = stats.Defense;
        SetStat(_leftDamage, stats.AttackLeft);
        SetStat(_leftHit, stats.ToHitLeft);
        SetStat(_rightDamage, stats.AttackRight);
        SetStat(_rightHit, stats.ToHitRight);
    }

    /// <summary>
    /// A missing label is skipped. When Green is null, the current color is kept; true gives
    /// Friendly and false gives BodyText.
    /// </summary>
    private static void SetStat(UiText label, EquipStatText stat)
    {
        if (label == null)
            return;
        label.Text = stat.Text;
        if (stat.Green is { } green)
            label.ColorRole = green ? UiColorRole.Friendly : UiColorRole.BodyText;
    }

    /// <summary>
    /// member is a step, or a party index when picked is true. If MenuPartyControls.Change reports
    /// no change, there is no sound or redraw.
    /// </summary>
    private void ChangeLeader(int member, bool picked = false)
    {
        if (Selecting)
            return;
        if (!MenuPartyControls.Change(_world, State.EquipHub, member, picked))
            return;

        GuiControlNode.PlaySound(1);    // "sndCycleItem"
        _shown = MenuPartyControls.Shown(_world, State.EquipHub);
        ShowCreature();
    }
}
