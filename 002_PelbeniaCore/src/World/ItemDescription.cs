/*
 * Builds the text shown for an item: a stat block worked out from the baseitems row and the item's
 * installed properties, followed by the item's own description or a tlk fallback. StatBlock picks
 * the sections from the base item's itemtype and weapontype and adds the requirement sections when
 * IsTsl is set. It then calls the Writer's section methods in a fixed order, and each appends its
 * paragraphs to one shared StringBuilder. Property names, subtypes, costs and parameters are found
 * by following 2da rows from itempropdef through the cost and parameter tables to tlk strings.
 * Most sections read only installed, non-passive properties and skip any that another of the same
 * type and subtype outranks with a higher cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>
/// Formats an item's stat block: the required feats, damage, bonuses, charges and spells
/// the player reads on the inventory and store screens.
/// </summary>
public static class ItemDescription
{
    /// <summary>
    /// Talk-table string references for the headers and labels; the Writer turns each into text
    /// through S, which calls Tlk.
    /// </summary>
    private const int FeatsRequiredStrRef = 38536;
    private const int VersusStrRef = 1395;
    private const int RangeStrRef = 38565;
    private const int CriticalThreatStrRef = 38571;
    private const int BalancedStrRef = 42145;
    private const int OnHitStrRef = 38583;
    private const int ChanceStrRef = 38574;
    private const int SecondsStrRef = 47878;
    private const int AttackModifierStrRef = 38566;
    private const int DefenseBonusStrRef = 38593;
    private const int MaxDexterityStrRef = 42144;
    private const int SingleUseStrRef = 783;
    private const int UsesStrRef = 41899;
    private const int UnlimitedStrRef = 41900;
    private const int SavesStrRef = 41935;
    private const int SkillsStrRef = 41936;
    private const int VulnerabilityStrRef = 41898;
    private const int ForceResistStrRef = 41930;
    private const int RestrictedStrRef = 41934;
    private const int PhysicalStrRef = 38552;

    // The TSL-only rules of the stat block.
    private const int AttributesRequiredStrRef = 117597;
    /// <summary>
    /// The first of six consecutive strrefs: AttributesRequired adds a property subtype of 0 to 5
    /// to this value, so subtype 2 reads strref 117593.
    /// </summary>
    private const int MinimumStrengthStrRef = 117591;
    private const int GenderRequiredStrRef = 47995;
    private const int RaceRequiredStrRef = 48013;
    private const int UseableByStrRef = 48026;
    private const int CannotEquipStrRef = 130590;
    /// <summary>
    /// The single line the CannotEquip block shows.
    /// </summary>
    private const int BaoDurStrRef = 102045;

    /// <summary>The TSL item type that gets no stat block.</summary>
    private const int TslNoBlockItemType = 49;
    /// <summary>
    /// The NPC index passed to GetInfluence in CannotEquip; a result of -1 suppresses that block.
    /// </summary>
    private const int BaoDurNpc = 1;
    /// <summary>
    /// Feat ids that RequiredFeats compares against, so that only the highest armor proficiency
    /// listed by the base item is kept.
    /// </summary>
    private const int ArmorProfHeavy = 4;
    private const int ArmorProfLight = 5;
    private const int ArmorProfMedium = 6;

    /// <summary>
    /// The strref of the save DC's name, by game.
    /// </summary>
    public static int DcStrRef(GameKind game)
        => game == GameKind.TSL ? 48756 : 49135;

    /// <summary>
    /// The stat block followed by the item's description, or the tlk's no-description string.
    /// </summary>
    public static string Text(GameData data, ItemObject item)
        => StatBlock(data, item) + (item.Description.Length > 0
            ? item.Description : data.Tlk.GetString(CommonStrRefs.NoDescription));

    /// <summary>
    /// An item's description as a display element (see <see cref="GameWorld.DisplayText"/>).
    /// </summary>
    public static string Shown(GameWorld world, ItemObject item)
        => world.DisplayText(Text(world.Data, item));

    /// <summary>
    /// An item's stat block, or <c>""</c> for the item types that get none.
    /// </summary>
    public static string StatBlock(GameData data, ItemObject item)
    {
        // The base item's row is read once here and handed to the Writer, which reads every other
        // baseitems column from it.
        var baseItems = data.Get2DA("baseitems");
        // A missing itemtype counts as 0, which takes the path that builds a block.
        int itemType = baseItems.GetInt(item.BaseItem, "itemtype") ?? 0;
        bool tsl = data.IsTsl;
        // These item types return an empty block, so Text shows only the description for them.
        if (itemType is 6 or 46 || (tsl && itemType == TslNoBlockItemType)) return "";

        // The calls below run in display order; each one appends only when it has something to
        // show, so the order of the calls is the order of the paragraphs.
        var text = new Writer(data, item, baseItems);
        // The attributes section is gated by TslRules.AbilityLimits rather than by IsTsl, so it
        // can appear in either game.
        if (TslRules.AbilityLimits(data)) text.AttributesRequired();
        text.RequiredFeats();
        if (tsl)
        {
            text.GenderRequired();
            text.RaceRequired();
            text.UseableBy();
            text.CannotEquip();
        }
        // Damage, range, critical, on-hit and balance lines appear only when the base item has a
        // non-zero weapontype; attack, defense and the rest always run.
        if ((baseItems.GetInt(item.BaseItem, "weapontype") ?? 0) != 0)
        {
            text.Damage();
            text.Range();
            text.Critical();
            text.OnHit();
            text.Balanced();
        }
        text.Attack();
        text.Defense(itemType);
        text.Other();
        return text.ToString();
    }

    /// <summary>
    /// A negative strref gives "" instead of being cast to a very large uint for the lookup.
    /// </summary>
    private static string Tlk(GameData data, int strRef)
        => strRef < 0 ? "" : data.Tlk.GetString((uint)strRef);

    /// <summary>
    /// Gives null when the name is empty or the resource set holds no such 2da; callers chain with
    /// ?. so that a missing table becomes "".
    /// </summary>
    private static TwoDATable? Table(GameData data, string name)
        => name is { Length: > 0 }
           && data.Resources.Contains(new ResourceId(name, ResourceType.TwoDA))
            ? data.Get2DA(name) : null;

    /// <summary>
    /// A named row of a 2da's table — the row names a tlk string directly.
    /// </summary>
    private static string NameIn(GameData data, string table, int row)
        => Table(data, table)?.GetInt(row, "name") is { } strRef ? Tlk(data, strRef) : "";

    /// <summary>
    /// A property's name, from <c>itempropdef</c>.
    /// </summary>
    public static string PropertyName(GameData data, ItemProperty p)
        => data.Get2DA("itempropdef").GetInt(p.Property, "name") is { } strRef ? Tlk(data, strRef) : "";

    /// <summary>
    /// A property's subtype, as the 2da named in <c>subtyperesref</c> names it.
    /// </summary>
    public static string PropertySubtypeName(GameData data, ItemProperty p)
        => NameIn(data, data.Get2DA("itempropdef").GetString(p.Property, "subtyperesref"), p.Subtype);

    /// <summary>
    /// A property's cost, the same way, from its own cost 2da.
    /// </summary>
    public static string PropertyCostName(GameData data, ItemProperty p)
        => data.Get2DA("itempropdef").GetInt(p.Property, "costtableresref") is { } table
            ? NameIn(data, data.Get2DA("iprp_costtable").GetString(table, "name"), p.CostValue) : "";

    /// <summary>
    /// A property's parameter, named by its own parameter table, or by its subtype's when the
    /// property names none.
    /// </summary>
    public static string PropertyParamName(GameData data, ItemProperty p)
    {
        // The parameter table index comes first from itempropdef's param1resref and otherwise from
        // the subtype table's param1resref at p.Subtype; it is a row of iprp_paramtable, whose
        // tableresref names the 2da read at p.Param1Value.
        var def = data.Get2DA("itempropdef");
        int? param = def.GetInt(p.Property, "param1resref")
            ?? Table(data, def.GetString(p.Property, "subtyperesref"))?.GetInt(p.Subtype, "param1resref");
        // When neither table gives an index the parameter name is "".
        return param is { } table
            ? NameIn(data, data.Get2DA("iprp_paramtable").GetString(table, "tableresref"),
                p.Param1Value) : "";
    }

    /// <summary>
    /// The damage types' names, along each one's bit in the weapon's damage flags.
    /// </summary>
    private static readonly (int Flag, int StrRef)[] DamageTypes =
    {
        (0x8, 38553),
        (0x10, 38554),
        (0x20, 38555),
        (0x40, 38556),
        (0x80, 38557),
        (0x100, 38558),
        (0x200, 38559),
        (0x400, 38560),
        (0x800, 38561),
        (0x1000, 38562),
        (0x2000, 41903),
    };

    // The base items the "Cannot Equip" rule is shown for.
    private static readonly int[] BaoDurDescribedBaseItems =
        { 35, 36, 37, 97, 98, 99, 102 };

    /// <summary>
    /// Gathers the stat block for one item. The fields are fixed at construction, and _text grows
    /// as StatBlock calls the public section methods; ToString returns whatever has been appended
    /// so far.
    /// </summary>
    private sealed class Writer
    {
        private readonly GameData Data;
        private readonly ItemObject Item;
        private readonly TwoDATable BaseItems;
        private readonly StringBuilder _text;

        public Writer(GameData data, ItemObject item, TwoDATable baseItems)
        {
            Data = data;
            Item = item;
            BaseItems = baseItems;
            _text = new StringBuilder();
        }

        public override string ToString()
            => _text.ToString();

        private string S(int strRef)
            => Tlk(Data, strRef);

        /// <summary>
        /// A missing cell reads as 0, so checks such as rangedweapon or weaponsize fail when the
        /// column is absent.
        /// </summary>
        private int Base(string column)
            => BaseItems.GetInt(Item.BaseItem, column) ?? 0;

        /// <summary>
        /// A property the stat block's passes leave out.
        /// </summary>
        private static bool Passive(ItemProperty p)
            => p.Property is P.CastSpell or P.ThievesTools or P.Trap
                or P.ComputerSpike;

        /// <summary>The properties the passes read.</summary>
        private IEnumerable<ItemProperty> Active()
            => Item.Properties.Where(p => !Passive(p));

        /// <summary>
        /// The installed properties of a type, in order of installation.
        /// </summary>
        private IEnumerable<ItemProperty> Installed(int type)
            => Active().Where(p => p.Property == type && Item.IsInstalled(p));

        /// <summary>A property of one of these types, short-circuiting at the first.</summary>
        private bool Has(params int[] types)
            => Active().Any(p => types.Contains(p.Property));

        /// <summary>
        /// Whether a property is beaten by another installed one of the same type and subtype
        /// with a greater cost.
        /// </summary>
        private bool Outranked(ItemProperty p)
            => Active().Any(q => !ReferenceEquals(q, p)
                && q.Property == p.Property && q.Subtype == p.Subtype
                && q.CostValue > p.CostValue && Item.IsInstalled(q));

        private string Name(ItemProperty p) => ItemDescription.PropertyName(Data, p);

        private string SubtypeName(ItemProperty p) => ItemDescription.PropertySubtypeName(Data, p);

        private string CostName(ItemProperty p) => ItemDescription.PropertyCostName(Data, p);

        private string ParamName(ItemProperty p) => ItemDescription.PropertyParamName(Data, p);

        /// <summary>
        /// The last number in a name, or 0 when it carries none.
        /// </summary>
        private static int NumberIn(string text)
        {
            // The name may trail off after the number.
            int end = text.Length;
            while (end > 0 && !char.IsAsciiDigit(text[end - 1])) end--;
            // The first loop walks back past trailing non-digits and the second past the digits
            // themselves, so "+12 Bonus" gives 12, "Level 3)" gives 3 and a name with no digit
            // gives 0. A sign before the digits is not read.
            int start = end;
            while (start > 0 && char.IsAsciiDigit(text[start - 1])) start--;
            // If the digit run is too long for int, TryParse fails and the result is 0.
            return start < end && int.TryParse(text.AsSpan(start, end - start), out int number)
                ? number : 0;
        }

        /// <summary>
        /// A cost value's damage range, from the cost table's dice; a cost outside the table
        /// is the number itself.
        /// </summary>
        private (int Min, int Max) DamageCostRange(int costValue)
        {
            // The cost value is used as a row of iprp_damagecost.
            var table = Data.Get2DA("iprp_damagecost");
            // A cost outside the table is used as a flat amount: cost 40 gives (40, 40).
            if (costValue < 0 || costValue >= table.RowCount)
                return (costValue, costValue);
            int numDice = table.GetInt(costValue, "numdice") ?? 0;
            // A row with no dice is a range from 1 up to the cost: cost 5 gives (1, 5).
            if (numDice == 0)
                return (1, costValue);
            // Otherwise the range runs from every die showing 1 to every die at its maximum: 2
            // dice of 6 give (2, 12).
            return (numDice, numDice * (table.GetInt(costValue, "die") ?? 0));
        }

        /// <summary>
        /// (2, 2) gives "+2" and (1, 6) gives "+1-6".
        /// </summary>
        private static string Bonus((int Min, int Max) range)
            => range.Min == range.Max ? $"+{range.Min}" : $"+{range.Min}-{range.Max}";

        /// <summary>
        /// The "versus" word with a space on each side, placed between a bonus and the subtype it
        /// applies against.
        /// </summary>
        private string Versus => " " + S(VersusStrRef) + " ";

        // --- the sections ---

        public void RequiredFeats()
        {
            // Up to five baseitems columns reqfeat0 to reqfeat4; empty or zero cells are skipped.
            var feats = new List<int>();
            for (int i = 0; i < 5; i++)
                if (BaseItems.GetInt(Item.BaseItem, $"reqfeat{i}") is { } feat && feat != 0)
                    feats.Add(feat);
            // With heavy proficiency present, light and medium are dropped; with medium present,
            // light is dropped. For example, {4, 5, 6} becomes {4} and {5, 6} becomes {6}.
            if (feats.Contains(ArmorProfHeavy))
                feats.RemoveAll(f => f is ArmorProfLight or ArmorProfMedium);
            else if (feats.Contains(ArmorProfMedium))
                feats.RemoveAll(f => f == ArmorProfLight);
            // Feat-limitation properties add their subtype as a feat id after the base item's
            // feats; subtype 0 is skipped.
            foreach (var p in Installed(P.UseLimitationFeat))
                if (p.Subtype != 0) feats.Add(p.Subtype);
            if (feats.Count == 0) return;
            _text.Append(S(FeatsRequiredStrRef)).Append(":\n");
            foreach (int feat in feats)
                _text.Append(ColonRule(AbilityText.FeatName(Data, feat))).Append('\n');
            _text.Append('\n');
        }

        /// <summary>
        /// A header block, only while it has a line.
        /// </summary>
        private void Block(int header, List<string> lines)
        {
            // Both Block and BlockText write nothing when the list is empty, so a section with no
            // matching property leaves no header behind.
            if (lines.Count > 0) BlockText(S(header), lines);
        }

        private void BlockText(string header, List<string> lines)
        {
            if (lines.Count == 0) return;
            _text.Append(header).Append(":\n");
            foreach (string line in lines) _text.Append(line).Append('\n');
            _text.Append('\n');
        }

        // The TSL-only rules of the stat block.

        /// <summary>
        /// <c>Attributes Required:</c>: one line a minimum ability.
        /// </summary>
        public void AttributesRequired()
        {
            var lines = new List<string>();
            // Property type 69 appears in P under no name; each installed one gives one line.
            foreach (var p in Installed(69))
            {
                // A subtype outside 0 to 5 has no label, and the line then starts with ": ".
                var ability = p.Subtype is >= 0 and <= 5
                    ? TslS(MinimumStrengthStrRef + p.Subtype) : "";
                // MinimumAbility's null result is shown as 0.
                lines.Add($"{ability}: {ItemLimitations.MinimumAbility(Data, p).GetValueOrDefault()}");
            }
            BlockText(TslS(AttributesRequiredStrRef), lines);
        }

        /// <summary>A TSL string through the other game's strref.</summary>
        private string TslS(int tslStrRef)
            => Data.OtherGameStrRef((uint)tslStrRef) is { } strRef ? S((int)strRef) : "";

        /// <summary>
        /// <c>Gender Required:</c>: one name a subtype.
        /// </summary>
        public void GenderRequired()
            => Block(GenderRequiredStrRef,
                Installed(60).Select(p => NameIn(Data, "gender", p.Subtype))
                    .ToList());

        /// <summary>
        /// <c>Race/Subrace Required:</c>, the same way.
        /// </summary>
        public void RaceRequired()
            => Block(RaceRequiredStrRef,
                Installed(61).Select(p => NameIn(Data, "subrace", p.Subtype))
                    .ToList());

        /// <summary>
        /// <c>Useable By:</c>: the row's name — subtype 0 is the player character.
        /// </summary>
        public void UseableBy()
            => Block(UseableByStrRef,
                Installed(62)
                    .Select(p => p.Subtype == 0 ? PlayerName() : NameIn(Data, "iprp_pc", p.Subtype))
                    .ToList());

        /// <summary>Subtype 0: the player character's name.</summary>
        private string PlayerName()
            => Item.World is { } world ? SaveGameWriter.PcNameFor(world) : "";

        /// <summary>
        /// <c>Cannot Equip:</c>: shown for some base items while the NPC's influence is known.
        /// </summary>
        public void CannotEquip()
        {
            // All three conditions are needed: a world, a known influence for BaoDurNpc, and a
            // base item in BaoDurDescribedBaseItems.
            var world = Item.World;
            if (world == null || world.GetInfluence(BaoDurNpc) == -1
                || Array.IndexOf(BaoDurDescribedBaseItems, Item.BaseItem) < 0) return;
            Block(CannotEquipStrRef, new List<string> { S(BaoDurStrRef) });
        }

        /// <summary>
        /// A name with its first colon turned into a spaced dash.
        /// </summary>
        private static string ColonRule(string name)
        {
            // Only the first colon is replaced: "A: B: C" becomes "A -  B: C", and a name with no
            // colon is returned as it is.
            int colon = name.IndexOf(':');
            return colon >= 0 ? name[..colon] + " - " + name[(colon + 1)..] : name;
        }

        /// <summary>The damage line: the damage flags' types, the dice and the bonus types.</summary>
        public void Damage()
        {
            // The label is written unconditionally, so every weapon has a damage line.
            _text.Append(S(CommonStrRefs.Damage)).Append(": ");

            int flags = Base("damageflags");
            // Empty damageflags are treated as bit 0x8, the first entry of DamageTypes.
            if (flags == 0) flags = 0x8;

            // A DamageNone property makes the amount "0" and skips the type list and the dice
            // entirely; the group, reduced and bonus lines below still run.
            if (Installed(P.DamageNone).Any())
                _text.Append("0\n");
            else
            {
                var types = new List<string>();
                if ((flags & 0x7) != 0) types.Add(S(PhysicalStrRef));
                foreach (var (flag, strRef) in DamageTypes)
                    if ((flags & flag) != 0) types.Add(S(strRef));
                // The type list ends with ", " so that the range follows it on the same line.
                if (types.Count > 0) _text.Append(string.Join(", ", types)).Append(", ");

                // The base dice and the bonuses.
                int sum = Base("numdice");
                int perDie = sum * Base("dietoroll");
                foreach (var p in Installed(P.Enhancement))
                {
                    sum += p.CostValue;
                    perDie += p.CostValue;
                }
                foreach (var p in Installed(P.DamagePenalty))
                {
                    sum -= p.CostValue;
                    perDie -= p.CostValue;
                }
                foreach (var p in Installed(P.Damage))
                {
                    // Only Damage properties whose subtype bit is set in the weapon's flags join
                    // the main range; the rest are shown by BonusDamage.
                    int subtype = p.Subtype;
                    if (subtype is >= 0 and < 31 && (flags & (1 << p.Subtype)) != 0)
                    {
                        var (min, max) = DamageCostRange(p.CostValue);
                        sum += min;
                        perDie += max;
                    }
                }
                _text.Append($"{sum}-{perDie}\n\n");
            }

            GroupDamage(P.DamageAlignmentGroup);
            GroupDamage(P.DamageRacialGroup);

            // Each damage-reduced property that is not outranked gets its own paragraph: the
            // number from its cost name, followed by its parameter name in parentheses.
            foreach (var p in Installed(P.DamageReduced))
                if (!Outranked(p))
                    _text.Append(Name(p)).Append(": +").Append(NumberIn(CostName(p))).Append(" (")
                        .Append(ParamName(p)).Append(")\n\n");
            // Receives the flags after the 0x8 default, so the main range and the bonus list split
            // the Damage properties along the same bits.
            BonusDamage(flags);
        }

        /// <summary>
        /// A group of damage bonuses along one subtype: the text is the parameter, then
        /// every matching value summed as a bonus and named against the subtype.
        /// </summary>
        private void GroupDamage(int type)
        {
            // Called first, this variable ends up holding the last installed property of the type,
            // and that property supplies both the parameter and the subtype names.
            ItemProperty? first = null;
            int min = 0, max = 0;
            // Every installed property of the type is summed whatever its subtype: costs giving
            // (1, 4) and (2, 2) print "+3-6".
            foreach (var p in Installed(type))
            {
                var (lo, hi) = DamageCostRange(p.CostValue);
                min += lo;
                max += hi;
                first = p;
            }
            if (first != null)
                _text.Append(ParamName(first)).Append(": ").Append(Bonus((min, max)))
                    .Append(Versus).Append(SubtypeName(first)).Append("\n\n");
        }

        /// <summary>
        /// The damage bonuses whose type the weapon's flags leave out, summed per type;
        /// the physical subtypes 0-2 count as one.
        /// </summary>
        private void BonusDamage(int flags)
        {
            // A subtype outside 0 to 30 cannot be a bit in the flags, so it always counts as left
            // over.
            bool Left(ItemProperty p)
                => p.Subtype is not (>= 0 and < 31) || (flags & (1 << p.Subtype)) == 0;
            var left = Installed(P.Damage).Where(Left).ToList();
            if (left.Count == 0) return;

            // Subtypes 0, 1 and 2 share group 0 and are summed together under the physical label.
            int Group(ItemProperty p) => p.Subtype is >= 0 and <= 2 ? 0 : p.Subtype;

            var groups = new HashSet<int>();
            bool first = true;
            // HashSet.Add returns true only the first time a group is met, so each group is summed
            // once, in the order it first appears.
            foreach (var p in left)
                if (groups.Add(Group(p)))
                {
                    int min = 0, max = 0;
                    foreach (var q in left)
                        if (Group(q) == Group(p))
                        {
                            var (lo, hi) = DamageCostRange(q.CostValue);
                            min += lo;
                            max += hi;
                        }
                    // The first group is prefixed with its property's name and later groups follow
                    // after commas, giving for example "Name: +1-6 Physical, +2 Subtype".
                    _text.Append(first ? Name(p) + ": " : ", ");
                    first = false;
                    _text.Append(Bonus((min, max))).Append(' ')
                        .Append(Group(p) == 0 ? S(PhysicalStrRef) : SubtypeName(p));
                }
            _text.Append("\n\n");
        }

        public void Range()
        {
            // Only ranged base items get a range line.
            if (Base("rangedweapon") == 0) return;
            // The float range is truncated to an int, so 12.5 shows as 12.
            int range = (int)(BaseItems.GetFloat(Item.BaseItem, "maxattackrange") ?? 0);
            string word = S(RangeStrRef);
            // The line is built by ExeWords.RangeLine from the range word and the number, run
            // through ExeWords.OnPage with the data's TextPage.
            _text.Append(ExeWords.OnPage(Data.TextPage,
                () => ExeWords.RangeLine(word, range))).Append("\n\n");
        }

        public void Critical()
        {
            _text.Append(S(CriticalThreatStrRef)).Append(":\n");
            int threat = Base("critthreat");
            // A Keen property doubles the threat span, and several Keen properties still double it
            // only once.
            if (Installed(P.Keen).Any()) threat *= 2;
            int mult = Base("crithitmult");
            // Massive-critical properties that no other one outranks add their damage ranges after
            // the multiplier.
            var sources = Installed(P.MassiveCriticals).Where(p => !Outranked(p)).ToList();
            if (sources.Count > 0)
            {
                int min = 0, max = 0;
                foreach (var p in sources)
                {
                    var (lo, hi) = DamageCostRange(p.CostValue);
                    min += lo;
                    max += hi;
                }
                // The threat range starts at 21 minus the threat: critthreat 2 prints "19-20,x2",
                // and with Keen "17-20,x2".
                _text.Append($"{21 - threat}-20,x{mult} +{min}-{max}\n");
            }
            else
                _text.Append($"{21 - threat}-20,x{mult}\n");
            _text.Append('\n');
        }

        /// <summary>
        /// On Hit: by subtype, a save effect with its chance, duration and DC, a named damage,
        /// a poison with its DC, a charge, or (TSL only) a named effect with its DC.
        /// </summary>
        public void OnHit()
        {
            // The DC label comes from the strref of the running game.
            string saveDcName = S(ItemDescription.DcStrRef(Data.Install.Game));
            foreach (var p in Installed(P.OnHit))
            {
                // Each installed on-hit property gets its own paragraph starting with this label.
                string header = S(OnHitStrRef) + ": ";
                switch (p.Subtype)
                {
                    // Subtypes 0 to 5 read chance and duration from the iprp_onhitdur row at
                    // Param1Value and the DC from the iprp_onhitdc row at CostValue.
                    case >= 0 and <= 5:
                    {
                        var dur = Data.Get2DA("iprp_onhitdur");
                        int chance = dur.GetInt(p.Param1Value, "effectchance") ?? 0;
                        // The duration is stored in rounds and multiplied by 3 to show seconds: 4
                        // rounds show as 12.
                        int seconds = (dur.GetInt(p.Param1Value, "durationrounds") ?? 0) * 3;
                        int dc = Data.Get2DA("iprp_onhitdc").GetInt(p.CostValue, "value") ?? 0;
                        _text.Append(header).Append(SubtypeName(p)).Append(' ')
                            .Append($"{chance}% {S(ChanceStrRef)}, {seconds} {S(SecondsStrRef)}, {saveDcName} {dc}\n")
                            .Append('\n');
                        break;
                    }
                    case 6:
                    case 8:
                    case 9:
                        _text.Append(header).Append(SubtypeName(p)).Append(' ').Append(ParamName(p))
                            .Append(' ').Append(CostName(p)).Append("\n\n");
                        break;
                    // The poison's DC comes from the dc_save column of the poison 2da at
                    // Param1Value.
                    case 7:
                        _text.Append(header).Append(ParamName(p)).Append(' ').Append(saveDcName)
                            .Append(' ').Append(Data.Get2DA("poison").GetInt(
                                p.Param1Value, "dc_save") ?? 0).Append("\n\n");
                        break;
                    case 10:
                        _text.Append(header).Append(SubtypeName(p)).Append(' ')
                            .Append(", ").Append(CostName(p)).Append("\n\n");
                        break;
                    // Subtype 11 is shown only when IsTsl is set; it and every other unmatched
                    // subtype otherwise write nothing.
                    case 11 when Data.IsTsl:
                        _text.Append(header).Append(SubtypeName(p)).Append(' ')
                            .Append(saveDcName).Append(' ')
                            .Append(Data.Get2DA("iprp_onhitdc").GetInt(
                                p.CostValue, "value") ?? 0).Append("\n\n");
                        break;
                }
            }
        }

        public void Balanced()
        {
            // Only a weaponsize of exactly 2 gets the balanced line.
            if (Base("weaponsize") == 2)
                _text.Append(S(BalancedStrRef)).Append("\n\n");
        }

        /// <summary>
        /// The attack modifier and the attack bonuses by type: the modifier line is the bonus
        /// sum less the penalties; the typed props name `+NN Versus X`.
        /// </summary>
        public void Attack()
        {
            // Enhancement counts toward both the damage range in Damage and the attack modifier
            // here.
            int sum = 0;
            foreach (var p in Installed(P.Enhancement).Concat(Installed(P.AttackBonus))) sum += p.CostValue;
            foreach (var p in Installed(P.AttackPenalty).Concat(Installed(P.ToHitPenalty))) sum -= p.CostValue;
            string modifier = S(AttackModifierStrRef) + ": ";
            // A zero total prints no line, and a negative one prints its absolute value after a
            // minus: a total of -2 gives "-2".
            if (sum > 0) _text.Append(modifier).Append($"+{sum}\n");
            else if (sum < 0) _text.Append(modifier).Append($"-{-sum}\n");

            int[] typed = { P.EnhancementAlignmentGroup, P.EnhancementRacialGroup,
                P.AttackBonusAlignmentGroup, P.AttackBonusRacialGroup };
            // When any typed bonus is installed and the total is 0, the modifier label is written
            // anyway so the typed lines have a header.
            if (typed.Any(type => Installed(type).Any()))
            {
                if (sum == 0) _text.Append(modifier);
                foreach (int type in typed)
                {
                    // Each subtype is printed once per type, with the costs of every installed
                    // property of that type and subtype summed: two +1 bonuses against one group
                    // show "+2".
                    var seen = new HashSet<int>();
                    foreach (var p in Installed(type))
                        if (seen.Add(p.Subtype))
                        {
                            int total = Installed(type).Where(q => q.Subtype == p.Subtype)
                                .Sum(q => q.CostValue);
                            _text.Append($"+{total}").Append(Versus).Append(SubtypeName(p)).Append('\n');
                        }
                }
            }
            // This blank line is written even when nothing else above was written.
            _text.Append('\n');
        }

        public void Defense(int itemType)
        {
            // The defense starts from baseac; a missing cell is 0.
            int bonus = Base("baseac");
            // A missing ac_enchant reads as 0xff, which counts as armor.
            var armor = BaseItems.GetInt(Item.BaseItem, "ac_enchant") ?? 0xff;
            bool isArmor = armor != 0;
            // On armor, an Armor property outranked by another is skipped; on items that are not
            // armor, every Armor property is added.
            foreach (var p in Installed(P.Armor))
                if (!isArmor || !Outranked(p))
                    bonus += p.CostValue;
            // Only the first installed DecreaseAC property is subtracted, and only when no other
            // outranks it.
            var armorPenalty = Installed(P.DecreaseAC).FirstOrDefault();
            if (armorPenalty != null && !Outranked(armorPenalty))
                bonus -= armorPenalty.CostValue;

            // A zero total prints nothing.
            if (bonus != 0)
                _text.Append(S(DefenseBonusStrRef)).Append(": ").Append($"{bonus}\n");

            // -1 stands for "no dexterity cap" and suppresses the line.
            int maxDex = BaseItems.GetInt(Item.BaseItem, "dexbonus") ?? -1;
            if (Data.IsTsl)
            {
                int dexBonus = Installed(ItemPropertyRows.DexBonusMax).Sum(p => p.CostValue);
                // When IsTsl is set, DexBonusMax properties are added; a base of -1 is replaced by
                // their sum when that sum is non-zero and otherwise stays -1, so a base of 3 with
                // a +1 property shows +4.
                maxDex = maxDex == -1 && dexBonus != 0 ? dexBonus : maxDex + dexBonus;
            }
            // Item type 15 never shows the maximum dexterity line.
            if (itemType != 15 && maxDex != -1)
                _text.Append(S(MaxDexterityStrRef)).Append($": +{maxDex}\n\n");

            // The typed armor bonuses, each unless outranked, and the damage immunities and
            // resistances, in order of installation.
            foreach (var p in Active())
            {
                // Installed properties are walked in Item.Properties order here so the typed
                // bonuses, immunities and resistances keep their installation order.
                if (!Item.IsInstalled(p)) continue;
                switch (p.Property)
                {
                    case P.ArmorAlignmentGroup:
                    case P.ArmorDamageType:
                    case P.ArmorRacialGroup:
                        // The continue moves on to the next property, skipping only this one's
                        // line.
                        if (Outranked(p)) continue;
                        _text.Append('+').Append(CostName(p)).Append(Versus).Append(SubtypeName(p)).Append("\n\n");
                        break;
                    case P.DamageImmunity:
                    case P.DamageResist:
                        // Immunities and resistances are printed even when outranked.
                        _text.Append(Name(p)).Append(": ").Append(CostName(p))
                            .Append(Versus).Append(SubtypeName(p)).Append("\n\n");
                        break;
                }
            }
        }

        public void Other()
        {
            // The charge line comes first, then the spell immunities, saves and skills, then every
            // other property below.
            Uses();
            // Every immunity property's subtype is joined into one line under the first one's
            // name.
            var spells = Installed(P.Immunity).ToList();
            if (spells.Count > 0)
                _text.Append(Name(spells[0])).Append(": ")
                    .Append(string.Join(", ", spells.Select(SubtypeName)))
                    .Append("\n\n");
            Saves();
            Skills();

            // The remaining properties in order of installation, each on its own.
            foreach (var p in Active())
            {
                if (!Item.IsInstalled(p)) continue;
                switch (p.Property)
                {
                    case P.Ability:
                        if (Outranked(p)) continue;
                        _text.Append(SubtypeName(p)).Append(": ").Append(CostName(p)).Append("\n\n");
                        break;
                    case P.BonusFeats:
                        _text.Append(Name(p)).Append(": ").Append(SubtypeName(p)).Append("\n\n");
                        break;
                    case P.DamageVulnerability:
                        if (Outranked(p)) continue;
                        // Chance and duration come from iprp_onhitdur at Param1Value, the same way
                        // as the on-hit save effects, with rounds multiplied by 3 to give seconds.
                        var dur = Data.Get2DA("iprp_onhitdur");
                        int chance = dur.GetInt(p.Param1Value, "effectchance") ?? 0;
                        int seconds = (dur.GetInt(p.Param1Value, "durationrounds") ?? 0) * 3;
                        _text.Append(S(VulnerabilityStrRef)).Append(": ")
                            .Append($"{chance}% {S(ChanceStrRef)}, {seconds}{S(SecondsStrRef)} ")
                            .Append(S(VersusStrRef)).Append(' ').Append(SubtypeName(p)).Append("\n\n");
                        break;
                    case P.DecreaseAbilityScore:
                        if (Outranked(p)) continue;
                        // A decrease shows the number from its cost name after a minus, so a cost
                        // name carrying "2" prints "-2".
                        _text.Append(SubtypeName(p)).Append(": -").Append(NumberIn(CostName(p))).Append("\n\n");
                        break;
                    case P.ImprovedMagicResist:
                        if (Outranked(p)) continue;
                        _text.Append(S(ForceResistStrRef)).Append(": +").Append(NumberIn(CostName(p))).Append("\n\n");
                        break;
                    case P.Light:
                    case P.TrueSeeing:
                    case P.FreedomOfMovement:
                        _text.Append(Name(p)).Append("\n\n");
                        break;
                    case P.Regeneration:
                    case P.RegenerationForcePoints:
                        if (Outranked(p)) continue;
                        _text.Append(Name(p)).Append(": ").Append(CostName(p)).Append("\n\n");
                        break;
                    case P.UseLimitationAlignmentGroup:
                    case P.UseLimitationClass:
                        _text.Append(S(RestrictedStrRef)).Append(": ").Append(SubtypeName(p)).Append("\n\n");
                        break;
                    case P.BoltDeflectIncrease:
                        if (Outranked(p)) continue;
                        // The increase shows the raw cost value, whereas the decrease below reads
                        // the number from its cost name.
                        _text.Append(BeforeColon(Name(p))).Append(": ").Append('+').Append(p.CostValue).Append("\n\n");
                        break;
                    case P.BoltDeflectDecrease:
                        _text.Append(BeforeColon(Name(p))).Append(": ").Append(" -").Append(NumberIn(CostName(p))).Append("\n\n");
                        break;
                }
            }
        }

        /// <summary>The text before the first colon only.</summary>
        private static string BeforeColon(string name)
        {
            // "Name: Detail" gives "Name"; a name with no colon is returned whole.
            int colon = name.IndexOf(':');
            return colon >= 0 ? name[..colon] : name;
        }

        private void Uses()
        {
            // charges persists across cast-spell properties, so the default arm keeps the previous
            // property's count, or 0 for the first.
            int charges = 0;
            foreach (var p in Item.Properties)
                if (p.Property == P.CastSpell && Item.IsInstalled(p))
                {
                    // A cost value of 1 is a single use, with no count.
                    if (p.CostValue == 1)
                        _text.Append(S(SingleUseStrRef)).Append("\n\n");
                    else
                    {
                        _text.Append(S(UsesStrRef)).Append(": ");
                        // Costs 2 to 4 divide MaxCharges (for example, 20 charges at cost 3 gives
                        // 5), 5 and 6 use it whole, 7 and 13 give 0, and 8 to 12 and 14 to 18 are
                        // fixed counts.
                        charges = p.CostValue switch
                        {
                            2 => Item.MaxCharges / 5,
                            3 => Item.MaxCharges / 4,
                            4 => Item.MaxCharges / 3,
                            5 or 6 => Item.MaxCharges,
                            7 or 13 => 0,
                            8 or >= 14 and <= 18 => 1,
                            9 => 2,
                            10 => 3,
                            11 => 4,
                            12 => 5,
                            _ => charges
                        };
                        // A count of 0 is shown as unlimited rather than as a fraction.
                        if (charges == 0)
                            _text.Append(S(UnlimitedStrRef)).Append("\n\n");
                        else
                            _text.Append($"{ItemSpells.UsesRemaining(Item, p)}/{charges}\n")
                                .Append('\n');
                    }
                }
        }

        /// <summary>
        /// The saving throws paragraph: one per property, joined with commas.
        /// </summary>
        private void Saves()
        {
            // The header is written when any property of these four types is present; each line
            // below also has to be installed and not outranked.
            if (!Has(P.ImprovedSavingThrowsSpecific, P.ReducedSpecificSavingThrow,
                P.ImprovedSavingThrows, P.ReducedSavingThrows))
                return;
            _text.Append(S(SavesStrRef)).Append(": ");
            bool first = true;
            foreach (var p in Active())
            {
                if (!Item.IsInstalled(p) || Outranked(p)) continue;
                // An improved save shows its cost name after a plus, and a reduced one the number
                // from its cost name after a minus, giving for example "Fortitude +2, Will -1".
                string? line = p.Property switch
                {
                    P.ImprovedSavingThrows or P.ImprovedSavingThrowsSpecific
                        => SubtypeName(p) + " +" + CostName(p),
                    P.ReducedSavingThrows or P.ReducedSpecificSavingThrow
                        => SubtypeName(p) + " -" + NumberIn(CostName(p)),
                    _ => null,
                };
                if (line == null) continue;
                // Commas separate the entries that are actually printed, so properties that are
                // skipped leave no stray commas.
                if (!first) _text.Append(", ");
                first = false;
                _text.Append(line);
            }
            _text.Append("\n\n");
        }

        /// <summary>
        /// The skills paragraph: a comma goes before a property once a skill bonus has been
        /// shown.
        /// </summary>
        private void Skills()
        {
            // As in Saves, presence is checked without the installed filter before the header is
            // written.
            if (!Has(P.DecreasedSkill, P.Skill)) return;
            _text.Append(S(SkillsStrRef)).Append(": ");
            int shown = 0;
            foreach (var p in Active())
            {
                if (p.Property is not (P.DecreasedSkill or P.Skill)
                    || !Item.IsInstalled(p) || Outranked(p))
                    continue;
                // Only a shown Skill property raises the count, so a Skill followed by a decrease
                // prints "Y +1, X -2".
                if (shown > 0) _text.Append(", ");
                if (p.Property == P.Skill)
                {
                    // A skill bonus uses its whole cost name, while a decrease uses the number
                    // from the cost name after a minus.
                    _text.Append(SubtypeName(p)).Append(' ').Append(CostName(p));
                    shown++;
                }
                else
                    _text.Append(SubtypeName(p)).Append(" -").Append(NumberIn(CostName(p)));
            }
            _text.Append("\n\n");
        }
    }

    /// <summary>
    /// Property type ids: each is a row index into itempropdef, matched against
    /// ItemProperty.Property by the Writer and used by PropertyName to look up the name.
    /// </summary>
    private static class P
    {
        public const int Ability = 0;
        public const int Armor = 1;
        public const int ArmorAlignmentGroup = 2;
        public const int ArmorDamageType = 3;
        public const int ArmorRacialGroup = 4;
        public const int Enhancement = 5;
        public const int EnhancementAlignmentGroup = 6;
        public const int EnhancementRacialGroup = 7;
        public const int AttackPenalty = 8;
        public const int BonusFeats = 9;
        public const int CastSpell = 10;
        public const int Damage = 11;
        public const int DamageAlignmentGroup = 12;
        public const int DamageRacialGroup = 13;
        public const int DamageImmunity = 14;
        public const int DamagePenalty = 15;
        public const int DamageReduced = 16;
        public const int DamageResist = 17;
        public const int DamageVulnerability = 18;
        public const int DecreaseAbilityScore = 19;
        public const int DecreaseAC = 20;
        public const int DecreasedSkill = 21;
        public const int Immunity = 24;
        public const int ImprovedMagicResist = 25;
        public const int ImprovedSavingThrows = 26;
        public const int ImprovedSavingThrowsSpecific = 27;
        public const int Keen = 28;
        public const int Light = 29;
        public const int DamageNone = 31;
        public const int OnHit = 32;
        public const int ReducedSavingThrows = 33;
        public const int ReducedSpecificSavingThrow = 34;
        public const int Regeneration = 35;
        public const int Skill = 36;
        public const int ThievesTools = 37;
        public const int AttackBonus = 38;
        public const int AttackBonusAlignmentGroup = 39;
        public const int AttackBonusRacialGroup = 40;
        public const int ToHitPenalty = 41;
        public const int UseLimitationAlignmentGroup = 43;
        public const int UseLimitationClass = 44;
        public const int Trap = 46;
        public const int TrueSeeing = 47;
        public const int MassiveCriticals = 49;
        public const int FreedomOfMovement = 50;
        public const int ComputerSpike = 53;
        public const int RegenerationForcePoints = 54;
        public const int BoltDeflectIncrease = 55;
        public const int BoltDeflectDecrease = 56;
        public const int UseLimitationFeat = 57;
    }
}
