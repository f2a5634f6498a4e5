namespace Pelbenia.Game.Audio;

/// <summary>The music a menu asks <see cref="MenuMusic"/> for.</summary>
public enum MenuTheme
{
    MainMenu,
    CharacterCreation,
}
