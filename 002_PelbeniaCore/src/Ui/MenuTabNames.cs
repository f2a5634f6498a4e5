using Pelbenia.Core.Game;

namespace Pelbenia.Core.Ui;

/// <summary>
/// The stringref of each in-game menu tab's title, per game, indexed by
/// <see cref="MenuTabId"/>.
/// </summary>
public static class MenuTabNames
{
	/// <summary>
	/// Position in each array is the MenuTabId value, so both arrays must stay in enum order with
	/// the same length.
	/// </summary>
	private static readonly int[] K1 = [48219, 48220, 1062, 48224, 32180, 48223, 48218, 48221, 48222];

	private static readonly int[] Tsl = [48620, 48621, 48622, 48623, 1565, 1563, 48627, 48626, 48628];

	/// <summary>The title stringref of <paramref name="tab"/> in <paramref name="game"/>.</summary>
	public static int StrRef(GameKind game, MenuTabId tab) =>
		(game == GameKind.TSL ? Tsl : K1)[(int)tab];
}
