using System;
using System.Collections.Generic;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui
{
    // Equip screen: an inventory slot grid that becomes an item picker when you commit to a slot.
    // Clicking a grid slot opens a picker list of the items that fit it.
    // Clicking a picker row fills the description; Escape or Back puts the grid back.
    public sealed class EquipScreen : MenuScreen
    {
        private readonly GameWorld _world;
        private readonly GuiResources _gui;

        // slot labels and buttons take their clicks a few pixels inside their edges
        float SlotHitInset => 7f;

        private GuiView _view;
        private GuiControlNode _swapButton;
        private GameMenu _menu;

        private GuiListBox _list;
        private List<EquipRow> _rows = new List<EquipRow>();

        // the pending choice for the open slot, null while the grid is shown
        private EquipSelection _selection;
        private int _selectedRow = -1;
        private int _slotIndex
        {
            // Stored in campaign menu state rather than on the screen, so the chosen slot survives
            // the screen being rebuilt.
            get => _world.Campaign.Menu.EquipSlotIndex;
            set => _world.Campaign.Menu.EquipSlotIndex = value;
        }
        private CreatureObject _shown;
        // left/right character arrows stay hidden once a slot has been opened
        private bool _arrowsHidden;

        public EquipScreen(GameWorld world, GuiResources gui)
        {
            _world = world;
            _gui = gui;
        }

        bool Selecting => _selection != null;
        EquipSlot Slot => EquipRules.Slots[_slotIndex];

        /// <summary>
        /// While picking, the pad focus names a row of the open slot's button, as in
        /// BTN_INV_tag:row:2. Otherwise it names the slot button itself.
        /// </summary>
        public override string PadSelected => Selecting ? $"BTN_INV_{Slot.Tag}:row:{_selectedRow}" : $"BTN_INV_{Slot.Tag}";

        public override GuiView PadView(GuiView view) => null;

        const int EquipStrRef = 31387;
        const int BackStrRef = 219;

        public override string PadHint(UiNavCommand command) => command switch
        {
            UiNavCommand.Accept => "BTN_EQUIP",
            UiNavCommand.Back => "BTN_BACK",
            _ => null,
        };

        public override int PadHintStrRef(UiNavCommand command)
        {
            switch (command)
            {
                case UiNavCommand.Accept:
                    return EquipStrRef;
                // Back gets a hint only while a slot is open, and everything else returns -1. On
                // the grid, Back is left to the menu.
                case UiNavCommand.Back when Selecting:
                    return BackStrRef;
                default:
                    return -1;
            }
        }

        // the footer lives on the screen window, like the other menus
        public override GuiView PadHintView(GuiView view) => view;

        public override void PadUpdate()
        {
            bool pad = InputMode.PadInUse;
            if (Selecting)
            {
                // on pad the first row is picked, so the A button and the description are there
                if (pad && _selectedRow < 0 && _rows.Count > 0)
                    SelectRow(0, sound: false);
                return;
            }
            
            // the Equip button only shows on pad while the grid is up
            var button = _view.Find("BTN_EQUIP");
            if (button == null)
                return;
            // The visibility is only written when it differs from the pad state, since this runs
            // every update.
            if (button.Visible != pad)
                button.Visible = pad;
        }

        public override void Build(GuiView view, GameMenu menu)
        {
            _view = view;
            _menu = menu;
            var right = view.Find("BTN_CHARRIGHT");
            if (right != null)
            {
                right.MirrorX = true;
                right.Clicked += _ => Arrow(true);
            }
            var left = view.Find("BTN_CHARLEFT");
            if (left != null)
                left.Clicked += _ => Arrow(false);

            // point, click or A on an inventory slot opens its picker
            for (var i = 0; i < EquipRules.Slots.Length; i++)
            {
                // Copies of the loop variables, so each handler keeps its own slot or member
                // number.
                var index = i;
                var label = view.Find("LBL_INV_" + EquipRules.Slots[i].Tag);
                if (label != null)
                    label.HitInset = SlotHitInset;
                var button = view.Find("BTN_INV_" + EquipRules.Slots[i].Tag);
                if (button == null)
                    continue;
                button.HitInset = SlotHitInset;
                button.Pointed += _ => PointSlot(index);
                button.Clicked += _ => ClickSlot(index);
            }

            if (view.Find("LB_ITEMS") is GuiListBox list)
            {
                _list = list;
                // rows are the shared 56 px item button rows, item icon, stack and
                // equipped status, and they only take the mouse while a slot is open
                list.RowFactory = () => new ItemButtonRow();
                list.FixedRowHeight = 56;
                list.RowSetup = row =>
                {
                    row.Clickable = Selecting;
                    row.IgnoresHover = true;
                    row.ClickSilent = true;
                };
                list.RowBound = BindRow;
                // Clicks that arrive while the grid is up are dropped, even on a row still marked
                // clickable.
                list.RowClicked += i => { if (Selecting) SelectRow(i); };
                // A double click commits through Ok, which does nothing unless a slot is open.
                list.RowDoubleClicked += _ => Ok();
            }
            var ok = view.Find("BTN_EQUIP");
            if (ok != null)
                ok.Clicked += _ => Ok();

            // swap the two weapon sets, hidden while a slot is open
            var swap = view.Find("BTN_SWAPWEAPONS");
            if (swap != null)
            {
                _swapButton = swap;
                swap.Clicked += _ => SwapWeapons();
            }

            // the party member buttons switch the shown member
            for (var i = 1; i <= 2; i++)
            {
                // Only party buttons 1 and 2 are wired.
                var member = i;
                var button = view.Find($"BTN_CHANGE{i}");
                if (button != null)
                    button.Clicked += _ => ChangeLeader(member, true);
            }
        }

        public override void Refresh(GuiView view)
        {
            // a layout without the saved slot falls back to slot 5
            if (view.Find("BTN_INV_" + Slot.Tag) == null)
                _slotIndex = 5;

            // a picker survives Escape to the room and back
            if (_selection != null)
                Leave(false);
            MenuPartyControls.Opened(_world, Hub);
            _shown = _world.Leader;
            ShowCantEquip(null);
            SetMode(false);
            ShowCreature();
        }

        public override bool Back()
        {
            if (!Selecting)
                return false;
            Leave(false);
            return true;
        }

        public override void Hidden()
        {
            // closing hides, a picker left open would fill the list next time it opens
            if (Selecting)
                Leave(false);
            // drop any pending preview once the screen goes away
            EquipRules.ForgetPendingPreviews(_world);
        }

        // while a slot is open the arrows step rows, while the grid has focus the cursor keys
        // step slot to slot in the grid's own order
        public override bool HandleKey(InputEventKey key, Func<string, bool> isAction)
        {
            if (Selecting)
            {
                // Inside the picker the GUI action leaves without committing, the same as Back.
                if (isAction("GUI"))
                {
                    GuiControlNode.PlaySound(GuiSound.Select);
                    Leave(false);
                    return true;
                }
                switch (key.Keycode)
                {
                    case Key.Enter or Key.KpEnter:
                        GuiControlNode.PlaySound(GuiSound.Select);
                        Ok();
                        return true;
                    case Key.Up or Key.Down:
                        // Up moves one row back and Down one forward, clamped to the list ends.
                        // The list is only scrolled and the row only picked when the clamped index
                        // actually changes.
                        var next = Math.Clamp(_selectedRow + (key.Keycode == Key.Up ? -1 : 1), 0, _rows.Count - 1);
                        if (next != _selectedRow)
                        {
                            _list?.EnsureVisible(next);
                            SelectRow(next);
                        }
                        return true;
                    default:
                        // The character change action is reported as handled but does nothing
                        // while a slot is open.
                        return isAction("ChangeChar");
                }
            }

            if (isAction("ChangeChar"))
            {
                ChangeLeader(1);
                return true;
            }
            switch (key.Keycode)
            {
                case Key.Enter or Key.KpEnter:
                    GuiControlNode.PlaySound(GuiSound.Select);
                    ClickSlot(_slotIndex);
                    return true;
                case Key.Up or Key.Down or Key.Left or Key.Right:
                    MoveSlot(key.Keycode);
                    return true;
            }
            return false;
        }

        void PointSlot(int index)
        {
            // a picker is open, the current slot stays the one being edited until the choice
            if (Selecting || index == _slotIndex)
                return;
            _slotIndex = index;
            ShowSlotHighlight();
            BuildList(keepScroll: false);
        }

        // steps to the slot the current slot button's move links point at
        void MoveSlot(Key direction)
        {
            // MoveTo holds control ids, not slot indexes, so the target is found by matching each
            // slot button's definition id. No match means no move and no sound.
            var moveTo = _view.Find("BTN_INV_" + Slot.Tag)?.Definition.MoveTo;
            if (moveTo == null)
                return;
            var target = direction switch
            {
                Key.Up => moveTo.Value.Up,
                Key.Down => moveTo.Value.Down,
                Key.Left => moveTo.Value.Left,
                _ => moveTo.Value.Right,
            };
            for (var i = 0; i < EquipRules.Slots.Length; i++)
            {
                var button = _view.Find("BTN_INV_" + EquipRules.Slots[i].Tag);
                if (button == null || button.Definition.Id != target)
                    continue;
                GuiControlNode.PlaySound(GuiSound.SelChange);
                PointSlot(i);
                return;
            }
        }

        void ClickSlot(int index)
        {
            CreatureObject creature;
            // The shown creature is read once into a local, so a null creature stops the click
            // before any slot change.
            if (Selecting || (creature = _shown) == null)
                return;
            PointSlot(index);
            // A refusal still moves the highlight to the clicked slot. The picker only opens when
            // no refusal comes back, and some refusals also play the select sound.
            var refusal = EquipRules.SlotClickRefusal(_world, creature, Slot.Slot, _rows);
            if (refusal.HasValue)
            {
                if (EquipRules.RefusalClicks(refusal.Value))
                    GuiControlNode.PlaySound(GuiSound.Select);
                _menu?.Confirm?.Show(_gui.String(refusal.Value));
                return;
            }
            // The selection has to exist before SetMode and BuildList run. Selecting must already
            // be true there so rows become clickable and the Selected flags and bindings use
            // picker mode.
            _selection = new EquipSelection(_world, creature, Slot.Slot);
            _selectedRow = -1;
            _arrowsHidden = true;
            SetMode(true);
            BuildList(keepScroll: false, refill: true);
            // a filled slot starts with its second row picked
            if (creature.Equipment.ContainsKey(Slot.Slot))
                SelectRow(1, sound: false);
            _world.ShowTutorial(11);
        }

        void SwapWeapons()
        {
            CreatureObject creature;
            if (Selecting || (creature = _shown) == null || _swapButton is not { Disabled: false } button)
                return;
            // The swap is requested on the real clock and then run straight away through the
            // paused equips, so the icons and stats below already show the swapped set.
            _world.RequestWeaponSwap(creature, _world.RealClockMs(), true);
            _world.RunPausedEquips(creature);
            // locked for one real second against repeated clicks
            button.Disabled = true;
            // processAlways lets the timer run while the tree is paused. The validity check covers
            // a button freed before the second is up.
            button.GetTree().CreateTimer(1.0, processAlways: true, processInPhysics: false).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(button))
                    button.Disabled = false;
            };
            ShowSlotIcons();
            RefreshStats();
            BuildList(keepScroll: false);
        }

        void SelectRow(int index, bool sound = true)
        {
            var selection = _selection;
            // The current row, negative indexes and indexes past the last row are ignored. Because
            // of this, the fixed picks from ClickSlot and PadUpdate do nothing on lists that are
            // too short.
            if (selection == null || index == _selectedRow || index < 0 || index >= _rows.Count)
                return;
            var row = _rows[index];
            _selectedRow = index;
            if (sound)
            {
                GuiControlNode.PlaySound(GuiSound.SelChange);
                GuiControlNode.PlaySound(GuiSound.Select);
            }
            selection.Select(row);
            Describe(row);
            ShowCantEquip(selection.Refusal);
            // redraw the rows without refilling them
            BuildList(keepScroll: true, refill: false);
        }

        // 'Equip' button accept, returns to the grid with the picked row equipped
        void Ok()
        {
            if (Selecting)
                Leave(true);
        }

        void Leave(bool commit)
        {
            // The choice is committed and the creature's paused equips are run before the
            // selection is cleared. The icons, stats and list below then read the new equipment.
            if (commit && _selection is { } selection)
            {
                selection.Commit();
                _world.RunPausedEquips(selection.Creature);
            }
            _selection = null;
            _selectedRow = -1;
            ShowCantEquip(null);
            SetMode(false);
            ShowSlotIcons();
            // This runs after any commit, so the stats show the equipment as it now is.
            RefreshStats();
            BuildList(keepScroll: false);
        }

        void ShowCreature()
        {
            var creature = _shown;
            if (creature == null)
                return;
            Screens.ShowPortrait(_view, "LBL_PORTRAIT", creature, _world, _gui);
            ShowPartyButtons();
            ShowSlotHighlight();
            ShowSlotLocks();
            ShowSlotIcons();
            RefreshStats();
            BuildList(keepScroll: false);
        }

        // TSL only: tints each slot button's border by whether the slot is locked
        void ShowSlotLocks()
        {
            var creature = _shown;
            if (creature == null || !_world.IsTsl)
                return;
            foreach (var slot in EquipRules.Slots)
            {
                var button = _view.Find("BTN_INV_" + slot.Tag);
                if (button != null)
                    button.BorderTint = EquipRules.SlotLocked(_world, creature, slot.Slot) ? LockedBorder : UnlockedBorder;
            }
        }

        void SetMode(bool selecting)
        {
            // grid while browsing, picker while a slot is open
            foreach (var slot in EquipRules.Slots)
                foreach (var tag in new[] { "BTN_INV_", "LBL_INV_" })
                {
                    var node = _view.Find(tag + slot.Tag);
                    if (node != null)
                        node.Visible = !selecting;
                }
            foreach (var tag in BrowsingOnly)
            {
                var node = _view.Find(tag);
                if (node != null)
                    node.Visible = !selecting;
            }
            var desc = _view.Find("LB_DESC");
            if (desc != null)
                desc.Visible = selecting;
            var ok = _view.Find("BTN_EQUIP");
            if (ok != null)
                ok.Visible = selecting;
            // the swap button hides while a slot is open
            if (_swapButton != null)
                _swapButton.Visible = !selecting;
            var back = _view.Find("BTN_BACK");
            if (back != null)
                back.Text = _gui.String(selecting ? CommonStrRefs.Cancel : CommonStrRefs.Close);

            MenuScreen.SetText(_view, "LBL_SELECTTITLE", selecting ? _gui.String(EquipRules.SelectTitleStrRef) : "");

            // the picker list scrolls with the mouse wheel and its rows take clicks only while a
            // slot is open
            if (_list != null)
            {
                _list.WheelScrolls = selecting;
                foreach (var row in _list.Rows)
                    row.Clickable = selecting;
            }

            // the character arrows stay hidden once a slot has been opened
            if (_arrowsHidden)
                MenuScreen.Hide(_view, "BTN_CHARLEFT", "BTN_CHARRIGHT");

            if (selecting)
                MenuScreen.Hide(_view, "BTN_CHANGE1", "BTN_CHANGE2");
            else
                ShowPartyButtons();

            // Leaving the picker clears the description. Entering it leaves the description to
            // SelectRow.
            if (!selecting)
                Describe(null);
        }

        void ShowSlotHighlight()
        {
            for (var i = 0; i < EquipRules.Slots.Length; i++)
            {
                var button = _view.Find("BTN_INV_" + EquipRules.Slots[i].Tag);
                if (button != null)
                    button.ForceHilight = i == _slotIndex;
            }
        }

        // draws the equipped item or the empty slot icon per label, the off hand cells faded
        // when a two handed weapon fills both hands
        void ShowSlotIcons()
        {
            var creature = _shown;
            if (creature == null)
                return;
            foreach (var slot in EquipRules.Slots)
            {
                var label = _view.Find("LBL_INV_" + slot.Tag);
                if (label == null)
                    continue;
                // The alpha is reset to full on every label first, so a faded off-hand cell from
                // an earlier state never stays faded.
                label.IconAlpha = 1f;
                label.Icon = _gui.Texture(creature.Equipment.TryGetValue(slot.Slot, out var equipped)
                    ? ItemRules.Icon(_world, equipped) ?? ""
                    : EquipRules.EmptyIcon(creature, slot));
            }
            // a two handed or double weapon fills both hands, the empty off hand slot shows the
            // same weapon faded
            if (!creature.Equipment.ContainsKey(InventorySlots.LeftWeapon)
                && creature.Equipment.TryGetValue(InventorySlots.RightWeapon, out var primary)
                && (EquipRules.TwoHandedInRight(_world, creature, InventorySlots.RightWeapon) || CombatRules.IsDouble(_world, CombatRules.Weapon(creature, false))))
            {
                var label = _view.Find("LBL_INV_WEAP_L");
                if (label != null)
                {
                    label.Icon = _gui.Texture(ItemRules.Icon(_world, primary) ?? "");
                    label.IconAlpha = 0.25f;
                }
            }
            // the same for the second weapon set
            if (!creature.Equipment.ContainsKey(InventorySlots.LeftWeapon2)
                && creature.Equipment.TryGetValue(InventorySlots.RightWeapon2, out var leftWeapon)
                && EquipRules.TwoHandedInRight(_world, creature, InventorySlots.RightWeapon2))
            {
                var label = _view.Find("LBL_INV_WEAP_L2");
                if (label != null)
                {
                    label.Icon = _gui.Texture(ItemRules.Icon(_world, leftWeapon) ?? "");
                    label.IconAlpha = 0.25f;
                }
            }
        }

        void BuildList(bool keepScroll = false, bool refill = true)
        {
            var creature = _shown;
            if (creature == null)
                return;
            MenuScreen.SetText(_view, "LBL_SLOTNAME", _gui.String(EquipRules.SlotNameStrRef(creature, Slot)));
            if (refill)
                _rows = EquipRules.Rows(_world, creature, Slot.Slot, _world.Data.Options.Game.HideUnequippable);
            if (_list == null)
                return;
            var rows = new List<GuiRow>(_rows.Count);
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // A row with no item shows the inone icon. An item with no icon gets the empty
                // texture name.
                var icon = _gui.Texture(row.Item == null ? "inone" : ItemRules.Icon(_world, row.Item) ?? "");
                rows.Add(new GuiRow(_world.DisplayText(EquipRules.RowName(row, _gui.String)), icon, Selected: Selecting && i == _selectedRow, Data: row));
            }
            _list.SetRows(rows, keepScroll);
        }

        // icon, stack and the status markers for one row, for a fresh or a recycled cell
        void BindRow(GuiControlNode node, GuiRow row)
        {
            if (node is not ItemButtonRow cell || row.Data is not EquipRow equipRow)
                return;
            // The status alpha is 1 while picking and 0 on the grid. A row with no item counts as
            // a stack of 1.
            cell.Bind(equipRow.State, equipRow.Item?.StackSize ?? 1, Selecting ? 1f : 0f, false, _world.Data.Install.Game);
        }

        void Describe(EquipRow row)
        {
            if (_view.Find("LB_DESC") is not GuiListBox desc)
                return;
            var text = row == null ? "" : EquipRules.Description(_world, row);
            // Empty text gives the description list no rows at all, rather than one blank row.
            desc.SetRows(text.Length > 0 ? new[] { new GuiRow(text) } : Array.Empty<GuiRow>());
        }

        /// <summary>
        /// The channels come from bytes divided by 255. For example, 0x7A / 255 ≈ 0.478 blue.
        /// </summary>
        static readonly Color DisabledText = new(0x08 / 255f, 0x24 / 255f, 0x7A / 255f);
        // border tints for locked and open slots
        static readonly Color LockedBorder = new(0.74f, 0.11f, 0f);
        static readonly Color UnlockedBorder = new(0.05f, 0.35f, 0.27f);
        static readonly string[] StatLabels = { "LBL_VITALITY", "LBL_DEF", "LBL_ATKL", "LBL_ATKR", "LBL_TOHITL", "LBL_TOHITR", "LBL_DAMAGE", "LBL_TOHIT", "LBL_ATTACK_INFO", "LBL_DEF_INFO" };
        // shown only while the grid is up
        static readonly string[] BrowsingOnly = { "LBL_TXTBAR", "LBL_PORTRAIT", "LBL_PORT_BORD", "LBL_SLOTNAME" };
        static readonly Color Green = new(0.28f, 0.92f, 0.11f);

        // overlays the panel stats with Can't Equip text and disables the Equip button, null puts
        // the stats back
        void ShowCantEquip(int? refusal)
        {
            var blocked = refusal.HasValue;
            var label = _view.Find("LBL_CANTEQUIP");
            if (label != null)
            {
                label.Visible = blocked;
                if (refusal.HasValue)
                    label.Text = _gui.String(refusal.Value);
            }
            foreach (var tag in StatLabels)
            {
                var node = _view.Find(tag);
                if (node != null)
                    node.Visible = !blocked;
            }
            var ok = _view.Find("BTN_EQUIP");
            if (ok != null)
            {
                ok.Disabled = blocked;
                // A null color puts the label's default text color back.
                ok.TextColor = blocked ? DisabledText : null;
            }
        }

        // the panel stats with the pending preview applied, green where a stat says so
        void RefreshStats()
        {
            var creature = _shown;
            if (creature == null)
                return;
            // The pending preview from the picked row is applied on top of the creature's current
            // stats.
            var stats = EquipRules.Stats(_world, creature, EquipRules.PendingPreview(creature));
            SetStat("LBL_ATKL", stats.AttackLeft);
            SetStat("LBL_ATKR", stats.AttackRight);
            SetStat("LBL_TOHITL", stats.ToHitLeft);
            SetStat("LBL_TOHITR", stats.ToHitRight);
            MenuScreen.SetText(_view, "LBL_DEF", stats.Defense);
            // the wrapped vitality text is used when the line does not fit the label
            if (_view.Find("LBL_VITALITY") is { } vitality)
                vitality.Text = vitality.TextWidth(stats.Vitality) > vitality.Size.X ? stats.VitalityWrapped : stats.Vitality;
        }

        void SetStat(string tag, EquipStatText stat)
        {
            if (_view.Find(tag) is not { } node)
                return;
            node.Text = stat.Text;
            // A stat with no Green value keeps whatever color the label already has.
            if (stat.Green is { } green)
            {
                node.TextColor = green ? Green : null;
                node.QueueRedraw();
            }
        }

        // the party browser this screen keeps its place in
        HubPartyBrowser Hub => _world.Campaign.Menu.EquipHub;

        void ShowPartyButtons()
        {
            // Which set of party buttons is shown depends on whether the party is being browsed.
            // Either way they are only enabled while the grid is up.
            if (MenuPartyControls.Browsing(_world))
                Screens.ShowHubButtons(_view, _world, _gui, Hub, !Selecting);
            else
                Screens.ShowPartyMemberButtons(_view, _world, _gui, !Selecting);
        }

        // switches the shown party member, not while a slot is open
        void ChangeLeader(int member, bool picked = false)
        {
            // A refused change, or one made while picking, plays no sound and keeps the shown
            // member.
            if (Selecting || !MenuPartyControls.Change(_world, Hub, member, picked))
                return;
            GuiControlNode.PlaySound(GuiSound.SelChange);
            _shown = MenuPartyControls.Shown(_world, Hub);
            ShowCreature();
        }

        // the left/right character arrows, not while a slot is open
        void Arrow(bool right)
        {
            // Only the party buttons are redrawn here. The shown creature is not changed.
            if (Selecting || !MenuPartyControls.Arrow(_world, Hub, right))
                return;
            ShowPartyButtons();
        }
    }
}
