/*
 * Constants and value sets for the interface: credits timing, fixed string reference ids, credits
 * line kinds, focus directions, menu tabs, on-screen keyboard keys and pages, interface style and
 * the list of screens.
 */
namespace Pelbenia.Core.Ui;

public static class PelbeniaCredits {
    /// <summary>
    /// As a rate, one screen takes 1 / 0.08669399, about 11.5 seconds.
    /// </summary>
    public const float ScreensPerSecond = 0.08669399f;
    public const float HoldToSkipSeconds = 1f;
}

/// <summary>
/// Plain const ints, compiled into callers, so changing one needs dependent code rebuilt.
/// </summary>
public static class CommonStrRefs {
    public const int Select = 236;
    public const int Feats = 232;
    public const int None = 363;
    public const int Defense = 1059;
    public const int Vitality = 1061;
    public const int Ok = 1580;
    public const int Cancel = 1581;
    public const int Close = 1582;
    public const int Damage = 31385;
    public const int Level = 32154;
    public const int NoDescription = 32172;
    public const int Equipped = 32346;
}

public enum CreditsLineKind {
    Title,
    Body,
    Link,
    Heading,
    Footer,
    Gap,
}

public enum FocusDirection {
    Up,
    Down,
    Left,
    Right,
}

public enum MenuTabId {
    Equip,
    Inventory,
    Character,
    Abilities,
    Party,
    Messages,
    Journal,
    Map,
    Options,
}

public enum OnScreenKeyKind {
    None,
    Character,
    Shift,
    Page,
    Space,
    Delete,
    Random,
}

public enum OnScreenKeyboardPage {
    Standard,
    International,
}

/// <summary>
/// Same Original and Pelbenia pair as the shading modes, but a separate type, so moving between
/// them needs an explicit cast.
/// </summary>
public enum UiInterface {
    Original,
    Pelbenia,
}

/// <summary>
/// Numbered by position from Hud at 0, so inserting a screen shifts the value of every screen after
/// it.
/// </summary>
public enum UiScreen {
    Hud,
    GameMenu,
    Equip,
    Inventory,
    Character,
    Abilities,
    Journal,
    Map,
    Messages,
    Options,
    Conversation,
    ComputerPanel,
    Bark,
    Tutorial,
    StatusSummary,
    MessageBox,
    Container,
    Store,
    Upgrade,
    PartySelection,
    LevelUp,
    GalaxyMap,
    Pazaak,
    LoadingScreen,
    GameOver,
    MainMenu,
    CharacterCreation,
    SaveLoad,
    ClassSelection,
    CharGenMain,
    CharGenPortrait,
    CharGenName,
    CharGenSteps,
    AreaTransition,
    Datapad,
    Credits,
    ItemStation,
    SwoopHud,
    HoloMap,
    DialogueLog,
    LetterText,
    HelpBook,
    Flash,
    InlineMovie,
    ArchetypeChoice,
}
