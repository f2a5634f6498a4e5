using Pelbenia.Core.Game;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>The outcome of <see cref="TslPatchRun.CacheModsOrBuildAsync"/>.</summary>
public sealed record TslCacheResult(
   IReadOnlyList<Mod> Mods,
   IReadOnlyDictionary<string, string> Broken,
   IReadOnlyList<string> Rebuilt
) {
   /// <summary>Mod folders that were renamed since last cache — old name → new.</summary>
   public IReadOnlyDictionary<string, IReadOnlyList<string>> Moved { get; init; } =
      new Dictionary<string, IReadOnlyList<string>>();

   /// <summary>Names that couldn't be cached because another process held their lock.</summary>
   public IReadOnlyList<string> Held { get; init; } = [];

   /// <summary><see cref="TslCacheLocks.StopWhenHeld"/> stopped the run before caching was done.</summary>
   public bool Stopped { get; init; }
}

/// <summary>How cache-building takes and waits on folder locks. See <see cref="ModFolderLocks"/>.</summary>
public sealed record TslCacheLocks {
   /// <summary>
   /// The locks already taken for this pass. Mods caching to their cache folder are covered by this
   /// set, whatever their live name says — which is how a rename can't strand the finished cache.
   /// </summary>
   public ModFolderLocks? Hold { get; init; }

   /// <summary>
   /// When true, a lock another process holds ends the run before caching is done, and the result
   /// reports Stopped instead of waiting out BuildWait.
   /// </summary>
   public bool StopWhenHeld { get; init; }

   /// <summary>How long to keep trying on a lock that won't come free.</summary>
   public TimeSpan BuildWait { get; init; } = TimeSpan.FromMinutes(5);

   /// <summary>Told why we're waiting, each time we start over. <c>null</c> stays quiet.</summary>
   public Action<string>? Waiting { get; init; }

   /// <summary>
   /// No preset locks, no stopping, a five-minute wait and no messages. It is shared, so callers
   /// vary it with a `with` copy rather than one of their own.
   /// </summary>
   public static readonly TslCacheLocks Default = new();
}
