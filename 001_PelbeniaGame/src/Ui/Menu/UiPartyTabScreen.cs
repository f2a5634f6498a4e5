using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The menu's Party tab: the shell's character footer (one dial per party
/// member), the tile-art grid with its selection square (held in
/// <see cref="UiPartyPicker"/>), the <c>Available Slots</c> line and the
/// prompts. Toggling a slot that changes the party applies the selection at
/// once and restarts the picker from the new state.
/// </summary>
public partial class UiPartyTabScreen : Control, IUiMenuScreen
{
    public const string ScenePath = "res://Ui/Menu/PartyScreen.tscn";

    private GameWorld? _world;
    private GuiResources? _gui;
    private GameMenu? _owner;
    private PelbeniaMenu? _menu;
    private UiPartyPicker? _picker;
    private PartyPickerPresenter? _presenter;

    private PartySelection? _selection;
    /// <summary>
    /// The Party tab's block, taken each time a selection starts. Nonzero
    /// locks the grid and greys the accept prompt.
    /// </summary>
    private int _block;

    private string _availableLabel = GameStrings.Get(new GameStrRef(1564, "Available Slots"));
    private readonly List<Prompt> _prompts = new(2);

    public Control Control => this;

    /// <summary>
    /// Instantiates the scene and wires it to the session — the menu owns the
    /// instancing so it can place the node in its own content area.
    /// </summary>
    internal static UiPartyTabScreen Create(GameWorld world, GuiResources gui, GameMenu owner)
    {
        var screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiPartyTabScreen>();
        screen._world = world;
        screen._gui = gui;
        screen._owner = owner;
        return screen;
    }

    /// <summary>
    /// Loads the grid layout and wires the picker.
    /// </summary>
    public override void _Ready()
    {
        _picker = GetNode<UiPartyPicker>("Picker");
        // In the editor only the picker node is fetched; the presenter, the click handler and the
        // layout label need the session objects that only Create supplies.
        if (Engine.IsEditorHint()) return;

        _presenter = new PartyPickerPresenter(_world!, _gui!, _picker, _owner!.CreateCreature, _owner.BuildModel);
        _picker.SlotClicked += OnSlotClicked;

        var layout = PartyPickerPresenter.Layout(_gui!);
        // The label loaded from the layout replaces the localized default only when it resolves to
        // a non-empty string.
        _availableLabel = AvailableLabel(layout, _availableLabel);
    }

    public override void _ExitTree() => _presenter?.Release();

    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        menu.Shell.SubtitleBand = false;
        ShowFooter();
        Begin();
        _world!.ShowTutorial(41);
    }

    public void Refresh() => ShowFooter();

    public void Left()
    {
        // Dropping the selection makes Move, Toggle, Describe and the click handler do nothing
        // until Opened starts a new one.
        _selection = null;
        _presenter?.Release();
    }

    /// <summary>
    /// Picker navigation: Enter toggles the focused slot, the arrows move the
    /// square along the neighbour table, and the <c>ChangeChar</c> action hops
    /// to the next member.
    /// </summary>
    public bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        // Echo presses from a held key never change the leader; the arrow cases below do accept
        // echoes, so holding an arrow keeps moving the focus.
        if (!key.Echo && isAction("ChangeChar"))
        {
            _menu?.ChangeLeader(1, false);
            return true;
        }
        switch (key.Keycode)
        {
            case Key.Left:
                Move(-1, 0);
                return true;
            case Key.Right:
                Move(1, 0);
                return true;
            case Key.Up:
                Move(0, -1);
                return true;
            case Key.Down:
                Move(0, 1);
                return true;
            // The echo guard keeps a held Enter from toggling the same slot over and over.
            case Key.Enter or Key.KpEnter when !key.Echo:
                Toggle();
                return true;
            default:
                return false;
        }
    }

    public bool HandleNav(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Up:
                Move(0, -1);
                return true;
            case UiNavCommand.Down:
                Move(0, 1);
                return true;
            case UiNavCommand.Left:
                Move(-1, 0);
                return true;
            case UiNavCommand.Right:
                Move(1, 0);
                return true;
            case UiNavCommand.Accept:
                Toggle();
                return true;
            case UiNavCommand.PrevMember:
            case UiNavCommand.NextMember:
                _menu?.ChangeLeader(_menu.MemberFor(command), false);
                return true;
            default:
                return false;
        }
    }

    public void Scroll(float referencePixels) { }

    /// <summary>A footer dial clicked.</summary>
    public void PartyPressed(int index) => _menu?.ChangeLeader(index, true);

    /// <summary>The screen line for the replication harness.</summary>
    public string Describe()
    {
        var s = _selection;
        if (s is null || _presenter is null) return "party: (not open)";
        return $"party: block={_block} focused={s.Focused} chosen={string.Join(",",
                   s.Chosen())} " +
               $"left={s.SlotsLeft} changed={(Changed ? 1 : 0)} " +
               $"count=\"{_picker!.SlotsLine}\" prompts=\"{PromptText()}\" " +
               _presenter.Describe();
    }

    private string PromptText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var p in _prompts) sb.Append(sb.Length > 0 ? ", " : "").Append(p.Label)
            .Append(p.Disabled ? "(greyed)" : "");
        return sb.ToString();
    }

    // ------------------------------------------------------------------

    /// <summary>True when applying the selection would change the party.</summary>
    private bool Changed
    {
        get
        {
            var s = _selection;
            // The selection's chosen list is compared against the party members sorted ascending,
            // so the same members in another order count as unchanged; this relies on Chosen()
            // yielding members in ascending order.
            return s is not null && !s.Chosen().SequenceEqual(_world!.Party.Members.OrderBy(m => m));
        }
    }

    /// <summary>
    /// Takes the tab's block, opens a fresh selection, focuses its first slot
    /// and draws it.
    /// </summary>
    private void Begin()
    {
        // The block is read again on every Begin, so after each applied change the lock and the
        // greyed accept prompt follow the world's current value.
        _block = _world!.PartyTabBlock();
        _selection = _world.OpenPartySelection(
            new PartySelectionRequest(string.Empty, Array.Empty<int>(), false), null);
        _selection.Focus(_selection.FirstToFocus());
        // The old presenter content is released before the fresh selection is filled.
        _presenter?.Release();
        _presenter?.Fill(_selection);
        ShowState();
    }

    /// <summary>The shell footer's character dials.</summary>
    private void ShowFooter()
    {
        if (_menu is null) return;
        var leader = _world!.Leader;
        if (leader is not null) _menu.ShowCharacter(leader, party: true);
        _menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, _menu.Glyphs);
    }

    /// <summary>
    /// The count, the panel and the prompts, from the selection.
    /// </summary>
    private void ShowState()
    {
        var s = _selection;
        if (s is null || _menu is null) return;
        // A nonzero block disables the presenter and greys the accept prompt together, so the grid
        // and the prompt always show the same lock.
        var locked = _block != 0;
        if (_presenter is not null) _presenter.Disabled = locked;
        _presenter?.Refresh(s);

        _picker!.SetSlotsLine(Strings.T("menu.party.slots_line", _availableLabel, s.SlotsLeft));

        _prompts.Clear();
        _prompts.Add(new Prompt(_gui!.String(s.AcceptStrRef), PadButton.South, null, InputContexts.PCGUI, "RETURN")
            { Disabled = locked || s.AcceptLooksDisabled });
        _prompts.Add(new Prompt(_gui!.String(CommonStrRefs.Close), PadButton.Start, "GUI", InputContexts.PCGUI, null));
        _menu.Shell.Prompts?.SetPrompts(_prompts);
    }

    /// <summary>One arrow press, walking the neighbour table.</summary>
    private void Move(int dx, int dy)
    {
        var s = _selection;
        if (s is null) return;
        var slot = _picker!.Arrangement.Neighbour(s, s.Focused, dx, dy);
        // A negative neighbour means there is no slot in that direction; it and a move onto the
        // current slot are dropped without sound or redraw.
        if (slot < 0 || slot == s.Focused) return;
        // Focus can refuse the slot; only an accepted move plays the sound and redraws.
        if (!s.Focus(slot)) return;
        GuiControlNode.PlaySound(1);
        _presenter?.ShowFocused(s);
        ShowState();
    }

    /// <summary>A slot clicked: it takes the focus; a double click toggles it.</summary>
    private void OnSlotClicked(int slot, bool doubleClick)
    {
        var s = _selection;
        // A click on an unavailable slot returns before any sound or focus change, so a greyed
        // slot can neither take the focus nor be toggled.
        if (s is null || !s.IsAvailable(slot)) return; // now-greyed slot: swallowed
        GuiControlNode.PlaySound(0);
        s.Focus(slot);
        if (doubleClick)
        {
            // The click sound has already played above, so the toggle is told not to play its own
            // and the double click makes one sound.
            Toggle(sound: false);
            return;
        }
        _presenter?.ShowFocused(s);
        ShowState();
    }

    private void Toggle(bool sound = true)
    {
        var s = _selection;
        // A nonzero block makes every toggle path a no-op: Enter, Accept, a double click and a
        // prompt press all end here.
        if (s is null || _block != 0) return;
        if (sound) GuiControlNode.PlaySound(0);
        if (s.ToggleFocused() == PartyToggle.Refused) Tell(s.LastMessage);

        // Only a toggle that makes the chosen set differ from the party is applied at once; a
        // toggle that leaves it equal, or one refused with an objection, only redraws the count
        // and prompts.
        if (Changed) Apply();
        else ShowState();
    }

    /// <summary>
    /// The accepted selection: the leader is cleared and the picked members
    /// become the party. The selection restarts — the grid is redrawn from
    /// the new state — and the previously focused slot keeps the focus.
    /// </summary>
    private void Apply()
    {
        var s = _selection;
        if (s is null) return;
        // The leader is cleared before the party is replaced, so it never points at a slot the new
        // party may no longer hold.
        if (_world!.Party.LeaderSlot != -1) _world.SetPartyLeader(-1);
        _world.CompletePartySelection(s.Request, s.Chosen());
        // The focused slot is read before Begin, because Begin replaces _selection and focuses the
        // new selection's first slot.
        var focus = s.Focused;
        Begin();
        // The new selection may not accept the old slot; its Focus result is ignored here, and the
        // presenter then shows whatever slot the new selection holds.
        _selection?.Focus(focus);
        if (_selection is { } next) _presenter?.ShowFocused(next);
        ShowState();
        ShowFooter();
    }

    /// <summary>
    /// Only the first prompt, accept, acts when pressed; the second is listed but not handled here.
    /// </summary>
    public bool PromptActs(int index) => index == 0;

    /// <summary>A prompt pressed: the focused slot toggles.</summary>
    public void PromptPressed(int index) => Toggle(sound: true);

    /// <summary>
    /// Plays the objection sound and shows the message in the inline confirm
    /// box, which the user dismisses.
    /// </summary>
    private void Tell(int strRef)
    {
        GuiControlNode.PlaySound(15);
        // A string reference of zero or less plays only the objection sound and shows no box.
        if (strRef > 0) _owner!.Confirm?.Show(_gui!.String(strRef), false,
            null, null, null, null, null, null, null, null, null, null, null, false, false);
    }

    /// <summary>The picker's <c>Available Slots</c> row, from its layout.</summary>
    private string AvailableLabel(GuiFile? layout, string fallback)
    {
        var text = layout?.Find("LBL_AVAILABLE")?.Text;
        var label = text is null ? null : _gui!.Text(text);
        return string.IsNullOrEmpty(label) ? fallback : label;
    }
}
