/*
 * Runs the pazaak minigame's screens for one PazaakSession at a time. Open subscribes to the
 * session's events and shows one of two views: the Pelbenia overlay, which is a UiPazaakScreen on
 * its own UiRoot, or the panel screens built from GUI views on the 800x600 backdrop. Close undoes
 * that. The session holds all game state; this node only draws it and turns clicks, drags, keys
 * and pad commands into session calls. Events flow through OnSessionEvent, which plays sounds,
 * switches stages, forwards each event to whichever screen shows and resyncs the boxes. While the
 * overlay shows, _Process ticks holds, nav repeats and flashes, and redraws only when something
 * marked it dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Pelbenia.Core;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Pazaak;
using Pelbenia.Game;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Pelbenia.Game.Ui.Pazaak;

namespace Pelbenia.Game.Gui.Pazaak;

/// The pazaak game: the wager, the side deck setup, then the table. It is a modal that keeps
/// processing while it shows, either as the Pelbenia overlay or as the original's pazaak screens
/// on the 800x600 composition backdrop "800x600pazaak".
public partial class PazaakScreen : Node, IModalPrompt, IModalPadPrompt
{
    /// The 800x600 composition backdrop: the assembled table.
    public const string Backdrop = "800x600pazaak";

    /// <summary>
    /// Table focus values 0 to 3 are hand card indexes; these two values just past the hand stand
    /// for the End Turn and Stand buttons, so _tableFocus can hold either kind.
    /// </summary>
    private const int EndTurnFocus = 4;
    private const int StandFocus = 5;
    /// <summary>
    /// How long a side's status line flashes after a Flash event, in seconds; UpdateStatus pulses
    /// the colour across this span.
    /// </summary>
    private const float FlashSeconds = 0.8f;
    /// <summary>
    /// Rows passed to GuiControlNode.PlaySound on open and close; GuiRow maps gui_open and
    /// gui_close to these same rows.
    /// </summary>
    private const int GuiOpenRow = 4;
    private const int GuiCloseRow = 5;

    /// <summary>
    /// Both sizes are in composition pixels; Composition and PanelRect scale them by one shared
    /// factor.
    /// </summary>
    public static readonly Vector2 CompositionSize = new Vector2(800, 600);
    public static readonly Vector2 PanelSize = new Vector2(640, 480);

    private CanvasLayer _layer;
    private UiRoot _pelbeniaRoot;
    private Pelbenia.Game.Ui.Pazaak.UiPazaakScreen _pelbeniaView;
    private PromptGlyphs _glyphs;
    /// <summary>
    /// Kept so FreePelbenia can unsubscribe the very delegate that was added to _glyphs.Changed.
    /// </summary>
    private Action _glyphsChanged;
    private bool _pelbeniaShown;
    /// <summary>
    /// Set by events, hovers and focus moves; ProcessPelbenia redraws once per tick while it is
    /// set, and RefreshPelbenia clears it.
    /// </summary>
    private bool _pelbeniaDirty;
    /// <summary>
    /// True while a wager chevron hold came from the mouse, so the tick can end that hold when the
    /// left button goes up.
    /// </summary>
    private bool _wagerMouse;
    private readonly UiNav _nav = new UiNav();
    /// <summary>
    /// The table's pad prompts, reused on each refresh; RefreshTable moves any past the second into
    /// _hints2.
    /// </summary>
    private readonly List<Prompt> _hints = new List<Prompt>(3);
    private readonly List<Prompt> _hints2 = new List<Prompt>(1);
    /// <summary>
    /// The table focus: 0 to 3 for a hand card, or EndTurnFocus or StandFocus for a button.
    /// </summary>
    private int _tableFocus = EndTurnFocus;
    /// <summary>
    /// Set lights per side, indexed by PazaakSide. They are taken from SetsWon when the table first
    /// shows and on each ResultBox event, not on every refresh.
    /// </summary>
    private readonly int[] _marks = new int[2];
    /// <summary>
    /// Seconds left on each side's status flash, counted down in ProcessPelbenia; zero means no
    /// flash is running.
    /// </summary>
    private readonly float[] _flashLeft = new float[2];
    private readonly bool[] _flashStand = new bool[2];
    /// <summary>
    /// What the last table refresh saw. The tick compares the session against these so that changes
    /// arriving without an event still cause a redraw.
    /// </summary>
    private int _seenState = -1;
    private bool _seenCovered;
    private bool _seenPlayerStood;
    private bool _seenOpponentStood;

    private GameWorld _world;
    private GuiResources _gui;
    /// <summary>
    /// True for the game kind that has only the overlay: no panel screens are built, and Open gives
    /// up if the overlay can't be made.
    /// </summary>
    private bool _pelbeniaOnly;
    private Control _root;
    private Control _frame;
    private Control _panel;
    private TextureRect _backdrop;
    private PazaakSetupPanel _setup;
    private PazaakWagerPanel _wager;
    private PazaakSession _session;
    private Func<string, SoundFile> _readSound;
    private SoundMixer _mixer;
    /// <summary>
    /// Sounds read by name and kept for reuse; names match without regard to case.
    /// </summary>
    private readonly Dictionary<string, SoundFile> _sounds = new Dictionary<string, SoundFile>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// False once the session is gone, even if the overlay flag is still set.
    /// </summary>
    public bool PelbeniaShown => _pelbeniaShown && _session != null;

    // -- The Pelbenia screen, presentation only: the three pazaak screens on their own UiRoot
    // in the UI layer. --

    private Pelbenia.Game.Ui.Pazaak.UiPazaakScreen EnsurePelbenia()
    {
        // Builds the overlay once and reuses it afterwards; returns null when Initialize hasn't
        // yet supplied a layer.
        if (_pelbeniaView != null) return _pelbeniaView;
        if (_layer == null) return null;
        _glyphs = new PromptGlyphs(_gui.Data, InputMode.Instance);
        // A change of input mode or glyphs only marks the overlay dirty; the next tick redraws the
        // prompts.
        _glyphsChanged = () => _pelbeniaDirty = true;
        _glyphs.Changed += _glyphsChanged;
        // Starts hidden; OpenPelbenia makes it visible.
        _pelbeniaRoot = new Pelbenia.Game.Ui.Components.UiRoot { Name = "PazaakPelbenia", Visible = false };
        _layer.AddChild(_pelbeniaRoot);
        var view = Pelbenia.Game.Ui.Pazaak.UiPazaakScreen.Create();
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _pelbeniaRoot.AddChild(view);
        // Fit the screen to the window by its setup and its table.
        _pelbeniaRoot.FitTo(20f, view.GetNode<Control>("Setup"),
            view.GetNode<Control>("Table"));
        view.Glyphs = _glyphs;
        // Handlers are hooked here only once, since later opens reuse the same cached view.
        WirePelbenia(view);
        return _pelbeniaView = view;
    }

    private void FreePelbenia()
    {
        // Deregisters from ModalPrompts before the overlay's nodes go.
        ModalPrompts.Closed(this);
        // The root may already have been freed along with its tree; the validity check keeps
        // QueueFree off a freed object.
        if (_pelbeniaRoot != null && GodotObject.IsInstanceValid(_pelbeniaRoot)) _pelbeniaRoot.QueueFree();
        _pelbeniaRoot = null;
        _pelbeniaView = null;
        // Unsubscribes before disposing the glyphs, then drops every reference so EnsurePelbenia
        // builds a fresh overlay next time.
        if (_glyphs != null && _glyphsChanged != null) _glyphs.Changed -= _glyphsChanged;
        _glyphs?.Dispose();
        _glyphs = null;
    }

    private void OpenPelbenia(PazaakSession session)
    {
        // Returns without showing anything when the overlay can't be built.
        var view = EnsurePelbenia();
        if (view == null || _pelbeniaRoot == null) return;
        _pelbeniaShown = true;
        // The boxes go plain while the overlay shows; closing restores them to plain only for the
        // Pelbenia-only game.
        Boxes.Plain = true;
        // Text reads a string reference from the GUI data. K passes the game kind and a reader
        // over the GUI data to PelbeniaStrings.Get.
        string Text(int strRef) => _gui.String(strRef);
        string K(uint strRef) => PelbeniaStrings.Get(session.Game.Kind, strRef, s => _gui.String((int)s));
        view.SetupTitle.Text = Text(32323);
        view.AvailableTitle.Text = Text(32326);
        view.ChosenTitle.Text = Text(32327);
        view.Play.Label = Text(32325);
        view.Clear.Label = K(107639);
        view.SetupQuit.Label = view.WagerQuit.Label = Text(42172); // Exit
        view.TableQuit.Label = K(107640); // Forfeit
        view.ChangeLegend.Text = K(49181);
        // The owned columns lay out the grid and also bound the setup focus, so the focus gets the
        // same list that the view shows.
        var columns = session.OwnedColumns();
        view.ShowColumns(columns, session.Game.Kind == GameKind.TSL);
        session.SetupFocus.UseColumns(columns);
        view.WagerTitle.Text = Text(32320);
        view.WagerConfirm.Label = Text(42393);
        view.EndTurn.Label = Text(32332);
        view.Stand.Label = Text(32333);
        view.HandTitles[0].Text = Text(32328);
        view.HandTitles[1].Text = Text(32329);
        view.FlipLegend.Text = Text(32331);
        // The buttons' prompts: each its own pad button and, where it has one, its key.
        view.Play.SetPrompt(new Prompt(view.Play.Label, PadButton.Start), _glyphs);
        view.SetupQuit.SetPrompt(new Prompt("", PadButton.East, Key: "ESC"), _glyphs);
        view.Clear.SetPrompt(new Prompt("", PadButton.West, Key: "DELETE"), _glyphs);
        view.WagerConfirm.SetPrompt(new Prompt("", PadButton.South, Key: "RETURN"), _glyphs);
        view.WagerQuit.SetPrompt(new Prompt("", PadButton.East, Key: "ESC"), _glyphs);
        view.EndTurn.SetPrompt(new Prompt("", PadButton.West), _glyphs);
        view.Stand.SetPrompt(new Prompt("", PadButton.North), _glyphs);
        view.TableQuit.SetPrompt(new Prompt("", PadButton.East, Key: "ESC"), _glyphs);
        // Credits come from the party leader's gold; with no leader creature they read 0.
        int left = _world.Leader is CreatureObject leader ? _world.GoldOf(leader) : 0;
        view.WagerMaximum.Text = Text(32321) + " "
            + session.MaxWager.ToString(System.Globalization.CultureInfo.InvariantCulture);
        view.WagerCredits.Text = Text(38600) + " "
            + left.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Clears the nav before the overlay takes input.
        _nav.Reset();
        _pelbeniaRoot.Visible = true;
        // Moving the root to the end of its parent's children makes it draw over the rest of the
        // UI layer.
        _pelbeniaRoot.GetParent()?.MoveChild(_pelbeniaRoot, -1);
        ModalPrompts.Opened(this);
        // Shows the current stage's panels and does the first refresh.
        ShowPelbeniaStage(session);
    }

    private void ClosePelbenia()
    {
        // A second call returns at once.
        if (!_pelbeniaShown) return;
        _pelbeniaShown = false;
        // Releases any chevron hold so the wager doesn't keep moving after the overlay hides.
        _session?.ReleaseWager();
        _wagerMouse = false;
        if (_pelbeniaRoot != null) _pelbeniaRoot.Visible = false;
        // Boxes is null when Initialize returned before making it.
        if (Boxes != null) Boxes.Plain = _pelbeniaOnly;
        _nav.Reset();
        ModalPrompts.Closed(this);
    }

    private void ShowPelbeniaStage(PazaakSession session)
    {
        var view = _pelbeniaView;
        if (view == null) return;
        // During the wager stage the setup panel stays visible under the wager panel.
        view.Setup.Visible = session.Stage is PazaakStage.Wager or PazaakStage.SideDeck;
        view.Wager.Visible = session.Stage == PazaakStage.Wager;
        bool table = session.Stage == PazaakStage.Table;
        // This runs only on the first refresh after the table appears. It resets the set lights,
        // flashes and focus and looks up the names, so later refreshes don't undo what events
        // changed.
        if (table && !view.Table.Visible)
        {
            _marks[0] = session.Game.Player.SetsWon;
            _marks[1] = session.Game.Opponent.SetsWon;
            _flashLeft[0] = _flashLeft[1] = 0;
            _tableFocus = EndTurnFocus;
            // A missing or unnamed creature falls back to a GUI string.
            view.Names[0].Text = NameOf(session.PlayerCreature) ?? _gui.String(32339);
            view.Names[1].Text = NameOf(session.Opponent) ?? _gui.String(32340);
        }
        view.Table.Visible = table;
        RefreshPelbenia(session);
    }

    private string NameOf(uint id) =>
        _world.Get(id) is { Name.Length: > 0 } obj ? obj.Name : null;

    private void PelbeniaEvent(PazaakSession session, PazaakEvent e)
    {
        switch (e.Kind)
        {
            case PazaakEventKind.StageChanged:
                // A change to any live stage redraws at once and returns, since ShowPelbeniaStage
                // already refreshes. The change to Ended falls through; Close follows on the Ended
                // event.
                if (session.Stage != PazaakStage.Ended)
                {
                    ShowPelbeniaStage(session);
                    return;
                }
                break;
            case PazaakEventKind.Flash:
                // Any side other than Opponent flashes the player's status line.
                int flashSide = e.Side == PazaakSide.Opponent ? (int)PazaakSide.Opponent : (int)PazaakSide.Player;
                _flashLeft[flashSide] = FlashSeconds;
                // The flash text follows the button: Stand's label for a stand, and End Turn's
                // label otherwise.
                _flashStand[flashSide] = e.Button == PazaakButton.Stand;
                break;
            case PazaakEventKind.ResultBox:
                // Set lights update only on a result box, so they change when the result is shown.
                _marks[(int)PazaakSide.Player] = session.Game.Player.SetsWon;
                _marks[(int)PazaakSide.Opponent] = session.Game.Opponent.SetsWon;
                break;
            case PazaakEventKind.SetStarted:
                _tableFocus = EndTurnFocus;
                break;
        }
        // Every other event, including a StageChanged to Ended, only marks the overlay for the
        // next tick's redraw.
        _pelbeniaDirty = true;
    }

    private void RefreshPelbenia(PazaakSession session)
    {
        // Cleared first, so a refresh ends the dirty cycle even when the view is gone.
        _pelbeniaDirty = false;
        var view = _pelbeniaView;
        if (view == null) return;
        // The Ended stage draws nothing.
        switch (session.Stage)
        {
            case PazaakStage.Wager:
                RefreshSetup(session, view);
                view.WagerValue.Text = session.WagerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                break;
            case PazaakStage.SideDeck:
                RefreshSetup(session, view);
                break;
            case PazaakStage.Table:
                RefreshTable(session, view);
                break;
        }
    }

    /// Pad mode (the input mode is the gamepad): the table shows its hint strip, the hand
    /// carries the pad's focus and the legends hide. The mouse still plays.
    private bool PadMode
    {
        get
        {
            var g = _glyphs;
            // False until the glyphs exist, so a closed overlay counts as mouse mode.
            return g != null && g.Mode == InputModeKind.Pad;
        }
    }

    /// <summary>
    /// The side deck setup in the Pelbenia view: each kind with how many are left, the chosen slots,
    /// the focus and the buttons that need a full or a non-empty deck.
    /// </summary>
    private void RefreshSetup(PazaakSession session, Pelbenia.Game.Ui.Pazaak.UiPazaakScreen view)
    {
        var focus = session.SetupFocus;
        // Walks only the kinds that both the grid and the session have; grid cards past SideKinds
        // are not updated.
        for (int kind = 0; kind < view.Grid.Length && kind < session.SideKinds; kind++)
        {
            var card = view.Grid[kind];
            int left = session.Available[kind];
            card.Show(session.KindCard(kind), kind: true);
            // A negative count marks a kind without a count of its own.
            card.Count = left < 0 ? "" : left.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A kind with none left dims; a negative count never dims.
            card.Dim = left == 0;
            card.Focused = focus.Kind == kind;
        }
        int chosen = 0;
        for (int slot = 0; slot < view.Slots.Length; slot++)
        {
            // Slots past the end of the chosen list show as empty; -1 marks them.
            int kind = slot < session.Chosen.Count ? session.Chosen[slot] : -1;
            view.Slots[slot].Show(kind >= 0 ? session.KindCard(kind) : PazaakCard.Empty, kind: true);
            view.Slots[slot].Focused = focus.Slot == slot;
            if (kind >= 0) chosen++;
        }
        // For example, three chosen kinds with a slot array of length 10 read 3/10; chosen counts
        // only the slots that hold a kind.
        view.ChosenCount.Text = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{chosen}/{view.Slots.Length}");
        // Play needs the session's complete side deck; Clear needs at least one chosen card.
        view.Play.Disabled = !session.SideDeckComplete;
        view.Clear.Disabled = chosen == 0;
    }

    private void RefreshTable(PazaakSession session, Pelbenia.Game.Ui.Pazaak.UiPazaakScreen view)
    {
        var game = session.Game;
        int focus = TableFocus(session);
        // Snapshots what the tick watches, so any change after this refresh marks the overlay
        // dirty.
        _seenState = session.State;
        _seenCovered = session.Covered;
        _seenPlayerStood = game.Player.Stood;
        _seenOpponentStood = game.Opponent.Stood;
        for (int s = 0; s < 2; s++)
        {
            var player = s == (int)PazaakSide.Player ? game.Player : game.Opponent;
            // A greyed board dims only its filled cells; empty cells stay undimmed.
            bool boardGreyed = session.BoardGreyed((PazaakSide)s);
            for (int j = 0; j < 9; j++)
            {
                var card = view.Boards[s][j];
                card.Show(player.Board[j]);
                card.Dim = boardGreyed && !player.Board[j].IsEmpty;
                // Only the player's board accepts drops; WirePelbenia plays a hand card dropped
                // there.
                card.DropTarget = s == (int)PazaakSide.Player;
            }
            for (int i = 0; i < 4; i++)
            {
                var hand = view.Hands[s][i];
                var h = player.Hand[i];
                if (s == (int)PazaakSide.Player)
                {
                    hand.Show(h);
                    // Cards dim while the hand can't be played. Empty cells never dim and can't be
                    // dragged.
                    hand.Dim = !h.IsEmpty && !session.HandPlayable;
                    hand.DragSource = !h.IsEmpty;
                    // Focus comes from TableFocus, so in pad mode it moves off a played card to
                    // the first card left, and it shows only on a filled cell.
                    hand.Focused = focus == i && !h.IsEmpty;
                }
                else // the opponent's hand is face down
                    hand.Face = h.IsEmpty ? UiPazaakCardFace.Empty : UiPazaakCardFace.Back;
            }
            view.Totals[s].Total = player.Total;
            // A side's turn label lights when TurnLabel names it, so at most one side lights.
            view.Turns[s].Lit = session.TurnLabel == (PazaakSide)s;
            view.Lights[s].Lit = _marks[s];
            UpdateStatus(session, view, s);
        }
        // The flip and change buttons beside the player's hand cells show only where the session
        // allows that action for the cell.
        for (int i = 0; i < 4; i++)
        {
            view.Flips[i].Visible = session.CanFlip(i);
            view.Changes[i].Visible = session.CanChangeValue(i);
        }
        // In pad mode the hint strip says what the legends would.
        view.ShowLegends(session.ShowsFlipLegend && !PadMode, session.ShowsChangeLegend && !PadMode);
        // End Turn and Stand grey out together.
        bool canOffer = session.CanEndTurnOrStand;
        view.EndTurn.Disabled = view.Stand.Disabled = !canOffer;
        // Button focus reads the stored _tableFocus as it is, not TableFocus.
        view.EndTurn.Focused = _tableFocus == EndTurnFocus;
        view.Stand.Focused = _tableFocus == StandFocus;
        _hints.Clear();
        // The pad's prompts: play the focused card, flip it, change its value.
        if (PadMode)
        {
            var card = FocusedHandCard(session);
            // Play Card greys when the hand can't be played or no filled card has focus.
            _hints.Add(new Prompt(_gui.String(32330), PadButton.South) // Play Card
                { Disabled = !session.HandPlayable || card == null });
            if (session.ShowsFlipLegend)
                _hints.Add(new Prompt(_gui.String(32331), PadButton.DpadVertical)
                    { Disabled = card is not { IsFlippable: true } });
            if (session.ShowsChangeLegend)
                _hints.Add(new Prompt(view.ChangeLegend.Text, PadButton.RightBumper, Key: "TAB")
                    { Disabled = card is not { IsValueChange: true } });
        }
        _hints2.Clear();
        // More than two prompts go on a second line.
        while (_hints.Count > 2)
        {
            _hints2.Insert(0, _hints[^1]);
            _hints.RemoveAt(_hints.Count - 1);
        }
        view.TableHints.SetPrompts(_hints);
        view.TableHints2.SetPrompts(_hints2);
    }

    private void UpdateStatus(PazaakSession session, Pelbenia.Game.Ui.Pazaak.UiPazaakScreen view, int side)
    {
        var status = view.Statuses[side];
        var player = side == (int)PazaakSide.Player ? session.Game.Player : session.Game.Opponent;
        // While a flash runs, the status shows the pressed button's label in a pulsing colour; the
        // opponent's uses the warning role.
        if (_flashLeft[side] > 0)
        {
            status.Text = _flashStand[side] ? view.Stand.Label : view.EndTurn.Label;
            status.ColorRole = side == (int)PazaakSide.Opponent ? UiColorRole.Warning : UiColorRole.Accent;
            // Pulse stays within 0 to 1. As the time left falls from 0.8 s to 0, the sine's
            // argument falls from 6π to 0, three full cycles, starting and ending at 0.5.
            status.Pulse = (Mathf.Sin(7.5f * MathF.PI * _flashLeft[side]) + 1) / 2;
        }
        else
        {
            // Outside a flash the pulse is set to -1, outside the 0-to-1 flash range.
            status.Pulse = -1;
            status.ColorRole = UiColorRole.Accent;
            // After a flash, a side that stood keeps Stand's label while the state is at most 9;
            // otherwise the line is empty.
            status.Text = player.Stood && session.State <= 9
                ? view.Stand.Label : "";
        }
    }

    /// Where the table's focus is now: in pad mode a hand card that is still there, or else the
    /// first one.
    private int TableFocus(PazaakSession session)
    {
        var hand = session.Game.Player.Hand;
        // Worked case in pad mode: with the focus on End Turn (4) and only hand cell 1 filled,
        // this returns 1. The stored focus is not changed. If every cell is empty, the stored
        // value comes back, which may be 4 or 5.
        if (PadMode && (_tableFocus == EndTurnFocus || _tableFocus == StandFocus
            || hand[_tableFocus].IsEmpty))
            for (int i = 0; i < 4; i++)
                if (!hand[i].IsEmpty) return i;
        return _tableFocus;
    }

    private PazaakCard? FocusedHandCard(PazaakSession session)
    {
        int i = TableFocus(session);
        // Null for a button focus (4 or 5) or for an empty cell.
        return i >= 4 || session.Game.Player.Hand[i].IsEmpty
            ? null : session.Game.Player.Hand[i];
    }

    /// The tick: the wager's hold, the nav's repeat, the status flashes, then redraw what an
    /// event or a state change made dirty.
    private void ProcessPelbenia(double delta)
    {
        // Nothing runs while the overlay is hidden or no session is open.
        if (!PelbeniaShown || _session is not { } session) return;
        if (session.WagerRepeat.Held != 0)
        {
            // A mouse hold ends when the left button is up.
            if (_wagerMouse && !Input.IsMouseButtonPressed(MouseButton.Left))
            {
                // The mouse button is polled here rather than waited on through a release event;
                // keyboard and pad holds keep ticking in the else branch.
                session.ReleaseWager();
                _wagerMouse = false;
            }
            else session.TickWagerHold(delta);
        }
        // A command from the nav's tick goes through PelbeniaNav, just like one fed from a pad
        // event.
        var nav = _nav.Tick(delta);
        if (nav != UiNavCommand.None) PelbeniaNav(session, nav);
        if (session.Stage == PazaakStage.Table)
        {
            var pazaak = session.Game;
            for (int s = 0; s < 2; s++)
                if (_flashLeft[s] > 0)
                {
                    // Clamped at 0, so the next UpdateStatus leaves the flash branch.
                    _flashLeft[s] = MathF.Max(0, _flashLeft[s] - (float)delta);
                    // During a flash only the status line is redrawn each frame, not the whole
                    // table.
                    if (_pelbeniaView is { } view) UpdateStatus(session, view, s);
                }
            // Changes in state, cover and standing that come without an event still trigger a
            // redraw.
            if (session.State != _seenState || session.Covered != _seenCovered
                || pazaak.Player.Stood != _seenPlayerStood
                || pazaak.Opponent.Stood != _seenOpponentStood) _pelbeniaDirty = true;
        }
        // At most one redraw per tick, however many events marked the overlay.
        if (_pelbeniaDirty) RefreshPelbenia(session);
    }

    private void WirePelbenia(Pelbenia.Game.Ui.Pazaak.UiPazaakScreen view)
    {
        // Setup: clicking an owned card adds it, a chosen card goes back; a drag drops an owned
        // card on a slot, moves a chosen one or puts it back on the grid.
        foreach (var card in view.Grid)
        {
            // The second handler argument is not read; either button adds the kind.
            card.Pressed += (c, right) => _session?.ClickAvailable(c.Index);
            // Hovering a kind always moves the focus, but plays the sound only for kinds with
            // cards left.
            card.Hovered += c => SetupHover(c.Index, _session != null && _session.Available[c.Index] != 0);
            card.Dropped += DropOnSetup;
        }
        foreach (var card in view.Slots)
        {
            card.Pressed += (c, right) => _session?.ClickChosen(c.Index);
            // Slot hovers pass 100 plus the slot index, which keeps them apart from kind indexes;
            // slot 2 passes 102. Every slot hover plays the sound.
            card.Hovered += c => SetupHover(100 + c.Index, true);
            card.Dropped += DropOnSetup;
        }
        // Every handler goes through _session?, so a press after Close does nothing.
        view.Play.Pressed += _ => _session?.PlaySideDeck();
        view.SetupQuit.Pressed += _ => _session?.Escape();
        // The chevrons start a hold rather than a single step; ProcessPelbenia ticks the hold and
        // ends mouse holds.
        view.Less.Pressed += _ => HoldWager(-1);
        view.More.Pressed += _ => HoldWager(1);
        view.WagerConfirm.Pressed += _ => _session?.ConfirmWager();
        view.WagerQuit.Pressed += _ => _session?.Escape();
        // The table: hand cards play on a click and flip on the secondary press.
        foreach (var card in view.Hands[(int)PazaakSide.Player])
        {
            card.Clicked += c => _session?.ClickHandCard(c.Index);
            card.SecondaryPressed += c => _session?.FlipHandCard(c.Index);
            // Only filled cells take focus or play a sound on hover.
            card.Hovered += c => TableHover(c.Index, _session != null && !_session.Game.Player.Hand[c.Index].IsEmpty);
        }
        // A hand card dragged onto your own board plays.
        foreach (var slot in view.Boards[(int)PazaakSide.Player])
            slot.Dropped += (source, _) =>
            {
                // Plays only when the dragged card shares a parent with the player's first hand
                // card, so a grid or slot card dropped on the board does nothing.
                if (source.GetParent() == _pelbeniaView?.Hands[(int)PazaakSide.Player][0].GetParent())
                    _session?.PlayHandCard(source.Index);
            };
        // The flip and change-value buttons beside the hand.
        foreach (var flip in view.Flips)
        {
            flip.Pressed += f => _session?.FlipHandCard(f.Index);
            // Row 1, the row that GuiRow gives gui_scroll, is the hover sound throughout this
            // screen.
            flip.Hovered += _ => GuiControlNode.PlaySound(1);
        }
        foreach (var change in view.Changes)
        {
            change.Pressed += f => _session?.ChangeHandCardValue(f.Index);
            change.Hovered += _ => GuiControlNode.PlaySound(1);
        }
        view.Clear.Pressed += _ => _session?.ClearSideDeck();
        view.EndTurn.Pressed += _ => _session?.EndTurn();
        view.Stand.Pressed += _ => _session?.Stand();
        view.TableQuit.Pressed += _ => _session?.Forfeit();
        // Hovering an enabled button plays the hover sound.
        foreach (var button in new[] { view.Play, view.Clear, view.SetupQuit, view.WagerConfirm,
                     view.WagerQuit, view.EndTurn, view.Stand, view.TableQuit })
        {
            // These buttons stay out of the pad focus; the pad reaches their actions through nav
            // commands instead.
            button.FocusInPad = false;
            button.Hovered += b =>
            {
                // Greyed buttons hover silently.
                if (!b.Disabled) GuiControlNode.PlaySound(1);
            };
        }
        view.Less.Hovered += _ => GuiControlNode.PlaySound(1);
        view.More.Hovered += _ => GuiControlNode.PlaySound(1);
    }

    /// The holdable wager chevrons: a mouse hold is kept until the left button goes up.
    private void HoldWager(int direction)
    {
        // _wagerMouse is set only when the session accepted the hold, so a refused hold leaves no
        // mouse hold to end.
        if (_session?.HoldWager(direction) == true) _wagerMouse = true;
    }

    private void SetupHover(int focus, bool enabled)
    {
        // Ignored outside the side deck stage and while a box covers the session.
        if (_session is not { Stage: PazaakStage.SideDeck } session || session.Covered) return;
        if (enabled) GuiControlNode.PlaySound(1);
        // Redraws only when Set reports that the focus changed.
        if (session.SetupFocus.Set(focus)) _pelbeniaDirty = true;
    }

    private void TableHover(int slot, bool filled)
    {
        // Empty cells and other stages ignore hover entirely.
        if (_session is not { Stage: PazaakStage.Table } || !filled) return;
        GuiControlNode.PlaySound(1);
        // Hover moves the same stored focus that the pad and keys use, so Accept then acts on the
        // hovered card.
        if (_tableFocus != slot)
        {
            _tableFocus = slot;
            _pelbeniaDirty = true;
        }
    }

    /// An owned card dropped on a side-deck slot, a chosen card moved to another slot, or a
    /// chosen card dropped back on the grid.
    private void DropOnSetup(UiPazaakCard source, UiPazaakCard target)
    {
        if (_session is not { } session || _pelbeniaView is not { } view) return;
        // Where each card lives decides the move; a drop from grid to grid matches no case and
        // does nothing.
        bool fromGrid = Array.IndexOf(view.Grid, source) >= 0;
        bool toGrid = Array.IndexOf(view.Grid, target) >= 0;
        bool fromSlot = Array.IndexOf(view.Slots, source) >= 0;
        bool toSlot = Array.IndexOf(view.Slots, target) >= 0;
        if (fromGrid && toSlot) session.DropAvailableOnSlot(source.Index, target.Index);
        else if (fromSlot && toSlot) session.DropChosenOnSlot(source.Index, target.Index);
        else if (fromSlot && toGrid) session.DropChosenOnGrid(source.Index);
    }

    /// <summary>
    /// Counts as open only while the overlay shows, not while the panel screens are up.
    /// </summary>
    bool IModalPrompt.PromptOpen => PelbeniaShown;

    void IModalPrompt.PromptCancel()
    {
        // Cancel is ignored while a box covers the session.
        if (_session is { Covered: false } session) session.Escape();
    }

    void IModalPrompt.PromptAccept()
    {
        if (_session is not { Covered: false } session) return;
        switch (session.Stage)
        {
            case PazaakStage.Wager:
                session.ConfirmWager();
                break;
            case PazaakStage.SideDeck:
                ClickFocused(session);
                break;
            case PazaakStage.Table:
                // Accept acts on the stored focus: End Turn, Stand, or else the hand card at that
                // index.
                if (_tableFocus == EndTurnFocus) session.EndTurn();
                else if (_tableFocus == StandFocus) session.Stand();
                else session.ClickHandCard(_tableFocus);
                break;
        }
    }

    /// ModalPrompts.PromptPad: the pad walks the pazaak screens through the nav.
    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        // Returns false while the overlay is down so the pad event goes elsewhere; once the
        // overlay is up it claims every pad event, mapped or not.
        if (!PelbeniaShown || _session is not { } session) return false;
        var command = _nav.Feed(e);
        if (command != UiNavCommand.None) PelbeniaNav(session, command);
        return true;
    }

    /// The overlay's keyboard: the arrows walk the visible buttons, Tab switches, Delete is the
    /// secondary button.
    private bool PelbeniaKey(PazaakSession session, InputEventKey key)
    {
        // Only these keys map to commands; any other key gives None and returns false.
        var command = key.Keycode switch
        {
            Key.Tab => UiNavCommand.NextMember,
            Key.Delete => UiNavCommand.Secondary,
            Key.Left => UiNavCommand.Left,
            Key.Up => UiNavCommand.Up,
            Key.Right => UiNavCommand.Right,
            Key.Down => UiNavCommand.Down,
            _ => UiNavCommand.None,
        };
        // Under a cover, a mapped key is still reported as handled but does nothing.
        if (command == UiNavCommand.None || session.Covered) return command != UiNavCommand.None;
        PelbeniaNav(session, command, keyboard: true);
        return true;
    }

    /// One nav command per stage: setup walks the focus order, wager the chevrons and keep,
    /// table the hand.
    /// keyboard marks arrow-key routing, where the table's left and right also reach End Turn
    /// and Stand.
    private void PelbeniaNav(PazaakSession session, UiNavCommand command, bool keyboard = false)
    {
        // A covered session or a missing view ignores every command, Back included.
        if (session.Covered || _pelbeniaView is not { } view) return;
        if (command == UiNavCommand.Back)
        {
            session.Escape();
            return;
        }
        switch (session.Stage)
        {
            case PazaakStage.Wager:
                switch (command)
                {
                    case UiNavCommand.Down or UiNavCommand.Left:
                        // The chevron flashes only when the wager actually moved.
                        if (session.WagerLess()) view.Less.Flash();
                        break;
                    case UiNavCommand.Up or UiNavCommand.Right:
                        if (session.WagerMore()) view.More.Flash();
                        break;
                    case UiNavCommand.Accept:
                        session.ConfirmWager();
                        break;
                }
                break;
            case PazaakStage.SideDeck:
                SetupNav(session, command);
                break;
            case PazaakStage.Table:
                TableNav(session, command, keyboard);
                break;
        }
    }

    private void SetupNav(PazaakSession session, UiNavCommand command)
    {
        var focus = session.SetupFocus;
        // The focus before the move, used to tell whether anything changed.
        int before = focus.Focus;
        switch (command)
        {
            case UiNavCommand.Left or UiNavCommand.Right:
                // In a slot, left and right step one slot; on the grid they change the card's
                // sign.
                if (focus.Slot != null) focus.MoveSlot(command == UiNavCommand.Left ? -1 : 1);
                else focus.MoveSign(command == UiNavCommand.Left ? -1 : 1);
                break;
            case UiNavCommand.Up or UiNavCommand.Down:
                // Up and down step two slots in the chosen area, or change the value on the grid.
                if (focus.Slot != null) focus.MoveSlot(command == UiNavCommand.Up ? -2 : 2);
                else focus.MoveValue(command == UiNavCommand.Up ? -1 : 1);
                break;
            case UiNavCommand.PrevMember or UiNavCommand.NextMember:
                focus.Switch();
                break;
            // Accept, Start and Secondary return early, so no focus-move sound plays for them.
            case UiNavCommand.Accept:
                ClickFocused(session);
                return;
            // The setup's buttons: play the side deck, clear it.
            case UiNavCommand.Start:
                // Reads the disabled flag from the last refresh, so the pad follows the same
                // full-deck rule as the mouse.
                if (!_pelbeniaView!.Play.Disabled) session.PlaySideDeck();
                return;
            case UiNavCommand.Secondary:
                if (!_pelbeniaView!.Clear.Disabled) session.ClearSideDeck();
                return;
        }
        // A move that hit an edge and left the focus unchanged plays nothing and redraws nothing.
        if (focus.Focus != before)
        {
            GuiControlNode.PlaySound(1);
            _pelbeniaDirty = true;
        }
    }

    private void ClickFocused(PazaakSession session)
    {
        var focus = session.SetupFocus;
        // A focused kind with none left is skipped; kinds with a negative count still click.
        if (focus.Kind is { } kind)
        {
            if (session.Available[kind] != 0) session.ClickAvailable(kind);
        }
        else if (focus.Slot is { } slot) session.ClickChosen(slot);
    }

    private void TableNav(PazaakSession session, UiNavCommand command, bool keyboard)
    {
        var hand = session.Game.Player.Hand;
        switch (command)
        {
            case UiNavCommand.Left or UiNavCommand.Right:
                int step = command == UiNavCommand.Left ? -1 : 1;
                // With the keyboard the ring has six stops: hand cells 0 to 3, then End Turn and
                // Stand. The pad ring has only the four cells.
                int count = keyboard ? 6 : 4;
                // The pad starts from TableFocus, so a stale button or an empty focus counts from
                // the first filled card.
                int from = keyboard ? _tableFocus : TableFocus(session);
                // Starting outside the ring, going right enters at index 0 and going left enters
                // at index count - 1.
                int start = from >= count ? (step > 0 ? -1 : count) : from;
                for (int k = 1; k <= count; k++)
                {
                    // The double modulo keeps negatives in range: from 1 going left, k=2 gives
                    // ((1-2)%4+4)%4 = 3. Empty cells are skipped and buttons always stop the walk.
                    // If no other stop exists, the loop comes back to from and nothing changes.
                    int index = ((start + step * k) % count + count) % count;
                    if (index >= 4 || !hand[index].IsEmpty)
                    {
                        if (index != from)
                        {
                            _tableFocus = index;
                            GuiControlNode.PlaySound(1);
                            _pelbeniaDirty = true;
                        }
                        break;
                    }
                }
                break;
            // Up and down flip the focused card to its other face; the member switch changes a
            // wild card's value.
            case UiNavCommand.Up or UiNavCommand.Down:
                // Down flips only a card not yet flipped and Up only a flipped one, so each
                // direction picks a fixed face rather than toggling.
                if (FocusedHandCard(session) is { IsFlippable: true } flipped
                    && (command == UiNavCommand.Down) != flipped.Flipped)
                    session.FlipHandCard(TableFocus(session));
                break;
            case UiNavCommand.PrevMember or UiNavCommand.NextMember:
                if (FocusedHandCard(session) is { IsValueChange: true })
                    session.ChangeHandCardValue(TableFocus(session));
                break;
            case UiNavCommand.Accept:
                // Accept with no filled focused card does nothing.
                if (FocusedHandCard(session) != null) session.ClickHandCard(TableFocus(session));
                break;
            case UiNavCommand.Secondary:
                // Secondary ends the turn and Tertiary stands, whatever the focus is.
                session.EndTurn();
                break;
            case UiNavCommand.Tertiary:
                session.Stand();
                break;
        }
    }

    /// The harness line for what the overlay shows.
    internal string DescribePelbenia()
    {
        // With no session the line is just shown=0; with a session open but no overlay, it reports
        // that the panel screens are up.
        if (_session is not { } session) return "pazaak: shown=0";
        if (!PelbeniaShown || _pelbeniaView is not { } view)
            return "pazaak: shown=0 (the original's pazaak screens are up)";
        var s = new System.Text.StringBuilder();
        // The invariant culture keeps the numbers in the line the same on every locale.
        s.Append(System.Globalization.CultureInfo.InvariantCulture,
            $"pazaak: shown=1 stage={session.Stage} input={_glyphs?.Mode} "
            + $"covered={(session.Covered ? 1 : 0)}");
        switch (session.Stage)
        {
            case PazaakStage.Wager:
                s.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $" wager={view.WagerValue.Text} \"{view.WagerMaximum.Text}\" "
                    + $"\"{view.WagerCredits.Text}\" held={session.WagerRepeat.Held}");
                break;
            case PazaakStage.SideDeck:
                s.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $" focus={session.SetupFocus.Focus} chosen=\"{view.ChosenCount.Text}\" "
                    + $"play={(view.Play.Disabled ? "greyed" : "on")} grid=");
                // A grid card's count follows an x when the card has one, so a kind with two left
                // ends in x2.
                foreach (var card in view.Grid) s.Append(CardText(card)).Append(card.Count.Length > 0
                    ? "x" + card.Count : "").Append(' ');
                s.Append("slots=");
                foreach (var card in view.Slots) s.Append(CardText(card)).Append(' ');
                s.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"clear={(view.Clear.Disabled ? "greyed" : "on")} "
                    + $"help=\"{view.Help.Text}\" hints=\"{PromptsText(_hints)}\"");
                break;
            case PazaakStage.Table:
                s.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $" state={session.State} focus={_tableFocus}");
                for (int m = 0; m < 2; m++)
                {
                    s.Append(m == (int)PazaakSide.Player ? " player=\"" : " opponent=\"")
                     .Append(view.Names[m].Text).Append('"');
                    s.Append(System.Globalization.CultureInfo.InvariantCulture,
                        $" total={view.Totals[m].Total} lights={view.Lights[m].Lit} "
                        + $"turn={(view.Turns[m].Lit ? 1 : 0)} status=\"{view.Statuses[m].Text}\" board=");
                    // Board lists skip empty cells; hand lists include every cell, with face-down
                    // cards as #.
                    foreach (var card in view.Boards[m])
                        if (card.Face != UiPazaakCardFace.Empty)
                            s.Append(CardText(card)).Append(',');
                    s.Append(" hand=");
                    foreach (var card in view.Hands[m]) s.Append(CardText(card)).Append(',');
                }
                // Flip and change visibility print as one digit per button, 1 for shown and 0 for
                // hidden.
                s.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $" flips={string.Join("", view.Flips.Select(f => f.Visible ? "1" : "0"))} "
                    + $"changes={string.Join("", view.Changes.Select(f => f.Visible ? "1" : "0"))} "
                    + $"legends={(view.FlipLegend.Visible ? "flip" : "")}{(view.ChangeLegend.Visible ? "+change" : "")} "
                    + $"forfeit=\"{view.TableQuit.Label}\" "
                    + $"endturn={(view.EndTurn.Disabled ? "greyed" : "on")} "
                    + $"stand={(view.Stand.Disabled ? "greyed" : "on")} "
                    + $"hints=\"{PromptsText(_hints)}{(_hints2.Count > 0 ? ", " + PromptsText(_hints2) : "")}\"");
                break;
        }
        return s.ToString();
    }

    /// A card for the harness line: "-" empty, "#" face down, else its value and marks.
    private static string CardText(UiPazaakCard card) => card.Face switch
    {
        UiPazaakCardFace.Empty => "-",
        UiPazaakCardFace.Back => "#",
        _ => card.Value + (card.Dim ? "(dim)" : "") + (card.Focused ? "(focus)" : ""),
    };

    /// <summary>
    /// Each label is followed by (greyed) when it is disabled, and the labels are joined with
    /// commas.
    /// </summary>
    private static string PromptsText(List<Prompt> prompts) =>
        string.Join(", ", prompts.Select(p => p.Label + (p.Disabled ? "(greyed)" : "")));

    /// The harness's pazaak hover: where a Pelbenia card or button is now (null when only
    /// the original's pazaak screens are up). Targets: grid:N, slot:N, hand:N, board:N,
    /// flip:N, change:N, forfeit, quit, play, clear, wager, endturn, stand, less, more.
    internal Vector2? PelbeniaPoint(string target)
    {
        if (!PelbeniaShown || _pelbeniaView is not { } view || _session is not { } session) return null;
        // Parsing ignores case. An index that is missing or not a number becomes -1 and fails
        // every indexed case.
        var parts = target.ToLowerInvariant().Split(':');
        int index = parts.Length == 2 && int.TryParse(parts[1], out var n) ? n : -1;
        Control control = parts[0] switch
        {
            "grid" when index >= 0 && index < session.SideKinds => view.Grid[index],
            "slot" when index >= 0 && index < view.Slots.Length => view.Slots[index],
            "hand" when index >= 0 && index < 4 => view.Hands[(int)PazaakSide.Player][index],
            "board" when index >= 0 && index < 9
                => view.Boards[(int)PazaakSide.Player][index],
            "flip" when index >= 0 && index < 4 => view.Flips[index],
            "change" when index >= 0 && index < 4 => view.Changes[index],
            "clear" => view.Clear,
            "forfeit" => view.TableQuit,
            "play" => view.Play,
            "quit" => session.Stage switch
            {
                PazaakStage.Wager => view.WagerQuit,
                PazaakStage.Table => view.TableQuit,
                _ => view.SetupQuit,
            },
            "less" => view.Less,
            "more" => view.More,
            "wager" => view.WagerConfirm,
            "endturn" => view.EndTurn,
            "stand" => view.Stand,
            _ => null,
        };
        // Returns the control's centre in canvas coordinates, or null for an unknown target, an
        // out-of-range index, or a control hidden in the tree.
        return control is { } c && c.IsVisibleInTree() ? c.GetGlobalTransformWithCanvas() * (c.Size / 2) : null;
    }

    /// <summary>
    /// Open while a session is set, whichever screen shows it.
    /// </summary>
    public bool IsOpen => _session != null;

    public PazaakSession Session => _session;

    public Control Root => _root;

    public Control Panel => _panel;

    public GuiResources Gui => _gui;

    /// <summary>
    /// Null until Initialize receives a confirm dialog.
    /// </summary>
    public PazaakBoxes Boxes { get; private set; }

    public PazaakSetupPanel Setup => _setup;

    public PazaakWagerPanel Wager => _wager;

    /// <summary>
    /// Initialize fills this with a PazaakTablePanel when the table view loads; otherwise it stays
    /// null unless set from outside.
    /// </summary>
    public IPazaakPanel Table { get; set; }

    public event Action<PazaakSession, PazaakEvent> SessionEvent;

    /// <summary>
    /// Set only when Initialize completes either build.
    /// </summary>
    internal bool AnswersRequests { get; private set; }

    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui, ConfirmDialog confirm,
        Func<string, SoundFile> readSound, SoundMixer mixer)
    {
        _world = world;
        _gui = gui;
        _layer = ui;
        _readSound = readSound;
        _mixer = mixer;
        // Always processes, even while the tree is paused, so the modal keeps ticking.
        ProcessMode = ProcessModeEnum.Always;
        // Without a confirm dialog nothing is built and AnswersRequests stays false.
        if (confirm == null) return;
        // The second game has only the Pelbenia screen.
        if (world.Data.Install.Game == GameKind.TSL)
        {
            // The overlay-only game: the boxes stay plain, and no root, backdrop or panels are
            // made. Open and Layout both allow for that.
            Boxes = new PazaakBoxes(confirm, gui) { Plain = true };
            _pelbeniaOnly = true;
            AnswersRequests = true;
            return;
        }
        var setupView = GuiView.Create(gui, "pazaaksetup");
        var wagerView = GuiView.Create(gui, "pazaakwager");
        var tableView = GuiView.Create(gui, "pazaakgame");
        // The table view may be missing, but setup and wager may not.
        if (setupView == null || wagerView == null) return;
        // The root stops the mouse from reaching what lies beneath, and the black fill covers the
        // letterbox around the composition.
        _root = new Control { Name = "Pazaak", Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var black = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(black);
        _frame = new Control { Name = "Composition", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.AddChild(_frame);
        _backdrop = new TextureRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        _backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _frame.AddChild(_backdrop);
        _panel = new Control { Name = "Panel", MouseFilter = Control.MouseFilterEnum.Ignore };
        _frame.AddChild(_panel);
        // Added in the order setup, table, wager, so the wager view draws last, on top.
        foreach (var guiView in new[] { setupView, tableView, wagerView })
            if (guiView != null)
            {
                guiView.TextScaleBase = 1f;
                _panel.AddChild(guiView);
            }
        ui.AddChild(_root);
        // Lays everything out again on each resize of the root.
        _root.Resized += Layout;
        Layout();
        _setup = new PazaakSetupPanel(setupView);
        _wager = new PazaakWagerPanel();
        _wager.Initialize(world, gui, wagerView);
        AddChild(_wager);
        // The boxes frame themselves on the panel rectangle while the root exists.
        Boxes = new PazaakBoxes(confirm, gui)
        {
            Frame = () => _root is { } root ? PanelRect(root.Size) : null,
        };
        if (tableView != null)
        {
            var table = new PazaakTablePanel();
            table.Initialize(this, world, tableView);
            AddChild(table);
            Table = table;
        }
        AnswersRequests = true;
    }

    /// The 800x600 composition fitted into the window: its top-left corner and its scale.
    public static (Vector2, float) Composition(Vector2 window)
    {
        // Worked example for a 1920x1080 window: scale = min(2.4, 1.8) = 1.8, so the composition
        // is 1440x1080 and its corner, floored to whole pixels, is (240, 0).
        float scale = Mathf.Min(window.X / CompositionSize.X, window.Y / CompositionSize.Y);
        return (((window - CompositionSize * scale) / 2).Floor(), scale);
    }

    /// The 640x480 panel centred in the composition, in window coordinates.
    public static Rect2 PanelRect(Vector2 window)
    {
        var (offset, scale) = Composition(window);
        // For 1920x1080 this gives position (240 + 144, 0 + 108) = (384, 108) and size 1152x864.
        return new Rect2(offset + (CompositionSize - PanelSize) / 2 * scale, PanelSize * scale);
    }

    private void Layout()
    {
        if (_root == null || _frame == null || _panel == null) return;
        var (offset, scale) = Composition(_root.Size);
        _frame.Position = offset;
        _frame.Size = CompositionSize * scale;
        var panel = PanelRect(_root.Size);
        // The panel is a child of the frame, so its window position is made relative to the
        // frame's corner.
        _panel.Position = panel.Position - offset;
        _panel.Size = panel.Size;
    }

    public override void _ExitTree()
    {
        // Drops the session without Close, so no close sound or log line follows.
        if (_session != null) _session.Event -= OnSessionEvent;
        _session = null;
        Boxes?.Close();
        OpenPrompts.Closed(this);
        _root?.QueueFree();
        FreePelbenia();
    }

    public override void _Process(double delta)
    {
        // Only the overlay needs this per-frame tick; the wager and table panels are child nodes
        // of their own.
        ProcessPelbenia(delta);
    }

    public void Open(PazaakSession session)
    {
        // Without built panels, only the overlay-only game may open.
        if (!_pelbeniaOnly && (_root == null || _setup == null || _wager == null)) return;
        // Opening over an existing session closes it first, so only one session is subscribed at a
        // time.
        if (_session != null) Close();
        _session = session;
        session.Event += OnSessionEvent;
        GuiControlNode.PlaySound(GuiOpenRow);
        // The overlay is used for the overlay-only game, or when PelbeniaUi picks it for pazaak.
        // Otherwise, or if the overlay can't be built, the panel screens show.
        if ((_pelbeniaOnly || PelbeniaUi.Uses(Pelbenia.Core.Ui.UiScreen.Pazaak)) && EnsurePelbenia() != null)
            OpenPelbenia(session);
        else
        {
            // The Pelbenia-only game has no original screens to fall back on, so the open is
            // abandoned.
            if (_pelbeniaOnly)
            {
                session.Event -= OnSessionEvent;
                _session = null;
                return;
            }
            // The backdrop texture is loaded on the first open and kept for later ones.
            _backdrop.Texture ??= _gui.Texture(Backdrop);
            _root.Visible = true;
            _root.GetParent()?.MoveChild(_root, -1);
            ShowStage(session);
        }
        ConsoleLog.Print("pazaak: opened (" + PazaakConsole.Describe(session) + ")");
        // Registers a dismiss action with OpenPrompts. It returns null on success or a reason on
        // refusal, and AnswerPrompt is tried only after Escape succeeds.
        OpenPrompts.Opened(this, "pazaak", $"{session.Stage} deck {session.Deck} wager {session.MaxWager}",
            "dismiss pazaak (quit or forfeit)", _ =>
            {
                if (_session is not { } open) return "not open";
                if (!open.Escape() || !open.AnswerPrompt(true)) return "refused (a tutorial box is up)";
                return null;
            });
        // Brings the boxes in line with whatever the session already has up.
        Boxes.Sync(session);
    }

    public void Close()
    {
        if (_session is not { } session) return;
        session.Event -= OnSessionEvent;
        // ClosePelbenia runs before the session is cleared, because it releases that session's
        // wager hold.
        ClosePelbenia();
        _session = null;
        Boxes?.Close();
        _wager?.Hide();
        _setup?.Hide();
        Table?.Hide();
        if (_root != null) _root.Visible = false;
        OpenPrompts.Closed(this);
        // Any result other than 1 logs as a loss.
        ConsoleLog.Print("pazaak: closed (" + (session.Result == 1 ? "win" : "loss") + ")");
    }

    private void ShowStage(PazaakSession session)
    {
        // The overlay handles its own stages.
        if (_pelbeniaShown)
        {
            ShowPelbeniaStage(session);
            return;
        }
        switch (session.Stage)
        {
            case PazaakStage.Wager:
                // The wager panel shows over the setup panel.
                _setup.Show(session);
                _wager.Show(session);
                break;
            case PazaakStage.SideDeck:
                _wager.Hide();
                if (!_setup.View.Visible) _setup.Show(session);
                break;
            case PazaakStage.Table:
                _wager.Hide();
                _setup.Hide();
                if (Table is { } table) table.Show(session);
                else ConsoleLog.Print("pazaak: the table screen isn't built yet (console: pazaak play N | end | stand | ok)");
                break;
        }
    }

    /// <summary>
    /// Picks the panel that receives keys; Ended has none.
    /// </summary>
    private IPazaakPanel TopPanel(PazaakSession session) => session.Stage switch
    {
        PazaakStage.Wager => _wager,
        PazaakStage.SideDeck => _setup,
        PazaakStage.Table => Table,
        _ => null,
    };

    private void OnSessionEvent(PazaakEvent e)
    {
        // Events that arrive after Close find no session and are dropped.
        if (_session is not { } session) return;
        switch (e.Kind)
        {
            case PazaakEventKind.GuiSound:
                if (GuiRow(e.Sound) is { } row) GuiControlNode.PlaySound(row);
                break;
            case PazaakEventKind.Sound:
                PlaySound(e.Sound);
                break;
            case PazaakEventKind.StageChanged:
                // Stage changes update the screens; the change to Ended waits for the Ended event.
                if (session.Stage != PazaakStage.Ended) ShowStage(session);
                break;
            case PazaakEventKind.AwaitingPlayer:
                ConsoleLog.Print($"pazaak: awaiting player (totals {session.Game.Player.Total} | {session.Game.Opponent.Total})");
                break;
            case PazaakEventKind.ResultBox:
                ConsoleLog.Print($"pazaak: set result {e.StrRef} (sets {session.Game.Player.SetsWon} | {session.Game.Opponent.SetsWon})");
                break;
            case PazaakEventKind.Ended:
                // Listeners hear Ended before Close clears the session. The return keeps the event
                // from the screens and from a second SessionEvent call.
                SessionEvent?.Invoke(session, e);
                Close();
                GuiControlNode.PlaySound(GuiCloseRow);
                return;
        }
        // The overlay and each panel take the event only while they show; the table panel is
        // skipped while the overlay is up.
        if (_pelbeniaShown) PelbeniaEvent(session, e);
        if (_wager?.View.Visible == true) _wager.OnEvent(session, e);
        if (_setup?.View.Visible == true) _setup.OnEvent(session, e);
        if (session.Stage == PazaakStage.Table && !_pelbeniaShown) Table?.OnEvent(session, e);
        // Only box-related events resync the boxes.
        if (e.Kind is PazaakEventKind.ResultBox or PazaakEventKind.TutorialBox or PazaakEventKind.ResultBoxClosed
            or PazaakEventKind.TutorialClosed or PazaakEventKind.Prompt or PazaakEventKind.PromptClosed)
            Boxes?.Sync(session);
        SessionEvent?.Invoke(session, e);
    }

    /// The gui sound rows by their sound name.
    private static int? GuiRow(string sound) => sound switch
    {
        "gui_click" => 0,
        "gui_scroll" => 1,
        "gui_open" => GuiOpenRow,
        "gui_close" => GuiCloseRow,
        _ => null,
    };

    private void PlaySound(string name)
    {
        if (string.IsNullOrEmpty(name) || _readSound == null) return;
        // Reads each name once; the cached result is reused on every later play.
        if (!_sounds.TryGetValue(name, out var sound)) _sounds[name] = sound = _readSound(name);
        Samples.Play2D(this, sound, _mixer, SoundGroup.Gui, 127, name);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // With no session open, input passes through untouched.
        if (_session is not { } session) return;
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            // The console's keys pass.
            if (key.Keycode is Key.Quoteleft or Key.Asciitilde) return;
            // The console keys return above, before the event is marked handled, so the console
            // still receives them.
            if (_pelbeniaShown)
            {
                // Keys reach the overlay only when it is the top modal prompt.
                if (ModalPrompts.Top == this) PelbeniaKey(session, key);
            }
            else if (!session.Covered && ModalPrompts.Top == null)
            {
                // The top panel gets the key first. Escape falls back to session.Escape when the
                // panel doesn't take it or no panel applies.
                if (TopPanel(session)?.KeyPressed(session, key) != true && key.Keycode == Key.Escape)
                    session.Escape();
            }
        }
        // Every key event, pressed or released, is consumed while a session is open, so nothing
        // beneath receives keys; only the console keys escape this.
        if (@event is InputEventKey) GetViewport().SetInputAsHandled();
    }
}
