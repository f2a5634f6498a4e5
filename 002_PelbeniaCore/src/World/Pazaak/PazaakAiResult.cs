/*
 * Names the outcomes a single Pazaak AI step can report.
 */
namespace Pelbenia.Core.World.Pazaak;

public enum PazaakAiResult
{
    TurnOver,
    Drew,
    Played,
    Stood,
    EndedTurn,
}
