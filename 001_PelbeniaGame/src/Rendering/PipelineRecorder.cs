using System.IO;
using Pelbenia.Core.Scene;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The pipeline recorder (view.pipelinerecord, PELBENIA_PIPELINE_RECORD=PATH): each frame, every render pipeline
/// combination the tree draws (<see cref="PipelineKey"/>: shader, vertex format, view, samples, pass) that the seed
/// list does not hold yet is appended to it. A frame that built pipelines at draw time with nothing new is logged as
/// unexplained.
/// </summary>
public sealed partial class PipelineRecorder : Node
{
    /// <summary>The variable that starts the recorder from launch, naming its file.</summary>
    public const string Variable = "PELBENIA_PIPELINE_RECORD";

    private readonly string _path;
    private readonly HashSet<PipelineKey> _known = [];
    private readonly HashSet<ulong> _views = [];
    private int _frames, _lines, _added, _drawBuilds, _unexplained;
    private long _lastBuilds;

    private PipelineRecorder(string path)
    {
        _path = path;
        Name = "PipelineRecorder";
        ProcessMode = ProcessModeEnum.Always;
        if (File.Exists(path))
            foreach (var line in File.ReadAllLines(path))
                if (line.Trim() is { Length: > 0 } text && !text.StartsWith('#'))
                {
                    _lines++;
                    try { _known.Add(PipelineKey.Parse(text).Identity); }
                    catch (FormatException) { }
                }
        _lastBuilds = DrawBuilds();
    }

    /// <summary>The recorder running now; null while none is.</summary>
    public static PipelineRecorder? Instance { get; private set; }

    /// <summary>Starts recording into a seed list file (appended), stopping any recorder before.</summary>
    public static PipelineRecorder Start(SceneTree tree, string path)
    {
        Stop();
        var recorder = Instance = new PipelineRecorder(path);
        tree.Root.CallDeferred(Node.MethodName.AddChild, recorder);
        ConsoleLog.Print($"pipeline record: into {path} ({recorder._lines} lines read)");
        return recorder;
    }

    /// <summary>Starts the recorder when the launch asked for it.</summary>
    public static void StartFromEnvironment(SceneTree tree)
    {
        if (System.Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } path)
            Start(tree, path);
    }

    /// <summary>Stops the recorder, if one runs.</summary>
    public static void Stop()
    {
        if (Instance is not { } recorder)
            return;
        Instance = null;
        ConsoleLog.Print("pipeline record: stopped, " + recorder.Summary());
        if (IsInstanceValid(recorder))
            recorder.QueueFree();
    }

    /// <summary>Counts a viewport that registered its pass while recording.</summary>
    public void Track(Viewport viewport) => _views.Add(viewport.GetInstanceId());

    /// <summary>The recorder's counts.</summary>
    public string Summary() =>
        $"frames={_frames} combinations={_known.Count} lines={_lines} added={_added} draw_builds={_drawBuilds} unexplained_frames={_unexplained} views={_views.Count}";

    public override void _Process(double delta)
    {
        _frames++;
        var fresh = new List<string>();
        foreach (var key in KeysNow(GetTree()))
            if (_known.Add(key.Identity))
                fresh.Add(key.ToString());
        long builds = DrawBuilds();
        long built = builds - _lastBuilds;
        _lastBuilds = builds;
        _drawBuilds += (int)Math.Max(built, 0);
        if (fresh.Count > 0)
        {
            File.AppendAllLines(_path, fresh);
            _added += fresh.Count;
            _lines += fresh.Count;
        }
        else if (built > 0)
        {
            _unexplained++;
            ConsoleLog.Print($"pipeline record: unexplained ({built} pipelines built at draw, frame {Engine.GetProcessFrames()})");
        }
    }

    /// <summary>Every pipeline combination the tree draws now: each visible geometry's surfaces, their next passes
    /// and overlays, in the viewports they draw in.</summary>
    public static IEnumerable<PipelineKey> KeysNow(SceneTree tree)
    {
        var stack = new Stack<Node>();
        stack.Push(tree.Root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            foreach (var child in node.GetChildren(true))
                stack.Push(child);
            if (node is not GeometryInstance3D geometry || !geometry.IsVisibleInTree())
                continue;
            var (mesh, multiMesh) = node switch
            {
                MeshInstance3D instance => (instance.Mesh, false),
                MultiMeshInstance3D instances => (instances.Multimesh?.Mesh, true),
                _ => (null, false),
            };
            if (mesh is null)
                continue;
            var viewport = geometry.GetViewport();
            string view = PipelineViews.KindOf(viewport);
            int samples = viewport.Msaa3D switch
            {
                Viewport.Msaa.Msaa2X => 2,
                Viewport.Msaa.Msaa4X => 4,
                Viewport.Msaa.Msaa8X => 8,
                _ => 1,
            };
            bool motion = view == PipelineViews.Root && PipelineViews.RootMotionVectors;
            bool skinned = node is MeshInstance3D { Skin: not null } || node is MeshInstance3D skin && !skin.Skeleton.IsEmpty;
            var shadow = geometry.CastShadow switch
            {
                GeometryInstance3D.ShadowCastingSetting.Off => PipelineShadow.None,
                GeometryInstance3D.ShadowCastingSetting.ShadowsOnly => PipelineShadow.Only,
                _ => PipelineShadow.Casts,
            };
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            {
                var material = geometry.MaterialOverride
                    ?? (node as MeshInstance3D)?.GetSurfaceOverrideMaterial(surface)
                    ?? mesh.SurfaceGetMaterial(surface);
                var (format, primitive) = FormatOf(mesh, surface);
                PipelineKey Key(Material? drawn, PipelineDraw draw) => new(ShaderName(drawn), format, primitive, skinned,
                    multiMesh, view, samples, draw, Transparent(drawn), shadow, motion);
                yield return Key(material, PipelineDraw.Surface);
                for (var next = material?.NextPass; next is not null; next = next.NextPass)
                    yield return Key(next, PipelineDraw.NextPass);
                if (geometry.MaterialOverlay is { } overlay)
                    yield return Key(overlay, PipelineDraw.Overlay);
            }
        }
    }

    /// <summary>A surface's vertex format and primitive: an array mesh's own; a made mesh's from the arrays it holds
    /// (triangles).</summary>
    private static (ulong Format, int Primitive) FormatOf(Mesh mesh, int surface)
    {
        if (mesh is ArrayMesh arrays)
            return ((ulong)arrays.SurfaceGetFormat(surface) & PipelineKey.FormatMask, (int)arrays.SurfaceGetPrimitiveType(surface));
        ulong format = 0;
        var held = mesh.SurfaceGetArrays(surface);
        for (int type = 0; type < held.Count; type++)
            if (held[type].VariantType != Variant.Type.Nil)
                format |= 1UL << type;
        return (format & PipelineKey.FormatMask, (int)Mesh.PrimitiveType.Triangles);
    }

    private static string ShaderName(Material? material) => material switch
    {
        ShaderMaterial { Shader: { } shader } => PipelineShaders.NameOf(shader),
        null => "godot:default",
        _ => "godot:" + material.GetType().Name,
    };

    private static bool Transparent(Material? material) => material switch
    {
        BaseMaterial3D standard => standard.Transparency != BaseMaterial3D.TransparencyEnum.Disabled,
        ShaderMaterial { Shader: { } shader } => shader.Code.Contains("blend_", StringComparison.Ordinal)
            || shader.Code.Contains("ALPHA", StringComparison.Ordinal),
        _ => false,
    };

    private static long DrawBuilds() => (long)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw);
}
