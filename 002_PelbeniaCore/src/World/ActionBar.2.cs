using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Common;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>The action bar. Its icon labels, how each box is filled, and its messages.</summary>
public static class ActionBar
{
    /// <summary>How many boxes come before the form box: the force power box and the item boxes.</summary>
    public const int Boxes = 4;

    /// <summary>The form box's index.</summary>
    public const int FormBox = 4;

    /// <summary>The AI-behaviour box's index.</summary>
    public const int BehaviourBox = 5;

    /// <summary>How many boxes the bar has, the form box and the AI-behaviour box included.</summary>
    public const int AllBoxes = 6;

    /// <summary><c>action_self</c> - the "Self" an item's label reads with.</summary>
    public const int SelfStrRef = 38005;

    /// <summary><c>action_ground</c> - the "Ground" a grenade's label reads with.</summary>
    public const int GroundStrRef = 38008;

    /// <summary>The refusal for "is in full health".</summary>
    public const int FullHealthReason = 5;

    /// <summary>
    /// The green message that says the leader took an action. Its text is game-dependent, so
    /// <see cref="ActionAddedStrRef"/> picks the reference; this is K1's.
    /// </summary>
    public const int ActionAddedK1StrRef = 48423;

    /// <summary>
    /// The sound index a turn plays when the box disengages, beside the other sound indices below.
    /// </summary>
    public const int DisengageSound = 0;

    /// <summary>The <c>a_invalid_act</c> the box plays on a turn against an unusable piece.</summary>
    public const int ErrorSound = 2;

    /// <summary>The <c>i_useitem</c> it plays on an item its selection uses.</summary>
    public const int UseSound = 6;

    /// <summary>The <c>gui_act_slct</c> every turn it makes plays, usable piece or not.</summary>
    public const int ScrollSound = 7;

    /// <summary><c>action.gui</c>'s tutorial window.</summary>
    public const int VerticalMenuTutorial = 5;

    /// <summary>The lifetime of the green messages, in seconds.</summary>
    public const float MessageSeconds = 5f;

    /// <summary>Whether <paramref name="box"/> is shown here.</summary>
    public static bool BoxShown(GameWorld world, int box) => box switch
    {
        < 0 => false,
        < Boxes => true,
        FormBox => Forms.Available(world),
        BehaviourBox => AiBehaviours.Shown(world),
        _ => false,
    };

    /// <summary>How many boxes are shown.</summary>
    public static int BoxCount(GameWorld world)
    {
        var count = 0;
        for (var box = 0; box < AllBoxes; box++)
            if (BoxShown(world, box)) count++;

        return count;
    }

    /// <summary>The green message a turn sets, in the right game's "<c>{0}</c> added to action list" wording.</summary>
    public static int ActionAddedStrRef(GameKind game) => AutoPauseOptions.ForGame(game, ActionAddedK1StrRef);

    /// <summary>How visible a green message is, with how many seconds it has left.</summary>
    public static float MessageAlpha(float secondsLeft) => Math.Clamp(0.4f * secondsLeft, 0f, 1f);

    /// <summary>
    /// The "unusable because" message a turn onto a piece that can't be used says, or zero for a
    /// usable one.
    /// </summary>
    public static int ReasonStrRef(int reason) => reason switch
    {
        1 => 38613,
        2 => 38614,
        3 => 38615,
        4 => 42422,
        FullHealthReason => 42498,
        6 => 47936,
        _ => 0,
    };

    /// <summary>Whether a reason restarts the last message rather than keeping it.</summary>
    public static bool RestartsLastMessage(int reason) => reason == 7;

    /// <summary>
    /// The refusal for using an entry that is checked at use, or zero when it can be used or
    /// isn't checked at use.
    /// </summary>
    public static int RefusedAtUse(GameWorld world, CreatureObject leader, ActionBarEntry entry)
    {
        // Only a usable entry that is checked at use is tested, so a null entry, an unusable one,
        // or one not checked at use yields zero.
        var item = entry != null && entry.CheckedAtUse && entry.Usable ? entry.Item : null;
        return item != null && !InventoryRules.CanUseItem(world, leader, item, true) ? ItemLimitations.UseRefusalStrRef(world, leader, item) : 0;
    }

    /// <summary>Whether an entry can be used now.</summary>
    public static bool GoesAhead(GameWorld world, CreatureObject leader, ActionBarEntry entry) => entry.Usable && RefusedAtUse(world, leader, entry) == 0;

    /// <summary>
    /// A box's entries: the force powers on box 0, the items on the other boxes before
    /// <see cref="FormBox"/>, the known forms on <see cref="FormBox"/>, or the AI behaviours.
    /// Unusable entries stay, with their <see cref="ActionBarEntry.Reason"/>. A mod's action
    /// entries are appended on the boxes before <see cref="FormBox"/>.
    /// </summary>
    public static List<ActionBarEntry> Items(GameWorld world, CreatureObject leader, int box)
    {
        var entries = EngineItems(world, leader, box);
        // Mod entries go after the engine's, so the engine entries keep their indices; the form
        // and behaviour boxes never take mod entries.
        if (box is >= 0 and < Boxes && world.Data.Resources.Patcher is var patcher
            && patcher?.ActionEntries is { Count: > 0 } mod)
            ModActionEntries.Append(world, leader, box, mod, entries);

        return entries;
    }

    private static List<ActionBarEntry> EngineItems(GameWorld world, CreatureObject leader, int box)
    {
        if (box == BehaviourBox)
            return AiBehaviours.Shown(world) ? AiBehaviours.Entries(world, leader) : [];

        var entries = new List<ActionBarEntry>();
        if (box == FormBox)
        {
            // Forms carry no charges or uses.
            var spells = world.Data.Get2DA("spells");
            foreach (var spell in Forms.KnownForms(world, leader))
            {
                var nameRef = spells.GetInt(spell, "name");
                // A negative or absent name reference falls back to the 2DA label, and then to an
                // empty string when that is missing too.
                var name = nameRef is >= 0 ? GameText.Display(world.Data.Install.Game, world.Data.Tlk.GetString((uint)nameRef.Value)) : spells.GetString(spell, "label") ?? "";
                var icon = (spells.GetString(spell, "iconresref") ?? "").ToLowerInvariant();
                entries.Add(new ActionBarEntry(null, name, true, 0) { Spell = spell, Icon = icon, IsForm = true });
            }

            return entries;
        }

        // The feat's tier power is added before the early return below, so it always leads box 0's
        // list.
        if (box == 0 && TslHudPowers.FeatTierPower(world, leader) is { } feat)
        {
            // The feat's tier power comes ahead of the leader's own list.
            entries.Add(new ActionBarEntry(null, feat.Label, feat.Usable, feat.Reason) { Spell = feat.Spell, Icon = feat.Icon });
        }

        if (box == 0)
        {
            foreach (var power in ForcePowerLists.ActionBarPowers(world, leader))
                entries.Add(new ActionBarEntry(null, power.Label, power.Usable, power.Reason) { Spell = power.Spell, Icon = power.Icon });

            return entries;
        }

        // A box past the item boxes, or a negative one, has no flags in BoxFlags, so it returns
        // empty instead of indexing out of range.
        if (box < 0 || box >= Boxes) return entries;
        // BoxFlags holds one value per box below Boxes; box 0 never reaches here, so its leading
        // zero is not read here.
        var flags = BoxFlags[box];
        var self = world.Data.Tlk.GetString(SelfStrRef);

        // The equipped slots first, outside restrict mode; then the repository's items.
        if (!world.InRestrictMode)
            foreach (var slot in EquippedSlots)
                if (leader.Equipment.GetValueOrDefault(slot) is { Destroyed: false } item
                    && InventoryRules.IsItemUsable(world, leader, item, flags))
                    entries.Add(Entry(world, leader, item, self, flags, true));

        foreach (var item in InventoryRules.RepositoryItems(world, leader))
            if (InventoryRules.IsItemUsable(world, leader, item, flags))
                entries.Add(Entry(world, leader, item, self, flags, false));

        return entries;
    }

    /// <summary>The text with its first letter upper-cased.</summary>
    private static string Capitalised(string text) => text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;

    private static ActionBarEntry Entry(GameWorld world, CreatureObject leader, ItemObject item, string self, int flags, bool equipped)
    {
        var type = item.BaseInt(world.Data, "itemtype") ?? 0;
        if (world.IsTsl) return TslEntry(world, item, type, self, flags, equipped);

        // Type 28 reads with the capitalised "Ground" instead of "Self", the same rule TslEntry
        // keeps for grenades.
        var location = type == 28 ? Capitalised(world.Data.Tlk.GetString(GroundStrRef)) : self;
        var label = $"{(item.Name.Length > 0 ? item.Name : item.Tag)} ({location})";

        switch (type)
        {
            case 26 or 45:
            {
                // Usable below full health, or while poisoned.
                var usable = !FullHealth(leader) || leader.Poisoned;
                return new ActionBarEntry(item, label, usable, usable ? 0 : FullHealthReason);
            }
            case 47:
            {
                // Usable while the leader or one of the next two party members is hurt.
                var party = world.PartyMembers;
                // The Count checks keep the indexing inside the list: with a party of two, only
                // the leader and party[1] are read.
                var usable = Hurt(leader) || (party.Count > 1 && Hurt(party[1])) || (party.Count > 2 && Hurt(party[2]));
                return new ActionBarEntry(item, label, usable, usable ? 0 : FullHealthReason);
            }
            default:
                // A repository item is always usable; an equipped one is refused only when it has
                // a property 10 marked unusable, so an item without that property counts as
                // usable.
                return new ActionBarEntry(item, label, !equipped || item.Properties.Find(p => p.Property == 10)?.Useable != false, 0);
        }
    }

    /// <summary>
    /// A TSL box's entry for one item: a grenade reads with "Ground", an equipped item with
    /// "Self", a repository item with its bare name.
    /// </summary>
    private static ActionBarEntry TslEntry(GameWorld world, ItemObject item, int type, string self, int flags, bool equipped)
    {
        var name = world.SubstituteTokens(item.Name.Length > 0 ? item.Name : item.Tag);
        var grenade = type == 28;
        var label = grenade ? $"{name} ({Capitalised(world.Data.Tlk.GetString(GroundStrRef))})" : equipped ? $"{name} ({self})" : name;
        // In TSL, type 48 stays usable when equipped, whatever its property 10 says.
        return new ActionBarEntry(item, label, !equipped || type == 48 || item.Properties.Find(p => p.Property == 10)?.Useable != false, 0)
        {
            SpaceAfterLabel = !equipped && !grenade,
            CheckedAtUse = flags == 1,
        };
    }

    /// <summary>
    /// Hurt and FullHealth are exact complements; both are hashed in Signature, and both compare
    /// the hit points with the temporary ones added in.
    /// </summary>
    internal static bool Hurt(CreatureObject creature) => creature.HitPointsWithTemporary < creature.MaxHitPoints;

    private static bool FullHealth(CreatureObject creature) => creature.HitPointsWithTemporary >= creature.MaxHitPoints;

    /// <summary>
    /// A fingerprint of everything <see cref="Items"/>'s entries read off the current state:
    /// the leader, the restrict mode, the leader's equipment and health, and the party
    /// members' health and inventories. A match against the last build's is what the bar
    /// saves on not rebuilding it every few frames.
    /// </summary>
    public static int Signature(GameWorld world, CreatureObject leader)
    {
        var hash = new HashCode();
        hash.Add(leader.Id);
        hash.Add(world.RestrictMode);
        hash.Add(Hurt(leader));
        hash.Add(FullHealth(leader));
        hash.Add(leader.Poisoned);
        hash.Add(leader.IsDead);
        // Only whether skill 1 is above zero goes into the hash, so changes between two positive
        // ranks do not trigger a rebuild.
        hash.Add(leader.Skills.Length > 1 && leader.Skills[1] > 0);

        // Each equipped slot's item: its identity, its destroyed and plot flags, and each
        // property's usable bit.
        foreach (var slot in EquippedSlots)
        {
            // An empty slot still adds a zero, so an item moving between slots changes the hash.
            if (leader.Equipment.GetValueOrDefault(slot) is not { } item) { hash.Add(0); continue; }
            hash.Add(item.Id);
            hash.Add(item.Destroyed);
            hash.Add(item.Plot);
            foreach (var property in item.Properties) hash.Add(property.Useable);
        }

        var party = world.PartyMembers;
        for (var i = 0; i < party.Count; i++)
        {
            hash.Add(party[i].Id);
            hash.Add(Hurt(party[i]));
            hash.Add(ItemSpells.InventorySignature(world, party[i]));
        }

        // The last class is hashed because the force power list and the Jedi check read it.
        hash.Add(ForcePowerLists.Signature(world, leader, leader));
        hash.Add(leader.Classes.Count > 0 ? leader.Classes[^1].ClassId : -1);

        // A mod's action entries, whenever it has any.
        if (world.Data.Resources.Patcher is var patcher
            && patcher?.ActionEntries is { Count: > 0 } mod)
            ModActionEntries.AddToSignature(world, ref hash);

        return hash.ToHashCode();
    }

    /// <summary>
    /// The entry a box shows on - the first one <paramref name="remembered"/> matches, else
    /// the first, or -1 when there are none.
    /// </summary>
    public static int Shown<T>(IReadOnlyList<T> entries, Func<T, bool> remembered)
    {
        for (var i = 0; i < entries.Count; i++)
            if (remembered(entries[i])) return i;

        // When no entry matches, the box falls back to its first entry, or -1 for an empty list.
        return entries.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// The index a turn in <paramref name="direction"/> lands on from
    /// <paramref name="rememberedIndex"/>, wrapping both ways, or -1 when there's nothing
    /// else to land on.
    /// </summary>
    public static int Step(int count, int rememberedIndex, int direction)
    {
        // With one entry or none there is nowhere else to land, so the turn is refused rather than
        // landing back on the same entry.
        if (count < 2) return -1;
        // With nothing remembered the box shows entry 0, so a forward turn lands on 1 and a
        // backward one wraps to the last entry.
        if (rememberedIndex < 0)
            return direction > 0 ? 1 : count - 1;

        // Adding count before the second modulo keeps a backward step from index 0 non-negative:
        // with count 5, (0 - 1) % 5 is -1, and (-1 + 5) % 5 lands on 4.
        return (((rememberedIndex + Math.Sign(direction)) % count) + count) % count;
    }

    private static readonly int[] BoxFlags = [0, 1, 4, 2];

    public static readonly int[] EquippedSlots = [7, 8, 10];
}
