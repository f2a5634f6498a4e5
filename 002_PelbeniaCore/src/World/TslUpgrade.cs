/*
 * Decides which items can be upgraded under TSL rules, lays out their upgrade points, and runs an
 * editing session on one item. TslUpgradeRules maps an item's base type to a category and a block
 * of point definitions. It gathers upgradable items from the roster's equipment and the party
 * inventory, and it computes previews and alphas for the points. TslUpgradeSession takes the item
 * out through an UpgradeHold, keeps a backup copy and fills the points in Setup. Pick then moves
 * single upgrade units between the party and the points, recording what was taken and what was
 * given back. Assemble commits the working item and Cancel restores the backup; both set Finished,
 * after which Candidates and Pick do nothing.
 */
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// What TslUpgradeSession.Pick reports back to its caller about the change it made to the item.
/// </summary>
public enum TslUpgradePick
{
    /// <summary>
    /// Returned when the session is finished, the index is out of range, or a colour pick cannot
    /// build the new saber.
    /// </summary>
    Ignored,
    /// <summary>
    /// Returned when the current entry is picked again, or when "(None)" is picked on an empty
    /// point.
    /// </summary>
    Unchanged,
    Installed,
    Replaced,
    /// <summary>
    /// Returned when "(None)" is picked on a filled point, which only empties it.
    /// </summary>
    Removed,
    ColourChanged,
    /// <summary>
    /// Returned for a candidate flagged incompatible; the item and the point stay as they were.
    /// </summary>
    Incompatible,
    /// <summary>An incompatible candidate picked: nothing fitted, the list stays open.</summary>
    Closed,
}

/// One candidate for one point. <c>Item == null</c> is the "(None)" entry. <c>Incompatible</c>
/// is a blocked pick that is still offered.
public sealed record TslUpgradeCandidate(
    ItemObject? Item, int Row, bool Current, bool Incompatible)
{
    /// <summary>
    /// On a non-colour point Pick treats this entry as "empty the point and install nothing".
    /// </summary>
    public bool IsNone => Item == null;
}

/// Upgrade rules specific to TSL.
public static class TslUpgradeRules
{
    /// The TSL upgrade point types, six per category in slot order.
    public static readonly UpgradeSlotDef[] Slots =
    [
        new(0, "i_powerc", 48473),
        new(-1, "i_powerc", 48472),
        new(0, "i_powerc", 48473),
        new(1, "i_lens", 48464), new(2, "i_emitter", 48465), new(3, "i_lsenergy", 48466),
        new(4, "i_scope", 48471), new(5, "i_energy", 48470), new(6, "i_imp_eng", 48469),
        new(-1, "", 0), new(-1, "", 0), new(-1, "", 0),
        new(7, "i_grip", 48467), new(8, "i_edge", 48468), new(9, "i_vcell", 48466),
        new(-1, "", 0), new(-1, "", 0), new(-1, "", 0),
        new(10, "i_armorrein", 48475), new(11, "i_armorrein", 48474),
        new(-1, "", 0), new(-1, "", 0), new(-1, "", 0), new(-1, "", 0),
    ];

    /// The filter row's seats.
    public static readonly UpgradeCategory[] Filters =
    [
        UpgradeCategory.None, UpgradeCategory.Lightsaber, UpgradeCategory.Ranged,
        UpgradeCategory.Melee, UpgradeCategory.Armor,
    ];

    /// <summary>
    /// Points in use per category, never more than the six rows reserved per block, so Slot cannot
    /// reach the blank filler rows; for example Armor uses 2 of its 6 rows.
    /// </summary>
    public static int SlotCount(UpgradeCategory category) => category switch
    {
        UpgradeCategory.Lightsaber => 6,
        UpgradeCategory.Ranged or UpgradeCategory.Melee => 3,
        UpgradeCategory.Armor => 2,
        _ => 0,
    };

    /// <summary>
    /// Indexes the table as six rows per category, by the category's numeric value minus one; a
    /// category whose value is 3 with slot 2 reads row 14.
    /// </summary>
    public static UpgradeSlotDef Slot(UpgradeCategory category, int slot)
    {
        // A bad slot, or any category with no points such as None, gets a blank definition with
        // upgrade type -1 instead of indexing the table.
        if (slot < 0 || slot >= SlotCount(category))
        {
            return new UpgradeSlotDef(-1, "", 0);
        }
        return Slots[((int)category - 1) * 6 + slot];
    }

    /// The two offhand weapon points beyond the equip-slot table.
    public const int RightWeapon2 = 18;
    public const int LeftWeapon2 = 19;

    /// <summary>
    /// AddEquipped scans equipment slots 0 to 19.
    /// </summary>
    public const int EquipSlots = 20;
    /// <summary>
    /// Slots 14 to 17 are skipped when gathering equipped items.
    /// </summary>
    public const int FirstCreatureSlot = 14;
    public const int LastCreatureSlot = 17;
    /// <summary>
    /// Only NPC seats 0 to 11 are searched for equipped items.
    /// </summary>
    public const int NpcSlots = 12;

    /// GUI_INCOMPATIBLE.
    public const int IncompatibleStrRef = 116713;

    /// At most this many property lines are shown per upgrade.
    public const int MaxPropertyLines = 5;

    /// The colour slot.
    public const int ColourSlot = 1;

    /// <summary>
    /// Items with UpgradeLevel 0 or below never get a category. Otherwise the base item type picks
    /// one: type 4 gives Ranged, 40 gives Lightsaber, and 30 falls through to None.
    /// </summary>
    public static UpgradeCategory Category(GameData data, ItemObject item)
    {
        if (item.UpgradeLevel <= 0)
        {
            return UpgradeCategory.None;
        }
        switch (UpgradeRules.ItemType(data, item))
        {
            case 0 or 1 or 2:
                return UpgradeCategory.Melee;
            case 3 or 4 or 5:
                return UpgradeCategory.Ranged;
            case >= 31 and <= 38:
                return UpgradeCategory.Armor;
            case >= 39 and <= 41:
                return UpgradeCategory.Lightsaber;
            default:
                return UpgradeCategory.None;
        }
    }

    /// Lists every upgrade item regardless of rank; too-strong ones are flagged incompatible instead.
    public static bool Fits(ItemObject upgrade, ItemObject target) =>
        upgrade.UpgradeLevel <= target.UpgradeLevel;

    /// The rank rule applies to ranged weapons, melee weapons and armour.
    public static bool Gated(UpgradeCategory category) =>
        category is UpgradeCategory.Ranged or UpgradeCategory.Melee or UpgradeCategory.Armor;

    /// Every upgradable item equipped by the roster, followed by the party inventory.
    public static List<UpgradeSource> Sources(GameWorld world)
    {
        // The order is the roster's equipment first and the inventory last, with owner and slot
        // recorded for each equipped item.
        var sources = new List<UpgradeSource>();
        CreatureObject? leader = world.Leader;
        // When the leader is the main character, the leader is listed first, then every browsable
        // NPC in seats 0 to 11 except the leader.
        if (leader != null && LevelRules.IsMainCharacter(leader))
        {
            AddEquipped(world, sources, leader);
            foreach ((int seat, CreatureObject npc) in world.BrowsableNpcs())
            {
                if (seat >= 0 && seat < NpcSlots && npc != leader)
                {
                    AddEquipped(world, sources, npc);
                }
            }
        }
        else
        {
            // Otherwise only the first three party members, at most, contribute equipped items.
            IReadOnlyList<CreatureObject> roster = world.PartyMembers;
            for (int seat = 0; seat < roster.Count && seat < 3; seat++)
            {
                AddEquipped(world, sources, roster[seat]);
            }
        }
        // Inventory items with a category are added with no owner and slot -1.
        foreach (ItemObject item in InventoryRules.PartyItems(world))
        {
            if (Category(world.Data, item) != UpgradeCategory.None)
            {
                sources.Add(new UpgradeSource(item, null, -1));
            }
        }
        return sources;
    }

    /// <summary>
    /// Adds each equipped, non-destroyed item that has a category, together with its owner and
    /// equipment slot.
    /// </summary>
    private static void AddEquipped(GameWorld world, List<UpgradeSource> sources, CreatureObject creature)
    {
        for (int slot = 0; slot < EquipSlots; slot++)
        {
            if (slot >= FirstCreatureSlot && slot <= LastCreatureSlot)
            {
                continue;
            }
            if (creature.Equipment.TryGetValue(slot, out ItemObject? item) && !item.Destroyed
                && Category(world.Data, item) != UpgradeCategory.None)
            {
                sources.Add(new UpgradeSource(item, creature, slot));
            }
        }
    }

    /// The category filter: none means everything rankable.
    public static List<UpgradeSource> ItemsFor(GameWorld world, UpgradeCategory filter)
    {
        // Sources is rebuilt on every call, so the list reflects the world at call time.
        List<UpgradeSource> all = Sources(world);
        return filter == UpgradeCategory.None
            ? all
            : [.. all.Where(s => Category(world.Data, s.Item) == filter)];
    }

    /// The upgrade row naming a template, or -1.
    public static int RowOfTag(GameData data, string tag)
    {
        // The first row whose template matches ignoring case wins; no match gives -1.
        foreach (UpgradeRow u in UpgradeTables.Of(data).Upgrades)
        {
            if (string.Equals(u.Template, tag, StringComparison.OrdinalIgnoreCase))
            {
                return u.Row;
            }
        }
        return -1;
    }

    /// A candidate's own non-passive properties, in stored order.
    public static IEnumerable<ItemProperty> ActiveProperties(ItemObject item) =>
        item.Properties.Where(p => !ItemPropertyRows.IsPassive(p.Property));

    /// Each active property cloned onto the target with PropUpgrade = slot + 1.
    public static void InstallProperties(ItemObject target, ItemObject upgrade, int slot)
    {
        // The upgrade's properties are copied to a list first. Each clone is stamped PropUpgrade =
        // slot + 1, for example 1 for slot 0, so RemoveProperties with the same slot finds exactly
        // these.
        foreach (ItemProperty p in ActiveProperties(upgrade).ToList())
        {
            target.Properties.Add(p with { PropUpgrade = slot + 1 });
        }
    }

    /// Erases the target's own PropUpgrade = slot + 1 properties. Passive properties are never
    /// stamped with an upgrade slot and are left alone.
    public static void RemoveProperties(ItemObject target, int slot) =>
        target.Properties.RemoveAll(p =>
            !ItemPropertyRows.IsPassive(p.Property) && p.PropUpgrade == slot + 1);

    /// One upgrade candidate's property text: each active property on its own line — name,
    /// `: `-joined cost, `, `- or `: `-joined subtype — capped at
    /// <see cref="MaxPropertyLines"/> lines.
    public static string PropertyLines(GameData data, ItemObject upgrade)
    {
        // Builds one newline-terminated line for each active property.
        var sb = new System.Text.StringBuilder();
        int shown = 0;
        foreach (ItemProperty p in ActiveProperties(upgrade))
        {
            // The counter is tested before it is incremented, so the loop breaks when it reaches a
            // sixth property and at most five lines are written.
            if (shown++ == MaxPropertyLines)
            {
                break;
            }
            string name = ItemDescription.PropertyName(data, p);
            string cost = ItemDescription.PropertyCostName(data, p);
            string subtype = ItemDescription.PropertySubtypeName(data, p);
            sb.Append(name);
            if (cost.Length > 0)
            {
                // A name ending in '+' takes the cost with no separator, so "Damage +" and "3"
                // give "Damage +3"; any other name gets "Name: cost".
                sb.Append(name.EndsWith('+') ? cost : ": " + cost);
            }
            if (subtype.Length > 0)
            {
                // The subtype follows ", " after a cost, ": " after a non-empty name with no cost,
                // and a single space when both are empty.
                sb.Append(cost.Length > 0 ? ", " : name.Length > 0 ? ": " : " ").Append(subtype);
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// The crystal row whose variant for the saber's type carries the saber's tag, or -1.
    public static int ColourRow(GameData data, ItemObject saber)
    {
        // The colour is not stored on the saber. It is found by looking for the first crystal
        // whose variant for this saber type has the saber's own tag; crystals with an empty
        // template are skipped.
        int saberType = UpgradeRules.ItemType(data, saber);
        foreach (CrystalRow c in UpgradeTables.Of(data).Crystals)
        {
            if (c.Template.Length > 0)
            {
                string? variant = c.SaberFor(saberType);
                if (variant != null && variant.Length > 0
                    && string.Equals(variant, saber.Tag, StringComparison.OrdinalIgnoreCase))
                {
                    return c.Row;
                }
            }
        }
        return -1;
    }

    /// The installed row, template, icon and name of each point of an item.
    public static UpgradeSlotPreview[] PreviewSlots(GameData data, ItemObject item)
    {
        // Builds one preview for each point of the item's category; an item with no category gets
        // an empty array.
        UpgradeCategory category = Category(data, item);
        UpgradeTables tables = UpgradeTables.Of(data);
        var previews = new UpgradeSlotPreview[SlotCount(category)];
        for (int i = 0; i < previews.Length; i++)
        {
            UpgradeSlotDef def = Slot(category, i);
            bool colour = category == UpgradeCategory.Lightsaber && i == ColourSlot;
            // The colour point's row comes from ColourRow, and every other point's row comes from
            // the item's UpgradeSlots.
            int row = colour ? ColourRow(data, item) : item.UpgradeSlots[i];
            // A negative row has no template. A non-colour row past the end of the upgrade table
            // also gets none.
            string? template = row < 0
                ? null
                : colour
                    ? tables.Crystals[row].Template
                    : row < tables.Upgrades.Count ? tables.Upgrades[row].Template : null;
            // The default preview has no template or icon and an empty name; it is replaced only
            // when the template's UTI can be read.
            previews[i] = new UpgradeSlotPreview(i, def, row, null, null, "");
            if (template is { Length: > 0 })
            {
                // The icon comes from the UTI's BaseItem, ModelVariation and TextureVar, each
                // defaulting to 0. The name is LocalizedName resolved through the talk table and
                // passed to GameText.Display.
                GffFile? uti = data.TryReadGff(template, Resources.ResourceType.Uti);
                if (uti != null)
                {
                    GffStruct root = uti.Root;
                    previews[i] = previews[i] with
                    {
                        Template = template.ToLowerInvariant(),
                        Icon = ItemRules.Icon(data, root.GetInt("BaseItem", 0),
                            root.GetInt("ModelVariation", 0), root.GetInt("TextureVar", 0)),
                        Name = GameText.Display(data.Install.Game,
                            root.GetLocString("LocalizedName")?.Resolve(data.Tlk, 0, false) ?? ""),
                    };
                }
            }
        }
        return previews;
    }

    /// One alpha per slot: full where a readable upgrade is installed or the party holds a
    /// fitting candidate, dimmed otherwise.
    public static float[] PreviewAlpha(GameWorld world, ItemObject item)
    {
        // Works out the same point assignment as TslUpgradeSession.Setup without creating items,
        // so a preview dims the same points an opened session would.
        GameData data = world.Data;
        bool Readable(string template) => data.TryReadGff(template, Resources.ResourceType.Uti) != null;
        UpgradeCategory category = Category(data, item);
        int count = SlotCount(category);
        bool saber = category == UpgradeCategory.Lightsaber;
        var alpha = new float[count];
        var claimed = new bool[count];
        // Every point starts dimmed and is raised to full only by the steps below.
        Array.Fill(alpha, TslUpgradeSession.DimAlpha);
        UpgradeTables tables = UpgradeTables.Of(data);
        // The colour point is claimed when the saber's crystal template can be read.
        if (saber && count > 1)
        {
            int colourRow = ColourRow(data, item);
            claimed[1] = colourRow >= 0 && Readable(tables.Crystals[colourRow].Template);
        }
        // Each row with an upgrade type goes to the first unclaimed non-colour point of that type.
        // A point whose installed template cannot be read stays unclaimed, so a later row of the
        // same type can still land on it.
        foreach (UpgradeRow row in tables.Upgrades)
        {
            if (row.UpgradeType < 0)
            {
                continue;
            }
            int slot = -1;
            for (int i = 0; i < count && slot < 0; i++)
            {
                if (!claimed[i] && !(saber && i == ColourSlot)
                    && Slot(category, i).UpgradeType == row.UpgradeType)
                {
                    slot = i;
                }
            }
            if (slot < 0)
            {
                continue;
            }
            if (item.UpgradeSlots[slot] == row.Row)
            {
                claimed[slot] = Readable(row.Template);
            }
            else if (saber && slot == 0 && count > 2 && item.UpgradeSlots[2] == row.Row)
            {
                claimed[2] = Readable(row.Template);
            }
            else if (UpgradeRules.FindPartyItem(world, row.Template) is { } candidate
                && Fits(candidate, item))
            {
                alpha[slot] = 1f;
                if (saber && slot == 0 && count > 2)
                {
                    alpha[2] = 1f;
                }
            }
        }
        // Claimed points and the saber's colour point always end at full alpha.
        for (int i = 0; i < count; i++)
        {
            if (claimed[i] || (saber && i == ColourSlot))
            {
                alpha[i] = 1f;
            }
        }
        return alpha;
    }
}

/// One upgrade point of the item being worked on.
public sealed class TslUpgradeSlot(int index, UpgradeSlotDef def, bool colour)
{
    public int Index { get; } = index;
    public UpgradeSlotDef Def { get; } = def;
    public bool IsColour { get; } = colour;
    /// <summary>
    /// The unit shown in the point. It is either created from a template in Setup or taken from the
    /// party by Pick, and only the session changes it.
    /// </summary>
    public ItemObject? Item { get; internal set; }

    /// The point's upgrade row; <c>-1</c> when none is known.
    public int Row { get; internal set; } = -1;

    /// The point's template, lower-cased. Empty where none is known.
    public string Template { get; internal set; } = "";

    /// <summary>
    /// Raised to 1 by Setup when the party holds a fitting candidate for an empty point.
    /// </summary>
    public float Alpha { get; internal set; } = TslUpgradeSession.DimAlpha;

    public bool Filled => Item != null;

    /// Full alpha for a filled point and for the colour point; otherwise the point's alpha.
    public float PictureAlpha => Filled || IsColour ? 1f : Alpha;
}

/// A TSL upgrade session: the item leaves its owner while open and returns on every close,
/// every candidate is really taken from the party and given back on removal or swap.
public sealed class TslUpgradeSession
{
    /// <summary>
    /// Alpha for a point that has nothing installed and no fitting party candidate;
    /// TslUpgradeRules.PreviewAlpha uses it as well.
    /// </summary>
    public const float DimAlpha = 0.25f;

    private readonly GameWorld _world;
    /// <summary>
    /// A copy of the item as opened. Cancel puts it back and Assemble destroys it.
    /// </summary>
    private readonly ItemObject _backup;
    /// <summary>
    /// Holds the owner and equipment slot the item came from; Return hands an item back to that
    /// holder.
    /// </summary>
    private readonly UpgradeHold _hold;
    /// <summary>
    /// Units this session took from the party. Cancel gives each of them back.
    /// </summary>
    private readonly List<ItemObject> _taken = [];
    /// <summary>
    /// Tags of units that were installed before the session and have since been given to the party.
    /// Cancel takes one copy of each back out and destroys it.
    /// </summary>
    private readonly List<string> _returned = [];

    private TslUpgradeSession(GameWorld world, ItemObject item, UpgradeCategory category,
        UpgradeHold hold)
    {
        _world = world;
        Item = item;
        Category = category;
        _hold = hold;
        // The backup is copied before Setup and before any pick, so it matches the item as it was
        // when opened.
        _backup = ItemRules.Copy(world, item, item.StackSize);
        // One slot per point of the category, with point 1 of a lightsaber as the colour point.
        Slots = Enumerable.Range(0, TslUpgradeRules.SlotCount(category))
            .Select(s => new TslUpgradeSlot(
                s, TslUpgradeRules.Slot(category, s), category == UpgradeCategory.Lightsaber && s == 1))
            .ToArray();
        Setup();
    }

    /// The session's working item, no longer equipped. A cancel restores the backup copy.
    public ItemObject Item { get; private set; }
    public UpgradeCategory Category { get; }
    public bool IsLightsaber => Category == UpgradeCategory.Lightsaber;
    public CreatureObject? Owner => _hold.Owner;
    public int OwnerSlot => _hold.OwnerSlot;

    public ItemObject? Partner => _hold.Partner;

    public TslUpgradeSlot[] Slots { get; }
    /// <summary>
    /// Set by Assemble or Cancel. After that, Candidates returns an empty list and Pick returns
    /// Ignored.
    /// </summary>
    public bool Finished { get; private set; }
    public IReadOnlyList<ItemObject> Taken => _taken;
    public IReadOnlyList<string> Returned => _returned;

    /// <summary>
    /// Destroyed or non-upgradable items are rejected before anything is taken out of its owner.
    /// </summary>
    public static TslUpgradeSession? Open(GameWorld world, UpgradeSource source)
    {
        UpgradeCategory category = TslUpgradeRules.Category(world.Data, source.Item);
        if (source.Item.Destroyed || category == UpgradeCategory.None)
        {
            return null;
        }
        (ItemObject working, UpgradeHold hold) = UpgradeHold.TakeOut(world, source, twoWeapon: true);
        return new TslUpgradeSession(world, working, category, hold);
    }

    public static TslUpgradeSession? OpenDirect(GameWorld world, ItemObject item)
    {
        // Resolves the item's possessor and, if the item is equipped, the equipment slot holding
        // it; the last matching slot wins.
        CreatureObject? owner = world.Get<CreatureObject>(item.Possessor);
        int ownerSlot = -1;
        if (owner != null)
        {
            foreach ((int slot, ItemObject held) in owner.Equipment)
            {
                if (held == item)
                {
                    ownerSlot = slot;
                }
            }
        }
        // An item that is not equipped opens as an inventory source with no owner and slot -1.
        return Open(world, ownerSlot >= 0
            ? new UpgradeSource(item, owner, ownerSlot)
            : new UpgradeSource(item, null, -1));
    }

    /// <summary>
    /// Fills the points from the item's current state. Units for installed upgrades are created
    /// fresh from their templates rather than taken from the party.
    /// </summary>
    private void Setup()
    {
        UpgradeTables tables = UpgradeTables.Of(_world.Data);
        if (IsLightsaber)
        {
            int colourRow = TslUpgradeRules.ColourRow(_world.Data, Item);
            if (colourRow >= 0)
            {
                TslUpgradeSlot colour = Slots[TslUpgradeRules.ColourSlot];
                colour.Item = ItemRules.Create(_world, tables.Crystals[colourRow].Template, 0);
                colour.Row = colourRow;
                colour.Template = tables.Crystals[colourRow].Template.ToLowerInvariant();
            }
        }
        // Each typed row is matched to the first empty non-colour point of its type. Until that
        // point is filled, each further row of the type overwrites its Row and Template, so an
        // empty point keeps the last matching row's values.
        foreach (UpgradeRow row in tables.Upgrades)
        {
            if (row.UpgradeType < 0)
            {
                continue;
            }
            TslUpgradeSlot? slot = null;
            foreach (TslUpgradeSlot s in Slots)
            {
                if (s.Item == null && !s.IsColour && s.Def.UpgradeType == row.UpgradeType)
                {
                    slot = s;
                    break;
                }
            }
            if (slot == null)
            {
                continue;
            }
            slot.Row = row.Row;
            slot.Template = row.Template.ToLowerInvariant();
            // The row is installed on this point, so a unit is created for it.
            if (Item.UpgradeSlots[slot.Index] == row.Row)
            {
                slot.Item = ItemRules.Create(_world, row.Template, 0);
            }
            else if (IsLightsaber && slot.Index == 0 && Item.UpgradeSlots[2] == row.Row)
            {
                // the second hilt point follows the first on a two-point saber
                TslUpgradeSlot second = Slots[2];
                // The second hilt point takes the row and a created unit, while point 0 stays
                // empty.
                second.Row = row.Row;
                second.Template = slot.Template;
                second.Item = ItemRules.Create(_world, row.Template, 0);
            }
            else if (UpgradeRules.FindPartyItem(_world, row.Template) is { } far
                && TslUpgradeRules.Fits(far, Item))
            {
                // A fitting party copy marks the empty point as pickable, and on a saber, point 0
                // also marks point 2.
                slot.Alpha = 1f;
                if (IsLightsaber && slot.Index == 0)
                {
                    Slots[2].Alpha = 1f;
                }
            }
        }
    }

    /// <summary>
    /// Returns null for any index outside the session's points.
    /// </summary>
    public TslUpgradeSlot? Slot(int index) =>
        index >= 0 && index < Slots.Length ? Slots[index] : null;

    /// The installed item's name, else the point's own name.
    public string SlotName(int index)
    {
        if (Slot(index) is not { } slot)
        {
            return "";
        }
        if (slot.Item is { } item)
        {
            return item.Name;
        }
        // A point with no name reference, 0 or below, has no name.
        return slot.Def.NameStrRef <= 0 ? "" : _world.Data.Tlk.GetString((uint)slot.Def.NameStrRef);
    }

    /// The installed item's property lines; an empty non-lightsaber point with a row shows
    /// that row's upgrade text.
    public string SlotText(int index) => Slot(index) is { } slot
        ? slot.Item != null
            ? TslUpgradeRules.PropertyLines(_world.Data, slot.Item)
            : !IsLightsaber && slot.Row >= 0 ? UpgradeRules.UpgradeText(_world.Data, Item, slot.Row) : ""
        : "";

    /// The slot panel's item picture: the item's icon, else the point's empty icon.
    public string SlotPicture(int index) => Slot(index) is { } slot
        ? slot.Item is { } item ? ItemRules.Icon(_world, item) ?? "" : slot.Def.EmptyIcon
        : "";

    public string Description => ItemDescription.Shown(_world, Item);

    /// The candidate table for one slot: None, the current upgrade, then the party items
    /// matched by the slot's upgrade type. Too-strong entries are kept but flagged
    /// incompatible where the category is gated.
    public List<TslUpgradeCandidate> Candidates(int index)
    {
        // After the session has finished, or for a bad index, the list is empty.
        var list = new List<TslUpgradeCandidate>();
        if (Finished || Slot(index) is not { } slot)
        {
            return list;
        }
        UpgradeTables tables = UpgradeTables.Of(_world.Data);
        // The colour point offers no "(None)" entry and never flags a candidate incompatible: the
        // current crystal comes first, then every other crystal the party holds.
        if (slot.IsColour)
        {
            ItemObject? current = slot.Item;
            if (current != null)
            {
                list.Add(new TslUpgradeCandidate(current, slot.Row, true, false));
            }
            foreach (CrystalRow crystal in tables.Crystals)
            {
                if (crystal.Template.Length == 0)
                {
                    continue;
                }
                if (current == null || !string.Equals(crystal.Template, current.Tag, StringComparison.OrdinalIgnoreCase))
                {
                    if (UpgradeRules.FindPartyItem(_world, crystal.Template) is { } candidate)
                    {
                        list.Add(new TslUpgradeCandidate(candidate, crystal.Row, false, false));
                    }
                }
            }
            return list;
        }
        list.Add(new TslUpgradeCandidate(null, -1, false, false)); // (None)
        // The current row is read from the item itself, so it matches what Pick writes to
        // UpgradeSlots.
        int currentRow = Item.UpgradeSlots[index];
        if (slot.Item is { } top)
        {
            list.Add(new TslUpgradeCandidate(top, currentRow, true, false));
        }
        // the opposite hilt point's row is never offered
        bool opposite = IsLightsaber && (index == 0 || index == 2)
            && Item.UpgradeSlots[index == 0 ? 2 : 0] >= 0;
        // Lightsabers are not gated, so their candidates are never flagged incompatible.
        bool gated = TslUpgradeRules.Gated(Category);
        foreach (UpgradeRow row in tables.Upgrades)
        {
            // Only rows of the point's upgrade type that differ from the current row are
            // considered, and only if the party holds a copy.
            if (row.UpgradeType != slot.Def.UpgradeType || row.Row == currentRow)
            {
                continue;
            }
            if (opposite && row.Row == Item.UpgradeSlots[index == 0 ? 2 : 0])
            {
                continue;
            }
            if (UpgradeRules.FindPartyItem(_world, row.Template) is { } candidate)
            {
                // A too-strong candidate stays in the list on gated items; for example, a level-3
                // upgrade shown for a level-2 armour is flagged incompatible.
                list.Add(new TslUpgradeCandidate(candidate, row.Row, false, gated && !TslUpgradeRules.Fits(candidate, Item)));
            }
        }
        return list;
    }

    /// <summary>
    /// Records a unit taken from the party. If a unit with the same tag was given back earlier in
    /// this session, that record is cancelled instead, so net nothing changed and Cancel neither
    /// destroys a party copy nor gives this unit back.
    /// </summary>
    private void Took(ItemObject unit)
    {
        int returned = _returned.FindIndex(t => string.Equals(t, unit.Tag, StringComparison.OrdinalIgnoreCase));
        if (returned >= 0)
        {
            _returned.RemoveAt(returned); // took it, put it, took it again
        }
        else
        {
            _taken.Add(unit);
        }
    }

    private void Gave(ItemObject unit)
    {
        // a unit this session took goes back as is; anything else was installed before the
        // session and is remembered so a cancel can take it again
        if (_taken.Remove(unit))
        {
            UpgradeRules.GiveBack(_world, unit);
            return;
        }
        _returned.Add(unit.Tag);
        UpgradeRules.GiveBack(_world, unit);
    }

    /// Pick a candidate for a slot.
    public TslUpgradePick Pick(int index, TslUpgradeCandidate candidate)
    {
        // The checks run in order: session state and index, then the current entry, then
        // incompatibility, before anything changes.
        if (Finished || Slot(index) is not { } slot)
        {
            return TslUpgradePick.Ignored;
        }
        if (candidate.Current)
        {
            return TslUpgradePick.Unchanged;
        }
        if (candidate.Incompatible)
        {
            return TslUpgradePick.Incompatible;
        }
        if (slot.IsColour)
        {
            // The colour point has no "(None)" entry, so an entry without an item or a crystal row
            // does nothing.
            if (candidate.Item == null || candidate.Row < 0)
            {
                return TslUpgradePick.Ignored;
            }
            // the saber is replaced by the crystal's variant for its type, which keeps the
            // old item's flags, upgrade slots and installed properties
            IReadOnlyList<CrystalRow> crystals = UpgradeTables.Of(_world.Data).Crystals;
            CrystalRow crystal = crystals[candidate.Row];
            // Picks the crystal's saber template for this saber's base type; a crystal with no
            // variant for that type is ignored.
            string byType = crystal.SaberFor(UpgradeRules.ItemType(_world.Data, Item)) ?? "";
            if (byType.Length == 0)
            {
                return TslUpgradePick.Ignored;
            }
            if (ItemRules.Create(_world, byType, 0) is not { } merged)
            {
                return TslUpgradePick.Ignored;
            }
            ItemObject target = Item;
            merged.Identified = true;
            merged.Upgrades = target.Upgrades;
            merged.Stolen = target.Stolen;
            // Non-colour points keep their rows. Each installed unit's properties are cloned again
            // onto the new saber with the same slot stamps.
            foreach (TslUpgradeSlot s in Slots)
            {
                if (s.IsColour)
                {
                    continue;
                }
                merged.UpgradeSlots[s.Index] = target.UpgradeSlots[s.Index];
                if (s.Item is { } installed)
                {
                    TslUpgradeRules.InstallProperties(merged, installed, s.Index);
                }
            }
            // Item now refers to the new saber, so Cancel will destroy it and restore the backup.
            ItemRules.Detach(target, _world);
            _world.Destroy(target);
            Item = merged;
            // The old crystal goes back to the party. A crystal created in Setup was never taken,
            // so Gave records its tag for Cancel.
            if (slot.Item is { } gone)
            {
                slot.Item = null;
                Gave(gone);
            }
            // TakeOne moves a single unit out of the party's stack, and that unit becomes the
            // point's crystal.
            ItemObject kept = UpgradeRules.TakeOne(_world, candidate.Item!);
            Took(kept);
            slot.Item = kept;
            slot.Row = candidate.Row;
            slot.Template = crystals[candidate.Row].Template.ToLowerInvariant();
            return TslUpgradePick.ColourChanged;
        }
        bool removed = false;
        // Removal always comes first: the unit goes back to the party, its stamped properties are
        // stripped and the point's row is set to -1.
        if (slot.Item is { } current)
        {
            slot.Item = null;
            Gave(current);
            TslUpgradeRules.RemoveProperties(Item, index);
            Item.UpgradeSlots[index] = -1;
            removed = true;
        }
        if (candidate.Item == null)
        {
            return removed ? TslUpgradePick.Removed : TslUpgradePick.Unchanged;
        }
        // A single unit is taken from the party and its active properties are cloned onto the item
        // under this point's stamp.
        ItemObject unit = UpgradeRules.TakeOne(_world, candidate.Item);
        Took(unit);
        slot.Item = unit;
        slot.Row = candidate.Row;
        slot.Template = unit.Tag;
        TslUpgradeRules.InstallProperties(Item, unit, index);
        // The stored row is looked up from the unit's tag rather than taken from the candidate,
        // giving -1 if no upgrade row names the tag.
        Item.UpgradeSlots[index] = TslUpgradeRules.RowOfTag(_world.Data, unit.Tag);
        return removed ? TslUpgradePick.Replaced : TslUpgradePick.Installed;
    }

    /// Commits the working item to its owner and drops the backup.
    public UpgradeReturn Assemble()
    {
        // The working item goes back through the hold. The units' effects now live in its
        // properties and UpgradeSlots, so the point objects are destroyed.
        UpgradeReturn result = _hold.Return(Item);
        _world.Destroy(_backup);
        DestroySlotItems();
        _taken.Clear();
        _returned.Clear();
        Finished = true;
        return result;
    }

    public UpgradeReturn Cancel()
    {
        // Unless Item already is the backup, the working item is detached and destroyed and the
        // backup takes its place, dropping every property, slot and colour change.
        if (!ReferenceEquals(Item, _backup))
        {
            ItemRules.Detach(Item, _world);
            _world.Destroy(Item);
            Item = _backup;
        }
        // Each taken unit is cleared from its point before it is given back, so DestroySlotItems
        // does not destroy a unit the party now holds.
        foreach (ItemObject taken in _taken.ToList())
        {
            foreach (TslUpgradeSlot slot in Slots)
            {
                if (ReferenceEquals(slot.Item, taken))
                {
                    slot.Item = null;
                }
            }
            UpgradeRules.GiveBack(_world, taken);
        }
        _taken.Clear();
        // Undoes each gift of a pre-installed unit by taking one party copy with that tag and
        // destroying it; a tag with no party copy left is skipped.
        foreach (string tag in _returned)
        {
            if (UpgradeRules.FindPartyItem(_world, tag) is { } original)
            {
                _world.Destroy(UpgradeRules.TakeOne(_world, original));
            }
        }
        _returned.Clear();
        UpgradeReturn result = _hold.Return(Item);
        // Only units created in Setup are still in the points here, and they are destroyed.
        DestroySlotItems();
        Finished = true;
        return result;
    }

    /// <summary>
    /// Destroys each point's unit and leaves every point empty.
    /// </summary>
    private void DestroySlotItems()
    {
        foreach (TslUpgradeSlot s in Slots)
        {
            if (s.Item is { } item)
            {
                _world.Destroy(item);
            }
            s.Item = null;
        }
    }
}
