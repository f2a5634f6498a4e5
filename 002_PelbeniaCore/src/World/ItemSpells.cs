using System.Numerics;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>A usable item, the spell its property casts, its count and whether it can be used.</summary>
public sealed record UsableItem(
    ItemObject Item,
    int PropertyIndex,
    int Spell,
    int Count,
    bool Enabled);

/// <summary>A pending spell context: a spell cast, or an item whose use property casts.</summary>
/// <param name="Spell">The spell row.</param>
/// <param name="Target">The chosen target where the spell asks for one.</param>
/// <param name="Point">The chosen ground point where the spell asks for one.</param>
/// <param name="Item">The item being consumed, when there is one.</param>
public sealed record SpellContext(int Spell, GameObject Target, Vector3 Point, ItemObject Item);

/// <summary>A launched projectile, its type and spawn point, and when it lands.</summary>
public sealed record ProjectileLaunched(
    CreatureObject Caster,
    int Spell,
    string Model,
    int ProjectileType,
    int SpawnPoint,
    Vector3 Destination,
    float Seconds);

/// <summary>
/// What using an item can do: the spells its properties cast, found on the creature's
/// equipment and belongings, what a use costs, and how long it takes.
/// </summary>
public static class ItemSpells
{
    /// <summary>The item property whose subtype is the spell it casts.</summary>
    public const int CastSpellProperty = 10;

    /// <summary>The item property whose cost table gives an attack penalty.</summary>
    public const int AttackPenaltyProperty = 8;

    /// <summary>itemtype in baseitems.2da of grenades.</summary>
    public const int GrenadeItemType = 6;

    /// <summary>The equipment slots walked for an item that casts a spell.</summary>
    public const int EquipmentSlots = 18;

    /// <summary>The projectile type number of Grenade.</summary>
    public const int Grenade = 11;

    /// <summary>baseitems.2da itemtype of devices whose use is held and released.</summary>
    public const int DroidDeviceItemType = 12;

    /// <summary>The grenade itemtype of TSL, and the itemtype of its arm launcher.</summary>
    public const int TslGrenadeItemType = 49;
    public const int TslArmLauncherItemType = 48;

    /// <summary>The first spell row a grenade cast is remapped to while an arm launcher is worn.</summary>
    public const int FirstLauncherSpellRow = 246;

    /// <summary>When set, items are never drained by use.</summary>
    public static bool InfiniteUses { get; set; }

    /// <summary>casting.2da ProjectileType column.</summary>
    public static int ProjectileType(string? name) => name?.ToLowerInvariant() switch
    {
        "homing" => 1,
        "ballistic" => 2,
        "highballistic" => 3,
        "burst" => 9,
        "accelerating" => 5,
        "spiral" => 6,
        "linked" => 7,
        "grenade" => ItemSpells.Grenade,
        "bounce" => 8,
        "test" => 50,
        _ => 0
    };

    /// <summary>casting.2da ProjSpawnPoint column.</summary>
    public static int SpawnPoint(string? name) => name?.ToLowerInvariant() switch
    {
        "hand" => 1,
        "head" => 2,
        "throw" => 3,
        _ => 0
    };

    /// <summary>
    /// An upgrade type of 255 is required, so cast-spell properties with any other upgrade type
    /// never match.
    /// </summary>
    private static bool CastsSpell(ItemProperty property, int spell) =>
        property.Property == ItemSpells.CastSpellProperty
        && property.Subtype == spell
        && property.UpgradeType == 255;

    /// <summary>
    /// The worn slots are walked in order and then the belongings that cannot be worn; the
    /// first item whose use casts the spell is the one asked.
    /// </summary>
    public static (ItemObject Item, int PropertyIndex)? FindItemWithSpell(GameWorld world, CreatureObject creature, int spell)
    {
        for (var slot = 0; slot < ItemSpells.EquipmentSlots; slot++)
        {
            // Empty slots and destroyed items are skipped. A worn item matches only through a
            // property that is still usable.
            if (creature.Equipment.GetValueOrDefault(slot) is not { Destroyed: false } item) { continue; }
            var at = item.Properties.FindIndex(p => CastsSpell(p, spell) && p.Useable);
            if (at >= 0) { return (item, at); }
        }
        foreach (var item in world.RepositoryOf(creature))
        {
            // Items that could be worn are looked for only in the equipment slots, never among the
            // belongings.
            if (item.Destroyed || ItemRules.AllowedSlots(world, item).Any()) { continue; }
            // Unlike a worn item, a carried item also matches through an unusable property as long
            // as it has charges left.
            var at = item.Properties.FindIndex(p => CastsSpell(p, spell) && (p.Useable || item.Charges > 0));
            if (at >= 0) { return (item, at); }
        }
        return null;
    }

    /// <summary>
    /// The grenades among the user's belongings, and TSL grenades while an arm launcher is
    /// worn; none while restrict mode is on.
    /// </summary>
    public static List<UsableItem> HostileTargetItems(GameWorld world, CreatureObject user)
    {
        var items = new List<UsableItem>();
        // Restrict mode always yields an empty list.
        if (world.InRestrictMode) { return items; }
        var arms = ArmLauncher(world, user);
        foreach (var item in world.RepositoryOf(user))
        {
            var itemType = world.Data.Get2DA("baseitems").GetInt(item.BaseItem, "itemtype");
            // TSL grenades count only while an arm launcher is worn. K1 grenades always count.
            if (item.Destroyed || (itemType != ItemSpells.GrenadeItemType
                && !(arms && itemType == ItemSpells.TslGrenadeItemType))) { continue; }
            var at = item.Properties.FindIndex(static p => p.Property == ItemSpells.CastSpellProperty);
            // A grenade without a cast-spell property is still listed, with index and spell both
            // -1. The count is the stack size, and dead users get disabled entries.
            items.Add(new UsableItem(item, at, at >= 0 ? item.Properties[at].Subtype : -1, item.StackSize, user.IsDead is false));
        }
        return items;
    }

    /// <summary>A signature of the creature's belongings that changes when an item's count,
    /// charges or usability changes.</summary>
    public static int InventorySignature(GameWorld world, CreatureObject creature)
    {
        var hash = new HashCode();
        var repository = world.RepositoryOf(creature);
        // The count is hashed first, so adding or removing an item changes the input even when the
        // per-item values repeat. Equal signatures can still collide.
        hash.Add(repository.Count);
        foreach (var item in repository)
        {
            hash.Add(item.Id);
            hash.Add(item.StackSize);
            hash.Add(item.Charges);
            hash.Add(item.Destroyed);
            hash.Add(item.Plot);
            // Only usability is hashed per property. Changes to cost value or subtype do not
            // change the signature.
            foreach (var property in item.Properties) { hash.Add(property.Useable); }
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// How many more uses the item keeps, from its cost value: 1 counts the stack, 2 to 6 the
    /// charges at the charge cost each, and any other one use.
    /// </summary>
    public static int UsesRemaining(ItemObject item, ItemProperty property) => property.CostValue switch
    {
        1 => property.Useable ? item.StackSize : 0,
        2 or 3 or 4 or 5 or 6 => property.Useable && item.Charges > 0 ? item.Charges / ChargeCost(property) : 0,
        _ => 1
    };

    /// <summary>
    /// Cost values 2 to 6 cost 5 down to 1 charges per use. For example, 2 costs 5 and 6 costs 1.
    /// Only call this for those values, because the cost must stay positive for the division in
    /// UsesRemaining.
    /// </summary>
    private static int ChargeCost(ItemProperty property) => 7 - property.CostValue;

    private static bool Charged(ItemProperty property) => property.Property == ItemSpells.CastSpellProperty
        && property.CostValue is >= 2 and <= 6;

    /// <summary>Whether the property's cost value (7 or 13) makes its uses unlimited.</summary>
    public static bool Unlimited(ItemProperty property) =>
        property.CostValue is 7 or 13;

    /// <summary>
    /// Spends the cost the property's cost value says: one from a stack, or the charge cost
    /// from the charges, which leaves every charged property that costs more unusable. An item
    /// left with nothing to use is destroyed.
    /// </summary>
    public static void Consume(GameWorld world, ItemObject item, int propertyIndex)
    {
        // With InfiniteUses set, stacks, charges and usability are all left untouched, so nothing
        // is ever destroyed by use.
        if (ItemSpells.InfiniteUses) { return; }
        var property = item.Properties[propertyIndex];
        switch (property.CostValue)
        {
            case >= 2 and <= 6:
                // If there are fewer charges than the cost, the charges stay as they are, and the
                // loop below then disables the property.
                if (item.Charges >= ChargeCost(property)) { item.Charges -= ChargeCost(property); }
                var charged = false;
                foreach (var costed in item.Properties)
                {
                    if (!ItemSpells.Charged(costed)) { continue; }
                    // Spending charges can leave too few for other charged properties on the same
                    // item. Any of them that now cost more than the remaining charges are switched
                    // off here, not only the one that was used.
                    if (ItemSpells.ChargeCost(costed) > item.Charges) { costed.Useable = false; }
                    charged |= costed.Useable;
                }
                // The used property may already have been unusable before this use. Item types 25,
                // 45 and 47 are destroyed as soon as the used property is unusable. Other items
                // survive while any charged property is still usable.
                if (!property.Useable && (item.BaseInt(world.Data, "itemtype") is 25 or 45 or 47 || !charged))
                {
                    ItemSpells.DestroyUsedUp(world, item);
                }
                break;
            case 1:
                // A stack of two or more only shrinks. The last item in a stack is disabled and
                // removed instead of being left at zero.
                if (item.StackSize >= 2) { item.StackSize--; }
                else
                {
                    property.Useable = false;
                    ItemSpells.DestroyUsedUp(world, item);
                }
                break;
        }
    }

    /// <summary>
    /// Removes a used-up item: deferred through the world, it is detached and destroyed
    /// unless it was destroyed meanwhile.
    /// </summary>
    static void DestroyUsedUp(GameWorld world, ItemObject item)
    {
        if (world.Trace) { world.Log($"[trace] {item.TemplateResRef} used up: destroyed"); }
        world.Defer(() =>
        {
            // Removal is deferred, so the item may have been destroyed before this runs. The guard
            // keeps it from being detached or destroyed twice.
            if (item.Destroyed) { return; }
            world.ItemLostFeedback(item);
            using (world.DestroyingItem(item))
            {
                ItemRules.Detach(item, world);
                world.Destroy(item);
            }
        });
    }

    /// <summary>spells.2da Range column -> range table, looked up at cast time.</summary>
    public static float SpellRange(GameWorld world, int spell) =>
        ItemSpells.RangeRow(world.Data.Get2DA("spells").GetString(spell, "range")) is { } range
            ? world.Data.Get2DA("ranges").GetFloat(range, "primaryrange") ?? 0
            : 0;

    /// <summary>The ranges.2da row behind a Range column letter.</summary>
    public static int? RangeRow(string? letter)
    {
        // Anything other than exactly one character, including null, has no range row and gives
        // range 0.
        if (letter is not { Length: 1 }) { return null; }
        return char.ToUpperInvariant(letter[0]) switch
        {
            'P' or 'T' => 1, // personal / touch
            'S' => 2,
            'M' => 3,
            'L' => 4,
            'W' => 19,
            _ => null
        };
    }

    /// <summary>
    /// The flight's length in milliseconds: the distance over 3*ln(d)+2.
    /// </summary>
    public static int FlightTimeMs(float distance)
    {
        var seconds = 3 * MathF.Log(distance) + 2; // ln under 1 is negative at short range
        // A distance below about 0.51 makes the divisor zero or negative. A distance of zero gives
        // negative infinity, and a negative distance gives NaN. All of these fall back to 1 ms.
        // For example, 10 gives 3*2.303+2 = 8.91, so 10000/8.91 is about 1122 ms, while 1 gives
        // 1000/2 = 500 ms.
        return !(seconds > 0) ? 1 : (int)(1000 * distance / seconds);
    }

    /// <summary>
    /// A spell's projectile flight in milliseconds, by its projectile type: none without a
    /// projectile, a fixed 2000 for high ballistic, else the distance over 3*ln(d)+2 as the
    /// type scales it, rounded in TSL and truncated in K1.
    /// </summary>
    public static int SpellFlightTimeMs(GameWorld world, int spell, float distance)
    {
        var objects = world.Data.Get2DA("spells");
        // A missing or zero proj entry means the spell has no projectile, so there is no flight
        // time.
        if (objects.GetInt(spell, "proj") is null or 0) { return 0; }
        var type = ItemSpells.ProjectileType(objects.GetString(spell, "projtype"));
        // High ballistic ignores distance entirely.
        if (type == 3) { return 2000; } // high ballistic
        var seconds = 3 * MathF.Log(distance) + 2;
        // Linked replaces the divisor with half the distance, so its flight is always 2000 ms for
        // any positive distance.
        seconds = type switch
        {
            1 => seconds * 2.0f, // homing
            5 => seconds * 1.5f, // accelerating
            7 => distance * 0.5f, // linked
            8 => seconds * 0.4f, // bounce
            _ => seconds
        };
        var flight = 1000 * distance / seconds;
        // The guard catches non-positive and NaN divisors before the result is cast to int. TSL
        // rounds and K1 truncates: 1122.6 becomes 1123 in TSL and 1122 in K1.
        var whole = !(seconds > 0) ? 1 : (int)(world.IsTsl ? MathF.Round(flight) : flight);
        // spiral
        return type == 6 ? whole + 2500 : whole;
    }

    /// <summary>
    /// The animation a use plays, its hold and its release time: grenades by the caster's
    /// body type, the arm launcher and the distance; other items by their item type; anything
    /// else the cast pose with the spell's cast time.
    /// </summary>
    public static (int Animation, float Seconds, float ReleaseMs) CastTiming(GameWorld world,
        CreatureObject caster, ItemObject item, int spell, float distance, GameObject? target = null)
    {
        var itemType = ItemSpells.ItemType(world, item);
        // Only appearances whose modeltype starts with B or F get the body-typed animations.
        var typed = caster.AppearanceType is var appearance
            && world.Data.Get2DA("appearance").GetString(appearance, "modeltype") is { Length: > 0 } model
            && char.ToUpperInvariant(model[0]) is 'B' or 'F';
        if (ItemSpells.IsGrenade(world, itemType))
        {
            // A typed caster wearing a launcher uses 10417. Otherwise a typed caster uses 10129 at
            // 10 or more units and 10130 when closer. An untyped caster always uses 10001.
            return typed
                ? ItemSpells.ArmLauncher(world, caster) ? (10417, 950f, 1500)
                : distance >= 10 ? (10129, 800f, 1500)
                : (10130, 700f, 1500)
                : (10001, 800f, 1500);
        }
        return itemType switch
        {
            25 or 26 or 45 =>
                (typed ? target is CreatureObject cast && cast != caster ? 10061 : 10070 : 10001, 750f, 1500),
            47 => (10136, 750f, 1500),
            20 => (typed ? 10136 : 10001, 600f, 1000),
            ItemSpells.DroidDeviceItemType => (11001, DroidDeviceReleaseMs(world, caster), 1500),
            _ => (10017, 1f, world.Data.Get2DA("spells").GetInt(spell, "casttime").GetValueOrDefault() + 1)
        };
    }

    public static int ItemType(GameWorld world, ItemObject item) =>
        item.BaseInt(world.Data, "itemtype") ?? 0;

    /// <summary>Whether an itemtype is a grenade: K1's, or TSL's in TSL.</summary>
    public static bool IsGrenade(GameWorld world, int itemType) =>
        itemType == ItemSpells.GrenadeItemType || (itemType == ItemSpells.TslGrenadeItemType && world.IsTsl);

    /// <summary>
    /// Whether a use lands at a point: a grenade whose spell lies below the arm launcher's rows.
    /// </summary>
    public static bool LandsAtPoint(GameWorld world, ItemUse use) =>
        use.Spell < ItemSpells.FirstLauncherSpellRow && ItemSpells.ItemType(world, use.Item) == ItemSpells.GrenadeItemType;

    /// <summary>The release animation of a held device; none for other items.</summary>
    public static int? ReleaseAnimationId(GameWorld world, ItemObject item) =>
        ItemSpells.ItemType(world, item) == ItemSpells.DroidDeviceItemType ? 11002 : null;

    /// <summary>
    /// The held device's release time, read off the length of the caster's 11001 animation
    /// less 50ms (rounded in TSL, truncated in K1); 300ms for a held body or a caster without
    /// that animation.
    /// </summary>
    internal static float DroidDeviceReleaseMs(GameWorld world, CreatureObject caster)
    {
        var animation = world.BodyHeld(caster) ? null
            : CombatRules.Clip(world, caster, 11001);
        // A held body, a missing clip, or a clip the creature lacks all fall back to 300 ms.
        if (animation is null || !world.CreatureHasAnimation(caster, animation)) { return 300; }
        var milliseconds = world.CreatureAnimationLength(caster, animation) * 1000;
        // 50 ms is taken off after rounding. For example, 1.2347 s gives 1234.7, which becomes
        // 1185 in TSL and 1184 in K1.
        return (world.IsTsl ? (int)Math.Round(milliseconds) : (int)milliseconds) - 50;
    }

    static bool ArmLauncher(GameWorld world, CreatureObject caster)
    {
        bool Launcher(int slot) =>
            caster.Equipment.TryGetValue(slot, out var worn)
            && worn is { Destroyed: false } && ItemSpells.ItemType(world, worn) == ItemSpells.TslArmLauncherItemType;
        // Only slots 7 and 8 are checked for the launcher.
        return Launcher(InventorySlots.LeftArm) || Launcher(InventorySlots.RightArm);
    }

    /// <summary>
    /// The arm launcher's spell rows: 87-95 move to 246-254, 186 to 255 and 187 to 256 while
    /// an arm launcher is worn; other spells stay.
    /// </summary>
    public static int RemapForLauncher(GameWorld world, CreatureObject user, int spell)
    {
        // Rows 87 to 95 shift by 159 to 246 to 254, so spell 90 becomes 249.
        int? remapped = spell switch
        {
            >= 87 and <= 95 => spell + 159,
            186 => 255,
            187 => 256,
            _ => null
        };
        // The remap applies only while a launcher is worn. Without one, even the listed rows are
        // returned unchanged.
        return remapped is { } row && ItemSpells.ArmLauncher(world, user) ? row : spell;
    }

    /// <summary>
    /// The attack penalty of an item: the absolute values its attack penalty properties read
    /// from their cost tables, summed.
    /// </summary>
    public static int AttackPenalty(GameWorld world, ItemObject item)
    {
        var penalty = 0;
        foreach (var attachment in item.Properties)
        {
            // A property is skipped unless its cost table name and value both resolve.
            if (attachment.Property != ItemSpells.AttackPenaltyProperty
                || world.Data.Get2DA("iprp_costtable").GetString(attachment.CostTable, "name") is not { Length: > 0 } table
                || world.Data.Get2DA(table).GetInt(attachment.CostValue, "value") is not { } delta) { continue; }
            penalty += Math.Abs(delta);
        }
        return penalty;
    }
}
