namespace Pelbenia.Game.Ui;

/// <summary>A command a controller gives an overlay, as <see cref="UiNav"/> reads it from pad events.</summary>
public enum UiNavCommand {
	None,
	Up,
	Down,
	Left,
	Right,
	Accept,
	Back,
	Secondary,
	Tertiary,
	PrevMember,
	NextMember,
	PrevTab,
	NextTab,
	Start,
	View,
	LeftStickPress,
	RightStickPress,
}
