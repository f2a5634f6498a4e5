namespace Pelbenia.Core.World;

/// A player's request to open an item-station terminal. Scripts open the tabs a terminal
/// offers; a store's browse verb opens the same station for one item.
public sealed class ItemStationRequest
{
    public ItemStationRequest(ItemStationKind kind, ItemStationTabs tabs,
                              string recipeTable, CreatureObject character,
                              ItemObject item, ItemStationOrigin origin = ItemStationOrigin.Script,
                              string terminal = "", GameObject? caller = null)
    {
        Kind = kind;
        // A lab offers only the Create and Breakdown tabs, so an Upgrade bit passed in for a lab
        // is dropped here.
        Tabs = kind == ItemStationKind.Lab ? tabs & ItemStationTabs.CreateAndBreakdown : tabs;
        // A lab always reads the chemicalcreate table, whatever table the caller passed.
        RecipeTable = kind == ItemStationKind.Lab ? "chemicalcreate" : recipeTable;
        Character = character;
        Item = item;
        Origin = origin;
        Terminal = terminal;
        Caller = caller;
    }

    public ItemStationKind Kind { get; }
    public ItemStationTabs Tabs { get; }

    /// <summary>"tutitemcreate" for the tutorial bench, "chemicalcreate" for the lab; empty means itemcreate.</summary>
    public string RecipeTable { get; }

    /// <summary>The character at the terminal - usually the player; scripts may address another.</summary>
    public CreatureObject Character { get; }

    /// <summary>The one item the station opens on, when there is one.</summary>
    public ItemObject? Item { get; }

    public ItemStationOrigin Origin { get; }

    /// <summary>The terminal's dialog resref; empty when none was given.</summary>
    public string Terminal { get; }

    /// <summary>The placeable or door that opened this request, when it had one.</summary>
    public GameObject? Caller { get; }

    /// <summary>The creation or upgrade session for this request, once one is open.</summary>
    public ItemCreationSession? Creation { get; internal set; }

    /// <summary>
    /// Zero is never offered, and a combined tab counts only when every one of its bits is set.
    /// </summary>
    public bool Offers(ItemStationTabs tab) => (Tabs & tab) == tab && tab != 0;

    /// <summary>The tab that opens selected.</summary>
    public ItemStationTabs FirstTab => Offers(ItemStationTabs.Upgrade)
        ? ItemStationTabs.Upgrade : ItemStationTabs.Create;

    /// The terminal Help opens - the one whose dialog has the matching Intro and tabs.
    public string HelpTerminal => Terminal.Length > 0 ? Terminal : Kind == ItemStationKind.Lab
        ? ItemStationTerminals.LabTerminal
        : string.Equals(RecipeTable, "tutitemcreate", StringComparison.OrdinalIgnoreCase)
            ? ItemStationTerminals.TutorialTerminal
            : ItemStationTerminals.WorkbenchTerminal;

    /// <summary>
    /// An empty table prints as itemcreate and a missing character as player, matching how they are
    /// read elsewhere.
    /// </summary>
    public override string ToString() =>
        $"{Kind} [{Tabs}] table={(RecipeTable.Length > 0 ? RecipeTable : "itemcreate")} character={Character?.ToString() ?? "player"}" +
        (Item is not null ? $" item={Item}" : "") +
        (Terminal.Length > 0 ? " terminal=" + Terminal : "");
}

/// Identifies the item-station terminals - the bench and the lab.
public static class ItemStationTerminals
{
    /// The OnUsed script of a placeable that opens a station dialog.
    public const string UseScript = "a_compdlg";

    public const string WorkbenchTerminal = "workbnch";

    /// The tutorial bench.
    public const string TutorialTerminal = "workbnch_tut";

    /// <summary>
    /// Lookups in Terminals ignore case, so any casing of these resrefs maps to the same kind.
    /// </summary>
    public const string LabTerminal = "000_medstation";

    /// The lab dialog under its other resref.
    public const string UnplacedLabTerminal = "medstatn";

    /// Terminal resrefs mapped to their kind.
    public static readonly IReadOnlyDictionary<string, ItemStationKind> Terminals =
        new Dictionary<string, ItemStationKind>(StringComparer.OrdinalIgnoreCase)
        {
            [WorkbenchTerminal] = ItemStationKind.Workbench,
            [TutorialTerminal] = ItemStationKind.Workbench,
            [LabTerminal] = ItemStationKind.Lab,
            [UnplacedLabTerminal] = ItemStationKind.Lab,
        };

    /// <summary>The kind of station a dialog belongs to: its owner is a placeable whose
    /// OnUsed script is UseScript, the dialog is nested, and its resref is a known
    /// terminal.</summary>
    public static ItemStationKind? Identify(GameObject? owner, string resRef,
                                            Formats.Dialog.DialogFile dialog) =>
        owner is PlaceableObject placeable &&
        dialog.ConversationType == 1 &&
        string.Equals(placeable.Script("OnUsed"), UseScript, StringComparison.OrdinalIgnoreCase) &&
        Terminals.TryGetValue(resRef, out var kind) ? kind : null;

    /// A reply is a player action when either of its scripts is one of the station's
    /// action scripts.
    public static bool IsAction(Formats.Dialog.DialogNode reply) =>
        reply.Script.IsSet && ActionScripts.Contains(reply.Script.ResRef) ||
        reply.Script2.IsSet && ActionScripts.Contains(reply.Script2.ResRef);

    /// <summary>
    /// Matched without regard to case; a reply counts as an action if either of its two scripts is
    /// listed here.
    /// </summary>
    public static readonly IReadOnlySet<string> ActionScripts = new HashSet<string>(
        ["k_workbench_bd", "k_workbench_bdm", "k_workbench_tut", "k_workbench_t3", "k_medstation"],
        StringComparer.OrdinalIgnoreCase);
}
