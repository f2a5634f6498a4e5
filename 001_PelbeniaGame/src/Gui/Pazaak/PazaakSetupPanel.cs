/*
 * Builds the side deck setup screen from named controls and wires each grid button and hand slot
 * to a PazaakSession. It redraws them from the session's Available and Chosen arrays. Show binds
 * the session before the panel appears; until then, and again after Hide, every click, drop and
 * point handler does nothing. Focus lives in the session's SetupFocus as one int: 0 to 17 for grid
 * cards, SlotFocus plus the slot index for hand slots, and -1 for none. ShowFocus turns that int
 * into a forced highlight.
 */
using System.Globalization;
using Pelbenia.Core.World.Pazaak;
using Godot;

namespace Pelbenia.Game.Gui.Pazaak;

/// <summary>
/// Side deck setup: eighteen available card buttons above the ten chosen hand slots.
/// A click adds a card to the hand or takes it back; a drag moves a card onto a slot or
/// back to the grid. Pointing at a card moves the focus; arrows and Enter do the choosing.
/// </summary>
public sealed class PazaakSetupPanel : IPazaakPanel
{
	private const int Kinds = 18;
	private const int Slots = 10;
	/// <summary>
	/// Slot focus ids are offset by 100 so they never collide with grid kinds 0 to 17; slot 3 has
	/// focus 103.
	/// </summary>
	private const int SlotFocus = 100;
	private const int NoFocus = -1;

	private readonly GuiControlNode? _play;

	private PazaakSession? _session;

	private int FocusId => _session?.SetupFocus.Focus ?? NoFocus;

	public GuiView View { get; }

	private readonly PazaakCardView?[] _grid = new PazaakCardView?[Kinds];
	private readonly PazaakCardView?[] _slots = new PazaakCardView?[Slots];

	public PazaakSetupPanel(GuiView view)
	{
		View = view;
		view.Visible = false;

		for (int kind = 0; kind < Kinds; kind++)
		{
			// The suffix is the row and column of a six-wide grid: kind 13 gives "21", so its
			// controls are BTN_AVAIL21, LBL_AVAIL21 and LBL_AVAILNUM21.
			string suffix = string.Create(CultureInfo.InvariantCulture, $"{kind / 6}{kind % 6}");
			GuiControlNode? card = view.Find("BTN_AVAIL" + suffix);
			// A missing button leaves its entry null, and every later loop skips null entries.
			if (card is null)
				continue;
			var cardView = new PazaakCardView(card, view.Find("LBL_AVAIL" + suffix),
				view.Find("LBL_AVAILNUM" + suffix), draggable: true);
			_grid[kind] = cardView;

			// A C# for-loop variable is shared across iterations, so each lambda needs its own
			// copy of the index.
			int captured = kind;
			card.Clicked += _ => _session?.ClickAvailable(captured);
			card.Dropped += (_, target) => DropFromGrid(captured, target);
			card.Pointed += _ => Focus(captured);
		}

		for (int slot = 0; slot < Slots; slot++)
		{
			string suffix = slot.ToString(CultureInfo.InvariantCulture);
			GuiControlNode? position = view.Find("BTN_CHOSEN" + suffix);
			if (position is null)
				continue;
			var positionView = new PazaakCardView(position, view.Find("LBL_CHOSEN" + suffix),
				count: null, draggable: true);
			_slots[slot] = positionView;

			int captured = slot;
			position.Clicked += _ => _session?.ClickChosen(captured);
			position.Dropped += (_, target) => DropFromSlot(captured, target);
			position.Pointed += _ => Focus(SlotFocus + captured);
		}

		GuiControlNode? tabLabel = view.Find("BTN_YTEXT");
		if (tabLabel is not null)
			tabLabel.Visible = false;

		_play = view.Find("BTN_ATEXT");
		if (_play is not null)
		{
			_play.ClickSilent = true;
			_play.Clicked += _ => _session?.PlaySideDeck();
		}
	}

	public PazaakCardView? GridCard(int kind) => kind is >= 0 and < Kinds ? _grid[kind] : null;
	public PazaakCardView? SlotCard(int slot) => slot is >= 0 and < Slots ? _slots[slot] : null;

	public void Show(PazaakSession session)
	{
		_session = session;
		Refresh(session);
		View.Visible = true;
	}

	public void Hide()
	{
		foreach (PazaakCardView? cardView in _grid)
			cardView?.Button.CancelPress();
		foreach (PazaakCardView? cardView in _slots)
			cardView?.Button.CancelPress();
		View.Visible = false;
		_session = null;
	}

	public void OnEvent(PazaakSession session, PazaakEvent e)
	{
		if (e.Kind is PazaakEventKind.SideDeckChanged or PazaakEventKind.HandChanged
			or PazaakEventKind.StageChanged)
			Refresh(session);
	}

	private void Refresh(PazaakSession session)
	{
		for (int kind = 0; kind < Kinds; kind++)
		{
			PazaakCardView? cardView = _grid[kind];
			if (cardView is null)
				continue;
			int remaining = session.Available[kind];
			// A negative count shows the card blank, with no count and no tint, and leaves it
			// enabled.
			if (remaining < 0)
			{
				cardView.Clear();
				cardView.ShowCount("");
				cardView.Tint(null);
				cardView.Enabled = true;
			}
			else
			{
				cardView.Show(null, cardView.LayoutText);
				cardView.ShowCount(remaining.ToString(CultureInfo.InvariantCulture));
				cardView.Tint(remaining == 0 ? PazaakCardView.Grey : null);
				// A count of zero greys the card and disables it, so Enter will not click it and
				// ShowFocus will not highlight it.
				cardView.Enabled = remaining > 0;
			}
		}

		for (int slot = 0; slot < Slots; slot++)
		{
			PazaakCardView? cardView = _slots[slot];
			if (cardView is null)
				continue;
			int kind = session.Chosen[slot];
			// A chosen kind outside 0 to 17, or one whose grid button is missing, leaves the slot
			// empty; otherwise the slot copies that grid card's art and text.
			if (kind >= 0 && kind < Kinds && _grid[kind] is { } picked)
				cardView.Show(picked.LayoutArt, picked.LayoutText);
			else
				cardView.Clear();
		}

		if (_play is not null)
		{
			_play.Disabled = !session.SideDeckComplete;
			_play.TextColor = _play.Disabled ? _play.LayoutTextColor : null;
		}

		// Focus is redrawn last because the highlight depends on the Enabled values set just
		// above.
		ShowFocus();
	}

	// --- mouse ---

	private void DropFromGrid(int kind, GuiControlNode? target)
	{
		PazaakSession? session = _session;
		// Grid cards dropped anywhere but a hand slot are ignored.
		if (session is null || SlotOf(target) is not { } slot)
			return;
		session.DropAvailableOnSlot(kind, slot);
	}

	private void DropFromSlot(int slot, GuiControlNode? target)
	{
		PazaakSession? session = _session;
		if (session is null)
			return;
		// A slot dropped on another slot goes through DropChosenOnSlot, and one dropped on any
		// grid card goes back through DropChosenOnGrid; any other target does nothing.
		if (SlotOf(target) is { } toSlot)
			session.DropChosenOnSlot(slot, toSlot);
		else if (KindOf(target) is not null)
			session.DropChosenOnGrid(slot);
	}

	private int? SlotOf(GuiControlNode? control)
	{
		for (int slot = 0; slot < Slots; slot++)
			if (control is not null && ReferenceEquals(_slots[slot]?.Button, control))
				return slot;
		return null;
	}

	private int? KindOf(GuiControlNode? control)
	{
		for (int kind = 0; kind < Kinds; kind++)
			if (control is not null && ReferenceEquals(_grid[kind]?.Button, control))
				return kind;
		return null;
	}

	// --- keyboard ---

	private void Focus(int focus)
	{
		// Focus is redrawn only when SetupFocus.Set returns true, and not at all without a
		// session.
		if (_session?.SetupFocus.Set(focus) == true)
			ShowFocus();
	}

	/// <summary>
	/// FocusId 5 gives grid card 5, 104 gives slot 4, and -1 gives null.
	/// </summary>
	private PazaakCardView? FocusedCard => FocusId < SlotFocus
		? (FocusId < 0 ? null : GridCard(FocusId))
		: SlotCard(FocusId - SlotFocus);

	private void ShowFocus()
	{
		PazaakCardView? focused = FocusedCard;
		foreach (PazaakCardView? cardView in _grid)
			if (cardView is not null)
				cardView.Button.ForceHilight = ReferenceEquals(cardView, focused) && cardView.Enabled;
		foreach (PazaakCardView? cardView in _slots)
			if (cardView is not null)
				cardView.Button.ForceHilight = ReferenceEquals(cardView, focused) && cardView.Enabled;
	}

	public bool KeyPressed(PazaakSession session, InputEventKey key)
	{
		switch (key.Keycode)
		{
			case Key.Escape:
				session.Escape();
				return true;
			case Key.Enter:
			case Key.KpEnter:
				PazaakCardView? focused = FocusedCard;
				// Enter runs the same Clicked handler as the mouse, and the key is consumed even
				// when nothing is focused or the card is disabled.
				if (focused is not null && focused.Enabled)
					focused.Button.Click();
				return true;
			case Key.Left or Key.Right or Key.Up or Key.Down:
				PazaakSetupFocus focus = session.SetupFocus;
				// On a slot, left and right step by 1 and up and down by 2. On the grid, up and
				// down call MoveValue and left and right call MoveSign.
				if (focus.Slot is not null)
					focus.MoveSlot(key.Keycode switch
					{
						Key.Left => -1,
						Key.Right => 1,
						Key.Up => -2,
						_ => 2,
					});
				else if (key.Keycode is Key.Up or Key.Down)
					focus.MoveValue(key.Keycode == Key.Up ? -1 : 1);
				else
					focus.MoveSign(key.Keycode == Key.Left ? -1 : 1);
				ShowFocus();
				return true;
			default:
				// Unhandled keys return false so the caller can process them.
				return false;
		}
	}
}
