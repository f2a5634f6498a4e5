namespace Pelbenia.Core.World;

/// <summary>The right-hand list's two modes (K1/TSL Form_Container).</summary>
public enum ContainerMode { Take, Give }

/// <summary>
/// The container surface's state and actions (K1/TSL Form_Container, Form_Container_Give, Form_ContainPlot,
/// K1 Form_WARNING_Search): take the container's items into the party inventory, or put party items in.
/// </summary>
public sealed class ContainerSession
{
    private readonly GameWorld _world;

    /// <summary>The give rows frozen until the update reloads them (K1/TSL Form_Container_Give.Update).</summary>
    private bool _givePending;
    private bool _skipFrame;
    private float _sinceSkip;

    public ContainerSession(GameWorld world, PlaceableObject container)
    {
        _world = world;
        Container = container;
        // Judged once here; later takes or gives never change the title or whether Get Items moves
        // anything.
        HadItems = container.Inventory.Exists(i => !i.Destroyed);
        ShowTakeMode();
    }

    public PlaceableObject Container { get; }

    /// <summary>Whether the container came in with undestroyed items, judged once at open (K1 ItemList_ShownEmpty) - the title reads from it.</summary>
    public bool HadItems { get; }

    public ContainerMode Mode { get; private set; }

    /// <summary>The shown rows: the take list's container inventory, or the give list's party items with plot items removed.</summary>
    public IReadOnlyList<ItemObject> Rows { get; private set; } = Array.Empty<ItemObject>();

    /// <summary>The highlighted row - -1 where none is highlighted.</summary>
    public int Selected { get; private set; } = -1;

    /// <summary>The give buttons are live only in the give mode (K1 m106btn_Give enabling by surface).</summary>
    public bool RowsEnabled => Mode == ContainerMode.Give;

    /// <summary>The banner's StrRef392/393/394 by mode and marker.</summary>
    public int TitleStrRef => ContainerRules.TitleStrRef(Mode, HadItems);

    /// <summary>Raised when the rows change.</summary>
    public event Action? RowsChanged;

    /// <summary>The right button: the other mode (K1/TSL CarrierGui_Cancel).</summary>
    public void Switch()
    {
        if (Mode == ContainerMode.Take)
        {
            ShowGiveMode(keepRow: false);
        }
        else
        {
            ShowTakeMode();
        }
    }

    private void ShowTakeMode()
    {
        Mode = ContainerMode.Take;
        Rows = ContainerRules.TakeList(Container);
        Selected = -1;
        RowsChanged?.Invoke();
    }

    /// <summary>
    /// The give mode: the party's rows reload, the highlight kept where asked (clamped to the rows), else
    /// on the first row (K1/TSL SwitchMode).
    /// </summary>
    private void ShowGiveMode(bool keepRow)
    {
        var previous = Selected;
        Mode = ContainerMode.Give;
        Rows = ContainerRules.GiveList(_world);
        // With no rows there is no highlight; keeping a row clamps it, so a give that empties the
        // last row moves the highlight up.
        Selected = Rows.Count == 0 ? -1 : (keepRow ? Math.Clamp(previous, 0, Rows.Count - 1) : 0);
        RowsChanged?.Invoke();
    }

    /// <summary>A row's left click's highlight (K1/TSL Form_Container.Click): the give mode's rows only.</summary>
    public bool Select(int index)
    {
        // Take mode rejects every click, and reselecting the current row reports no change.
        if (!RowsEnabled || index < 0 || index >= Rows.Count || index == Selected)
        {
            return false;
        }
        Selected = index;
        return true;
    }

    /// <summary>A wheel step on the whole list - the take rows never scroll (K1/TSL Form_Container_Give.Scrolled).</summary>
    public bool Step(int direction)
    {
        // In take mode Select refuses, so the wheel does nothing there; from no highlight, a step
        // of +1 lands on row 0.
        return Rows.Count > 0 && Select(Math.Clamp(Selected + direction, 0, Rows.Count - 1));
    }

    /// <summary>
    /// The give commit (K1/TSL GiveItems): a left click gives one - with shift or right held, the owning
    /// row's name's leading digits - through the leader's queued give action; the give rows refill in a
    /// later update.
    /// </summary>
    public bool Give(bool shift)
    {
        if (Mode != ContainerMode.Give || Selected < 0 || Selected >= Rows.Count)
        {
            return false;
        }
        var item = Rows[Selected];
        var count = ContainerRules.GiveCount(shift, ContainerRules.RowName(item));
        var party = _world.Leader;
        if (party != null)
        {
            // Without a leader nothing is queued, but the refill is still scheduled.
            _world.AddGiveItemAction(party, item, Container, count);
        }
        // The give rows skip the next update, then wait for a full frame before refilling.
        _givePending = true;
        _skipFrame = true;
        return true;
    }

    /// <summary>Once per frame: steps the leader's paused give, then refills the give rows that the last give changed (K1/TSL Form_Container_Give.Update).</summary>
    /// <param name="frameSeconds">The frame's length.</param>
    public void Update(float frameSeconds = 1f / 30f)
    {
        var leader = _world.Leader;
        if (leader != null)
        {
            // The paused give is stepped every frame, even with no refill pending.
            _world.StepPausedGive(leader);
        }
        if (!_givePending)
        {
            return;
        }
        if (_skipFrame)
        {
            // Nothing ticks this frame (K1/TSL Form_Container_Give.Update's give_skip_frame).
            _skipFrame = false;
            _sinceSkip = 0f;
            return;
        }
        // A full frame must pass before the refill.
        _sinceSkip += frameSeconds;
        // About one frame at 30 per second; smaller frames accumulate until they reach it.
        if (_sinceSkip < 0.033323336f)
        {
            return;
        }
        _givePending = false;
        // A switch to take mode during the wait drops the refill; take mode reloads its own rows.
        if (Mode == ContainerMode.Give)
        {
            ShowGiveMode(keepRow: true);
        }
    }

    /// <summary>The Cancel and the Get Items OK (K1/TSL Cls_CarrierGui_Cancel): with commit, moves the container's inventory into the party's.</summary>
    public void Close(bool getItems)
    {
        if (_world.Leader is { } party)
        {
            // Get Items moves nothing from a container that was empty at open; without a leader
            // closing does nothing.
            _world.CloseContainer(Container, party, getItems && HadItems);
        }
    }
}
