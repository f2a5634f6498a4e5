/*
 * Kinds of scripted message box a Pazaak game can show.
 */
namespace Pelbenia.Core.World.Pazaak;

public enum PazaakTutorialKind
{
    Pages,
    Confirm,

    SetOver,

    MatchOver,
}
