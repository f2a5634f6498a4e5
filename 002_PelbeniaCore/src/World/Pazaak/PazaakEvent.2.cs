/*
 * Records one timestamped step of a pazaak evaluation. Side, slot, card, sound, string and button
 * are optional and default to the player side, slot -1 and no sound, string or button.
 */
namespace Pelbenia.Core.World.Pazaak;

/// <summary>One timestamped event of a pazaak evaluation (17.4).</summary>
public readonly record struct PazaakEvent(PazaakEventKind Kind, double Time, PazaakSide Side = PazaakSide.Player, int Slot = -1, PazaakCard Card = default, string? Sound = null, int StrRef = -1, PazaakButton Button = PazaakButton.None)
{
    /// <summary>
    /// Prints the time to three decimals, the kind, and only the fields that kind uses. Ended reads
    /// Slot as its outcome: 1 prints "win", and any other value prints "loss".
    /// </summary>
    public override string ToString() => Kind switch
    {
        PazaakEventKind.GuiSound or PazaakEventKind.Sound => $"{Time:0.000} {Kind} {Sound}",
        PazaakEventKind.CardPlaced or PazaakEventKind.HandChanged or PazaakEventKind.BoardCardChanged => $"{Time:0.000} {Kind} {Side} {Slot} {Card}",
        PazaakEventKind.Flash => $"{Time:0.000} Flash {Side} {Button}",
        PazaakEventKind.TurnLabel => $"{Time:0.000} TurnLabel {Side}",
        PazaakEventKind.ResultBox or PazaakEventKind.TutorialBox or PazaakEventKind.Prompt => $"{Time:0.000} {Kind} {StrRef}",
        PazaakEventKind.Ended => $"{Time:0.000} Ended {(Slot == 1 ? "win" : "loss")}",
        _ => $"{Time:0.000} {Kind}",
    };
}
