namespace Pelbenia.Game.Ui.CharGen;

/// The creation screen <see cref="PelbeniaCharGen"/> shows in its shell; None before the first is open.
public enum PelbeniaCharGenScreen
{
    None,
    ClassSelection,
    Main,
    Portrait,
    Step,
}
