using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>The journal and its quest-items panel, as one screen. The journal opens the panel with its own sound, so the panel is a plain
/// open, not a second screen structure; while the panel is up the journal offers no pad view (<see cref="PadView" />).</summary>
public sealed class JournalScreen : MenuScreen
{
    private readonly GameWorld _world;
    private readonly GuiResources _gui;
    private readonly JournalScreenModel _model;
    private GuiView? _view;
    private GuiListBox? _list;
    private QuestItemsPanel? _questItems;
    private bool _shown;
    private bool _changing;

    public JournalScreen(GameWorld world, GuiResources gui)
    {
        _world = world;
        _gui = gui;
        _model = new JournalScreenModel(_world.Journal);
    }

    public override void Build(GuiView view, GameMenu menu)
    {
        _view = view;
        foreach (var name in new[] { "BTN_QUESTITEMS", "BTN_SWAPTEXT", "BTN_SORT", "BTN_EXIT" })
        {
            var button = view.Find(name);
            if (button != null)
            {
                button.Focusable = false;
            }
        }
        if (view.Find("LB_ITEMS") is GuiListBox list)
        {
            _list = list;
            list.RowFactory = static () => new QuestRow();
            list.PrototypeHeight = true;
            list.RowSetup = static row =>
            {
                row.IgnoresHover = true;
                row.ClickSilent = true;
            };
            list.RowBound = static (node, row) =>
            {
                if (node is QuestRow entry && row.Data is JournalEntry data)
                {
                    entry.Bind(data.Unread, row.Selected);
                }
            };
            list.RowClicked += i => Select(i, sound: true);
        }
        var sort = view.Find("BTN_SORT");
        if (sort != null)
        {
            sort.Clicked += _ => Sort();
        }
        var swap = view.Find("BTN_SWAPTEXT");
        if (swap != null)
        {
            swap.Clicked += _ => Swap();
        }
        var questItems = view.Find("BTN_QUESTITEMS");
        if (questItems != null)
        {
            questItems.Clicked += _ => OpenQuestItems();
        }
    }

    public override void Refresh(GuiView view)
    {
        if (!_shown)
        {
            // Subscribed only once across repeated refreshes, so a quest change never triggers
            // more than one refill; Hidden undoes it.
            _world.Journal.Changed += OnJournalChanged;
            _shown = true;
        }
        // The model's own rebuild can raise Journal.Changed; the flag makes OnJournalChanged
        // ignore it, since ShowRows follows anyway.
        _changing = true;
        _model.Open();     // Every open starts at the top, as the game rebuilds the lists.
        _changing = false;
        ShowTexts();
        ShowRows(keepScroll: false);
    }

    public override void Hidden()
    {
        // Hiding the journal also hides the panel, silently, so a later open shows the journal
        // list and not a stale panel.
        _questItems?.Close(sound: false);
        _model.Close();
        if (_shown)
        {
            _world.Journal.Changed -= OnJournalChanged;
            _shown = false;
        }
    }

    /// <summary>
    /// With the panel up the journal returns no pad view, so pad navigation does not reach the list
    /// underneath.
    /// </summary>
    public override GuiView? PadView(GuiView view) => _questItems?.IsOpen == true ? null : view;

    public override bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        // While the panel is open it takes every key: GUI or Escape closes it, and all other keys
        // are swallowed so the journal list behind it never moves.
        if (_questItems?.IsOpen == true)
        {
            if (isAction("GUI") || key.Keycode == Key.Escape)
            {
                _questItems.Close(sound: true);
            }
            return true;
        }
        // Only Up and Down are handled here; returning false leaves other keys to the caller.
        if (key.Keycode != Key.Up && key.Keycode != Key.Down)
        {
            return false;
        }
        var count = _model.Shown.Count;
        // An empty list still claims the arrow key, so it does not reach anything else.
        if (count == 0)
        {
            return true;
        }
        // Clamped, so Up on the first row or Down on the last does nothing and plays no sound;
        // e.g. row 0 with Up gives target 0, equal to Selected.
        var target = Math.Clamp(_model.Selected + (key.Keycode == Key.Up ? -1 : 1), 0, count - 1);
        if (target != _model.Selected)
        {
            // Scrolled before selecting, so the new row is in view when ShowRows keeps the current
            // scroll.
            _list?.EnsureVisible(target);
            Select(target, sound: true);
        }
        return true;
    }

    /// <summary>A quest starting or advancing while the journal is up adds rows, so the shown list is refilled and shown from the top.</summary>
    private void OnJournalChanged()
    {
        // Skips events raised by this screen's own Open, Sort or Swap, and any arriving after the
        // screen was hidden.
        if (_changing || !_shown)
        {
            return;
        }
        _model.Fill();
        ShowRows(keepScroll: false);
    }

    private void ShowTexts()
    {
        SetText(_view, "LBL_TITLE", _model.Title(_gui.String));
        SetText(_view, "BTN_SWAPTEXT", _model.SwapText(_gui.String));
        SetText(_view, "BTN_SORT", _model.SortText(_gui.String));
    }

    private void ShowRows(bool keepScroll)
    {
        if (_list == null)
        {
            return;
        }
        var data = _model.Shown;
        var rows = new List<GuiRow>(data.Count);
        for (var i = 0; i < data.Count; ++i)
        {
            // Every row is rebuilt with its selection flag; the list binds each to a QuestRow
            // through RowBound, which reads the JournalEntry held as row data.
            rows.Add(new GuiRow(data[i].Name, null, null, i == _model.Selected, null, data[i]));
        }
        _list.SetRows(rows, keepScroll);
        Describe();
    }

    private void Describe()
    {
        if (_view.Find("LBL_ITEM_DESCRIPTION") is not GuiListBox text)
        {
            return;
        }
        var data = _model.Shown;
        // An out-of-range selection, such as -1 or an empty list, clears the description rather
        // than indexing past the list.
        text.SetRows(_model.Selected >= 0 && _model.Selected < data.Count
                ? new[] { new GuiRow(JournalScreenModel.Description(_world.Data, data[_model.Selected]), null) }
                : Array.Empty<GuiRow>(), keepScroll: false);
    }

    private void Select(int row, bool sound)
    {
        // Reselecting the current row or an index outside the shown list is ignored, with no sound
        // and no redraw.
        if (row == _model.Selected || row < 0 || row >= _model.Shown.Count)
        {
            return;
        }
        if (sound)
        {
            GuiControlNode.PlaySound(GuiSound.Select);
        }
        _model.Select(row);
        ShowRows(keepScroll: true);
    }

    private void Sort()
    {
        GuiControlNode.PlaySound(GuiSound.Select);
        _changing = true;
        _model.Sort();
        _changing = false;
        ShowTexts();
        ShowRows(keepScroll: false);    // New order, new rows, so back to the top.
    }

    private void Swap()
    {
        GuiControlNode.PlaySound(GuiSound.Click);
        _changing = true;
        _model.Swap();
        _changing = false;
        ShowTexts();
        ShowRows(keepScroll: false);    // Active and finished lists are different rows, so this list starts over.
    }

    private void OpenQuestItems()
    {
        GuiControlNode.PlaySound(GuiSound.Click);
        // The panel is created once, on first open, under the journal view's parent; if that
        // parent is not a Control or the resource is missing it stays null and the button does
        // nothing beyond its click sound.
        _questItems ??= _view!.GetParent() is Control parent ? QuestItemsPanel.Create(_world, _gui, parent) : null;
        _questItems?.Open();
    }
}

/// <summary>A journal row. An unread entry gets a magenta frame, held at half alpha while the row is not lit; otherwise the row uses
/// the frame tint of <see cref="SelectionPulseRow"/>.</summary>
public partial class QuestRow : SelectionPulseRow
{
    /// <summary>An unread row's border colour.</summary>
    private static readonly Color Magenta = new(0.95f, 0, 0.85f, 1);

    /// <summary>The border alpha of an unread row that is not lit.</summary>
    private const float UnreadBorderAlpha = 0.5f;

    /// <summary>True while the row's entry has never been opened in its list.</summary>
    private bool _unread;

    public void Bind(bool unread, bool selected)
    {
        // Redraws only when the unread state really changes; the selection is passed on every
        // bind.
        if (_unread != unread)
        {
            _unread = unread;
            QueueRedraw();
        }
        BindSelected(selected);
    }

    /// <summary>An unread row's border is magenta; any other row keeps the base tint.</summary>
    protected override Color RowFrameTint(bool lit) => _unread ? Magenta : base.RowFrameTint(lit);

    /// <summary>An unread row's border holds at half alpha while the row is not lit.</summary>
    protected override float FrameAlpha(bool lit) => _unread && !lit ? UnreadBorderAlpha : 1f;

    /// <summary>A lit row's text is yellow, any other row's blue.</summary>
    protected override Color TextTint(bool lit) => lit ? RowYellow : GuiBlue;

    /// <summary>The label sits inside the frame's border width.</summary>
    protected override Rect2 TextRect(Rect2 rect, GuiBorder? frame)
        => rect.Grow(-(frame != null ? FrameWidth(frame) : 0));
}

/// <summary>The quest items panel opened from the journal: a list of the quest items with their icons and a description of the
/// selected one. Its back button returns to the journal's list.</summary>
public sealed class QuestItemsPanel
{
    private readonly GameWorld _world;
    private readonly GuiResources _gui;
    private readonly GuiView _view;
    private readonly GuiListBox? _list;
    private List<ItemObject> _items = new();
    private int _selected = -1;

    private QuestItemsPanel(GameWorld world, GuiResources gui, GuiView view)
    {
        _world = world;
        _gui = gui;
        _view = view;
        if (view.Find("LB_ITEMS") is GuiListBox list)
        {
            _list = list;
            list.RowFactory = static () => new ItemButtonRow();
            list.RowSetup = static row =>
            {
                row.IgnoresHover = true;
                row.ClickSilent = true;
            };
            list.RowBound = static (node, row) =>
            {
                if (node is ItemButtonRow button && row.Data is ItemObject item)
                {
                    // Every item row is bound as active with its stack size; the panel has no
                    // other row state.
                    button.Bind(EquipRowState.Usable, item.StackSize, 1f, false);
                }
            };
            list.RowClicked += i => Select(i, sound: true);
        }
        var back = view.Find("BTN_BACK");
        if (back != null)
        {
            // The back button closes without the click sound, unlike Escape or GUI from the
            // journal.
            back.Clicked += _ => Close(sound: false);
        }
    }

    /// <summary>Loads the panel under <paramref name="parent"/>, or null when the resource is missing.</summary>
    public static QuestItemsPanel? Create(GameWorld world, GuiResources gui, Control parent)
    {
        var view = GuiView.Create(gui, "questitem");
        if (view == null)
        {
            return null;
        }
        view.StretchBackground = true;
        // Created hidden and stopping the mouse, so clicks while it is open do not reach the
        // journal under it.
        view.Visible = false;
        view.MouseFilter = Control.MouseFilterEnum.Stop;
        parent.AddChild(view);
        return new QuestItemsPanel(world, gui, view);
    }

    public bool IsOpen => _view.Visible;

    public void Open()
    {
        // The item list is reread on every open, so it reflects the world at that moment.
        _items = JournalScreenModel.QuestItems(_world);
        _selected = -1;
        _view.GetParent()?.MoveChild(_view, -1);   // Drawn over its siblings.
        _view.Visible = true;
        ShowRows(keepScroll: false);               // Every open starts over.
        if (_items.Count > 0)
        {
            // With items present, the first is selected without a sound; Select already describes
            // it, so only the empty case calls Describe itself.
            Select(0, sound: false);
        }
        else
        {
            Describe();
        }
    }

    public void Close(bool sound)
    {
        // Closing an already closed panel is a no-op, so Hidden can call it freely and no sound
        // plays twice.
        if (!IsOpen)
        {
            return;
        }
        if (sound)
        {
            GuiControlNode.PlaySound(GuiSound.Click);
        }
        _view.Visible = false;
    }

    private void Select(int index, bool sound)
    {
        // Same rule as the journal's Select: the current index or one out of range is ignored.
        if (index == _selected || index < 0 || index >= _items.Count)
        {
            return;
        }
        if (sound)
        {
            GuiControlNode.PlaySound(GuiSound.Select);
        }
        _selected = index;
        ShowRows(keepScroll: true);
        Describe();
    }

    private void ShowRows(bool keepScroll)
    {
        if (_list == null)
        {
            return;
        }
        var rows = new List<GuiRow>(_items.Count);
        for (var i = 0; i < _items.Count; ++i)
        {
            // An item with no icon asks for the texture under an empty name instead of passing
            // null.
            rows.Add(new GuiRow(_items[i].Name, _gui.Texture(ItemRules.Icon(_world, _items[i]) ?? ""), null,
                i == _selected, null, _items[i]));
        }
        _list.SetRows(rows, keepScroll);
    }

    private void Describe()
    {
        if (_view.Find("LB_ITEM_DESCRIPTION") is GuiListBox text)
        {
            text.SetRows(_selected >= 0 && _selected < _items.Count
                    ? new[] { new GuiRow(ItemDescription.Shown(_world, _items[_selected]), null) }
                    : Array.Empty<GuiRow>(), keepScroll: false);
        }
    }
}
