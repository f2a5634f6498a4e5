using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.World;

/// <summary>An NPC for the party-selection list's level/class/alignment arithmetic (Party.av:497-541).</summary>
public sealed record PartySelectionNpc(string Name, int Level, int LastClass, string Portrait, int GoodEvil);

/// <summary>How the Ok button should behave (Party.av:574-587): apply (close+Control) now, or ask first, and which question.</summary>
public readonly record struct PartyOk(bool Apply, int ConfirmStrRef);

/// <summary>The party-selection screen's arithmetic (Party.av): who's chosen, what double-clicking them does, and where Ok leads.</summary>
public sealed class PartySelection
{
    /// <summary>Two companions, at most, ever; and Cancel puts the list back as OpenPartyScreen read it.</summary>
    public const int MaxChosen = 2;

    // UpdatePortraits: strings 38455/38456 — "Click twice to add/remove a companion" — show through the Accept button.
    public const int AddStrRef = 38455;
    public const int RemoveStrRef = 38456;

    /// <summary>MUSTBEMEMBER (42376): trying to leave somebody the game requires in the party.</summary>
    public const int UnableToJoinStrRef = 42376;

    /// <summary>MUSTBEPARTYMEMBER (42406): scripted scenes need their membership members.</summary>
    public const int MustBeMemberStrRef = 42406;
    public const int CannotCancelStrRef = 42405;

    // Ok from a script: the "fewer than two" prompt only appears while someone can still be added (Party.av:584).
    public const int ConfirmPartyStrRef = 38328;
    public const int ConfirmFewerStrRef = 38329;

    public const int TutorialRow = 41;

    private readonly Slot[] _slots;

    /// <summary>The block with keyboard focus, or -1 before the player has pointed at anyone.</summary>
    public int Focused { get; private set; } = -1;

    /// <summary>Builds the screen's initial state from the table's readiness flags and (for scripted scenes) who is forced in.</summary>
    public PartySelection(PartyTable party, PartySelectionRequest request, int slots)
    {
        Request = request;
        _slots = new Slot[slots];
        // Any forced member switches the whole screen to forced mode, where only forced slots
        // start chosen and previous membership is ignored.
        ForcedMode = request.Forced.Count > 0; // the button isn't up: you're in or you're out
        for (var i = 0; i < slots; i++)
        {
            ref var s = ref _slots[i];
            // A slot missing from the available table stays all false: not available, not
            // togglable, never chosen.
            if (!party.Available.TryGetValue(i, out _))
                continue;
            s.Available = true;
            s.CanToggle = true;
            s.WasMember = party.Members.Contains(i);
            if (ForcedMode)
            {
                if (request.Forced.Contains(i))
                {
                    s.Forced = true;
                    s.Chosen = true;
                    s.CanToggle = false;
                }
            }
            else
            {
                s.Chosen = s.WasMember;
            }

            // An unselectable NPC is dimmed and can't be toggled.
            if (!party.Available[i].Selectable)
            {
                s.Dimmed = true;
                s.CanToggle = false;
            }

            // Applied after the dimming check, so the controlled companion stays locked even when
            // selectable.
            if (party.PlayerSwappedOut && i == party.ControlledNpc)
                s.CanToggle = false; // the companion who's swapped in can't be dismissed
        }

        // In scripted scenes the count is the forced members; otherwise the table's current members.
        Count = ForcedMode ? _slots.Count(s => s.Forced) : party.Members.Count;
    }

    /// <summary>The same screen under a block (TSL's party tab gates): with a nonzero block no
    /// one can be added or dropped, and a try gives the block's message.</summary>
    public PartySelection(PartyTable party, PartySelectionRequest request, int slots, int block)
        : this(party, request, slots)
    {
        Block = block;
        if (block == 0)
            return;
        for (var i = 0; i < _slots.Length; i++)
            _slots[i].CanToggle = false;
    }

    /// <summary>The message that blocks every change, 0 when none does.</summary>
    public int Block { get; }

    public PartySelectionRequest Request { get; }

    public bool ForcedMode { get; }

    public bool FromScript => Request.FromScript;

    public int Count { get; private set; }

    /// <summary>
    /// Negative when Count is above two, which the table's member count can allow.
    /// </summary>
    public int SlotsLeft => MaxChosen - Count;

    /// <summary>The last refusal message to show.</summary>
    public int LastMessage { get; private set; }

    public int SlotCount => _slots.Length;

    public bool IsAvailable(int slot) => InRange(slot) && _slots[slot].Available;

    public bool IsChosen(int slot) => InRange(slot) && _slots[slot].Chosen;

    public bool IsDimmed(int slot) => InRange(slot) && _slots[slot].Dimmed;

    public List<int> Chosen()
    {
        var chosen = new List<int>();
        for (var i = 0; i < _slots.Length; i++)
            if (_slots[i].Chosen)
                chosen.Add(i);
        return chosen;
    }

    /// <summary>The accept button's label: "remove" when the focused block is chosen, otherwise "add".</summary>
    public int AcceptStrRef => IsChosen(Focused) ? RemoveStrRef : AddStrRef;

    /// <summary>
    /// Greyed only when the label reads add and no room is left; a remove label is never shown
    /// disabled.
    /// </summary>
    public bool AcceptLooksDisabled => AcceptStrRef == AddStrRef && Count >= MaxChosen;

    /// <summary>The Back button is disabled in forced mode and when opened from a script.</summary>
    public bool BackLooksDisabled => ForcedMode || FromScript;

    /// <summary>Focusing a block (Party.av:488-492); only available blocks take focus.</summary>
    public bool Focus(int slot)
    {
        if (!IsAvailable(slot))
            return false;
        Focused = slot;
        return true;
    }

    /// <summary>Double-click chooses or drops the block (EvtDoubleClick -> ClickToAdd), which also puts up a focus — focus stays where the
    /// outcome left it, added and dropped people alike.</summary>
    public PartyToggle DoubleClick(int slot)
    {
        if (!Focus(slot))
            return PartyToggle.None;
        return Toggle(slot);
    }

    /// <summary>The button's own click chooses/drops the focused block; with none focused there's nothing to do yet.</summary>
    public PartyToggle ToggleFocused() => Focused < 0 ? PartyToggle.None : Toggle(Focused);

    private PartyToggle Toggle(int slot)
    {
        ref var s = ref _slots[slot];
        if (!s.CanToggle)
        {
            // A block gives its own message. Otherwise forced slots give the must-be-member
            // message; any other locked slot, dimmed or swapped-in, gives the unable-to-join one.
            LastMessage = Block != 0 ? Block : s.Forced ? MustBeMemberStrRef : UnableToJoinStrRef; // in party mode, Forced means can't toggle
            return PartyToggle.Refused;
        }

        if (s.Chosen)
        {
            s.Chosen = false;
            Count--;
            return PartyToggle.Removed;
        }

        // A full party makes an add a silent no-op, and LastMessage is left as it was.
        if (Count >= MaxChosen)
            return PartyToggle.None; // full, the double-click does nothing

        s.Chosen = true;
        Count++;
        return PartyToggle.Added;
    }

    /// <summary>Whether Ok applies right away or asks first (Party.av:574-587): asked only from a script, only while somebody can be toggled
    /// and fewer than two are forced; the question depends on how many can be toggled and on <see cref="Count"/>.</summary>
    public PartyOk Ok()
    {
        if (!FromScript)
            return new PartyOk(true, 0);
        var canChoose = 0;
        var forced = 0;
        foreach (var s in _slots)
        {
            if (s.CanToggle)
                canChoose++;

            if (s.Forced)
                forced++;
        }

        // Applies at once when nobody can be toggled or two or more are forced.
        if (canChoose == 0 || forced >= MaxChosen)
            return new PartyOk(true, 0);
        // The fewer-than-two question is asked only when at least two slots are togglable and
        // fewer than two are chosen.
        return new PartyOk(false, canChoose < MaxChosen || Count >= MaxChosen ? ConfirmPartyStrRef : ConfirmFewerStrRef);
    }

    /// <summary>Abandoning the screen restores the recruits (Party.av:678). Not possible in forced mode or from a script.</summary>
    public bool Cancel()
    {
        if (FromScript || ForcedMode)
            return false;
        // The count is rebuilt from WasMember, the same source the constructor used for chosen
        // slots outside forced mode.
        Count = 0;
        for (var i = 0; i < _slots.Length; i++)
        {
            _slots[i].Chosen = _slots[i].WasMember;
            if (_slots[i].Chosen)
                Count++;
        }

        return true;
    }

    /// <summary>The next available block from <paramref name="from"/> in the direction given by <paramref name="dx"/>/<paramref name="dy"/>
    /// on a grid of <paramref name="columns"/> columns, or -1 with no direction. With no valid start, the first available block.</summary>
    public int Neighbour(int from, int dx, int dy, int columns = 3, bool wrap = true)
    {
        // With an out-of-range start, the direction arguments are ignored and the first available
        // block is searched from -1.
        if (!InRange(from))
            return Pelbenia.Core.Ui.FocusNavigation.NextInGrid(_slots.Length, columns, -1, Pelbenia.Core.Ui.FocusDirection.Right,
                IsAvailable, wrap: true);

        if (dx == 0 && dy == 0)
            return -1;
        // Horizontal input wins: with both dx and dy set, only dx decides the direction.
        var direction = dx < 0 ? Pelbenia.Core.Ui.FocusDirection.Left : dx > 0 ? Pelbenia.Core.Ui.FocusDirection.Right : dy < 0 ? Pelbenia.Core.Ui.FocusDirection.Up : Pelbenia.Core.Ui.FocusDirection.Down;
        return Pelbenia.Core.Ui.FocusNavigation.NextInGrid(_slots.Length, columns, from, direction, IsAvailable, wrap);
    }

    /// <summary>First block to focus when the screen opens: first chosen member, or the first available block (Party.av:329-337).</summary>
    public int FirstToFocus()
    {
        for (var i = 0; i < _slots.Length; i++)
            if (_slots[i].Chosen && _slots[i].Available)
                return i;
        return Neighbour(-1, 0, 0); // first available block
    }

    private bool InRange(int slot) => slot >= 0 && slot < _slots.Length;

    private struct Slot
    {
        public bool Available;
        public bool CanToggle;
        public bool Forced;
        public bool Chosen;
        public bool WasMember;
        public bool Dimmed;
    }
}
