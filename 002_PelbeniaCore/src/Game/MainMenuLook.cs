namespace Pelbenia.Core.Game;

/// <summary>The look of the visible main-menu player figure: gender, appearance
/// type, body variation and texture variation.</summary>
public readonly record struct MainMenuLook(
    int Gender, int AppearanceType, int BodyVariation, int TextureVariation);
