using System;
using System.Globalization;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Pazaak;
using Godot;

namespace Pelbenia.Game.Gui.Pazaak;

public partial class PazaakWagerPanel : Node, IPazaakPanel
{
    private GameWorld _world;
    private GuiResources _gui;

    /// <summary>The live GUI la_pazaakwager, located by the view itself.</summary>
    public GuiView View { get; private set; }
    private GuiControlNode _value;
    private GuiControlNode _maximum;
    private GuiControlNode _less;
    private GuiControlNode _more;
    private PazaakSession _session;

    // The arrow button whose hold is repeating. Cleared on its release; on [Escape]
    // by the session, whose wager hold resets too, so controller and panel agree.
    private GuiControlNode _repeating;

    // The held arrow re-fires its session action while able: the engine's whole
    // button repeat; the tick runs only while a hold does.

    public void Initialize(GameWorld world, GuiResources gui, GuiView view)
    {
        _world = world;
        _gui = gui;
        View = view;
        Name = "PazaakWager";
        // Always, so the hold keeps ticking and keys keep answering while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        view.Visible = false;

        // Over the list, outside la_pazaakwager: taps stop at the plate (KOTOR Tool:
        // mouse input at 0x504A84).
        view.MouseFilter = Control.MouseFilterEnum.Stop;

        _value = view.Find("LBL_WAGERVAL");
        _maximum = view.Find("LBL_MAXIMUM");
        _less = view.Find("BTN_LESS");
        _more = view.Find("BTN_MORE");

        // Silent: PazaakSfx plays the event's click (KOTOR Tool: PLAY_SOUND, Wager
        // up/down — once). Matches the hold, which only steps the wager itself.
        foreach (var arrow in new[] { _less, _more })
        {
            if (arrow != null)
            {
                arrow.ClickSilent = true;
                arrow.Pressed += StartRepeat;
                arrow.Released += StopRepeat;
            }
        }

        var wager = view.Find("BTN_WAGER");
        if (wager != null)
        {
            wager.ClickSilent = true;
            wager.Clicked += _ => _session?.ConfirmWager();
        }

        var quit = view.Find("BTN_QUIT");
        if (quit != null)
        {
            quit.ClickSilent = true;
            quit.Clicked += _ => _session?.Escape();
        }

        // Off until a hold begins; StartRepeat turns the tick on and StopRepeat turns it off.
        SetProcess(false);
    }

    public void Show(PazaakSession session)
    {
        _session = session;

        // The wager ceiling and the player's gold, then the value.
        int gold = _world.Leader is { } leader ? _world.GoldOf(leader) : 0;
        if (_maximum != null)
        {
            // Invariant culture keeps the numbers free of locale digit grouping.
            _maximum.Text = string.Create(CultureInfo.InvariantCulture,
                $"{_gui.String(32321)} {session.MaxWager}\n"
              + $"{_gui.String(38600)} {gold}");
        }

        Refresh(session);
        View.Visible = true;
    }

    public void Hide()
    {
        // The null argument ends whatever hold runs, so the session's wager hold is released
        // before the session is dropped.
        StopRepeat(null);
        // Cancelling the arrows' presses stops a held button from sending its Released or a fresh
        // Pressed to a hidden panel.
        _less?.CancelPress();
        _more?.CancelPress();
        View.Visible = false;
        // After this, button clicks reach no session, because every handler reads _session with ?.
        _session = null;
    }

    // The wager panel reacts only to its own changes.
    public void OnEvent(PazaakSession session, PazaakEvent e) => Refresh(session);

    private void Refresh(PazaakSession session)
    {
        if (_value != null)
        {
            _value.Text = session.WagerValue.ToString(CultureInfo.InvariantCulture);
        }
    }

    public bool KeyPressed(PazaakSession session, InputEventKey key)
    {
        switch (key.Keycode)
        {
            case Key.Enter:
            case Key.KpEnter:
                session.ConfirmWager();
                return true;

            case Key.Escape:
                session.Escape();
                return true;

            case Key.Up:
            case Key.Right:
                session.WagerMore();
                return true;

            case Key.Left:
            case Key.Down:
                session.WagerLess();
                return true;
        }

        // Unhandled keys are left for other handlers.
        return false;
    }

    // ---- Hold (KOTOR Tool ~0x48ca48) ----

    // Begin repeating; a later arrow's press takes over the hold.
    private void StartRepeat(GuiControlNode button)
    {
        var session = _session;
        // A press outside the wager stage starts no hold, so the arrows do nothing then.
        if (session == null || session.Stage != PazaakStage.Wager)
        {
            return;
        }

        // The first step is done by the arrow's own press; the hold begins at zero.
        _repeating = button;
        // BTN_LESS holds downward, so the other arrow (BTN_MORE) holds upward.
        session.HoldWager(button == _less ? -1 : +1);
        SetProcess(true);
    }

    // End this arrow's hold; [Escape] and Hide end any.
    private void StopRepeat(GuiControlNode button)
    {
        // A release from an arrow whose hold another press already took over must not end the
        // newer hold.
        if (button != null && button != _repeating)
        {
            return;                                 // released while its hold had passed
        }

        _repeating = null;
        // ReleaseWager runs even when no hold was active, as when Hide calls this.
        _session?.ReleaseWager();
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        // Still pressed and still able: the value rate-scales to a step every 50 ms.
        if (_repeating is { Held: true } &&
            _session is { Stage: PazaakStage.Wager } session)
        {
            session.TickWagerHold(delta);
            return;
        }

        // A button let go unseen or a stage change ends the hold on the next frame.
        StopRepeat(null);
    }
}
