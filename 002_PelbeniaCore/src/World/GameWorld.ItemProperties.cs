/*
 * Tracks who holds each item and sends the lost or acquired messages and mod events that go with a
 * change of holder. It also turns item properties into effects that last while the item is
 * equipped, applying and removing them as a creature's equipment changes, and it opens and closes
 * workbench and lab screens. ItemPropertyEffects reads each amount from a 2DA cost table and, when
 * a mod hooks "ItemPropertyAmount", lets the hook adjust it within a clamp.
 * SyncEquippedItemEffects keeps creature.PropertyItems in step with creature.Equipment through
 * ApplyItemProperties and RemoveItemProperties. Station requests either open directly, with at
 * most one lab and one workbench open at a time, or are gathered in _stationCapture while
 * TrySkipStationTerminal runs a terminal's action scripts, and are then merged into one request.
 */
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Raised by OpenItemStation after the request is recorded. When requireView is true and
    /// nothing subscribes, OpenItemStation refuses to open anything.
    /// </summary>
    public event Action<ItemStationRequest> ItemStationRequested;

    /// <summary>
    /// Set by OpenItemStation and cleared only by CloseItemStation with the same request instance.
    /// While it is non-null, any further workbench request is refused.
    /// </summary>
    public ItemStationRequest OpenWorkbench { get; private set; }

    /// <summary>
    /// Works like OpenWorkbench but for lab requests, so one lab and one workbench can be open at
    /// the same time.
    /// </summary>
    public ItemStationRequest OpenLab { get; private set; }

    /// <summary>
    /// When true, TrySkipStationTerminal may bypass a terminal dialog that ItemStationTerminals
    /// recognizes.
    /// </summary>
    public bool SkipStationTerminals { get; set; }

    public event Action<ProjectileLaunched> ProjectileLaunched;

    /// <summary>
    /// A null possessor stores Invalid. Lost messages are sent while Possessor still names the old
    /// holder and acquired messages after it names the new one. Mod events depend only on feedback,
    /// and engine events only on events, so a caller can ask for either one without the other.
    /// </summary>
    internal void SetItemPossessor(ItemObject item, CreatureObject possessor, bool feedback, bool events = false,
        GameObject from = null, bool sameEvent = false)
    {
        uint newId = possessor?.Id ?? Invalid;
        // No change of holder means no messages. The only thing sameEvent can do here is raise
        // ItemAcquired again for the current holder.
        if (item.Possessor == newId)
        {
            if (sameEvent && possessor != null)
            {
                ItemAcquired(item, from ?? possessor);
            }

            return;
        }
        CreatureObject previous = Get(item.Possessor) as CreatureObject;
        // ItemUnacquired fires only on a move between two creatures. Clearing the possessor or
        // giving the item to a first holder raises no unacquired event here.
        if (events && previous != null && possessor != null)
        {
            ItemUnacquired(item, previous);
        }
        if (feedback && previous != null)
        {
            SendFeedback(previous, ItemLine(LostItemStrRef, item));
        }

        // The ownership change itself is the only step that always runs once the early return is
        // passed.
        item.Possessor = newId;
        if (feedback && possessor != null)
        {
            SendFeedback(possessor, ItemLine(AcquiredItemStrRef, item));
        }
        if (events && possessor != null)
        {
            ItemAcquired(item, from ?? possessor);
        }
        if (feedback && previous != null)
        {
            ItemModEvent("ItemLost", item, previous, newEntry: false);
        }
        if (feedback && possessor != null)
        {
            ItemModEvent("ItemAcquired", item, possessor, newEntry: true);
        }
    }

    /// <summary>
    /// Returns before building inputs when no mod hooks this event. The count sent is the item's
    /// stack size, and "newEntry" is added only for "ItemAcquired", as 1 or 0.
    /// </summary>
    private void ItemModEvent(string name, ItemObject item, CreatureObject owner, bool newEntry)
    {
        if (!EventHooked(name))
        {
            return;
        }
        RuleInputs inputs = new RuleInputs().Object("item", item.Id).Object("owner", owner.Id).Int("count", item.StackSize);
        if (name == "ItemAcquired")
        {
            inputs.Int("newEntry", newEntry ? 1 : 0);
        }
        RaiseModEvent(name, inputs);
    }

    /// <summary>
    /// Repository items already held by the owner get ItemAcquired with a null source. Every other
    /// live item is simply given the owner's Id, with no messages or events. Destroyed items are
    /// left untouched.
    /// </summary>
    internal void SetPartyRepositoryOwner(CreatureObject owner)
    {
        ItemRepository repository = PartyRepository;
        repository.Owner = owner.Id;
        foreach (ItemObject item in repository.Items)
        {
            if (item.Destroyed)
            {
                continue;
            }
            if (item.Possessor == owner.Id)
            {
                ItemAcquired(item, null);
            }
            else
            {
                item.Possessor = owner.Id;
            }
        }
    }

    /// <summary>
    /// Sends nothing when ItemFeedbackHolder finds no creature to tell.
    /// </summary>
    internal void ItemLostFeedback(ItemObject item)
    {
        CreatureObject possessor = ItemFeedbackHolder(item);
        if (possessor != null)
        {
            SendFeedback(possessor, ItemLine(LostItemStrRef, item));
            ItemModEvent("ItemLost", item, possessor, newEntry: false);
        }
    }

    /// <summary>
    /// The acquired message goes out only for a new entry, while the mod event fires either way and
    /// carries the newEntry flag.
    /// </summary>
    internal void ItemAcquiredFeedback(ItemObject item, CreatureObject acquirer, bool newEntry)
    {
        if (newEntry)
        {
            SendFeedback(acquirer, ItemLine(AcquiredItemStrRef, item));
        }
        ItemModEvent("ItemAcquired", item, acquirer, newEntry);
    }

    internal string ItemLine(uint strRef, ItemObject item)
    {
        // Every "<CUSTOM0>" in the talk-table string is replaced with the item's name, using an
        // ordinal match.
        return Data.Tlk.GetString(strRef).Replace("<CUSTOM0>", item.Name, StringComparison.Ordinal);
    }

    /// <summary>
    /// The sign of change picks the message and its absolute value fills the placeholder. For
    /// example, -50 sends the lost-credits line with "50". A change of zero or a null recipient
    /// sends nothing.
    /// </summary>
    internal void CreditsFeedback(GameObject recipient, int change)
    {
        if (change == 0 || recipient == null)
        {
            return;
        }
        uint strRef = change > 0 ? AcquiredCreditsStrRef : LostCreditsStrRef;
        SendFeedback(recipient, Data.Tlk.GetString(strRef).Replace("<CUSTOM0>", Math.Abs(change).ToString(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Warns a creature that a new AC bonus of type 1 to 4 overlaps an existing one. It stays
    /// silent while _loadingItems is set and for effects that carry a race or alignment filter.
    /// </summary>
    private void ACStackingFeedback(CreatureObject creature, Effect effect)
    {
        int acType = effect.Ints[0];
        if (_loadingItems || acType < 1 || acType > 4 || !UnfilteredAC(effect))
        {
            return;
        }
        // The first other unfiltered ACIncrease of the same type with a positive amount triggers
        // exactly one message. For type 3, the message is the string at ACStackingFirstStrRef + 3.
        foreach (Effect other in creature.Effects)
        {
            if (ReferenceEquals(other, effect) || other.Type != EffectTypes.ACIncrease || other.Ints[0] != acType || other.Ints[1] <= 0
                || !UnfilteredAC(other))
            {
                continue;
            }
            SendFeedback(creature, Data.Tlk.GetString(ACStackingFirstStrRef + (uint)acType));
            return;
        }
    }

    /// <summary>
    /// NumRaces in Ints[2] is the "any race" value that ItemPropertyEffects writes as me. Ints[3]
    /// and Ints[4] are the alignment slots filled by AlignmentFilter, so zero in both means no
    /// alignment filter.
    /// </summary>
    private bool UnfilteredAC(Effect effect)
    {
        return effect.Ints[2] == NumRaces && effect.Ints[3] == 0 && effect.Ints[4] == 0;
    }

    /// <summary>
    /// Returns and reports the change measured with GoldOf before and after AddGold, not the
    /// requested amount, so the message matches the gold the creature actually gained or lost.
    /// </summary>
    public int AddGoldWithFeedback(CreatureObject creature, int amount)
    {
        int before = GoldOf(creature);
        AddGold(creature, amount);
        int delta = GoldOf(creature) - before;
        CreditsFeedback(creature, delta);
        return delta;
    }

    /// <summary>
    /// Maps an equipment slot number to the code stored in attack and damage effects. For example,
    /// slot 14 gives 3, and any slot not listed gives 0.
    /// </summary>
    public static int HandCode(int slot)
    {
        return slot switch
        {
            4 => 1,
            5 => 2,
            14 => 3,
            15 => 4,
            16 => 5,
            3 => 7,
            _ => 0,
        };
    }

    /// <summary>
    /// Returns an empty list for passive or uninstalled properties and for property rows not
    /// handled below. Most cases skip the effect when the final amount is 0. DamageReduced,
    /// DamageImmunity, DamageResist, DamageVulnerability and the saving-throw cases create their
    /// effect even with a zero amount.
    /// </summary>
    public List<Effect> ItemPropertyEffects(ItemObject item, ItemProperty property, int slot, CreatureObject wearer = null)
    {
        List<Effect> effects = new();
        if (ItemPropertyRows.IsPassive(property.Property) || !item.IsInstalled(property))
        {
            return effects;
        }

        // Written into the race slot of effects that apply against every race. UnfilteredAC tests
        // for this same value.
        int me = NumRaces;
        // Checked once per call so each case only pays for the hook when a mod has registered it.
        bool hooked = RuleHooked("ItemPropertyAmount");

        // Bonuses pass sign 1 and penalties pass -1, so HookedPropertyAmount can keep the hook's
        // result on the matching side of zero.
        int HookedAmount(int amount, int sign)
        {
            return hooked ? HookedPropertyAmount(item, property, slot, wearer, amount, sign) : amount;
        }

        // Each effect the property grants is the item's own, held while it is equipped.
        Effect Add(Effect effect)
        {
            effect.Creator = item.Id;
            effect.DurationType = EffectDuration.Equipped;
            effects.Add(effect);
            return effect;
        }

        // Every effect built through Make or Add is tagged with the item as creator.
        // RemoveItemProperties uses that tag to find the effects again.
        Effect Make(int type) => Add(new Effect(type));

        switch (property.Property)
        {
            case ItemPropertyRows.Ability:
            case ItemPropertyRows.DecreaseAbilityScore:
            {
                bool bonus = property.Property == ItemPropertyRows.Ability;
                // A decrease reads a positive value from iprp_neg10cost and negates it. Outside 0
                // to 5, the subtype falls back to ability 0.
                int amount = bonus ? Cost("iprp_bonuscost", property.CostValue, "value") : -Cost("iprp_neg10cost", property.CostValue, "value");
                amount = HookedAmount(amount, bonus ? 1 : -1);
                if (amount != 0)
                {
                    Effect effect = Make(bonus ? EffectTypes.AbilityIncrease : EffectTypes.AbilityDecrease);
                    effect.Ints[0] = property.Subtype is >= 0 and <= 5 ? property.Subtype : 0;
                    effect.Ints[1] = amount;
                }
                break;
            }

            case ItemPropertyRows.Armor:
            case ItemPropertyRows.ArmorAlignmentGroup:
            case ItemPropertyRows.ArmorDamageType:
            case ItemPropertyRows.ArmorRacialGroup:
            {
                int amount = HookedAmount(Cost("iprp_bonuscost", property.CostValue, "value"), 1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.ACIncrease);
                    // The AC type comes from the base item's "ac_enchant" column, or 255 when that
                    // cell is empty. Ints[5] holds the property's subtype only for ArmorDamageType
                    // and a fixed 16391 otherwise.
                    effect.Ints[0] = item.BaseInt(Data, "ac_enchant") ?? 255;
                    effect.Ints[1] = amount;
                    effect.Ints[2] = property.Property == ItemPropertyRows.ArmorRacialGroup ? property.Subtype : me;
                    effect.Ints[5] = property.Property == ItemPropertyRows.ArmorDamageType ? property.Subtype : 16391;
                    // Only alignment subtypes 1 to 3 are recorded. Any other subtype leaves the
                    // bonus unfiltered by alignment.
                    if (property.Property == ItemPropertyRows.ArmorAlignmentGroup && property.Subtype is >= 1 and <= 3)
                    {
                        effect.Ints[4] = property.Subtype;
                    }
                }
                break;
            }

            case ItemPropertyRows.DecreaseAC:
            {
                int amount = HookedAmount(-Cost("iprp_neg5cost", property.CostValue, "value"), -1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.ACDecrease);
                    effect.Ints[0] = property.Subtype;
                    effect.Ints[1] = amount;
                    effect.Ints[2] = me;
                    effect.Ints[5] = 16391;
                }
                break;
            }

            case ItemPropertyRows.Enhancement:
            case ItemPropertyRows.EnhancementAlignmentGroup:
            case ItemPropertyRows.EnhancementRacialGroup:
            case ItemPropertyRows.AttackBonus:
            case ItemPropertyRows.AttackBonusAlignmentGroup:
            case ItemPropertyRows.AttackBonusRacialGroup:
            {
                int amount = HookedAmount(Cost("iprp_meleecost", property.CostValue, "value"), 1);
                if (amount != 0)
                {
                    bool vsRacial = property.Property is ItemPropertyRows.EnhancementRacialGroup or ItemPropertyRows.AttackBonusRacialGroup;
                    bool vsAlignment = property.Property is ItemPropertyRows.EnhancementAlignmentGroup or ItemPropertyRows.AttackBonusAlignmentGroup;
                    Effect effect = Make(EffectTypes.AttackIncrease);
                    effect.Ints[0] = amount;
                    effect.Ints[1] = HandCode(slot);
                    effect.Ints[2] = vsRacial ? property.Subtype : me;
                    if (vsAlignment)
                    {
                        AlignmentFilter(effect, property.Subtype);
                    }
                    AddSecondHandCopy(effect, 1, item, effects);

                    // The row numbers are compared directly. Rows 5 to 7 also grant a damage
                    // increase with the same amount, race and alignment filters and hand code as
                    // the attack bonus.
                    if (property.Property is >= 5 and <= 7)
                    {
                        Effect damage = Make(EffectTypes.DamageIncrease);
                        damage.Ints[0] = amount;
                        damage.Ints[1] = ItemDamageType(item);
                        damage.Ints[2] = vsRacial ? property.Subtype : me;
                        if (vsAlignment)
                        {
                            AlignmentFilter(damage, property.Subtype);
                        }
                        damage.Ints[5] = HandCode(slot);
                        AddSecondHandCopy(damage, 5, item, effects);
                    }
                }
                break;
            }

            case ItemPropertyRows.AttackPenalty:
            {
                int amount = HookedAmount(-Cost("iprp_neg5cost", property.CostValue, "value"), -1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.AttackDecrease);
                    effect.Ints[0] = amount;
                    effect.Ints[1] = HandCode(slot);
                    effect.Ints[2] = me;
                    AddSecondHandCopy(effect, 1, item, effects);
                }
                break;
            }

            case ItemPropertyRows.Damage:
            case ItemPropertyRows.DamageAlignmentGroup:
            case ItemPropertyRows.DamageRacialGroup:
            {
                // Uses the property's CostValue directly rather than a cost table. The plain
                // Damage row takes its damage type from Subtype, and the group variants take it
                // from Param1Value because their Subtype names the group.
                int amount = HookedAmount(property.CostValue, 1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.DamageIncrease);
                    effect.Ints[0] = amount;
                    effect.Ints[1] = DamageFlag(property.Property == ItemPropertyRows.Damage ? property.Subtype : property.Param1Value);
                    effect.Ints[2] = property.Property == ItemPropertyRows.DamageRacialGroup ? property.Subtype : me;
                    if (property.Property == ItemPropertyRows.DamageAlignmentGroup)
                    {
                        AlignmentFilter(effect, property.Subtype);
                    }
                    effect.Ints[5] = HandCode(slot);
                    AddSecondHandCopy(effect, 5, item, effects);
                }
                break;
            }

            case ItemPropertyRows.DamagePenalty:
            {
                int amount = HookedAmount(-Cost("iprp_neg5cost", property.CostValue, "value"), -1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.DamageDecrease);
                    effect.Ints[0] = amount;
                    effect.Ints[1] = ItemDamageType(item);
                    effect.Ints[2] = me;
                    effect.Ints[5] = HandCode(slot);
                    AddSecondHandCopy(effect, 5, item, effects);
                }
                break;
            }

            case ItemPropertyRows.DamageReduced:
            {
                // Created without a zero check. Ints[1] stores the subtype plus one, so subtype 0
                // is stored as 1.
                Effect effect = Make(EffectTypes.DamageReduction);
                effect.Ints[0] = HookedAmount(Cost("iprp_soakcost", property.CostValue, "amount"), 1);
                effect.Ints[1] = property.Subtype + 1;
                effect.Ints[2] = 0;
                break;
            }

            case ItemPropertyRows.Light:
                // Always uses LightVisualRow and ignores the property's cost and subtype.
                Make(EffectTypes.Light).Ints[0] = LightVisualRow;
                break;

            case ItemPropertyRows.BonusFeats:
                Make(EffectTypes.BonusFeat).Ints[0] = property.Subtype;
                break;

            case ItemPropertyRows.DamageImmunity:
            {
                Effect effect = Make(EffectTypes.DamageImmunityIncrease);
                effect.Ints[0] = DamageFlag(property.Subtype);
                // Reads the amount through the property's own cost-table row rather than a fixed
                // table name.
                effect.Ints[1] = HookedAmount(OwnCost(property, "value"), 1);
                break;
            }

            case ItemPropertyRows.DamageResist:
            {
                Effect effect = Make(EffectTypes.DamageResistance);
                effect.Ints[0] = DamageFlag(property.Subtype);
                effect.Ints[1] = HookedAmount(Cost("iprp_resistcost", property.CostValue, "amount"), 1);
                effect.Ints[2] = 0;
                break;
            }

            case ItemPropertyRows.DamageVulnerability:
            {
                Effect effect = Make(EffectTypes.DamageImmunityDecrease);
                effect.Ints[0] = DamageFlag(property.Subtype);
                effect.Ints[1] = HookedAmount(Cost("iprp_damvulcost", property.CostValue, "value"), 1);
                break;
            }

            case ItemPropertyRows.Skill:
            {
                int amount = HookedAmount(property.CostValue, 1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.SkillIncrease);
                    effect.Ints[0] = property.Subtype;
                    effect.Ints[1] = amount;
                    effect.Ints[2] = me;
                }
                break;
            }

            case ItemPropertyRows.DecreasedSkill:
            {
                // Like DecreaseAbilityScore, reads a positive value from iprp_neg10cost and
                // negates it before the hook sees it.
                int amount = -Cost("iprp_neg10cost", property.CostValue, "value");
                amount = HookedAmount(amount, -1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.SkillDecrease);
                    effect.Ints[0] = property.Subtype;
                    effect.Ints[1] = amount;
                    effect.Ints[2] = me;
                }
                break;
            }

            case ItemPropertyRows.Immunity:
            case ItemPropertyRows.FreedomOfMovement:
            {
                // Adds one immunity effect per entry from ItemPropertyImmunities, with no amount
                // and so no hook call.
                foreach (int immunity in ItemPropertyImmunities(property))
                {
                    Add(ImmunityEffect(immunity));
                }
                break;
            }

            case ItemPropertyRows.ImprovedMagicResist:
            {
                int amount = HookedAmount(Cost("iprp_srcost", property.CostValue, "value"), 1);
                if (amount != 0)
                {
                    Make(EffectTypes.ForceResistanceIncrease).Ints[0] = amount;
                }
                break;
            }

            case ItemPropertyRows.ImprovedSavingThrows:
            case ItemPropertyRows.ImprovedSavingThrowsSpecific:
            case ItemPropertyRows.ReducedSavingThrows:
            case ItemPropertyRows.ReducedSpecificSavingThrow:
            {
                bool bonus = property.Property is ItemPropertyRows.ImprovedSavingThrows or ItemPropertyRows.ImprovedSavingThrowsSpecific;
                Effect effect = Make(bonus ? EffectTypes.SavingThrowIncrease : EffectTypes.SavingThrowDecrease);
                // The effect is made before the amount is known, so a hook result of 0 still
                // leaves a zero-amount saving-throw effect. Subtypes outside 1 to 3 are stored as
                // 0.
                effect.Ints[0] = HookedAmount(bonus ? Cost("iprp_bonuscost", property.CostValue, "value") : -Cost("iprp_neg5cost", property.CostValue, "value"), bonus ? 1 : -1);
                effect.Ints[1] = property.Subtype is >= 1 and <= 3 ? property.Subtype : 0;
                effect.Ints[2] = 0;
                effect.Ints[3] = me;
                break;
            }

            case ItemPropertyRows.Regeneration:
            case ItemPropertyRows.RegenerationForcePoints:
            {
                int amount = HookedAmount(property.CostValue, 1);
                if (amount != 0)
                {
                    Effect effect = Make(EffectTypes.Regenerate);
                    effect.Ints[0] = amount;
                    effect.Ints[1] = 6000;
                    // Stores which of the two regeneration rows produced the effect.
                    effect.Ints[4] = property.Property;
                }
                break;
            }

            case ItemPropertyRows.BoltDeflectIncrease:
            case ItemPropertyRows.BoltDeflectDecrease:
            {
                int amount = HookedAmount(property.CostValue, 1);
                if (amount != 0)
                {
                    // Both deflection rows pass sign 1, so a hook result for the decrease is also
                    // clamped to zero or above.
                    Effect effect = Make(property.Property == ItemPropertyRows.BoltDeflectIncrease ? EffectTypes.BlasterDeflectionIncrease : EffectTypes.BlasterDeflectionDecrease);
                    effect.Ints[0] = property.Subtype;
                    effect.Ints[1] = amount;
                }
                break;
            }

            case ItemPropertyRows.Disguise:
                Make(EffectTypes.Disguise).Ints[0] = property.Subtype;
                break;

            case ItemPropertyRows.TrueSeeing:
                Make(EffectTypes.TrueSeeing);
                break;
        }

        return effects;
    }

    /// <summary>
    /// Sends the hook every property field, the slot, the table amount, the item and the wearer
    /// (Invalid when wearer is null), with amount as the default result. The result is then clamped
    /// to the expected side of zero. For example, a penalty of -2 that the hook turns into 3
    /// becomes 0, and most callers then add no effect.
    /// </summary>
    private int HookedPropertyAmount(ItemObject item, ItemProperty property, int slot, CreatureObject wearer,
        int amount, int sign)
    {
        int result = RunRuleHook("ItemPropertyAmount", new RuleInputs()
            .Int("property", property.Property).Int("subtype", property.Subtype)
            .Int("costValue", property.CostValue).Int("param1Value", property.Param1Value)
            .Int("slot", slot).Int("amount", amount)
            .Object("item", item.Id).Object("creature", wearer?.Id ?? Invalid), amount);
        return sign > 0 ? Math.Max(0, result) : Math.Min(0, result);
    }

    private int ItemDamageType(ItemObject item)
    {
        // Uses the base item's "damageflags" value, falling back to 8 when the cell is missing or
        // 0.
        return item.BaseInt(Data, "damageflags") is { } flags && flags != 0 ? flags : 8;
    }

    /// <summary>
    /// Subtype 1 sets Ints[3] to 1, while subtypes 2 and 3 are stored in Ints[4]. Any other subtype
    /// leaves both slots at 0, and UnfilteredAC treats that as no alignment filter.
    /// </summary>
    private static void AlignmentFilter(Effect effect, int subtype)
    {
        if (subtype == 1)
        {
            effect.Ints[3] = 1;
        }
        else if (subtype is 2 or 3)
        {
            effect.Ints[4] = subtype;
        }
    }

    /// <summary>
    /// Turns a subtype into a single-bit mask: subtype 2 gives 4. Subtypes outside 0 to 30 give 0,
    /// which keeps the shift off the sign bit.
    /// </summary>
    private static int DamageFlag(int subtype) => subtype >= 0 && subtype < 31 ? 1 << subtype : 0;

    /// <summary>
    /// Gives 0 when the table isn't among the resources, the row is out of range, or GetInt returns
    /// null for the cell. A missing table therefore yields a zero amount rather than an error.
    /// </summary>
    private int Cost(string table, int row, string column)
    {
        TwoDATable costs = TryGet2DA(table);
        if (costs == null || row < 0 || row >= costs.RowCount)
        {
            return 0;
        }
        return costs.GetInt(row, column) ?? 0;
    }

    /// <summary>
    /// The iprp_costtable row at CostTable names the real table. That name is lowercased, and its
    /// row at CostValue is read. A missing index table, an out-of-range row or an empty name gives
    /// 0.
    /// </summary>
    private int OwnCost(ItemProperty property, string column)
    {
        TwoDATable costTables = TryGet2DA("iprp_costtable");
        if (costTables == null || property.CostTable < 0 || property.CostTable >= costTables.RowCount)
        {
            return 0;
        }
        string name = costTables.GetString(property.CostTable, "name");
        if (string.IsNullOrEmpty(name))
        {
            return 0;
        }
        return Cost(name.ToLowerInvariant(), property.CostValue, column);
    }

    /// <summary>
    /// Checks the resource index first, so a missing table returns null instead of reaching Get2DA.
    /// </summary>
    private TwoDATable TryGet2DA(string name)
    {
        if (!Data.Resources.Contains(new ResourceId(name, ResourceType.TwoDA)))
        {
            return null;
        }
        return Data.Get2DA(name);
    }

    /// <summary>
    /// The first pass drops any applied slot that is now empty, holds a different instance, or
    /// holds a destroyed item. It iterates a copy because entries are removed inside the loop.
    /// </summary>
    public void SyncEquippedItemEffects(CreatureObject creature, bool loading = false)
    {
        Dictionary<int, ItemObject> applied = creature.PropertyItems;
        if (applied.Count > 0)
        {
            foreach ((int slot, ItemObject item) in applied.ToList())
            {
                if (!creature.Equipment.TryGetValue(slot, out ItemObject worn) || !ReferenceEquals(worn, item) || item.Destroyed)
                {
                    applied.Remove(slot);
                    RemoveItemProperties(creature, item);
                }
            }
        }

        // Second-set slots never get their properties applied, so only the other slots are counted
        // against applied.Count.
        int equipped = 0;
        foreach (int slot in creature.Equipment.Keys)
        {
            if (!InventorySlots.IsSecondSet(slot))
            {
                equipped++;
            }
        }
        // When every counted slot already has an applied entry, there is nothing to add. For
        // example, 3 equipped slots and 3 applied entries return here.
        if (equipped == applied.Count)
        {
            return;
        }

        // Iterates a copy of Equipment. Each live item in a counted slot that isn't tracked yet is
        // recorded before its properties are applied.
        foreach ((int slot, ItemObject item) in creature.Equipment.ToList())
        {
            if (!item.Destroyed && !applied.ContainsKey(slot) && !InventorySlots.IsSecondSet(slot))
            {
                applied[slot] = item;
                ApplyItemProperties(creature, item, slot, loading);
            }
        }
    }

    /// <summary>
    /// Sets _loadingItems for the whole application so ACStackingFeedback stays quiet during loads
    /// or while CarriedEquipment is set. The finally block restores the earlier value even when an
    /// effect throws.
    /// </summary>
    private void ApplyItemProperties(CreatureObject creature, ItemObject item, int slot, bool loading)
    {
        bool wasLoading = _loadingItems;
        _loadingItems = loading || CarriedEquipment;
        try
        {
            bool tsl = IsTsl;
            // When IsTsl is true, installed marker properties set flags on the item. DexBonusMax
            // instead adds CostValue, and RemoveItemProperties subtracts it again.
            foreach (ItemProperty property in item.Properties)
            {
                if (tsl && property.Property == ItemPropertyRows.DoorCutting && item.IsInstalled(property))
                {
                    item.DoorCutting = true;
                }
                if (tsl && property.Property == ItemPropertyRows.DoorSabering && item.IsInstalled(property))
                {
                    item.DoorSabering = true;
                }
                if (tsl && property.Property == ItemPropertyRows.SniperBonus && item.IsInstalled(property))
                {
                    item.SniperBonus = true;
                }
                if (tsl && property.Property == ItemPropertyRows.RapidShotBonus && item.IsInstalled(property))
                {
                    item.RapidShotBonus = true;
                }
                if (tsl && property.Property == ItemPropertyRows.DexBonusMax && item.IsInstalled(property))
                {
                    item.DexBonusMax += property.CostValue;
                }
                foreach (Effect effect in ItemPropertyEffects(item, property, slot, creature))
                {
                    if (Trace)
                    {
                        Log($"[trace] item property {property.Property}/{property.Subtype} of {item} (slot {slot}): apply {effect} to {creature}");
                    }
                    ApplyCore(creature, effect);
                }
            }
        }
        finally
        {
            _loadingItems = wasLoading;
        }
    }

    /// <summary>
    /// Undoes the DexBonusMax additions, then removes every effect whose creator is this item,
    /// Equipped-duration ones first. The list is built before any removal, so RemoveEffectCore can
    /// change creature.Effects safely during the loop.
    /// </summary>
    private void RemoveItemProperties(CreatureObject creature, ItemObject item)
    {
        if (IsTsl)
        {
            foreach (ItemProperty property in item.Properties)
            {
                if (property.Property == ItemPropertyRows.DexBonusMax && item.IsInstalled(property))
                {
                    item.DexBonusMax -= property.CostValue;
                }
            }
        }
        List<Effect> owned = creature.Effects
            .Where(e => e.Creator == item.Id)
            .OrderBy(e => e.DurationType == EffectDuration.Equipped ? 0 : 1)
            .ToList();
        foreach (Effect effect in owned)
        {
            RemoveEffectCore(creature, effect);
        }
    }

    /// <summary>
    /// Returns false for a destroyed item. The Upgrade tab is offered unless disableUpgrade is set.
    /// CreateAndBreakdown is left out only when creation is disabled and upgrading is still
    /// allowed. With both flags set, the screen therefore still offers CreateAndBreakdown.
    /// </summary>
    public bool ShowTslUpgradeScreen(ItemObject item, CreatureObject character, bool disableCreation, bool disableUpgrade,
        string table, GameObject caller = null)
    {
        if (item != null && item.Destroyed)
        {
            return false;
        }
        ItemStationTabs tabs = (disableUpgrade ? ItemStationTabs.None : ItemStationTabs.Upgrade)
            | (disableCreation && !disableUpgrade ? ItemStationTabs.None : ItemStationTabs.CreateAndBreakdown);
        ItemStationRequest request = new(ItemStationKind.Workbench, tabs, table, character ?? Player, item,
            ItemStationOrigin.Script, "", caller);
        // While TrySkipStationTerminal runs terminal scripts, the request is only recorded. It
        // reports success and opens nothing.
        List<ItemStationRequest> capture = _stationCapture;
        if (capture != null)
        {
            capture.Add(request);
            return true;
        }
        // Without a station subscriber but with an upgrade-screen subscriber, an upgrade-capable
        // request goes to the older upgrade screen.
        if (ItemStationRequested == null && UpgradeScreenRequested != null && request.Offers(ItemStationTabs.Upgrade))
        {
            return ShowUpgradeScreen(item);
        }
        return OpenItemStation(request, true);
    }

    public bool ShowChemicalUpgradeScreen(CreatureObject character, GameObject caller = null)
    {
        // A lab always offers CreateAndBreakdown and carries no item and no recipe table.
        ItemStationRequest request = new(ItemStationKind.Lab, ItemStationTabs.CreateAndBreakdown, "", character ?? Player,
            null, ItemStationOrigin.Script, "", caller);
        List<ItemStationRequest> capture = _stationCapture;
        if (capture != null)
        {
            capture.Add(request);
            return true;
        }
        return OpenItemStation(request, true);
    }

    /// <summary>
    /// Refuses when a station of the same kind is already open, when a view is required but nobody
    /// listens to ItemStationRequested, or when no tabs are offered.
    /// </summary>
    public bool OpenItemStation(ItemStationRequest request, bool requireView = true)
    {
        bool lab = request.Kind == ItemStationKind.Lab;
        if ((lab ? OpenLab : OpenWorkbench) != null || (requireView && ItemStationRequested == null)
            || request.Tabs == ItemStationTabs.None)
        {
            return false;
        }
        if (request.Offers(ItemStationTabs.Create))
        {
            // The final flag is true for labs, for requests without an Upgrade tab, and for
            // terminal-origin requests.
            request.Creation = new ItemCreationSession(this, request.Kind, request.RecipeTable, request.Character,
                lab || !request.Offers(ItemStationTabs.Upgrade) || request.Origin == ItemStationOrigin.Terminal);
        }
        if (lab)
        {
            OpenLab = request;
        }
        else
        {
            OpenWorkbench = request;
        }
        if (Trace)
        {
            Log($"[trace] item station: {request}");
        }
        // The request is stored before listeners are told, so a listener that closes it at once
        // leaves no stale open station.
        ItemStationRequested?.Invoke(request);
        return true;
    }

    /// <summary>
    /// Closes any creation session and clears the open slot only when it holds this exact instance.
    /// Passing another request leaves the open station alone.
    /// </summary>
    public void CloseItemStation(ItemStationRequest request)
    {
        request.Creation?.Close();
        if (ReferenceEquals(OpenLab, request))
        {
            OpenLab = null;
        }
        if (ReferenceEquals(OpenWorkbench, request))
        {
            OpenWorkbench = null;
        }
    }

    /// <summary>
    /// Returns false so the dialog runs normally when skipping is off, the terminal isn't
    /// recognized, no starting entry passes, or no passing reply is an action. In every other case,
    /// it returns true and the dialog is not shown.
    /// </summary>
    internal bool TrySkipStationTerminal(GameObject owner, DialogFile dialog, string resRef, CreatureObject pc)
    {
        if (!SkipStationTerminals || ItemStationTerminals.Identify(owner, resRef, dialog) is not { } kind)
        {
            return false;
        }

        DialogNode entry = FirstPassingEntry(owner, dialog, dialog.Starting);
        if (entry == null)
        {
            return false;
        }

        List<DialogNode> actions = new();
        foreach (DialogLink link in entry.Links)
        {
            // Links whose index is past the end of Replies are ignored instead of throwing.
            if (link.Index < dialog.Replies.Count && LinkPasses(owner, link))
            {
                DialogNode reply = dialog.Replies[link.Index];
                if (ItemStationTerminals.IsAction(reply))
                {
                    actions.Add(reply);
                }
            }
        }
        if (actions.Count == 0)
        {
            return false;
        }

        Log($"[station] terminal '{resRef}' of {owner} skipped (Pelbenia's interface): {string.Join(", ", actions.Select(a => $"R{a.Index}"))}");
        // Stealth ends for both the terminal owner and the player unless the campaign keeps
        // stealth during dialog.
        if (Campaign.KeepStealthInDialog == 0)
        {
            if (owner is CreatureObject creature)
            {
                EndStealth(creature, true);
            }
            EndStealth(pc, true);
        }

        List<ItemStationRequest> captured = new();
        // While _stationCapture is set, ShowTslUpgradeScreen and ShowChemicalUpgradeScreen only
        // record their requests. The finally block clears it even if a script throws.
        _stationCapture = captured;
        try
        {
            foreach (DialogNode node in actions)
            {
                // Both script slots of each action reply are run, in the reply's own order.
                foreach (DialogScript script in new[] { node.Script, node.Script2 })
                {
                    if (script.IsSet)
                    {
                        RunScript(script.ResRef, owner.Id, new EventContext
                        {
                            ScriptParameters = script.Parameters,
                            ScriptStringParameter = script.StringParameter,
                        });
                    }
                }
            }
        }
        finally
        {
            _stationCapture = null;
        }

        SetDialogState(false);
        // Only requests of the kind the terminal was identified as count. If there are none, the
        // method still returns true, so the terminal's dialog stays skipped.
        List<ItemStationRequest> requests = captured.Where(r => r.Kind == kind).ToList();
        if (requests.Count == 0)
        {
            Log($"[station] terminal '{resRef}': its scripts asked for no {kind} screen");
            return true;
        }

        // Tabs from every request are combined. The recipe table and character come from the first
        // request offering Create, or from the first request when none does.
        ItemStationTabs tabs = requests.Aggregate(ItemStationTabs.None, (t, r) => t | r.Tabs);
        ItemStationRequest first = requests.FirstOrDefault(r => r.Offers(ItemStationTabs.Create)) ?? requests[0];
        OpenItemStation(new ItemStationRequest(kind, tabs, first.RecipeTable, first.Character, null,
            ItemStationOrigin.Terminal, resRef.ToLowerInvariant(), owner), true);
        return true;
    }

    /// <summary>
    /// Returns the first entry, in link order, whose index is in range and whose conditions pass,
    /// or null when none qualifies.
    /// </summary>
    private DialogNode FirstPassingEntry(GameObject owner, DialogFile dialog, IEnumerable<DialogLink> links)
    {
        foreach (DialogLink link in links)
        {
            if (link.Index < dialog.Entries.Count && LinkPasses(owner, link))
            {
                return dialog.Entries[link.Index];
            }
        }
        return null;
    }

    private bool LinkPasses(GameObject owner, DialogLink link)
    {
        return link.Passes((condition, not) => ConditionPasses(owner, condition, not));
    }

    private bool ConditionPasses(GameObject owner, DialogScript condition, bool not)
    {
        // An unset condition passes, and the not flag isn't applied to it.
        if (!condition.IsSet)
        {
            return true;
        }
        ScriptValue? result = RunScript(condition.ResRef, owner.Id, new EventContext
        {
            ScriptParameters = condition.Parameters,
            ScriptStringParameter = condition.StringParameter,
        });
        // Only a non-zero Int result counts as true, so a null or non-Int result fails before the
        // not flag inverts it.
        bool passed = result is { Type: NwType.Int } value && value.Int != 0;
        return not ? !passed : passed;
    }

    public void UseTalentOnObject(CreatureObject user, Talent talent, GameObject target)
    {
        // Talents are used only on creature targets and only by users that can be commanded.
        if (target is not CreatureObject || !user.Commandable)
        {
            return;
        }
        switch (talent.Type)
        {
            case 0:
                UseSpellTalent(user, talent, target, target.Position, false);
                return;
            case 1:
                // A positive feat id first goes to ModTargetFeats.Dispatch. The plain attack,
                // carrying the feat id or -1, runs only when the id isn't positive or the dispatch
                // declines.
                if (talent.Id <= 0 || !ModTargetFeats.Dispatch(this, user, target, talent.Id, 1))
                {
                    int feat = talent.Id > 0 ? talent.Id : -1;
                    RequestAttack(user, target,
                        new ScheduledAttack(target, null, null, null, feat, null, null, null, false, null, false), false);
                }
                break;
            case 2:
                LogOnce("ActionUseTalentOnObject: skill talents (UseSkill) aren't implemented");
                break;
        }
    }

    public void UseTalentAtLocation(CreatureObject user, Talent talent, Vector3 point)
    {
        // Only type 0 talents can be used at a location, so any other type returns here without
        // doing anything.
        if (!user.Commandable || talent.Type != 0)
        {
            return;
        }
        UseSpellTalent(user, talent, null, point, true);
    }

    private void UseSpellTalent(CreatureObject user, Talent talent, GameObject target, Vector3 point, bool clearFirst)
    {
        // The item and property index named in the talent are used when both are valid. Otherwise
        // ItemSpells searches the user's items for the spell.
        ItemObject talentItem = Get<ItemObject>(talent.Item);
        (ItemObject Item, int Property)? source = talentItem != null && talent.PropertyIndex >= 0
            ? (talentItem, talent.PropertyIndex)
            : ItemSpells.FindItemWithSpell(this, user, talent.Id);
        if (source is not { } found)
        {
            // With no item source, a normal cast is queued. A ClassSlot of 255 becomes 0, and the
            // final argument records whether there is a target object.
            AddCastSpellActions(user, new SpellCast(talent.Id, talent.ClassSlot == 255 ? 0 : talent.ClassSlot, target, point,
                false, 0, false, 0, 0, false, -1, talent.CasterLevel, target != null));
            return;
        }
        // Pending actions are cleared first only when the talent is used at a location.
        if (clearFirst)
        {
            ClearAllActions(user);
        }
        UseItem(user, found.Item, found.Property, target, point);
    }
}
