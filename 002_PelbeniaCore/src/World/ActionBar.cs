using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The engine-controlled action bar: quick-use boxes with reassignable contents.</summary>
public static class ActionBar
{
    /// <summary>The ordinary quick-use boxes, numbered from 0.</summary>
    public const int Boxes = 4;

    /// <summary>The form box.</summary>
    public const int FormBox = 4;

    /// <summary>The AI behaviour box.</summary>
    public const int BehaviourBox = 5;

    /// <summary>All boxes, the form and behaviour boxes included.</summary>
    public const int AllBoxes = 6;

    /// <summary>The tlk entry of the self target.</summary>
    public const int SelfStrRef = 38005;

    /// <summary>The tlk entry of the ground target.</summary>
    public const int GroundStrRef = 38008;

    /// <summary>The refusal reason for an item that nobody needs at full health.</summary>
    public const int FullHealthReason = 5;

    /// <summary>The strref of the "action added" note in the first game.</summary>
    public const int ActionAddedK1StrRef = 48423;

    /// <summary>The disengage sound.</summary>
    public const int DisengageSound = 0;

    /// <summary>The error sound.</summary>
    public const int ErrorSound = 2;

    /// <summary>The item-use sound.</summary>
    public const int UseSound = 6;

    /// <summary>The scroll sound.</summary>
    public const int ScrollSound = 7;

    /// <summary>The vertical-menu tutorial.</summary>
    public const int VerticalMenuTutorial = 5;

    /// <summary>How long a one-line message stays, in seconds.</summary>
    public const float MessageSeconds = 5f;

    /// <summary>Whether a quick-use box appears — form and behaviour boxes depend on the world.</summary>
    public static bool BoxShown(GameWorld world, int box) => box switch
    {
        >= 0 and < Boxes => true,
        FormBox => Forms.Available(world),
        BehaviourBox => AiBehaviours.Shown(world),
        _ => false,
    };

    /// <summary>How many boxes are on screen.</summary>
    public static int BoxCount(GameWorld world)
    {
        // Form and behaviour boxes depend on the world and ordinary boxes always show, so the
        // count runs from 4 to 6.
        int count = 0;
        for (int box = 0; box < AllBoxes; box++)
        {
            if (BoxShown(world, box))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>The "add newly learned actions" strref for a game.</summary>
    public static int ActionAddedStrRef(GameKind game)
        => AutoPauseOptions.ForGame(game, ActionAddedK1StrRef);

    /// <summary>The opacity the messages draw at: 0.4 times the seconds left, clamped to the unit range.</summary>
    public static float MessageAlpha(float secondsLeft) => Math.Clamp(0.4f * secondsLeft, 0f, 1f);

    /// <summary>The tlk string behind a remembered reason.</summary>
    public static int ReasonStrRef(int reason) => reason switch
    {
        1 => 38613,
        2 => 38614,
        3 => 38615,
        4 => 42422,
        5 => 42498,
        6 => 47936,
        _ => 0,
    };

    /// <summary>Whether a reason restarts the last message.</summary>
    public static bool RestartsLastMessage(int reason) => reason == 7;

    /// <summary>
    /// The reason a press is still refused, re-checked when the action fires; 0 when it goes ahead.
    /// </summary>
    public static int RefusedAtUse(GameWorld world, CreatureObject leader, ActionBarEntry entry,
        bool pad = false)
    {
        // Only usable entries marked for re-checking that hold an item are checked again here.
        // Without the pad, an entry that the medical item pick applies to is not re-checked.
        if (entry is { Usable: true, CheckedAtUse: true }
            && entry.Item is { } item
            && (pad || !MedicalItemPick.Applies(world, entry))
            && !InventoryRules.CanUseItem(world, leader, item, true))
        {
            // Any non-zero value is a refusal strref, because 0 is reserved for "goes ahead".
            return ItemLimitations.UseRefusalStrRef(world, leader, item);
        }
        return 0;
    }

    /// <summary>Whether a press would take: the entry is usable and not refused at use.</summary>
    public static bool GoesAhead(GameWorld world, CreatureObject leader, ActionBarEntry entry,
        bool pad = false)
        => entry.Usable && RefusedAtUse(world, leader, entry, pad) == 0;

    /// <summary>The equipment slots whose items sit on a quick-use box.</summary>
    public static readonly int[] EquippedSlots = [InventorySlots.LeftArm, InventorySlots.RightArm, InventorySlots.Belt];

    /// <summary>The usability flags of each ordinary box.</summary>
    private static readonly int[] BoxFlags = [0, 1, 4, 2];

    /// <summary>
    /// Items, powers and forms for one quick-use box, with any mod action rows appended to the
    /// ordinary boxes.
    /// </summary>
    /// <param name="world">The world.</param>
    /// <param name="leader">The player character.</param>
    /// <param name="box">
    /// <see cref="BehaviourBox"/> lists the AI behaviours, <see cref="FormBox"/> the forms, box 0 the
    /// powers and the other ordinary boxes the items.
    /// </param>
    /// <param name="pelbeniaInterface">Whether the Pelbenia interface is present.</param>
    public static List<ActionBarEntry> Items(GameWorld world, CreatureObject leader, int box,
        bool pelbeniaInterface = false)
    {
        // Engine entries always come first. Mod rows go after them, and only on the ordinary boxes
        // 0 to 3 when the patcher has action entries.
        List<ActionBarEntry> entries = EngineItems(world, leader, box, pelbeniaInterface);
        if (box is >= 0 and < Boxes
            && world.Data.Resources.Patcher is { ActionEntries.Count: > 0 } patcher)
        {
            ModActionEntries.Append(world, leader, box, patcher.ActionEntries, entries);
        }
        return entries;
    }

    /// <summary>What the engine holds in a box — its items and forms, before any mod row is appended.</summary>
    private static List<ActionBarEntry> EngineItems(GameWorld world, CreatureObject leader, int box,
        bool pelbeniaInterface)
    {
        if (box == BehaviourBox)
        {
            // When behaviours are hidden, the box gets an empty list instead of stale entries.
            return AiBehaviours.Shown(world) ? AiBehaviours.Entries(world, leader) : [];
        }
        List<ActionBarEntry> entries = [];
        if (box == FormBox)
        {
            TwoDATable spells = world.Data.Get2DA("spells");
            foreach (int spell in Forms.KnownForms(world, leader))
            {
                // A non-negative strref in the name column goes through the tlk. Otherwise the
                // label column is used, and an empty name when that is missing too.
                string name = spells.GetInt(spell, "name") is { } strRef and >= 0
                    ? GameText.Display(world.Data.Install.Game, world.Data.Tlk.GetString((uint)strRef))
                    : spells.GetString(spell, "label") ?? "";
                // Icons are lowercased so they compare case-insensitively as resrefs.
                string icon = (spells.GetString(spell, "iconresref") ?? "").ToLowerInvariant();
                entries.Add(new ActionBarEntry(null, name, true, 0) { Spell = spell, Icon = icon, IsForm = true });
            }
            return entries;
        }
        if (box == 0)
        {
            // The level-granted feat-tier power comes ahead of the list.
            ForcePowerEntry? hudPower = TslHudPowers.FeatTierPower(world, leader);
            // When a feat-tier power exists, it takes index 0 and the regular power list follows
            // it.
            if (hudPower is not null)
            {
                entries.Add(new ActionBarEntry(null, hudPower.Label, hudPower.Usable, hudPower.Reason)
                {
                    Spell = hudPower.Spell, Icon = hudPower.Icon,
                });
            }
            foreach (ForcePowerEntry power in ForcePowerLists.ActionBarPowers(world, leader))
            {
                entries.Add(new ActionBarEntry(null, power.Label, power.Usable, power.Reason)
                {
                    Spell = power.Spell, Icon = power.Icon,
                });
            }
            return entries;
        }
        // The form and behaviour boxes have already returned, so this only rejects out-of-range
        // boxes before BoxFlags is indexed.
        if (box is < 0 or >= Boxes)
        {
            return entries;
        }
        // Box 1 uses flag 1, box 2 flag 4 and box 3 flag 2.
        int typeFlag = BoxFlags[box];
        string self = world.Data.Tlk.GetString(SelfStrRef);
        // In restrict mode, equipped items are left off and only repository items are listed.
        if (!world.InRestrictMode)
        {
            // Equipped items are listed ahead of inventory items, in the order of EquippedSlots.
            // Destroyed equipped items are skipped.
            foreach (int slot in EquippedSlots)
            {
                if (leader.Equipment.GetValueOrDefault(slot) is { } item
                    && !item.Destroyed
                    && InventoryRules.IsItemUsable(world, leader, item, typeFlag))
                {
                    entries.Add(Entry(world, leader, item, self, typeFlag, true, pelbeniaInterface));
                }
            }
        }
        foreach (ItemObject item in InventoryRules.RepositoryItems(world, leader))
        {
            if (InventoryRules.IsItemUsable(world, leader, item, typeFlag))
            {
                entries.Add(Entry(world, leader, item, self, typeFlag, false, pelbeniaInterface));
            }
        }
        return entries;
    }

    /// <summary>Capitalises the first letter.</summary>
    private static string Capitalised(string text) =>
        text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;

    /// <summary>
    /// Builds one item entry. In TSL without the Pelbenia interface it hands over to TslEntry, which
    /// has its own labelling and usability rules.
    /// </summary>
    private static ActionBarEntry Entry(GameWorld world, CreatureObject leader, ItemObject item,
        string self, int flags, bool equipped, bool pelbeniaInterface)
    {
        int type = item.BaseInt(world.Data, "itemtype") ?? 0;
        if (world.IsTsl && !pelbeniaInterface)
        {
            return TslEntry(world, item, type, self, flags, equipped);
        }
        // The target is parenthesised after the name — "Ground" for item type 28, else the self target.
        string target = type == 28
            ? Capitalised(world.Data.Tlk.GetString(GroundStrRef))
            : self;
        string itemName = item.Name.Length > 0 ? item.Name : item.Tag;
        if (world.IsTsl)
        {
            itemName = world.SubstituteTokens(itemName);
        }
        // An item that picks its party member drops the target suffix when there is more than one member.
        bool picksMember = MedicalItemPick.PicksMember(world, item, type, flags);
        // With one party member or none, the suffix stays even for items that pick a member.
        string label = picksMember && world.PartyMembers.Count > 1
            ? itemName
            : itemName + " (" + target + ")";
        switch (type)
        {
            case 26 or 45:
                // Types 26 and 45 with a member to pick are usable if any member can use them.
                // Otherwise they are usable when the leader is below full health or poisoned, so
                // poison overrides full health.
                bool usable = (picksMember && world.PartyMembers.Count > 1)
                    ? MedicalItemPick.AnyMemberCanUse(world, item)
                    : (!FullHealth(leader) || leader.Poisoned);
                return new ActionBarEntry(item, label, usable, usable ? 0 : FullHealthReason)
                {
                    PicksMember = picksMember,
                };
            case 47:
                IReadOnlyList<CreatureObject> party = world.PartyMembers;
                // Besides the leader, only party positions 1 and 2 are checked. A fourth member
                // does not make the item usable.
                bool healingItemUsable = Hurt(leader) || (party.Count > 1 && Hurt(party[1]))
                    || party.Count > 2 && Hurt(party[2]);
                return new ActionBarEntry(item, label, healingItemUsable,
                    healingItemUsable ? 0 : FullHealthReason);
            default:
                // An equipped item is usable unless its property 10 is marked unusable.
                bool entryUsable = !equipped
                    || (world.IsTsl && type == 48)
                    || item.Properties.Find(p => p.Property == ItemPropertyRows.CastSpell) is not { Useable: false };
                return new ActionBarEntry(item, label, entryUsable, 0) { PicksMember = picksMember };
        }
    }

    /// <summary>
    /// The TSL entry: the target is shown for equipped and ground items only, and item type 48 is
    /// always usable.
    /// </summary>
    private static ActionBarEntry TslEntry(GameWorld world, ItemObject item, int type,
        string self, int flags, bool equipped)
    {
        GameWorld tsl = world;
        // TSL always substitutes tokens in the name, falling back to the tag when the name is
        // empty.
        string name = tsl.SubstituteTokens(item.Name.Length > 0 ? item.Name : item.Tag);
        bool ground = type == 28;
        // Ground items get the capitalised ground target and equipped items the self target. Other
        // items show the bare name and set SpaceAfterLabel instead.
        string label = !ground
            ? equipped ? name + " (" + self + ")" : name
            : name + " (" + Capitalised(world.Data.Tlk.GetString(GroundStrRef)) + ")";
        bool usable = !equipped || type == 48
            || item.Properties.Find(p => p.Property == ItemPropertyRows.CastSpell) is not { Useable: false };
        // Only box 1 entries (flag 1) are marked for the re-check that RefusedAtUse performs when
        // the action fires.
        return new ActionBarEntry(item, label, usable, 0)
        {
            SpaceAfterLabel = !equipped && !ground,
            CheckedAtUse = flags == 1,
            PicksMember = MedicalItemPick.PicksMember(world, item, type, flags),
        };
    }

    /// <summary>Whether a creature is below its maximum hit points.</summary>
    internal static bool Hurt(CreatureObject creature) => creature.HitPointsWithTemporary < creature.MaxHitPoints;

    /// <summary>
    /// This is the exact complement of Hurt, including temporary hit points.
    /// </summary>
    private static bool FullHealth(CreatureObject creature) => creature.HitPointsWithTemporary >= creature.MaxHitPoints;

    /// <summary>
    /// Everything the box lists depend on — rebuilt when any of it changes, so the caller can compare
    /// signatures instead of lists (the buttons rebuild in place).
    /// </summary>
    public static int Signature(GameWorld world, CreatureObject leader)
    {
        // HashCode is seeded per process, so signatures only compare within one run. Every input
        // that can change any box's list must be added here, or the buttons will not rebuild.
        HashCode hash = new();
        hash.Add(leader.Id);
        hash.Add(world.RestrictMode);
        hash.Add(MedicalItemPick.Enabled(world));
        hash.Add(Hurt(leader));
        hash.Add(FullHealth(leader));
        hash.Add(leader.Poisoned);
        hash.Add(leader.IsDead);
        // The length check keeps a creature with fewer than two skills from throwing.
        hash.Add(leader.Skills.Length > 1 && leader.Skills[1] > 0);
        foreach (int slot in EquippedSlots)
        {
            if (leader.Equipment.GetValueOrDefault(slot) is { } item)
            {
                hash.Add(item.Id);
                hash.Add(item.Destroyed);
                hash.Add(item.Plot);
                foreach (ItemProperty property in item.Properties)
                {
                    hash.Add(property.Useable);
                }
            }
            else
            {
                // An empty slot still adds a value, so the items of later slots keep their place
                // in the hash sequence.
                hash.Add(0);
            }
        }
        // The party's health and inventories.
        IReadOnlyList<CreatureObject> party = world.PartyMembers;
        // Members are hashed in party order, so reordering the party also changes the signature.
        for (int i = 0; i < party.Count; i++)
        {
            hash.Add(party[i].Id);
            hash.Add(Hurt(party[i]));
            hash.Add(party[i].Poisoned);
            hash.Add(ItemSpells.InventorySignature(world, party[i]));
        }
        // The known powers and the last class.
        hash.Add(ForcePowerLists.Signature(world, leader, leader));
        // -1 stands for a creature with no classes.
        hash.Add(leader.Classes.Count > 0 ? leader.Classes[^1].Class : -1);
        // Mod rows feed the hash under the same condition that appends them in Items.
        if (world.Data.Resources.Patcher is { ActionEntries.Count: > 0 } patcher)
        {
            ModActionEntries.AddToSignature(world, ref hash);
        }
        return hash.ToHashCode();
    }

    /// <summary>The index of the remembered entry, else the first, or -1 for an empty list.</summary>
    public static int Shown<T>(IReadOnlyList<T> entries, Func<T, bool> remembered)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            // The first remembered entry wins when several match.
            if (remembered(entries[i]))
            {
                return i;
            }
        }
        return entries.Count > 0 ? 0 : -1;
    }

    /// <summary>Steps a visible list cyclically.</summary>
    public static int Step(int count, int rememberedIndex, int direction)
    {
        if (count < 2)
        {
            // With fewer than two entries there is nothing to step to.
            return -1;
        }
        if (rememberedIndex < 0)
        {
            // With nothing remembered, Shown displays index 0, so a forward step goes to 1 and a
            // backward step to the last entry.
            return direction > 0 ? 1 : count - 1;
        }
        // Only the sign of direction counts. The double modulo keeps the result non-negative:
        // count 4, index 0, step back gives ((-1 % 4) + 4) % 4 = 3.
        return ((rememberedIndex + Math.Sign(direction)) % count + count) % count;
    }
}
