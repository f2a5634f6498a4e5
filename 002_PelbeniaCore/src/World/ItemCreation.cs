using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// The two workshop assemblers. An item's breakdown value is its store value divided
/// by twenty at the workbench and halved at the lab; the yield scales it by the
/// station's skill rank over 20.
/// </summary>
public static class ItemCreationRules
{
    public const string WorkbenchTable = "itemcreate";
    public const string MiraTable = "itemcreatemira";
    public const string TutorialTable = "tutitemcreate";
    public const string LabTable = "chemicalcreate";
    public const string TutorialChemicalTable = "tutchemcreate";

    /// <summary>The lab recipe group no menu offers.</summary>
    public const int HiddenLabGroup = 5;

    public const int WorkbenchGroups = 5;
    public const int LabGroups = 4;

    /// <summary>The workbench's and the lab's GUIs show their recipe groups' lists in
    /// consecutive views beginning at these indices.</summary>
    public const int WorkbenchFirstGroup = 4;
    public const int LabFirstGroup = 0;

    public const int BackStrRef = 219;
    public const int CreateTitleStrRef = 111574;
    public const int BreakdownTitleStrRef = 115425;
    public const int BreakdownItemStrRef = 115426;
    public const int ComponentValueStrRef = 115427;
    public const int SkillRequiredStrRef = 115429;
    public const int ChemicalValueStrRef = 115432;
    public const int ViewBreakdownStrRef = 48373;
    public const int ViewCreateableStrRef = 48375;
    public const int ComponentCostStrRef = 48376;
    public const int CreateItemStrRef = 48379;
    public const int ChemicalCostStrRef = 48434;
    public const int SkillTooLowStrRef = 116292;
    public const int NotEnoughComponentsStrRef = 116297;
    public const int NotEnoughChemicalsStrRef = 116298;
    public const int ConfirmCreateComponentsStrRef = 124113;
    public const int ConfirmCreateChemicalsStrRef = 124114;
    public const int ConfirmBreakdownComponentsStrRef = 124115;
    public const int ConfirmBreakdownChemicalsStrRef = 124116;
    public const int HasUpgradesStrRef = 124119;
    public const int InfiniteStrRef = 41951;
    public const int ChemicalsStrRef = 73058;
    public const int ComponentsStrRef = 73059;

    public const string ClickSound = "gui_click";
    public const string CreateSound = "gui_invadd";
    public const string BreakdownSound = "gui_invdrop";

    public static string GuiName(ItemStationKind kind) => kind == ItemStationKind.Lab
        ? "chemical_p"
        : "component_p";

    public static string DefaultTable(ItemStationKind kind) => kind == ItemStationKind.Lab
        ? LabTable
        : WorkbenchTable;

    public static Skill YieldSkill(ItemStationKind kind) => kind == ItemStationKind.Lab
        ? Skill.TreatInjury
        : Skill.Repair;

    public static int GroupCount(ItemStationKind kind) => kind == ItemStationKind.Lab
        ? LabGroups
        : WorkbenchGroups;

    public static IReadOnlyList<ItemRecipe> Recipes(GameData data, ItemStationKind kind, string table)
    {
        List<ItemRecipe> recipes = [];
        TwoDATable? table2da = data.TryGet2DA(table);
        if (table2da == null)
        {
            return recipes;
        }

        for (int row = 0; row < table2da.RowCount; row++)
        {
            string label = table2da.GetString(row, "label") ?? "";
            if (kind == ItemStationKind.Lab)
            {
                // A row that lacks any of these three columns ends the walk, so rows after the
                // first incomplete one are never read, even when they are complete. The label
                // alone may be missing, in which case it falls back to empty.
                if (table2da.GetInt(row, "skilllevel") is not int minimumSkill
                    || table2da.GetInt(row, "group") is not int group
                    || table2da.GetInt(row, "base_skill") is not int baseSkill)
                {
                    break;
                }

                // Lab recipes have no override tag, and their level and alignment are 0. Listed
                // treats a 0 in either of those as no requirement.
                recipes.Add(new ItemRecipe(row, label, null, group, minimumSkill, (Skill)baseSkill, 0, 0));
            }
            else
            {
                // A workbench row must carry all five integer columns, or the walk stops there.
                // The "skill" column fills the recipe's required-rank slot, and "align" fills its
                // alignment slot.
                if (table2da.GetInt(row, "group") is not int group
                    || table2da.GetInt(row, "skill") is not int alignment
                    || table2da.GetInt(row, "level") is not int level
                    || table2da.GetInt(row, "align") is not int requirement
                    || table2da.GetInt(row, "base_skill") is not int baseSkill)
                {
                    break;
                }

                recipes.Add(new ItemRecipe(
                    row,
                    label,
                    table2da.GetString(row, "overridetag"),
                    group,
                    alignment,
                    (Skill)baseSkill,
                    level,
                    requirement));
            }
        }

        return recipes;
    }

    /// <summary>
    /// An item's breakdown value: its store value halved at the lab and divided by
    /// twenty at the workbench, never less than one.
    /// </summary>
    public static int Value(GameData data, ItemObject item, ItemStationKind kind)
    {
        // The store value is taken as unsigned, so the divisions below round down. For example, 59
        // gives 29 at the lab and 2 at the workbench. A value under 20 at the workbench, or under
        // 2 at the lab, divides to 0 and is raised to 1.
        uint sellValue = (uint)StoreRules.Value(data, item);
        uint value = kind == ItemStationKind.Lab ? sellValue / 2 : sellValue / 20;
        return (int)Math.Max(1, value);
    }

    /// <summary>The skill rank over 20, at most 1.</summary>
    public static float Factor(int rank) => Math.Min(rank / 20.0f, 1.0f);

    /// <summary>The value scaled by the factor, never less than one.</summary>
    public static int Yield(int value, float factor) => Math.Max(1, (int)(value * factor));

    /// <summary>
    /// The alignment band the recipes' align column names: 2 from 60 up, 3 up to
    /// 40, 1 between.
    /// </summary>
    public static int AlignmentBand(int goodEvil) => goodEvil > 40
        ? goodEvil < 60
            ? 1
            : 2
        : 3;

    /// <summary>The leader's total class levels; 0 without a leader.</summary>
    public static int LeaderLevel(CreatureObject? leader) => leader == null
        ? 0
        : (byte)LevelRules.TotalLevel(leader);

    /// <summary>
    /// Whether a recipe lists in a group: its rank within eight of the leader's,
    /// its level reached and its alignment band met.
    /// </summary>
    public static bool Listed(
        ItemRecipe recipe, int group, int leaderRank, int leaderLevel, int band)
        => recipe.Group == group
            && recipe.RequiredRank <= leaderRank + 8
            && (recipe.Level == 0 || recipe.Level <= leaderLevel)
            && (recipe.Align == 0 || recipe.Align == band);

    /// <summary>
    /// This is 50 per leader level, and it is 0 without a leader.
    /// </summary>
    public static int CreateLimit(CreatureObject? leader) => LeaderLevel(leader) * 50;

    /// <summary>
    /// This is 50 per level capped at 250. It is also 250 when there is no leader, unlike the
    /// create limit.
    /// </summary>
    public static int BreakdownLimit(CreatureObject? leader) => leader == null
        ? 250
        : Math.Min(LeaderLevel(leader) * 50, 250);

    /// <summary>Whether any of the item's upgrade slots is filled.</summary>
    public static bool HasInstalledUpgrades(ItemObject item)
    {
        foreach (int index in item.UpgradeSlots)
        {
            // A negative index marks an empty slot, and any index of 0 or more counts as an
            // installed upgrade.
            if (index >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A recipe table's non-empty <c>label</c> column values, compared case-sensitively.
    /// </summary>
    /// <param name="skipHiddenGroup">
    /// Leaves out the rows of the hidden lab group.
    /// </param>
    public static HashSet<string> LabLabels(GameData data, string table, bool skipHiddenGroup)
    {
        HashSet<string> labels = new(StringComparer.Ordinal);
        TwoDATable? table2da = data.TryGet2DA(table);
        if (table2da == null)
        {
            return labels;
        }

        for (int row = 0; row < table2da.RowCount; row++)
        {
            // A row with no group column is never equal to the hidden group, so it is kept.
            if (skipHiddenGroup
                && table2da.GetInt(row, "group") == HiddenLabGroup)
            {
                continue;
            }

            string? label = table2da.GetString(row, "label");
            if (label is { Length: > 0 })
            {
                labels.Add(label);
            }
        }

        return labels;
    }

    /// <summary>
    /// The workbench's breakdown list: every repository item passing the filter that
    /// is no plot item, that no lab recipe makes and that the store prices above
    /// zero, in repository order.
    /// </summary>
    public static List<ItemObject> WorkbenchBreakdown(
        GameWorld world, CreatureObject character, BreakdownFilter filter, HashSet<string> labTags)
    {
        List<ItemObject> items = [];
        foreach (ItemObject item in InventoryRules.RepositoryItems(world, character))
        {
            // Items whose tag is a lab label are left out here, because they appear in the lab's
            // breakdown list instead.
            if (item.Plot
                || labTags.Contains(item.Tag)
                || StoreRules.Value(world.Data, item) == 0
                || !PassesFilter(world, character, item, filter))
            {
                continue;
            }

            items.Add(item);
        }

        return items;
    }

    private static bool PassesFilter(
        GameWorld world, CreatureObject character, ItemObject item, BreakdownFilter filter)
    {
        int slotBits = InventoryRules.SlotBits(world.Data, item);
        return filter switch
        {
            BreakdownFilter.Weapons => (slotBits & 48) != 0,
            BreakdownFilter.Armor => (slotBits & 1931) != 0,
            BreakdownFilter.Useable => InventoryRules.UsableNow(world, character, item),
            BreakdownFilter.Misc => slotBits == 0
                && !DatapadRules.IsDatapad(world.Data, item)
                && !InventoryRules.UsableNow(world, character, item),
            _ => true,
        };
    }

    /// <summary>
    /// The lab's breakdown list: every repository item that is no plot item, that a
    /// lab recipe makes and that the store prices above zero, ordered by the store
    /// panel's sort key and then by repository order.
    /// </summary>
    public static List<ItemObject> LabBreakdown(
        GameWorld world, CreatureObject character, HashSet<string> labTags)
    {
        List<(ItemObject Item, int Order, int Band)> keyed = [];
        foreach (ItemObject item in InventoryRules.RepositoryItems(world, character))
        {
            if (item.Plot || !labTags.Contains(item.Tag) || StoreRules.Value(world.Data, item) == 0)
            {
                continue;
            }

            // Order is the item's index among the kept items, taken before it is added. Band is
            // the store panel's sort key and is the primary key of the sort below.
            keyed.Add((item, keyed.Count, StoreRules.PanelSort(world.Data, item)));
        }

        // Ties on the panel sort key fall back to the position each item had in the repository
        // walk. List.Sort is not stable, so without the Order field the equal-key items could come
        // out in any order.
        keyed.Sort((left, right) => left.Band != right.Band
            ? left.Band.CompareTo(right.Band)
            : left.Order.CompareTo(right.Order));
        return keyed.ConvertAll(entry => entry.Item);
    }

    /// <summary>
    /// How many of a recipe's result the party holds: the stack size of the first
    /// repository item it stacks with, plus each matching item the first three party
    /// members have equipped; null when that repository item is infinite.
    /// </summary>
    public static int? InInventory(GameWorld world, CreatureObject? leader, ItemObject recipeItem)
    {
        int count = 0;

        foreach (ItemObject item in InventoryRules.RepositoryItems(world, leader))
        {
            if (!ItemRules.CanStack(item, recipeItem))
            {
                continue;
            }

            // The walk stops at the first repository item that stacks with the recipe item. If
            // that item is infinite, the count is meaningless and null is returned.
            if (item.Infinite)
            {
                return null;
            }

            // Only this one stack is counted. Any later stacks that match are not added.
            count = item.StackSize;
            break;
        }

        // Only the first three party members are counted. Each equipped item that stacks with the
        // recipe adds one, whatever its stack size.
        for (int i = 0; i < world.PartyMembers.Count && i < 3; i++)
        {
            foreach (ItemObject hand in world.PartyMembers[i].Equipment.Values)
            {
                if (!hand.Destroyed && ItemRules.CanStack(hand, recipeItem))
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// The create panel's description: the skill-requirement label, the base skill's
    /// name and its required rank, a blank line, then the item's description.
    /// </summary>
    public static string CreateDescription(GameWorld world, ItemCreationRow row)
    {
        ItemRecipe recipe = row.Recipe;
        // Trailing whitespace is trimmed so the label ends right at the newline that follows it.
        string requirement = world.Data.Tlk.GetString(SkillRequiredStrRef).TrimEnd();
        return $"{requirement}\n{SkillName(world.Data, recipe.BaseSkill)} "
                + $"({recipe.RequiredRank.ToString(CultureInfo.InvariantCulture)})\n\n"
                + ItemDescription.Shown(world, row.Item);
    }

    /// <summary>A skill's display name.</summary>
    public static string SkillName(GameData data, Skill skill)
        => AbilityText.SkillName(data, (int)skill, skill.ToString());

    /// <summary>
    /// A station gui's texts keyed by their control tags, cached per game data.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GuiTexts(GameData data, ItemStationKind kind)
        => GuiTextCache
            .GetValue(data, static d => new GuiTextSet(d))
            .Of(kind);

    /// <summary>
    /// The cache is keyed weakly by the game data, so each GameData loaded reads its GUIs at most
    /// once. An entry goes away when its data is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<GameData, GuiTextSet> GuiTextCache = new();

    private sealed class GuiTextSet(GameData data)
    {
        private Dictionary<string, string>? _workbench;
        private Dictionary<string, string>? _lab;

        /// <summary>
        /// Each station's GUI is read lazily on its first request. The ??= has no lock, so
        /// concurrent first calls may each read the GUI.
        /// </summary>
        public IReadOnlyDictionary<string, string> Of(ItemStationKind kind) => kind == ItemStationKind.Lab
            ? _lab ??= Read(data, ItemCreationRules.GuiName(kind))
            : _workbench ??= Read(data, ItemCreationRules.GuiName(kind));

        private static Dictionary<string, string> Read(GameData data, string name)
        {
            Dictionary<string, string> texts = new(StringComparer.OrdinalIgnoreCase);
            GffFile? gui = data.TryReadGff(name, ResourceType.Gui);
            if (gui == null)
            {
                return texts;
            }

            foreach (GuiControl control in GuiFile.Read(gui).Root.DescendantsAndSelf())
            {
                // Only controls that have both text and a tag are kept. A later control with the
                // same tag, compared without regard to case, replaces the earlier one.
                if (control.Text is { } text && control.Tag.Length > 0)
                {
                    // A string reference of 0 or more is looked up in the talk table. A negative
                    // one means the control's own literal text is used.
                    texts[control.Tag] = text.StrRef >= 0
                        ? data.Tlk.GetString((uint)text.StrRef)
                        : text.Text;
                }
            }

            return texts;
        }
    }

    /// <summary>
    /// The station's recipe-group buttons' captions; a tag without text stands for itself.
    /// </summary>
    public static IReadOnlyList<string> GroupNames(GameData data, ItemStationKind kind)
    {
        IReadOnlyDictionary<string, string> texts = GuiTexts(data, kind);
        return Array.ConvertAll(
            kind == ItemStationKind.Lab
                ? new[] { "BTN_CREATE_HEALTH", "BTN_CREATE_STIMS", "BTN_CREATE_MINES", "BTN_CREATE_GRENADES" }
                : new[]
                {
                    "BTN_CREATE_ARMOR",
                    "BTN_CREATE_RANGED",
                    "BTN_CREATE_MELEE",
                    "BTN_CREATE_LIGHTSABER",
                    "BTN_CREATE_MISC",
                },
            tag => texts.GetValueOrDefault(tag, tag));
    }

    /// <summary>
    /// The workbench's breakdown filter buttons' captions.
    /// </summary>
    public static IReadOnlyList<string> FilterNames(GameData data)
    {
        IReadOnlyDictionary<string, string> texts = GuiTexts(data, ItemStationKind.Workbench);
        return Array.ConvertAll(
            ["BTN_BREAK_ALL", "BTN_BREAK_WEAPONS", "BTN_BREAK_ARMOR", "BTN_BREAK_USEABLE", "BTN_BREAK_MISC"],
            tag => texts.GetValueOrDefault(tag, tag));
    }
}

/// <summary>The outcome of a create or breakdown press.</summary>
public sealed record ItemCreationResult(
    ItemCreationMode Mode,
    ItemObject? Created,
    ItemObject? BrokenDown,
    int CounterChange,
    string? Sound);

/// <summary>The reading of a create or breakdown press before it is carried out.</summary>
public sealed record ItemCreationCheck(
    ItemCreationCheckKind Kind,
    ItemCreationRow Row,
    int StrRef = 0,
    int Limit = 0)
{
    /// <summary>Whether the press is refused.</summary>
    public bool Refused => Kind
        is ItemCreationCheckKind.SkillTooLow
            or ItemCreationCheckKind.NotEnough
            or ItemCreationCheckKind.HasUpgrades;
}
