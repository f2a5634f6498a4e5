using Pelbenia.Core.Game;

namespace Pelbenia.Core.Ui;

/// <summary>
/// Which party member each of the HUD's three portrait buttons stands for — a pure
/// function of the HUD button's id kind, the game and how many members host at once,
/// with no widget state involved (so it is testable outside Window).
/// </summary>
/// <remarks>
/// The member is the slot's <i>position</i> in the HUD, not a fixed pairing of a kind
/// with a member. In a TSL party of three or more, buttons 2 and 3 stand for members 1
/// and 2; otherwise button 3 stands for member 1 and button 2 for member 2.
/// </remarks>
public static class HudPortraitSlots
{
	/// <summary>
	/// The member a HUD button stands for, or <c>-1</c> for any other slot.
	/// </summary>
	/// <param name="slot">The HUD button's id kind: 1, 2 or 3.</param>
	/// <param name="partyCount">Members hosting the party at once, including the PC.</param>
	public static int Member(GameKind game, int slot, int partyCount)
	{
		// Button 1 is always the PC, whatever the game or party size.
		if (slot == 1)
		{
			return 0;
		}

		if (game == GameKind.TSL && partyCount >= 3)
		{
			return slot switch { 2 => 1, 3 => 2, _ => -1 };
		}

		// Any other slot value returns -1; with fewer than three members the caller must handle a
		// member index the party may not have.
		return slot switch { 3 => 1, 2 => 2, _ => -1 };
	}
}
