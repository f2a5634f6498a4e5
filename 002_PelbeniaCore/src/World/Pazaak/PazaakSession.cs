/*
 * Runs one pazaak match from setup to result. It moves through an optional wager stage, a
 * side-deck building stage and a table stage, then ends in Ended. Callers feed input through the
 * public methods and advance the clock with Tick. Every change is reported through Event, stamped
 * with the session clock, and the optional end callback receives the win flag and the wager. At
 * the table, RunTable runs Step whenever the due time has passed and nothing covers the table;
 * player input methods change State directly, and PazaakAi drives the opponent's turns.
 */
namespace Pelbenia.Core.World.Pazaak;

using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

/// <summary>Pazaak wager, side-deck, and table flow: opener, 0.1 s turn label, draw or stand check, 0.2 s delay after every opponent card, auto-stand/bust checks, set or match results, round clear, and next opener.</summary>
public sealed class PazaakSession {
    /// <summary>Repeat timing for holding the wager +/- buttons.</summary>
    public AutoRepeat WagerRepeat { get; } = new(WagerRepeatDelay, WagerRepeatInterval);
    /// <summary>
    /// GuiOpen, GuiClick and GuiScroll are sent through GuiSound; the mgs_ names are sent as table
    /// Sound events.
    /// </summary>
    public const string GuiOpen = "gui_open";
    public const string GuiClose = "gui_close";
    public const string GuiClick = "gui_click";
    public const string GuiScroll = "gui_scroll";
    public const string StartTurnSound = "mgs_startturn";
    public const string DrawMainSound = "mgs_drawmain";
    public const string PlaySideSound = "mgs_playside";
    public const string WarnBustSound = "mgs_warnbust";
    public const string WinSetSound = "mgs_winset";
    public const string LoseSetSound = "mgs_loseset";
    public const string WinMatchSound = "mgs_winmatch";
    public const string LoseMatchSound = "mgs_losematch";
    // A turn starts after 0.1 s; every opponent card is followed by a 0.2 s delay.
    public const double WagerRepeatDelay = 0.5;
    public const double WagerRepeatInterval = 1.0 / 15.0;
    /// <summary>
    /// Added after every delay and between back-to-back steps: a step at 1.0 s with no delay
    /// schedules the next one at about 1.033 s.
    /// </summary>
    public const double Frame = 1.0 / 30.0;
    /// <summary>
    /// Used after the player's own actions, after an auto-stand on a draw, and when the AI step
    /// falls through to the set check.
    /// </summary>
    public const double ShortDelay = 0.4;
    public const double LongDelay = 0.8;
    public const double TurnStartDelay = 0.1;
    public const double OpponentCardDelay = 0.2;
    /// <summary>Result box texts.</summary>
    public const int WinSetStrRef = 32334;
    public const int LoseSetStrRef = 32335;
    public const int WinMatchStrRef = 32336;
    public const int LoseMatchStrRef = 32337;
    public const int TieStrRef = 32338;
    /// <summary>
    /// _stepTime is the scheduled time of the step now running (null outside Step), _due is when
    /// the next step may run, and _delay/_delayStart hold a delay requested inside a step until
    /// RunTable applies it.
    /// </summary>
    private double? _stepTime; private double _due; private double? _delay; private double _delayStart;

    private readonly Func<int> _rand; private readonly PartyTable _party; private readonly Action<bool, int>? _onEnd;
    /// <summary>
    /// _available holds the remaining copies per kind (-1 not owned, 0 owned but all placed);
    /// _chosen holds the ten side-deck slots as a kind index or -1.
    /// </summary>
    private string? _queuedResultSound; private readonly int[] _available; private readonly int[] _chosen = new int[10];
    /// <summary>
    /// Read only under TSL rules, where the opener alternates each set, starting with the player.
    /// </summary>
    private bool _playerOpensNext = true;
    /// <summary>
    /// Stays -1 until End, then 1 for a win and 0 for a loss.
    /// </summary>
    public int Result { get; private set; } = -1;
    /// <summary>
    /// -1 while no result box is open; any other value covers the table and halts RunTable.
    /// </summary>
    public int ResultStrRef { get; private set; } = -1;
    /// <summary>
    /// Set by SetCheck and moved into ResultStrRef when state 9 runs.
    /// </summary>
    private int _queuedResultStrRef = -1;
    /// <summary>
    /// Hand slot held while a tutorial confirm box for playing a card is open; -1 when none.
    /// </summary>
    private int _confirmSlot = -1;
    /// <summary>
    /// Snapshots taken before a placement, so later diffs can report which hand and board slots
    /// changed.
    /// </summary>
    private readonly PazaakCard[] _handBefore = new PazaakCard[4];
    private readonly PazaakCard[] _boardBefore = new PazaakCard[9];
    /// <summary>
    /// Each tutorial flag makes its box show once per session; TwentyFlag is cleared at every new
    /// set.
    /// </summary>
    private const int FirstDrawFlag = 0x02;
    private const int FirstOpponentTurnFlag = 0x04;
    private const int FirstSetFlag = 0x08;
    private const int TwentyFlag = 0x10;
    private int _tutorialFlags;
    public PazaakSession(int deck, int wager, bool tutorial, uint opponent, TwoDATable decks, PartyTable party, Func<int> rand, Action<bool, int>? onEnd = null, uint playerCreature = GameWorld.Invalid, GameKind game = GameKind.K1, bool tslRules = false) {
        _rand = rand; _party = party; _onEnd = onEnd; Deck = deck; MaxWager = wager; WagerValue = wager; Tutorial = tutorial; Opponent = opponent; PlayerCreature = playerCreature;
        // Wager starts at 1 for a wagered match and 0 otherwise; ConfirmWager later replaces it
        // with the chosen value.
        Game = new(rand, game, tslRules) { Wager = wager > 0 ? 1 : 0 };
        Game.OpponentDeck = PazaakCards.LoadDeck(decks, deck, rand, game);
        Game.DrawOpponentHand();
        _available = new int[PazaakCards.SideKindsOf(game)];
        // Counts beyond the party's list, or of zero or less, become -1: party counts [3, 0] give
        // [3, -1].
        for (int i = 0; i < _available.Length; i++) { int count = i < party.PazaakCards.Length ? party.PazaakCards[i] : 0; _available[i] = count <= 0 ? -1 : count; }
        for (int i = 0; i < 10; i++) {
            int kind = party.SideDeck[i];
            // Each saved slot is kept only while a copy remains: two saved slots of kind 2 with
            // one copy owned leave the second slot at -1.
            if (kind >= 0 && kind < _available.Length && _available[kind] >= 1) { _chosen[i] = kind; _available[kind]--; } else _chosen[i] = -1;
        }
        Stage = wager > 0 ? PazaakStage.Wager : PazaakStage.SideDeck;
        // The first argument tells the focus helper whether the wager stage comes first.
        SetupFocus = new(wager > 0, _available.Length);
    }
    public PazaakSetupFocus SetupFocus { get; }
    /// <summary>
    /// Steps once at once for a press and lets TickWagerHold add repeats; only the sign of
    /// direction matters.
    /// </summary>
    public bool HoldWager(int direction) {
        if (Stage != PazaakStage.Wager || direction == 0) return false;
        WagerRepeat.Press(Math.Sign(direction));
        StepWager(Math.Sign(direction));
        return true;
    }
    public void ReleaseWager() => WagerRepeat.Release();
    /// <summary>
    /// Leaving the wager stage drops the hold. Repeats use the direction stored at the press, and
    /// past the clamp bounds they do nothing.
    /// </summary>
    public void TickWagerHold(double dt) {
        if (Stage != PazaakStage.Wager) { WagerRepeat.Release(); return; }
        int held = WagerRepeat.Held;
        for (int steps = WagerRepeat.Tick(dt); steps > 0; steps--) StepWager(held);
    }
    public PazaakGame Game { get; }
    public int Deck { get; }
    public bool Tutorial { get; }
    public uint Opponent { get; }
    public uint PlayerCreature { get; internal set; }
    public PazaakStage Stage { get; private set; }
    public double Time { get; private set; }
    public event Action<PazaakEvent>? Event;
    public PazaakPrompt Prompt { get; private set; }
    public PazaakTutorialBox? TutorialBox { get; private set; }
    /// <summary>
    /// While any prompt, tutorial box or result box is open, table steps pause and most input is
    /// refused.
    /// </summary>
    public bool Covered => Prompt != PazaakPrompt.None || TutorialBox != null || ResultStrRef >= 0;

    /// <summary>
    /// Time stops advancing once the match has ended.
    /// </summary>
    public void Tick(double dt) {
        if (Stage == PazaakStage.Ended) return;
        Time += dt;
        if (Stage == PazaakStage.Table) RunTable();
    }

    /// <summary>
    /// Inside a step this returns the scheduled step time rather than the real clock, so events and
    /// delays line up with the schedule even when several steps run in one Tick.
    /// </summary>
    private double Now => _stepTime ?? Time;
    private void Emit(PazaakEventKind kind, PazaakSide side = 0, int slot = -1, PazaakCard card = default, string? sound = null, int strRef = -1, PazaakButton button = PazaakButton.None)
        => Event?.Invoke(new(kind, Now, side, slot, card, sound, strRef, button));
    private void GuiSound(string sound) => Emit(PazaakEventKind.GuiSound, PazaakSide.Player, -1, default, sound);
    private void Sound(string sound) => Emit(PazaakEventKind.Sound, PazaakSide.Player, -1, default, sound);
    private void SetStage(PazaakStage stage) { Stage = stage; Emit(PazaakEventKind.StageChanged); }
    /// <summary>
    /// In tutorial mode the side-deck pages open at once and cover the first stage.
    /// </summary>
    internal void Open() { GuiSound(GuiOpen); if (Tutorial) ShowTutorial(new(SideDeckTutorialPages, PazaakTutorialKind.Pages)); }

    public int MaxWager { get; }
    public int WagerValue { get; private set; }
    public bool WagerLess() => StepWager(-1);
    public bool WagerMore() => StepWager(1);
    /// <summary>
    /// Clamped to 1..MaxWager, with no sound when the value cannot move: at MaxWager 5 and value 5,
    /// a +1 step gives 5 and returns false.
    /// </summary>
    private bool StepWager(int step) {
        if (Stage != PazaakStage.Wager || Covered) return false;
        int next = Math.Clamp(WagerValue + step, 1, MaxWager);
        if (next == WagerValue) return false;
        WagerValue = next; GuiSound(GuiScroll); return true;
    }
    /// <summary>
    /// Moves on to side-deck building with the chosen value as the stake.
    /// </summary>
    public bool ConfirmWager() {
        if (Stage != PazaakStage.Wager || Covered) return false;
        Game.Wager = WagerValue; GuiSound(GuiClick); SetStage(PazaakStage.SideDeck); return true;
    }
    /// <summary>Opens the forfeit prompt at the table and the quit prompt before it.</summary>
    public bool Escape() {
        // Quitting before the table ends with a stake of 0; forfeiting at the table loses
        // Game.Wager.
        if (Stage == PazaakStage.Ended || Covered) return false;
        GuiSound(GuiClick); OpenPrompt(Stage == PazaakStage.Table ? PazaakPrompt.Forfeit : PazaakPrompt.Quit); return true;
    }
    /// <summary>
    /// Only at the table; it shows the same forfeit prompt as Escape.
    /// </summary>
    public bool Forfeit() => Stage == PazaakStage.Table && Escape();
    /// <summary>
    /// The prompt is cleared before acting, so End and StartTable see an uncovered session; a "no",
    /// or "yes" on NeedTenCards, only closes the box.
    /// </summary>
    public bool AnswerPrompt(bool yes) {
        PazaakPrompt prompt = Prompt;
        if (prompt == PazaakPrompt.None) return false;
        Prompt = PazaakPrompt.None; Emit(PazaakEventKind.PromptClosed, strRef: (int)prompt); UncoverTable();
        if (yes) switch (prompt) {
            case PazaakPrompt.Quit: End(false, 0); break;
            case PazaakPrompt.Forfeit: End(false, Game.Wager); break;
            case PazaakPrompt.ConfirmSideDeck: StartTable(); break;
        }
        return true;
    }
    private void OpenPrompt(PazaakPrompt prompt) { Prompt = prompt; Emit(PazaakEventKind.Prompt, strRef: (int)prompt); }
    /// <summary>
    /// Repeated calls are ignored. It clears every covering box, and the Ended event carries Result
    /// in its slot field before the callback runs.
    /// </summary>
    private void End(bool win, int wager) {
        if (Stage == PazaakStage.Ended) return;
        Result = win ? 1 : 0; Prompt = PazaakPrompt.None; TutorialBox = null; ResultStrRef = -1;
        SetStage(PazaakStage.Ended); Emit(PazaakEventKind.Ended, slot: Result);
        _onEnd?.Invoke(win, wager);
    }
    private void ShowTutorial(PazaakTutorialBox box) { TutorialBox = box; Emit(PazaakEventKind.TutorialBox, strRef: box.StrRef); }
    /// <summary>
    /// Returns the closed box so callers can act on its kind after the table is uncovered.
    /// </summary>
    private PazaakTutorialBox? CloseTutorial() { PazaakTutorialBox? box = TutorialBox; TutorialBox = null; Emit(PazaakEventKind.TutorialClosed, strRef: box?.StrRef ?? -1); UncoverTable(); return box; }
    /// <summary>
    /// Pages boxes advance until their last page; on the last page, or for any other kind, the box
    /// closes. A MatchOver box then ends the match, and a Confirm box carries out the action keyed
    /// by its first page.
    /// </summary>
    public bool TutorialContinue() {
        PazaakTutorialBox? box = TutorialBox;
        if (box == null) return false;
        if (box.Kind == PazaakTutorialKind.Pages && box.Page < box.Pages.Count - 1) { box.Page++; Emit(PazaakEventKind.TutorialBox, strRef: box.StrRef); return true; }
        CloseTutorial();
        if (box.Kind == PazaakTutorialKind.MatchOver) End(Game.Opponent.SetsWon < Game.Player.SetsWon, Game.Wager);
        else if (box.Kind == PazaakTutorialKind.Confirm) Confirmed(box.Pages[0]);
        return true;
    }
    /// <summary>
    /// Steps back one page only when the box reports ShowsBack.
    /// </summary>
    public bool TutorialBack() {
        PazaakTutorialBox? box = TutorialBox;
        if (box is not { ShowsBack: true }) return false;
        box.Page--; Emit(PazaakEventKind.TutorialBox, strRef: box.StrRef); return true;
    }
    /// <summary>
    /// Closes a confirm box without doing the action it asked about.
    /// </summary>
    public bool TutorialCancel() {
        PazaakTutorialBox? box = TutorialBox;
        if (box is not { Kind: PazaakTutorialKind.Confirm }) return false;
        CloseTutorial(); return true;
    }
    /// <summary>
    /// A SetOver box offers to end the whole match here, scored on sets won so far;
    /// TutorialContinue instead just closes it and play goes on.
    /// </summary>
    public bool TutorialEnd() {
        PazaakTutorialBox? box = TutorialBox;
        if (box is not { Kind: PazaakTutorialKind.SetOver }) return false;
        CloseTutorial(); End(Game.Player.SetsWon > Game.Opponent.SetsWon, Game.Wager); return true;
    }

    /// <summary>Remaining count per side card kind; -1 means the kind is not owned.</summary>
    public IReadOnlyList<int> Available => _available; public IReadOnlyList<int> Chosen => _chosen;
    /// <summary>
    /// Ready only when all ten slots hold a kind.
    /// </summary>
    public bool SideDeckComplete => Array.TrueForAll(_chosen, id => id >= 0);
    /// <summary>
    /// True for any in-range kind whose entry is not zero.
    /// </summary>
    public bool AvailableEnabled(int kind) => (uint)kind < _available.Length && _available[kind] != 0;
    public int SideKinds => _available.Length;
    /// <summary>
    /// Splits kind indices into groups of six and keeps only owned kinds, dropping empty groups:
    /// with 14 kinds the groups are 0-5, 6-11 and 12-13.
    /// </summary>
    public IReadOnlyList<int[]> OwnedColumns() {
        List<int[]> columns = [];
        for (int start = 0; start < _available.Length; start += 6) {
            List<int> kinds = [];
            for (int i = start; i < Math.Min(start + 6, _available.Length); i++) if (_available[i] >= 0) kinds.Add(i);
            if (kinds.Count > 0) columns.Add([.. kinds]);
        }
        return columns;
    }
    public PazaakCard KindCard(int kind) => new(kind, false, 0, Game.Kind);
    /// <summary>
    /// -1 for out-of-range kinds and for kinds with no copy left.
    /// </summary>
    public int KindRuleStrRef(int kind) => (uint)kind >= _available.Length || _available[kind] < 1 ? -1 : PazaakCards.RuleStrRef(kind, Game.Kind);
    private bool SideDeckInput => Stage == PazaakStage.SideDeck && !Covered;
    public bool ClickAvailable(int kind) {
        // Collection clicks fire a GUI button sound whether or not they add a card.
        if (!SideDeckInput || !AvailableEnabled(kind)) return false; GuiSound(GuiClick);
        // Adds to the first empty slot; with the deck full or no copies left, only the first click
        // sound plays.
        int empty = Array.IndexOf(_chosen, -1); if (_available[kind] < 1 || empty < 0) return false;
        Choose(empty, kind); GuiSound(GuiClick); return true;
    }
    public bool ClickChosen(int slot) {
        // Clicking a chosen card returns it to the collection; an empty slot only plays the click.
        if (!SideDeckInput || (uint)slot >= _chosen.Length) return false; GuiSound(GuiClick);
        if (_chosen[slot] < 0) return false;
        Unchoose(slot); GuiSound(GuiClick); return true;
    }
    /// <summary>
    /// Replaces the slot's card and returns true even when no copy of kind is left and the slot
    /// stays empty. Dropping kind 3 onto a slot already holding kind 3 with 0 left gives the copy
    /// back and then takes it again.
    /// </summary>
    public bool DropAvailableOnSlot(int kind, int slot) {
        if (!SideDeckInput || (uint)kind >= _available.Length || (uint)slot >= _chosen.Length) return false;
        if (_chosen[slot] >= 0) Unchoose(slot);
        if (_available[kind] >= 1) Choose(slot, kind);
        return true;
    }
    public bool DropChosenOnSlot(int from, int to) {
        // Swaps two slots, so dragging onto an empty slot moves the card and leaves its old slot
        // empty.
        if (!SideDeckInput || (uint)from >= _chosen.Length || (uint)to >= _chosen.Length || from == to || _chosen[from] < 0) return false;
        (_chosen[from], _chosen[to]) = (_chosen[to], _chosen[from]); Emit(PazaakEventKind.SideDeckChanged); return true;
    }
    /// <summary>
    /// Dragging a chosen card back onto the collection grid returns it.
    /// </summary>
    public bool DropChosenOnGrid(int slot) {
        if (!SideDeckInput || (uint)slot >= _chosen.Length || _chosen[slot] < 0) return false;
        Unchoose(slot); return true;
    }
    public bool ClearSideDeck() {
        if (!SideDeckInput) return false; GuiSound(GuiClick);
        for (int slot = 0; slot < _chosen.Length; slot++) if (_chosen[slot] >= 0) Unchoose(slot);
        return true;
    }
    /// <summary>
    /// Choose and Unchoose keep _available in step with _chosen: each slot holds one copy taken
    /// from its kind's count.
    /// </summary>
    private void Choose(int slot, int kind) { _chosen[slot] = kind; _available[kind]--; Emit(PazaakEventKind.SideDeckChanged); }
    private void Unchoose(int slot) { int kind = _chosen[slot]; _chosen[slot] = -1; _available[kind]++; Emit(PazaakEventKind.SideDeckChanged); }
    /// <summary>
    /// Opens a confirm prompt only when the deck is full; otherwise a prompt that cannot start the
    /// table.
    /// </summary>
    public bool PlaySideDeck() {
        if (!SideDeckInput) return false;
        GuiSound(GuiClick); OpenPrompt(SideDeckComplete ? PazaakPrompt.ConfirmSideDeck : PazaakPrompt.NeedTenCards); return true;
    }
    /// <summary>
    /// Fills each empty slot with the lowest-indexed kind that has a copy left, stopping once none
    /// remain; it does not check the stage.
    /// </summary>
    public void AutoFillSideDeck() {
        for (int i = 0; i < _chosen.Length; i++) if (_chosen[i] < 0) { int kind = Array.FindIndex(_available, n => n >= 1); if (kind < 0) return; Choose(i, kind); }
    }
    private void StartTable() {
        // Writes the chosen deck back to the party, so the next session starts from it.
        Array.Copy(_chosen, _party.SideDeck, _chosen.Length);
        Game.DrawPlayerHand(_chosen); for (int slot = 0; slot < 4; slot++) Emit(PazaakEventKind.HandChanged, PazaakSide.Player, slot, Game.Player.Hand[slot]);
        // State 0 picks the opener, and setting _due to now makes the first step run on the next
        // Tick.
        PlayerCreatureAtTable?.Invoke(this); SetStage(PazaakStage.Table); State = 0; _due = Now;
    }
    /// <summary>
    /// Called once when the table stage begins, before the stage change is reported.
    /// </summary>
    internal Action<PazaakSession>? PlayerCreatureAtTable;

    public PazaakSide? SetOpener { get; private set; }
    public int State { get; private set; }
    public PazaakSide? TurnLabel { get; private set; }
    /// <summary>
    /// States 3 and 4 are the player's open turn: 3 before a hand card is played, 4 after one.
    /// </summary>
    public bool CanEndTurnOrStand => Stage == PazaakStage.Table && !Game.Player.Stood && State is 3 or 4;
    /// <summary>
    /// Only one hand card per turn: PlayFromHand moves State to 4.
    /// </summary>
    public bool HandPlayable => Stage == PazaakStage.Table && State == 3;
    /// <summary>
    /// A stood side's board is greyed until the result box is shown (state 10 onward).
    /// </summary>
    public bool BoardGreyed(PazaakSide side) => State <= 9 && (side == PazaakSide.Player ? Game.Player : Game.Opponent).Stood;
    public bool ShowsFlipLegend => Game.Player.HoldsFlippable;
    public bool ShowsChangeLegend => Game.Player.HoldsValueChange;
    public bool CanFlip(int slot) => (uint)slot < 4 && Game.Player.Hand[slot].IsFlippable;
    public bool CanChangeValue(int slot) => (uint)slot < 4 && Game.Player.Hand[slot].IsValueChange;

    private bool TableInput => Stage == PazaakStage.Table && !Covered;
    /// <summary>
    /// Outside a step the delay counts from the real clock at once; inside one, it is kept until
    /// RunTable applies it from the step's scheduled time.
    /// </summary>
    private void SetDelay(double delay) { if (_stepTime is not { } phase) { _due = Time + delay + Frame; _delay = null; } else { _delay = delay; _delayStart = phase; } }
    /// <summary>
    /// Once cover closes, a _due left in the past moves up to now, so the loop does not run a burst
    /// of catch-up steps one frame apart.
    /// </summary>
    private void UncoverTable() { if (Stage == PazaakStage.Table && !Covered && _due < Now) _due = Now; }
    private void RunTable() {
        // Runs every step that is due in this Tick; a step that returns true runs the next state
        // at the same time.
        while (Stage == PazaakStage.Table && !Covered && _due <= Time) {
            double phase = _due; _stepTime = phase; bool holdState; try { holdState = Step(); } finally { _stepTime = null; }
            // A pending delay counts from the step's scheduled time: a step at 2.0 with a 0.2
            // delay sets _due to 2.2 plus one frame; with no delay the next step is one frame
            // later.
            if (!holdState) { if (_delay is { } delay) { _due = _delayStart + delay + Frame; _delay = null; } else _due = phase + Frame; }
        }
    }
    /// <summary>One table step; `true` runs the next state in the same pass.</summary>
    private bool Step() {
        PazaakPlayer player = Game.Player, opponent = Game.Opponent;
        switch (State) {
            // Outside TSL rules the player always opens; under them the opener alternates, with
            // state 1 for the player's turn and 6 for the opponent's.
            case 0: bool playerOpens = !Game.TslRules || _playerOpensNext; if (Game.TslRules) _playerOpensNext = !_playerOpensNext; SetOpener = playerOpens ? PazaakSide.Player : PazaakSide.Opponent; State = playerOpens ? 1 : 6;
                if (Tutorial && (_tutorialFlags & FirstSetFlag) == 0) { _tutorialFlags |= FirstSetFlag; ShowTutorial(new(new[] { 38631, 38632 }, PazaakTutorialKind.Pages)); }
                return true;
            case 1:
                // A stood player skips to the set check; otherwise the turn label shows and the
                // draw follows after TurnStartDelay.
                if (player.Stood) { State = 5; return true; } ShowTurn(PazaakSide.Player); SetDelay(TurnStartDelay); State = 2; return false;
            // The auto-stand check follows the draw; a stood player gets ShortDelay before state 3
            // moves on, and a total over 20 adds the bust warning.
            case 2: PazaakCard drawn = Game.DrawMain(); Place(player, PazaakSide.Player, drawn); Sound(DrawMainSound); State = 3; Game.AutoStandPlayer(); if (player.Stood) SetDelay(ShortDelay); if (player.Total > 20) Sound(WarnBustSound);
                if (Tutorial && (_tutorialFlags & FirstDrawFlag) == 0) { _tutorialFlags |= FirstDrawFlag; ShowTutorial(new(FirstDrawTutorialPages, PazaakTutorialKind.Pages)); }
                if (!player.Stood) Emit(PazaakEventKind.AwaitingPlayer);
                return false;
            // Waits for input until the player has stood; in state 3 the auto-stand check is
            // repeated each step.
            case 3: case 4: if (!player.Stood && !(State == 3 && Game.AutoStandPlayer())) return false; State = 5; return true;
            case 5:
                if (Tutorial) { if (player.Busted) ShowTutorial(new([38647], PazaakTutorialKind.Pages));
                    else if (player.Total == 20 && (_tutorialFlags & TwentyFlag) == 0) { _tutorialFlags |= TwentyFlag; ShowTutorial(new([38646], PazaakTutorialKind.Pages)); } }
                // A decided set goes straight to the set check; the assignment expression is
                // always true, so state 8 runs in the same pass.
                return Game.CheckSet() != PazaakSetResult.NotOver ? (State = 8) == 8 : OpponentTurnStart();
            case 6: return OpponentTurnStart();
            case 7: return OpponentStep();
            case 8: return SetCheck();
            // Plays the queued result sound (ties have none) and opens the result box, which
            // covers the table until CloseResultBox.
            case 9: if (_queuedResultSound != null) Sound(_queuedResultSound); _queuedResultSound = null; ResultStrRef = _queuedResultStrRef; State = 10; Emit(PazaakEventKind.ResultBox, strRef: ResultStrRef); return false;
            // Idle until CloseResultBox moves on to state 11 or 12.
            case 10: return false;
            // TwentyFlag is cleared so the twenty tutorial can show again in the new set.
            case 11: Game.StartSet(); _tutorialFlags &= ~TwentyFlag; State = 0; Emit(PazaakEventKind.SetStarted); return false;
            case 12: End(player.SetsWon > opponent.SetsWon, Game.Wager); return false;
        }
        return false;
    }
    private bool OpponentTurnStart() {
        // A stood opponent skips its turn and goes to the set check in the same pass.
        if (Game.Opponent.Stood) { State = 8; return true; }
        ShowTurn(PazaakSide.Opponent); SetDelay(TurnStartDelay); State = 7;
        if (Tutorial && (_tutorialFlags & FirstOpponentTurnFlag) == 0) { _tutorialFlags |= FirstOpponentTurnFlag; ShowTutorial(new(new[] { 38645 }, PazaakTutorialKind.Pages)); }
        return false;
    }
    private bool OpponentStep() {
        PazaakPlayer opponent = Game.Opponent; int boardCount = opponent.BoardCount;
        // Snapshots are needed to report board slots the AI's play changed and to find a played
        // card that did not land on the board.
        opponent.Hand.CopyTo(_handBefore, 0); opponent.Board.CopyTo(_boardBefore, 0);
        PazaakAiResult result = PazaakAi.Step(Game, out int handSlot);
        switch (result) {
            case PazaakAiResult.Drew:
            case PazaakAiResult.Played:
                // The new card is taken to be the last board slot only if the board grew;
                // otherwise -1.
                int boardSlot = opponent.BoardCount > boardCount ? opponent.BoardCount - 1 : -1;
                if (result == PazaakAiResult.Drew) {
                    Emit(PazaakEventKind.CardPlaced, PazaakSide.Opponent, boardSlot, boardSlot < 0 ? default : opponent.Board[boardSlot]); Sound(DrawMainSound);
                    if (opponent.Total > 20) Sound(WarnBustSound);
                } else {
                    // If the card did not go onto the board, it is read from the hand snapshot,
                    // since the hand slot is already empty.
                    PazaakCard played = boardSlot >= 0 ? opponent.Board[boardSlot] : _handBefore[handSlot];
                    Emit(PazaakEventKind.HandChanged, PazaakSide.Opponent, handSlot, PazaakCard.Empty);
                    EmitBoardChanges(opponent, PazaakSide.Opponent, boardSlot);
                    Emit(PazaakEventKind.CardPlaced, PazaakSide.Opponent, boardSlot, played); Sound(PlaySideSound);
                }
                // State stays 7, so after this delay the AI takes another step in the same turn.
                SetDelay(OpponentCardDelay);
                if (Tutorial && opponent.Total == 20 && (_tutorialFlags & TwentyFlag) == 0) {
                    _tutorialFlags |= TwentyFlag; ShowTutorial(new([38646], PazaakTutorialKind.Pages));
                }
                return false;
            // Stood and EndedTurn only flash the button; State stays 7, so the next frame asks the
            // AI again.
            case PazaakAiResult.Stood: Emit(PazaakEventKind.Flash, PazaakSide.Opponent, button: PazaakButton.Stand); GuiSound(GuiClick); return false;
            case PazaakAiResult.EndedTurn: Emit(PazaakEventKind.Flash, PazaakSide.Opponent, button: PazaakButton.EndTurn); GuiSound(GuiClick); return false;
            // Any other AI result ends the opponent's turn and goes to the set check after
            // ShortDelay.
            default: SetDelay(ShortDelay); return SetCheck();
        }
    }
    private bool SetCheck() {
        // An open set hands the turn back to the player at state 1; otherwise the set is awarded
        // before MatchOver is read.
        PazaakSetResult setResult = Game.CheckSet(); if (setResult == PazaakSetResult.NotOver) { State = 1; return false; } Game.AwardSet(setResult);
        bool matchOver = Game.MatchOver;
        (int strRef, string? sound) = setResult switch {
            PazaakSetResult.Player => (matchOver ? WinMatchStrRef : WinSetStrRef, matchOver ? WinMatchSound : WinSetSound),
            PazaakSetResult.Opponent => (matchOver ? LoseMatchStrRef : LoseSetStrRef, matchOver ? LoseMatchSound : LoseSetSound),
            _ => (TieStrRef, null),
        };
        // The sound and text wait for state 9, which runs after any pending delay.
        _queuedResultStrRef = strRef; _queuedResultSound = sound; State = 9; return false;
    }
    private void ShowTurn(PazaakSide side) { TurnLabel = side; Emit(PazaakEventKind.TurnLabel, side); Sound(StartTurnSound); }
    /// <summary>
    /// The snapshot lets EmitBoardChanges report slots the placement changed besides the placed
    /// one.
    /// </summary>
    private void Place(PazaakPlayer who, PazaakSide side, PazaakCard card) {
        who.Board.CopyTo(_boardBefore, 0);
        int slot = who.Place(card);
        EmitBoardChanges(who, side, slot); Emit(PazaakEventKind.CardPlaced, side, slot, slot >= 0 ? who.Board[slot] : card);
    }
    private void EmitBoardChanges(PazaakPlayer who, PazaakSide side, int placedSlot) {
        // Placing a card can change cards already on the board; report each changed slot.
        for (int slot = 0; slot < 9; slot++) if (slot != placedSlot && who.Board[slot] != _boardBefore[slot]) Emit(PazaakEventKind.BoardCardChanged, side, slot, who.Board[slot]);
    }
    /// <summary>
    /// Only when no prompt or tutorial box is also open; in tutorial mode a SetOver or MatchOver
    /// box follows.
    /// </summary>
    public bool CloseResultBox() {
        if (Stage != PazaakStage.Table || ResultStrRef < 0 || Prompt != PazaakPrompt.None || TutorialBox != null) return false;
        ResultStrRef = -1; Emit(PazaakEventKind.ResultBoxClosed); UncoverTable();
        // An unfinished match goes on to a new set; a finished one ends at state 12, or in
        // tutorial mode when the MatchOver box is continued.
        if (!Game.MatchOver) {
            State = 11;
            if (Tutorial) ShowTutorial(new([38648], PazaakTutorialKind.SetOver));
        }
        else if (Tutorial) ShowTutorial(new([38649], PazaakTutorialKind.MatchOver));
        else State = 12;
        return true;
    }
    /// <summary>
    /// Only in state 3 and for a non-empty slot; in tutorial mode a total under 13 asks for
    /// confirmation first.
    /// </summary>
    public bool PlayHandCard(int slot) {
        if (!TableInput || State != 3 || (uint)slot >= 4 || Game.Player.Hand[slot].IsEmpty) return false;
        if (Tutorial && Game.Player.Total < 13) { _confirmSlot = slot; ShowTutorial(new([38642], PazaakTutorialKind.Confirm, 32330)); return true; }
        PlayFromHand(slot, true); return true;
    }
    /// <summary>Same behavior as PlayHandCard.</summary>
    public bool ClickHandCard(int slot) => PlayHandCard(slot);
    /// <summary>
    /// Empties the hand slot, places the card, then moves to state 4. A confirmed tutorial play
    /// passes false, so no auto-stand check runs.
    /// </summary>
    private void PlayFromHand(int slot, bool autoStand) {
        PazaakPlayer player = Game.Player; PazaakCard card = player.Hand[slot]; if (card.IsEmpty) return;
        player.Hand[slot] = PazaakCard.Empty; Emit(PazaakEventKind.HandChanged, PazaakSide.Player, slot, PazaakCard.Empty);
        Place(player, PazaakSide.Player, card); Sound(PlaySideSound);
        if (autoStand) Game.AutoStandPlayer(); State = 4; SetDelay(ShortDelay);
    }
    /// <summary>
    /// Replaces a hand slot with an unflipped card of any side kind; it does not check State.
    /// </summary>
    public bool DebugSetHandCard(int slot, int kind) {
        if (!TableInput || (uint)slot >= 4 || !PazaakCards.IsSide(kind, Game.Kind)) return false;
        Game.Player.Hand[slot] = new(kind, false, 0, Game.Kind); Emit(PazaakEventKind.HandChanged, PazaakSide.Player, slot, Game.Player.Hand[slot]); return true;
    }
    public bool FlipHandCard(int slot) {
        if (!TableInput || !CanFlip(slot)) return false;
        // Toggles the sign choice of a flippable card; flipping is allowed whenever the table is
        // uncovered.
        PazaakCard[] hand = Game.Player.Hand; hand[slot] = hand[slot] with { Flipped = !hand[slot].Flipped };
        GuiSound(GuiClick); Emit(PazaakEventKind.HandChanged, PazaakSide.Player, slot, hand[slot]); return true;
    }
    public bool ChangeHandCardValue(int slot) {
        if (!TableInput || !CanChangeValue(slot)) return false;
        // Switches the stored choice between 1 and 2: 0 or 1 becomes 2, and 2 becomes 1.
        PazaakCard[] hand = Game.Player.Hand; hand[slot] = hand[slot] with { Stored = hand[slot].Stored <= 1 ? (byte)2 : (byte)1 };
        GuiSound(GuiClick); Emit(PazaakEventKind.HandChanged, PazaakSide.Player, slot, hand[slot]); return true;
    }
    /// <summary>
    /// In tutorial mode a total over 15 asks for confirmation and leaves State unchanged until it
    /// is confirmed.
    /// </summary>
    public bool EndTurn() {
        if (!TableInput || !CanEndTurnOrStand) return false;
        Emit(PazaakEventKind.Flash, PazaakSide.Player, button: PazaakButton.EndTurn); GuiSound(GuiClick);
        if (Tutorial && Game.Player.Total > 15) { ShowTutorial(new([38641], PazaakTutorialKind.Confirm, 32332)); return true; }
        State = 5; SetDelay(ShortDelay); return true;
    }
    /// <summary>
    /// In tutorial mode a total under 14 asks for confirmation before standing.
    /// </summary>
    public bool Stand() {
        if (!TableInput || !CanEndTurnOrStand) return false;
        Emit(PazaakEventKind.Flash, PazaakSide.Player, button: PazaakButton.Stand); GuiSound(GuiClick);
        if (Tutorial && Game.Player.Total < 14) { ShowTutorial(new([38640], PazaakTutorialKind.Confirm, 32333)); return true; }
        Game.Player.Stood = true; State = 5; SetDelay(ShortDelay); return true;
    }
    /// <summary>
    /// Keys on the confirm box's first page reference to carry out the action that was held back.
    /// </summary>
    private void Confirmed(int strRef) {
        switch (strRef) {
            case 38640: Game.Player.Stood = true; State = 5; SetDelay(ShortDelay); break;
            case 38641: State = 5; SetDelay(ShortDelay); break;
            case 38642: if (_confirmSlot >= 0) PlayFromHand(_confirmSlot, false); _confirmSlot = -1; break;
        }
    }
    /// <summary>
    /// Page references for the tutorial boxes shown when the session opens and at the first draw.
    /// </summary>
    public static readonly int[] SideDeckTutorialPages = [38627, 38628, 38629];
    public static readonly int[] FirstDrawTutorialPages = [38633, 38634, 38635, 38636, 38643, 38644, 38637, 38638, 38639];
}
