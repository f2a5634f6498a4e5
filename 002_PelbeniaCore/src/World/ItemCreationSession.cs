using System.Globalization;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

// The open item creation station (`CreateItem.cpp`): its items, mode, limits and counter.
public sealed class ItemCreationSession
{
    public ItemStationKind Kind { get; }
    public string Table { get; }          // the recipe table in use
    public bool TableOverridden { get; }  // a workbench was given its table rather than using the default
    public CreatureObject Character { get; }
    public int YieldRank { get; }         // the active user's rank in the table's yield skill
    public float Factor { get; }          // the breakdown multiplier
    public bool CancelCloses { get; }     // the screen behind still has a way to send us away
    public int CancelStrRef => CancelCloses ? CommonStrRefs.Close : ItemCreationRules.BackStrRef;
    public IReadOnlyList<ItemRecipe> Recipes { get; }

    private readonly GameWorld _world;
    private readonly HashSet<string> _labTags; // the recipe tags a chemical station may break down
    private readonly List<ItemObject> _recipeItems = [];

    // `CreateItem(ItemType, table, mode)`: load the table, set up the counter and group, then show the recipes.
    public ItemCreationSession(GameWorld world, ItemStationKind kind, string table, CreatureObject? character,
                               bool cancelCloses = true)
    {
        _world = world;
        Kind = kind;
        // A lab always uses the chemical table, whatever table was passed; a workbench or other
        // station falls back to the default only when given an empty name.
        Table = kind == ItemStationKind.Lab ? "chemicalcreate"
              : table.Length > 0 ? table : "itemcreate";
        // Only a workbench with a non-empty table counts as overridden, and that switches which
        // table's labels limit what it may break down.
        TableOverridden = kind == ItemStationKind.Workbench && table.Length > 0;
        Character = character ?? world.Player;
        CancelCloses = cancelCloses;
        Recipes = ItemCreationRules.Recipes(world.Data, kind, Table);
        YieldRank = Character is not null
            ? CharacterRules.SkillRank(world, Character, ItemCreationRules.YieldSkill(kind))
            : 0;
        Factor = ItemCreationRules.Factor(YieldRank);
        // A lab reads the labels it may create; other stations read the labels excluded from or
        // allowed in breakdown, from the tutorial table when overridden.
        _labTags = kind == ItemStationKind.Lab
            ? ItemCreationRules.LabLabels(world.Data, "chemicalcreate", skipHiddenGroup: true)
            : ItemCreationRules.LabLabels(world.Data, TableOverridden ? "tutchemcreate" : "chemicalcreate", skipHiddenGroup: false);
        // `CreateItem::Enter()`: a counter with no value yet starts at zero (its owner's, so a
        // workbench reached while joined to a party counts the party's pool rather than the seat's).
        if (CounterOwner is { } owner && Counter < 0)
            SetCounter(owner, 0);
        // A lab starts in group 0, other stations in group 4.
        Group = kind == ItemStationKind.Lab ? 0 : 4;
        Show(ItemCreationMode.Create, keepIndex: false);
    }

    public ItemCreationMode Mode { get; private set; }
    public int Group { get; private set; }
    public BreakdownFilter Filter { get; private set; }
    public int GroupCount => ItemCreationRules.GroupCount(Kind);

    public IReadOnlyList<ItemCreationRow> Rows { get; private set; } = [];
    public int Selected { get; private set; } = -1;
    public ItemCreationRow? SelectedRow => Selected >= 0 && Selected < Rows.Count ? Rows[Selected] : null;

    // The check waiting on a "quantity over the limit" answer between two of these calls.
    public ItemCreationCheck? Pending { get; private set; }

    // The party leader, whose skills define the rows.
    public CreatureObject? Leader => _world.Leader;
    // The creature whose pool a workbench or chemistry lab spends: the party leader's while the
    // user is joined to a party (`objMgr.GetParty()->GetLeader()`), the user otherwise.
    private CreatureObject? CounterOwner => Leader ?? Character;

    // The player's component or chemical counter (`CreateItem::m_componentCount/m_chemicalCount`).
    public int Counter => CounterOwner is { } owner
        ? Kind == ItemStationKind.Lab ? _world.ChemicalsOf(owner) : _world.ComponentsOf(owner)
        : 0;

    private void SetCounter(CreatureObject owner, int value)
    {
        if (Kind == ItemStationKind.Lab)
            _world.SetItemChemicals(owner, value);
        else
            _world.SetItemComponents(owner, value);
    }

    public int SubtitleStrRef => Mode == ItemCreationMode.Create
        ? ItemCreationRules.CreateTitleStrRef : ItemCreationRules.BreakdownTitleStrRef;
    public int AcceptStrRef => Mode == ItemCreationMode.Create
        ? ItemCreationRules.CreateItemStrRef : ItemCreationRules.BreakdownItemStrRef;
    public int ToggleStrRef => Mode == ItemCreationMode.Create
        ? ItemCreationRules.ViewBreakdownStrRef : ItemCreationRules.ViewCreateableStrRef;
    public int CostLabelStrRef => Kind == ItemStationKind.Lab
        ? (Mode == ItemCreationMode.Create ? ItemCreationRules.ChemicalCostStrRef : ItemCreationRules.ChemicalValueStrRef)
        : (Mode == ItemCreationMode.Create ? ItemCreationRules.ComponentCostStrRef : ItemCreationRules.ComponentValueStrRef);

    // ----- commands -----

    // `OnToggleCreate`/`OnToggleBreakdown`: switching mode rebuilds the list and re-enables Create.
    public void SetMode(ItemCreationMode mode)
    {
        if (mode != Mode)
            Show(mode, keepIndex: false);
    }

    // `OnGroupShow`: pick the furniture/crafting group. Creating rebuilds the list; breakdown's doesn't.
    public bool SetGroup(int group)
    {
        // Out-of-range groups are rejected without changing anything.
        if (group < 0 || group >= GroupCount)
            return false;
        Group = group;
        // In breakdown mode the group is stored but the list is left as it is.
        if (Mode == ItemCreationMode.Create)
            Show(Mode, keepIndex: false);
        return true;
    }

    /// <summary>
    /// The double modulo keeps the result non-negative: from group 0 with direction -1 and 5
    /// groups, ((0-1)%5+5)%5 = 4, wrapping to the last group.
    /// </summary>
    public void StepGroup(int direction) => SetGroup(((Group + direction) % GroupCount + GroupCount) % GroupCount);

    // `OnFilter0..4`: show only one component grade while breaking furniture down.
    public bool SetFilter(BreakdownFilter filter)
    {
        // A lab has no grade filter, and only the five values 0 to 4 are accepted.
        if (Kind == ItemStationKind.Lab || (int)filter < 0 || (int)filter > 4)
            return false;
        Filter = filter;
        // In create mode the filter is stored for later but does not rebuild the list.
        if (Mode == ItemCreationMode.Breakdown)
            Show(Mode, keepIndex: false);
        return true;
    }

    public void StepFilter(int direction)
        => SetFilter((BreakdownFilter)((((int)Filter + direction) % 5 + 5) % 5));

    // `CreateItem::Refresh()`: the counters changed, so rebuild at the same position.
    public void Refresh() => Show(Mode, keepIndex: true);

    // Point the selection at a row. Returns false when nothing actually changed.
    public bool Select(int index)
    {
        // Selecting the current row reports false, so callers can skip redrawing.
        if (index < 0 || index >= Rows.Count || index == Selected)
            return false;
        Selected = index;
        return true;
    }

    public bool Step(int direction)
        => Rows.Count > 0 && Select(Math.Clamp(Selected + direction, 0, Rows.Count - 1));

    // `ShowRecipes`/`BreakDownList`. Keeping the index is `KeepCurrentItemSelected`.
    private void Show(ItemCreationMode mode, bool keepIndex)
    {
        int previous = Selected;
        Mode = mode;
        // Any rebuild drops a waiting confirmation, so an answer can never act on a row from a
        // list that no longer exists.
        Pending = null;
        Rows = mode == ItemCreationMode.Create ? BuildRecipes() : BuildBreakdown();
        // Keeping the index clamps the old selection into the new list, so after a breakdown
        // removes the last row the selection falls back to the new last row; a list that comes
        // back empty always leaves nothing selected (-1).
        Selected = Rows.Count == 0 ? -1 : keepIndex ? Math.Clamp(previous, 0, Rows.Count - 1) : 0;
        RowsChanged?.Invoke();
    }

    public event Action? RowsChanged;
    public event Action<ItemCreationResult>? Performed;

    private List<ItemCreationRow> BuildRecipes()
    {
        // The previews built for the last list are destroyed before new ones are made; without
        // this each rebuild would leave a full set of live prototype items behind.
        FreeRecipeItems();

        CreatureObject? leader = Leader;
        int leaderLevel = ItemCreationRules.LeaderLevel(leader);
        // With no leader the alignment band is taken from a neutral 50.
        int band = ItemCreationRules.AlignmentBand(leader?.GoodEvil ?? 50);

        var rows = new List<ItemCreationRow>();
        foreach (ItemRecipe recipe in Recipes)
        {
            int leaderRank = LeaderRank(recipe.BaseSkill);
            if (!ItemCreationRules.Listed(recipe, Group, leaderRank, leaderLevel, band))
                continue;

            // Creation needs a live item: the recipe's prototype, built from its template.
            ItemObject? item = ItemRules.Create(_world, recipe.Template, 0, null);
            // A recipe whose template yields no item is left out of the list entirely.
            if (item is null)
                continue;
            _recipeItems.Add(item);

            // `AddItemList` returns the recipe whose tag names this item; when it is missing the
            // log calls it a major data error, and the row still shows, enabled.
            ItemRecipe? byTag = Recipes.FirstOrDefault(r => string.Equals(r.MatchTag, item.Tag, StringComparison.OrdinalIgnoreCase));
            if (byTag is null)
                _world.Log("CreateItem::CreateItemEntry() -- Could not find a row for an item. Major error: " + item.Tag);
            // `DetermineItemPossible`: a recipe needs the leader's rank in its skill.
            bool enabled = byTag is null || LeaderRank(byTag.BaseSkill) >= byTag.RequiredRank;
            rows.Add(new ItemCreationRow(item, byTag ?? recipe, enabled));
        }
        return rows;
    }

    private List<ItemCreationRow> BuildBreakdown()
    {
        if (Character is null)
            return [];
        List<ItemObject> items = Kind == ItemStationKind.Lab
            ? ItemCreationRules.LabBreakdown(_world, Character, _labTags)
            : ItemCreationRules.WorkbenchBreakdown(_world, Character, Filter, _labTags);
        return items.ConvertAll(item => new ItemCreationRow(item, null, true));
    }

    // The leader's rank in a skill; `SkillRank` (`CreatureObject.cpp`).
    public int LeaderRank(Skill skill)
        => Leader is { } leader ? CharacterRules.SkillRank(_world, leader, skill) : 0;

    // ----- row detail -----

    // The `TotalComponentsRequired` of a row: a recipe's cost, or what a breakdown gives back.
    public int Cost(ItemCreationRow row)
        => row.Recipe is not null ? ItemCreationRules.Value(_world.Data, row.Item, Kind) : Yield(row.Item);

    // What the breakdown button gives back for the row's item.
    public int Yield(ItemObject item)
        => ItemCreationRules.Yield(ItemCreationRules.Value(_world.Data, item, Kind), Factor);

    // The selected row's stock figure: a recipe lists the item's copies in the inventory and
    // backpack (blank when they cannot be counted), an item to break down its stack size.
    public string Stock(ItemCreationRow row, Func<int, string> strings)
    {
        if (row.Recipe is not null)
        {
            int? count = Leader is { } leader ? ItemCreationRules.InInventory(_world, leader, row.Item) : null;
            return count is { } n ? n.ToString(CultureInfo.InvariantCulture) : "";
        }
        // An infinite item shows a fixed string instead of its stack size.
        return row.Item.Infinite ? strings(ItemCreationRules.InfiniteStrRef)
                                 : row.Item.StackSize.ToString(CultureInfo.InvariantCulture);
    }

    // The skill a recipe needs, whether the player has it and their rank. `null` for a breakdown.
    public (Skill Skill, string Name, int Rank, bool Enabled)? CurrentSkill(ItemCreationRow row)
        => row.Recipe is { } recipe
            ? (recipe.BaseSkill, ItemCreationRules.SkillName(_world.Data, recipe.BaseSkill),
               LeaderRank(recipe.BaseSkill), row.Enabled)
            : null;

    // The shown text of a row: the item's examining text for a breakdown, and for a recipe the
    // recipe's own paragraph with the mass lines its options can change.
    public string Description(ItemCreationRow row)
        => row.Recipe is null ? ItemDescription.Shown(_world, row.Item)
                              : ItemCreationRules.CreateDescription(_world, row);

    // ----- activating a row -----

    // Check a row and act on it at once when nothing needs asking; otherwise keep the question pending.
    public ItemCreationCheck Request(int index)
    {
        // A new request discards any earlier unanswered question first, so only the latest check
        // can ever be confirmed.
        Pending = null;
        ItemCreationCheck check = Check(index);
        if (check.Kind == ItemCreationCheckKind.Proceed)
            Complete(check.Row!);
        else if (check.Kind == ItemCreationCheckKind.Confirm)
            Pending = check;
        return check;
    }

    // The player's answer to a check that asked a question: carry it out only on yes.
    public bool Answer(bool yes)
    {
        // Returns false when nothing is waiting, so a stray yes or no after a rebuild or a second
        // answer does nothing.
        if (Pending is not { Row: { } row })
            return false;
        Pending = null;
        if (yes)
            Complete(row);
        return true;
    }

    // Whether the row can act, which message to show when it cannot and the limit it passes.
    // Breakdown has no skill check of its own.
    public ItemCreationCheck Check(int index)
    {
        // An index outside the list returns a None check with no message, which Request neither
        // performs nor keeps pending.
        if (index < 0 || index >= Rows.Count)
            return new(ItemCreationCheckKind.None, null, 0, 0);
        ItemCreationRow row = Rows[index];
        bool lab = Kind == ItemStationKind.Lab;

        if (Mode == ItemCreationMode.Create)
        {
            // The skill check comes first, so a row both unskilled and unaffordable reports the
            // skill message.
            if (!row.Enabled)
                return new(ItemCreationCheckKind.SkillTooLow, row, ItemCreationRules.SkillTooLowStrRef, 0);
            int required = ItemCreationRules.Value(_world.Data, row.Item, Kind);
            if (Counter < required)
                return new(ItemCreationCheckKind.NotEnough, row, lab ? ItemCreationRules.NotEnoughChemicalsStrRef
                                                                   : ItemCreationRules.NotEnoughComponentsStrRef, 0);
            int limit = ItemCreationRules.CreateLimit(Leader);
            return required <= limit
                ? new(ItemCreationCheckKind.Proceed, row, 0, 0)
                : new(ItemCreationCheckKind.Confirm, row,
                      lab ? ItemCreationRules.ConfirmCreateChemicalsStrRef : ItemCreationRules.ConfirmCreateComponentsStrRef, limit);
        }

        // Only workbench items are refused for installed upgrades; lab breakdowns skip this check.
        if (!lab && ItemCreationRules.HasInstalledUpgrades(row.Item))
            return new(ItemCreationCheckKind.HasUpgrades, row, ItemCreationRules.HasUpgradesStrRef, 0);
        int breakdownLimit = ItemCreationRules.BreakdownLimit(Leader);
        // The limit is compared against the value times the breakdown factor, while the yield
        // actually credited comes from ItemCreationRules.Yield, so the two figures are not
        // guaranteed to match.
        return ItemCreationRules.Value(_world.Data, row.Item, Kind) * Factor <= breakdownLimit
            ? new(ItemCreationCheckKind.Proceed, row, 0, 0)
            : new(ItemCreationCheckKind.Confirm, row,
                  lab ? ItemCreationRules.ConfirmBreakdownChemicalsStrRef : ItemCreationRules.ConfirmBreakdownComponentsStrRef, breakdownLimit);
    }

    // The full text of a confirmation or refusal: limits substitute into `<CUSTOM0>`.
    public string MessageText(ItemCreationCheck check)
        => check.StrRef == 0 ? ""
                             : _world.Data.Tlk.GetString((uint)check.StrRef)
                                 .Replace("<CUSTOM0>", check.Limit.ToString(CultureInfo.InvariantCulture),
                                          System.StringComparison.Ordinal);

    // ----- acting -----

    private void Complete(ItemCreationRow row)
    {
        if (Mode == ItemCreationMode.Create)
            Create(row);
        else
            Breakdown(row);
    }

    // Pay the counter, then place a copy of the recipe's result in the player's backpack and show
    // it on the inventory screen.
    private void Create(ItemCreationRow row)
    {
        // Creating needs both a leader to receive the item and an owner for the pool; without
        // either nothing is paid or made.
        if (Leader is not { } leader || CounterOwner is not { } owner)
            return;
        int cost = ItemCreationRules.Value(_world.Data, row.Item, Kind);
        // Counter is read again here rather than trusting the checked value; Check already refused
        // when it fell short of this cost.
        SetCounter(owner, Counter - cost);

        ItemObject result = ItemRules.Copy(_world, row.Item, row.Item.StackSize);
        ItemRules.AddToInventory(result, leader);
        // The acquisition notice is raised here only when the leader does not use the party
        // repository.
        if (!_world.UsesPartyRepository(leader))
            _world.ItemAcquired(result);
        if (_world.Trace) _world.Log($"[trace] item creation: {row.Item.Tag} created for {cost} {(Kind == ItemStationKind.Lab ? "chemicals" : "components")} (left {Counter})");
        Performed?.Invoke(new(ItemCreationMode.Create, Created: result, BrokenDown: null, CounterChange: -cost,
                              Sound: "gui_invadd"));
    }

    // Take the item apart into its counter, destroying the original (or one copy of its stack).
    private void Breakdown(ItemCreationRow row)
    {
        if (CounterOwner is not { } owner || row.Item.Destroyed)
            return;
        ItemObject item = row.Item;
        int yield = Yield(item);
        // The sum is widened to long before the cap, so a counter near int.MaxValue plus a large
        // yield clamps to 999999999 instead of wrapping negative.
        SetCounter(owner, (int)Math.Min((long)Counter + yield, 999999999L));
        // A stack gives up only one piece per breakdown; the rest stays in place and the row
        // remains with a smaller stack size after the rebuild.
        if (item.StackSize > 1)
        {
            // Split is assumed to succeed for a stack larger than one, hence the null-forgiving
            // operator.
            ItemObject piece = ItemRules.Split(_world, item, 1)!;
            _world.Destroy(piece);
        }
        else
        {
            // A single item is detached from its holder before being destroyed.
            ItemRules.Detach(item, _world);
            _world.Destroy(item);
        }
        if (_world.Trace) _world.Log($"[trace] item creation: {item.Tag} broken down for {yield} {(Kind == ItemStationKind.Lab ? "chemicals" : "components")} (now {Counter})");
        // The list is rebuilt after every breakdown because the item, or one of its stack, is
        // gone; the position is kept so the player stays near the same place.
        Show(Mode, keepIndex: true);
        Performed?.Invoke(new(ItemCreationMode.Breakdown, Created: null, BrokenDown: item,
                              CounterChange: yield, Sound: "gui_invdrop"));
    }

    // `CreateItem::Exit()`: the recipe previews die with the screen.
    public void Close()
    {
        // Close destroys only the recipe previews; items listed for breakdown belong to the
        // character and are untouched.
        FreeRecipeItems();
        Rows = [];
        Selected = -1;
        Pending = null;
    }

    private void FreeRecipeItems()
    {
        foreach (ItemObject item in _recipeItems)
            if (!item.Destroyed)
                _world.Destroy(item);
        _recipeItems.Clear();
    }
}
