using System.Collections.Concurrent;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.Resources;

/// <summary>
/// Holds every mount in one list, kept sorted highest priority first, so the first source that
/// lists an id is the one that wins.
/// </summary>
public sealed class ResourceManager : IDisposable
{
    public const string DefaultTexturePack = "swpc_tex_tpa.erf";

    private readonly object _lock = new();
    /// <summary>
    /// Every read and write of this list goes under _lock, and each entry records whether disposing
    /// its source falls to this manager.
    /// </summary>
    private readonly List<Entry> _sources = [];

    // Modules replace their static RIM as a unit, so whatever loaded before must go.
    private readonly HashSet<IResourceSource> _replacedModule = new();
    /// <summary>
    /// The installed copies of the current module's archives, opened only when a patcher is set and
    /// some archive is replaced; TryReadVanilla reads these first.
    /// </summary>
    private readonly List<IResourceSource> _moduleOriginals = [];
    /// <summary>
    /// Ids already logged as listed but unreadable, so each one is reported at most once for the
    /// manager's lifetime.
    /// </summary>
    private readonly HashSet<ResourceId> _vanished = new();

    public string? TexturePack { get; private set; }
    private Entry? _qualityPack; // the first pack we mounted; the Texture Pack option swaps it out

    /// <summary>Points the Texture Pack mount at another file in <c>TexturePacks/</c> –
    /// its priority slot is held. Returns whether the mount changed.</summary>
    public bool SetTexturePack(GameInstall install, string pack)
    {
        if (string.Equals(pack, TexturePack, StringComparison.OrdinalIgnoreCase))
            return false;
        var path = install.Resolve($"TexturePacks/{pack}");
        if (path is null)
            return false;

        var source = ErfFile.Open(path);
        lock (_lock)
        {
            var entry = new Entry(source, ResourcePriority.TexturePack);
            // Replacing the entry at the old pack's index keeps its place among the other
            // TexturePack mounts, which a fresh AddSource would not.
            var at = _qualityPack is null ? -1 : _sources.IndexOf(_qualityPack);
            if (at >= 0)
            {
                // A pack mounted with owned false is left open, because its owner disposes it.
                if (_qualityPack!.Owned && _qualityPack.Source is IDisposable gone)
                    gone.Dispose();
                _sources[at] = entry;
            }
            else
            {
                // Without an earlier quality pack, the new one goes after the existing TexturePack
                // mounts, the same as AddSource would place it.
                var before = _sources.FindIndex(e => e.Priority < ResourcePriority.TexturePack);
                _sources.Insert(before < 0 ? _sources.Count : before, entry);
            }
            _qualityPack = entry;
            TexturePack = pack;
        }
        return true;
    }

    /// <summary>
    /// Returns a snapshot copy, so callers can enumerate it while other threads mount or unmount.
    /// </summary>
    public IReadOnlyList<IResourceSource> Sources { get { lock (_lock) return _sources.Select(e => e.Source).ToList(); } }

    public IReadOnlyList<IResourceSource> ModuleSources
    {
        get { lock (_lock) return _sources.Where(e => e.Priority == ResourcePriority.Module).Select(e => e.Source).ToList(); }
    }

    public string? CurrentModule { get; private set; }
    public bool ModuleHasStaticRim { get; private set; }

    /// <summary>The Pelbenia-made mod layer. Reads of resources it edits get routed through it
    /// in TryRead. Null when nothing's installed.</summary>
    public ModPatcher? Patcher { get; set; }

    /// <summary>The mods folder, as its own mount. Null when no stack is installed.</summary>
    public ModAssetsSource? ModAssets { get; private set; }

    /// <summary>The base data plus the override folder and any mod folders, mounted at override priority.</summary>
    public static ResourceManager ForInstall(GameInstall install)
    {
        var manager = ForBaseData(install);
        // If any mount fails, the whole manager is disposed so that the archives already opened
        // are not leaked.
        try
        {
            // The overrides still rank below the mods – a mod's change is what should reach the game.
            manager.TalkTableLanguage = install.DialogLanguage;
            // This is set after TalkTableLanguage, because that setter clears _textPage.
            manager._textPage = install.TextPage;
            manager.AddSource(
                new DirectorySource(install.OverridePath, SearchOption.TopDirectoryOnly, install.FileFilter is null ? null : install.IsVisible),
                ResourcePriority.Override);
            // The mod folders are added after the override folder at the same priority, so they
            // sit below it in the list.
            if (install.ModFolders.Count > 0)
                manager.AddSource(manager.ModAssets = new ModAssetsSource(install.ModFolders), ResourcePriority.Override);
            return manager;
        }
        catch
        {
            manager.Dispose();
            throw;
        }
    }

    /// <summary>Points the running game at another set of mod folders without restarting it –
    /// the mount ranks where it always did, nothing under it reloads. The patcher then covers the new set.</summary>
    public void SwitchMods(ModPatcher? patcher, IReadOnlyList<string> folders)
    {
        var assets = folders.Count > 0 ? new ModAssetsSource(folders) : null;
        lock (_lock)
        {
            var old = ModAssets;
            // The mod mount is found by reference, so the override folder sharing its priority is
            // never taken for it.
            var at = old is null ? -1 : _sources.FindIndex(e => ReferenceEquals(e.Source, old));
            if (at >= 0)
                _sources.RemoveAt(at);

            ModAssets = assets;
            if (assets is not null)
            {
                // The new mount goes back into the old mount's index, so its order against the
                // override folder is unchanged.
                if (at >= 0)
                    _sources.Insert(at, new Entry(assets, ResourcePriority.Override));
                else
                    AddSource(assets, ResourcePriority.Override);
            }

            Patcher = patcher;
            TalkTable = null; // the lines behind the talk table's IDs just changed
        }
    }

    /// <summary>The installation's own mounts – chitin.key's archives, <c>patch.erf</c>, and the
    /// game's texture packs – in their fixed roles. <see cref="ForInstall"/> adds the overrides
    /// and the mod folders on top.</summary>
    public static ResourceManager ForBaseData(GameInstall install)
    {
        var manager = new ResourceManager();
        try
        {
            manager.AddSource(ChitinSource.Open(install.RootPath, install.ChitinKeyPath), ResourcePriority.Chitin);

            var patch = install.Resolve("patch.erf");
            if (patch is not null)
                manager.AddSource(ErfFile.Open(patch), ResourcePriority.Patch);

            // The quality pack; the Texture Pack option swaps it for another file in its folder.
            var pack = install.Resolve("TexturePacks/swpc_tex_tpa.erf");
            if (pack is not null)
            {
                var source = ErfFile.Open(pack);
                manager.AddSource(source, ResourcePriority.TexturePack);
                // The entry is looked up again, because AddSource builds the Entry internally and
                // _qualityPack must be that same instance for IndexOf to match later.
                manager._qualityPack = manager._sources.First(e => ReferenceEquals(e.Source, source));
                manager.TexturePack = DefaultTexturePack;
            }

            // The GUI texture pack, when present.
            var gui = install.Resolve("TexturePacks/swpc_tex_gui.erf");
            if (gui is not null)
                manager.AddSource(ErfFile.Open(gui), ResourcePriority.TexturePack);

            return manager;
        }
        catch
        {
            manager.Dispose();
            throw;
        }
    }

    /// <summary>The mounted TSL layer; null when none is.</summary>
    public TslLayer? TslLayer { get; private set; }

    /// <summary>Mounts the layer's sources at <see cref="ResourcePriority.TslLayer"/>.</summary>
    public void MountTslLayer(TslLayer layer)
    {
        lock (_lock)
        {
            if (TslLayer is not null)
                throw new InvalidOperationException("A TSL layer is already mounted.");

            TslLayer = layer;
            var sources = layer.SourcesFor(this);
            // The sources are added in reverse, because AddSource puts each one ahead of earlier
            // equal-priority entries, so sources[0] ends up first.
            for (var i = sources.Count - 1; i >= 0; i--)
                AddSource(sources[i], ResourcePriority.TslLayer, owned: false); // the layer disposes these
        }
    }

    /// <summary>Dismounts the layer and every source riding at its priority.</summary>
    public void UnmountTslLayer()
    {
        TslLayer? gone;
        lock (_lock)
        {
            gone = TslLayer;
            _sources.RemoveAll(e => e.Priority == ResourcePriority.TslLayer);
            TslLayer = null;
        }
        // The layer is disposed outside the lock, and it is the layer that disposes the sources it
        // handed out.
        gone?.Dispose();
    }

    /// <summary>Whether <paramref name="id"/> exists at a priority above <see cref="ResourcePriority.TslLayer"/>'s,
    /// or is made by a Pelbenia mod, so the layer must not write it.</summary>
    internal bool ContainsAboveTslLayer(ResourceId id)
    {
        lock (_lock)
            foreach (var e in _sources)
            {
                // The list is sorted highest first, so the first entry at or below the layer ends
                // the search.
                if (e.Priority <= ResourcePriority.TslLayer)
                    break; // sorted, highest first

                if (e.Source.Contains(id))
                    return true;
            }

        return Patcher?.Makes(id) == true;
    }

    /// <summary>The source to compile <paramref name="functions"/>'s scripts with, as the highest
    /// mount carrying one. Null when no mount carries a compiler.</summary>
    public IForeignScriptSource? ForeignScriptSourceOf(EngineFunctionTable functions)
    {
        lock (_lock)
            foreach (var e in _sources)
                if (e.Source is IForeignScriptSource foreign && foreign.Compiles(functions))
                    return foreign;

        return null;
    }

    public void AddSource(IResourceSource source, ResourcePriority priority, bool owned = true)
    {
        lock (_lock)
        {
            // A new source goes before the first entry of equal or lower priority, so the most
            // recently added source wins among equals.
            var index = _sources.FindIndex(e => e.Priority <= priority);
            _sources.Insert(index < 0 ? _sources.Count : index, new Entry(source, priority, owned));
        }
    }

    /// <summary>Loads <paramref name="moduleName"/> – its stacked <c>&lt;name&gt;.mod</c> ERFs where
    /// any exist, otherwise the <c>&lt;name&gt;.rim</c> plus its <c>_s.rim</c> sibling (and, for TSL,
    /// its <c>_dlg.erf</c>). Archives other than the installed ones count as replaced; with a patcher
    /// set, the installed originals are opened beside them for clean reads.</summary>
    public void LoadModule(GameInstall install, string moduleName)
    {
        var modulesPath = install.ModulesPath ?? throw new DirectoryNotFoundException("The install has no modules directory.");

        var modSources = new List<IResourceSource>();
        var replaced = new List<IResourceSource>();
        var originals = new List<IResourceSource>();
        var hasStaticRim = false;
        try
        {
            var mods = install.ResolveStacked($"modules/{moduleName}.mod");
            // Stacked .mod files are walked from the end for the same reason as in MountTslLayer,
            // so mods[0] ranks highest. Every .mod file counts as replaced.
            if (mods is not null && mods.Count > 0)
            {
                for (var i = mods.Count - 1; i >= 0; i--)
                {
                    modSources.Add(ErfFile.Open(mods[i]));
                    replaced.Add(modSources[^1]);
                }
            }
            else
            {
                var rimName = $"modules/{moduleName}.rim";
                var rimPath = install.Resolve(rimName) ?? throw new FileNotFoundException($"Module '{moduleName}' not found in '{modulesPath}'.");

                // A TSL module's conversation archive rides with it.
                if (install.Game == GameKind.TSL)
                {
                    var conversationName = $"modules/{moduleName}_dlg.erf";
                    var conversations = install.ResolveStacked(conversationName);
                    for (var i = conversations.Count - 1; i >= 0; i--)
                    {
                        modSources.Add(ErfFile.Open(conversations[i]));
                        // A conversation archive counts as replaced only when its resolved path
                        // differs from the installed one.
                        if (conversations[i] != install.ResolveInstalled(conversationName))
                            replaced.Add(modSources[^1]);
                    }
                }

                modSources.Add(RimFile.Open(rimPath));
                if (rimPath != install.ResolveInstalled(rimName))
                    replaced.Add(modSources[^1]);

                var staticRimName = $"modules/{moduleName}_s.rim";
                var staticRimPath = install.Resolve(staticRimName);
                if (staticRimPath is not null)
                {
                    modSources.Add(RimFile.Open(staticRimPath));
                    hasStaticRim = true;
                    if (staticRimPath != install.ResolveInstalled(staticRimName))
                        replaced.Add(modSources[^1]);
                }
            }

            // The installed originals are needed only to give the patcher clean reads against
            // replaced archives.
            if (replaced.Count > 0 && Patcher is not null)
                originals = OpenInstalledModule(install, moduleName);
        }
        catch
        {
            // Nothing has been mounted yet, so everything opened so far is disposed here.
            foreach (var disposable in modSources.Concat(originals).OfType<IDisposable>())
                disposable.Dispose();
            throw;
        }

        lock (_lock)
        {
            // The files are opened before the lock is taken, so slow I/O never blocks readers. The
            // swap of the old module for the new one then happens as one step under the lock.
            UnloadModuleLocked();
            foreach (var source in modSources)
                AddSource(source, ResourcePriority.Module);
            _replacedModule.UnionWith(replaced);
            _moduleOriginals.AddRange(originals);
            CurrentModule = moduleName;
            ModuleHasStaticRim = hasStaticRim;
        }
    }

    /// <summary>Opens the installation's own archives for <paramref name="moduleName"/>,
    /// bypassing any mod that replaces them.</summary>
    public static List<IResourceSource> OpenInstalledModule(GameInstall install, string moduleName)
    {
        List<IResourceSource> opened = [];

        var rimInstalled = install.ResolveInstalled($"modules/{moduleName}.rim");
        if (rimInstalled is not null)
            opened.Add(RimFile.Open(rimInstalled));

        var staticInstalled = install.ResolveInstalled($"modules/{moduleName}_s.rim");
        if (staticInstalled is not null)
            opened.Add(RimFile.Open(staticInstalled));

        if (install.Game == GameKind.TSL && install.ResolveInstalled($"modules/{moduleName}_dlg.erf") is { } conversation)
            opened.Add(ErfFile.Open(conversation));
        return opened;
    }

    public void UnloadModule()
    {
        lock (_lock)
            UnloadModuleLocked();
    }

    public bool Contains(ResourceId id) =>
        Locate(id) is not null || Patcher is { } patcher && (patcher.Makes(id) || patcher.MakesFromOtherGame(id, TslLayer));

    /// <summary>Supplies the talk table that mod reads resolve strings against; reset when the mods switch.</summary>
    public Func<TlkFile?>? TalkTable { get; set; }

    public ModReadContext ModContext => new(TslLayer, TryReadVanilla,
        TalkTable, TalkTableLanguage, TextPage);

    /// <summary>The language of the install's own talk table. Setting it drops the install's
    /// text page, so <see cref="TextPage"/> falls back to the language's own page.</summary>
    public int? TalkTableLanguage { get => _talkTableLanguage; internal set { _talkTableLanguage = value; _textPage = null; } }
    private int? _talkTableLanguage;

    /// <summary>The page raw game strings decode with: the install's own, or – before one is
    /// named – the language's legacy page.</summary>
    public TextCodePage TextPage => _textPage ?? TextCodePage.ForLanguage(TalkTableLanguage);

    private TextCodePage? _textPage;
    /// <summary>Whether the install has named its text page.</summary>
    internal bool HasInstallTextPage => _textPage is not null;

    public IResourceSource? Locate(ResourceId id) => Find(id)?.Source;


    public (IResourceSource Source, ResourcePriority Priority)? Find(ResourceId id)
    {
        lock (_lock)
        {
            var entry = _sources.FirstOrDefault(e => e.Source.Contains(id));
            return entry is null ? null : (entry.Source, entry.Priority);
        }
    }

    /// <summary>Where a resource would win from, as a readable line.
    /// Goes through <see cref="Find"/>, so it follows the same mounting decision as reads.</summary>
    public string DescribeOrigin(ResourceId id)
    {
        if (Patcher?.Makes(id) == true) return "made by a Pelbenia mod";
        var found = Find(id);
        if (found is not { } f) return "nowhere";
        var from = $"{f.Source.Name} ({f.Priority})";
        return Patcher?.Edits(id) == true ? $"{from}, edited by a Pelbenia mod" : from;
    }

    public byte[]? TryRead(ResourceId id)
    {
        var patcher = Patcher;
        if (patcher is not null && patcher.Makes(id))
        {
            // A resource a mod makes wins; where the mod also edits it, the edit applies on top.
            var made = patcher.Make(id, TryRead);
            // When Make returns null, that null passes through and the edit is skipped.
            return made is null || !patcher.Edits(id) ? made : patcher.Apply(id, made);
        }

        var found = Find(id);
        // winner is passed by ref so that ReadFrom can move it to the fallback source that was
        // actually read.
        var winner = found.GetValueOrDefault();
        var bytes = found is not null ? ReadFrom(ref winner, id) : null;
        if (bytes is null)
        {
            // A script the patcher makes under another game, when no mount has it.
            return patcher is not null && patcher.MakesFromOtherGame(id, TslLayer)
                ? patcher.Apply(id, [], null, ModContext)
                : null;
        }
        if (patcher is null || !patcher.Edits(id))
            return bytes;

        bool minor;
        lock (_lock)
            minor = winner.Priority >= ResourcePriority.Override || _replacedModule.Contains(winner.Source);
        return patcher.Apply(id, bytes, minor ? TryReadVanilla(id) : null, ModContext);
    }

    /// <summary>Called when a source lists a resource but cannot read it. At most once per resource.</summary>
    public Action<string>? Log { get; set; }

    private byte[]? ReadFrom(ref (IResourceSource Source, ResourcePriority Priority) found, ResourceId id)
    {
        var first = found.Source.TryRead(id);
        if (first is not null) return first;

        // Listed but unreadable is not absent – log it and ask the mounts below.
        lock (_lock)
        {
            var source = found.Source;
            var at = _sources.FindIndex(e => ReferenceEquals(e.Source, source));
            // If the source was unmounted after Find, at is -1 and the loop is skipped.
            for (var i = at + 1; at >= 0 && i < _sources.Count; i++)
            {
                var below = _sources[i];
                if (!below.Source.Contains(id)) continue;

                var bytes = below.Source.TryRead(id);
                if (bytes is not null)
                {
                    if (_vanished.Add(id))
                        Log?.Invoke($"resources: {id} is gone from {found.Source.Name} (listed at its start); read from {below.Source.Name} instead");
                    found = (below.Source, below.Priority);
                    return bytes;
                }
            }
        }

        if (_vanished.Add(id))
            Log?.Invoke($"resources: {id} is gone from {found.Source.Name} (listed at its start), and nothing below has it");

        return null;
    }

    /// <summary>Whether <paramref name="id"/> wins from an override, a mod, or a replaced module archive
    /// rather than the game.</summary>
    public bool IsModded(ResourceId id)
    {
        var winner = Find(id);
        if (winner is not { } w) return false;
        lock (_lock)
            return w.Priority >= ResourcePriority.Override || _replacedModule.Contains(w.Source);
    }

    /// <summary>The resource as it stands, minus patching: the module's installed originals first,
    /// then the first mount between the TSL layer and the overrides that no module replaces.</summary>
    public byte[]? TryReadVanilla(ResourceId id)
    {
        lock (_lock)
        {
            foreach (var source in _moduleOriginals)
            {
                var bytes = source.TryRead(id);
                if (bytes is not null)
                    return bytes;
            }

            // Sources below Override and above TslLayer, skipping replaced module archives, so
            // neither mods nor the layer can leak into what counts as vanilla.
            return _sources
                .Where(e => e.Priority < ResourcePriority.Override 
                    && e.Priority > ResourcePriority.TslLayer 
                    && !_replacedModule.Contains(e.Source)
                    && e.Source.Contains(id))
                .FirstOrDefault()?.Source.TryRead(id);
        }
    }

    public byte[] Read(ResourceId id) =>
        TryRead(id) ?? throw new FileNotFoundException($"Resource '{id}' not found.");

    public byte[] Read(string resRef, ResourceType type) => Read(new ResourceId(resRef, type));

    public void Dispose()
    {
        // The TSL layer is unmounted first, so its unowned sources leave the list before the owned
        // ones are disposed.
        UnmountTslLayer();

        // These are disposed outside the lock, unlike UnloadModuleLocked.
        foreach (var source in _moduleOriginals.OfType<IDisposable>())
            source.Dispose();
        _moduleOriginals.Clear();

        lock (_lock)
        {
            foreach (var entry in _sources.Where(e => e.Owned))
                if (entry.Source is IDisposable d)
                    d.Dispose();

            _sources.Clear();
        }
    }

    // Lock already held.
    private void UnloadModuleLocked()
    {
        // ToList makes a snapshot, because entries are removed while the loop iterates.
        foreach (var entry in _sources.Where(e => e.Priority == ResourcePriority.Module).ToList())
        {
            if (entry.Owned && entry.Source is IDisposable d)
                d.Dispose();
            _sources.Remove(entry);
        }

        foreach (var source in _moduleOriginals.OfType<IDisposable>())
            source.Dispose();

        _moduleOriginals.Clear();
        _replacedModule.Clear();

        CurrentModule = null;
        ModuleHasStaticRim = false;
    }

    /// <summary>
    /// Owned false marks a source that something else disposes.
    /// </summary>
    private sealed record Entry(IResourceSource Source, ResourcePriority Priority, bool Owned = true);
}
