using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Game;

public sealed class ItemTemplateIndex
{
    private readonly IReadOnlyDictionary<string, string> _global;
    private readonly Func<string, IReadOnlyDictionary<string, string>>? _moduleIndex;
    private readonly Func<IReadOnlyList<string>>? _allModules;
    private readonly Func<string, string, GffStruct?>? _readTemplate;
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _modules = new(StringComparer.OrdinalIgnoreCase);

    public ItemTemplateIndex(
        IReadOnlyDictionary<string, string> global,
        Func<string, IReadOnlyDictionary<string, string>>? moduleIndex = null,
        Func<IReadOnlyList<string>>? allModules = null,
        Func<string, string, GffStruct?>? readTemplate = null)
    {
        // Copied with a case-insensitive comparer, so lookups ignore case whatever comparer the
        // caller's dictionary used.
        _global = new Dictionary<string, string>(global, StringComparer.OrdinalIgnoreCase);
        _moduleIndex = moduleIndex;
        _allModules = allModules;
        _readTemplate = readTemplate;
    }

    /// <summary>A blueprint's root struct, read from the indexed global content or else from the given module.</summary>
    public GffStruct? Template(string template, string? module) => _readTemplate?.Invoke(template, module);

    /// <summary>A UTI blueprint from a module's own archives, or null when it is not there.</summary>
    public static GffStruct? ReadModuleTemplate(GameInstall install, string module, string resRef)
    {
        var key = new ResourceId(resRef, ResourceType.Uti);
        List<ArchiveFile> sources = [];
        try
        {
            OpenModule(install, module, sources);
            foreach (var source in sources)
            {
                var bytes = source.TryRead(key);
                if (bytes is not null)
                    return GffFile.Read(bytes, install.TextPage).Root;
            }

            return null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
        finally
        {
            // Archives opened before a failure are disposed too, since OpenModule adds each one as
            // soon as it is opened.
            foreach (var source in sources)
                source.Dispose();
        }
    }

    /// <summary>Everything a module contains, in priority order — its .mod, or its .rim beside its _s.rim.</summary>
    private static void OpenModule(GameInstall install, string module, List<ArchiveFile> sources)
    {
        // A .mod replaces both .rim files, so when one exists the .rim files are never opened.
        if (install.Resolve($"modules/{module}.mod") is { } mod)
            sources.Add(ErfFile.Open(mod));
        else
        {
            if (install.Resolve($"modules/{module}.rim") is { } rim)
                sources.Add(RimFile.Open(rim));
            if (install.Resolve($"modules/{module}_s.rim") is { } dynamic)
                sources.Add(RimFile.Open(dynamic));
        }
    }

    /// <summary>The blueprint an item's Tag names, or null when no blueprint carries it.</summary>
    public string? Resolve(string tag, string? module) => Find(tag, module)?.Template;

    /// <summary>The blueprint an item's Tag names and the module that carries it, or null when none does.</summary>
    public (string Template, string? Module)? Find(string tag, string? module)
    {
        // An empty Tag never matches, because Index skips blueprints whose Tag is empty.
        if (tag.Length == 0)
            return null;
        if (_global.TryGetValue(tag, out var global))
            return (global, null);
        if (_moduleIndex is null)
            return null;
        // A hit in the current module returns a null module, since the caller already knows which
        // one it asked about.
        if (module is not null && Module(module).TryGetValue(tag, out var local))
            return (local, null);
        // Other modules only when this one has none.
        foreach (var other in _allModules?.Invoke() ?? [])
            if (!other.Equals(module, StringComparison.OrdinalIgnoreCase)
                && Module(other).TryGetValue(tag, out var remote))
                return (remote, other);
        return null;
    }

    /// <summary>
    /// A module's index is built once per name, ignoring case, and kept for the life of this
    /// object, so later edits to its archives are not seen.
    /// </summary>
    private IReadOnlyDictionary<string, string> Module(string module) =>
        _modules.TryGetValue(module, out var index) ? index : _modules[module] = _moduleIndex!(module);

    /// <summary>An index of an install's blueprints outside its modules, with each module's own blueprints
    /// indexed when first asked for.</summary>
    public static ItemTemplateIndex ForInstall(GameInstall install, ResourceManager resources)
    {
        // The blueprints of everything but the modules, reachable by name from any module.
        var uti = new HashSet<ResourceId>(resources.Sources.SelectMany(source => source.Resources)
            .Where(id => id.Type == ResourceType.Uti));
        // Only ids whose winning copy comes from outside a module count as global, so a module
        // copy that overrides an install blueprint is indexed with its module.
        var globalIds = uti.Where(id => resources.Find(id) is { Priority: not ResourcePriority.Module }).ToHashSet();

        var index = Index(globalIds, resources.TryRead);
        // The module list is fetched on first use and then reused by every later lookup.
        IReadOnlyList<string>? modules = null;
        return new ItemTemplateIndex(
            index,
            moduleIndex: module => ModuleIndex(install, module, globalIds),
            allModules: () => modules ??= install.ListModules(),
            readTemplate: (template, module) =>
            {
                var key = new ResourceId(template, ResourceType.Uti);
                // Global blueprints are read through the resource manager; anything else is looked
                // for only in the named module, and a null module gives null.
                if (globalIds.Contains(key))
                    try { var bytes = resources.TryRead(key); return bytes is not null ? GffFile.Read(bytes, resources.TextPage).Root : null; }
                    catch (InvalidDataException) { return null; }

                return module is not null ? ReadModuleTemplate(install, module, template) : null;
            });
    }

    /// <summary>A module's own blueprints, keyed by Tag; those also in the global content are left out.</summary>
    private static IReadOnlyDictionary<string, string> ModuleIndex(GameInstall install, string module, IReadOnlySet<ResourceId> global)
    {
        List<ArchiveFile> sources = [];
        try
        {
            OpenModule(install, module, sources);
            var ids = sources.SelectMany(s => s.Resources)
                .Where(id => id.Type == ResourceType.Uti && !global.Contains(id)).Distinct();
            // The first archive that holds the id wins, which follows the .rim before _s.rim order
            // that OpenModule keeps.
            return Index(ids, id => sources.Select(s => s.TryRead(id)).FirstOrDefault(b => b is not null));
        }
        finally
        {
            foreach (var source in sources)
                source.Dispose();
        }
    }

    /// <summary>
    /// Blueprints are visited in ordinal ResRef order, so among several that share a Tag and none
    /// named after it, the first ResRef keeps the Tag.
    /// </summary>
    private static Dictionary<string, string> Index(IEnumerable<ResourceId> ids, Func<ResourceId, byte[]?> read)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var id in ids.OrderBy(i => i.ResRef, StringComparer.Ordinal))
        {
            list.Add(id.ResRef);
            string tag;
            try
            {
                var bytes = read(id);
                if (bytes is null)
                    continue;
                tag = GffFile.Read(bytes).Root.GetString("Tag");
            }
            catch (InvalidDataException)
            {
                // A template we cannot read is simply not indexed.
                continue;
            }
            if (tag.Length == 0)
                continue;
            // A blueprint whose ResRef equals the Tag wins over one that merely shares the Tag.
            if (!index.TryGetValue(tag, out var existing) || (!existing.Equals(tag, StringComparison.OrdinalIgnoreCase)
                                                              && id.ResRef.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                index[tag] = id.ResRef;
        }
        // Every blueprint also resolves by its own ResRef, unless a Tag already claims it.
        foreach (var resRef in list)
            index.TryAdd(resRef, resRef);
        return index;
    }
}
