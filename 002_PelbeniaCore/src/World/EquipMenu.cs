using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>The equip screen's stat lines: damage and to-hit for both hands, defense and vitality.</summary>
public sealed record EquipStats(EquipStatText AttackLeft, EquipStatText AttackRight, EquipStatText ToHitLeft,
    EquipStatText ToHitRight, string Defense, string Vitality, string VitalityWrapped);

/// <summary>
/// The equip dialog's rules.
/// Everything is computed off <see cref="GameWorld"/> only when the view reads it.
/// </summary>
public static class EquipRules
{
    /// <summary>The racial type for droids.</summary>
    public const int DroidRace = 5;

    /// <summary>The racial type for humans.</summary>
    public const int HumanRace = 6;

    /// <summary>The body slot's index in <see cref="Slots"/>.</summary>
    public const int BodySlotIndex = 5;

    /// <summary>The inventory menu's title when it's opened to equip.</summary>
    public const int SelectTitleStrRef = 38154;

    /// <summary>The refusal when an item can't be equipped by the character.</summary>
    public const int CantEquipStrRef = 38450;

    /// <summary>The refusal when a weapon clashes with the one in the pair's other hand.</summary>
    public const int IncompatibleStrRef = 42271;

    /// <summary>The refusal while the game is in restrict mode.</summary>
    public const int RestrictedAreaStrRef = 42346;

    /// <summary>The refusal when the character is in combat and changes body armor.</summary>
    public const int ArmorInCombatStrRef = 1506;

    /// <summary>The refusal when the left hand is frozen by a two-handed weapon in the right.</summary>
    public const int TwoHandedStrRef = 42344;

    /// <summary>Shown instead of an empty list.</summary>
    public const int NothingToEquipStrRef = 42345;

    /// <summary>The tutorial row for the item list.</summary>
    public const int SelectionTutorialRow = 11;

    /// <summary>The refusal for a slot the appearance locks.</summary>
    public const int SlotLockedStrRef = 125554;

    /// <summary>The refusal for a two-handed weapon while the pair's left hand is locked.</summary>
    public const int LeftHandUnavailableStrRef = 125569;

    /// <summary>Written to every value that can't be shown until its pending item is equipped.</summary>
    public const string PendingText = "--";

    /// <summary>The slots the screen shows, in its order.</summary>
    public static readonly EquipSlot[] Slots =
    {
        new(InventorySlots.LeftWeapon, "WEAP_L", "weap_l", 31378, 31378),
        new(InventorySlots.RightWeapon, "WEAP_R", "weap_r", 31379, 31379),
        new(InventorySlots.Head, "HEAD", "head", 31375, 41810),
        new(InventorySlots.LeftArm, "ARM_L", "forearm_l", 31376, 41814),
        new(InventorySlots.RightArm, "ARM_R", "forearm_r", 31377, 41814),
        new(InventorySlots.Body, "BODY", "armor", 31380, 41813),
        new(InventorySlots.Hands, "HANDS", "hands", 31383, 41811),
        new(InventorySlots.Implant, "IMPLANT", "implant", 31388, 41811),
        new(InventorySlots.Belt, "BELT", "belt", 31382, 41812),
        new(InventorySlots.LeftWeapon2, "WEAP_L2", "weap_l", 31378, 31378),
        new(InventorySlots.RightWeapon2, "WEAP_R2", "weap_r", 31379, 31379),
    };

    /// <summary>
    /// One bit per slot number the screen shows, e.g. slots 4 and 5 set 0x30; every slot number
    /// stays below 32, so the shift never wraps.
    /// </summary>
    private static readonly int ScreenSlotBits = Slots.Aggregate(0, (bits, s) => bits | 1 << s.Slot);

    /// <summary>Which slots are drawn at all: every slot except the second pair, which exists
    /// only with weapon sets enabled.</summary>
    public static bool Shown(GameWorld world, EquipSlot slot)
        => !InventorySlots.IsSecondSet(slot.Slot) || world.WeaponSetsEnabled;

    /// <summary>The right-hand slot of the pair this slot is in, first or second.</summary>
    public static int RightOfPair(int slot)
        => InventorySlots.IsSecondSet(slot) ? InventorySlots.RightWeapon2 : InventorySlots.RightWeapon;

    /// <summary>The left-hand slot of the pair this slot is in, first or second.</summary>
    public static int LeftOfPair(int slot)
        => InventorySlots.IsSecondSet(slot) ? InventorySlots.LeftWeapon2 : InventorySlots.LeftWeapon;

    /// <summary>The appearance row's <c>equipslotslocked</c> mask. Outside TSL, or with a
    /// missing 2DA or cell: 0, locking nothing.</summary>
    public static int AppearanceLockMask(GameData data, int appearance)
    {
        // The lock mask is read only for TSL data, so every slot stays unlocked in the other game.
        if (!data.IsTsl)
            return 0;
        // A missing 2DA and a missing cell both come back as null and fall through to 0.
        return data.TryGet2DA("appearance")?.GetInt(appearance, "equipslotslocked") ?? 0;
    }

    /// <summary>Which equipment slots an appearance locks, reduced to the slots the screen
    /// shows; a locked first weapon pair locks the second pair's hand as well.</summary>
    public static int LockedSlots(GameData data, int appearance)
    {
        int bits = AppearanceLockMask(data, appearance);
        // Bits for slots the screen doesn't show are dropped here, so they never block a click.
        int locked = bits & ScreenSlotBits;
        // Bit 0x20 is slot 5, the first pair's left hand; locking it also locks slot 19, the
        // second pair's left hand.
        if ((bits & 0x20) != 0)
            locked |= 1 << 19;
        // Bit 0x10 is slot 4, the first right hand; locking it also locks slot 18 in the same way.
        if ((bits & 0x10) != 0)
            locked |= 1 << 18;
        return locked;
    }

    /// <summary>Whether a slot is locked for this creature.</summary>
    public static bool SlotLocked(GameWorld world, CreatureObject creature, int slot)
        => slot >= 0 && slot < 32 && (LockedSlots(world.Data, creature.AppearanceType) & (1 << slot)) != 0;

    /// <summary>Whether the creature's race is the droid race.</summary>
    public static bool IsDroid(CreatureObject creature)
        => creature.Race == DroidRace;

    /// <summary>The string the item list labels <paramref name="slot"/> with for this creature.</summary>
    public static int SlotNameStrRef(CreatureObject creature, EquipSlot slot)
        => IsDroid(creature) ? slot.DroidNameStrRef : slot.NameStrRef;

    /// <summary>The empty slot's picture: <c>i</c>, or <c>id</c> for a droid, plus the slot's
    /// file root.</summary>
    public static string EmptyIcon(CreatureObject creature, EquipSlot slot)
        => "i" + (IsDroid(creature) ? "d" : "") + slot.IconSuffix;

    /// <summary>Whether a two-handed weapon's in <paramref name="rightSlot"/> -- the right of
    /// the hand pair, first or second -- and freezes the pair's left one.</summary>
    public static bool TwoHandedInRight(GameWorld world, CreatureObject creature,
        int rightSlot = InventorySlots.RightWeapon)
        => ItemRules.BaseColumn(world, creature.Equipment.GetValueOrDefault(rightSlot),
               "weaponsize") == 4;

    /// <summary>The rows behind the screen's list: a dummy row, the item worn in the slot, then
    /// the carried items that fit the slot. A pair's left hand lists nothing carried while the
    /// right carries a two-handed weapon. <paramref name="hideUnequippable"/> drops the carried
    /// items <see cref="CanEquipItem"/> refuses.</summary>
    public static List<EquipRow> Rows(GameWorld world, CreatureObject creature, int slot, bool hideUnequippable)
    {
        // The dummy row always comes first, so a list holding only it counts as empty in
        // SlotClickRefusal.
        var rows = new List<EquipRow> { new(null, EquipRowState.Usable) };
        if (creature.Equipment.TryGetValue(slot, out var current))
            rows.Add(new EquipRow(current, EquipRowState.Equipped));
        // The worn item is still listed above, so a frozen left hand can show what it holds but
        // offers nothing else.
        if (slot == LeftOfPair(slot) && TwoHandedInRight(world, creature, RightOfPair(slot)))
            return rows;
        // Carried items are matched by hand, not slot number, so one item fits both the first and
        // the second pair.
        int hand = InventorySlots.HandOf(slot);
        foreach (var item in world.RepositoryOf(creature))
        {
            if (item.Destroyed || !ItemRules.AllowedSlots(world, item).Contains(hand)
                || !FitsDroidOrHuman(world, creature, item))
                continue;
            bool canEquip = CanEquipItem(world, creature, item, slot);
            if (!canEquip && hideUnequippable)
                continue;
            var state = canEquip ? EquipRowState.Usable : EquipRowState.CantEquip;
            // Incompatible overrides CantEquip, so a row refused for both reasons shows and refuses
            // as incompatible.
            if (IncompatibleWeapon(world, creature, item, slot))
                state = EquipRowState.Incompatible;
            rows.Add(new EquipRow(item, state));
        }
        return rows;
    }

    /// <summary>The base item's <c>droidorhuman</c> cell: 1 fits humans only, 2 droids only,
    /// anything else fits both.</summary>
    public static bool FitsDroidOrHuman(GameWorld world, CreatureObject creature, ItemObject item)
        => ItemRules.BaseColumn(world, item, "droidorhuman") switch
        {
            1 => creature.Race == HumanRace,
            2 => creature.Race == DroidRace,
            _ => true,
        };

    /// <summary>Whether the creature can equip the item into the hand the slot belongs to.</summary>
    public static bool CanEquipItem(GameWorld world, CreatureObject creature, ItemObject item, int slot)
        => WeaponChoice.CanEquip(world, creature, item, InventorySlots.HandOf(slot));

    /// <summary>Whether an item can't be paired with the weapon in the other hand of the pair:
    /// both must share a wield type, and only wield types 2 and 4 pair. A two-handed weapon for
    /// the right hand clashes with nothing.</summary>
    public static bool IncompatibleWeapon(GameWorld world, CreatureObject creature, ItemObject item, int slot)
    {
        ItemObject? heldInPair;
        // A two-handed candidate for a right hand ignores the left hand, since equipping it takes
        // the left item along.
        if (slot == InventorySlots.RightWeapon || slot == InventorySlots.RightWeapon2)
            heldInPair = ItemRules.BaseColumn(world, item, "weaponsize") == 4
                ? null
                : creature.Equipment.GetValueOrDefault(LeftOfPair(slot));
        else if (slot == InventorySlots.LeftWeapon || slot == InventorySlots.LeftWeapon2)
            heldInPair = creature.Equipment.GetValueOrDefault(RightOfPair(slot));
        else
            return false;
        if (heldInPair is null)
            return false;
        int candidate = ItemRules.BaseColumn(world, item, "weaponwield");
        // Pairing needs equal wield types, and only 2 or 4: two weapons of wield type 3 still
        // clash.
        return !(candidate == ItemRules.BaseColumn(world, heldInPair, "weaponwield")
            && candidate is 2 or 4);
    }

    /// <summary>The dialog's own click gate, in order: restrict mode, the slot's lock, body armor
    /// in combat, a left hand frozen by a two-handed weapon, and an empty list.</summary>
    public static int? SlotClickRefusal(GameWorld world, CreatureObject creature, int slot, IReadOnlyList<EquipRow> rows)
    {
        // The order sets which message shows when several refusals apply; restrict mode outranks
        // every other.
        if (world.InRestrictMode)
            return RestrictedAreaStrRef;
        if (SlotLocked(world, creature, slot))
            return SlotLockedStrRef;
        // Only body armor is gated, and only while in combat with combat state mode 1.
        if (slot == InventorySlots.Body && creature.InCombat && creature.CombatStateMode == 1)
            return ArmorInCombatStrRef;
        if ((slot == InventorySlots.LeftWeapon || slot == InventorySlots.LeftWeapon2)
            && TwoHandedInRight(world, creature, RightOfPair(slot)))
            return TwoHandedStrRef;
        // Count 1 means the list holds only the dummy row.
        return rows.Count <= 1 ? NothingToEquipStrRef : null;
    }

    /// <summary>Whether a refusal is the slot lock's.</summary>
    public static bool RefusalClicks(int refusal)
        => refusal == SlotLockedStrRef;

    /// <summary>A row's click refusal: a two-handed weapon for a right hand whose left hand is
    /// locked, then the row's own state.</summary>
    public static int? RowRefusal(GameWorld world, CreatureObject creature, int slot, EquipRow row)
    {
        // The left hand's lock is tested here, for the right hand's row, since a two-handed weapon
        // would take the left hand over.
        if (row.Item is not null && (slot == InventorySlots.RightWeapon || slot == InventorySlots.RightWeapon2)
            && SlotLocked(world, creature, LeftOfPair(slot))
            && ItemRules.BaseColumn(world, row.Item, "weaponsize") == 4)
            return LeftHandUnavailableStrRef;
        // Rows the creature can equip return no refusal; all others get the incompatible or
        // can't-equip message from their state.
        return row.CanEquip ? null : row.State == EquipRowState.Incompatible ? IncompatibleStrRef : CantEquipStrRef;
    }

    /// <summary>One row's label the way the screen shows it: the empty label for the dummy row,
    /// the item's own name, and for the worn item its name marked as worn.</summary>
    public static string RowName(EquipRow row, Func<int, string> strings)
        => row.Item is null ? strings(CommonStrRefs.None)
            : row.State != EquipRowState.Equipped ? ItemName(row.Item)
            : $"{ItemName(row.Item)} ({strings(CommonStrRefs.Equipped)})";

    /// <summary>The name a row shows: the item's name, else its tag.</summary>
    public static string ItemName(ItemObject item)
        => item.Name.Length > 0 ? item.Name : item.Tag;

    /// <summary>The selected row's description.</summary>
    public static string Description(GameWorld world, EquipRow row)
        => row.Item is null ? "" : ItemDescription.Shown(world, row.Item);

    /// <summary>A to-hit value as the screen writes it, signed.</summary>
    public static string ToHitText(int value)
        => CharacterScreenRules.Signed(value, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>A damage range as the screen writes it.</summary>
    public static string DamageText((int Low, int High) range)
        => $"{range.Low}-{range.High}";

    /// <summary>The creature's pending equip, while its item still exists and isn't yet worn in
    /// the slot; otherwise the pending equip is cleared.</summary>
    public static (int Slot, ItemObject? ToEquip)? PendingPreview(CreatureObject creature)
    {
        if (creature.GuiPendingEquip is not { } pending)
            return null;
        var (slot, item) = pending;
        // A pending equip ends once the item is destroyed or already sits in the slot, and is
        // cleared here as it's read.
        if (item is not null && !item.Destroyed && creature.Equipment.GetValueOrDefault(slot) != item)
            return (slot, item);
        creature.GuiPendingEquip = null;
        return null;
    }

    /// <summary>Clears every creature's pending equip.</summary>
    public static void ForgetPendingPreviews(GameWorld world)
    {
        foreach (var creature in world.Objects.OfType<CreatureObject>())
            creature.GuiPendingEquip = null;
    }

    /// <summary>The screen's stat lines. Outside TSL a line is highlighted when it beats the
    /// unarmed value or the base attack bonus. While an item is pending for a slot, the lines
    /// it would change read <see cref="PendingText"/>; lines that were already empty stay empty.</summary>
    public static EquipStats Stats(GameWorld world, CreatureObject creature,
        (int Slot, ItemObject? ToEquip)? pending = null)
    {
        int bab = CombatRules.BaseAttackBonus(world, creature);
        // In TSL nothing is highlighted.
        bool green = !world.IsTsl;
        EquipStatText Damage(bool offHand)
        {
            var armed = CharacterSheet.DamageRange(world, creature, offHand, true);
            var bare = CharacterSheet.DamageRange(world, creature, offHand, false);
            return new(DamageText(armed),
                green && (armed.Low > bare.Low || armed.High > bare.High));
        }
        EquipStatText ToHit(bool offHand)
        {
            int value = CharacterSheet.AttackBonus(world, creature, offHand);
            return new(ToHitText(value), green && value > bab);
        }
        var main = CombatRules.Weapon(creature, false);
        bool doubleMain = CombatRules.IsDouble(world, CombatRules.Weapon(creature, false));
        EquipStatText rightDmg, rightHit;
        // With nothing in the main hand, the lines show the unarmed values, never highlighted.
        if (main is null)
        {
            rightDmg = new(DamageText(CharacterSheet.DamageRange(world, creature, false, true)), null);
            rightHit = new(ToHitText(CharacterSheet.MeleeAttackBonus(world, creature, false)), null);
        }
        else
        {
            rightDmg = Damage(false);
            rightHit = ToHit(false);
        }
        // A double weapon in the main hand fills the left lines even with the left hand empty.
        bool leftEmpty = CombatRules.Weapon(creature, true) is null
            && !doubleMain;
        var left = leftEmpty ? new EquipStatText("", null) : Damage(true);
        var leftHit = leftEmpty ? new EquipStatText("", null) : ToHit(true);
        string defense, toughness, toughWrapped;
        defense = CharacterRules.SheetDefense(world, creature).ToString();
        toughness = CharacterScreenRules.Vitality(creature).Text;
        toughWrapped = CharacterScreenRules.VitalityWrapped(creature);
        if (pending is { } stagedPending)
        {
            int slot = stagedPending.Slot;
            var staged = stagedPending.ToEquip;
            // A pending item already worn in its slot blanks nothing.
            if (creature.Equipment.GetValueOrDefault(slot) != staged)
            {
                var dash = new EquipStatText(PendingText, null);
                EquipStatText Dash(EquipStatText label)
                    => label.Text.Length == 0 ? label : dash;
                switch (slot)
                {
                    // A left-hand change leaves right damage alone but blanks right to-hit, which
                    // the off hand can change.
                    case InventorySlots.LeftWeapon:
                        left = dash;
                        leftHit = dash;
                        rightHit = dash;
                        break;
                    case InventorySlots.RightWeapon:
                        rightDmg = dash;
                        rightHit = dash;
                        left = Dash(left);
                        leftHit = Dash(leftHit);
                        break;
                    // Changes to the second pair change none of these lines, so nothing is
                    // blanked.
                    case InventorySlots.RightWeapon2:
                    case InventorySlots.LeftWeapon2:
                        break;
                    // Any other slot, armor and the rest alike, can change defense and vitality as
                    // well as every attack line.
                    default:
                        rightDmg = dash;
                        rightHit = dash;
                        left = Dash(left);
                        leftHit = Dash(leftHit);
                        defense = PendingText;
                        toughness = toughWrapped = PendingText;
                        break;
                }
            }
        }
        return new EquipStats(left, rightDmg, leftHit, rightHit, defense, toughness, toughWrapped);
    }
}
