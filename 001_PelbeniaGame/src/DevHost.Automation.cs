using System.Diagnostics;
using System.Globalization;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Commands;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game;

/// <summary>The dev/automation surface of the game — a <c>--dev-port</c> JSON command socket and
/// the capture/ini-reload commands — kept out of <see cref="Main"/> so gameplay reads without
/// the wire-protocol plumbing. All it needs is the running game, reached through
/// <see cref="Main"/>'s accessors.</summary>
internal sealed partial class DevHost
{
    /// <summary><c>query</c>: reads live world state through the console grammar — a member read
    /// returns that property, a root runs as a console command and answers with its output, and
    /// anything else names an object whose properties are listed.</summary>
    private void QueryProperties(GameWorld world, string what, ControlReply reply)
    {
        if (world == null) { reply.Fail("no module loaded"); return; }
        string line = what;
        // Console syntax either way: a value with whitespace becomes one quoted section.
        if (line.Any(char.IsWhiteSpace))
        {
            // Quote only the object part: "a b".prop keeps the member outside the quotes, so the
            // parser still sees a member read. With no dot past the first character, the whole
            // line becomes one quoted target.
            int dot = line.LastIndexOf('.');
            string quoted = $"\"{line}\"";
            if (dot > 0) quoted = $"\"{line[..dot]}\".{line[(dot + 1)..]}";
            line = quoted;
        }
        // The one console grammar: a member read is a property probe, a root is a console
        // command whose output this verb answers with — no second surface to drift.
        ConsoleLine parsed;
        try { parsed = ConsoleLine.Parse(line); }
        catch (ConsoleException ex) { throw new FormatException(ex.Message); }
        if (parsed.Member != null)
        {
            string value = ConsoleCommands.ReadProperty(world, line)
                           ?? throw new FormatException($"no property '{what}' " +
                               $"(the object isn't there, or its kind has no such property: help OBJECT.)");
            reply.Add($"{what}={value}");
            return;
        }
        // A quoted target is always an object name, never a root, so a tag that spells a root's
        // name can still be queried by quoting it.
        if (!parsed.Quoted && ConsoleCommands.IsRoot(parsed.Target))
        {
            // A null result and a failed one both become a FormatException; the null case falls
            // back to naming the root that was asked for.
            ConsoleResult? r = ConsoleCommands.Execute(world, parsed.Target, null);
            if (r == null || r.Failed)
                throw new FormatException(r?.Text ?? $"no root '{what}'");
            // A multi-line console output turns into one reply line per output line.
            reply.Lines.AddRange(r.Text.Split('\n'));
            return;
        }
        var obj = ConsoleCommands.ResolveObject(world, parsed.Target, parsed.Quoted);
        if (obj == null)
            throw new FormatException($"no object '{what}'; usage: query leader | object TAG | inventory TAG [ITEMTAG] | conversation | world | perceived | minigame | camera | control [GUI/]TAG[#N] | gui [NAME] | rumble | memory [gc] [orphans] [wrappers] [uniforms] [textures] [caches] [shaderkeys] [path=TYPE] | frameorder [physics] [file=PATH] | OBJECT | OBJECT.PROP");
        foreach (var (property, value) in ConsoleCommands.Properties(world, obj))
            reply.Add($"{property}={value}");
    }

    /// <summary>Resource census + GC heap: the leak probe. Three runs bracketing one module switch
    /// show whether deleted maps' objects were collected, GL objects were freed, or meshes,
    /// materials and shaders accumulated.</summary>
    private void QueryMemory(bool collect, bool orphans, bool wrappers, ControlReply reply)
    {
        reply.Add(GcConfig());
        // This is read before the optional collection, and gc_committed_mb is read after it, so
        // the pair shows what a full collection released.
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"gc_committed_live_mb={GC.GetGCMemoryInfo().TotalCommittedBytes / 1048576.0:0.0}"));
        if (collect)
        {
            // Collect, run finalizers, then collect again: objects freed by finalizers are only
            // reclaimed by the second pass, so the counts below reflect what is truly live.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        reply.Add($"module={_main._area?.ModuleName}");
        reply.Add($"objects={Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectCount)}");
        reply.Add($"nodes={Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectNodeCount)}");
        reply.Add($"orphan_nodes={Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectOrphanNodeCount)}");
        reply.Add($"resources={Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectResourceCount)}");
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"heap_mb={GC.GetTotalMemory(false) / 1048576.0:0.0}"));
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"video_mb={Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0.0}"));
        reply.Add($"gc_counts={GC.CollectionCount(0)},{GC.CollectionCount(1)},{GC.CollectionCount(2)}");
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"texture_mb={Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTextureMemUsed) / 1048576.0:0.0}"));
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"buffer_mb={Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderBufferMemUsed) / 1048576.0:0.0}"));
        // Heap-attribution break for the per-module footprint — does the work
        // show as managed (GC) or native RSS?
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"godot_static_mb={Godot.Performance.GetMonitor(Godot.Performance.Monitor.MemoryStatic) / 1048576.0:0.0}"));
        // Process wraps an OS handle, so it is disposed as soon as the two sizes are read.
        using (var ownProcess = Process.GetCurrentProcess())
        {
            reply.Add(string.Create(CultureInfo.InvariantCulture, $"private_mb={ownProcess.PrivateMemorySize64 / 1048576.0:0.0}"));
            reply.Add(string.Create(CultureInfo.InvariantCulture, $"working_set_mb={ownProcess.WorkingSet64 / 1048576.0:0.0}"));
        }
        var gcInfo = GC.GetGCMemoryInfo();
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"gc_committed_mb={gcInfo.TotalCommittedBytes / 1048576.0:0.0}"));
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"gc_fragmented_mb={gcInfo.FragmentedBytes / 1048576.0:0.0}"));
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"gc_pause_total_ms={GC.GetTotalPauseDuration().TotalMilliseconds:0}"));
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"pso_cache_mb={PipelineCacheBytes() / 1048576.0:0.0}"));
        // This prints to the engine's own output, not into the reply.
        if (orphans) Godot.Node.PrintOrphanNodes();
        if (wrappers) reply.Add("wrappers=" + DescribeWrappers());
    }

    /// <summary>
    /// One line recording which GC is running and every GC knob set through runtime config or
    /// DOTNET_GC* environment variables, so runs with different settings can be told apart.
    /// </summary>
    private static string GcConfig()
    {
        var sb = new System.Text.StringBuilder("gc_config=");
        // Spaces are replaced so the framework name stays one comma-separated token.
        sb.Append(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription.Replace(' ', '_'));
        sb.Append(System.Runtime.GCSettings.IsServerGC ? ",server" : ",workstation");
        sb.Append($",{System.Runtime.GCSettings.LatencyMode}");
        foreach (var name in new[] { "System.GC.Concurrent", "System.GC.Server", "System.GC.ConserveMemory",
                                     "System.GC.RetainVM", "System.GC.DynamicAdaptationMode",
                                     "GCgen0size", "System.GC.Gen0Size" })
        {
            object? v = AppContext.GetData(name);
            // Only settings that are present are listed; unset ones add nothing.
            if (v != null) sb.Append($",{name}={v}");
        }
        foreach (System.Collections.DictionaryEntry e in System.Environment.GetEnvironmentVariables())
        {
            if (e.Key is string k && k.StartsWith("DOTNET_GC", StringComparison.OrdinalIgnoreCase))
                sb.Append($",{k}={e.Value}");
        }
        return sb.ToString();
    }

    private static long PipelineCacheBytes() => PipelineCacheFiles.LargestBytes();

    private void AddTextureUsage(ControlReply reply)
    {
        var (cached, cpu) = TextureCache.Retained();
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"tex_cached={cached} tex_cpu_retained_mb={cpu / 1048576.0:0.0}"));
        // Upload kinds are listed largest first, each with its count and its size in MB.
        foreach (var (kind, t) in TextureCache.UploadStats.OrderByDescending(p => p.Value.Bytes))
            reply.Add(string.Create(CultureInfo.InvariantCulture, $"tex_upload={kind.Replace(' ', '_')} n={t.Count} mb={t.Bytes / 1048576.0:0.0}"));
        var root = ((SceneTree)Godot.Engine.GetMainLoop()).Root;
        reply.Add(_main.RootView.Describe());
        reply.Add($"vp_root size={root.Size} msaa={root.Msaa3D} ssaa={root.ScreenSpaceAA} scale3d={root.Scaling3DScale} disable3d={root.Disable3D} hdr2d={root.UseHdr2D} posatlas={root.PositionalShadowAtlasSize} dirshadow={ProjectSettings.GetSetting("rendering/lights_and_shadows/directional_shadow/size")}");
        // Depth-first walk over the whole tree, internal children included, so viewports and
        // environments created by engine nodes are found as well.
        var nodeStack = new Stack<Godot.Node>();
        nodeStack.Push(root);
        while (nodeStack.Count > 0)
        {
            var n = nodeStack.Pop();
            if (n is SubViewport vp)
                reply.Add($"vp={vp.GetPath()} size={vp.Size} scale3d={vp.Scaling3DScale.ToString(System.Globalization.CultureInfo.InvariantCulture)} msaa={vp.Msaa3D} ssaa={vp.ScreenSpaceAA} update={vp.RenderTargetUpdateMode} disable3d={vp.Disable3D} posatlas={vp.PositionalShadowAtlasSize} hdr2d={vp.UseHdr2D} world3d_own={vp.OwnWorld3D}");
            if (n is LightFieldView lfv)
                reply.Add($"lightfield={lfv.Volume.Width}x{lfv.Volume.Height}x{lfv.Volume.Depth} mb={lfv.Volume.Width * lfv.Volume.Height * lfv.Volume.Depth * 4 / 1048576.0:0.0}");
            if (n is Camera3D camera && camera.Environment is Godot.Environment e)
                reply.Add($"env={camera.GetPath()} glow={e.GlowEnabled} ssao={e.SsaoEnabled} ssr={e.SsrEnabled} ssil={e.SsilEnabled} sdfgi={e.SdfgiEnabled} vfog={e.VolumetricFogEnabled}");
            if (n is WorldEnvironment we && we.Environment is Godot.Environment e2)
                reply.Add($"worldenv={we.GetPath()} glow={e2.GlowEnabled} ssao={e2.SsaoEnabled} ssr={e2.SsrEnabled} ssil={e2.SsilEnabled} sdfgi={e2.SdfgiEnabled} vfog={e2.VolumetricFogEnabled}");
            foreach (var child in n.GetChildren(true))
                nodeStack.Push(child);
        }
    }

    /// <summary>The shared shader and emitter material counts, and the pipeline compilations
    /// per kind.</summary>
    private static void AddSharedCaches(ControlReply reply)
    {
        reply.Add($"shaders={MaterialFactory.SharedShaderCount},{EmitterNode.SharedShaderCount},{GrassView.SharedShaderCount}");
        var (materialsTotal, materialsGlow) = EmitterNode.SharedMaterialCount();
        reply.Add($"emitter_materials={materialsTotal},{materialsGlow}");
        reply.Add(string.Create(CultureInfo.InvariantCulture, $"pipelines={Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsCanvas)},{Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsMesh)},{Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsSurface)},{Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsDraw)},{Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsSpecialization)}"));
    }

    /// <summary>Live instances still pointing at their shared shader beside the slots they hold.</summary>
    private void AddInstanceUniforms(ControlReply reply)
    {
        var census = InstanceUniformCensus.Take(_main.GetTree());
        reply.Add($"uniform_instances={census.Total}");
        reply.Add($"uniform_queued={census.Queued}");
        reply.Add($"uniform_orphans={census.Orphans}");
        reply.Add($"uniform_slots={census.Slots}");
        reply.Add($"uniform_buffer={InstanceUniformCensus.BufferSlots}");
    }

    /// <summary>
    /// Reads the GodotSharp tracker of live managed wrappers through reflection, since it is not
    /// public; if the type or property isn't found, the result is "unavailable" instead of an
    /// error.
    /// </summary>
    private static string DescribeWrappers()
    {
        var tracker = typeof(Godot.GodotObject).Assembly.GetType("Godot.DisposablesTracker")
            ?.GetProperty("GodotObjectInstances", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(null);
        if (tracker is not System.Collections.IEnumerable entries) return "unavailable";
        var byClass = new Dictionary<string, (int all, int singleRef)>();
        foreach (var entry in entries)
        {
            var keyProp = entry.GetType().GetProperty("Key")?.GetValue(entry);
            // Dead weak references and freed native objects are skipped, so only live wrappers are
            // counted.
            if (keyProp is not WeakReference<Godot.GodotObject> wr || !wr.TryGetTarget(out var go) ||
                !Godot.GodotObject.IsInstanceValid(go)) continue;
            var name = go.GetType().Name;
            byClass.TryGetValue(name, out var t);
            // The second count is RefCounted objects whose only reference is held by one owner,
            // the ones that would be freed once that owner lets go.
            byClass[name] = (t.all + 1, t.singleRef + (go is Godot.RefCounted rc && rc.GetReferenceCount() == 1 ? 1 : 0));
        }
        // Only the 30 classes with the most instances are listed, as Class:all/singleRef.
        return string.Join(' ', byClass.OrderByDescending(p => p.Value.all).Take(30).Select(
            p => $"{p.Key}:{p.Value.all}/{p.Value.singleRef}"));
    }

    private async Task ScreenshotCommand(string path, Rect2I? region, ControlReply reply)
    {
        // In low-processor mode a frame may never be drawn on its own, so one is forced; otherwise
        // the capture waits for the next frame to finish drawing so it holds current pixels.
        if (OS.LowProcessorUsageMode)
            RenderingServer.ForceDraw(true, 0);
        else
            await _main.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Error err = _main.SaveScreenshot(path, region);
        if (err == Error.Ok)
        {
            string full = Path.GetFullPath(path);
            // Each saved path is remembered for the contact sheet that SaveSheet builds later.
            _controlScreenshots.Add(full);
            reply.Add("path=" + full);
            reply.Finish();
        }
        else reply.Fail($"screenshot: {err} writing {path}");
    }

    /// <summary>Composites the saved screenshots into one PNG sheet — the dev loop's way to
    /// look at a module or a state at a glance instead of opening N files. Magenta is "nothing
    /// here".</summary>
    private string SaveSheet(string path, int columns, int width)
    {
        var cells = new List<Godot.Image>();
        foreach (string file in _controlScreenshots)
        {
            var cell = Godot.Image.LoadFromFile(file) ?? throw new IOException($"sheet: can't read {file}");
            if (cell.IsEmpty()) throw new IOException($"sheet: can't read {file}");
            cell.Convert(Godot.Image.Format.Rgb8);
            // Keep the aspect.
            cell.Resize(width, Math.Max(1, (int)Math.Round(cell.GetHeight() * (double)width / cell.GetWidth())),
                        Godot.Image.Interpolation.Bilinear);
            cells.Add(cell);
        }
        // With fewer shots than columns the sheet narrows to fit them. No shots at all leave zero
        // columns, and the row math below would divide by zero.
        columns = Math.Min(columns, cells.Count);
        int rows = (cells.Count + columns - 1) / columns;
        // Rows are spaced by the tallest cell, so shorter cells leave magenta showing below them.
        int cellHeight = cells.Max(t => t.GetHeight());
        // A 4-pixel gutter sits between cells. Example: 3 columns at 480 give 3*480 + 2*4 = 1448
        // pixels across.
        var sheet = Godot.Image.CreateEmpty(columns * width + (columns - 1) * 4,
                                            rows * cellHeight + (rows - 1) * 4,
                                            false, Godot.Image.Format.Rgb8);
        sheet.Fill(new Godot.Color(1.0f, 0.0f, 1.0f));
        for (int i = 0; i < cells.Count; i++)
            sheet.BlitRect(cells[i], new Godot.Rect2I(0, 0, cells[i].GetWidth(), cells[i].GetHeight()),
                           new Godot.Vector2I((i % columns) * (width + 4), (i / columns) * (cellHeight + 4)));
        string full = Path.GetFullPath(path);
        string? dir = Path.GetDirectoryName(full);
        // A bare file name has no directory part, so nothing is created in that case.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var err = sheet.SavePng(full);
        if (err != Godot.Error.Ok) throw new IOException($"sheet: {err} writing {full}");
        // The cells only live for this save: free them now rather than waiting on the GC.
        foreach (var cell in cells) cell.Dispose();
        sheet.Dispose();
        return full;
    }

    /// <summary>Interacts with the interactable carrying <paramref name="tag"/> — the harness
    /// command for door/light/sound/trap tests. Returns the refusal (no such interactable, or the
    /// input-block reason), or null once the interaction is ordered.</summary>
    internal string? UseObject(string tag, bool traceDrive = true)
    {
        var interactable = FindInteractable(tag);
        // Without an interaction controller nothing can be ordered, so that case gets the same
        // refusal as a missing tag.
        if (interactable == null || _main._interaction == null) return $"autouse: no interactable tagged '{tag}'";
        string? blocked = _main.InputBlockReason();
        if (blocked != null) return $"autouse {tag}: input blocked ({blocked})";
        var world = _main._area!.World;
        ConsoleLog.Print($"autouse {tag} at {world.Time:0.0} s: {interactable.Action}, leader {world.Leader}, conversation {world.Conversation?.ResRef}");
        // Drive tracing stays on after this call; nothing here turns it back off.
        if (_main._player != null && traceDrive) _main._player.TraceDrive = true;
        _main._interaction.Order(interactable, null);
        return null;
    }

    /// <summary>A <c>tag#N</c> resolves through the control queries' object lookup; otherwise the
    /// first interactable whose tag matches case-insensitively.</summary>
    private Pelbenia.Game.World.Interactable? FindInteractable(string tag)
    {
        if (_main._area == null) return null;
        // If a tag#N lookup finds nothing, or finds an object with no matching interactable, the
        // search falls back to a plain tag match on the whole string.
        if (tag.Contains('#'))
        {
            var ruleObject = Pelbenia.Core.Automation.ControlQueries.Find(_main._area.World, tag);
            // The match is by reference to the same core object, not by tag.
            if (ruleObject != null) return _main._area.Interactables.FirstOrDefault(i => ReferenceEquals(i.Core, ruleObject));
        }
        return _main._area.Interactables.FirstOrDefault(i =>
            i.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Walks the leader to the point <paramref name="x"/>, <paramref name="y"/> at the
    /// leader's current height. An unreachable goal is refused by the pathfinder, as a click is.
    /// <c>automove x y</c>. Returns the refusal, or null once the walk is ordered.</summary>
    internal string? MoveLeaderTo(float x, float y, bool traceDrive = true)
    {
        // The player may already have been freed on the engine side after a module unload, so the
        // reference alone is not enough.
        if (_main._player == null || _main._interaction == null || !Godot.GodotObject.IsInstanceValid(_main._player))
            return "automove: no leader (no module loaded)";
        string? blocked = _main.InputBlockReason();
        if (blocked != null) return $"automove: input blocked ({blocked})";
        // A new walk is refused while actions are queued, so it cannot pile up behind them or cut
        // across them.
        if (_main._player.Core.Actions.Count > 0)
            return $"automove: leader busy ({Pelbenia.Core.Automation.ControlQueries.ActionName(_main._player.Core)}; wait idle leader first)";
        // The height is kept from the leader's current position, so the goal is only ever a point
        // in the plane at that level.
        var goal = new System.Numerics.Vector3(x, y, _main._player.Position.Z);
        ConsoleLog.Print($"automove to {goal} from {_main._player.Position}");
        if (traceDrive) _main._player.TraceDrive = true;
        bool ordered = _main._interaction.MoveTo(goal);
        return ordered ? null : $"automove: no path to {x:0.00},{y:0.00} from {_main._player.Position}";
    }
}
