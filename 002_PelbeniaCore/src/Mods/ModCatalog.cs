using System.Text.Json;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods.TslPatcher;
using Pelbenia.Core.Mods.Workshop;

namespace Pelbenia.Core.Mods;

/// <summary>
/// Every mod one game can run: Pelbenia's own (shipped with the program), then the player's mods
/// folder, then the downloaded Workshop items -- each folder read as it stands, a folder that
/// can't be read kept as an entry that says why.
/// </summary>
public sealed class ModCatalog
{
    /// <summary>The folder Pelbenia's own mods ship in, beside the program.</summary>
    public const string ShippedFolder = "mods";

    private ModCatalog(GameKind game, IReadOnlyList<ModEntry> entries)
    {
        Game = game;
        Entries = entries;
    }

    public GameKind Game { get; }

    /// <summary>Shipped entries first, then the player's, then the Workshop's, each in folder order.</summary>
    public IReadOnlyList<ModEntry> Entries { get; }

    /// <summary>The shipped mods' folder: the first of the folders searched from that has one.</summary>
    public static string? FindShipped(IEnumerable<string> searchFrom) =>
        searchFrom.Where(root => !string.IsNullOrEmpty(root))
            .Select(root => Path.Combine(root, ShippedFolder)).FirstOrDefault(Directory.Exists);

    /// <summary>The mods of one game: the shipped ones, the player's folder's and the installed Workshop items.</summary>
    public static ModCatalog Load(string? shipped, string? modsDirectory, GameKind game, IReadOnlyList<WorkshopItem>? workshop = null)
    {
        var entries = new List<ModEntry>();
        Read(entries, shipped, game, shipped: true);
        Read(entries, modsDirectory, game, shipped: false);
        return new ModCatalog(game, entries).WithWorkshop(game, workshop);
    }

    private static void Read(List<ModEntry> into, string? folder, GameKind game, bool shipped)
    {
        if (folder is null || !Directory.Exists(folder)) return;
        foreach (var dir in Directory.GetDirectories(folder).Order(StringComparer.Ordinal))
        {
            ModEntry entry;
            try
            {
                var mod = ModReader.Read(dir, shipped);
                // A mod for the other game isn't this game's to offer.
                if (!mod.Games.Contains(game)) continue;
                entry = new ModEntry(mod.Id, dir, mod, null, shipped) { BuildProblem = shipped ? null : TslPatchCache.FailureOf(dir) };
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
            {
                entry = new ModEntry(Path.GetFileName(dir), dir, null, e.Message, shipped);
            }
            // Ids are the mods' names in the settings and the saves: a second mod of one id can't run.
            if (into.Any(e => e.Id == entry.Id))
                entry = entry with { Mod = null, Problem = $"another mod has the id \"{entry.Id}\"" };
            into.Add(entry);
        }
    }

    /// <summary>This catalog with the installed Workshop items added as mods, in place of any it had.</summary>
    public ModCatalog WithWorkshop(GameKind game, IReadOnlyList<WorkshopItem>? installed)
    {
        var entries = Entries.Where(e => !e.IsWorkshop).ToList();
        foreach (var item in installed ?? [])
        {
            if (!item.IsInstalled) continue;
            var mod = WorkshopMods.ModFor(item);
            if (!mod.Games.Contains(game) || entries.Any(e => e.Id == mod.Id)) continue;
            entries.Add(new ModEntry(mod.Id, mod.Folder, mod, null, Shipped: false) { Workshop = item });
        }
        return new ModCatalog(game, entries);
    }

    /// <summary>The mods the settings turn on, in the order they load: the base mods by rank, the
    /// shipped mods that are on, then the rest in the load order; each with the submods the
    /// settings chose for it.</summary>
    public IReadOnlyList<Mod> Active(ModSettings settings)
    {
        var order = settings.LoadOrder.Where(ModLoadHints.IsBase).OrderBy(id => ModLoadHints.Rank(id))
            .Select(Find).OfType<ModEntry>()
            .Concat(Entries.Where(e => e.Shipped && ModChoices.IsOn(settings, e)))
            .Concat(settings.LoadOrder.Where(id => !ModLoadHints.IsBase(id)).Select(Find).OfType<ModEntry>().Where(e => !e.Shipped));
        return order.Where(e => e.Mod is not null).Select(e => e.Mod!).Distinct()
            .Select(m => settings.Submods.TryGetValue(m.Id, out var chosen) ? m with { ChosenSubmods = chosen } : m).ToList();

        ModEntry? Find(string id) => Entries.FirstOrDefault(e => e.Id == id);
    }

    /// <summary>The mods a run of the game loads: the settings' choice with the defaults for what
    /// was never answered -- the defaults alone with no settings.</summary>
    public IReadOnlyList<Mod> ForRun(ModSettings? settings) =>
        Active(ModChoices.WithUnansweredDefaults(this, settings ?? new ModSettings()));

    /// <summary>A check run's mods: the shipped mods on by default, then the content mods.</summary>
    public IReadOnlyList<Mod> ForCheckRun(IReadOnlyList<Mod> content) =>
        Entries.Where(e => e.Shipped && e.Mod is { DefaultOn: true } && content.All(c => c.Id != e.Id))
            .Select(e => e.Mod!).Concat(content).ToList();
}
