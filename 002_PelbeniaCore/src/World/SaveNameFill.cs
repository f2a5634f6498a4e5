using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using System.Diagnostics;

namespace Pelbenia.Core.World;

/// <summary>Builds the Load list once on a background thread before the picker opens, so the
/// characters' names are derived ahead and the name index (<see cref="SaveNameIndex"/>) is filled.
/// </summary>
public static class SaveNameFill
{
    /// <summary>
    /// Worker count for the ahead-of-time scan; kept low so it competes little with the foreground.
    /// </summary>
    public const int Parallelism = 2;

    /// <summary>The same for the tool's own save locations. Returns the task that completes when the
    /// thread finishes.</summary>
    public static Task Start(string pelbeniaRoot, string installRoot, TlkFile tlk, GameKind game, string? indexPath,
        Action<IReadOnlyList<SaveEntry>>? then = null, Action<string>? log = null)
        => Start(SaveFolders.For(pelbeniaRoot, installRoot, SavesLocation.Pelbenia, null), tlk, game, indexPath, then, log);

    public static Task Start(SaveFolders folders, TlkFile tlk, GameKind game, string? indexPath,
        Action<IReadOnlyList<SaveEntry>>? then = null, Action<string>? log = null)
    {
        // The task only signals that the thread ended; it completes normally even when the fill
        // failed, which goes only to the log.
        var done = new TaskCompletionSource();
        new Thread(() =>
        {
            try
            {
                var watch = Stopwatch.GetTimestamp();
                // Read before the build so the log can report how many names this run derived
                // rather than took from the index.
                var derived = SaveCharacterName.Derivations;
                var index = indexPath is null ? null : SaveNameIndex.Open(indexPath);
                // Split is true so character names are derived just as a split Load list would
                // need them.
                var rows = SaveList.Build(SaveLoadMode.Load, folders, tlk, true, game, index, Parallelism);
                index?.Flush();
                log?.Invoke($"saveload: names filled ahead: {rows.Count} rows, {SaveCharacterName.Derivations - derived} derived, {Stopwatch.GetElapsedTime(watch).TotalMilliseconds:F0} ms");
                then?.Invoke(rows);
            }
            catch (Exception e)
            {
                log?.Invoke($"saveload: names fill failed: {e.Message}");
            }
            finally
            {
                // Set in finally so anyone awaiting the fill is released on success and failure
                // alike.
                done.SetResult();
            }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Save names fill" }.Start();
        return done.Task;
    }
}
