using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>Item mechanics — UTI loading, instances restored from a save, acquisition, equipment and item models.</summary>
public static class ItemRules
{
    /// <summary>
    /// The baseitems.2da <c>itemtype</c> for credit chits: a pickup is not an inventory item — it
    /// counts into the credits and gives credits feedback.
    /// </summary>
    public const int CreditsItemType = 23;

    /// <summary>
    /// The baseitems.2da <c>itemtype</c> for chemicals: on TSL a pickup is converted into the
    /// chemicals counter instead of joining the items list.
    /// </summary>
    public const int ChemicalsItemType = 50;

    /// <summary>The baseitems.2da <c>itemtype</c> for components (TSL: converted into the components counter).</summary>
    public const int ComponentsItemType = 51;

    /// <summary>
    /// The baseitems.2da <c>itemtype</c> for a pazaak card: an acquired card goes to the pazaak
    /// collection instead of the items list.
    /// </summary>
    public const int PazaakCardItemType = 42;

    /// <summary>
    /// The baseitems.2da <c>itemtype</c> for the collection's side-deck register item
    /// (<c>g_i_pazsidebd001</c>): created into the owner's repository on the first card acquired.
    /// </summary>
    public const int PazaakSideDeckItemType = 43;

    /// <summary>The template of <see cref="PazaakSideDeckItemType"/>'s register item.</summary>
    public const string PazaakSideDeckTemplate = "g_i_pazsidebd001";

    /// <summary>The baseitems.2da value in <paramref name="column"/> for the item's base item, or 0 when none is set.</summary>
    public static int BaseColumn(GameWorld world, ItemObject item, string column)
        => item?.BaseInt(world.Data, column) ?? 0;

    /// <summary>Reads the UTI template and builds an item from it; null when the resref is empty or the template isn't found.</summary>
    public static ItemObject Create(GameWorld world, string resRef, int stackSize, GameObject owner, bool isNew = false)
    {
        var file = resRef.Length != 0 ? world.Data.TryReadGff(resRef, ResourceType.Uti) : null;
        return file == null ? null : Create(world, resRef, file.Root, stackSize, owner, isNew);
    }

    /// <summary>
    /// Builds an item object from a UTI (or UTI-shaped) root. <paramref name="resRef"/> is the
    /// template it came from. <b>Assigns a fresh id</b>: for the item of a save use
    /// <see cref="FromInstance"/>, which keeps the recorded id.
    /// </summary>
    public static ItemObject Create(GameWorld world, string resRef, GffStruct root, int stackSize, GameObject owner, bool isNew = false)
    {
        var item = world.Add(id => new ItemObject(id, LoadedTag(root))
        {
            Name = root.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "",
            TemplateResRef = resRef.ToLowerInvariant(),
            BaseItem = root.GetInt("BaseItem", 0),
            // DescIdentified is preferred; Description is the fallback.
            Description = (root.GetLocString("DescIdentified") ?? root.GetLocString("Description"))?.Resolve(world.Data.Tlk) ?? "",
            ModelVariation = root.GetInt("ModelVariation", 0),
            BodyVariation = root.GetInt("BodyVariation", 0),
            TextureVariation = root.GetInt("TextureVar", 0),
            AddCost = (int)root.GetInteger("AddCost", 0),
        });
        item.Source = root;
        // A positive count overrides the template's StackSize.
        item.StackSize = Math.Max(1, stackSize > 0 ? stackSize : root.GetInt("StackSize", 1));
        item.Plot = root.GetBool("Plot", false);
        item.Identified = root.GetBool("Identified", false);
        item.Charges = root.GetInt("Charges", 50);
        item.MaxCharges = root.GetInt("MaxCharges", item.Charges);
        item.Upgrades = root.GetInt("Upgrades", 0);
        item.Stolen = root.GetBool("Stolen", false);
        ReadUpgradeFields(item, root);
        item.Properties.AddRange(root.GetList("PropertiesList").Select(ReadProperty));
        if (owner != null)
            AddToInventory(item, owner, isNew);
        return item;
    }

    /// <summary>
    /// GiveItem on <b>any</b> object: clones a template and puts it into the object's inventory.
    /// <paramref name="stackSize"/> ≤ 0 keeps the template's.
    /// </summary>
    public static ItemObject CreateOnObject(GameWorld world, string resRef, int stackSize, GameObject owner,
        bool isNew = false, bool feedback = false, bool events = false)
        => CreateOnObject(world, resRef, stackSize, owner, out _, out _, isNew, feedback, events);

    /// <summary>
    /// As above, also handing out the incoming instance and its full (pre-merge) stack size. The
    /// incoming instance may no longer exist once this returns — a stack merge or a conversion
    /// destroys it — and the return value is then the instance the inventory holds, or null.
    /// </summary>
    public static ItemObject CreateOnObject(GameWorld world, string resRef, int stackSize, GameObject owner,
        out ItemObject incoming, out int count, bool isNew = false, bool feedback = false, bool events = false)
    {
        incoming = null;
        count = 0;
        var item = Create(world, resRef, stackSize, null);
        if (item == null) return null;
        item.Dropable = true;
        incoming = item;
        count = item.StackSize;
        Acquire(item, owner, isNew, feedback, true, events, null, out var accepted);
        if (accepted == null && !item.Destroyed)
            world.Destroy(item);
        return accepted;
    }

    /// <summary>
    /// Splits <paramref name="count"/> off a stack into a new copy. A zero count, or a count covering
    /// the whole stack, returns the item itself.
    /// </summary>
    public static ItemObject Split(GameWorld world, ItemObject item, int count)
    {
        if (count <= 0 || count >= item.StackSize) return item;
        var split = Copy(world, item, count);
        item.StackSize -= count;
        return split;
    }

    /// <summary>Clones an item under a new id with the given stack size.</summary>
    public static ItemObject Copy(GameWorld world, ItemObject item, int stackSize)
    {
        var copy = world.Add(id => new ItemObject(id, item.Tag)
        {
            Name = item.Name,
            TemplateResRef = item.TemplateResRef,
            BaseItem = item.BaseItem,
            Description = item.Description,
            ModelVariation = item.ModelVariation,
            BodyVariation = item.BodyVariation,
            TextureVariation = item.TextureVariation,
            AddCost = item.AddCost,
        });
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
        item.UpgradeSlots.CopyTo(copy.UpgradeSlots, 0);
        copy.Properties.AddRange(item.Properties.Select(p => p with { }));
        return copy;
    }

    /// <summary>The items list a generic inventory command on <paramref name="obj"/> acts on — creature
    /// repository, placeable inventory, store stock — or null when the object has none.</summary>
    public static List<ItemObject> InventoryOf(GameObject obj) => obj switch
    {
        CreatureObject c => c.World != null ? c.World.RepositoryOf(c) : c.Inventory,
        PlaceableObject p => p.Inventory,
        StoreObject s => s.Inventory,
        _ => null,
    };

    /// <summary>
    /// Adds an item to an object's inventory: credit chits count into the gold, cards go to the pazaak
    /// collection, chemicals and components (TSL) into their counters, and everything else is merged
    /// into a stack or inserted at the top. Party members use the party repository.
    /// Returns true when the item itself was inserted.
    /// </summary>
    public static bool AddToInventory(ItemObject item, GameObject owner, bool isNew = false, bool feedback = false,
        bool merge = true, bool events = false, GameObject from = null)
        => Acquire(item, owner, isNew, feedback, merge, events, from, out _);

    /// <summary>
    /// <paramref name="result"/> is the instance the inventory now holds: the stack <paramref name="item"/>
    /// joined, or <paramref name="item"/> itself on a fresh add or a store — null when the item was
    /// consumed.
    /// </summary>
    private static bool Acquire(ItemObject item, GameObject owner, bool isNew, bool feedback, bool merge, bool events,
        GameObject from, out ItemObject result)
    {
        result = null;
        var world = owner.World;
        // The worn-removal sound is played only when the item changes possessor. Re-adding an item
        // to its current holder stays silent.
        if (world?.Get(item.Possessor) != owner)
            world?.PlayWornRemovalSound(item);
        // Detaching before the add keeps the item from being listed twice, once in the old holder
        // and once in the new one. It also frees any equipment slot that held it.
        Detach(item, world);
        if (owner is CreatureObject cr && world != null && world.UsesPartyRepository(cr))
            return AddToParty(world, item, cr, isNew, feedback, merge, events, from, out result);
        var inventory = InventoryOf(owner);
        if (inventory == null) return false;
        if (owner is StoreObject)
            result = item;
        var baseItems = world.Data.Get2DA("baseitems");
        if (owner is CreatureObject co)
        {
            switch (baseItems.GetInt(item.BaseItem, "itemtype"))
            {
                case ItemRules.CreditsItemType:
                {
                    int before = world.GoldOf(co);
                    world.AddGold(co, item.StackSize);
                    world.CreditsFeedback(co, world.GoldOf(co) - before);
                    world.Destroy(item);
                    return false;
                }
                case PazaakCardItemType:
                    AcquirePazaakCard(world, co, item);
                    world.Destroy(item);
                    return false;
                case ChemicalsItemType or ComponentsItemType when world.IsTsl:
                    ConvertToCounter(world, item, co, co);
                    return false;
            }
        }
        // MergeInto may shrink the item's StackSize while filling partial stacks. When it returns
        // null, the item is inserted below with only its remainder.
        if (merge && MergeInto(world, inventory, item, isNew, null) is { } stack)
        {
            if (feedback && owner is CreatureObject fc)
                world.ItemAcquiredFeedback(stack, fc, false);
            // For a store, result already holds the incoming item and keeps it. Elsewhere result
            // becomes the stack that absorbed the item.
            result ??= stack;
            return false;
        }
        if (isNew) item.NewItem = true;
        result = item;
        inventory.Insert(0, item);
        item.Possessor = owner.Id;
        item.AreaId = owner.AreaId;
        if (feedback && owner is CreatureObject fc2)
            world.ItemAcquiredFeedback(item, fc2, true);
        return true;
    }

    /// <summary>
    /// Merges <paramref name="item"/> into the first stacks it can join, up to the base item's
    /// <c>stacking</c> cap. Returns the stack that absorbed the whole item (which is then destroyed),
    /// or null when a remainder is left to be inserted.
    /// </summary>
    private static ItemObject MergeInto(GameWorld world, List<ItemObject> inventory, ItemObject item, bool isNew,
        ItemRepository repository)
    {
        // A base item with no stacking value gets a cap of 1. Two items then always total at least
        // 2, so they never merge and each is inserted on its own.
        int cap = item.BaseInt(world.Data, "stacking").GetValueOrDefault(1);
        foreach (var other in inventory)
        {
            if (other.Destroyed || !CanStack(other, item)) continue;
            // The whole item fits into this stack. For example, with cap 100, 60 plus 30 gives 90,
            // and the incoming item is destroyed.
            if (other.StackSize + item.StackSize <= cap)
            {
                other.StackSize += item.StackSize;
                MarkMergedNew(world, other, isNew, repository);
                world.Destroy(item);
                return other;
            }
            // Only part of the item fits, so this stack is filled to the cap and the rest moves on
            // to later stacks. For example, with cap 100, 80 plus 50 fills this stack to 100 and
            // leaves 30.
            if (other.StackSize < cap)
            {
                // The subtraction runs before the assignment because it needs the old
                // other.StackSize.
                item.StackSize -= cap - other.StackSize;
                other.StackSize = cap;
                MarkMergedNew(world, other, isNew, repository);
            }
        }
        // Any partial fills made above stay in place. The caller inserts the item carrying only
        // what is left.
        return null;
    }

    /// <summary>
    /// Marks a stack joined by a new instance: KOTOR flags the stack as new, and a repository counts
    /// the new arrival.
    /// </summary>
    private static void MarkMergedNew(GameWorld world, ItemObject stack, bool isNew, ItemRepository repository)
    {
        if (!isNew) return;
        if (!world.IsTsl) stack.NewItem = true;
        if (repository != null) repository.NewCount++;
    }

    /// <summary>
    /// Adds an item to the party repository: credits, cards and (TSL) chemicals/components are
    /// converted, everything else merges into a stack or is inserted in order.
    /// </summary>
    internal static bool AddToParty(GameWorld world, ItemObject item, CreatureObject acquirer, bool isNew, bool feedback,
        bool merge, bool events = false, GameObject from = null)
        => AddToParty(world, item, acquirer, isNew, feedback, merge, events, from, out _);

    private static bool AddToParty(GameWorld world, ItemObject item, CreatureObject acquirer, bool isNew, bool feedback,
        bool merge, bool events, GameObject from, out ItemObject result)
    {
        result = null;
        var repository = world.PartyRepository;
        var host = acquirer ?? world.Leader;
        var baseItems = world.Data.Get2DA("baseitems");
        if (host != null)
        {
            switch (baseItems.GetInt(item.BaseItem, "itemtype"))
            {
                case ItemRules.CreditsItemType:
                {
                    int before = world.GoldOf(host);
                    world.AddGold(host, item.StackSize);
                    // Feedback always goes to the leader, even when the gold went to a different
                    // acquirer.
                    world.CreditsFeedback(world.Leader, world.GoldOf(host) - before);
                    world.Destroy(item);
                    return false;
                }
                case PazaakCardItemType:
                    AcquirePazaakCard(world, host, item);
                    world.Destroy(item);
                    return false;
                case ChemicalsItemType or ComponentsItemType when world.IsTsl:
                    ConvertToCounter(world, item, host, world.Leader);
                    return false;
            }
        }
        if (merge && MergeInto(world, repository.Items, item, isNew, repository) is { } stack)
        {
            if (acquirer != null)
            {
                // The acquired event fires only when the stack already had a creature possessor,
                // and it fires before that possessor is changed.
                if (events && world.Get(stack.Possessor) is CreatureObject)
                    world.ItemAcquired(stack, from);
                world.SetItemPossessor(stack, acquirer, feedback, events, from, events);
            }
            result = stack;
            return false;
        }
        if (isNew) item.NewItem = true;
        result = item;
        var inventory = repository.Items;
        // With merging on, the insert point keeps the party order, by base item row and then by
        // name. Without merging, it sorts by name only. When no later entry is found, FindIndex
        // gives -1 and the item is appended.
        int at = merge
            ? inventory.FindIndex(other => PartyOrder(other, item) > 0)
            : inventory.FindIndex(other => string.CompareOrdinal(other.Name, item.Name) > 0);
        inventory.Insert(at < 0 ? inventory.Count : at, item);
        if (item.NewItem) repository.NewCount++;
        item.AreaId = host?.AreaId ?? item.AreaId;
        // The item is first given to the player, or to the leader when there is no player. It is
        // then reassigned to the acquirer when one exists, so a repository item always has a
        // possessor.
        world.SetItemPossessor(item, world.Player ?? world.Leader, feedback, events && feedback, from, false);
        if (acquirer != null)
            world.SetItemPossessor(item, acquirer, feedback, events, from, events);
        return true;
    }

    /// <summary>The inventory add order: baseitems.2da row, then display name.</summary>
    public static int PartyOrder(ItemObject a, ItemObject b)
    {
        int row = a.BaseItem.CompareTo(b.BaseItem);
        return row != 0 ? row : string.CompareOrdinal(a.Name, b.Name);
    }

    private static string LoadedTag(GffStruct s) => s.GetString("Tag", "");

    /// <summary>
    /// Whether two items merge into one stack: upgrades (count and the six upgrade slots), base item,
    /// plot flag, charges, stolen flag, variations, tag, name and the same property list.
    /// </summary>
    public static bool CanStack(ItemObject a, ItemObject b)
        => a.Upgrades == b.Upgrades
            && a.UpgradeSlots.AsSpan().SequenceEqual(b.UpgradeSlots)
        && a.BaseItem == b.BaseItem && a.Plot == b.Plot && a.Charges == b.Charges
            && a.Stolen == b.Stolen
        && a.ModelVariation == b.ModelVariation && a.BodyVariation == b.BodyVariation
        && a.TextureVariation == b.TextureVariation && a.Tag == b.Tag
        && a.Name == b.Name
        && a.Properties.SequenceEqual(b.Properties);

    /// <summary>
    /// The chemicals/components conversion: the item's stack is added to the owner's counter, the
    /// recipient gets feedback with the new total, and the item itself is destroyed.
    /// </summary>
    private static void ConvertToCounter(GameWorld world, ItemObject item, CreatureObject owner, GameObject recipient)
    {
        // An item with no itemtype reads as 0. Since that is not ChemicalsItemType, it is counted
        // as components.
        bool chemicals = item.BaseInt(world.Data, "itemtype").GetValueOrDefault() == ChemicalsItemType;
        int total = chemicals
            ? world.AddItemChemicals(owner, item.StackSize, false)
            : world.AddItemComponents(owner, item.StackSize, false);
        // The two numbers are passed to CounterFeedback unchanged. Which one is used depends only
        // on chemicals versus components.
        world.CounterFeedback(recipient, chemicals ? 128118u : 128117u, total);
        if (world.SilentCounterConversion)
            world.Log($"[party] {item.Tag} x{item.StackSize} from an older Pelbenia save: now {total} {(chemicals ? "chemicals" : "components")} (party-inventory.md 13.4 step 5)");
        world.Destroy(item);
    }

    /// <summary>
    /// Adds a card to the party's pazaak card counts and creates the side-deck register item in the
    /// owner's repository when it isn't there yet.
    /// </summary>
    private static void AcquirePazaakCard(GameWorld world, CreatureObject owner, ItemObject card)
    {
        int kind = Pazaak.PazaakCards.KindOfItem(card.ModelVariation, world.Data.Install.Game);
        // Card kinds beyond the counts array are dropped without a count. The card item is still
        // destroyed by the caller.
        if (kind < world.Party.PazaakCards.Length)
            world.Party.PazaakCards[kind] += card.StackSize;
        var baseItems = world.Data.Get2DA("baseitems");
        // Destroyed entries are skipped so that a register item still waiting to be removed does
        // not stop a new one from being created.
        if (!world.RepositoryOf(owner).Exists(i => !i.Destroyed && baseItems.GetInt(i.BaseItem, "itemtype") == PazaakSideDeckItemType))
            Create(world, PazaakSideDeckTemplate, 0, owner);
    }

    /// <summary>
    /// Removes an item from its possessor — a creature's repository and equipment slots, or another
    /// object's inventory — and clears the possessor.
    /// </summary>
    public static void Detach(ItemObject item, GameWorld world)
    {
        var holder = world?.Get(item.Possessor);
        if (holder == null) return;
        if (holder is CreatureObject c)
        {
            world.RemoveFromRepository(c, item);
            foreach (int slot in c.Equipment.Where(kv => kv.Value == item).Select(kv => kv.Key).ToList())
            {
                c.Equipment.Remove(slot);
                SlotChanged(world, c, slot, item, null);
                c.RaiseEquipmentChanged();
            }
        }
        else
            InventoryOf(holder)?.Remove(item);
        // The possessor is reset to 0x7F000000 rather than 0, so the value cannot be confused with
        // a real object id.
        item.Possessor = 0x7F000000;
    }

    /// <summary>
    /// The baseitems 2DA's <c>equipableslots</c>: the bitmask spread over the 20 slots, or a plain
    /// decimal number when it isn't written as hex.
    /// </summary>
    public static IEnumerable<int> AllowedSlots(GameWorld world, ItemObject item)
    {
        string mask = world.Data.Get2DA("baseitems").GetString(item.BaseItem, "equipableslots");
        if (mask == null) yield break;
        // A non-hex string reads as a plain decimal, an unreadable one as 0.
        int bits = mask.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(mask[2..], 16) : (int.TryParse(mask, out int n) ? n : 0);
        // Only the low 20 bits are read, so higher bits in the mask are ignored.
        for (int slot = 0; slot < 20; slot++)
            if ((bits & (1 << slot)) != 0) yield return slot;
    }

    /// <summary>
    /// Equips an item: the target slot is <paramref name="slot"/> or the first slot the base item
    /// allows. The displaced item goes back to the inventory.
    /// </summary>
    public static bool Equip(GameWorld world, CreatureObject creature, ItemObject item, int? slot = null, bool power = true, bool instant = false)
    {
        var slots = AllowedSlots(world, item).ToList();
        int target = slot ?? (slots.Count > 0 ? slots[0] : -1);
        // The allowed slots are checked against HandOf(target). A second-set slot is therefore
        // accepted when the base item allows the matching first-set hand. A target of -1 passes
        // only if HandOf maps it to an allowed slot.
        if (item.NonEquippable || !slots.Contains(InventorySlots.HandOf(target))
            // The second weapon set needs weapon sets enabled.
            || InventorySlots.IsSecondSet(target) && !world.WeaponSetsEnabled)
            return false;
        Detach(item, world);
        // The displaced item is removed from the slot before it is re-added. AddToInventory's
        // Detach would otherwise find it still equipped and raise a second slot change.
        if (creature.Equipment.TryGetValue(target, out var worn))
        {
            creature.Equipment.Remove(target);
            AddToInventory(worn, creature, merge: true);
        }
        creature.Equipment[target] = item;
        item.Possessor = creature.Id;
        item.AreaId = creature.AreaId;
        // With power off, no hand or body updates run, and no forfeit check is made.
        if (power)
            SlotChanged(world, creature, target, worn, item, instant);
        // The two weapon hands.
        if (target is 4 or 5)
            creature.HandItemEquipped(item);
        creature.RaiseEquipmentChanged();
        // The forfeit check is skipped for second-set slots.
        if (power && !InventorySlots.IsSecondSet(target))
            world.ForfeitOnEquip(creature, item, target);
        return true;
    }

    /// <summary>Updates what depends on a slot that just changed: the weapon hands and the body
    /// appearance. <paramref name="instant"/> is passed on to the hand updates.</summary>
    private static void SlotChanged(GameWorld world, CreatureObject creature, int slot, ItemObject removed, ItemObject added, bool instant = false)
    {
        if (world == null) return;
        // Removing a stealth item (itemtype 44) while stealthed toggles stealth off.
        if (removed != null && creature.StealthMode
            && removed.BaseInt(world.Data, "itemtype") == 44)
            world.ToggleStealthActivity(creature);
        if (slot is 4 or 5)
        {
            world.HandItemChanged(creature, removed, added, instant);
            world.RecordHandChange(creature, slot, removed, instant);
        }
        else if (slot == 1)
            world.BodyRebuilt(creature);
    }

    /// <summary>Moves an equipped item back to the inventory; <paramref name="merge"/> lets it join a stack.</summary>
    public static void Unequip(GameWorld world, CreatureObject creature, ItemObject item, bool merge = true)
    {
        // Items that are not equipped are left where they are.
        if (creature.Equipment.ContainsValue(item))
            AddToInventory(item, creature, merge: merge);
    }

    /// <summary>The live instances a save records for a creature or placeable: UTI-shaped structs
    /// without the InventoryRes/EquippedRes markers, which stand for items taken from an installed
    /// template and are rebuilt from it on read.</summary>
    public static bool IsInstance(GffStruct entry) =>
        entry.Contains("BaseItem") && !entry.Contains("InventoryRes") && !entry.Contains("EquippedRes");

    /// <summary>Restores one saved item instance, keeping its recorded id.</summary>
    public static ItemObject FromInstance(GameWorld world, GffStruct s, string template = null)
    {
        uint id = (uint)s.GetInteger("ObjectId", 0);
        // The saved id is reused only when it is nonzero and still free. Otherwise world.Add hands
        // out a fresh id.
        if (id != 0 && !world.IdTaken(id))
            world.ForcedId = id;
        var item = world.Add(newId => new ItemObject(newId, LoadedTag(s))
        {
            Name = s.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "",
            TemplateResRef = template is { Length: > 0 } ? template
                : world.RestoringTemplates?.GetValueOrDefault(id) ?? "",
            BaseItem = s.GetInt("BaseItem", 0),
            Description = (s.GetLocString("DescIdentified") ?? s.GetLocString("Description"))?.Resolve(world.Data.Tlk) ?? "",
            ModelVariation = s.GetInt("ModelVariation", 0),
            BodyVariation = s.GetInt("BodyVariation", 0),
            TextureVariation = s.GetInt("TextureVar", 0),
            AddCost = (int)s.GetInteger("AddCost", 0),
        });
        // ForcedId is cleared right after the Add so that the next object created does not take
        // the same id.
        world.ForcedId = null;
        item.Source = s;
        item.StackSize = Math.Max(1, s.GetInt("StackSize", 1));
        item.Plot = s.GetBool("Plot", false);
        item.Identified = s.GetBool("Identified", false);
        // A missing Charges field defaults to 50, and a missing MaxCharges falls back to the
        // charges.
        item.Charges = s.GetInt("Charges", 50);
        item.MaxCharges = s.GetInt("MaxCharges", item.Charges);
        item.Upgrades = s.GetInt("Upgrades", 0);
        item.Stolen = s.GetBool("Stolen", false);
        // The saved flags, and the item's local variables when a SWVarTable is present.
        item.Dropable = s.GetBool("Dropable", false);
        item.NonEquippable = s.GetBool("NonEquippable", false);
        // NewItem is taken from the save here, but callers that insert the item as an instance set
        // it to true afterwards.
        item.NewItem = s.GetBool("NewItem", false);
        item.Infinite = s.GetBool("Infinite", false);
        if (s.GetStruct("SWVarTable") != null)
            ModuleSave.RestoreLocals(item, s);
        ReadUpgradeFields(item, s);
        item.Properties.AddRange(s.GetList("PropertiesList").Select(ReadProperty));
        return item;
    }

    /// <summary>Copies a saved property struct into the item model.</summary>
    internal static ItemProperty ReadProperty(GffStruct p) => new(
        p.GetInt("PropertyName", 0),
        p.GetInt("Subtype", 0),
        p.GetInt("CostTable", 0),
        p.GetInt("CostValue", 0),
        p.GetInt("Param1", 0),
        p.GetInt("Param1Value", 0))
        {
            Useable = p.GetInt("Useable", 1) != 0,
            UpgradeType = p.GetInt("UpgradeType", 255),
            PropUpgrade = p.GetInt("PropUpgrade", 255),
        };

    /// <summary>Reads UpgradeLevel and UpgradeSlot0..5 (-1 when a slot is missing).</summary>
    internal static void ReadUpgradeFields(ItemObject item, GffStruct s)
    {
        item.UpgradeLevel = s.GetInt("UpgradeLevel", 0);
        for (int i = 0; i < 6; i++)
            item.UpgradeSlots[i] = s.GetInt($"UpgradeSlot{i}", -1);
    }

    /// <summary>
    /// Places a creature's (or other object's) ItemList and Equip_ItemList.
    /// Saved instances are restored directly, template entries are created from their resref;
    /// Equip_ItemList rows the slot can't take go back to the inventory.
    /// </summary>
    public static void LoadTemplateItems(GameWorld world, GameObject owner, GffStruct template)
    {
        // Second-set entries are restored after the equipment list has been placed.
        List<(ItemObject Item, int Slot)> sets = null;
        foreach (var s in template.GetList("ItemList"))
        {
            if (IsInstance(s))
            {
                var item = FromInstance(world, s);
                // A second-set entry is held back only when weapon sets are enabled. Otherwise it
                // is treated as an ordinary inventory item.
                if (owner is CreatureObject && ModuleSave.SecondSetSlot(s) is { } setSlot
                    && world.WeaponSetsEnabled)
                    (sets ??= []).Add((item, setSlot));
                else if (owner is CreatureObject)
                {
                    item.NewItem = true;
                    // Creature instances skip AddToInventory, so they never stack-merge, convert
                    // to counters, or go to the party repository.
                    InventoryOf(owner)?.Insert(0, item);
                    item.Possessor = owner.Id;
                    item.AreaId = owner.AreaId;
                }
                else AddToInventory(item, owner, isNew: true);
            }
            else
            {
                // A zero stack size keeps the template's StackSize. An empty or unknown
                // InventoryRes makes Create return null, and the entry is skipped.
                var item = Create(world, s.GetString("InventoryRes", ""), 0, null);
                if (item != null)
                {
                    item.Dropable = s.GetInt("Dropable", 0) != 0;
                    AddToInventory(item, owner, merge: true);
                }
            }
        }
        if (owner is not CreatureObject creature) return;
        foreach (var s in template.GetList("Equip_ItemList"))
        {
            // The struct type is a one-bit mask, so the index of its lowest set bit is the slot
            // number. For example, 0x10 gives slot 4.
            int slot = System.Numerics.BitOperations.TrailingZeroCount(s.StructType);
            bool instance = IsInstance(s);
            var item = instance
                ? FromInstance(world, s)
                : Create(world, s.GetString("EquippedRes", ""), 0, null);
            if (item == null) continue;
            item.Dropable = s.GetInt("Dropable", 0) != 0;
            // CanEquipAtLoad may move slot through the weapon fit. The checks below use the moved
            // slot.
            if (!CanEquipAtLoad(world, creature, item, ref slot))
            {
                // A body item that can't be worn leaves the creature needing default clothes.
                if (slot == 1)
                    creature.NeedsDefaultClothes = true;
                AddUnequippedAtLoad(item, creature, instance);
                continue;
            }
            // Two entries for the same slot: the later one displaces the earlier, which goes back
            // to the inventory.
            if (creature.Equipment.Remove(slot, out var displaced))
                AddUnequippedAtLoad(displaced, creature, instance);
            creature.Equipment[slot] = item;
            item.Possessor = creature.Id;
            item.AreaId = creature.AreaId;
        }
        if (sets != null)
            foreach (var (item, slot) in sets)
                RestoreSecondSetItem(world, creature, item, slot, true);
        // Effects are synced once, after every slot, including the second set, is filled.
        world.SyncEquippedItemEffects(creature, true);
    }

    /// <summary>Restores one second-set entry into its slot, refusing — returning false — when the
    /// fit lands outside the second set or the slot is already taken; with
    /// <paramref name="toInventory"/> a refused item goes to the inventory.</summary>
    internal static bool RestoreSecondSetItem(GameWorld world, CreatureObject creature, ItemObject item,
        int slot, bool toInventory)
    {
        // The second-set check comes after the fit because the fit can move the slot into the
        // first set, which is refused here.
        if (CanEquipAtLoad(world, creature, item, ref slot) && InventorySlots.IsSecondSet(slot)
            && !creature.Equipment.ContainsKey(slot))
        {
            Detach(item, world);
            creature.Equipment[slot] = item;
            item.Possessor = creature.Id;
            item.AreaId = creature.AreaId;
            return true;
        }
        if (toInventory) AddUnequippedAtLoad(item, creature, true);
        return false;
    }

    /// <summary>A saved instance is inserted at the top as new; a template-backed entry goes through
    /// the normal add, joining whatever stack it can.</summary>
    private static void AddUnequippedAtLoad(ItemObject item, CreatureObject creature, bool instance)
    {
        if (!instance)
        {
            AddToInventory(item, creature);
            return;
        }
        item.NewItem = true;
        InventoryOf(creature)?.Insert(0, item);
        item.Possessor = creature.Id;
        item.AreaId = creature.AreaId;
    }

    /// <summary>
    /// Whether an item can be equipped while loading: the item's own legality, then the weapon slot
    /// fit and the base item's allowed slots. <paramref name="slot"/> may be moved by the fit.
    /// </summary>
    public static bool CanEquipAtLoad(GameWorld world, CreatureObject creature, ItemObject item, ref int slot)
    {
        if (item.NonEquippable || !ItemLimitations.CanEquip(world, creature, item, true)) return false;
        // The slot check uses the slot after FitWeaponSlot may have moved it.
        return FitWeaponSlot(world, creature, item, ref slot) != 0 && FitsSlot(world, item, slot);
    }

    /// <summary>
    /// Whether the base item allows <paramref name="slot"/> (second-set slots only with weapon sets
    /// enabled).
    /// </summary>
    public static bool FitsSlot(GameWorld world, ItemObject item, int slot)
    {
        if (InventorySlots.IsSecondSet(slot) && !world.WeaponSetsEnabled) return false;
        int hand = InventorySlots.HandOf(slot);
        foreach (int s in AllowedSlots(world, item))
            if (s == hand)
                return true;
        return false;
    }

    /// <summary>
    /// Fits a weapon into the hands. Returns 0 when nothing fits, 1 when the item goes in with no
    /// swap; otherwise the swap code of <see cref="ResolveWeaponSlot(GameWorld, CreatureObject, ItemObject, ref int)"/>,
    /// with <paramref name="slot"/> set to the slot the equip proceeds into. Non-weapon slots always fit.
    /// </summary>
    public static int FitWeaponSlot(GameWorld world, CreatureObject creature, ItemObject item, ref int slot)
    {
        if (InventorySlots.IsSecondSet(slot))
            return ResolveWeaponSlot2(world, creature, item, ref slot);
        if (slot is 4 or 5)
            return ResolveWeaponSlot(world, creature, item, ref slot);
        // Non-weapon slots always report 1, so they never count as a swap.
        return 1;
    }

    /// <summary>
    /// Resolves the weapon hands of the first set from the equipped right and left items, the
    /// new item's <c>weaponwield</c> and <c>rangedweapon</c> baseitems.2da columns.
    /// </summary>
    public static int ResolveWeaponSlot(GameWorld world, CreatureObject creature, ItemObject item, ref int slot)
        => ResolveWeaponSlot(world, creature, item, ref slot, 4, 5, 3);

    /// <summary>The same resolution over the second weapon set's slots.</summary>
    public static int ResolveWeaponSlot2(GameWorld world, CreatureObject creature, ItemObject item, ref int slot)
        => ResolveWeaponSlot(world, creature, item, ref slot, 18, 19, 4);

    private static int ResolveWeaponSlot(GameWorld world, CreatureObject creature, ItemObject item, ref int slot,
        int rightSlot, int leftSlot, int clearBoth)
    {
        var equipped = creature.Equipment;
        var right = equipped.GetValueOrDefault(rightSlot);
        var left = equipped.GetValueOrDefault(leftSlot);
        var baseItems = world.Data.Get2DA("baseitems");
        int Wield(ItemObject i) => baseItems.GetInt(i.BaseItem, "weaponwield") ?? 0;
        bool Ranged(ItemObject i) => (baseItems.GetInt(i.BaseItem, "rangedweapon") ?? 0) != 0;
        if (right == null)
        {
            // A left-hand item with an empty right hand cannot be resolved, so the result is 0.
            if (left != null) return 0;
            slot = rightSlot;
            return 1;
        }
        // Wield values 3, 5 and 6 take both hands. They go to the right slot with the clear-both
        // code, which is 3 for the first set and 4 for the second.
        bool bigWield = Wield(item) is 3 or 5 or 6;
        if (left == null)
        {
            if (bigWield) { slot = rightSlot; return clearBoth; }
            // A ranged weapon cannot pair with a melee one. Also, a right item whose wield is not
            // 1, 2 or 4 cannot take an off-hand. Either case swaps out the right hand with code 2.
            bool split = Ranged(item) != Ranged(right)
                || Wield(right) is not (1 or 2 or 4);
            if (split) { slot = rightSlot; return 2; }
            // Slot is left unchanged here, so the equip stays in the requested slot even though
            // the code is 2.
            if (slot != leftSlot) return 2;
            return 1;
        }
        {
            if (bigWield) { slot = rightSlot; return clearBoth; }
            // With both hands full, a mismatch between ranged and melee clears both hands. A
            // matching item keeps the requested slot with code 2.
            if (Ranged(item) != Ranged(right)) { slot = rightSlot; return clearBoth; }
            return 2;
        }
    }

    /// <summary>
    /// The 3D model of a base item: the itemclass column with a gender suffix (_m/_f when
    /// genderspecific is set) and the 3-digit model variation, when that model exists; otherwise
    /// the <c>defaultmodel</c> column, or null.
    /// </summary>
    public static string ClientModel(Pelbenia.Core.Game.GameData data, int baseItem, int modelVariation, bool female)
    {
        var t = data.Get2DA("baseitems");
        string ic = t.GetString(baseItem, "itemclass");
        if (ic is { Length: > 0 })
        {
            string gs = t.GetInt(baseItem, "genderspecific").GetValueOrDefault() != 0 ? female ? "_F" : "_M" : "";
            // The variation is padded to three digits. For example, itemclass "a_lightsaber",
            // female and variation 7 gives "a_lightsaber_f_007".
            string model = $"{ic}{gs}_{modelVariation:D3}".ToLowerInvariant();
            // The variant model is used only when that MDL exists. Otherwise the defaultmodel
            // column is used.
            if (data.Resources.Contains(new ResourceId(model, ResourceType.Mdl)))
                return model;
        }
        string def = t.GetString(baseItem, "defaultmodel");
        return def is { Length: > 0 } ? def.ToLowerInvariant() : null;
    }

    /// <summary>
    /// The weapon-in-hand model: the base item's itemclass with the model variation (at least 1).
    /// Null unless the base item's modeltype is 0.
    /// </summary>
    public static string WeaponModel(GameWorld world, ItemObject item)
        => WeaponModel(world.Data, item.BaseItem, item.ModelVariation);

    /// <inheritdoc cref="WeaponModel(GameWorld, ItemObject)"/>
    public static string WeaponModel(Pelbenia.Core.Game.GameData data, int baseItem, int modelVariation)
    {
        var t = data.Get2DA("baseitems");
        // A missing modeltype reads as null. Because null is not equal to 0, the method then
        // returns null.
        if (t.GetInt(baseItem, "modeltype") != 0) return null;
        return t.GetString(baseItem, "itemclass") is { } ic ? $"{ic}_{Math.Max(1, modelVariation):D3}".ToLowerInvariant() : null;
    }

    /// <summary>
    /// The inventory icon an item draws: "i" + itemclass + the 3-digit variation (at least 1) when
    /// that texture exists, otherwise baseitems.2da's <c>defaulticon</c>.
    /// </summary>
    public static string Icon(GameWorld world, ItemObject item)
        => Icon(world.Data, item.BaseItem, item.ModelVariation, item.TextureVariation);

    /// <inheritdoc cref="Icon(GameWorld, ItemObject)"/>
    public static string Icon(Pelbenia.Core.Game.GameData data, int baseItem, int modelVariation, int textureVariation)
    {
        var t = data.Get2DA("baseitems");
        string ic = t.GetString(baseItem, "itemclass");
        // Model type 1 takes the texture variation instead of the model variation.
        int variation = t.GetInt(baseItem, "modeltype") == 1 ? textureVariation : modelVariation;
        if (ic != null)
        {
            // A variation of 0 or less is raised to 1. For example, itemclass "g_w_blstrpstl" and
            // variation 0 gives "ig_w_blstrpstl_001".
            string icon = $"i{ic}_{Math.Max(1, variation):D3}".ToLowerInvariant();
            if (data.TextureExists(icon))
                return icon;
        }
        return t.GetString(baseItem, "defaulticon");
    }
}
