/*
 * Gathers the creature template names a session should have ready, then reads each template's UTC
 * to work out how it is drawn. For merges three sources: creatures listed by placed encounters,
 * string constants in the module's compiled scripts that call CreateObject, and the same kind of
 * constants from scripts in every other resource source. Each name is kept only if a UTC resource
 * exists for it. All sets use ordinal ordering, so the result order is stable and repeated names
 * collapse. Looks then maps the gathered names to appearance, hand, head and alignment data.
 */
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// The creature templates a session needs on hand ahead of play.
public static class SpawnTemplates
{
    /// <summary>
    /// Equipment slot values matched against each Equip_ItemList entry's StructType in Looks.
    /// </summary>
    private const uint RightHand = 16;
    private const uint LeftHand = 32;
    private const uint Head = 1;

    /// <summary>
    /// Encountered and Scripted are already filtered to existing templates; SharedNames is not, so
    /// it goes through Existing here before the union.
    /// </summary>
    public static SortedSet<string> For(GameWorld world)
    {
        var heap = Encountered(world);
        heap.UnionWith(Scripted(world));
        heap.UnionWith(Existing(world.Data.Resources,
            SharedNames(world)));
        return heap;
    }

    // Named by the encounters already placed.
    public static SortedSet<string> Encountered(GameWorld world)
    {
        var heap = new SortedSet<string>(StringComparer.Ordinal);
        // Only encounter objects contribute here; other placed objects are skipped, and an
        // encounter creature whose ResRef has no UTC is dropped by AddIfTemplate.
        foreach (var placed in world.Objects)
        {
            if (placed is EncounterObject encounter)
            {
                foreach (var creature in encounter.Creatures)
                {
                    AddIfTemplate(world.Data.Resources, heap, creature.ResRef);
                }
            }
        }

        return heap;
    }

    // Named by what the module's scripts create through CreateObject.
    public static SortedSet<string> Scripted(GameWorld world)
        => Existing(world.Data.Resources, CreatedIn(world, world.Data.Resources.ModuleSources));

    // Named by scripts in every source that is not one of the module's own.
    public static SortedSet<string> SharedNames(GameWorld world)
    {
        var resources = world.Data.Resources;
        var module = resources.ModuleSources;
        // A source that is also in ModuleSources is left out, so this covers only scripts that
        // live outside the module.
        return CreatedIn(world, resources.Sources.Where(source => !module.Contains(source)));
    }

    // The names that resolve to a creature template.
    public static SortedSet<string> Existing(ResourceManager resources, IEnumerable<string> names)
    {
        var heap = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            AddIfTemplate(resources, heap, name);
        }

        return heap;
    }

    /// <summary>
    /// The result is every non-empty string constant in each matching script, not only the
    /// arguments to CreateObject, so callers must filter it through Existing.
    /// </summary>
    private static SortedSet<string> CreatedIn(GameWorld world,
        IEnumerable<IResourceSource> sources)
    {
        var heap = new SortedSet<string>(StringComparer.Ordinal);
        var resources = world.Data.Resources;
        var create = world.FunctionTable.Get("CreateObject");
        // Without a CreateObject entry in the global function table, no scripts are scanned and
        // the set comes back empty.
        if (create == null)
        {
            return heap;
        }

        var scanned = new HashSet<ResourceId>();
        foreach (var source in sources)
        {
            foreach (var id in source.Resources)
            {
                // Only NCS resources are read, and the scanned set makes an id that appears in
                // several sources be read once.
                if (id.Type != ResourceType.Ncs || !scanned.Add(id))
                {
                    continue;
                }

                var bytes = resources.TryRead(id);
                if (bytes == null)
                {
                    continue;
                }

                var functions = world.ScriptFunctionsOf(id.ResRef);
                // A script with its own function table uses that table's CreateObject index, or -1
                // if it has none, which skips the script; otherwise the global index applies.
                var at = functions != null ? functions.Get("CreateObject")?.Index ?? -1 : create.Index;
                // The cheap byte search rules out most scripts before the full parse.
                if (at < 0 || !HoldsCall(bytes, at))
                {
                    continue;
                }

                NcsProgram program;
                try
                {
                    program = NcsProgram.Read(bytes, id.ResRef, functions, resources.TextPage);
                }
                catch (InvalidDataException)
                {
                    // A script that fails to parse is skipped rather than aborting the whole scan.
                    continue;
                }

                // The parse confirms a real call, since the byte pattern alone can also match
                // unrelated data.
                if (program.CallsTo(at).Count == 0)
                {
                    continue;
                }

                foreach (var instruction in program.Instructions)
                {
                    if (instruction.Opcode == NcsOpcode.Constant
                        && instruction.Type == NcsType.String
                        && instruction.StringValue != null
                        && instruction.StringValue.Length > 0)
                    {
                        heap.Add(ResourceId.ResRefOf(instruction.StringValue));
                    }
                }
            }
        }

        return heap;
    }

    // A quick scan for the engine call's byte pattern — opcode 5, type 0, then the routine
    // index — before the script is read in full.
    private static bool HoldsCall(byte[] data, int routine)
    {
        ReadOnlySpan<byte> bytes = data;
        // The routine index is written high byte first and truncated to two bytes, so routine 300
        // gives the pattern 5, 0, 1, 44.
        ReadOnlySpan<byte> prefix = [5, 0, (byte)(routine >> 8), (byte)routine];
        return bytes.IndexOf(prefix) >= 0;
    }

    private static void AddIfTemplate(ResourceManager resources, SortedSet<string> templates, string resRef)
    {
        // An empty name is rejected before the lookup; the stored name goes through ResRefOf, so
        // the same template found in several ways lands once.
        if (resRef.Length > 0 && resources.Contains(new ResourceId(resRef, ResourceType.Utc)))
        {
            templates.Add(ResourceId.ResRefOf(resRef));
        }
    }

    // The models a creature is drawn with, named by each template's UTC.
    public static List<SpawnLook> Looks(GameData data, IEnumerable<string> templates)
    {
        var looks = new List<SpawnLook>();
        foreach (var template in templates)
        {
            // Templates without a readable UTC or a resolvable appearance produce no entry, so the
            // list can be shorter than the input.
            var utc = data.TryReadGff(template, ResourceType.Utc);
            if (utc == null)
            {
                continue;
            }

            var appearance = ObjectAppearance.ForCreature(data, utc.Root);
            if (appearance == null)
            {
                continue;
            }

            string? right = null;
            string? left = null;
            string? head = null;
            foreach (var entry in utc.Root.GetList("Equip_ItemList"))
            {
                // The head item is resolved before the slot filter below, and its model also
                // depends on the creature's tag, appearance type and gender.
                if (entry.StructType == Head)
                {
                    if (data.TryReadGff(entry.GetString("EquippedRes", ""), ResourceType.Uti) is { } uti)
                    {
                        head = HeadItems.ModelName(
                            data,
                            uti.Root.GetInt("BaseItem", 0),
                            uti.Root.GetInt("ModelVariation", 0),
                            utc.Root.GetString("Tag", ""),
                            utc.Root.GetInt("Appearance_Type", 0),
                            utc.Root.GetInt("Gender", 0),
                            appearance);
                    }

                    continue;
                }

                if (entry.StructType != RightHand && entry.StructType != LeftHand)
                {
                    continue;
                }

                if (data.TryReadGff(entry.GetString("EquippedRes", ""), ResourceType.Uti) is not { } item)
                {
                    continue;
                }

                var model = ItemRules.WeaponModel(
                    data,
                    item.Root.GetInt("BaseItem", 0),
                    item.Root.GetInt("ModelVariation", 0));
                // A weapon with no model leaves the hand as it was; if a slot appears twice, the
                // later entry with a model wins.
                if (model != null)
                {
                    if (entry.StructType == RightHand)
                    {
                        right = model;
                    }
                    else
                    {
                        left = model;
                    }
                }
            }

            // A missing Hologram reads as false and a missing GoodEvil reads as 50.
            looks.Add(new SpawnLook(
                template,
                appearance,
                right,
                left,
                utc.Root.GetInt("Hologram", 0) != 0,
                head,
                utc.Root.GetInt("GoodEvil", 50)));
        }

        return looks;
    }
}

// The models a creature template is drawn with.
public sealed record SpawnLook(
    string Template,
    ObjectModel Appearance,
    string? RightHand,
    string? LeftHand,
    bool Hologram = false,
    string? HeadItem = null,
    int GoodEvil = 50);
