using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>How long each clip really lasts on the creature's own body: the body model follows the creature's appearance and the armour it wears,
/// and each model's clip lengths are measured once and cached.</summary>
public sealed class ClipLengths
{
    public const float Missing = -1;          // what the cache answers for a body with no such clip
    public const float FallbackSeconds = 1;   // what the game reads when a clip is missing
    /// <summary>
    /// A very short length stands in for a body that is held in place.
    /// </summary>
    public const float HeldBodySeconds = 0.001f;
    private readonly GameWorld _world;
    private readonly ModelAnimations _animations;
    /// <summary>
    /// Compares creatures by reference, so two creatures that compare equal still keep separate
    /// cache entries.
    /// </summary>
    private readonly Dictionary<CreatureObject, Body> _bodies = new(ReferenceEqualityComparer.Instance);
    // Keyed by the appearance and the base item worn on the body, which together pick the body model.
    private readonly Dictionary<(int Appearance, int BodyItem), ModelTable> _byKey = [];
    // One table per model: two keys that resolve to the same model share its table.
    private readonly Dictionary<string, ModelTable> _tables = new(StringComparer.OrdinalIgnoreCase);

    internal ClipLengths(GameWorld world)
    {
        _world = world;
        _animations = new ModelAnimations(LoadModel);
    }
    /// <summary>How long the creature's body plays the named clip, or <see cref="Missing"/>.</summary>
    public float Length(CreatureObject creature, string name)
    {
        var table = TableOf(creature);
        return table == null ? Missing : table.Length(name);
    }
    public bool Has(CreatureObject creature, string name) => Length(creature, name) >= 0;
    public bool HasBody(CreatureObject creature) => TableOf(creature) != null;
    public string? BodyModel(CreatureObject creature) => TableOf(creature)?.Model.Name;
    /// <summary>The length the game reads: a missing clip reads as <see cref="FallbackSeconds"/>.</summary>
    public float GameLength(CreatureObject creature, string name) => Length(creature, name) is var s && s >= 0 ? s : FallbackSeconds;
    public bool GameHas(CreatureObject creature, string name) => Has(creature, name);
    internal ModelTable? TableOf(CreatureObject creature)
    {
        int appearance = creature.AppearanceType;
        // A creature with nothing on its body slot uses -1 as the body item, which keys the
        // unarmoured body apart from every worn item.
        int bodyItem = creature.Equipment.TryGetValue(InventorySlots.Body, out var worn) ? worn.BaseItem : -1;
        // The cached body is reused only while appearance and body item are unchanged; swapping
        // armour or appearance measures again.
        if (_bodies.TryGetValue(creature, out var cached) && cached.Appearance == appearance && cached.BodyItem == bodyItem)
            return cached.Table;
        // The cache key holds only the base item, yet the model is resolved with the worn item's
        // texture variation too; the first item seen for a key decides its model.
        var table = TableFor(appearance, bodyItem, worn);
        _bodies[creature] = new Body(appearance, bodyItem, table);
        return table;
    }
    private ModelTable? TableFor(int appearance, int bodyItem, ItemObject? worn)
    {
        if (_byKey.TryGetValue((appearance, bodyItem), out var table))
            return table;
        string? model = null;
        try
        {
            var variation = worn == null ? ((int, int)?)null : (worn.BaseItem, worn.TextureVariation);
            model = ObjectAppearance.ForCreature(_world.Data, appearance, 1, variation)?.Model;
        }
        catch (Exception ex) when (ex is InvalidDataException or KeyNotFoundException or FileNotFoundException or IndexOutOfRangeException or ArgumentException) { }
        if (model != null)
        {
            var body = LoadModel(model);
            // Distinct models share one table by name, ignoring case, so each model's clips are
            // measured only once.
            if (body != null && !_tables.TryGetValue(body.Name, out table))
                _tables[body.Name] = table = new ModelTable(body, _animations);
        }
        // A null table is stored as well, so a key whose model cannot be found or parsed is not
        // resolved again.
        _byKey[(appearance, bodyItem)] = table; // also caches the absence
        return table;
    }
    // A model that fails to parse is shared as absent, so it is not parsed again.
    private MdlModel? LoadModel(string name)
    {
        if (_world.TryGetCachedModel(name, out var cached))
            return cached;
        try
        {
            return _world.CachedModel(name);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or ArgumentException or IndexOutOfRangeException)
        {
            // Shares a null model under the name, so every later load of it stops at the cached
            // null before parsing.
            _world.ShareModel(name, null);
            return null;
        }
    }
    /// <summary>Clip names to measure: the names in animations.2da, then the clips of the dialog animation ids 1000-1799.</summary>
    public static IReadOnlyList<string> CheckNames(GameWorld world)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (world.Data.TryGet2DA("animations") is { } table)
        {
            for (int row = 0; row < table.RowCount; row++)
            {
                string name = table.GetString(row, "name") ?? "";
                if (name.Length > 0 && seen.Add(name))
                    names.Add(name);
            }
        }
        // Dialog clips come after the table names and are skipped when a table row already has the
        // same name, ignoring case.
        for (int id = 1000; id < 1800; id++)
        {
            if (DialogAnimations.ClipName(id, world.Data.Install.Game) is { } clip && seen.Add(clip))
                names.Add(clip);
        }
        return names;
    }
    /// <summary>Compares every live creature's clip lengths with what the caller's view saw (null view: none for that creature;
    /// null length: nothing played under that name), listing up to <paramref name="show"/> mismatches.</summary>
    public string Compare(Func<CreatureObject, Func<string, float?>?> view, int show = 8)
    {
        // Negative lengths print as "none"; others use the invariant culture with up to six
        // decimals, so a length of 1.5 prints as "1.5".
        static string Seconds(float s) => s < 0 ? "none" : s.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var names = CheckNames(_world);
        int seenWith = 0, noView = 0, errors = 0;
        var samples = new List<string>();
        foreach (var creature in _world.Objects.OfType<CreatureObject>().OrderBy(c => c.Id))
        {
            if (creature.Destroyed)
                continue;
            var seen = view(creature);
            if (seen == null)
            {
                noView++;
                // Without a view, a creature counts as a mismatch only if the core finds a body
                // for it.
                if (HasBody(creature))
                {
                    errors++;
                    if (samples.Count < show)
                        samples.Add($"  {creature}: no view, but a body {BodyModel(creature)}");
                }
                continue;
            }
            seenWith++;
            var table = TableOf(creature);
            foreach (string name in names)
            {
                float core = table?.Length(name) ?? Missing;
                float? theirs = seen(name);
                // Both sides must agree on whether the clip exists and on its length, a missing one counting as the fallback.
                if (core >= 0 == theirs.HasValue && (core < 0 ? FallbackSeconds : core) == (theirs ?? FallbackSeconds))
                    continue;
                errors++;
                if (samples.Count < show)
                    samples.Add($"  {creature} ({BodyModel(creature) ?? "no body"}) {name}: core {Seconds(core)}, view {(theirs is { } t ? Seconds(t) : "none")}");
            }
        }
        // Mismatches are all counted, but at most show of them are listed.
        string verdict = $"cliplengths: {seenWith} creatures, {names.Count} names, {errors} mismatches" + (noView > 0 ? $", {noView} without a view" : "");
        return samples.Count == 0 ? verdict : verdict + "\n" + string.Join("\n", samples);
    }
    private readonly record struct Body(int Appearance, int BodyItem, ModelTable? Table);
    internal sealed class ModelTable
    {
        private readonly ModelAnimations _animations;
        private readonly Dictionary<string, float> _lengths = new(StringComparer.OrdinalIgnoreCase);
        public ModelTable(MdlModel model, ModelAnimations animations)
        {
            Model = model;
            _animations = animations;
        }
        public MdlModel Model { get; }
        /// <summary>The clip's length on this model, <see cref="ClipLengths.Missing"/> when it has none; cached per name.</summary>
        public float Length(string name)
        {
            if (_lengths.TryGetValue(name, out float cached))
                return cached;
            // The root default in the lookup name suggests it falls back to a root clip; the
            // answer, found or missing, is cached per name either way.
            var found = _animations.FindWithRootDefault(Model, name);
            float length = found is { } a ? a.Animation.Length : ClipLengths.Missing;
            _lengths[name] = length;
            return length;
        }
    }
}
