using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbenia.Core.Updates;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Keeps one build's pipeline cache from slowing down another's.
///
/// A stamp file beside the caches records what wrote them. When the policy finds the caches
/// stale for this build, they are deleted - optionally leaving empty, read-only placeholders in
/// their place - and the stamp is renewed. The editor's cache is left alone.
///
/// At the launcher's quit, any pruned cache that went missing is recreated empty and every
/// cache is marked read-only; the next check clears the read-only bit again.
/// </summary>
public static class PipelineCacheFiles
{
    /// <summary>Where Godot keeps the Vulkan pipeline caches.</summary>
    public static string Folder => ProjectSettings.GlobalizePath("user://vulkan");

    public static string StampFile => Path.Combine(Folder, "pelbenia-pipelines.stamp");

    /// <summary>
    /// The policy for this build, from its packaging, its version and the engine's version
    /// string.
    /// </summary>
    private static PipelineCachePolicy Policy
    {
        get
        {
            using var info = Engine.GetVersionInfo();

            return new PipelineCachePolicy(PelbeniaVersion.IsPackaged, PelbeniaVersion.Current, info["string"].AsString());
        }
    }

    /// <summary>
    /// Every pipeline cache in the folder, bar the editor's.
    /// </summary>
    public static IReadOnlyList<string> Files()
    {
        try
        {
            return !Directory.Exists(Folder)
                ? Array.Empty<string>()
                : Directory.EnumerateFiles(Folder, "pipelines.*.cache")
                    .Where(f => !f.EndsWith(".editor.cache", StringComparison.OrdinalIgnoreCase))
                    .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder reads as empty.
            return Array.Empty<string>();
        }
    }

    /// <summary>The size of the largest cache, or 0 when there is none.</summary>
    public static long LargestBytes() => Files().Select(Length).DefaultIfEmpty(0).Max();

    // Caches written since this process started are its own.
    private static readonly DateTime ProcessStart = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();

    /// <summary>Caches pruned by this process, recreated empty at the launcher's quit if they
    /// went missing.</summary>
    private static readonly HashSet<string> Pruned =
        new(System.StringComparer.OrdinalIgnoreCase);

    private static bool WrittenThisRun(string path)
    {
        try
        {
            // A file written at or after process start counts as this run's; if every cache
            // qualifies, the policy gets true.
            return File.GetLastWriteTimeUtc(path) >= ProcessStart;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Unreadable means not this run's own write.
            return false;
        }
    }

    private static long Length(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as 0 bytes, so it never makes a size limit trip by itself.
            return 0;
        }
    }

    /// <summary>
    /// Before the game's process runs. Stale caches are deleted without placeholders.
    /// </summary>
    public static void BeforeGameProcess() => Check(placeholder: false);

    /// <summary>
    /// At game start. Stale caches are replaced by empty, read-only placeholders, so this
    /// run's own copy is not saved.
    /// </summary>
    public static void AtGameStart() => Check(placeholder: true);

    /// <summary>
    /// The launcher's own quit: recreates any pruned cache that went missing as an empty file,
    /// then marks every cache read-only.
    /// </summary>
    public static void AtLauncherQuit()
    {
        // Recreating happens before the read-only pass, so the recreated empty files are marked
        // too.
        foreach (var file in Pruned)
        {
            if (!File.Exists(file))
                TryWrite(() =>
                {
                    File.WriteAllBytes(file, Array.Empty<byte>());
                });
        }

        SetReadOnly(true);
    }

    private static void Check(bool placeholder)
    {
        // Read-only is cleared first so the delete and the engine's later write are not blocked by
        // the bit set at the last launcher quit.
        SetReadOnly(false);

        var policy = Policy;
        var stamp = ReadStamp();
        var files = Files();

        // The largest size defaults to 0 when there are no caches, as Max on an empty sequence
        // would throw.
        var reason = policy.PruneReason(stamp, files.Count, files.Select(Length).DefaultIfEmpty(0).Max(), files.All(WrittenThisRun));

        if (reason is not null)
            Prune(files, reason, placeholder, policy.NewStamp(stamp));
        else if (policy.StampStale(stamp))
            WriteStamp(policy.NewStamp(stamp));
    }

    private static void Prune(IReadOnlyList<string> files, string reason, bool placeholder, Dictionary<string, string> stamp)
    {
        // The total is taken before deleting, as deleted files would read as 0 bytes.
        var bytes = files.Sum(Length);

        foreach (var file in files)
        {
            // A cache that could not be deleted is left out of Pruned and gets no placeholder.
            if (!TryWrite(() => File.Delete(file)))
                continue;

            // Only pruned files are remembered, so the launcher's quit recreates just those and no
            // others.
            Pruned.Add(file);

            if (placeholder)
            {
                // An empty, read-only placeholder in place of the deleted cache.
                TryWrite(() =>
                {
                    File.WriteAllBytes(file, Array.Empty<byte>());
                    File.SetAttributes(file, FileAttributes.ReadOnly);
                });
            }
        }

        // The stamp is written even when some deletes failed, so a failed file is checked again
        // only once the policy next calls the caches stale.
        WriteStamp(stamp);

        ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
            $"pipeline cache: pruned {files.Count} file(s), {bytes / 1048576.0:0.0} MB ({reason}){(placeholder ? "; this run's own copy is not saved" : "")}"));
    }

    private static void SetReadOnly(bool readOnly)
    {
        foreach (var file in Files())
        {
            TryWrite(() =>
            {
                var attributes = File.GetAttributes(file);
                var toggled = readOnly ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly;

                // Attributes are written only when the bit actually changes, which avoids a
                // needless write on every file.
                if (toggled != attributes)
                    File.SetAttributes(file, toggled);
            });
        }
    }

    private static Dictionary<string, string> ReadStamp()
    {
        try
        {
            if (File.Exists(StampFile))
                return PipelineCachePolicy.ParseStamp(File.ReadAllLines(StampFile));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable stamp reads as none.
        }

        return new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteStamp(Dictionary<string, string> stamp) =>
        TryWrite(() =>
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(StampFile, PipelineCachePolicy.FormatStamp(stamp));
        });

    /// <summary>
    /// Best effort, and never raises - IO failures are logged instead.
    /// </summary>
    private static bool TryWrite(Action write)
    {
        try
        {
            write();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print($"pipeline cache: {e.Message}");
            return false;
        }
    }
}
