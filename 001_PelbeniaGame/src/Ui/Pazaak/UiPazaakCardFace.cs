namespace Pelbenia.Game.Ui.Pazaak;

/// The face a <see cref="UiPazaakCard"/> draws: the sign cards, the main deck's
/// two colours, the gold specials, the back and the empty slot.
public enum UiPazaakCardFace
{
    Empty,
    Plus,
    Minus,
    PlusMinus,
    Main,
    MainTsl,
    Back,
    TieBreaker,
    ValueChange,
    Double,
    Flip24,
    Flip36,
}
