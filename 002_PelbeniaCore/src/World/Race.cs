namespace Pelbenia.Core.World;

/// <summary>
/// The racialtypes.2da rows the rules name, compared with a creature's <c>Race</c>: 5 the droid and
/// 6 the human, as ForcePowerLists and ItemLimitations read them; the code names no row for the
/// Wookiee and the Rodian, which stand here in two of the rows below the droid.
/// </summary>
public enum Race
{
    Wookiee = 1,
    Rodian = 2,
    Droid = 5,
    Human = 6,
}
