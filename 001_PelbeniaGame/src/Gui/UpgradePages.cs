using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;

using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Menu;
using Pelbenia.Game.World;

using ItemObject = Pelbenia.Core.World.ItemObject;

namespace Pelbenia.Game.Gui
{
    /// <summary>
    /// The item-upgrade page flow shown on the item-station screen: the item's slot
    /// row, the off-screen previews, the add-in list, and the sound cue for
    /// applying. Owned by the station screen that lends it its panes, and asked to
    /// render when the flow changes them.
    /// </summary>
    internal sealed class UpgradePages
    {
        /// <summary>
        /// Sound ids passed to GuiControlNode.PlaySound.
        /// </summary>
        private const int GuiUpgrade = 16;
        private const int GuiScroll = 1;
        private const int GuiClick = 0;

        // The preview pane is this many times wider than it is tall.
        private const float PreviewWidthAspect = 2.7065217f;

        private readonly IUpgradeModel _m;
        private readonly GuiResources _gui;
        private readonly GameWorld _world;
        private readonly Func<string, StaticModel> _buildModel;
        private readonly Func<ObjectModel, Creature> _createBody;
        private readonly Func<bool> _blocked;
        private readonly Action _render;
        private readonly Action _close;

        // The off-screen views of the upgrade preview models: the wide view for most
        // items, the tall view for the categories that need it.
        private UpgradePreview _wide;
        private UpgradePreview _tall;
        private ItemObject _previewItem;
        private bool _previewBuilt;
        private bool _previewIsTall;

        // The session the page flow last opened, so applying can tell whether
        // anything changed since.
        private ItemObject _openItem;

        // The slots of the item being browsed, when no session is open.
        private UpgradeSlotPreview[] _browsed;

        private readonly List<UiItemRowData> _rows = new List<UiItemRowData>();

        // The picture each slot was last shown with.
        private readonly string[] _pictures = new string[6];

        // The upgrades key of the session when it was opened.
        private string _openKey = "";

        private int _hoverSlot = -1;

        public UpgradePages(IUpgradeModel model, GameWorld world, GuiResources gui,
            Func<bool> blocked, Action render, Action close,
            Func<string, StaticModel> buildModel,
            Func<ObjectModel, Creature> createBody)
        {
            _m = model;
            _world = world;
            _gui = gui;
            _blocked = blocked;
            _render = render;
            _close = close;
            _buildModel = buildModel;
            _createBody = createBody;
        }

        /// <summary>The station screen whose panes these pages fill.</summary>
        public UiItemStationScreen View { get; set; }

        /// <summary>The station screen's extra prompt, after its own "Upgrade Item".</summary>
        public Func<(Prompt Prompt, Action Do)?> ExtraPrompt { get; set; }

        /// <summary>The screen's own Cancel, for leaving once the item is back.</summary>
        public Action ClosePressed { get; set; }

        /// <summary>The item the preview currently shows.</summary>
        public ItemObject PreviewItem => _previewItem;

        /// <summary>The picture a slot was left showing, the empty icon or the item's
        /// icon.</summary>
        public string Picture(int slot) => _pictures[slot] ?? "";

        private bool Blocked => _blocked();

        // One render of the item's page flow. The station screen asks for this
        // whenever the flow changes anything.
        public void Render(UiItemStationScreen view)
        {
            view.SetLayout(StationLayout.Upgrade);

            ItemObject session = _m.SessionItem;
            bool list = _m.ListMode;
            bool direct = _m.Direct && session != null;

            // A session opening or closing resets the key the apply compares against.
            if ((session == null) != (_openItem == null))
            {
                _openItem = session;
                _openKey = session == null ? "" : _m.UpgradesKey(session);
            }

            // The add-in list: the candidates in list mode, the session item on a
            // direct open, the upgradable items otherwise.
            int[] order;
            float[] browse;

            _rows.Clear();
            string equipped = _m.EquippedText;

            int select = -1;
            int current = -1;
            if (list)
            {
                for (int i = 0; i < _m.CandidateCount; i++)
                {
                    var candidate = _m.Candidate(i);
                    _rows.Add(new UiItemRowData(
                        ItemIcon(candidate.Item), _m.ItemName(candidate.Item), "",
                        candidate.Incompatible ? UiItemRowState.CantUse : UiItemRowState.Rest,
                        candidate.Item?.StackSize ?? 1));
                    if (candidate.Current && candidate.Item != null) current = i;
                }
                select = _m.SelectedCandidate;
            }
            else if (direct)
            {
                // A direct open: one row, the item itself.
                _rows.Add(new UiItemRowData(ItemIcon(session),
                    _m.ItemName(session), _m.SessionEquipped ? equipped : "",
                    UiItemRowState.Rest, session.StackSize));
                current = 0;
            }
            else
            {
                foreach (var source in _m.Rows)
                {
                    _rows.Add(new UiItemRowData(ItemIcon(source.Item), _m.ItemName(source.Item),
                        source.Equipped ? equipped : "", UiItemRowState.Rest,
                        source.Item.StackSize));
                }
                // With a session open the row list only marks which row is current. Without one
                // the selected row takes the focus instead.
                if (session != null) current = _m.SelectedRow;
                else select = _m.SelectedRow;
            }

            // On a direct open only the one item's row is shown, and it does not respond unless
            // the add-in list is open.
            bool listActive = !direct || list;
            view.List.Interactive = listActive;
            view.List.SetRows(_rows);
            view.List.SelectedIndex = current;
            view.List.FocusedIndex = select;
            if (select >= 0) view.List.SetFocus(select, true);

            // The slots of the session item, or of the selected row's item while it
            // is being browsed.
            ItemObject item = session ?? _m.SelectedSource?.Item;
            UpgradeCategory category = _m.CategoryOf(item);
            order = _m.SlotOrder(category);
            view.SetSlotLayout(order, _m.Arrangement(category));

            // A browsed item's filled slots show the upgrade's icon, the others the
            // category's empty icon.
            _browsed = session == null && item != null
                ? _m.BrowseSlots(item, category) : null;

            browse = session == null && item != null
                ? _m.BrowseAlpha(item, category) : null;
            foreach (int slot in order)
            {
                if (session == null)
                {
                    // Slots beyond the model's alpha array are drawn fully opaque.
                    float alpha = browse != null && slot < browse.Length ? browse[slot] : 1f;
                    if (_browsed != null && slot < _browsed.Length)
                    {
                        var browsed = _browsed[slot];
                        // Only a filled slot with a non-empty icon shows the upgrade; any other
                        // slot falls through to the category's empty icon and art.
                        if (browsed != null && browsed.Filled
                            && browsed.Icon is { Length: > 0 } art)
                        {
                            ShowSlot(view, slot, art, 1f, UiSlotState.Rest);
                            continue;
                        }
                    }
                    ShowSlot(view, slot, _m.EmptyIcon(category, slot), alpha, UiSlotState.Rest,
                        _m.EmptyArt(category, slot));
                    continue;
                }
                var (picture, slotAlpha, scanned) = _m.SessionSlot(slot);
                // In list mode only the slot the list was opened from is marked open. Otherwise
                // the selected slot is marked focused.
                var state = list
                    ? (slot == _m.ListSlot ? UiSlotState.Selected : UiSlotState.Rest)
                    : (slot == _m.SelectedSlot ? UiSlotState.Focused : UiSlotState.Rest);
                ShowSlot(view, slot, picture, slotAlpha, state, scanned ? _m.EmptyArt(category, slot) : null);
            }

            // The slot line, the description and the preview.
            ShowSlotLine(view);

            // The description title is the shown item's own name.
            string detailTitle = "";
            string detailText = "";
            if (list)
            {
                if (_m.SelectedCandidate >= 0 && _m.SelectedCandidate < _m.CandidateCount)
                    detailTitle = _m.ItemName(_m.Candidate(_m.SelectedCandidate).Item);
                detailText = _m.ListDescription();
            }
            else if (session != null)
            {
                detailTitle = _m.ItemName(session);
                detailText = _m.SessionDescription();
            }
            else
            {
                var source = _m.SelectedSource;
                if (source != null)
                {
                    detailTitle = _m.ItemName(source.Item);
                    detailText = _m.RowDescription();
                }
            }
            // Written only when changed, so a re-render does not reset the description's text or
            // scroll.
            if (view.Description.Title != detailTitle)
                view.Description.Title = detailTitle;
            if (view.Description.Text != detailText)
                view.Description.Text = detailText;

            ShowPreview(item, category);
        }

        // The line over the slots: the hovered slot's line when one is hovered,
        // else the model's line for the selected slot.
        private void ShowSlotLine(UiItemStationScreen view)
        {
            // A hover is ignored while the add-in list is open, and it is also ignored when the
            // slot is not in the current layout, which covers a hover left over from an earlier
            // item.
            if (_hoverSlot >= 0 && !_m.ListMode && view.SlotOrder.Contains(_hoverSlot))
            {
                if (_m.SessionItem != null)
                {
                    var (name, detail) = _m.SlotLineFor(_hoverSlot);
                    view.SetSlotLine(name, detail);
                    return;
                }
                else if (_browsed != null && _hoverSlot < _browsed.Length)
                {
                    // A browsed item's slots show only the upgrade's name, or the
                    // slot's own name when it is empty.
                    var browsed = _browsed[_hoverSlot];
                    // The name falls back to the slot definition's string when the slot is empty
                    // or the upgrade has no name.
                    view.SetSlotLine(browsed.Filled && browsed.Name.Length > 0
                        ? browsed.Name : _gui.String(browsed.Def.NameStrRef), "");
                    return;
                }
            }

            var (showName, showDetail) = _m.SlotLine();
            view.SetSlotLine(showName, showDetail);
        }

        // The item's icon for a row or the candidate list: its own, or the blank icon.
        private Texture2D ItemIcon(ItemObject item)
        {
            // "inone" stands in for a missing item or a missing icon, so a row never ends up
            // without a picture.
            string icon = item != null ? ItemRules.Icon(_world, item) ?? "inone" : "inone";
            return Icon(icon);
        }

        private Texture2D Icon(string resRef)
        {
            if (resRef == null || resRef.Length <= 0)
                return null;
            return _gui.ItemIcon(resRef);
        }

        // A slot's texture: the workbench atlas cell where there is one for the art,
        // the resolved icon otherwise.
        private void ShowSlot(UiItemStationScreen view, int slot, string picture, float alpha,
            UiSlotState state, string art = null)
        {
            // Workbench art takes precedence over the picture. The recorded picture gets a
            // "workbench/" prefix so Picture tells the two kinds apart.
            var cell = UiWorkbenchArt.Get(art);
            if (cell != null)
            {
                _pictures[slot] = "workbench/" + art;
                view.ShowSlot(slot, cell, alpha, state, art: true);
                return;
            }

            _pictures[slot] = picture;
            view.ShowSlot(slot, Icon(picture), alpha, state);
        }

        // The pages' prompts, appended after the station's own select prompt.
        public void AddPrompts(Action<Prompt, Action> add)
        {
            if (_m.ListMode)
            {
                add(new Prompt(_m.OkLabel, PadButton.South, null, InputContexts.PCGUI, "RETURN")
                    { Disabled = _m.SelectedCandidate < 0 }, () => Pick(_m.SelectedCandidate, viaOk: true, click: true));
                add(new Prompt(_m.CancelLabel, PadButton.East, null, InputContexts.PCGUI, "ESC"), () => Back(click: true));
            }
            else if (_m.SessionItem != null)
            {
                var (label, active) = _m.ActHint();
                add(new Prompt(label, PadButton.South, null, InputContexts.PCGUI, "RETURN")
                    { Disabled = !active }, () => Act(_m.SelectedSlot, click: true));
                add(new Prompt(_m.AssembleLabel, PadButton.West, null, InputContexts.PCGUI, null, MouseInput.Left) { Disabled = _m.ConfirmPending }, Assemble);
                // On a direct open the close takes Escape; otherwise it is on the
                // Start button and the mouse.
                add(new Prompt(_m.CloseLabel, _m.Direct ? PadButton.East : PadButton.Start, null, InputContexts.PCGUI, _m.Direct ? "ESC" : null, _m.Direct ? null : MouseInput.Left), () => ClosePressed?.Invoke());
            }
            else
            {
                add(new Prompt(_m.UpgradeItemLabel, PadButton.South, null, InputContexts.PCGUI, "RETURN")
                    { Disabled = _m.Rows.Count == 0 }, () => OpenRow(_m.SelectedRow));
                var extra = ExtraPrompt?.Invoke();
                if (extra != null) add(extra.Value.Prompt, extra.Value.Do);
                add(new Prompt(_m.CloseLabel, PadButton.East, null, InputContexts.PCGUI, "ESC"), () => { if (!Back(click: true)) _close(); });
            }
        }

        // The item's preview, in the wide or the tall view depending on its category.
        private void ShowPreview(ItemObject item, UpgradeCategory category)
        {
            // Only vibro blades use the tall view, while lightsabers are passed to the builder as
            // their own case.
            bool tall = category == UpgradeCategory.Melee;
            // The preview is rebuilt only when the item or the wide/tall choice changes. This
            // keeps a render from recreating the 3D model each time.
            if (_previewBuilt && item == _previewItem && (item == null || tall == _previewIsTall))
                return;

            _previewItem = item;
            _previewBuilt = true;
            _previewIsTall = tall;
            // Both views are cleared before either is reused, so a category switch never leaves
            // the old model showing in the other view.
            _wide?.Clear();
            _tall?.Clear();

            if (item == null || View == null) return;

            // Each view is created lazily on first use and then kept until FreePreviews. A failed
            // creation returns null and is retried on the next rebuild.
            UpgradePreview view = tall ? _tall ?? (_tall = NewPreview(View.PreviewTallHost, false))
                : _wide ?? (_wide = NewPreview(View.PreviewWideHost, true));
            if (view == null) return;

            Node3D built = UpgradeScreen.BuildPreviewModel(_world, item,
                category == UpgradeCategory.Lightsaber, _buildModel, _createBody);
            if (built == null) return;

            string suffix = _m.HookSuffix(item, tall);
            view.Show(built, suffix, _m.Centring(category, tall));

            ConsoleLog.Print($"{_m.LogTag}: {(_m.SessionItem != null ? "preview" : "browse preview")}"
                + $" of {item.TemplateResRef} from camerahook{suffix}");
        }

        private UpgradePreview NewPreview(Control host, bool wide)
        {
            StaticModel light = _buildModel?.Invoke("upgitem_light");
            // Without the light scene no preview is made, and ShowPreview then shows nothing.
            if (light == null) return null;
            var view = wide
                ? new UpgradePreview { Name = "Preview", Scene = light, MatchScreenPixels = true, WidthAspect = PreviewWidthAspect, HideBackdrop = true }
                : new UpgradePreview { Name = "Preview", Scene = light, MatchScreenPixels = true, HideBackdrop = true };
            host.AddChild(view);
            return view;
        }

        // The page's previews come out with the page they came into.
        public void FreePreviews()
        {
            _previewItem = null;
            _previewBuilt = false;
            _openItem = null;
            _hoverSlot = -1;
            // A view may already have been freed along with its host page, so it is checked for
            // validity before it is detached and queued for freeing.
            foreach (var view in new[] { _wide, _tall })
            {
                if (view != null && GodotObject.IsInstanceValid(view))
                {
                    view.Clear();
                    view.GetParent()?.RemoveChild(view);
                    view.QueueFree();
                }
            }
            // Dropping both references forces NewPreview to create fresh views the next time a
            // preview is shown.
            _wide = _tall = null;
        }

        // One apply of the item's page flow. False when the caller should stop:
        // the confirm is still asking, the apply did not go through, or the flow
        // closed. True when there is no session or the flow carries on.
        public bool Apply()
        {
            ItemObject item = _m.SessionItem;
            if (item == null) return true;
            // Back while the confirm asks applies nothing.
            if (_m.ConfirmPending) return false;
            // The add-in list is closed before the key is compared, so the list's own state is
            // settled before anything is measured.
            if (_m.ListMode) _m.CloseList();

            // Compared before assembling, because assembling can close the session. Either a
            // different item or a changed upgrades key counts as a change, and only then does the
            // upgrade cue sound.
            bool changed = item != _openItem || _m.UpgradesKey(item) != _openKey;

            bool? done = _m.Assemble();
            // A null from the model means the apply did not go through, so nothing sounds, nothing
            // is logged and the flow stops here.
            if (done == null) return false;

            // The cue sounds only when something changed.
            if (changed) GuiControlNode.PlaySound(GuiUpgrade);

            _m.LogReturned(changed ? "applied" : "left unchanged");

            // True from the model ends the whole screen, so the caller is told to stop rather than
            // carry on over a closed screen.
            if (done == true)
            {
                _close();
                return false;
            }

            // The session ended: put the selection back on the item's row.
            if (_m.SessionItem == null)
            {
                // Looked up after the apply because the rows may have been rebuilt. The search
                // falls back to the template when the row no longer holds this exact object.
                int restored = RowOf(item);
                if (restored >= 0) _m.SelectRow(restored);
            }

            _render();
            return true;
        }

        public void Assemble()
        {
            // Applying is refused while the add-in list is open, which matches the X prompt that
            // only exists outside list mode.
            if (!Blocked && !_m.ListMode) Apply();
        }

        private int RowOf(ItemObject item)
        {
            var rows = _m.Rows;
            // Matching by reference comes first, so among rows that share a template the item's
            // own row wins. The template match is case-insensitive.
            for (int i = 0; i < rows.Count; i++) if (ReferenceEquals(rows[i].Item, item)) return i;
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Item.TemplateResRef.Equals(item.TemplateResRef, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // A row of the current page, clicked. Over the page it selects it; over the
        // add-in list it selects that add-in.
        public void RowPressed(int index)
        {
            if (Blocked) return;
            if (_m.ListMode)
            {
                if (_m.SelectCandidate(index)) { GuiControlNode.PlaySound(GuiScroll); _render(); }
                return;
            }
            if (index < 0 || index >= _m.Rows.Count) return;

            // With a session open, a click on a row applies the session first and
            // then selects that row's item.
            bool applied = false;
            if (_m.SessionItem != null)
            {
                // On a direct open the other rows are not reachable, so a click on them does
                // nothing.
                if (_m.Direct) return;
                ItemObject clicked = _m.Rows[index].Item;
                // A failed apply keeps the session and the current selection. After an apply the
                // clicked item's index is looked up again because the rows may have changed.
                if (!Apply()) return;
                applied = true;
                index = RowOf(clicked);
            }

            bool selected = _m.SelectRow(index);
            if (selected) GuiControlNode.PlaySound(GuiScroll);
            // Renders even when the row was not newly selected, because the apply itself changed
            // what is shown.
            if (selected || applied) _render();
        }

        // A double click picks the add-in or opens the row's item.
        public void RowDoubleClicked(int index)
        {
            if (Blocked) return;
            if (_m.ListMode) Pick(index, viaOk: false, click: false);
            else if (_m.SessionItem == null) OpenRow(index);
        }

        public void SlotHovered(int slot)
        {
            _hoverSlot = slot;
            // The hover is recorded even while blocked, so that a later unhover or line update
            // still matches the slot under the pointer.
            if (Blocked || _m.ListMode || View == null) return;
            GuiControlNode.PlaySound(GuiScroll);
            ShowSlotLine(View);
        }
        public void SlotExited(int slot)
        {
            // Only the slot that is currently hovered can clear the hover. A late exit from an
            // earlier slot does not wipe a newer hover.
            if (_hoverSlot != slot) return;
            _hoverSlot = -1;
            if (View != null && !_m.ListMode) ShowSlotLine(View);
        }

        // A slot pressed: opens the selected row's item if needed, selects the slot
        // and acts on it.
        public void SlotPressed(int slot)
        {
            if (Blocked) return;
            if (_m.ListMode)
            {
                // Pressing the slot that the list belongs to leaves the list open, while pressing
                // another slot closes it first.
                if (slot == _m.ListSlot) return;
                _m.CloseList();
            }
            // Pressing a slot with no session open first opens the selected row's item. If that
            // item does not open to a page, Act then does nothing.
            if (_m.SessionItem == null) OpenRow(_m.SelectedRow);
            if (_m.SessionItem != null && slot != _m.SelectedSlot && _m.SelectSlot(slot))
                _render();
            Act(slot, click: true);
        }

        public void OpenRow(int index)
        {
            // Rows can be opened only at the root level, and only with an index inside the rows.
            if (Blocked || _m.Level != UpgradeLevel.Items || index < 0 || index >= _m.Rows.Count) return;

            var result = _m.OpenRow(index);
            if (result != UpgradeRowOpen.Opened) return;
            _render();
            _m.LogPanel();
        }

        // The selected slot's action, once the row's item is open.
        public void Act(int slot, bool click)
        {
            if (Blocked || _m.SessionItem == null || _m.ListMode || slot < 0) return;
            if (click) GuiControlNode.PlaySound(GuiClick);

            switch (_m.Act(slot))
            {
                case UpgradeSlotAct.List:
                    // The list opens on the current add-in, else on the first row.
                    int on = -1;
                    // The loop stops at the first current add-in. With none found, Math.Max puts
                    // the selection on row 0.
                    for (int i = 0; i < _m.CandidateCount && on < 0; i++)
                        if (_m.Candidate(i) is { Current: true, Item: not null }) on = i;
                    if (_m.CandidateCount > 0) _m.SelectCandidate(Math.Max(0, on));
                    // A large negative scroll brings the description back to its top for the newly
                    // opened list.
                    View?.Description.ScrollBy(-1000000f);
                    _m.LogList();
                    _render();
                    break;
                case UpgradeSlotAct.Toggled:
                    _render();
                    break;
            }
        }

        // A candidate of the list, viaOk for the OK gesture.
        public void Pick(int index, bool viaOk, bool click)
        {
            if (Blocked || !_m.ListMode || _m.SessionItem == null || index < 0 || index >= _m.CandidateCount) return;
            if (click) GuiControlNode.PlaySound(GuiClick);
            _m.Pick(index, viaOk);
            _render();
        }

        // Back out of the add-in list without picking anything, or apply and leave
        // the session.
        public bool Back(bool click)
        {
            // While blocked, Back reports true so that the caller does not close the screen.
            if (Blocked) return true;
            if (click) GuiControlNode.PlaySound(GuiClick);
            if (_m.ListMode) { _m.CloseList(); _render(); return true; }
            // False tells the Close prompt that there was nothing to back out of, and it then
            // closes the screen.
            if (_m.SessionItem == null) return false;
            Apply();
            return true;
        }

        public void Accept()
        {
            if (Blocked) return;
            if (_m.ListMode) Pick(_m.SelectedCandidate, viaOk: false, click: false);
            else if (_m.SessionItem != null) Act(_m.SelectedSlot, click: false);
            else OpenRow(_m.SelectedRow);
        }

        // Moving the selection along the list, the session's slots or the rows.
        public void StepVertical(int step)
        {
            if (Blocked) return;
            // Cycle keeps the step inside the candidate count; it is the same helper used for the
            // rows below.
            if (_m.ListMode) { SelectCandidate(PaneNavigation.Cycle(_m.SelectedCandidate, step, _m.CandidateCount)); return; }
            if (_m.SessionItem != null) { MoveSlot(dx: 0, dy: step); return; }
            SelectRow(PaneNavigation.Cycle(_m.SelectedRow, step, _m.Rows.Count));
        }

        public void StepHorizontal(int step)
        {
            if (Blocked) return;
            // In the list and over the rows a lateral step turns a page.
            if (_m.ListMode)
            {
                // The list's own page size decides how far a lateral step turns the page.
                if (View is { } home) SelectCandidate(home.List.TurnPage(_m.SelectedCandidate, step));
                return;
            }
            if (_m.SessionItem != null) { MoveSlot(dx: step, dy: 0); return; }
            if (View is { } screen) SelectRow(screen.List.TurnPage(_m.SelectedRow, step));
        }

        private void SelectCandidate(int index)
        {
            if (!_m.SelectCandidate(index)) return;
            GuiControlNode.PlaySound(GuiScroll);
            _render();
        }

        private void SelectRow(int index)
        {
            if (!_m.SelectRow(index)) return;
            GuiControlNode.PlaySound(GuiScroll);
            _render();
        }

        // A category's slots in the arrangement a pad moves through them on. In the
        // saber columns a vertical step wraps within the column of three and a
        // lateral step moves between the two columns; elsewhere the slots form one
        // row walked in order.
        private bool MoveSlot(int dx, int dy)
        {
            if (_m.SessionItem == null) return false;
            UpgradeCategory category = _m.CategoryOf(_m.SessionItem);
            int[] order = _m.SlotOrder(category);
            if (order.Length == 0) return false;

            int index = _m.SelectedSlot;
            int next;
            if (_m.Arrangement(category) == SlotArrangement.SaberColumns)
            {
                // A negative selection counts as slot 0, so the column and row arithmetic below
                // never starts from -1.
                index = Math.Max(0, index);
                // Slots run down each column: 0 to 2 are the first column and 3 to 5 the second,
                // so slot 4 is column 1, row 1.
                int column = index / 3;
                int row = index % 3;
                if (dx != 0)
                {
                    column += Math.Sign(dx);
                    // A lateral step past either column is refused rather than wrapped, and
                    // returns false so the caller sees that nothing moved.
                    if (column < 0 || column > 1) return false;
                }
                // Wraps within the column of three: the added 3 keeps the remainder non-negative,
                // so from row 0 a step of -1 gives ((0 - 1) % 3 + 3) % 3 = 2 rather than -1.
                if (dy != 0) row = ((row + dy) % 3 + 3) % 3;
                next = column * 3 + row;
            }
            else
            {
                // In a single row a vertical step has nowhere to go, but it still counts as
                // handled so it is not passed on elsewhere.
                if (dy != 0) return true;
                // A selected slot missing from the order counts as the first position, so the step
                // starts from the row's start.
                int position = Math.Max(0, System.Array.IndexOf(order, index)) + Math.Sign(dx);
                if (position < 0 || position >= order.Length) return false;
                next = order[position];
            }

            // Sound and render follow only a real change of slot that the model accepted, so
            // pressing against an edge stays silent.
            if (next != _m.SelectedSlot && _m.SelectSlot(next))
            {
                GuiControlNode.PlaySound(GuiScroll);
                _render();
            }
            return true;
        }
    }
}
