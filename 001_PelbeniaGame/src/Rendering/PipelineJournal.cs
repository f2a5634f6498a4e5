/*
 * Keeps a per-game text file of pipeline combinations that the renderer compiled at draw time and
 * that were not already known, so later sessions start with them. The constructor builds the known
 * set from the seed list's dynamic keys and from a current-format journal on disk. Connect hooks
 * the rendering server's post-draw signal. Each frame, the handler notes novel keys only when the
 * draw-time compilation counter has risen since its last reading. Connect and Disconnect do
 * nothing when repeated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelbenia.Core.Scene;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The pipeline journal: combinations drawn while connected that neither the shipped seed list nor earlier
/// sessions' journal hold get appended to a per-game file in the user directory. Steady sessions write nothing.
/// </summary>
public sealed class PipelineJournal
{
    /// <summary>
    /// Caps the number of journal keys, counting both loaded keys and keys noted this session; once
    /// the cap is reached, frames stop noting and writing.
    /// </summary>
    public const int MaxLines = 2000;

    private readonly SceneTree _tree;
    private readonly List<PipelineKey> _keys;
    /// <summary>
    /// Holds the identities from dynamic seed entries, the loaded journal and this session, so each
    /// combination is written at most once.
    /// </summary>
    private readonly HashSet<PipelineKey> _known = new();
    /// <summary>
    /// Holds the last reading of the draw-time compilation counter; only a rise between frames
    /// triggers noting.
    /// </summary>
    private long _lastBuilds;
    private bool _connected;

    public string Path { get; }

    /// <summary>Journal contents: what earlier sessions saw plus what this one noted, in note order.</summary>
    public IReadOnlyList<PipelineKey> Keys => _keys;

    /// <summary>Novel keys noted this session.</summary>
    public int Added { get; private set; }

    /// <summary>Frames while taking notes that built at least one pipeline.</summary>
    public int FramesKeyed { get; private set; }

    public int BadLines { get; }

    /// <summary>Stop noting and writing; the build counter keeps tracking.</summary>
    public bool Paused { get; set; }

    public PipelineJournal(SceneTree tree, string userDirectory, string game, IEnumerable<PipelineKey> seed)
    {
        _tree = tree;
        Path = System.IO.Path.Combine(userDirectory, $"pipelines-journal-{game.ToLowerInvariant()}.txt");
        foreach (var key in seed)
        {
            // Only dynamic seed entries count as known, so combinations under other seed classes
            // can still reach the journal.
            if (key.Class == PipelineClass.Dynamic)
            {
                _known.Add(key.Identity);
            }
        }
        _keys = new();
        try
        {
            // A file without the v2 header is deleted before reading, so only like-format lines
            // are loaded and appended to.
            if (File.Exists(Path) && !CurrentVersion(Path))
            {
                File.Delete(Path);
                ConsoleLog.Print($"pipeline journal: an older journal dropped ({Path})");
            }
            if (File.Exists(Path))
            {
                using var reader = new StreamReader(Path);
                var keys = PipelineQueuePlan.ReadJournal(reader, out var bad);
                BadLines = bad;
                foreach (var key in keys)
                {
                    // Keys repeated in the file, or already among the seed identities, are
                    // skipped; the identity is what gets kept.
                    if (_known.Add(key.Identity))
                    {
                        _keys.Add(key.Identity);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print($"pipeline journal: can't read {Path}: {e.Message}");
        }
        if (_keys.Count > 0 || BadLines > 0)
        {
            ConsoleLog.Print($"pipeline journal: {_keys.Count} keys in {Path}{(BadLines > 0 ? $" ({BadLines} unreadable lines skipped)" : "")}");
        }
    }

    /// <summary>A journal only accumulates against like format: anything without this session's "# Pelbenia's
    /// pipeline journal v2:" header is outdated and goes.</summary>
    private static bool CurrentVersion(string path)
    {
        using var reader = new StreamReader(path);
        var first = reader.ReadLine();
        return first != null && first.StartsWith("# Pelbenia's pipeline journal v2:", StringComparison.Ordinal);
    }

    public void Connect()
    {
        if (_connected)
        {
            return;
        }
        _connected = true;
        // Taking the counter at connect time keeps builds from before connecting out of the first
        // frame's delta.
        _lastBuilds = Builds();
        RenderingServer.FramePostDraw += OnPostDraw;
    }

    public void Disconnect()
    {
        if (!_connected)
        {
            return;
        }
        _connected = false;
        RenderingServer.FramePostDraw -= OnPostDraw;
    }

    private static long Builds() => (long)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw);

    private void OnPostDraw()
    {
        var now = Builds();
        var delta = now - _lastBuilds;
        // The reading is stored before the early return, so paused or full frames still move the
        // baseline forward. For example, readings of 40 then 43 give a delta of 3 and a new
        // baseline of 43.
        _lastBuilds = now;
        if (delta <= 0 || Paused || _keys.Count >= MaxLines)
        {
            return;
        }
        FramesKeyed++;
        List<string>? fresh = null;
        foreach (var key in PipelineRecorder.KeysNow(_tree))
        {
            // A kept key has no motion vectors and does not come from an "other:" view. Its shader
            // is neither "code:" nor a "godot:" one other than the default, and it is not text.
            // The set insert is tested last, so filtered keys are never marked known.
            if (!key.MotionVectors && !key.View.StartsWith("other:", StringComparison.Ordinal)
                && !key.Shader.StartsWith("code:", StringComparison.Ordinal)
                && (!key.Shader.StartsWith("godot:", StringComparison.Ordinal) || key.Shader == "godot:default")
                && key.Class != PipelineClass.Text && _known.Add(key.Identity))
            {
                var line = key.ToString();
                // Checked per key, so a frame with many new combinations stops at exactly
                // MaxLines.
                if (_keys.Count >= MaxLines)
                {
                    break;
                }
                _keys.Add(key);
                (fresh ??= []).Add(line);
            }
        }
        if (fresh == null)
        {
            return;
        }
        Added += fresh.Count;
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The header is written only when the file is created, so appending to an existing
            // file keeps one header line.
            var newFile = !File.Exists(Path);
            using var writer = new StreamWriter(Path, append: true);
            if (newFile)
            {
                writer.WriteLine(Header);
            }
            foreach (var line in fresh)
            {
                writer.WriteLine(line);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print($"pipeline journal: can't write {Path}: {e.Message}");
        }
        // Lists at most the first four noted lines, adding an ellipsis when there are more.
        ConsoleLog.Print($"pipeline journal: {delta} pipelines built at draw time; {fresh.Count} new combinations noted ({string.Join("; ", fresh.Take(4))}{(fresh.Count > 4 ? "; ..." : "")})");
    }

    private const string Header = "# Pelbenia's pipeline journal v2: combinations drawn here that the shipped seed list lacks (docs/research/ui.md 14.5 \"The journal\").";
}
