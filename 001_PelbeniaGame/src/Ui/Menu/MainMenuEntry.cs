namespace Pelbenia.Game.Ui.Menu;

/// <summary>The title menu's buttons, in the column's order (see <see cref="UiMainMenu"/>).</summary>
public enum MainMenuEntry
{
    NewGame,
    LoadGame,
    Movies,
    Options,
    Exit,
}
