/*
 * Drives the ability-score screen for both character creation and level-up. The constructor wires
 * each ability row's minus, plus and value buttons and the three bottom buttons, and Open binds an
 * AttributeStep draft and a completion callback. Every click, hover and pad key goes through
 * Select, Change, Recommend, Accept or Back, which act on the draft and then redraw every row
 * through Refresh. Finish hides the view and calls the callback once. Input does nothing until
 * Open has set a draft, because the handlers return early without one.
 */
using System;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui.CharGen;

// The ability scores screen, for a new character and for a level-up.
public sealed class AbilitiesScreen
{
	/// <summary>
	/// Row order sets the pad's up and down order. Each tag is also the prefix of its row's control
	/// names, for example "STR_PLUS_BTN".
	/// </summary>
	private static readonly (Ability Ability, string Tag)[] Rows =
	{
		(Ability.Strength, "STR"),
		(Ability.Dexterity, "DEX"),
		(Ability.Constitution, "CON"),
		(Ability.Intelligence, "INT"),
		(Ability.Wisdom, "WIS"),
		(Ability.Charisma, "CHA"),
	};

	private readonly CharGenContext _context;
	private readonly GuiView _view;
	private AttributeStep _buy;
	private Action<bool> _done;

	/// <summary>
	/// True only for the default GameKind value. During a level-up, Open shows the points-remaining
	/// label only then.
	/// </summary>
	public static bool LevelUpPointsRemaining(GameKind game) => game == default(GameKind);

	public AbilitiesScreen(CharGenContext context)
	{
		_context = context;
		_view = context.View("abchrgen", true);
		foreach (var (ability, tag) in Rows)
		{
			// The minus button selects its row first, because Change always acts on the draft's
			// Selected ability.
			CharGenContext.OnClick(_view, tag + "_MINUS_BTN", () => { Select(ability); Change(false); });
			CharGenContext.OnClick(_view, tag + "_PLUS_BTN", () => Raise(ability));
			CharGenContext.OnClick(_view, tag + "_POINTS_BTN", () => Select(ability));
			CharGenContext.OnHover(_view, tag + "_POINTS_BTN", () => Select(ability));
			CharGenContext.NotFocusable(_view, new[] { tag + "_MINUS_BTN", tag + "_PLUS_BTN" });
		}
		CharGenContext.OnClick(_view, "BTN_RECOMMENDED", Recommend);
		CharGenContext.OnClick(_view, "BTN_ACCEPT", Accept);
		CharGenContext.OnClick(_view, "BTN_BACK", Back);
		CharGenContext.NotFocusable(_view, new[] { "BTN_RECOMMENDED", "BTN_ACCEPT", "BTN_BACK" });
	}

	public bool IsOpen => _view?.Visible ?? false;

	internal GuiView View => _view;

	// Pad directions while open: up and down move between abilities, left lowers, right raises.
	public bool HandleKey(InputEventKey key)
	{
		// Keys are taken only while the screen is open with a draft and OriginalPadInput is
		// dispatching. Otherwise it returns false so other handlers get the key.
		if (!IsOpen || _buy is not { } buy || !OriginalPadInput.Dispatching)
			return false;
		switch (key.Keycode)
		{
			case Key.Up:
			case Key.Down:
				// Adding Length-1 instead of subtracting 1 keeps the modulo from going negative.
				// From row 0 (STR), Up gives (0+5)%6 = 5 (CHA), and Down from 5 gives 0.
				var row = (RowOf(buy.Selected) + (key.Keycode == Key.Up ? Rows.Length - 1 : 1)) % Rows.Length;
				GuiControlNode.PlaySound(1);
				Select(Rows[row].Ability);
				return true;
			case Key.Left:
				// Left is checked with CanLower, but Right calls Change unchecked, so any message
				// the draft's Raise returns is shown through Tell.
				if (buy.CanLower(buy.Selected))
					Change(false);
				return true;
			case Key.Right:
				Change(true);
				return true;
		}
		return false;
	}

	private static int RowOf(Ability ability)
	{
		for (var i = 0; i < Rows.Length; i++)
		{
			if (Rows[i].Ability == ability)
				return i;
		}
		// An ability not found in Rows falls back to row 0.
		return 0;
	}

	internal static string PadButtonTag(UiNavCommand command) => command switch
	{
		UiNavCommand.Accept => "BTN_ACCEPT",
		UiNavCommand.Tertiary => "BTN_RECOMMENDED",
		UiNavCommand.Back => "BTN_BACK",
		_ => null,
	};

	internal string PadSelected => _buy is { } buy ? Rows[RowOf(buy.Selected)].Tag + "_POINTS_BTN" : null;

	public void Open(NewCharacter character, Action<bool> done)
	{
		Open(AttributeStep.ForCreation(character), done);
	}

	public void OpenLevelUp(LevelUpSession session, Action<bool> done)
	{
		Open(AttributeStep.ForLevelUp(session), done);
	}

	private void Open(AttributeStep draft, Action<bool> done)
	{
		_buy = draft;
		_done = done;
		var levelUp = draft.LevelUp;
		CharGenContext.SetText(_view, "MAIN_TITLE_LBL", levelUp ? _context.String(LevelRules.LevelUpTitle) : null);
		CharGenContext.SetText(_view, "SELECTIONS_REMAINING_LBL",
			levelUp && LevelUpPointsRemaining(_context.Data.Install.Game)
				? ExeWords.OnPage(_context.Data.TextPage, () => ExeWords.PointsRemaining)
				: null);
		if (_view is not null)
			_view.Visible = true;
		Refresh();
		_context.Tutorials.Show(16, null);
	}

	public void Recommend()
	{
		if (_buy?.Recommend() ?? false)
			Refresh();
	}

	public void Raise(Ability ability)
	{
		Select(ability);
		Change(true);
	}

	private void Change(bool raise)
	{
		if (_buy is null) return;
		var message = raise ? _buy.Raise(_buy.Selected) : _buy.Lower(_buy.Selected);
		if (message is { } text)
			_context.Tell(text, null, null);
		Refresh();
	}

	private void Select(Ability ability)
	{
		if (_buy is not null)
			_buy.Selected = ability;
		Refresh();
	}

	public void Accept()
	{
		// A non-null message from the draft's Accept is shown and keeps the screen open. Only null
		// finishes with true.
		if (_buy?.Accept() is { } message)
		{
			_context.Tell(message, null, null);
			return;
		}
		Finish(true);
	}

	private void Back()
	{
		_buy?.Back();
		Finish(false);
	}

	private void Finish(bool accepted)
	{
		if (_view is not null)
			_view.Visible = false;
		// The field is cleared before the call. A second Finish then invokes nothing, and a
		// callback that reopens the screen keeps its new callback.
		var done = _done;
		_done = null;
		done?.Invoke(accepted);
	}

	private void Refresh()
	{
		var buy = _buy;
		if (buy is null || _view is null) return;
		foreach (var (ability, tag) in Rows)
		{
			// Scores is indexed by the Ability's integer value, as is AbilityDescriptions below.
			CharGenContext.SetText(_view, tag + "_POINTS_BTN", buy.Scores[(int)ability].ToString());
			var selected = ability == buy.Selected;
			CharGenContext.Mark(_view.Find(tag + "_LBL"), selected, true);
			CharGenContext.Mark(_view.Find(tag + "_POINTS_BTN"), selected, true);
			CharGenContext.Show(_view, buy.CanLower(ability), new[] { tag + "_MINUS_BTN" });
			CharGenContext.Show(_view, buy.CanRaise(ability), new[] { tag + "_PLUS_BTN" });
		}
		CharGenContext.SetText(_view, "REMAINING_SELECTIONS_LBL", buy.Remaining.ToString());
		CharGenContext.SetText(_view, "COST_POINTS_LBL", buy.Cost(buy.Selected).ToString());
		CharGenContext.SetText(_view, "LBL_ABILITY_MOD", CharGenContext.Signed(buy.Modifier(buy.Selected)));
		CharGenContext.SetDescription(_view, "LB_DESC", _context.String(CharacterCreation.AbilityDescriptions[(int)buy.Selected]));
	}
}
