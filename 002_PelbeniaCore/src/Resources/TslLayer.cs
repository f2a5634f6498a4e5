using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Resources;

/// <summary>
/// What a TSL installation serves to every module loaded in the session: the tsl_* party scripts,
/// the two lightsaber sounds, and an asset (TGA/MDL/MDX/TXI/TPC) only where the host has nothing
/// above this layer that answers it. It also supplies the three TSL-only globals.
///
/// Only ever loaded from a TSL installation.
/// </summary>
public sealed class TslLayer : IDisposable
{
    public const string ScriptPrefix = "tsl_";

    /// <summary>The globals TSL declares in globalcat that a K1 module may not.</summary>
    public static readonly IReadOnlyList<string> Globals = ["000_Human_Conf_Active", "000_Droid_Conf_Active", "000_Beast_Conf_Active"];

    /// <summary>The two lightsaber sounds the layer serves.</summary>
    public static readonly IReadOnlyList<string> Sounds = ["mus_s_darkshort", "mus_s_lightshort"];

    private readonly ResourceManager _base;
    private readonly Lazy<EngineFunctionTable> _functions;
    private readonly Dictionary<string, string> _scripts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The name each served entry is served under, by its embedded name.</summary>
    private readonly Dictionary<string, string> _scriptNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _unserved = [];
    private List<(string Name, string Type)>? _globals;

    private TslLayer(GameInstall install, ResourceManager baseData)
    {
        Install = install;
        _base = baseData;
        // The function table is lazy so opening a layer does not build it. Compiles depends on
        // this, because it reports false until something has asked for Functions.
        _functions = new(() => ModuleBoot.FunctionsFor(_base));

        // Names are taken in ordinal order, so when two TSL scripts map to the same served name
        // the ordinally first one always wins it. For example, "k_foo" and "foo" both map to
        // "tsl_foo", and "FOO" sorts before "k_foo". Distinct collapses case variants that several
        // sources share.
        foreach (string name in _base.Sources.SelectMany(s => s.Resources)
                                            .Where(r => r.Type == ResourceType.Ncs)
                                            .Select(r => r.ResRef)
                                            .Distinct(StringComparer.OrdinalIgnoreCase)
                                            .Order(StringComparer.Ordinal))
        {
            // A name that maps to nothing, or whose served name is already taken, goes to the
            // unserved list instead of being dropped silently.
            if (LocalScriptName(name) is { } stem && _scripts.TryAdd(stem, name))
                _scriptNames[name] = stem; else _unserved.Add(name);
        }
    }

    public static TslLayer Open(string tslPath)
    {
        GameInstall install = GameInstall.Open(tslPath, GameKind.TSL);
        ResourceManager baseData = ResourceManager.ForBaseData(install);
        // If building the layer throws, the base data it was handed would otherwise stay open, so
        // it is disposed here before rethrowing.
        try { return new TslLayer(install, baseData); }
        catch { baseData.Dispose(); throw; }
    }

    public GameInstall Install { get; }
    public ResourceManager BaseData => _base;

    /// <summary>
    /// The engine function table for the layer's base data, built on first use.
    /// </summary>
    public EngineFunctionTable Functions => _functions.Value;

    /// <summary>
    /// The name a TSL script is served under: its k_ prefix, if any, replaced by tsl_, in lower case.
    /// Null when nothing is left after the prefix or the result would be longer than 16 characters.
    /// </summary>
    public static string? LocalScriptName(string tslName)
    {
        string stem = tslName.StartsWith("k_", StringComparison.OrdinalIgnoreCase) ? tslName[2..] : tslName;
        // Served names are capped at 16 characters, leaving 12 for the stem after "tsl_". For
        // example, "k_abcdefghijkl" gives "tsl_abcdefghijkl", exactly 16, and one more character
        // gives null.
        return stem is { Length: > 0 } && ScriptPrefix.Length + stem.Length <= 16
             ? (ScriptPrefix + stem).ToLowerInvariant() : null;
    }

    /// <summary>The name the layer serves a TSL script under, or null if it serves none by that name.</summary>
    public string? ScriptNameFor(string tslName) => _scriptNames.GetValueOrDefault(tslName);

    public string? TslScriptOf(string localName) => _scripts.GetValueOrDefault(localName);

    public IReadOnlyCollection<string> ServedScripts => _scripts.Keys;

    /// <summary>
    /// The TSL scripts with no name to be served under, or whose name an earlier script already took.
    /// </summary>
    public IReadOnlyList<string> UnservedScripts => _unserved;

    public static bool IsAsset(ResourceType type) => type is
        ResourceType.Tga or ResourceType.Mdl or ResourceType.Txi or ResourceType.Tpc or ResourceType.Mdx;

    /// <summary>
    /// The types that count as the same resource when asking whether the host already has it:
    /// MDL and MDX for a model, WAV for a sound, and the texture types for everything else.
    /// </summary>
    public static IReadOnlyList<ResourceType> FamilyOf(ResourceType type) => type switch
    {
        ResourceType.Mdl or ResourceType.Mdx => ModelFamily,
        ResourceType.Wav => SoundFamily,
        _ => TextureFamily,
    };

    /// <summary>
    /// The TSL-only globals as (name, type) pairs, read from TSL's globalcat in table order,
    /// skipping any the module already declares for itself.
    /// </summary>
    public IReadOnlyList<(string Name, string Type)> GlobalDeclarations(Func<string, bool> declaredHere)
    {
        // The globalcat rows are read once and cached without regard to declaredHere. The
        // per-module filter runs on every call.
        if (_globals is null)
        {
            HashSet<string> wanted = new(Globals, StringComparer.OrdinalIgnoreCase);
            List<(string, string)> rows = [];
            // The null-forgiving operator assumes TSL base data always has a globalcat. If it is
            // absent, the read will not yield a usable table.
            TwoDATable globalcat = TwoDATable.Read(_base.Read("globalcat", ResourceType.TwoDA)!, GameKind.TSL);
            for (int row = 0; row < globalcat.RowCount; row++)
            {
                string? name = globalcat.GetString(row, "name");
                // Removing from the wanted set keeps only the first row for each global. A row
                // with a name but no type still uses up that name.
                if (name is not null && wanted.Remove(name) && globalcat.GetString(row, "type") is { } type)
                    rows.Add((name, type));
            }
            _globals = rows;
        }

        return _globals.Where(g => !declaredHere(g.Name)).ToList();
    }

    /// <summary>
    /// The sources the layer adds to a host: its scripts, then each base-data source limited to the
    /// assets and sounds the host does not already have above this layer.
    /// </summary>
    internal IReadOnlyList<IResourceSource> SourcesFor(ResourceManager host)
    {
        // The scripts source comes first, so the tsl_* names resolve through it before any
        // base-data source is consulted.
        List<IResourceSource> sources = [new Scripts(this)];
        foreach (IResourceSource source in _base.Sources)
            sources.Add(new Assets(source, host));
        return sources;
    }

    public void Dispose() => _base.Dispose();

    private static readonly ResourceType[] TextureFamily =
        [ResourceType.Tpc, ResourceType.Tga, ResourceType.Txi, ResourceType.Dds, ResourceType.FourPC];
    private static readonly ResourceType[] ModelFamily = [ResourceType.Mdl, ResourceType.Mdx];
    private static readonly ResourceType[] SoundFamily = [ResourceType.Wav];

    private sealed class Scripts(TslLayer layer) : IForeignScriptSource
    {
        public string Name => "TSL layer: scripts";
        public EngineFunctionTable Functions => layer.Functions;

        /// <summary>
        /// Scripts count as compiled only against this layer's own function table instance, and
        /// only once that table has been built.
        /// </summary>
        public bool Compiles(EngineFunctionTable functions) =>
            layer._functions.IsValueCreated && ReferenceEquals(layer._functions.Value, functions);

        public string? ScriptNameFor(string nameThere) => layer.ScriptNameFor(nameThere);

        public IEnumerable<ResourceId> Resources => layer._scripts.Keys.Select(r => new ResourceId(r, ResourceType.Ncs));
        public bool Contains(ResourceId id) => id.Type == ResourceType.Ncs && layer._scripts.ContainsKey(id.ResRef);
        public byte[]? TryRead(ResourceId id)
            => id.Type == ResourceType.Ncs && layer._scripts.TryGetValue(id.ResRef, out string? entry)
                ? layer._base.TryRead(new ResourceId(entry, ResourceType.Ncs)) : null;
    }

    private sealed class Assets(IResourceSource tsl, ResourceManager host) : IResourceSource
    {
        public string Name => "TSL layer: " + tsl.Name;
        public ResourceLocationKind Kind => tsl.Kind;
        public IEnumerable<ResourceId> Resources => tsl.Resources.Where(Contains);

        /// <summary>
        /// Contains is checked again on every read, so a host that gains the resource later stops
        /// being served it from here.
        /// </summary>
        public bool Contains(ResourceId id) =>
            (IsAsset(id.Type) || IsServedSound(id)) && tsl.Contains(id) && !HostHas(id);

        public byte[]? TryRead(ResourceId id) => Contains(id) ? tsl.TryRead(id) : null;

        private bool HostHas(ResourceId id)
        {
            foreach (ResourceType family in FamilyOf(id.Type))
                if (host.ContainsAboveTslLayer(family == id.Type ? id : new ResourceId(id.ResRef, family)))
                    return true;
            return false;
        }
    }

    public static bool IsServedSound(ResourceId id) =>
        id.Type == ResourceType.Wav && Sounds.Contains(id.ResRef, StringComparer.OrdinalIgnoreCase);
}
