namespace Pelbenia.Game.Gui;

/// <summary>
/// The player of the music that runs under the credits: the area's audio in the game, the menu
/// music on the main menu.
/// </summary>
public interface ICreditsMusic
{
    /// <summary>Starts the credits track; returns false when there is none to play.</summary>
    bool PlayCreditsMusic(string resRef);

    /// <summary>Whether the credits track is still sounding.</summary>
    bool CreditsMusicPlaying { get; }

    void StopCreditsMusic();
}
