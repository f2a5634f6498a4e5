/*
 * Runs the pazaak game held on the world one console step at a time and reports it as text. Run
 * maps a subcommand word to one call on the running PazaakSession, each call saying whether the
 * session took the step. It then reads the world again and returns either Describe's one-line
 * state or, if the step ended the game, the campaign's last result. Steps is a table of the
 * subcommand words with their argument shapes and meanings.
 */
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.World.Commands;

namespace Pelbenia.Core.World.Pazaak;

/// <summary>Pazaak as a console game and a scriptable surface: stepped play of the running
/// session and its description; a step the session does not take is reported as refused.</summary>
public static class PazaakConsole
{
    public static string Run(GameWorld world, string sub, Commands.ConsoleCall call)
    {
        // With no session running, a bare query reports the last result, and any other word gets
        // "no pazaak game running" without reaching the usage check below.
        PazaakSession? s = world.Pazaak;
        if (s is null)
        {
            return sub == ""
                ? $"no pazaak game (last result {world.Campaign.LastPazaakResult})"
                : "no pazaak game running";
        }
        // An unknown word throws the usage error before any step is taken. The empty word only
        // describes and counts as accepted.
        bool ok = sub switch
        {
            "" => true,
            "less" => s.WagerLess(),
            "more" => s.WagerMore(),
            "wager" => s.ConfirmWager(),
            "pick" => s.ClickAvailable(call.Int(0)),
            "unpick" => s.ClickChosen(call.Int(0)),
            "auto" => AutoFill(s),
            "clear" => s.ClearSideDeck(),
            "confirm" => s.SideDeckComplete && s.PlaySideDeck() && s.AnswerPrompt(true),
            "deckplay" => s.PlaySideDeck(),
            "play" => s.PlayHandCard(call.Int(0)),
            "flip" => s.FlipHandCard(call.Int(0)),
            "change" => s.ChangeHandCardValue(call.Int(0)),
            "forfeit" => s.Forfeit(),
            "hand" => s.DebugSetHandCard(call.Int(0), call.Int(1)),
            "end" => s.EndTurn(),
            "stand" => s.Stand(),
            "ok" => s.CloseResultBox(),
            "yes" => s.AnswerPrompt(true),
            "no" => s.AnswerPrompt(false),
            "escape" => s.Escape(),
            "next" => s.TutorialContinue(),
            "back" => s.TutorialBack(),
            "cancel" => s.TutorialCancel(),
            "endtutorial" => s.TutorialEnd(),
            _ => throw call.Usage(),
        };
        // The world is read again because a step such as forfeit or closing the result box may end
        // the game and clear the session, so describing the earlier s would show a finished game.
        PazaakSession? after = world.Pazaak;
        string text = after is null ? $"pazaak ended: result {world.Campaign.LastPazaakResult}" : Describe(after);
        // A refused step still returns the current state, only with "refused; " in front.
        return ok ? text : "refused; " + text;
    }

    /// <summary>Fills the side deck's empty slots; refused outside the side deck screen or
    /// while it is covered.</summary>
    private static bool AutoFill(PazaakSession s)
    {
        // AutoFillSideDeck's result isn't used, so the refusal is decided here from the stage and
        // the Covered flag.
        if (s.Stage != PazaakStage.SideDeck || s.Covered)
        {
            return false;
        }
        s.AutoFillSideDeck();
        return true;
    }

    public static string Describe(PazaakSession s)
    {
        // The stage name in lower case is the first word, and every later field is appended as "
        // key=value".
        StringBuilder b = new($"pazaak {s.Stage.ToString().ToLowerInvariant()}");
        switch (s.Stage)
        {
            case PazaakStage.Wager:
                b.Append($" wager={s.WagerValue} max={s.MaxWager}");
                break;
            case PazaakStage.SideDeck:
                // Each chosen slot holds a card kind id, and a negative id, an empty slot, prints
                // as "-".
                b.Append(" chosen=").Append(string.Join(" ", s.Chosen.Select(id => id < 0 ? "-" : PazaakCards.Text(id, s.Game.Kind))));
                // The array index is the card kind and the element is its count. Kinds with a
                // negative count are dropped, while a count of 0 still prints as "text:0".
                b.Append(" available=").Append(string.Join(" ", s.Available.Select((n, id) => n >= 0 ? $"{PazaakCards.Text(id, s.Game.Kind)}:{n}" : null).Where(t => t is not null)));
                break;
            case PazaakStage.Table:
            {
                PazaakGame g = s.Game;
                // The turn label falls back to "-" when the session has none.
                b.Append($" state={s.State} sets={g.Player.SetsWon}-{g.Opponent.SetsWon} turn={s.TurnLabel?.ToString().ToLowerInvariant() ?? "-"}");
                b.Append($" player={g.Player.Total}{(g.Player.Stood ? " stood" : "")} [{string.Join(" ", g.Player.Board.Where(c => !c.IsEmpty))}]");
                b.Append($" hand={string.Join(" ", g.Player.Hand)}");
                // The opponent's hand is shown only as a count of non-empty slots, so its values
                // stay hidden.
                b.Append($" opponent={g.Opponent.Total}{(g.Opponent.Stood ? " stood" : "")} [{string.Join(" ", g.Opponent.Board.Where(c => !c.IsEmpty))}] held={g.Opponent.Hand.Count(c => !c.IsEmpty)}");
                if (s.CanEndTurnOrStand)
                {
                    b.Append(" (your move)");
                }
                // A negative ResultStrRef means there is no result box, and then no result field
                // is printed.
                if (s.ResultStrRef >= 0)
                {
                    b.Append($" result={s.ResultStrRef}");
                }
                break;
            }
        }
        b.Append($" wager={s.Game.Wager}");
        if (s.Prompt != PazaakPrompt.None)
        {
            // The prompt is printed as its integer value and left out when there is none.
            b.Append($" prompt={(int)s.Prompt}");
        }
        if (s.TutorialBox is { } box)
        {
            // The page is printed one-based, so the first of three pages reads "page 1/3".
            b.Append($" tutorial={box.StrRef} ({box.Kind}, page {box.Page + 1}/{box.Pages.Count})");
        }
        return b.ToString();
    }

    public static readonly (string Sub, string Args, string Meaning)[] Steps =
    [
        ("less", "", "the wager screen: one step less"),
        ("more", "", "the wager screen: one step more"),
        ("wager", "", "the wager screen: confirm"),
        ("pick", "KIND", "the side deck: a card kind (K1 0-17, TSL 0-22) into the first empty slot"),
        ("unpick", "SLOT", "the side deck: a chosen slot back"),
        ("auto", "", "the side deck: fill the empty slots"),
        ("clear", "", "the side deck: Clear Cards, every slot back to its kind (research/pazaak.md 13.7)"),
        ("confirm", "", "the side deck: Play and Yes"),
        ("deckplay", "", "the side deck: Play alone (its 32322 box, or 38630 when incomplete)"),
        ("play", "SLOT", "the table: play hand slot SLOT"),
        ("flip", "SLOT", "the table: flip hand slot SLOT's sign (a ± card; TSL also a Tie Breaker or ±1/2)"),
        ("change", "SLOT", "the table: TSL's ±1/2 card in hand slot SLOT between 1 and 2 (research/pazaak.md 13.2)"),
        ("forfeit", "", "the table: Forfeit Game, the forfeit box (research/pazaak.md 13.5)"),
        ("hand", "SLOT KIND", "the table: a debugging shortcut, not the original's: a fresh card of KIND (K1 0-17, TSL 0-22) in the player's hand slot SLOT, so a check holds the cards it shows (new-ui-plan.md 9 \"Built: pazaak\")"),
        ("end", "", "the table: End Turn"),
        ("stand", "", "the table: Stand"),
        ("ok", "", "the table: close the set-result box"),
        ("yes", "", "the open box: Yes"),
        ("no", "", "the open box: No"),
        ("escape", "", "the quit or forfeit box"),
        ("next", "", "a tutorial box: Next"),
        ("back", "", "a tutorial box: Back"),
        ("cancel", "", "a tutorial box: Cancel"),
        ("endtutorial", "", "a tutorial box: end the tutorial"),
    ];
}
