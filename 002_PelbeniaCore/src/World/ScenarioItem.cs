/*
 * Converts between an ItemObject and a serializable record that stores only how the item differs
 * from its UTI template. Of exports the item: it copies template, stack and flags, then reads the
 * template from the game data or, failing that, from a module. It passes both item and template
 * through Fields to SetChanges, which keeps each field only where it differs. Create reverses this
 * by building an item from the template and then overwriting just the non-null fields. A null
 * field therefore means "same as the template", so both directions must resolve the same template.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// <see cref="ItemObject"/> in scenario shape: its template and stack size plus the
/// changes from its UTI.
/// </summary>
public sealed class ScenarioItem
{
    public string Template { get; set; } = "";
    public int Stack { get; set; } = 1;
    /// <summary>Omitted when false.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Dropable { get; set; }
    /// <summary>Omitted unless the item is stolen.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Stolen { get; set; }

    // Set where the item's UTI is not in the game data but in a module.
    public string? Module { get; set; }
    public bool? Identified { get; set; }
    public bool? Plot { get; set; }
    public int? Charges { get; set; }
    public int? Upgrades { get; set; }
    public int? UpgradeLevel { get; set; }
    public int[]? UpgradeSlots { get; set; }
    public List<ScenarioItemProperty>? Properties { get; set; }

    /// <summary>Turn this back into the instance it was exported from. Null when the
    /// template cannot be resolved.</summary>
    public ItemObject? Create(GameWorld world) {
        // The template is resolved the usual way first; a module .uti is read only when this gives
        // null and both Module and Template are non-empty.
        ItemObject? item = ItemRules.Create(world, Template, Stack);
        // A module can carry its own .uti, and a scenario can name it.
        if (item == null && Module is { Length: > 0 } templateModule
            && Template.Length > 0
            && ItemTemplateIndex.ReadModuleTemplate(world.Data.Install, templateModule, Template) is { } template) {
            item = ItemRules.Create(world, Template, template, Stack, null);
            // Recording the lower-cased module on the item lets a later export through Of find it
            // without the moduleOf callback.
            item.TemplateModule = templateModule.ToLowerInvariant();
        }
        if (item == null) {
            world.Log($"scenario item: no UTI '{Template}'{(Module is { Length: > 0 } ? $" here or in module {Module}" : "")}");
            return null;
        }
        // Dropable has no null form, so it is always applied; the nullable fields below change the
        // item only when the scenario carries them, and the template's values stand otherwise.
        item.Dropable = Dropable;
        if (Stolen is { } stolen) {
            item.Stolen = stolen;
        }
        if (Identified is { } identified) {
            item.Identified = identified;
        }
        if (Plot is { } plot) {
            item.Plot = plot;
        }
        if (Charges is { } charges) {
            item.Charges = charges;
        }
        if (Upgrades is { } upgrades) {
            item.Upgrades = upgrades;
        }
        if (UpgradeLevel is { } upgradeLevel) {
            item.UpgradeLevel = upgradeLevel;
        }
        if (UpgradeSlots is { } slots) {
            // Six slots; any the scenario does not list are empty.
            for (int i = 0; i < 6; i++) {
                // Example: slots [3, 7] become [3, 7, -1, -1, -1, -1]; entries past the sixth are
                // ignored.
                item.UpgradeSlots[i] = i < slots.Length ? slots[i] : -1;
            }
        }
        if (Properties is { } properties) {
            // A listed property list replaces the template's entirely rather than merging with it,
            // and an empty list leaves the item with none.
            item.Properties.Clear();
            item.Properties.AddRange(properties.Select(p => p.ToProperty()));
        }
        return item;
    }

    /// <summary>Export <paramref name="item"/>, writing only the changes from its UTI.</summary>
    public static ScenarioItem Of(GameWorld world, ItemObject item, Func<string, string?>? moduleOf = null) {
        // Stolen is written only when true, so a false value becomes null and Create leaves the
        // template's value in place.
        var scenarioItem = new ScenarioItem {
            Template = item.TemplateResRef,
            Stack = item.StackSize,
            Dropable = item.Dropable,
            Stolen = item.Stolen ? true : null,
        };
        // An empty template ref skips the lookup, leaving uti null so SetChanges writes every
        // field.
        GffStruct? uti = item.TemplateResRef.Length == 0
            ? null
            : world.Data.TryReadGff(item.TemplateResRef, ResourceType.Uti)?.Root;
        if (uti == null && item.TemplateResRef.Length > 0) {
            // Not in the game data: a template only a module holds.
            scenarioItem.Module = item.TemplateModule ?? moduleOf?.Invoke(item.TemplateResRef);
            if (scenarioItem.Module is { } m) {
                uti = ItemTemplateIndex.ReadModuleTemplate(world.Data.Install, m, item.TemplateResRef);
            }
        }
        scenarioItem.SetChanges(Fields.Of(item), uti is null ? null : Fields.Read(uti));
        return scenarioItem;
    }

    /// <summary>
    /// For callers holding a saved item struct rather than an ItemObject; both structs go through
    /// Fields.Read, so the comparison is like for like.
    /// </summary>
    internal void SetChanges(GffStruct saved, GffStruct? template)
        => SetChanges(Fields.Read(saved), template is null ? null : Fields.Read(template));

    private void SetChanges(Fields item, Fields? template) {
        // Comparing against a null template is a lifted comparison that always counts as
        // different, so with no template even a false Identified is written.
        if (item.Identified != template?.Identified) {
            Identified = item.Identified;
        }
        if (item.Plot != template?.Plot) {
            Plot = item.Plot;
        }
        if (item.Charges != template?.Charges) {
            Charges = item.Charges;
        }
        if (item.Upgrades != template?.Upgrades) {
            Upgrades = item.Upgrades;
        }
        if (item.UpgradeLevel != template?.UpgradeLevel) {
            UpgradeLevel = item.UpgradeLevel;
        }
        if (template is null || !item.UpgradeSlots.SequenceEqual(template.UpgradeSlots)) {
            UpgradeSlots = item.UpgradeSlots;
        }
        // Properties are compared without their Useable flag.
        if (template is null || !item.Properties.Select(p => p with { Useable = true })
            .SequenceEqual(template.Properties.Select(p => p with { Useable = true }))) {
            // Useable is forced to true on both sides, so a difference only in that flag does not
            // count; when anything else differs, the whole list is exported with each property's
            // real Useable.
            Properties = item.Properties.Select(ScenarioItemProperty.Of).ToList();
        }
    }

    /// <summary>
    /// The array and list members compare by reference in this record, which is why SetChanges
    /// compares them with SequenceEqual.
    /// </summary>
    private sealed record Fields(bool Identified, bool Plot, int Charges, int Upgrades,
        int UpgradeLevel, int[] UpgradeSlots, List<ItemProperty> Properties)
    {
        public static Fields Read(GffStruct s) {
            // A scratch ItemObject lets ItemRules.ReadUpgradeFields fill UpgradeLevel and
            // UpgradeSlots from the struct; the slots are then copied out.
            var upgraded = new ItemObject(0, "");
            ItemRules.ReadUpgradeFields(upgraded, s);
            // Missing fields take defaults here, e.g. Charges 50, so a template without Charges
            // and an item holding 50 charges compare equal and Charges is not exported.
            return new Fields(
                s.GetBool("Identified", false),
                s.GetBool("Plot", false),
                s.GetInt("Charges", 50),
                s.GetInt("Upgrades", 0),
                upgraded.UpgradeLevel,
                upgraded.UpgradeSlots.ToArray(),
                s.GetList("PropertiesList").Select(ItemRules.ReadProperty).ToList());
        }

        /// <summary>
        /// ToArray and ToList give the snapshot its own collections, so later changes to the item's
        /// slots or list do not alter it.
        /// </summary>
        public static Fields Of(ItemObject i)
            => new(i.Identified, i.Plot, i.Charges, i.Upgrades, i.UpgradeLevel,
                i.UpgradeSlots.ToArray(), i.Properties.ToList());
    }
}
