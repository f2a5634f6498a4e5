/*
 * Takes creature-view loading off the spawn path. SpawnPreparation gathers template names from
 * encounters, scripts and existing resources, and asks the loader to prepare each resulting look,
 * logging counts and swallowing failures. SpawnViews handles each spawned creature: it builds at
 * once when everything is cached; otherwise it reads models and textures on a worker task shared
 * by spawns with the same parts and waits on it within a small per-frame budget. If the task is
 * still running, the build is queued for Pump. Its pending list, task table and loader belong to
 * one loader; a different loader clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Engine = Godot.Engine;

namespace Pelbenia.Game.World;

/// <summary>
/// Most of what a spawn costs, read off the critical path.
/// </summary>
internal sealed class SpawnPreparation
{
    /// <summary>
    /// On unless the variable is exactly "0"; an unset variable leaves it on.
    /// </summary>
    internal static bool Enabled { get; set; } =
        Environment.GetEnvironmentVariable("PELBENIA_SPAWN_PREPARE") != "0";

    private SortedSet<string> _sharedNames;

    internal void Prepare(AreaLoader loader, GameWorld world)
    {
        if (!Enabled)
        {
            ConsoleLog.Print("spawn preparation: off (PELBENIA_SPAWN_PREPARE=0)");
            return;
        }
        var began = Stopwatch.GetTimestamp();
        try
        {
            // Computed by the first call that gets this far and kept for later calls.
            _sharedNames ??= SpawnTemplates.SharedNames(world);
            var names = SpawnTemplates.Encountered(world);
            names.UnionWith(SpawnTemplates.Scripted(world));
            names.UnionWith(SpawnTemplates.Existing(world.Data.Resources, _sharedNames));
            var looks = SpawnTemplates.Looks(world.Data, names);
            var built = 0;
            // built counts only looks for which PrepareSpawnLook returned true, so it can be lower
            // than looks.Count.
            foreach (var look in looks)
                if (loader.PrepareSpawnLook(look))
                    built++;
            ConsoleLog.Print(
                $"spawn preparation: {names.Count} templates, {looks.Count} looks, {built} built "
                + "in " + Stopwatch.GetElapsedTime(began).TotalMilliseconds.ToString("0") + " ms");
        }
        catch (Exception failure)
        {
            // A failure is only logged, not rethrown.
            ConsoleLog.Print("spawn preparation failed: " + failure.Message);
        }
    }
}

/// <summary>
/// Holds back building a creature's picture briefly while its models and textures are read on a
/// background thread.
/// </summary>
internal sealed class SpawnViews
{
    // The per-frame budget, in milliseconds, spent waiting on background reads.
    internal const double WaitMs = 5;

    /// <summary>
    /// Off by default; while off, Spawned builds every view at once unless HoldFrames is positive.
    /// </summary>
    internal static bool Enabled { get; set; }

    // How many frames the view-spawn hold keeps a new creature's view back, from being put on the
    // scene to it being built.
    internal static int HoldFrames { get; set; }

    private readonly List<Pending> _pending = [];
    /// <summary>
    /// Keyed by the joined part list, case-insensitively, so spawns with the same parts share one
    /// worker task; entries stay until Clear.
    /// </summary>
    private readonly Dictionary<string, Task<Prefetched>> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private AreaLoader _loader;
    /// <summary>
    /// Milliseconds spent blocking in Spawned since the last Pump, counted against WaitMs.
    /// </summary>
    private double _waitedMs;

    internal int Deferred { get; private set; }

    internal void Spawned(AreaLoader loader, GameWorld world, CreatureObject core, Action build)
    {
        if (!ReferenceEquals(loader, _loader))
        {
            // A new area: everything from the old one is the old one's concern now.
            Clear();
            _loader = loader;
        }
        // With a hold set, no reads start: an already finished, empty result lets Pump build the
        // view once HoldFrames frames have passed, and Install then adds nothing.
        if (HoldFrames > 0)
        {
            _pending.Add(new Pending(core, Task.FromResult(new Prefetched()), build,
                Stopwatch.GetTimestamp(), Engine.GetProcessFrames()));
            Deferred++;
            return;
        }
        // Party members, or every creature while disabled, get null parts and the empty key and
        // are built at once below.
        var parts = Enabled && !world.IsPartyMember(core)
            ? loader.ViewParts(core) : null;
        var key = parts == null ? "" : string.Join("|", parts);
        // && binds tighter than ||, so the view is built at once if it has no parts, or if no task
        // for its key is running and AllRead finds everything cached; a running task is waited on
        // instead.
        if (parts == null || parts.Count == 0 || !_inFlight.ContainsKey(key) && AllRead(loader, parts))
        {
            build();
            return;
        }
        if (!_inFlight.TryGetValue(key, out var work))
            _inFlight[key] = work = Start(loader, parts);
        // The budget is shared by all spawns between two Pump calls: with 3.2 ms already waited,
        // this waits at most 1.8 ms, and once 5 ms are used it does not wait at all.
        var remaining = WaitMs - _waitedMs;
        if (!work.IsCompleted && remaining > 0)
        {
            var began = Stopwatch.GetTimestamp();
            work.Wait(TimeSpan.FromMilliseconds(remaining));
            _waitedMs += Stopwatch.GetElapsedTime(began).TotalMilliseconds;
        }
        if (work.IsCompleted)
        {
            // Results go into the loader's caches before build runs, so they are there for it.
            Install(loader, work.Result);
            build();
            return;
        }
        _pending.Add(new Pending(core, work, build, Stopwatch.GetTimestamp(), Engine.GetProcessFrames()));
        Deferred++;
    }

    /// <summary>
    /// Builds, each frame, the queued views whose reads have finished.
    /// </summary>
    internal void Pump(GameWorld world)
    {
        // Restores the wait budget; Spawned only waits again after this runs.
        _waitedMs = 0;
        if (_pending.Count == 0 || _loader is not { } loader)
            return;
        for (var i = 0; i < _pending.Count; i++)
        {
            var waiting = _pending[i];
            if (waiting.Core.Destroyed)
                _pending.RemoveAt(i--);
            else if ((HoldFrames <= 0 || Engine.GetProcessFrames() - waiting.Frame >= (ulong)HoldFrames)
                     && (waiting.Work.IsCompleted || world.IsPartyMember(waiting.Core)))
            {
                // Stepping i back keeps the next entry from being skipped after the removal.
                _pending.RemoveAt(i--);
                Install(loader, waiting.Work.Result);
                waiting.Build();
                ConsoleLog.Print($"spawn view: {waiting.Core} drawn {Engine.GetProcessFrames() - waiting.Frame} frame(s), "
                                 + Stopwatch.GetElapsedTime(waiting.Started).TotalMilliseconds.ToString("0")
                                 + " ms after its creation");
            }
        }
    }

    internal void Clear()
    {
        // Running tasks are dropped, not cancelled, and their results are never installed.
        _pending.Clear();
        _inFlight.Clear();
        _loader = null;
    }

    /// <summary>Is every part of this body's picture already in the loader's cache?</summary>
    private static bool AllRead(AreaLoader loader, List<SpawnViewPart> parts)
    {
        // Walks the same nodes as Prepare: a model missing from the cache means not read, a cached
        // null model counts as read, and meshes without UVs or faces are skipped.
        foreach (var view in parts)
        {
            if (!loader.TryCachedModel(view.Model, out var beast))
                return false;
            if (beast == null)
                continue;
            foreach (var node in beast.AllNodes)
            {
                var mesh = node.Mesh;
                if (mesh == null || mesh.Uv0 == null || mesh.Faces.Length == 0)
                    continue;
                var resolved = BodyRetexture.Resolve(
                    mesh.HasTexture0 ? mesh.Texture0 : null, view.TextureOverride, loader.Game);
                var name = resolved.Image;
                if (name.Length > 0 && !loader.Textures.IsRead(name))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Resolves a body's picture on a background thread: its models and their textures, read and
    /// decoded.
    /// </summary>
    private static Task<Prefetched> Start(AreaLoader loader, List<SpawnViewPart> parts)
    {
        // Cached models and a texture snapshot are gathered here on the caller's thread, and the
        // worker looks up cached data in these rather than in the loader.
        var known = new Dictionary<string, MdlModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in parts)
            if (loader.TryCachedModel(view.Model, out var beast))
                known[view.Model] = beast;
        var textures = loader.Textures.DataSnapshot();
        var resources = loader.Resources;
        var game = loader.Game;
        return Task.Run(() => Prepare(resources, game, parts, known, textures));
    }

    /// <summary>
    /// Reads one body's models and textures; a failure stops the read and keeps what was read so
    /// far.
    /// </summary>
    private static Prefetched Prepare(ResourceManager resources, GameKind game, List<SpawnViewPart> parts,
        Dictionary<string, MdlModel> known, Dictionary<string, TextureData> textures)
    {
        var work = new Prefetched();
        try
        {
            foreach (var view in parts)
            {
                // Lookup order: models cached before the task started, then ones this task already
                // loaded, then a fresh load; a null result is stored too, so it is not loaded
                // again here.
                if (!known.TryGetValue(view.Model, out var beast)
                    && !work.Models.TryGetValue(view.Model, out beast))
                    work.Models[view.Model] = beast = ModelLoader.Load(resources, view.Model);
                if (beast == null)
                    continue;
                foreach (var node in beast.AllNodes)
                {
                    var mesh = node.Mesh;
                    if (mesh == null || mesh.Uv0 == null || mesh.Faces.Length == 0)
                        continue;
                    var resolved = BodyRetexture.Resolve(
                        mesh.HasTexture0 ? mesh.Texture0 : null, view.TextureOverride, game);
                    var name = resolved.Image.ToLowerInvariant();
                    if (name.Length == 0)
                        continue;
                    // A texture absent from the snapshot is kept after its first successful load.
                    // A failed or cube-map load is not stored, so a later mesh with that name
                    // loads it again, and the else branch then finds nothing and skips the mesh.
                    if (!textures.TryGetValue(name, out var data))
                    {
                        if (!work.Textures.ContainsKey(name)
                            && TextureLoader.Load(resources, name) is { IsCubeMap: false } loaded)
                            work.Textures[name] = data = loaded;
                        else if (!work.Textures.TryGetValue(name, out data))
                            continue;
                    }
                    // Only Rgba8 and Dxt5 textures go through the footprint check and, for
                    // creature caster meshes, the cutout step at 0.35 and 0.5; the return values
                    // are not kept here.
                    if (data.Format is TextureFormat.Rgba8
                        or TextureFormat.Dxt5)
                    {
                        OpaqueModelParts.FootprintIsSolid(data, mesh.Uv0, mesh.Faces);
                        if (view.Creature && ShadowCasting.DrawnCreatureCasterMesh(node))
                        {
                            ShadowCasting.CutoutCasterFaces(data, mesh.Uv0, mesh.Faces, 0.35f);
                            ShadowCasting.CutoutCasterFaces(data, mesh.Uv0, mesh.Faces, 0.5f);
                        }
                    }
                }
            }
        }
        catch (Exception failure)
        {
            // The reads above are an estimate of what the tree build would fetch, not
            // part of its result.
            ConsoleLog.Print("spawn view: the worker stopped: " + failure.Message);
        }
        // After a failure this is the partial result, which Install still primes.
        return work;
    }

    private static void Install(AreaLoader loader, Prefetched work)
    {
        // Every entry is primed, null models included.
        foreach (var (name, beast) in work.Models)
            loader.PrimeModel(name, beast);
        foreach (var (name, data) in work.Textures)
            loader.Textures.Prime(name, data);
    }

    /// <summary>
    /// Started times the log's milliseconds; Frame counts the hold and the log's frame figure.
    /// </summary>
    private sealed record Pending(CreatureObject Core, Task<Prefetched> Work, Action Build,
        long Started, ulong Frame);

    private sealed class Prefetched
    {
        public readonly Dictionary<string, MdlModel> Models =
            new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, TextureData> Textures =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
