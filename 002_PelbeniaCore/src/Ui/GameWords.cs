using Pelbenia.Core.Localization;

namespace Pelbenia.Core.Ui;

/// <summary>
/// Strings common to both games' dialogues, as the two games' own stringref ids.
/// One reference list instead of the same numbers typed into several screens, where a
/// mistyped id would show the wrong word and a stringref is only ever correct for the
/// game it was extracted from.
/// </summary>
public static class GameWords
{
	/// <summary>Confirm.</summary>
	public static readonly GameStrRef Ok = new(1580, "OK");

	/// <summary>Back out.</summary>
	public static readonly GameStrRef Cancel = new(1581, "Cancel");

	/// <summary>Return to the previous screen.</summary>
	public static readonly GameStrRef Back = new(219, "Back");

	/// <summary>Finish a list.</summary>
	public static readonly GameStrRef Done = new(1562, "Done");

	/// <summary>Confirm an edit and close, keeping the change.</summary>
	public static readonly GameStrRef Save = new(1587, "Save");

	/// <summary>Set the dialogue's options back.</summary>
	public static readonly GameStrRef Default = new(42010, "Default");

	/// <summary>The save browser's title.</summary>
	public static readonly GameStrRef LoadGame = new(1585, "Load Game");

	/// <summary>The save browser's title in its save mode.</summary>
	public static readonly GameStrRef SaveGame = new(1588, "Save Game");

	/// <summary>The options tree's title.</summary>
	public static readonly GameStrRef Options = new(1584, "Options");

	/// <summary>The difficulty tree's title.</summary>
	public static readonly GameStrRef Difficulty = new(42264, "Difficulty");

	/// <summary>"Pause".</summary>
	public static readonly GameStrRef Pause = new(48141, 48890, "Pause");

	/// <summary>"Solo Mode".</summary>
	public static readonly GameStrRef SoloMode = new(48035, 48799, "Solo Mode");

	/// <summary>"High" — the top preset of the video tree's rows.</summary>
	public static readonly GameStrRef High = new(48005, 48619, "High");

	/// <summary>"Grass" — the video tree's density row.</summary>
	public static readonly GameStrRef Grass = new(47954, 48767, "Grass");

	/// <summary>"Shadows" — the video tree's quality row.</summary>
	public static readonly GameStrRef Shadows = new(47950, 48766, "Shadows");

	/// <summary>"Low" — the low preset of the video tree's rows.</summary>
	public static readonly GameStrRef Low = new(48003, 48617, "Low");

	/// <summary>"Medium" — the middle preset of the video tree's rows.</summary>
	public static readonly GameStrRef Medium = new(48004, 48618, "Medium");

	/// <summary>The three d20 saving throws, 1056–1058 in both games.</summary>
	public static readonly GameStrRef Fortitude = new(1056, "Fortitude");
	/// <summary>
	/// Reflex and Will follow Fortitude's ids in the same range.
	/// </summary>
	public static readonly GameStrRef Reflex = new(1057, "Reflex");
	public static readonly GameStrRef Will = new(1058, "Will");

	/// <summary>
	/// The six ability scores, in STR, DEX, CON, INT, WIS, CHA order.
	/// </summary>
	public static readonly IReadOnlyList<GameStrRef> Abilities =
	[
		new GameStrRef(211, "Strength"),
		new GameStrRef(212, "Dexterity"),
		new GameStrRef(213, "Constitution"),
		new GameStrRef(215, "Intelligence"),
		new GameStrRef(214, "Wisdom"),
		new GameStrRef(216, "Charisma"),
	];
}
