using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// One NPC that may be put in the party. Kept apart from the table's seated members
/// (<see cref="PartyTable.Members"/>): the portrait panels are driven from the latter,
/// so an NPC made selectable sits here until it is put in front of the player.
/// </summary>
public sealed class PartyNpc
{
    public PartyNpc(int slot, string templateResRef)
    {
        Slot = slot;
        TemplateResRef = templateResRef;
        Selectable = true;
    }

    public int Slot { get; }
    public string TemplateResRef { get; }

    /// <summary>May the player choose them for the party.</summary>
    public bool Selectable { get; set; }

    /// <summary>Experience granted when the NPC joins.</summary>
    public int JoiningXP { get; set; }

    /// <summary>The NPC's experience from its own character document.</summary>
    public int? Experience { get; init; }

    /// <summary>The NPC's movement rate, if stored.</summary>
    public int? MovementRate { get; init; }

    /// <summary>The NPC's faction, if stored.</summary>
    public int? Faction { get; init; }

    /// <summary>The NPC's good/evil alignment, if stored.</summary>
    public int? GoodEvil { get; init; }

    /// <summary>Whether the creature cannot drop below one hit point, if stored.</summary>
    public bool? MinOneHP { get; init; }

    /// <summary>Whether the creature is a plot creature, if stored.</summary>
    public bool? Plot { get; init; }

    /// <summary>Whether the NPC's items have been taken into the party's inventory.</summary>
    public bool ItemsAbsorbed { get; init; }

    /// <summary>Whether the NPC waits for its archetype to be chosen.</summary>
    public bool ArchetypePending { get; set; }

    /// <summary>The class split a rejoined NPC gets back once its archetype is chosen.</summary>
    public RejoinSplit? RejoinSplit { get; set; }
}

/// <summary>
/// The party table the engine keeps between frames: which party is out, who is offered, who
/// stands selectable on the bench and what those members are worth.
/// </summary>
public sealed class PartyTable
{
    /// <summary>The three party slots the player may put on screen at once.</summary>
    public const int MaxMembers = 3;

    /// <summary>The player's own slot in the member list.</summary>
    public const int PlayerSlot = -1;

    /// <summary>No slot: no puppet, no controlled NPC, no leader but the player.</summary>
    public const int NoSlot = PlayerSlot;

    /// <summary>The party puppets' slots (<see cref="Campaign.AvailablePuppets"/>).</summary>
    public const int PupSlots = 3;

    private int _leaderSlot;
    private readonly List<int> _order;

    public PartyTable() : this(GameKind.K1)
    {
    }

    /// <summary>
    /// Party slots the game counts: K1 nine, TSL twelve.
    /// </summary>
    public static int ConfiguredSlots(GameKind game) => game == GameKind.TSL ? InfluenceSlots : 9;

    /// <summary>
    /// The slots a cycle over them must walk: the configured count, grown to any available NPC
    /// sitting in a higher slot below <see cref="SlotCapacity"/>.
    /// </summary>
    public int ScreenSlots(GameKind game)
    {
        int slots = ConfiguredSlots(game);
        foreach (int slot in Available.Keys)
        {
            // Only slots below SlotCapacity widen the count: a slot of 40 leaves it as configured,
            // and a slot of 14 makes it 15.
            if (slot >= slots && slot < SlotCapacity) slots = slot + 1;
        }
        return slots;
    }

    /// <summary>Every NPC made available, by slot.</summary>
    public Dictionary<int, PartyNpc> Available { get; }

    /// <summary>Members removed from the party, by slot.</summary>
    public Dictionary<int, PartyNpc> ClearedMembers { get; }

    /// <summary>The roster entry behind a slot - the live bench, else a cleared member's, else null.</summary>
    public PartyNpc? EntryOf(int slot)
    {
        if (Available.TryGetValue(slot, out var npc)) return npc;
        // A cleared member's entry is returned only while its slot is still in Members.
        return Members.Contains(slot) ? ClearedMembers.GetValueOrDefault(slot) : null;
    }

    /// <summary>
    /// Slots currently on screen - the party's membership, which is what the
    /// panels enumerate every frame.
    /// </summary>
    public List<int> Members { get; }

    /// <summary>Takes a slot off the screen; the client order drops its seat on its next read.</summary>
    public bool RemoveMember(int slot) => Members.Remove(slot);

    /// <summary>
    /// The slot that leads the party. Setting it rotates the client order so the leader
    /// is seat 0.
    /// </summary>
    public int LeaderSlot
    {
        get => _leaderSlot;
        set
        {
            // The order is synced before the leader changes, so the rotation finds the new leader
            // among the current members.
            SyncOrder();
            _leaderSlot = value;
            // When the slot is not seated, IndexOf is -1 and the order is left unrotated.
            RotateOrderTo(value);
        }
    }

    /// <summary>
    /// The party's order: the player, then the members in the order they were put on screen,
    /// rotated so the leader stands first.
    /// </summary>
    public IReadOnlyList<int> ClientOrder
    {
        get
        {
            SyncOrder();
            // Every read syncs the order and rotates it to the leader, so a change made to Members
            // shows on the next read.
            RotateOrderTo(_leaderSlot);
            return _order;
        }
    }

    /// <summary>Rebuilds the order: the player, then the members in the order they were created.</summary>
    public void RebuildClientOrder(IEnumerable<int> creationOrder)
    {
        _order.Clear();
        _order.Add(PlayerSlot);
        foreach (int slot in creationOrder)
        {
            // Slots that are not members, and repeated slots, are skipped.
            if (Members.Contains(slot) && !_order.Contains(slot)) _order.Add(slot);
        }
        SyncOrder();
        RotateOrderTo(_leaderSlot);
    }

    /// <summary>Drops seats of slots no longer members, and seats the player and any member not yet seated.</summary>
    private void SyncOrder()
    {
        // Runs backwards so RemoveAt does not shift seats that have not been checked yet.
        for (int seat = _order.Count - 1; seat >= 0; seat--)
        {
            if (_order[seat] != PlayerSlot && !Members.Contains(_order[seat])) _order.RemoveAt(seat);
        }
        // Seat the player at the front: inserted rather than assumed, so an order that
        // lost the player is repaired instead of trusted.
        if (!_order.Contains(PlayerSlot)) _order.Insert(0, PlayerSlot);
        foreach (int slot in Members)
        {
            if (!_order.Contains(slot)) _order.Add(slot);
        }
    }

    private void RotateOrderTo(int slot)
    {
        int at = _order.IndexOf(slot);
        // Each pass moves the front seat to the back, so the leader ends at seat 0 with the cyclic
        // order kept.
        for (; at > 0; at--)
        {
            int front = _order[0];
            _order.RemoveAt(0);
            _order.Add(front);
        }
    }

    /// <summary>
    /// The NPC the player is driving in the player's place, or
    /// <see cref="PlayerSlot"/> when the player drives themselves.
    /// </summary>
    public int ControlledNpc { get; set; } = PlayerSlot;

    public bool PlayerSwappedOut => ControlledNpc != PlayerSlot;

    /// <summary>The index into <see cref="Members"/> the next PC step resumes from.</summary>
    public int NextPcCursor { get; set; }

    /// <summary>The member slot the next PC step resumes from, or null at the end of the pass.</summary>
    public int? NextPcSlot()
    {
        int at = NextPcCursor;
        // Stops after MaxMembers - 1 steps: with three members only indexes 0 and 1 are returned.
        if (at >= MaxMembers - 1 || at < 0 || at >= Members.Count) return null;
        NextPcCursor = at + 1;
        return Members[at];
    }

    /// <summary>Solo mode: one member's input drives the group alone.</summary>
    public bool SoloMode { get; set; }

    /// <summary>Party table <c>PT_DISABLEHEALTHREGEN</c>.</summary>
    public bool DisableHealthRegen { get; set; }

    /// <summary>Party table map-disable flags.</summary>
    public int DisableMap { get; set; }

    /// <summary>Whether solo mode is kept when the party is placed.</summary>
    public bool KeepSoloOnPlacement { get; set; }

    /// <summary>The party AI style.</summary>
    public int AiStyle { get; set; }

    /// <param name="available">
    /// The NPCs made joinable, by slot.
    /// </param>
    public PartyTable(GameKind game, Dictionary<int, PartyNpc>? available = null, Dictionary<int, PartyNpc>? stickyMembers = null)
    {
        Available = available ?? new Dictionary<int, PartyNpc>();
        ClearedMembers = stickyMembers ?? new Dictionary<int, PartyNpc>();
        Members = [];
        ResetInfluence();
        _leaderSlot = PlayerSlot;
        // The order starts with just the player, who leads.
        _order = [PlayerSlot];
    }

    /// <summary>
    /// Party table <c>PT_INFLUENCE</c> - NPC influence per slot. Twelve entries; -1 is "not set".
    /// </summary>
    public const int SlotCapacity = 32;
    public const int InfluenceSlots = 12;
    public const int InfluenceUnset = -1;

    private readonly int[] _influence = new int[InfluenceSlots];

    /// <summary>Party table <c>PT_NPC_INFLUENCE[slot]</c>; a slot past the table reads zero.</summary>
    public int GetInfluence(int slot) => (uint)slot < InfluenceSlots ? _influence[slot] : 0;

    /// <summary>Stores a slot's influence - a slot past the table is dropped.</summary>
    public void StoreInfluence(int slot, int value)
    {
        if ((uint)slot < InfluenceSlots) _influence[slot] = value;
    }

    public void ResetInfluence() => Array.Fill(_influence, InfluenceUnset);

    /// <summary>Resets all twelve to -1, then loads the stored values.</summary>
    public void LoadInfluence(GffStruct partyTable)
    {
        ResetInfluence();
        GffList list = partyTable.GetList("PT_INFLUENCE");
        // A saved list longer than twelve is cut to twelve; missing entries keep -1.
        for (int i = 0; i < Math.Min(list.Count, InfluenceSlots); i++)
            _influence[i] = list[i].GetInt("PT_NPC_INFLUENCE", InfluenceUnset);
    }

    /// <summary>Party table <c>PT_XP_POOL</c>: experience accrued since the last distribution.</summary>
    public int XpPool { get; set; }

    /// <summary>Whether the Return button shows.</summary>
    public bool ReturnShown { get; set; }

    /// <summary>Label of the Return button.</summary>
    public int ReturnLabelStrRef { get; set; }

    /// <summary>Its query line.</summary>
    public int ReturnQueryStrRef { get; set; }

    /// <summary>The player's pazaak collection; zero = not owned.</summary>
    public int[] PazaakCards { get; } = new int[TslPazaakCardKinds];

    /// <summary>The 10-card side deck.</summary>
    public int[] SideDeck { get; } = new int[SideDeckSlots];

    /// <summary>K2 has 23 pazaak card kinds; K1 has 18.</summary>
    public const int PazaakCardKinds = 18;
    public const int TslPazaakCardKinds = 23;
    public const int SideDeckSlots = 10;

    private readonly int[] _planetAvailable = new int[GalaxyMapPlanets];
    private readonly int[] _planetSelectable = new int[GalaxyMapPlanets];

    /// <summary>The planets on the galaxy map.</summary>
    public const int GalaxyMapPlanets = 16;

    /// <summary>The selected planet, -1 before one is set.</summary>
    public int GalaxyMapSelected { get; private set; } = -1;

    public void SetPlanetAvailable(int planet, int available)
    {
        if ((uint)planet < GalaxyMapPlanets) _planetAvailable[planet] = available;
    }

    public void SetPlanetSelectable(int planet, int selectable)
    {
        if ((uint)planet < GalaxyMapPlanets) _planetSelectable[planet] = selectable;
    }

    public int GetPlanetAvailable(int planet)
        => (uint)planet < GalaxyMapPlanets ? _planetAvailable[planet] : 0;

    public int GetPlanetSelectable(int planet)
        => (uint)planet < GalaxyMapPlanets ? _planetSelectable[planet] : 0;

    public bool PlanetShown(int planet) => GetPlanetAvailable(planet) != 0;

    public bool PlanetPickable(int planet) => GetPlanetAvailable(planet) != 0 && GetPlanetSelectable(planet) != 0;

    /// <summary>Selects a planet if it can be picked; false when it cannot.</summary>
    public bool SetSelectedPlanet(int planet)
    {
        if (!PlanetPickable(planet)) return false;
        GalaxyMapSelected = planet;
        return true;
    }

    /// <summary>
    /// First-selectable scan: ascending, from planet zero. A map with nothing pickable
    /// keeps no selection.
    /// </summary>
    public void SelectFirstPlanetIfNone()
    {
        if (GalaxyMapSelected != -1) return;
        for (int planet = 0; planet < GalaxyMapPlanets; planet++)
        {
            if (PlanetPickable(planet))
            {
                GalaxyMapSelected = planet;
                return;
            }
        }
    }

    /// <summary>
    /// Moves the selection to the next pickable planet in the step's direction, wrapping
    /// around; false when there is no selection or no other pickable planet.
    /// </summary>
    public bool StepSelectedPlanet(int step)
    {
        int start = GalaxyMapSelected;
        // With no selection or no step there is nothing to move; only the sign of step counts, so
        // every call moves one planet.
        if (start == -1 || step == 0) return false;
        int planet = start;
        do
        {
            planet = ((planet + Math.Sign(step)) % GalaxyMapPlanets + GalaxyMapPlanets)
                % GalaxyMapPlanets;
            // Coming back round to the start means no other planet can be picked.
            if (planet == start) return false;
        }
        while (!PlanetPickable(planet));
        GalaxyMapSelected = planet;
        return true;
    }

    /// <summary>
    /// The show bits on the low sixteen, the pickable bits on the high sixteen.
    /// </summary>
    public uint GalaxyMapPlanetMask
    {
        get
        {
            uint mask = 0;
            for (int planet = 0; planet < GalaxyMapPlanets; planet++)
            {
                if (_planetAvailable[planet] != 0) mask |= 1u << planet;
                // Planet 3 being pickable sets bit 19.
                if (_planetSelectable[planet] != 0) mask |= 1u << (GalaxyMapPlanets + planet);
            }
            return mask;
        }
    }

    /// <summary>
    /// Loads a saved map: the selection as stored, and the planet bits only when the save
    /// holds sixteen planets.
    /// </summary>
    public void LoadGalaxyMap(uint numPoints, uint mask, int selected)
    {
        // The stored selection is kept as is, without a pickable check.
        GalaxyMapSelected = selected;
        // A save with any other planet count keeps the selection but no planet bits.
        if (numPoints != GalaxyMapPlanets) return;
        for (int planet = 0; planet < GalaxyMapPlanets; planet++)
        {
            // Bits only set flags; a clear bit leaves the current value in place rather than
            // clearing it.
            if ((mask & (1u << planet)) != 0) _planetAvailable[planet] = 1;
            if ((mask & (1u << (GalaxyMapPlanets + planet))) != 0) _planetSelectable[planet] = 1;
        }
    }

    /// <summary>Party table <c>PT_FOLLOW_STATE</c>.</summary>
    public int FollowState { get; set; }

    /// <summary>Party table <c>PT_LAST_GUI_PANEL</c> - the panel a closing menu returns to next time it opens.</summary>
    public int LastGuiPanel { get; set; }
}
