/*
 * Runs the ability score screen for both new characters and level-ups. It works on an
 * AttributeStep held in _buy, which Open installs along with a done callback. Nothing acts until
 * then, because every handler checks _buy first. Clicks, hover and pad keys change the selected
 * ability or its score in the step. Each change then goes through Refresh, which redraws the whole
 * screen from the step. Accept and Back both end in Finish, which hides the view and calls the
 * callback.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Ui;

using Godot;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>
/// The ability score screen, used both when a character is created and when one levels up.
/// </summary>
public sealed class AbilitiesScreen
{
	private readonly CharGenContext _context;
	private readonly GuiView? _view;
	private AttributeStep? _buy;
	private System.Action<bool>? _done;

	/// <summary>
	/// Whether the level-up screen shows the points remaining for this game.
	/// </summary>
	public static bool LevelUpPointsRemaining(GameKind game) => game is GameKind.Old;

	public AbilitiesScreen(CharGenContext context)
	{
		_context = context;
		_view = context.View("abchrgen", true);
		foreach (var (ability, prefix) in Rows)
		{
			// The minus button selects its row and lowers it, and the plus button does the same
			// through Raise. Clicking or hovering over the points button only selects the row.
			CharGenContext.OnClick(_view, $"{prefix}_MINUS_BTN", () => { Select(ability); Change(false); });
			CharGenContext.OnClick(_view, $"{prefix}_PLUS_BTN", () => Raise(ability));
			CharGenContext.OnClick(_view, $"{prefix}_POINTS_BTN", () => Select(ability));
			CharGenContext.OnHover(_view, $"{prefix}_POINTS_BTN", () => Select(ability));
			CharGenContext.NotFocusable(_view, $"{prefix}_MINUS_BTN", $"{prefix}_PLUS_BTN");
		}
		CharGenContext.OnClick(_view, "BTN_RECOMMENDED", Recommend);
		CharGenContext.OnClick(_view, "BTN_ACCEPT", Accept);
		CharGenContext.OnClick(_view, "BTN_BACK", Back);
		CharGenContext.NotFocusable(_view, "BTN_RECOMMENDED", "BTN_ACCEPT", "BTN_BACK");
	}

	public bool IsOpen => _view?.Visible ?? false;

	/// <summary>The screen's own view.</summary>
	internal GuiView? View => _view;

	/// <summary>
	/// Arrow keys sent by the pad. Up and Down move between abilities, and Left and Right lower and raise the selected one.
	/// </summary>
	public bool HandleKey(InputEventKey key)
	{
		// Returning false lets the key go on to other handlers when the screen is closed, has no
		// step, or the key isn't being sent by the pad.
		if (!IsOpen || _buy is not { } buy)
			return false;
		if (!OriginalPadInput.Dispatching)
			return false;
		switch (key.Keycode)
		{
			case Key.Up or Key.Down:
				// Adding Rows.Length - 1 steps back one row without going negative. With six rows,
				// Up from STR (0) gives (0 + 5) % 6 = 5, which is CHA, and Down from CHA gives (5
				// + 1) % 6 = 0.
				var direction = key.Keycode is Key.Up ? Rows.Length - 1 : 1;
				var next = (RowOf(buy.Selected) + direction) % Rows.Length;
				GuiControlNode.PlaySound(1);
				Select(Rows[next].Item1);
				return true;
			case Key.Left:
				// Left checks CanLower first. Right goes straight to Change, so any message Raise
				// returns is shown through Tell.
				if (buy.CanLower(buy.Selected))
					Change(false);
				return true;
			case Key.Right:
				Change(true);
				return true;
			default:
				return false;
		}
	}

	private static int RowOf(Ability ability)
	{
		for (var i = 0; i < Rows.Length; i++)
			if (Rows[i].Item1 == ability)
				return i;
		// An ability missing from Rows falls back to the first row.
		return 0;
	}

	/// <summary>The buttons the pad's commands stand for.</summary>
	internal static string? PadButtonTag(UiNavCommand command) => command switch {
		UiNavCommand.Accept => "BTN_ACCEPT",
		UiNavCommand.Tertiary => "BTN_RECOMMENDED",
		UiNavCommand.Back => "BTN_BACK",
		_ => null,
	};

	/// <summary>The points button of the selected ability, for the pad.</summary>
	internal string? PadSelected => _buy is { } buy ? Rows[RowOf(buy.Selected)].Prefix + "_POINTS_BTN" : null;

	/// <summary>
	/// Creation, for a new character.
	/// </summary>
	public void Open(NewCharacter character, System.Action<bool> done) => Open(AttributeStep.ForCreation(character), done);

	/// <summary>
	/// Level up, for a character in a <see cref="LevelUpSession"/>.
	/// </summary>
	public void OpenLevelUp(LevelUpSession session, System.Action<bool> done) => Open(AttributeStep.ForLevelUp(session), done);

	private void Open(AttributeStep draft, System.Action<bool> done)
	{
		_buy = draft;
		_done = done;
		var levelingUp = draft.LevelUp;
		CharGenContext.SetText(_view, "MAIN_TITLE_LBL", levelingUp ? _context.String(1071) : null);
		// This label gets text only on a level-up in GameKind.Old, and null otherwise.
		CharGenContext.SetText(_view, "SELECTIONS_REMAINING_LBL", levelingUp && LevelUpPointsRemaining(_context.Data.Install.Game) ? ExeWords.OnPage(_context.Data.TextPage, () => ExeWords.PointsRemaining) : null);
		_view?.Show();
		Refresh();
		_context.Tutorials.Show(16);
	}

	public void Recommend()
	{
		if (_buy?.Recommend() is true)
			Refresh();
	}

	public void Raise(Ability ability)
	{
		Select(ability);
		Change(true);
	}

	private void Change(bool raise)
	{
		if (_buy is not { } buy)
			return;
		if ((raise ? buy.Raise(buy.Selected) : buy.Lower(buy.Selected)) is { } message)
			_context.Tell(message);
		Refresh();
	}

	private void Select(Ability ability)
	{
		if (_buy is { } buy)
			buy.Selected = ability;
		Refresh();
	}

	public void Accept()
	{
		// A non-null message from Accept keeps the screen open and shows the message. Null
		// finishes with true.
		if (_buy?.Accept() is { } message)
			_context.Tell(message);
		else
			Finish(true);
	}

	private void Back()
	{
		_buy?.Back();
		Finish(false);
	}

	private void Finish(bool accepted)
	{
		_view?.Hide();
		// The callback is cleared before it is called. A second Finish then does nothing. A
		// callback that calls Open again keeps the new callback it installs.
		var done = _done;
		_done = null;
		done?.Invoke(accepted);
	}

	private void Refresh()
	{
		if (_buy is not { } buy || _view is null)
			return;
		foreach (var (ability, prefix) in Rows)
		{
			// Scores is indexed by the Ability value, so its order must follow the enum.
			CharGenContext.SetText(_view, $"{prefix}_POINTS_BTN", buy.Scores[(int)ability].ToString());
			var selected = ability == buy.Selected;
			CharGenContext.Mark(_view.Find($"{prefix}_LBL"), selected, true);
			CharGenContext.Mark(_view.Find($"{prefix}_POINTS_BTN"), selected, true);
			// The minus and plus buttons are shown only while the step allows that change.
			CharGenContext.Show(_view, buy.CanLower(ability), $"{prefix}_MINUS_BTN");
			CharGenContext.Show(_view, buy.CanRaise(ability), $"{prefix}_PLUS_BTN");
		}
		CharGenContext.SetText(_view, "REMAINING_SELECTIONS_LBL", buy.Remaining.ToString());
		CharGenContext.SetText(_view, "COST_POINTS_LBL", buy.Cost(buy.Selected).ToString());
		CharGenContext.SetText(_view, "LBL_ABILITY_MOD", CharGenContext.Signed(buy.Modifier(buy.Selected)));
		CharGenContext.SetDescription(_view, "LB_DESC", _context.String(CharacterCreation.AbilityDescriptions[(int)buy.Selected]));
	}

	/// <summary>
	/// This order sets the pad's Up and Down order and the drawing order. Each prefix builds the
	/// row's control names, such as STR_PLUS_BTN.
	/// </summary>
	private static readonly (Ability Ability, string Prefix)[] Rows =
	[
		(Ability.Strength, "STR"),
		(Ability.Dexterity, "DEX"),
		(Ability.Constitution, "CON"),
		(Ability.Intelligence, "INT"),
		(Ability.Wisdom, "WIS"),
		(Ability.Charisma, "CHA"),
	];
}
