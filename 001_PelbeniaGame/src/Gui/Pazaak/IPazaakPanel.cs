using Pelbenia.Core.World.Pazaak;
using Godot;

namespace Pelbenia.Game.Gui.Pazaak;

/// <summary>
/// One panel of the pazaak screen (the wager, the side deck setup, the table): the session it
/// shows, the session's events and the keys while it is the top panel.
/// </summary>
public interface IPazaakPanel
{
	GuiView View { get; }

	void Show(PazaakSession session);

	void Hide();

	void OnEvent(PazaakSession session, PazaakEvent e);

	/// <summary>Returns whether the panel used the key.</summary>
	bool KeyPressed(PazaakSession session, InputEventKey key);
}
