namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A colour by its part in the interface; <see cref="UiStyle.Color"/> reads each from the active theme.
/// <see cref="None"/> draws nothing, or leaves a picture untinted. Scenes store these by name.
/// </summary>
public enum UiColorRole
{
    None,
    Accent,
    BrightAccent,
    FadedBorder,
    FocusBorder,
    SelectedBorder,
    Panel,
    TitleText,
    BodyText,
    DisabledText,
    NewText,
    Combat,
    Health,
    BarTrack,
    Force,
    Friendly,
    Warning,
    ClassSkill,
    LightSide,
    DarkSide,
    NoticeGreen,
    CardPlus,
    CardMinus,
    CardMain,
    HealthFill,
    ForceFill,
    BarEmptyBorder,
    Buff,
    DarkFill,
    RaisedFill,
    LevelUp,
}
