using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// Item instances and properties, plus the TwoDA rules that decide what an item does — which slots
/// it fits, which model and icon it uses, how it stacks — so the world, the equipment screen
/// and the renderer all reach the answer the same way (koteor-reference/world/inventory-and-items.md;
/// party-inventory.md "the rules").
///
/// • Instances load from a UTI blueprint or from a save's item list, where one is an overlay on its
///   blueprint: only the instance's own fields are read.
/// • Equipped items leave their holder's inventory and sit in its equipment list. Unequipping
///   reproduces moving the item back into the inventory, which merges equal stacks
///   (party-inventory.md, "Moving an item").
/// • Equal stacks merge when items change hands; items that differ in upgrades, charges, plot or
///   stolen stay apart.
/// • A placeable's or store's contents behave like an inventory; a creature that uses the party
///   repository puts its items there.
/// </summary>
public static class ItemRules
{
    public const int CreditsItemType = 23,
                     ChemicalsItemType = 50, ComponentsItemType = 51,
                     PazaakCardItemType = 42, PazaakSideDeckItemType = 43;

    public const string PazaakSideDeckTemplate = "g_i_pazsidebd001";

    /// <summary>A blueprint column's integer value, or 0 (const.js itemData, so the installed `baseitems`)
    /// — the rules below all read it through this one place.</summary>
    public static int BaseColumn(GameWorld world, ItemObject? item, string column)
        => item?.BaseInt(world.Data, column) ?? 0;

    /// <summary>An item built from a blueprint; null if it has none.</summary>
    public static ItemObject? Create(GameWorld world, string resRef, int stackSize,
                                     GameObject? owner = null, bool isNew = false)
    {
        // An empty resref returns null without a resource lookup.
        if (resRef.Length == 0 || world.Data.TryReadGff(resRef, ResourceType.Uti) is not { } uti) return null;
        return Create(world, resRef, uti.Root, stackSize, owner, isNew);
    }

    public static ItemObject Create(GameWorld world, string resRef, GffStruct root, int stackSize,
                                    GameObject? owner, bool isNew = false)
    {
        var item = world.Add(id => new ItemObject(id, LoadedTag(root)) {
            Name = root.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "",
            TemplateResRef = resRef.ToLowerInvariant(),
            BaseItem = root.GetInt("BaseItem"),
            Description = (root.GetLocString("DescIdentified")
                ?? root.GetLocString("Description"))?.Resolve(world.Data.Tlk) ?? "",
            ModelVariation = root.GetInt("ModelVariation"),
            BodyVariation = root.GetInt("BodyVariation"),
            TextureVariation = root.GetInt("TextureVar"),
            AddCost = (int)root.GetInteger("AddCost")
        });
        item.Source = root;
        // A positive `stackSize` overrides the blueprint; otherwise the blueprint's value is used.
        // Either way the result is at least 1, so a blueprint StackSize of 0 gives 1.
        item.StackSize = Math.Max(1, stackSize > 0 ? stackSize : root.GetInt("StackSize", 1));
        item.Plot = root.GetBool("Plot");
        item.Identified = root.GetBool("Identified");
        item.Charges = root.GetInt("Charges", 50);
        item.MaxCharges = root.GetInt("MaxCharges", item.Charges);
        item.Upgrades = root.GetInt("Upgrades");
        item.Stolen = root.GetBool("Stolen");
        ReadUpgradeFields(item, root);
        item.Properties.AddRange(root.GetList("PropertiesList").Select(ReadProperty));

        // With no owner, the item exists in the world but is in no inventory.
        if (owner != null) AddToInventory(item, owner, isNew: isNew);
        return item;
    }

    /// <summary>
    /// A fresh item created as a separate object — a placeable's contents, a pazaak side deck the
    /// first time it is found — and then acquired by its owner (area-runtime.md).
    /// </summary>
    public static ItemObject? CreateOnObject(GameWorld world, string resRef, int stackSize, GameObject owner,
                                             bool isNew = false, bool feedback = false, bool events = false)
        => CreateOnObject(world, resRef, stackSize, owner, out _, out _, isNew, feedback, events);

    public static ItemObject? CreateOnObject(GameWorld world, string resRef, int stackSize, GameObject owner,
                                             out ItemObject? incoming, out int count,
                                             bool isNew = false, bool feedback = false, bool events = false)
    {
        incoming = null; count = 0;
        // The item is built unplaced so that Acquire, not Create, decides where it goes.
        var item = Create(world, resRef, stackSize, null);
        if (item == null) return null;
        item.Dropable = true;
        // The item and its count are captured before Acquire, because a merge may shrink or
        // destroy the item.
        incoming = item; count = item.StackSize;
        Acquire(item, owner, isNew, feedback, merge: true, events: events, from: null, result: out var result);
        // When nothing holds the result (it was consumed, or the owner has no inventory) and the
        // item still lives, it is destroyed so that no unheld object remains.
        if (result == null && !item.Destroyed) world.Destroy(item);
        return result;
    }

    /// <summary>
    /// Splits off `count` from a stack into a copy, or returns the item itself if it is not split
    /// (koteor-reference/world/inventory-and-items.md, "Copying and splitting stacks").
    /// </summary>
    public static ItemObject Split(GameWorld world, ItemObject item, int count)
    {
        // A count of 0 or less, or one covering the whole stack, returns the same object. Callers
        // cannot assume they get a new item.
        if (count <= 0 || count >= item.StackSize) return item;
        // Splitting 3 from a stack of 10 gives a copy of 3 and leaves 7 on the original.
        var copy = Copy(world, item, count);
        item.StackSize -= count;
        return copy;
    }

    public static ItemObject Copy(GameWorld world, ItemObject item, int stackSize)
    {
        var copy = world.Add(id => new ItemObject(id, item.Tag) {
            Name = item.Name, TemplateResRef = item.TemplateResRef, BaseItem = item.BaseItem,
            Description = item.Description, ModelVariation = item.ModelVariation,
            BodyVariation = item.BodyVariation, TextureVariation = item.TextureVariation,
            AddCost = item.AddCost
        });
        // The copy shares its Source struct with the original. Possessor, NewItem and Infinite are
        // not copied, and the copy sits in no inventory.
        copy.Source = item.Source;
        copy.StackSize = stackSize;
        copy.Dropable = item.Dropable;
        copy.Charges = item.Charges;
        copy.MaxCharges = item.MaxCharges;
        copy.Plot = item.Plot;
        copy.NonEquippable = item.NonEquippable;
        copy.Stolen = item.Stolen;
        copy.Identified = item.Identified;
        copy.Upgrades = item.Upgrades;
        copy.UpgradeLevel = item.UpgradeLevel;
        // This fills the copy's existing slot array, which must be at least as long as the
        // original's.
        item.UpgradeSlots.CopyTo(copy.UpgradeSlots, 0);
        // Each property is copied with `with`, so editing the copy's properties leaves the
        // original untouched.
        copy.Properties.AddRange(item.Properties.Select(p => p with { }));
        return copy;
    }

    /// <summary>
    /// An object's carried list: a creature's repository in its world (or its own inventory when it
    /// has no world), a placeable's or a store's contents; null for anything else.
    /// </summary>
    public static List<ItemObject>? InventoryOf(GameObject? obj) => obj switch {
        CreatureObject c => c.World is { } w ? w.RepositoryOf(c) : c.Inventory,
        PlaceableObject p => p.Inventory,
        StoreObject s => s.Inventory,
        _ => null
    };

    public static bool AddToInventory(ItemObject item, GameObject owner,
                                      bool isNew = false, bool feedback = false, bool merge = true,
                                      bool events = false, GameObject? from = null)
        => Acquire(item, owner, isNew, feedback, merge, events, from, out _);

    /// <summary>
    /// Acquisition into a creature's inventory or into a repository — a placeable, a store, or the
    /// party's (party-inventory.md). Credits, pazaak cards and counter items (chemicals, components)
    /// reaching a creature are consumed: credits become gold, cards fill the side-deck collection and
    /// counters become bulk counters. Returns whether the item was inserted as a new entry.
    /// </summary>
    static bool Acquire(ItemObject item, GameObject owner,
                        bool isNew, bool feedback, bool merge, bool events, GameObject? from,
                        out ItemObject? result)
    {
        result = null;
        var world = owner.World;
        // The removal sound plays only when the item arrives from a different holder. Moving an
        // item to the holder that already has it stays silent.
        if (world?.Get(item.Possessor) != owner) world?.PlayWornRemovalSound(item);
        // The item leaves its old holder before anything else happens, so it is never in two
        // lists. An item that is then consumed or destroyed is already detached.
        Detach(item, world);
        // A creature on the party repository goes entirely through AddToParty; none of the code
        // below applies to it.
        if (owner is CreatureObject creature && world != null && world.UsesPartyRepository(creature))
            return AddToParty(world, item, creature, isNew, feedback, merge, events, from, out result);
        if (InventoryOf(owner) is not { } inventory) return false;
        // For a store the result is the arriving item from the start, and the `??=` below does not
        // replace it when the item merges.
        if (owner is StoreObject) result = item;
        var baseItems = world!.Data.Get2DA("baseitems");
        // Only creatures consume credits, cards and counter items. A placeable or store keeps them
        // as ordinary items.
        if (owner is CreatureObject receiver) switch (baseItems.GetInt(item.BaseItem, "itemtype")) {
            case CreditsItemType:
                int before = world.GoldOf(receiver);
                world.AddGold(receiver, item.StackSize);
                // The feedback shows the gold change read back through GoldOf, which need not
                // equal the stack size.
                world.CreditsFeedback(receiver, world.GoldOf(receiver) - before);
                world.Destroy(item);
                return false;
            case PazaakCardItemType:
                AcquirePazaakCard(world, receiver, item);
                world.Destroy(item);
                return false;
            case ChemicalsItemType or ComponentsItemType:
                // Without item counters, chemicals and components fall through and are kept as
                // ordinary items.
                if (world.ItemCountersExist) {                   // party-inventory.md 13.5
                    ConvertToCounter(world, item, receiver, receiver);
                    return false;
                }
                break;
        }
        if (merge) {
            // MergeInto can top up earlier stacks and shrink `item` even when it returns null. The
            // leftover is then inserted below as its own entry.
            var into = MergeInto(world, inventory, item, isNew, null);
            if (into != null) {
                if (feedback && owner is CreatureObject rc) world.ItemAcquiredFeedback(into, rc, false);
                result ??= into;
                return false;
            }
        }
        if (isNew) item.NewItem = true;
        result = item;
        // Index 0 puts the newest arrival first.
        inventory.Insert(0, item);
        item.Possessor = owner.Id;
        item.AreaId = owner.AreaId;
        if (feedback && owner is CreatureObject cr) world.ItemAcquiredFeedback(item, cr, true);
        return true;
    }

    /// <summary>A holder's merge target: the first item that can stack with this one, topped up
    /// toward the stacking limit — a new arrival fills whatever it fits before it is placed as an
    /// entry of its own. A merge counts as new only when the arrival is new.</summary>
    static ItemObject? MergeInto(GameWorld world, List<ItemObject> inventory, ItemObject item,
                                 bool isNew, ItemRepository? repository)
    {
        // Worked example with stacking 10, a held stack of 7 and an arrival of 5: 7 + 5 is more
        // than 10, so the held stack becomes 10 and the arrival keeps 2. The scan goes on, and if
        // nothing takes the 2, the result is null and they become a new entry. A missing column
        // gives 1, and then no two items ever merge.
        int stacking = item.BaseInt(world.Data, "stacking") ?? 1;
        foreach (var other in inventory)
            if (!other.Destroyed && CanStack(other, item)) {
                // A full fit destroys the arrival, so the caller continues with the returned stack
                // instead.
                if (other.StackSize + item.StackSize <= stacking) {
                    other.StackSize += item.StackSize;
                    MarkMergedNew(world, other, isNew, repository);
                    world.Destroy(item);
                    return other;
                }
                if (other.StackSize < stacking) {
                    // The arrival shrinks before the stack is filled, because the amount moved is
                    // computed from the stack's old size.
                    item.StackSize -= stacking - other.StackSize;
                    other.StackSize = stacking;
                    MarkMergedNew(world, other, isNew, repository);
                }
            }
        return null;
    }

    static void MarkMergedNew(GameWorld world, ItemObject stack, bool isNew, ItemRepository? repository)
    {
        if (!isNew) return;
        // In TSL a merge does not flag the stack as new, but the repository's new count still
        // rises.
        if (!world.IsTsl) stack.NewItem = true;
        if (repository != null) repository.NewCount++;
    }

    /// <summary>
    /// Acquisition into the party repository (party-inventory.md): credits are consumed, pazaak
    /// cards fill the side-deck collection, counters funnel into the bulk counters, everything else
    /// merges into an equal stack or is inserted in party sort order — unless `merge` is false (the
    /// TakeItem contract, which the serializer uses to restore a save item by item), which inserts
    /// by name. Possession passes to the `acquirer` when there is one. `feedback` false marks the
    /// ambient cases that draw no message. Returns whether the item became a new entry of the
    /// repository; a merged arrival continues as the existing item.
    /// </summary>
    internal static bool AddToParty(GameWorld world, ItemObject item, CreatureObject? acquirer,
                                    bool isNew, bool feedback, bool merge,
                                    bool events = false, GameObject? from = null)
        => AddToParty(world, item, acquirer, isNew, feedback, merge, events, from, out _);

    internal static bool AddToParty(GameWorld world, ItemObject item, CreatureObject? acquirer,
                                    bool isNew, bool feedback, bool merge,
                                    bool events, GameObject? from, out ItemObject? result)
    {
        result = null;
        var repository = world.PartyRepository;
        var receiver = acquirer ?? world.Leader;
        var baseItems = world.Data.Get2DA("baseitems");
        // With no acquirer and no leader, nothing is consumed, and even credits enter the
        // repository as an item.
        if (receiver != null && baseItems.GetInt(item.BaseItem, "itemtype") is { } itemType)
            switch (itemType) {
            case CreditsItemType:
                int before = world.GoldOf(receiver);
                world.AddGold(receiver, item.StackSize);
                // Credit feedback always goes to the leader, whoever received the gold.
                world.CreditsFeedback(world.Leader, world.GoldOf(receiver) - before);
                world.Destroy(item);
                return false;
            case PazaakCardItemType:
                AcquirePazaakCard(world, receiver, item);
                world.Destroy(item);
                return false;
            case ChemicalsItemType or ComponentsItemType:
                if (world.ItemCountersExist) {                   // party-inventory.md 13.5
                    // The counters belong to the receiver, and the message goes to the leader.
                    ConvertToCounter(world, item, receiver, world.Leader);
                    return false;
                }
                break;
        }
        if (merge) {
            var into = MergeInto(world, repository.Items, item, isNew, repository);
            if (into != null) {
                // Without an acquirer, a merged stack keeps its current possessor and no event is
                // raised.
                if (acquirer != null) {
                    // The acquired event is raised against the stack's previous possessor before
                    // possession moves to the acquirer.
                    if (events && world.Get(into.Possessor) is CreatureObject onto)
                        world.ItemAcquired(into, from ?? onto);
                    world.SetItemPossessor(into, acquirer, feedback, events, from, events);
                }
                result = into;
                return false;
            }
        }
        if (isNew) item.NewItem = true;
        result = item;
        var inventory = repository.Items;
        // A merging insert goes before the first item that sorts after it in party order: base
        // item first, then an ordinal name compare, so "Zeta" sorts before "alpha". A non-merging
        // insert orders by ordinal name only. -1 means no such item, and the item is appended.
        int at = merge ? inventory.FindIndex(other => PartyOrder(other, item) > 0)
                       : inventory.FindIndex(other => string.CompareOrdinal(other.Name, item.Name) > 0);
        inventory.Insert(at < 0 ? inventory.Count : at, item);
        // This counts the flag itself, so an item that arrives already marked new counts even when
        // `isNew` is false.
        if (item.NewItem) repository.NewCount++;
        // Without a receiver, the item keeps its previous area.
        item.AreaId = receiver?.AreaId ?? item.AreaId;
        // Possession passes first to the player, or to the leader, and then to the acquirer. The
        // second call makes the acquirer the final possessor, so keep this order.
        world.SetItemPossessor(item, world.Player ?? world.Leader, feedback, events && feedback, from, false);
        if (acquirer != null) world.SetItemPossessor(item, acquirer, feedback, events, from, events);
        return true;
    }

    /// <summary>Party order: base item, then display name (party-inventory.md "The order").</summary>
    public static int PartyOrder(ItemObject a, ItemObject b)
        => a.BaseItem.CompareTo(b.BaseItem) is var byBase && byBase != 0
            ? byBase : string.CompareOrdinal(a.Name, b.Name);

    static string LoadedTag(GffStruct s) => s.GetString("Tag");

    /// <summary>Whether two items fill the same stack — every content field but the counts must
    /// match, so an item with other upgrades, charges, plot or stolen flag stays its own.</summary>
    public static bool CanStack(ItemObject a, ItemObject b)
        => a.Upgrades == b.Upgrades
            && a.UpgradeSlots.AsSpan().SequenceEqual(b.UpgradeSlots)
            && a.BaseItem == b.BaseItem && a.Plot == b.Plot && a.Charges == b.Charges
            && a.Stolen == b.Stolen
            && a.ModelVariation == b.ModelVariation && a.BodyVariation == b.BodyVariation
            && a.TextureVariation == b.TextureVariation
            && a.Tag == b.Tag && a.Name == b.Name
            && a.Properties.SequenceEqual(b.Properties);

    /// <summary>Chemicals and components become the owner's bulk counters (party-inventory.md 13.4);
    /// the counter's feedback message goes to the recipient.</summary>
    static void ConvertToCounter(GameWorld world, ItemObject item, CreatureObject owner, GameObject recipient)
    {
        // Any item that is not chemicals is counted as components.
        bool chemicals = item.BaseInt(world.Data, "itemtype") == ChemicalsItemType;
        int total = chemicals ? world.AddItemChemicals(owner, item.StackSize, false)
                              : world.AddItemComponents(owner, item.StackSize, false);
        world.CounterFeedback(recipient, chemicals ? GameWorld.AcquiredChemicalsStrRef : GameWorld.AcquiredComponentsStrRef, total);
        // Only the log line depends on this flag; the conversion happens regardless.
        if (world.SilentCounterConversion)
            world.Log($"[party] {item.Tag} x{item.StackSize} from an older Pelbenia save: now {total} {(chemicals ? "chemicals" : "components")} (party-inventory.md 13.4 step 5)");
        world.Destroy(item);
    }

    static void AcquirePazaakCard(GameWorld world, CreatureObject owner, ItemObject card)
    {
        var game = world.Data.Install.Game;
        int kind = Pazaak.PazaakCards.KindOfItem(card.ModelVariation, game);
        // A kind outside the collection's length adds to no count, yet the caller still destroys
        // the card.
        if (kind < world.Party.PazaakCards.Length) world.Party.PazaakCards[kind] += card.StackSize;
        var baseItems = world.Data.Get2DA("baseitems");
        // party-inventory.md 13.4 step 4d: a card found while no side deck is held brings one along
        var repository = world.RepositoryOf(owner);
        // The side deck template is not a pazaak card, so acquiring it goes through Acquire
        // without coming back here.
        if (!repository.Exists(i => !i.Destroyed
                && baseItems.GetInt(i.BaseItem, "itemtype") == PazaakSideDeckItemType))
            Create(world, PazaakSideDeckTemplate, 0, owner);
    }

    /// <summary>
    /// Detaches an item from whoever holds it: out of a creature's repository and off its equipment
    /// (raising the equipment-changed event) or out of the holder's inventory.
    /// </summary>
    public static void Detach(ItemObject item, GameWorld? world)
    {
        // A holder that is not in the world leaves every list and the possessor untouched.
        var holder = world?.Get(item.Possessor);
        if (holder == null) return;
        if (holder is CreatureObject creature) {
            world!.RemoveFromRepository(creature, item);
            // The matching slots are copied to a list first, because removing from Equipment while
            // enumerating it would throw. An item in several slots raises the event once per slot.
            foreach (int slot in creature.Equipment.Where(kv => kv.Value == item)
                                         .Select(kv => kv.Key).ToList()) {
                creature.Equipment.Remove(slot);
                SlotChanged(world!, creature, slot, item, null);
                if (slot == InventorySlots.Body) BodyItemAppearance.Unequipped(world!, creature);    // party-inventory.md 10
                creature.RaiseEquipmentChanged();
            }
        } else InventoryOf(holder)?.Remove(item);
        // The possessor is reset only after the lookups above, which need the old value.
        item.Possessor = GameWorld.Invalid;
    }

    /// <summary>Slot bits from a baseitems row's equipableslots.</summary>
    public static IEnumerable<int> AllowedSlots(GameWorld world, ItemObject item)
    {
        // A missing field yields no slots at all.
        string? field = world.Data.Get2DA("baseitems").GetString(item.BaseItem, "equipableslots");
        if (field == null) yield break;
        // The field may be hex with a "0x" prefix, so "0x30" gives slots 4 and 5, or decimal.
        // Unparseable decimal gives 0, meaning no slots; bad hex makes Convert throw
        // FormatException. Only bits 0 to 19 are read.
        int bits = field.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(field[2..], 16) : int.TryParse(field, out int n) ? n : 0;
        for (int slot = 0; slot < 20; slot++)
            if ((bits & (1 << slot)) != 0) yield return slot;
    }

    /// <summary>
    /// Equips into a slot from the item's equipableslots mask, or the first of them; the slot's
    /// previous item returns to the holder's inventory. `power` false skips the slot-change
    /// consequences. Fails on a slot the item does not fit.
    /// </summary>
    public static bool Equip(GameWorld world, CreatureObject creature, ItemObject item,
                             int? slot = null, bool power = true, bool instant = false)
    {
        var slots = AllowedSlots(world, item).ToList();
        // With no allowed slots the target is -1, and the check below fails because the list is
        // empty.
        int target = slot ?? (slots.Count > 0 ? slots[0] : -1);
        // The test uses the slot's hand, so a second-set slot is checked against its first-set
        // bit.
        if (item.NonEquippable || !slots.Contains(InventorySlots.HandOf(target))
            || (InventorySlots.IsSecondSet(target) && !world.WeaponSetsEnabled)) return false;
        // Detaching first moves an item that is already equipped elsewhere, instead of leaving it
        // in two slots.
        Detach(item, world);
        if (creature.Equipment.TryGetValue(target, out var previous)) {
            creature.Equipment.Remove(target);
            // The displaced item goes back through AddToInventory, so it can merge into an equal
            // stack.
            AddToInventory(previous, creature);
            if (target == 1) BodyItemAppearance.Unequipped(world, creature);
        }
        creature.Equipment[target] = item;
        item.Possessor = creature.Id;
        item.AreaId = creature.AreaId;
        // `previous` is null when the slot was empty.
        if (power) SlotChanged(world, creature, target, previous, item, instant);
        if (target is 4 or 5) creature.HandItemEquipped(item);
        creature.RaiseEquipmentChanged();
        // Forfeits apply only to the first set, and only when `power` is true.
        if (power && !InventorySlots.IsSecondSet(target)) world.ForfeitOnEquip(creature, item, target);
        if (target == 1) BodyItemAppearance.Equipped(world, creature, item, loading: !power);
        return true;
    }

    /// <summary>
    /// The consequences of a slot change: a hand slot reports the weapon change, the body slot
    /// rebuilds the body (party-inventory.md "slot ordering").
    /// </summary>
    static void SlotChanged(GameWorld world, CreatureObject creature, int slot,
                            ItemObject? removed, ItemObject? added, bool instant = false)
    {
        if (world == null) return;
        // removing an itemtype 44 item while sneaking ends stealth (party-inventory.md 12.5)
        if (removed is { } went && creature.StealthMode && went.BaseInt(world.Data, "itemtype") == 44)
            world.ToggleStealthActivity(creature);
        if (slot is InventorySlots.RightWeapon or InventorySlots.LeftWeapon) {
            world.HandItemChanged(creature, removed, added, instant);
            world.RecordHandChange(creature, slot, removed, instant);
        } else if (slot == InventorySlots.Body)
            world.BodyRebuilt(creature);
    }

    /// <summary>Unequipping reproduces moving the item into the inventory, which merges stacks
    /// (party-inventory.md "Moving an item"); `merge` false keeps it as an entry of its own.</summary>
    public static void Unequip(GameWorld world, CreatureObject creature, ItemObject item, bool merge = true)
    {
        // An item that is not equipped is left where it is.
        if (creature.Equipment.ContainsValue(item)) AddToInventory(item, creature, merge: merge);
    }

    /// <summary>Whether a saved item entry is an instance rather than a blueprint reference:
    /// it carries `BaseItem` and no `InventoryRes`/`EquippedRes` (fields-and-enums.md).</summary>
    public static bool IsInstance(GffStruct entry) => entry.Contains("BaseItem")
        && !entry.Contains("InventoryRes") && !entry.Contains("EquippedRes");

    /// <summary>
    /// An item built from a save's item instance (area-runtime.md). The instance's `ObjectId` is
    /// kept when it is free, so store and creature item lists referring to it by id still resolve.
    /// </summary>
    public static ItemObject FromInstance(GameWorld world, GffStruct s, string? template = null)
    {
        uint id = (uint)s.GetInteger("ObjectId");
        // The forced id is set only when the saved id is nonzero and free. It affects only the Add
        // below and is cleared right after it.
        if (id != 0 && !world.IdTaken(id)) world.ForcedId = id;
        // A null or empty template falls back to the restoring map, and then to "".
        var item = world.Add(newId => new ItemObject(newId, LoadedTag(s)) {
            Name = s.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "",
            // an explicit template wins, else the one recorded for this id while restoring (area-runtime.md 5)
            TemplateResRef = template?.Length > 0
                ? template
                : world.RestoringTemplates?.GetValueOrDefault(id) ?? "",
            BaseItem = s.GetInt("BaseItem"),
            Description = (s.GetLocString("DescIdentified")
                ?? s.GetLocString("Description"))?.Resolve(world.Data.Tlk) ?? "",
            ModelVariation = s.GetInt("ModelVariation"),
            BodyVariation = s.GetInt("BodyVariation"),
            TextureVariation = s.GetInt("TextureVar"),
            AddCost = (int)s.GetInteger("AddCost")
        });
        world.ForcedId = null;
        item.Source = s;
        // a blueprint default of 0 is not a valid stack size (inventory-and-items.md)
        item.StackSize = Math.Max(1, s.GetInt("StackSize", 1));
        item.Plot = s.GetBool("Plot");
        item.Identified = s.GetBool("Identified");
        // Missing Charges defaults to 50, and MaxCharges defaults to whatever Charges became.
        item.Charges = s.GetInt("Charges", 50);
        item.MaxCharges = s.GetInt("MaxCharges", item.Charges);
        item.Upgrades = s.GetInt("Upgrades");
        item.Stolen = s.GetBool("Stolen");
        item.Dropable = s.GetBool("Dropable");
        item.NonEquippable = s.GetBool("NonEquippable");
        item.NewItem = s.GetBool("NewItem");
        item.Infinite = s.GetBool("Infinite");
        // Locals are restored only when the entry carries a SWVarTable struct.
        if (s.GetStruct("SWVarTable") != null) ModuleSave.RestoreLocals(item, s);
        ReadUpgradeFields(item, s);
        item.Properties.AddRange(s.GetList("PropertiesList").Select(ReadProperty));
        return item;
    }

    /// <summary>
    /// When absent, Useable defaults to true, and UpgradeType and PropUpgrade default to 255.
    /// </summary>
    internal static ItemProperty ReadProperty(GffStruct p) => new(
        p.GetInt("PropertyName"), p.GetInt("Subtype"), p.GetInt("CostTable"),
        p.GetInt("CostValue"), p.GetInt("Param1"), p.GetInt("Param1Value")) {
        Useable = p.GetInt("Useable", 1) != 0,
        UpgradeType = p.GetInt("UpgradeType", 255),
        PropUpgrade = p.GetInt("PropUpgrade", 255)
    };

    internal static void ReadUpgradeFields(ItemObject item, GffStruct s)
    {
        item.UpgradeLevel = s.GetInt("UpgradeLevel");
        // Six slots, with -1 where a field is absent. CanStack compares these arrays, so a missing
        // field and an explicit -1 stack alike.
        for (int i = 0; i < 6; i++)
            item.UpgradeSlots[i] = s.GetInt($"UpgradeSlot{i}", -1);
    }

    /// <summary>
    /// A template's starting gear, or a save's instances of it: ItemList into the inventory,
    /// Equip_ItemList into the slot its struct type's bit indexes. A creature keeps instances
    /// directly, sorting second-set ones into their saved set slots; any other holder acquires
    /// them (area-runtime.md).
    /// </summary>
    public static void LoadTemplateItems(GameWorld world, GameObject owner, GffStruct template)
    {
        // items of restored weapon sets, equipped after the first set
        List<(ItemObject Item, int Slot)>? secondSetHand = null;
        foreach (var entry in template.GetList("ItemList")) {
            if (IsInstance(entry)) {
                // A first-set instance whose saved id already belongs to a live object is not
                // rebuilt. That object is re-added only when this creature holds it.
                if (owner is CreatureObject c && ModuleSave.SecondSetSlot(entry) == null
                        && InUseSavedItem(world, entry) is { } kept) {
                    if (kept is ItemObject k && k.Possessor == c.Id) ReaddPossessedItem(k, c);
                    continue;
                }
                var item = FromInstance(world, entry);
                // Second-set items wait until the first-set equipment is in place. With weapon
                // sets disabled, they go into the inventory instead.
                if (owner is CreatureObject
                    && ModuleSave.SecondSetSlot(entry) is { } set && world.WeaponSetsEnabled)
                    (secondSetHand ??= new()).Add((item, set));
                else if (owner is CreatureObject) {
                    // A creature's saved instances are inserted without merging, each at index 0,
                    // so the last listed entry ends up first.
                    item.NewItem = true;
                    InventoryOf(owner)?.Insert(0, item);
                    item.Possessor = owner.Id;
                    item.AreaId = owner.AreaId;
                }
                else AddLoadedToHolder(item, owner, isNew: true);
            } else {
                // A stack size of 0 takes the blueprint's own size.
                var item = Create(world, entry.GetString("InventoryRes"), 0, null);
                if (item == null) continue;
                item.Dropable = entry.GetInt("Dropable") != 0;
                if (owner is CreatureObject) AddToInventory(item, owner);
                else AddLoadedToHolder(item, owner, isNew: false);
            }
        }
        if (owner is not CreatureObject creature) return;
        foreach (var entry in template.GetList("Equip_ItemList")) {
            // The slot is the index of the lowest set bit of the struct type, so type 0x2 gives
            // slot 1. A type of 0 gives 32.
            int slot = BitOperations.TrailingZeroCount(entry.StructType);
            bool instance = IsInstance(entry);
            var item = instance ? FromInstance(world, entry) : Create(world, entry.GetString("EquippedRes"), 0, null);
            if (item == null) continue;
            item.Dropable = entry.GetInt("Dropable") != 0;
            // CanEquipAtLoad may rewrite `slot`, so the body test and the equip below use the
            // resolved slot.
            if (!CanEquipAtLoad(world, creature, item, ref slot)) {
                if (slot == InventorySlots.Body) creature.NeedsDefaultClothes = true;
                // an item that may not stay equipped goes into the inventory (party-inventory.md 10)
                AddUnequippedAtLoad(item, creature, instance);
                continue;
            }
            // A later entry that resolves to an occupied slot displaces the earlier item into the
            // inventory, treated with this entry's instance flag.
            if (creature.Equipment.Remove(slot, out var previous)) AddUnequippedAtLoad(previous, creature, instance);
            creature.Equipment[slot] = item;
            item.Possessor = creature.Id;
            item.AreaId = creature.AreaId;
        }
        if (secondSetHand != null)
            foreach (var (set2, set2slot) in secondSetHand) RestoreSecondSetItem(world, creature, set2, set2slot, toInventory: true);
        var body = creature.Equipment.GetValueOrDefault(InventorySlots.Body);
        // The body appearance is applied only when the save records no true appearance.
        if (body != null && ModuleSave.SavedTrueAppearance(template) is null) BodyItemAppearance.Equipped(world, creature, body, loading: true);    // party-inventory.md 10
        world.SyncEquippedItemEffects(creature, loading: true);          // the merged effects behind the loaded equipment
    }

    /// <summary>A non-creature holder's loaded item is acquired like any arrival; when it merges
    /// into an existing stack, the world is told of the merge (area-runtime.md 5, store-runtime.md).</summary>
    static void AddLoadedToHolder(ItemObject item, GameObject owner, bool isNew)
    {
        // The world is told only when Acquire inserted nothing new and returned a different
        // object, meaning a merge. A consumed item returns null and is skipped.
        if (Acquire(item, owner, isNew, feedback: false, merge: true, events: false, from: null, out var result)
                || result is null || result == item) return;
        owner.World?.LoadMergeAcquired(result, owner);
    }

    /// <summary>The object already living under an entry's saved ObjectId, or null when the id is
    /// unset or free.</summary>
    static GameObject? InUseSavedItem(GameWorld world, GffStruct entry)
    {
        uint id = (uint)entry.GetInteger("ObjectId");
        return id != 0 && world.IdTaken(id) ? world.Get(id) : null;
    }

    /// <summary>An item already possessed by the holder: back into its inventory unless it is
    /// there or equipped already.</summary>
    static void ReaddPossessedItem(ItemObject item, CreatureObject holder)
    {
        var inventory = InventoryOf(holder);
        if (inventory == null || inventory.Contains(item) || holder.Equipment.ContainsValue(item)) return;
        // A re-added item goes first and is flagged new, matching the other loaded instances.
        item.NewItem = true;
        inventory.Insert(0, item);
        item.AreaId = holder.AreaId;
    }

    /// <summary>Re-equips an item into the second-set slot its save names, when it fits there and
    /// the slot is free (area-runtime.md, armor-and-weapon-sets.md); otherwise, with `toInventory`,
    /// it goes into the inventory.</summary>
    internal static bool RestoreSecondSetItem(GameWorld world, CreatureObject creature, ItemObject item, int slot,
                                              bool toInventory)
    {
        // Resolution may move the slot to the second set's right hand. The final slot must still
        // be in the second set and empty.
        if (CanEquipAtLoad(world, creature, item, ref slot) && InventorySlots.IsSecondSet(slot)
                && !creature.Equipment.ContainsKey(slot)) {
            Detach(item, world);
            creature.Equipment[slot] = item;
            item.Possessor = creature.Id;
            item.AreaId = creature.AreaId;
            return true;
        }
        if (toInventory) AddUnequippedAtLoad(item, creature, instance: true);
        return false;
    }

    /// <summary>An item that could not stay equipped at load, joining the inventory: a blueprint
    /// item is acquired normally, a saved instance goes first and new.</summary>
    static void AddUnequippedAtLoad(ItemObject item, CreatureObject creature, bool instance)
    {
        // A blueprint item is acquired with merging; a saved instance is inserted as an entry of
        // its own.
        if (!instance) { AddToInventory(item, creature); return; }
        item.NewItem = true;
        InventoryOf(creature)?.Insert(0, item);
        item.Possessor = creature.Id;
        item.AreaId = creature.AreaId;
    }

    /// <summary>
    /// Whether a saved item may stay equipped: non-equippable and forbidden items are released, and
    /// `slot` is resolved like in-game against the weapons already held and must fit the item's
    /// slot mask (armor-and-weapon-sets.md, party-inventory.md 9.5 and 10).
    /// </summary>
    public static bool CanEquipAtLoad(GameWorld world, CreatureObject creature, ItemObject item, ref int slot)
    {
        // Limitations are checked before the slot. FitWeaponSlot may rewrite `slot` before
        // FitsSlot tests it against the mask.
        if (item.NonEquippable || !ItemLimitations.CanEquip(world, creature, item)) return false;
        return FitWeaponSlot(world, creature, item, ref slot) != 0 && FitsSlot(world, item, slot);
    }

    /// <summary>Whether the item may go in the slot: its mask has the slot's hand, and the second set
    /// only when weapon sets are enabled.</summary>
    public static bool FitsSlot(GameWorld world, ItemObject item, int slot)
    {
        // A second-set slot fits only when weapon sets are enabled, and only through its first-set
        // hand bit.
        if (InventorySlots.IsSecondSet(slot) && !world.WeaponSetsEnabled) return false;
        int hand = InventorySlots.HandOf(slot);
        foreach (int s in AllowedSlots(world, item))
            if (s == hand) return true;
        return false;
    }

    /// <summary>0 forbidden, otherwise the hand resolution's result; slots other than the hands fit as given.</summary>
    public static int FitWeaponSlot(GameWorld world, CreatureObject creature, ItemObject item, ref int slot)
    {
        if (InventorySlots.IsSecondSet(slot)) return ResolveWeaponSlot2(world, creature, item, ref slot);
        // Slots other than the hands return 1 and keep the slot as given.
        return slot is InventorySlots.RightWeapon or InventorySlots.LeftWeapon ? ResolveWeaponSlot(world, creature, item, ref slot) : 1;
    }

    /// <summary>
    /// Resolves a hand slot against the weapons already held: 0 forbidden, 1 as given, 2 the other
    /// hand, or the both-hands code when the item takes over both; `slot` may be rewritten to the
    /// right hand.
    /// </summary>
    public static int ResolveWeaponSlot(GameWorld world, CreatureObject creature,
                                        ItemObject item, ref int slot)
        => ResolveWeaponSlot(world, creature, item, ref slot, InventorySlots.RightWeapon, InventorySlots.LeftWeapon, 3);

    /// <summary>
    /// The second set resolves against slots 18 and 19 and returns 4 as its both-hands code; the
    /// first set uses 4, 5 and 3.
    /// </summary>
    public static int ResolveWeaponSlot2(GameWorld world, CreatureObject creature,
                                         ItemObject item, ref int slot)
        => ResolveWeaponSlot(world, creature, item, ref slot, InventorySlots.RightWeapon2, InventorySlots.LeftWeapon2, 4);

    static int ResolveWeaponSlot(GameWorld world, CreatureObject creature,
                                 ItemObject item, ref int slot, int rightSlot, int leftSlot, int clearBoth)
    {
        creature.Equipment.TryGetValue(rightSlot, out var right);
        creature.Equipment.TryGetValue(leftSlot, out var left);
        var baseItems = world.Data.Get2DA("baseitems");
        int Wield(ItemObject i) => baseItems.GetInt(i.BaseItem, "weaponwield") ?? 0;
        bool Ranged(ItemObject i) => baseItems.GetInt(i.BaseItem, "rangedweapon") is { } r && r != 0;

        // An empty right hand with something in the left is forbidden. With both hands empty the
        // item goes to the right hand and returns 1.
        if (right == null) { if (left != null) return 0; slot = rightSlot; return 1; }
        // Weaponwield 3, 5 or 6 counts as two-handed. A missing value counts as 0.
        bool twoHanded = Wield(item) is 3 or 5 or 6;
        if (left == null) {
            if (twoHanded) { slot = rightSlot; return clearBoth; }
            // With only the right hand held, an item that differs in ranged-ness, or a right
            // weapon whose wield is not 1, 2 or 4, returns 2 with the right slot.
            if (Ranged(item) != Ranged(right) || Wield(right) is not (1 or 2 or 4))
                { slot = rightSlot; return 2; }
            // A request for the left hand returns 1; anything else returns 2.
            return slot == leftSlot ? 1 : 2;
        }
        if (twoHanded) { slot = rightSlot; return clearBoth; }
        // With both hands held, an item of the same ranged kind as the right weapon returns 2 and
        // keeps the slot as given.
        if (Ranged(item) == Ranged(right)) return 2;
        slot = rightSlot;
        return clearBoth;
    }

    /// <summary>The onscreen model for a held item at a baseitems row, or null: the gendered
    /// model by "_M"/"_F" when it exists, then the fallback field (renderer.js
    /// getItemModel).</summary>
    public static string? ClientModel(GameData data, int baseItem, int modelVariation, bool female)
    {
        var table = data.Get2DA("baseitems");
        if (table.GetString(baseItem, "itemclass") is { Length: > 0 } itemClass) {
            // Worked example with itemclass "ABC", gender-specific, female, variation 7: the name
            // is "abc_f_007". When not gender-specific it is "abc_007".
            int genderSpecific = table.GetInt(baseItem, "genderspecific") ?? 0;
            string gender = genderSpecific == 0 ? "" : female ? "_F" : "_M";
            string model = $"{itemClass}{gender}_{modelVariation:D3}".ToLowerInvariant();
            // The composed name is used only when the MDL exists; otherwise the lowercased
            // defaultmodel is used, or null when it is empty.
            if (data.Resources.Contains(new ResourceId(model, ResourceType.Mdl))) return model;
        }
        return table.GetString(baseItem, "defaultmodel") is { Length: > 0 } fallback
            ? fallback.ToLowerInvariant() : null;
    }

    /// <summary>The held weapon model: modeltype 0 (createcharacter.js).</summary>
    public static string? WeaponModel(GameWorld world, ItemObject item)
        => WeaponModel(world.Data, item.BaseItem, item.ModelVariation);

    public static string? WeaponModel(GameData data, int baseItem, int modelVariation)
    {
        var table = data.Get2DA("baseitems");
        // A missing modeltype also returns null, because null is not equal to 0.
        if (table.GetInt(baseItem, "modeltype") != 0) return null;
        // The variation is raised to at least 1, so 0 gives "_001". The model's existence is not
        // checked here.
        return table.GetString(baseItem, "itemclass") is { } itemClass
            ? $"{itemClass}_{Math.Max(1, modelVariation):D3}".ToLowerInvariant() : null;
    }

    /// <summary>The inventory icon stem (tutorial.js getIconResName): modeltype 1 items number by
    /// texture variation, everything else by model variation.</summary>
    public static string? Icon(GameWorld world, ItemObject item)
        => Icon(world.Data, item.BaseItem, item.ModelVariation, item.TextureVariation);

    public static string? Icon(GameData data, int baseItem, int modelVariation, int textureVariation)
    {
        var table = data.Get2DA("baseitems");
        string? itemClass = table.GetString(baseItem, "itemclass");
        // A missing modeltype numbers the icon by model variation.
        int variation = table.GetInt(baseItem, "modeltype") == 1 ? textureVariation : modelVariation;
        if (itemClass != null) {
            // The composed icon is used only when the texture exists. The defaulticon fallback is
            // returned as stored and may be null.
            string icon = $"i{itemClass}_{Math.Max(1, variation):D3}".ToLowerInvariant();
            if (data.TextureExists(icon)) return icon;
        }
        return table.GetString(baseItem, "defaulticon");
    }
}
