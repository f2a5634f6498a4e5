/*
 * Shows the party leader's inventory and keeps the selection, the description and the use button
 * in step with the item list. Build wires the view's controls once. Refresh redraws the filter
 * texts and the leader's data, and Hidden reports the close to the world's InventoryScreenState.
 * _rows is replaced by Rebuild from InventoryRules.Rows for the current filter, and _selected
 * indexes into it, so Select, Describe and ShowUseButton all read the same row. Using an item goes
 * through State.Use and, on success, rebuilds the list with its scroll kept. ItemButtonRow draws
 * each row, colored by its state, newness, lit state and game kind.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui.Components;
using Godot;
using Math = System.Math;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Gui;

/// The Inventory screen: the leader's portrait, defense and vitality, the
/// credits, the item list and the description of the selected item, with the
/// use, filter and party member buttons.
public sealed class InventoryScreen : MenuScreen
{
    /// <summary>
    /// Given to the use button's text while the selected item cannot be used; a null color puts the
    /// button's own text color back.
    /// </summary>
    private static readonly Color DarkText = new(0.03137255f, 0.14117648f, 0.47843137f, 1); // 8,36,122

    private readonly GameWorld _world;
    private GuiView _view = null!;
    private GameMenu _menu = null!;
    private GuiResources _gui = null!;
    private GuiListBox? _list;
    private List<InventoryRow> _rows = new();
    /// <summary>
    /// -1 means no row is selected. Rebuild resets it to -1 before each list rebuild, so no row is
    /// drawn selected until Select picks one.
    /// </summary>
    private int _selected = -1;

    public InventoryScreen(GameWorld world, GuiResources gui)
    {
        _world = world;
        _gui = gui;
    }

    /// <summary>
    /// Read from the world on each access, so the selection bookkeeping lives in the world and not
    /// in this screen.
    /// </summary>
    private InventoryScreenState State => _world.InventoryScreen;

    private CreatureObject? Shown => _world.Leader;

    private InventoryFilter Filter
    {
        // The stored filter falls back to All when none is stored and is always passed through
        // OriginalFilter, while the setter stores the raw value in the campaign, so the choice is
        // kept across screen openings.
        get => InventoryRules.OriginalFilter(_world.Campaign.InventoryFilter ?? InventoryFilter.All);
        set => _world.Campaign.InventoryFilter = value;
    }

    public override void Build(GuiView view, GameMenu menu)
    {
        _view = view;
        _menu = menu;

        // The party is switched with the member buttons, so the arrows go;
        // the buttons stay out of the focus order.
        Hide(view, "BTN_CHARLEFT", "BTN_CHARRIGHT");
        // These buttons still take clicks but are skipped by keyboard focus, which leaves Up, Down
        // and Enter to HandleKey.
        foreach (var tag in new[] { "BTN_QUESTITEMS", "BTN_CHANGE1", "BTN_CHANGE2", "BTN_USEITEM", "BTN_EXIT" })
        {
            var button = view.Find(tag);
            if (button is not null)
            {
                button.Focusable = false;
            }
        }

        if (view.Find("LB_ITEMS") is GuiListBox list)
        {
            _list = list;
            list.RowFactory = () => new ItemButtonRow();
            // Matches ItemButtonRow.Height and its 56-unit icon square, so each row holds exactly
            // one square.
            list.FixedRowHeight = 56;
            list.RowSetup = row =>
            {
                row.IgnoresHover = true;
                row.ClickSilent = true;
            };
            list.RowBound = BindRow;
            list.RowClicked += i => Select(i, true);
            // The double-click ignores the row index it gets and uses whatever row is currently
            // selected.
            list.RowDoubleClicked += _ => UseRow();
        }

        var use = view.Find("BTN_USEITEM");
        if (use is not null)
        {
            use.Clicked += _ => Use();
        }

        if (view.Find("BTN_QUESTITEMS") is { } quest)
        {
            quest.Clicked += _ => CycleFilter();
        }

        for (var member = 1; member <= 2; member++)
        {
            // Copied into a local because a for loop shares one variable across iterations;
            // without the copy, both handlers would see the value 3 left after the loop.
            var index = member;
            if (view.Find($"BTN_CHANGE{member}") is { } change)
            {
                change.Clicked += _ => ChangeLeader(index, false);
            }
        }
    }

    public override void Refresh(GuiView view)
    {
        ShowFilterTexts();
        ShowCreature();
        _world.ShowTutorial(20);
    }

    public override void Hidden() => State.Closed(_world);

    public override bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        if (isAction("ChangeChar"))
        {
            // The key action always asks for member 1 and passes fromKey, so the sound plays
            // before the change is tried.
            ChangeLeader(1, true);
            return true;
        }

        switch (key.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                UseRow();
                return true;
            case Key.Up or Key.Down:
            {
                if (_rows.Count == 0)
                {
                    return true;
                }

                // The move is clamped to the list. With no selection (-1), Down gives 0 and Up
                // gives -2, clamped to 0. At the last row, Down gives the same index, so nothing
                // is selected again and no sound plays.
                var index = Math.Clamp(_selected + (key.Keycode == Key.Up ? -1 : 1), 0, _rows.Count - 1);
                if (index != _selected)
                {
                    _list?.EnsureVisible(index);
                    Select(index, true);
                }

                return true;
            }
        }

        return false;
    }

    /// Shows the leader's portrait, the party buttons, the stats and the items.
    private void ShowCreature()
    {
        // Without a leader the portrait, stats and list keep whatever they last showed.
        if (Shown is not { } creature)
        {
            return;
        }

        Screens.ShowPortrait(_view, "LBL_PORT", creature, _world, _gui);
        Screens.ShowPartyMemberButtons(_view, _world, _gui, true);
        RefreshStats();
        Rebuild();
    }

    private void ShowFilterTexts()
    {
        SetText(_view, "LBL_INV", InventoryRules.Title(Filter, _world.Data.Install.Game, _gui.String));
        if (_view.Find("BTN_QUESTITEMS") is { } button)
        {
            button.Text = InventoryRules.ShowButton(Filter, _world.Data.Install.Game, _gui.String);
        }
    }

    private void RefreshStats()
    {
        if (Shown is not { } creature)
        {
            return;
        }

        SetText(_view, "LBL_DEF", CharacterRules.Defense(_world, creature).ToString());
        if (_view.Find("LBL_VIT") is { } vit)
        {
            // A line too wide for the label is shown wrapped.
            var line = CharacterScreenRules.Vitality(creature).Text;
            // The width of the one-line text is measured against the label's current width before
            // choosing the wrapped form.
            vit.Text = vit.TextWidth(line) > vit.Size.X ? CharacterScreenRules.VitalityWrapped(creature) : line;
        }
    }

    /// Lists what the shown creature can use and leaves the selection following
    /// its piece. <paramref name="restore"/> keeps the rows where the player
    /// scrolled them, used when the change came from an item and not a switch.
    private void Rebuild(bool restore = false)
    {
        if (Shown is not { } creature)
        {
            return;
        }

        // The old index is taken before _rows is replaced, so SelectAfterRebuild can match it
        // against the new rows.
        var carried = _selected;
        _rows = InventoryRules.Rows(_world, creature, Filter);
        var focus = State.SelectAfterRebuild(_rows, carried, restore);
        SetCredits();

        // Clearing the selection first stops Select from returning early when the focus row has
        // the same index as before.
        _selected = -1;
        ShowRows(restore);
        if (focus >= 0)
        {
            _list?.EnsureVisible(focus);
            // Not a player pick: the initial focus and an item's success both
            // repaint the description without a sound.
            Select(focus, false);
        }
        else
        {
            // With no row to focus, the description is emptied and the use button is drawn for no
            // selection.
            Describe(null);
            ShowUseButton();
        }
    }

    private void SetCredits()
    {
        if (Shown is { } creature)
        {
            SetText(_view, "LBL_CREDITS_VALUE", _world.GoldOf(creature).ToString());
        }
    }

    /// One list row per item, with its name and icon.
    private void ShowRows(bool keepScroll)
    {
        if (_list is null)
        {
            return;
        }

        var rows = new List<GuiRow>(_rows.Count);
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            // An item with no icon passes an empty name to the texture lookup.
            rows.Add(new GuiRow(_world.DisplayText(InventoryRules.RowName(row, _gui.String)),
                _gui.Texture(ItemRules.Icon(_world, row.Item) ?? ""), Data: row,
                Selected: i == _selected));
        }

        _list.SetRows(rows, keepScroll);
    }

    private void BindRow(GuiControlNode node, GuiRow row)
    {
        if (node is ItemButtonRow slot && row.Data is InventoryRow data)
        {
            // Every inventory row is bound as Usable at full frame strength; only the stack size,
            // the new flag and the game kind differ.
            slot.Bind(EquipRowState.Usable, data.Item.StackSize, 1f, data.Item.NewItem, _world.Data.Install.Game);
        }
    }

    private void Select(int index, bool sound)
    {
        // The unsigned cast rejects negative and too-large indexes in one test, because -1 becomes
        // 4294967295, which is never below the count.
        if (index == _selected || (uint)index >= (uint)_rows.Count)
        {
            return;
        }

        // The state is told the old row is left before the new one is selected, and only while
        // that index still fits the current rows.
        if (_selected is >= 0 and var previous && previous < _rows.Count)
        {
            State.Left(_rows[previous]);
        }

        _selected = index;
        if (sound)
        {
            GuiControlNode.PlaySound(GuiControlNode.GuiSoundEntered);
        }

        var row = _rows[index];
        State.Selected(row);
        Describe(row);
        ShowUseButton();
        // Rebuilding the rows with their scroll kept moves the selected look to the new row.
        ShowRows(true);
    }

    private void Describe(InventoryRow? row)
    {
        if (_view.Find("LB_DESCRIPTION") is GuiListBox description)
        {
            description.SetRows(row is null
                ? System.Array.Empty<GuiRow>()
                : new[] { new GuiRow(ItemDescription.Shown(_world, row.Item)) });
        }
    }

    /// The use button is drawn dimmed while the selected item cannot be used.
    private void ShowUseButton()
    {
        if (_view.Find("BTN_USEITEM") is not { } use)
        {
            return;
        }

        // With no selection the rules get a null row.
        var enabled = InventoryRules.UseButtonLit(_selected >= 0 ? _rows[_selected] : null, Shown);
        use.TextColor = enabled ? null : DarkText;
        use.LooksDisabled = !enabled;
        use.QueueRedraw();
    }

    /// Uses the selected item; a message it gives is shown, and a use refreshes
    /// the stats and the list.
    private void Use()
    {
        if (_selected is < 0 || (uint)_selected >= (uint)_rows.Count || Shown is not { } user)
        {
            return;
        }

        // Repeats Select's bounds test, since the button can be clicked with nothing selected.
        var result = State.Use(_world, user, _rows[_selected]);
        if (result.Message is { } message)
        {
            ShowMessage(message);
        }

        // A message is shown even when the use fails; only a successful use refreshes the stats,
        // the credits and the list.
        if (!result.Used)
        {
            return;
        }

        RefreshStats();
        // The list keeps its scroll.
        Rebuild(restore: true);
    }

    /// The message window over the whole GUI, OKed away.
    private void ShowMessage(int strRef)
    {
        // Nothing appears when the menu has no confirm window.
        _menu?.Confirm?.Show(_gui.String(strRef));
    }

    private void UseRow()
    {
        // The click sound plays only for a valid selection; Use then repeats its own checks.
        if (_selected >= 0 && _selected < _rows.Count)
        {
            GuiControlNode.PlaySound(GuiControlNode.GuiSoundClicked);
        }

        Use();
    }

    private void CycleFilter()
    {
        Filter = InventoryRules.Next(Filter);
        ShowFilterTexts();
        GuiControlNode.PlaySound(GuiControlNode.GuiSoundEntered);
        // Rebuild without restore, so the list shows the new filter without keeping the old
        // scroll.
        Rebuild();
    }

    private void ChangeLeader(int member, bool fromKey)
    {
        if (fromKey)
        {
            GuiControlNode.PlaySound(GuiControlNode.GuiSoundEntered);
        }
        else if (_world.IsPartyHubModule)
        {
            Rebuild();
            return;
        }

        // When the change is refused, the screen keeps showing the current leader.
        if (!_world.ChangeLeaderFromMenu(member, picked: !fromKey))
        {
            return;
        }

        if (!fromKey)
        {
            // For a button, the sound plays only after a successful change; for the key it already
            // played.
            GuiControlNode.PlaySound(GuiControlNode.GuiSoundEntered);
        }

        // Redraws the portrait, the member buttons, the stats and the list for the new leader.
        ShowCreature();
    }
}

/// <summary>
/// One inventory row: the item's icon on a hex backing, its stack count when
/// above one, and its name in a framed block beside the icon.
/// </summary>
public partial class ItemButtonRow : GuiControlNode
{
    /// <summary>
    /// The same value as the list's fixed row height in InventoryScreen.
    /// </summary>
    public const int Height = 56;

    private static readonly Color Blue = new(0f, 0.66f, 0.98f, 1f);
    private static readonly Color Yellow = new(0.98f, 1f, 0f, 1f);
    private static readonly Color Red = new(0.74f, 0.11f, 0f, 1f);
    private static readonly Color Magenta = new(0.95f, 0f, 0.85f, 1f);
    private static readonly Color TslFrame = new(0.05f, 0.35f, 0.27f, 1f);
    private static readonly Color TslHighlight = new(0.7f, 0.7f, 0.6f, 1f);
    // The color of new items in TSL.
    private static readonly Color Orange = new(0.95f, 0.66f, 0.3f, 1f);

    /// New items draw their backing and frame at half strength.
    private const float NewItemAlpha = 0.5f;

    /// <summary>
    /// The icon square's side in unscaled units; the framed name block starts at its right edge.
    /// </summary>
    private const float SquareSize = 56;
    private const float CountTop = 37;
    private const float CountHeight = 19;

    private Pelbenia.Core.World.EquipRowState _state;
    private int _stack = 1;
    private float _frameAlpha = 1f;
    private bool _new;
    private Pelbenia.Core.Game.GameKind _game;

    public void Bind(Pelbenia.Core.World.EquipRowState state, int stack, float frameAlpha, bool isNew = false,
        Pelbenia.Core.Game.GameKind game = Pelbenia.Core.Game.GameKind.K1)
    {
        // Nothing is redrawn when all five values are unchanged.
        if (_state == state && _stack == stack && _frameAlpha == frameAlpha && _new == isNew && _game == game)
        {
            return;
        }

        _game = game;
        _state = state;
        _stack = stack;
        _frameAlpha = frameAlpha;
        _new = isNew;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var lit = Lit;
        var tsl = _game == Pelbenia.Core.Game.GameKind.TSL;
        // Red for CantEquip or Incompatible wins over the new-item color, which wins over the lit
        // color; TSL uses its own three colors for the other cases.
        var color = _state is Pelbenia.Core.World.EquipRowState.CantEquip
            or Pelbenia.Core.World.EquipRowState.Incompatible
            ? Red
            : _new
                ? tsl ? Orange : Magenta
                : lit
                    ? tsl ? TslHighlight : Yellow
                    : tsl ? TslFrame : Blue;
        var intensity = _new ? NewItemAlpha : 1f;
        // A new item halves both the backing's strength and the frame's, ignoring the alpha given
        // to Bind.
        var frameAlpha = _new ? NewItemAlpha : _frameAlpha;

        var square = SquareSize * Scale;
        var whole = Snap(new Rect2(0, 0, SquareSize * Scale, SquareSize * Scale));
        // A stack of 100 or more gets lbl_hex_7, a stack of 2 to 99 gets lbl_hex_6, and anything
        // else gets lbl_hex_3.
        var frame = _stack >= 100 ? "lbl_hex_7" : _stack > 1 ? "lbl_hex_6" : "lbl_hex_3";
        if (Resources.Texture(frame) is { } backing)
        {
            DrawTextureRect(backing, whole, false, new Color(color, intensity));
        }

        if (Icon is { } icon)
        {
            DrawTextureRect(icon, whole, false);
        }

        if (_stack > 1 && Definition.Text is { } countText)
        {
            var text = _stack.ToString();
            // One or two digits get a 21-unit box, three or more get 42. For a stack of 150 the
            // box starts at 56 - 42 = 14 units; for a stack of 5 it starts at 35.
            var width = text.Length < 3 ? 21 : 42;
            // Laid out in unscaled units and then multiplied by Scale, so the count sits in the
            // square's bottom right, from 37 to 56 units down.
            var rect = new Rect2((SquareSize - width) * Scale, CountTop * Scale, width * Scale, CountHeight * Scale);
            DrawText(text,
                countText with { Font = "fnt_d16x16", Alignment = 4 },
                rect,
                Pelbenia.Game.Gui.GuiControlNode.GuiBlue);
        }

        // The width is clamped at zero when the control is no wider than the icon square.
        var block = new Rect2(square, 0, Math.Max(0, Size.X - square), square);
        // The highlight frame is used only when the row is lit and that frame has textures; in
        // every other case the border frame is used.
        var border = (lit ? Definition.Hilight is { HasTextures: true } h ? h : Definition.Border : null)
                     ?? Definition.Border;
        if (border is not null && frameAlpha > 0)
        {
            // The frame is tinted with the row's color.
            DrawFrame(border with { Color = new Vector3(color.R, color.G, color.B) }, block, frameAlpha);
        }

        if (Text is { Length: > 0 } name && Definition.Text is { } nameText)
        {
            // The name is inset by the frame's width so it is drawn inside the frame.
            var inset = border is null ? 0 : FrameWidth(border);
            DrawText(name, nameText, block.Grow(-inset));
        }
    }
}
