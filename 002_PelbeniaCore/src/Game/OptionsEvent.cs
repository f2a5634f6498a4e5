/*
 * Options screen events, numbered from HubClosed 0 to ResetToDefaults 9.
 */
namespace Pelbenia.Core.Game;

public enum OptionsEvent
{
    HubClosed,
    SubScreenClosed,
    TabSwitched,
    LoadGame,
    SaveGame,
    QuitGame,
    MovieResolved,
    ApplicationExit,
    Back,
    ResetToDefaults
}
