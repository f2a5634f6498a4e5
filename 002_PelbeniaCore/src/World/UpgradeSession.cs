namespace Pelbenia.Core.World;

/// <summary>
/// One workbench visit for one item. Assemble or Cancel hands the item back and sets Finished,
/// after which ToggleSlot and PickCrystal change nothing.
/// </summary>
public sealed class UpgradeSession
{
    private readonly GameWorld _world;
    private readonly ItemObject _backup;
    private readonly UpgradeHold _hold;
    private readonly List<ItemObject> _taken = [];
    private readonly List<string> _returned = [];

    /// <summary>
    /// Slot waiting on ConfirmFeat, or -1 for none. While it is set, ToggleSlot does nothing.
    /// </summary>
    private int _pendingSlot = -1;

    private UpgradeSession(GameWorld world, ItemObject item, UpgradeCategory category,
        UpgradeHold hold)
    {
        _world = world;
        Item = item;
        Category = category;
        _hold = hold;
        // Copied before Setup or any change, so Cancel can restore the item as it was opened.
        // Assemble destroys the copy.
        _backup = ItemRules.Copy(world, item, item.StackSize);
        Slots = Enumerable.Range(0, 4).Select(s => new UpgradeSlot(s, UpgradeTables.Slot(category, s))).ToArray();
        Setup();
    }

    /// <summary>The item being upgraded. Picking a lightsaber crystal replaces it with a
    /// newly built one.</summary>
    public ItemObject Item { get; private set; }
    public UpgradeCategory Category { get; }
    public bool IsLightsaber => Category == UpgradeCategory.Lightsaber;

    public CreatureObject Owner => _hold.Owner;
    public int OwnerSlot => _hold.OwnerSlot;

    public UpgradeSlot[] Slots { get; }

    /// <summary>Only the slots that apply to this item's type, in row order.</summary>
    public IEnumerable<UpgradeSlot> UsedSlots =>
        UpgradeRules.UsedSlots(Category).Select(s => Slots[s])!;

    public bool Finished { get; private set; }

    /// <summary>Parts taken out of the party's inventory this session that do not stand in
    /// for a part given back earlier in the session.</summary>
    public IReadOnlyList<ItemObject> Taken => _taken;

    /// <summary>Tags of parts that were given back to the party without having been taken out
    /// this session. When the session is cancelled one copy per tag is taken out of the party
    /// again, since the restored item still carries it.</summary>
    public IReadOnlyList<string> Returned => _returned;

    public static UpgradeSession? Open(GameWorld world, UpgradeSource source, UpgradeCategory category, bool twoWeapon = true)
    {
        // Returns before anything leaves the holder, so a refused open moves nothing.
        if (source.Item.Destroyed || !UpgradeRules.CanOpen(world.Data, source.Item, category)) return null;
        var (item, hold) = UpgradeHold.TakeOut(world, source, twoWeapon);
        return new UpgradeSession(world, item, category, hold);
    }

    public static UpgradeSession? OpenDirect(GameWorld world, ItemObject item)
    {
        var category = UpgradeRules.Category(world.Data, item);
        var owner = world.Get<CreatureObject>(item.Possessor);
        // Stays -1 unless the possessor has this exact object equipped. If several slots hold it,
        // the last match wins.
        var slot = -1;
        if (owner != null)
            foreach (var (s, candidate) in owner.Equipment)
                if (ReferenceEquals(candidate, item)) slot = s;

        var source = slot >= 0
            ? new UpgradeSource(item, owner!, slot)
            : new UpgradeSource(item, null, -1);
        return Open(world, source, category, false);
    }

    // --- building the screen -----------------------------------------------------------------

    private void Setup()
    {
        var tables = UpgradeTables.Of(_world.Data);

        // A lightsaber shows the crystal its colour row names in the crystal slot.
        if (IsLightsaber)
        {
            var row = UpgradeRules.ColourRow(_world.Data, Item);
            if (row >= 0)
            {
                var crystal = tables.Crystals[row];
                // Filled before the upgrade rows, since the loop below only takes slots that are
                // still empty.
                Slots[1].Item = ItemRules.Create(_world, crystal.Template, 0);
                Slots[1].Row = row;
            }
        }

        var used = UpgradeRules.UsedSlots(Category);
        foreach (var row in tables.Upgrades)
        {
            // Each row takes the first used, still-empty slot of the same non-negative type. A row
            // that is not installed leaves the slot empty, so a later row of that type takes it
            // over.
            var slot = used.Select(s => Slots[s])
                           .FirstOrDefault(s => s.Item == null && s.Def.UpgradeType >= 0 && s.Def.UpgradeType == row.UpgradeType);
            if (slot == null) continue;

            // A lightsaber's slot image is the engine's, not the part's.
            if (!IsLightsaber)
            {
                slot.Template = row.Template.ToLowerInvariant();
                slot.Alpha = 1f;
            }
            slot.Row = row.Row;

            // Parts built here are not in Taken, so removing one records its tag in Returned.
            if (Installed(row.Row))
                slot.Item = ItemRules.Create(_world, row.Template, 0);
            else if (!IsLightsaber && UpgradeRules.FindPartyItem(_world, row.Template) == null)
                slot.Alpha = 0.25f; // nothing to fit, so dimmed
        }
    }

    /// <summary>
    /// One bit per row, so only rows 0 to 31 count. Row 5 is bit value 32.
    /// </summary>
    private bool Installed(int row) => row >= 0 && row < 32 && (Item.Upgrades & (1 << row)) != 0;

    private void SetBit(int row, bool on)
    {
        // Other rows are ignored, so they never reach the item.
        if (row < 0 || row >= 32) return;
        Item.Upgrades = on ? Item.Upgrades | (1 << row) : Item.Upgrades & ~(1 << row);
    }

    /// <summary>How many are available, for the little number the screen draws on a slot.</summary>
    public int Count(UpgradeSlot slot)
    {
        if (slot.Template.Length == 0) return 0;
        var have = UpgradeRules.FindPartyItem(_world, slot.Template);
        return have == null ? 0 : have.StackSize;
    }

    public string SlotText(UpgradeSlot slot)
    {
        if (slot.Item == null || slot.Row < 0) return "";
        return UpgradeRules.UpgradeText(_world.Data, Item, slot.Row);
    }

    // --- taking parts out, and putting them back ---------------------------------------------

    private void Took(ItemObject unit)
    {
        // A unit matching a part given back this session cancels that out; anything else
        // counts as taken.
        var equal = _returned.FindIndex(t => string.Equals(t, unit.Tag, StringComparison.OrdinalIgnoreCase));
        if (equal >= 0) _returned.RemoveAt(equal);
        else _taken.Add(unit);
    }

    /// <summary>A part going back into the party's inventory. One that was not taken out this
    /// session is remembered by its tag.</summary>
    private void Gave(ItemObject unit)
    {
        // A unit taken this session just leaves Taken, as if it had never moved. Either way it
        // goes back to the party.
        if (!_taken.Remove(unit)) _returned.Add(unit.Tag);
        UpgradeRules.GiveBack(_world, unit);
    }

    // --- interaction -------------------------------------------------------------------------

    /// <summary>Take a non-lightsaber slot's part out, or put it back in.</summary>
    public UpgradeToggle ToggleSlot(int index)
    {
        if (Finished || IsLightsaber || index is < 0 or > 3 || _pendingSlot >= 0) return UpgradeToggle.Nothing;
        var slot = Slots[index];
        if (slot.Row < 0) return UpgradeToggle.Nothing;

        var installed = slot.Item;
        if (installed != null)
        {
            SetBit(slot.Row, false);
            slot.Item = null;
            Gave(installed);
            return UpgradeToggle.Removed;
        }

        if (UpgradeRules.FindPartyItem(_world, slot.Template) == null)
            return UpgradeToggle.Nothing;

        // Set before the equip check so CanEquipItem sees the part fitted. ConfirmFeat clears it
        // if the part is not fitted.
        SetBit(slot.Row, true);

        // If the owner could no longer equip the item, the player is asked before the part
        // is spent.
        if (Owner is { } owner && !EquipRules.CanEquipItem(_world, owner, Item, OwnerSlot))
        {
            _pendingSlot = index;
            return UpgradeToggle.ConfirmFeat;
        }

        Install(slot);
        return UpgradeToggle.Installed;
    }

    /// <summary>Finish a slot that had to be confirmed. Cancelling leaves it open, exactly as
    /// though the part had been pulled back off.</summary>
    public bool ConfirmFeat(bool yes)
    {
        if (_pendingSlot < 0) return false;
        var slot = Slots[_pendingSlot];
        _pendingSlot = -1;
        // The part may have gone while the question was open, so it is looked up again.
        if (!yes || UpgradeRules.FindPartyItem(_world, slot.Template) == null)
        {
            SetBit(slot.Row, false);
            return false;
        }
        Install(slot);
        return true;
    }

    public bool ConfirmPending => _pendingSlot >= 0;

    private void Install(UpgradeSlot slot)
    {
        var part = UpgradeRules.FindPartyItem(_world, slot.Template);
        if (part == null) return;
        var unit = UpgradeRules.TakeOne(_world, part);
        Took(unit);
        slot.Item = unit;
    }

    /// <summary>What can go in a crystal or emitter slot: what is installed now, then the
    /// ones the party holds.</summary>
    public List<CrystalChoice> CrystalChoices(int index)
    {
        var choices = new List<CrystalChoice>();
        if (!IsLightsaber || index < 0 || index > 2) return choices;

        var tables = UpgradeTables.Of(_world.Data);
        var slot = Slots[index];

        if (index == 1) // crystal
        {
            var current = slot.Item;
            // Listed first with Current set. PickCrystal treats picking it as backing out.
            if (current != null)
                choices.Add(new CrystalChoice(current, -1, Current: true));

            foreach (var crystal in tables.Crystals)
            {
                if (current != null && string.Equals(crystal.Template, current.Tag, StringComparison.OrdinalIgnoreCase))
                    continue;
                var have = UpgradeRules.FindPartyItem(_world, crystal.Template);
                if (have != null) choices.Add(new CrystalChoice(have, crystal.Row, false));
            }
            return choices;
        }

        // emitters
        choices.Add(new CrystalChoice(null, -1, false)); // an empty slot is a choice too
        if (slot.Item is { } installed)
            choices.Add(new CrystalChoice(installed, slot.Row, Current: true));

        // The row the other slot holds cannot be used here or it would be there twice.
        var other = Slots[index == 0 ? 2 : 0];

        foreach (var row in tables.Upgrades)
        {
            if (row.UpgradeType != 0) continue; // emitters
            if (other.Item != null && other.Row == row.Row) continue;
            if (slot.Item != null && slot.Row == row.Row) continue;

            var have = UpgradeRules.FindPartyItem(_world, row.Template);
            if (have != null) choices.Add(new CrystalChoice(have, row.Row, false));
        }
        return choices;
    }

    /// <summary>Put the chosen crystal in, taking the old one out. Returns false if nothing
    /// changed - choosing what is already there is the same as backing out.</summary>
    public bool PickCrystal(int index, CrystalChoice choice)
    {
        if (Finished || !IsLightsaber || index is < 0 or > 2 || choice.Current) return false;
        var slot = Slots[index];

        if (index == 1)
        {
            if (choice.Item == null || choice.Row < 0) return false;
            // choice.Row is the crystal table's Row, used here as an index into that table.
            var saberTemplate = UpgradeTables.Of(_world.Data).Crystals[choice.Row]
                .SaberFor(UpgradeRules.ItemType(_world.Data, Item));
            if (string.IsNullOrEmpty(saberTemplate)) return false;
            var newSaber = ItemRules.Create(_world, saberTemplate, 0);
            if (newSaber == null) return false;

            // The new saber keeps the bits, so fitted emitters stay installed.
            var old = Item;
            newSaber.Identified = true;
            newSaber.Upgrades = old.Upgrades;
            newSaber.Stolen = old.Stolen;

            // The build makes a new item; the old one goes.
            ItemRules.Detach(old, _world);
            _world.Destroy(old);
            Item = newSaber;

            if (slot.Item is { } built)
            {
                slot.Item = null;
                Gave(built);
            }
            // The crystal sets no bit. It is carried by which saber template was built.
            var unit0 = UpgradeRules.TakeOne(_world, choice.Item);
            Took(unit0);
            slot.Item = unit0;
            slot.Row = choice.Row;
            return true;
        }

        // emitters
        var changed = false;
        // The old emitter comes out first, so the empty choice only removes it. False means the
        // slot was empty and empty was chosen.
        if (slot.Item is { } oldUnit)
        {
            SetBit(slot.Row, false);
            slot.Item = null;
            Gave(oldUnit);
            changed = true;
        }
        if (choice.Item is { } pick)
        {
            var unit = UpgradeRules.TakeOne(_world, pick);
            Took(unit);
            slot.Item = unit;
            slot.Row = choice.Row;
            SetBit(choice.Row, true);
            changed = true;
        }
        return changed;
    }

    // --- finishing ---------------------------------------------------------------------------

    /// <summary>Build the result and put it back in the party's inventory.</summary>
    public UpgradeReturn Assemble()
    {
        // Every unit still in Taken sits in a slot, so destroying slot parts after the hand-back
        // spends them.
        if (_pendingSlot >= 0) SetBit(Slots[_pendingSlot].Row, false);
        _pendingSlot = -1;
        var result = ReturnItem();
        _world.Destroy(_backup);
        DestroySlotItems();
        _taken.Clear();
        _returned.Clear();
        Finished = true;
        return result;
    }

    /// <summary>Put everything back the way it was and give back every part that was taken
    /// out.</summary>
    public UpgradeReturn Cancel()
    {
        _pendingSlot = -1;
        if (!ReferenceEquals(Item, _backup))
        {
            // A built lightsaber has to go back through its own disassembly, or the emitters
            // and beams it stopped with would be left owned by it.
            ItemRules.Detach(Item, _world);
            _world.Destroy(Item);
            Item = _backup;
        }

        // Slots are cleared first, or DestroySlotItems would destroy a unit that is now back with
        // the party.
        foreach (var unit in _taken.ToList())
        {
            foreach (var slot in Slots)
                if (ReferenceEquals(slot.Item, unit)) slot.Item = null;
            UpgradeRules.GiveBack(_world, unit);
        }
        _taken.Clear();
        // Each part given back that was on the item when the session opened is still on the
        // restored item, so one copy per tag comes out of the party again.
        foreach (var tag in _returned)
        {
            var copy = UpgradeRules.FindPartyItem(_world, tag);
            // With no copy left in the party, nothing is taken for that tag.
            if (copy != null) _world.Destroy(UpgradeRules.TakeOne(_world, copy));
        }
        _returned.Clear();

        var result = ReturnItem();
        // Only display copies built by Setup remain in slots now, so this takes nothing from the
        // party.
        DestroySlotItems();
        Finished = true;
        return result;
    }

    private void DestroySlotItems()
    {
        foreach (var slot in Slots)
        {
            if (slot.Item is { } unit) _world.Destroy(unit);
            slot.Item = null;
        }
    }

    private UpgradeReturn ReturnItem() => _hold.Return(Item);
}
