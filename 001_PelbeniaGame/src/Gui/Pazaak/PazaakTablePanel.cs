/*
 * Binds a Pazaak table's GUI controls to a PazaakSession and keeps them in step with it.
 * Initialize finds each control by a tag built from a side prefix and an index, then wires hand
 * cards, flip buttons and the end-turn and stand buttons to session calls; it must run before
 * Show. Show attaches a session and starts _Process, which redraws through Refresh only when an
 * event marked the panel dirty or a watched session value changed, and which steps any running
 * button flash each frame. OnEvent reacts to session events, KeyPressed turns keys into focus
 * moves or activation, and Hide detaches the session and stops processing.
 */
using System.Globalization;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Pazaak;
using Godot;

namespace Pelbenia.Game.Gui.Pazaak;

/// <summary>
/// The table, centre board, and chrome. Resolves its nodes by tag, greys what
/// cannot be played and flashes the end-turn and stand buttons.
///
/// Keyboard: Left/Right move focus along the rows, Enter activates the focused
/// control the way a click would (<see cref="GuiControlNode.Click"/> drives the
/// same handler a real one does).
/// </summary>
public sealed partial class PazaakTablePanel : Node, IPazaakPanel
{
    /// <summary>
    /// How long a button's text holds its flash colour, in seconds; StepFlash counts it down by
    /// each frame's delta.
    /// </summary>
    public const float FlashSeconds = 0.8f;
    public static readonly Color PlayerFlash = new(0.4f, 1f, 1f);
    public static readonly Color OpponentFlash = new(0.74f, 0.11f, 0f);
    public static readonly Color DarkBlue = new(0f, 0.33f, 0.49f);

    /// <summary>
    /// One flip button per hand slot, indexed like the player's hand, and null where the layout has
    /// none.
    /// </summary>
    private GuiControlNode?[] _flip = new GuiControlNode?[Hand];
    private const string CardBack = "lbl_cardback";
    private const string WinMark = "lbl_winmark02";

    /// <summary>
    /// Per-side counts of board slots, hand slots and set-win marks; loops and tag numbers run from
    /// 0 to one below these.
    /// </summary>
    private const int Board = 9;
    private const int Hand = 4;
    private const int Marks = 3;

    /// <summary>
    /// Indexed [side][slot], with side 0 built from the PLR-tagged controls and side 1 from the
    /// NPC-tagged ones.
    /// </summary>
    private readonly PazaakCardView[][] _board = { new PazaakCardView[Board], new PazaakCardView[Board] };
    private readonly PazaakCardView[][] _hand = { new PazaakCardView[Hand], new PazaakCardView[Hand] };
    private readonly GuiControlNode?[][] _marks = { new GuiControlNode?[Marks], new GuiControlNode?[Marks] };

    private readonly GuiControlNode?[] _totals = new GuiControlNode?[2];
    private readonly GuiControlNode?[] _names = new GuiControlNode?[2];
    /// <summary>
    /// The text the layout gave each name label, kept so Show can fall back to it when a creature
    /// has no name.
    /// </summary>
    private readonly string[] _layoutNames = { "", "" };
    private readonly GuiControlNode?[] _turns = new GuiControlNode?[2];
    private readonly GuiControlNode?[] _buttons = new GuiControlNode?[2];

    /// <summary>
    /// Indices into _buttons, _flashLeft and _flashColour, so each button's flash state shares its
    /// index.
    /// </summary>
    private const int EndTurnButton = 0;
    private const int StandButton = 1;

    private GameWorld _world = null!;
    private PazaakSession? _session;

    /// <summary>Set-win marks actually drawn.</summary>
    private readonly int[] _marksShown = new int[2];

    /// <summary>Seconds left of each button's flash.</summary>
    private readonly float[] _flashLeft = new float[2];
    private readonly Color[] _flashColour = new Color[2];

    public GuiView View { get; private set; } = null!;

    /// <summary>
    /// Looks up every control once and wires its handlers. A missing control is skipped and its
    /// slot stays null, which is why later code null-checks each slot. Handlers reach the session
    /// through _session, so input that arrives while no session is shown does nothing.
    /// </summary>
    public void Initialize(PazaakScreen screen, GameWorld world, GuiView view)
    {
        _world = world;
        View = view;
        // Stays hidden and idle until Show attaches a session.
        View.Visible = false;
        // Runs while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        SetProcess(false);

        for (var side = 0; side < 2; side++)
        {
            // Tags join prefix, side and index: side 0, slot 3 gives "BTN_PLR3" with its label
            // "LBL_PLR3".
            var prefix = side == 0 ? "PLR" : "NPC";
            for (var n = 0; n < Board; n++)
            {
                var button = view.Find(Tag("BTN_", prefix, n));
                if (button is null) continue;
                _board[side][n] = new PazaakCardView(button, view.Find(Tag("LBL_", prefix, n)));
                // Hovering a board card makes it the Enter focus.
                button.Pointed += Focus;
                // No `Clicked` handler: board cards only take focus.
            }

            for (var slot = 0; slot < Hand; slot++)
            {
                var button = view.Find(Tag("BTN_", prefix + "SIDE", slot));
                if (button is null) continue;
                _hand[side][slot] = new PazaakCardView(button, view.Find(Tag("LBL_", prefix + "SIDE", slot)), null, side == 0);
                // Only the player's hand takes input; the opponent's hand is display only.
                if (side != 0) continue;

                // Copied so each lambda captures its own slot; the shared loop variable would read
                // 4 once the loop ends.
                var hand = slot;
                button.Clicked += _ => _session?.ClickHandCard(hand);
                button.Dropped += (_, target) =>
                {
                    // Only the player's board slots take a drop.
                    if (BoardSlotOf(target) >= 0) _session?.PlayHandCard(hand);
                };
                // A secondary press flips the card, the same call its flip button makes.
                button.SecondaryPressed += _ => _session?.FlipHandCard(hand);
                button.Pointed += Focus;
            }

            // For example, side 1 and mark 2 give "LBL_NPCSCORE2".
            for (var n = 0; n < Marks; n++) _marks[side][n] = view.Find(Tag("LBL_", prefix + "SCORE", n));
            _totals[side] = view.Find("LBL_" + prefix + "TOTAL");
            _names[side] = view.Find("LBL_" + prefix + "NAME");
            _layoutNames[side] = _names[side]?.Text ?? "";
            _turns[side] = view.Find("LBL_" + prefix + "TURN");
        }

        for (var n = 0; n < Hand; n++)
        {
            // The middle part is empty, so slot 0 gives "BTN_FLIP0".
            var flip = view.Find(Tag("BTN_FLIP", "", n));
            if (flip is null) continue;
            _flip[n] = flip;
            flip.ClickSilent = true;
            var hand = n;
            flip.Clicked += _ => _session?.FlipHandCard(hand);
            flip.Pointed += Focus;
        }

        _flipIcon = view.Find("LBL_FLIPICON");
        _flipLegend = view.Find("LBL_FLIPLEGEND");

        _buttons[EndTurnButton] = view.Find("BTN_XTEXT");
        _buttons[StandButton] = view.Find("BTN_YTEXT");
        // Clicks pass in any state; the session decides what one means.
        if (_buttons[EndTurnButton] is { } endTurn)
        {
            endTurn.ClickSilent = true;
            endTurn.Clicked += _ => _session?.EndTurn();
            endTurn.Pointed += Focus;
        }

        if (_buttons[StandButton] is { } stand)
        {
            stand.ClickSilent = true;
            stand.Clicked += _ => _session?.Stand();
            stand.Pointed += Focus;
        }

        // A tutorial box is anchored to the control it points at.
        if (screen.Boxes is { } boxes) boxes.AnchorRect = anchor => (anchor switch
        {
            Pelbenia.Core.World.Pazaak.PazaakTutorialAnchor.PlayerBoard0 => _board[0][0]?.Button,
            Pelbenia.Core.World.Pazaak.PazaakTutorialAnchor.Hand0 => _hand[0][0]?.Button,
            Pelbenia.Core.World.Pazaak.PazaakTutorialAnchor.EndTurn => _buttons[EndTurnButton],
            _ => null,
        })?.Definition.Extent;
    }

    /// <summary>
    /// The invariant culture keeps the index digits plain under any current culture, so tags match
    /// the layout's names.
    /// </summary>
    private static string Tag(string prefix, string middle, int n)
        => string.Create(CultureInfo.InvariantCulture, $"{prefix}{middle}{n}");

    /// <summary>
    /// Marks start at the sets already won, so they are right before any ResultBox event arrives.
    /// Refresh runs before the view is made visible, so the first visible frame already shows this
    /// session.
    /// </summary>
    public void Show(PazaakSession session)
    {
        _session = session;
        if (_names[0] is { } playerName) playerName.Text = NameOf(session.PlayerCreature) ?? _layoutNames[0];
        if (_names[1] is { } opponentName) opponentName.Text = NameOf(session.Opponent) ?? _layoutNames[1];
        _marksShown[0] = session.Game.Player.SetsWon;
        _marksShown[1] = session.Game.Opponent.SetsWon;
        // Cancels any flash left over from an earlier session.
        _flashLeft[0] = _flashLeft[1] = 0f;
        _focus = _buttons[EndTurnButton];
        Refresh(session);
        View.Visible = true;
        SetProcess(true);
    }

    public void Hide()
    {
        // Clear a card's press state before its button stops being part of the
        // interface.
        foreach (var card in _hand[0]) card?.Button.CancelPress();

        View.Visible = false;
        _session = null;
        SetProcess(false);
    }

    /// <summary>
    /// An unknown id and an empty name both give null, which Show replaces with the layout's own
    /// text.
    /// </summary>
    private string? NameOf(uint id)
    {
        var name = _world.Get(id)?.Name;
        return name is { Length: > 0 } ? name : null;
    }

    /// <summary>
    /// Every event sets _dirty, even a kind the switch ignores, so the next frame redraws.
    /// </summary>
    public void OnEvent(PazaakSession session, PazaakEvent e)
    {
        switch (e.Kind)
        {
            case PazaakEventKind.Flash:
                StartFlash(e.Button == PazaakButton.Stand ? StandButton : EndTurnButton,
                    e.Side == PazaakSide.Opponent ? OpponentFlash : PlayerFlash);
                break;
            case PazaakEventKind.ResultBox:
                // The marks are lit as the match reports it.
                _marksShown[(int)PazaakSide.Player] = session.Game.Player.SetsWon;
                _marksShown[(int)PazaakSide.Opponent] = session.Game.Opponent.SetsWon;
                break;
            case PazaakEventKind.AwaitingPlayer:
                // Focus goes back to the end-turn button.
                _focus = _buttons[EndTurnButton];
                break;
        }

        _dirty = true;
    }

    /// <summary>
    /// Redraws at most once per frame, and only when an event set _dirty or the state, the covered
    /// flag or either side's stood flag differs from what the last Refresh saw.
    /// </summary>
    public override void _Process(double delta)
    {
        var session = _session;
        if (session is null)
            return;

        var game = session.Game;
        if (_dirty || session.State != _seenState || session.Covered != _seenCovered
            || game.Player.Stood != _seenPlayerStood || game.Opponent.Stood != _seenOpponentStood)
            Refresh(session);

        for (var side = 0; side < 2; side++)
        {
            if (_flashLeft[side] > 0f) StepFlash(side, (float)delta);
        }
    }

    /// <summary>
    /// Records the values that _Process compares against, then rewrites every bound control from
    /// the game.
    /// </summary>
    private void Refresh(PazaakSession session)
    {
        _dirty = false;
        _seenState = session.State;
        _seenCovered = session.Covered;
        var game = session.Game;
        _seenPlayerStood = game.Player.Stood;
        _seenOpponentStood = game.Opponent.Stood;

        for (var side = 0; side < 2; side++)
        {
            var player = side == (int)PazaakSide.Player ? game.Player : game.Opponent;
            // Grey when the session greys that side's board; null clears any earlier tint.
            var tint = session.BoardGreyed((PazaakSide)side) ? PazaakCardView.Grey : (Color?)null;

            for (var n = 0; n < Board; n++)
            {
                var card = _board[side][n];
                if (card is null) continue;
                // An empty board slot is cleared rather than drawn.
                if (player.Board[n].IsEmpty) card.Clear(); else card.Show(player.Board[n]);
                card.Tint(tint);
            }

            for (var n = 0; n < Hand; n++)
            {
                var card = _hand[side][n];
                if (card is null) continue;
                var value = player.Hand[n];
                // The opponent's held cards are drawn as the card back, so their values never
                // reach the view.
                if (value.IsEmpty) card.Clear();
                else if (side == 0) card.Show(value);
                else card.Show(CardBack, "");

                if (side != 0) continue;
                // Held but not playable is greyed; an empty slot is disabled.
                card.Tint(session.HandPlayable ? null : PazaakCardView.Grey);
                // An empty hand slot is disabled, so it takes no clicks.
                card.Enabled = !value.IsEmpty;
            }

            if (_totals[side] is { } total) total.Text = player.Total.ToString(CultureInfo.InvariantCulture);
            // The turn label shows only on the side the session names.
            if (_turns[side] is { } turn) turn.Visible = session.TurnLabel == (PazaakSide)side;

            for (var n = 0; n < Marks; n++)
            {
                if (_marks[side][n] is not { } mark) continue;
                // With two sets won, marks 0 and 1 are lit and mark 2 is not.
                var lit = n < _marksShown[side];
                var image = lit ? WinMark : null;
                // Skip writes that change nothing.
                if (mark.FillOverride != image) mark.FillOverride = image;
            }
        }

        for (var n = 0; n < Hand; n++)
        {
            if (_flip[n] is not { } flip) continue;
            // A flip button is shown and enabled together, and only for a slot the session lets
            // flip.
            var playable = session.CanFlip(n);
            flip.Visible = playable;
            flip.Disabled = !playable;
        }

        var options = session.ShowsFlipLegend;
        if (_flipIcon is not null) _flipIcon.Visible = options;
        if (_flipLegend is not null) _flipLegend.Visible = options;

        var actionable = session.CanEndTurnOrStand;
        for (var n = 0; n < 2; n++)
        {
            if (_buttons[n] is not { } button)
                continue;

            // Both buttons are enabled or disabled together.
            button.Disabled = !actionable;
            // While a flash runs, StepFlash owns the text colour and restores it when the flash
            // ends.
            if (_flashLeft[n] <= 0f)
                button.TextColor = ButtonColour(button);
        }
    }

    /// <summary>
    /// A disabled button takes its layout text colour; an enabled one gets null.
    /// </summary>
    private static Color? ButtonColour(GuiControlNode button) => button.Disabled
        ? button.LayoutTextColor
        : null;

    private void StartFlash(int button, Color colour)
    {
        _flashLeft[button] = FlashSeconds;
        _flashColour[button] = colour;
        // A zero step paints the flash colour at once instead of waiting a frame.
        StepFlash(button, 0f);
    }

    /// <summary>
    /// Runs a button's flash on by <paramref name="delta"/> seconds: the button's text holds the
    /// flash colour until the flash runs out, then takes its own colour again.
    /// </summary>
    private void StepFlash(int button, float delta)
    {
        // Clamped at zero, so _Process stops stepping it: 0.8 less frames of 0.3 gives 0.5, then
        // 0.2, then 0.
        _flashLeft[button] = Math.Max(0f, _flashLeft[button] - delta);
        if (_buttons[button] is not { } node)
            return;
        node.TextColor = _flashLeft[button] > 0f ? _flashColour[button] : ButtonColour(node);
    }

    /// <summary>
    /// Looks only at the player's board, side 0, so a drop on the opponent's board gives -1 and
    /// plays nothing.
    /// </summary>
    private int BoardSlotOf(GuiControlNode? control)
    {
        if (control is null)
            return -1;

        for (var n = 0; n < Board; n++)
        {
            if (ReferenceEquals(_board[0][n]?.Button, control))
                return n;
        }

        return -1;
    }

    /// <summary>Where Enter goes. Updated by hovering over a control and reset
    /// to the end-turn button when the table is shown or play begins.</summary>
    private GuiControlNode? _focus;
    private bool _dirty;
    /// <summary>
    /// The _seen fields hold what the last Refresh drew from; _Process compares them with the
    /// session to decide whether to redraw.
    /// </summary>
    private int _seenState = -1;
    private bool _seenCovered;
    private bool _seenPlayerStood;
    private bool _seenOpponentStood;
    private GuiControlNode? _flipIcon;
    private GuiControlNode? _flipLegend;

    private void Focus(GuiControlNode control) => _focus = control;

    /// <summary>Arrow keys and Enter. Left/Right walk the focused row; Up/Down
    /// are consumed without moving.</summary>
    public bool KeyPressed(PazaakSession session, InputEventKey key)
    {
        switch (key.Keycode)
        {
            case Key.Enter:
            case Key.KpEnter:
                // Enter acts only on a visible, enabled control that is not a board card; any
                // other case still consumes the key.
                if (_focus is { } activated && activated.Visible && !activated.Disabled && BoardOf(activated) < 0)
                {
                    // A hand card plays through the session, as a click does;
                    // board cards take no Enter.
                    var hand = HandSlotOf(activated);
                    if (hand >= 0)
                        session.ClickHandCard(hand);
                    else
                        activated.Click();
                }
                return true;
            case Key.Left:
            case Key.Right:
                MoveFocus(key.Keycode == Key.Left ? -1 : 1);
                return true;
            case Key.Up:
            case Key.Down:
                return true;
            default:
                // Keys not handled here go back to the caller.
                return false;
        }
    }

    /// <summary>
    /// Searches only the player's hand and gives -1 for any other control, null included.
    /// </summary>
    private int HandSlotOf(GuiControlNode? control)
    {
        for (var n = 0; n < Hand; n++)
            if (ReferenceEquals(_hand[0][n]?.Button, control)) return n;
        return -1;
    }

    /// <summary>
    /// Matches a board card on either side and gives its slot index; its one caller only tests for
    /// a negative result.
    /// </summary>
    private int BoardOf(GuiControlNode? control)
    {
        for (var side = 0; side < 2; side++)
        for (var n = 0; n < Board; n++)
            if (ReferenceEquals(_board[side][n]?.Button, control)) return n;

        return -1;
    }

    private void MoveFocus(int step)
    {
        // With no focus or no session there is nothing to move from.
        if (_focus is null || _session is not { } session) return;

        // The hand wraps over its held cards; other controls follow their
        // layout's move links.
        var hand = HandSlotOf(_focus);
        if (hand >= 0)
        {
            // Tries each of the other three slots in the step's direction and takes the first one
            // holding a card.
            for (var d = 1; d <= Hand - 1; d++)
            {
                // The double modulo keeps the slot in 0 to 3 for a negative step: from slot 0
                // going left, d = 1 gives ((0 - 1) % 4 + 4) % 4 = 3.
                var slot = ((hand + step * d) % Hand + Hand) % Hand;
                if (session.Game.Player.Hand[slot].IsEmpty) continue;
                if (_hand[0][slot] is not { } card) continue;
                _focus = card.Button;
                return;
            }

            // If no other slot holds a card, focus stays where it is.
            return;
        }

        var control = _focus;
        // A bound, so a chain of hidden controls ends.
        for (var hop = 0; hop < 8; hop++)
        {
            // A control whose layout has no move links keeps the focus.
            if (control.Definition.MoveTo is not { } links) return;
            var target = step < 0 ? links.Left : links.Right;
            // A negative id, or one no control carries, means there is no neighbour in that
            // direction.
            if (target < 0 || ControlById(target) is not { } next) return;
            if (next.Visible) { _focus = next; return; }
            // A hidden neighbour is skipped, and the walk continues from its own links.
            control = next;
        }
    }

    /// <summary>
    /// Linear search over the view's controls, returning the first whose layout id matches, or null
    /// if none does.
    /// </summary>
    private GuiControlNode? ControlById(int id)
    {
        foreach (var control in View.Controls)
            if (control.Definition.Id == id) return control;

        return null;
    }
}
