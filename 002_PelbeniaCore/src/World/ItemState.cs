using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// Everything an inventory row may carry beyond a bare ResRef: the stack, the charge count,
/// the owner flags, and the Stolen flag.
/// </summary>
public sealed record ItemState(string Template, int StackSize = 1, int Charges = 0,
    bool Plot = false, bool NonEquippable = false, bool Dropable = false, bool NewItem = false,
    bool Stolen = false) {

    /// <summary>The raw Inventory struct this state came from, if any: an instance item's
    /// whole struct travels with the state.</summary>
    public GffStruct? Source { get; init; }

    /// <summary>This instance's state: its own stack, charges and flags, and its inventory
    /// struct when it lives in a world, or its own source when it names no template.</summary>
    public static ItemState Of(ItemObject item) => new(item.TemplateResRef, item.StackSize,
            item.Charges, item.Plot, item.NonEquippable, item.Dropable, item.NewItem, item.Stolen) {
        Source = item.World is { } world ? ModuleSave.InventoryEntry(world, item)
            : item.TemplateResRef.Length == 0 ? item.Source : null,
    };

    /// <summary>
    /// Builds the item from its source struct or its template, lays the state over it, and
    /// adds it to <paramref name="owner"/>'s inventory when one is given.
    /// </summary>
    public ItemObject? Create(GameWorld world, GameObject? owner) {
        // A source struct takes priority over the template, keeping an instance item's whole data;
        // its ObjectId is removed first.
        ItemObject? built = Source != null
            ? ItemRules.FromInstance(world, WithoutId(Source), Template)
            : ItemRules.Create(world, Template, StackSize);
        if (built == null)
            return null;
        // The carried state overwrites whatever the source or template set, so the saved stack,
        // charges and flags always win.
        built.StackSize = StackSize;
        built.Charges = Charges;
        built.Plot = Plot;
        built.NonEquippable = NonEquippable;
        built.Dropable = Dropable;
        built.NewItem = NewItem;
        built.Stolen = Stolen;
        // The item is built and returned even when there is no owner; with no owner it is simply
        // not placed in an inventory.
        if (owner != null)
            ItemRules.AddToInventory(built, owner, false, false, true);
        return built;
    }

    /// <summary>
    /// The template stays empty because the struct itself is the source. Stacks below 1 become 1,
    /// and a missing Charges field reads as 50.
    /// </summary>
    public static ItemState FromSaved(GffStruct s) => new("",
        Math.Max(1, s.GetInt("StackSize", 1)), s.GetInt("Charges", 50),
        s.GetBool("Plot"), s.GetBool("NonEquippable"), s.GetBool("Dropable"),
        s.GetBool("NewItem"), s.GetBool("Stolen")) { Source = s };

    /// <summary>The merged struct minus its ObjectId: two live copies of one piece would
    /// otherwise share the save's id.</summary>
    private static GffStruct WithoutId(GffStruct source) {
        // Merging into a fresh struct means removing ObjectId never touches the caller's source
        // struct.
        GffStruct merged = AreaPopulator.Merge(null, source);
        merged.Remove("ObjectId");
        return merged;
    }
}

/// <summary>
/// A live effect as it carries across a game save, with its timings moved onto the
/// world's absolute clock.
/// </summary>
public sealed record CarriedEffect(Effect Effect, double ExpiresAt, double AppliedAt, double LastTickAt) {

    /// <summary>
    /// The creature's kept effects: equipment effects and effects not exposed are left out.
    /// </summary>
    public static List<CarriedEffect> Of(GameWorld world, CreatureObject c) {
        // Equipped effects are left out here, since they come back with the equipment rather than
        // from this list.
        List<CarriedEffect> carried = [];
        foreach (Effect e in c.Effects)
            if (Kept(e)) {
                Effect copy = e.Copy();
                // Child links are cut so the copy doesn't pull in live effects from the old world.
                copy.Child1 = copy.Child2 = null;
                // Times are stored as TimeOrigin plus the relative time. Example: origin 1000 and
                // expiry 30 store 1030, which stays correct after a reload with a new origin.
                carried.Add(new CarriedEffect(copy, world.TimeOrigin + e.ExpiresAt, world.TimeOrigin + e.AppliedAt,
                    world.TimeOrigin + e.LastTickAt));
            }
        return carried;
    }

    internal static bool Kept(Effect effect) => effect.Exposed && effect.DurationType != EffectDuration.Equipped;
}
