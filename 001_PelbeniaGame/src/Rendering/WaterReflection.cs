using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The water's planar reflection: a camera mirrored across the plane of the water in view draws the scene into a
/// texture the water shaders read (pelbenia_water_reflection_tex, with its view-projection), and a second one does
/// the same for a lower water beside it (the "under" plane). The mirrored cameras leave out camera layer 16, which
/// makes the materials drop what lies below their plane (<see cref="PlaneParam"/>: x the plane, y on, z the under
/// plane, w on); the under camera also leaves out layer 13, which picks the under plane.
/// </summary>
public static partial class WaterReflection
{
    /// <summary>The planes' global: x the plane's height, y 1 while drawn, z the under plane's, w 1 while drawn.</summary>
    public static readonly StringName PlaneParam = "pelbenia_water_plane";

    private static readonly StringName MatrixParam = "pelbenia_water_reflection";
    private static readonly StringName TextureParam = "pelbenia_water_reflection_tex";
    private static readonly StringName UnderMatrixParam = "pelbenia_water_reflection_under";
    private static readonly StringName UnderTextureParam = "pelbenia_water_reflection_under_tex";

    /// <summary>The camera layers the mirrored views leave out (16: the reflection layer; 13: not the under view).</summary>
    private const uint ReflectionLayer = 1u << 15, PlaneLayer = 1u << 12;

    /// <summary>Two waters closer in height than this share a plane.</summary>
    private const float SamePlane = 0.5f;

    private static readonly List<GeometryInstance3D> WaterSurfaces = [];
    private static readonly List<GeometryInstance3D> Reflectors = [];
    private static readonly List<MeshInstance3D> Parts = [];
    private static bool _globalsAdded;
    private static bool _warming;
    private static Driver? _driver;

    /// <summary>The plane reflected now; null while none is.</summary>
    public static float? CurrentPlane { get; private set; }

    /// <summary>The under plane reflected now; null while none is.</summary>
    public static float? CurrentUnderPlane { get; private set; }

    /// <summary>Counts the changes to the set of water surfaces.</summary>
    public static int WatersVersion { get; private set; }

    /// <summary>The region water surfaces (the haze over water reads them).</summary>
    public static IReadOnlyList<GeometryInstance3D> Surfaces => WaterSurfaces;

    /// <summary>Declares the globals, once.</summary>
    public static void EnsureGlobals()
    {
        if (_globalsAdded)
            return;
        _globalsAdded = true;
        var black = ImageTexture.CreateFromImage(Image.CreateEmpty(1, 1, false, Image.Format.Rgba8));
        RenderingServer.GlobalShaderParameterAdd(PlaneParam, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        RenderingServer.GlobalShaderParameterAdd(MatrixParam, RenderingServer.GlobalShaderParameterType.Mat4, Projection.Identity);
        RenderingServer.GlobalShaderParameterAdd(TextureParam, RenderingServer.GlobalShaderParameterType.Sampler2D, black);
        RenderingServer.GlobalShaderParameterAdd(UnderMatrixParam, RenderingServer.GlobalShaderParameterType.Mat4, Projection.Identity);
        RenderingServer.GlobalShaderParameterAdd(UnderTextureParam, RenderingServer.GlobalShaderParameterType.Sampler2D, black);
    }

    /// <summary>A region water surface: it is a water the haze knows, not one that reflects.</summary>
    public static void RegisterSurface(GeometryInstance3D surface)
    {
        if (WaterSurfaces.Contains(surface))
            return;
        WaterSurfaces.Add(surface);
        WatersVersion++;
    }

    /// <summary>A reflecting (rich) water surface: its plane is drawn mirrored while it is in view.</summary>
    public static void Register(GeometryInstance3D surface)
    {
        if (Reflectors.Contains(surface))
            return;
        Reflectors.Add(surface);
        WatersVersion++;
        Ensure(surface);
    }

    /// <summary>Records a part the mirrored views draw; its own shader drops what lies below the plane it is drawn for.</summary>
    public static void RegisterPart(MeshInstance3D part, Material material, MaterialFactory materials)
    {
        if (!Parts.Contains(part))
            Parts.Add(part);
    }

    /// <summary>Forgets every water (the area is leaving) and stops the mirrored views.</summary>
    public static void Clear()
    {
        WaterSurfaces.Clear();
        Reflectors.Clear();
        Parts.Clear();
        WatersVersion++;
        _driver?.Stop();
    }

    /// <summary>Draws the mirrored views while the pipelines warm up, whatever is in view; true when a plane exists.</summary>
    public static bool WarmupBegin()
    {
        _warming = true;
        return _driver?.Refresh(true) == true;
    }

    /// <summary>Ends the warm-up's mirrored views.</summary>
    public static void WarmupEnd()
    {
        _warming = false;
        _driver?.Refresh(false);
    }

    private static void Ensure(Node from)
    {
        if (_driver is not null && GodotObject.IsInstanceValid(_driver))
            return;
        _driver = new Driver();
        var root = from.IsInsideTree() ? from.GetTree().Root : ((SceneTree)Engine.GetMainLoop()).Root;
        root.CallDeferred(Node.MethodName.AddChild, _driver);
    }

    /// <summary>The mirrored views: picks the planes each frame and moves their cameras.</summary>
    private sealed partial class Driver : Node
    {
        private readonly SubViewport _view = new() { Name = "WaterReflection", RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
        private readonly SubViewport _under = new() { Name = "WaterReflectionUnder", RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
        private readonly Camera3D _camera = new() { CullMask = 0xFFFFFu & ~ReflectionLayer };
        private readonly Camera3D _underCamera = new() { CullMask = 0xFFFFFu & ~ReflectionLayer & ~PlaneLayer };

        public Driver()
        {
            Name = "WaterReflectionDriver";
            ProcessMode = ProcessModeEnum.Always;
            _view.AddChild(_camera);
            _under.AddChild(_underCamera);
            AddChild(_view);
            AddChild(_under);
            PipelineViews.Register(_view, PipelineViews.WaterReflection);
            PipelineViews.Register(_under, PipelineViews.WaterReflection);
        }

        public override void _Ready() => EnsureGlobals();

        public override void _Process(double delta) => Refresh(_warming);

        public void Stop()
        {
            _view.RenderTargetUpdateMode = _under.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
            CurrentPlane = CurrentUnderPlane = null;
            if (_globalsAdded)
                RenderingServer.GlobalShaderParameterSet(PlaneParam, Vector4.Zero);
        }

        /// <summary>Picks the plane of the nearest reflecting water in view (or any, when warming) and the lower one
        /// beside it, and mirrors the main camera across each; true while a plane is drawn.</summary>
        public bool Refresh(bool any)
        {
            Reflectors.RemoveAll(surface => !IsInstanceValid(surface));
            Parts.RemoveAll(part => !IsInstanceValid(part));
            if (GetViewport()?.GetCamera3D() is not { } main)
            {
                Stop();
                return false;
            }
            float? plane = null, under = null;
            float nearest = float.MaxValue;
            foreach (var surface in Reflectors)
            {
                if (!surface.IsVisibleInTree())
                    continue;
                var box = surface.GlobalTransform * surface.GetAabb();
                if (!any && !main.IsPositionInFrustum(box.GetCenter()))
                    continue;
                float height = box.End.Y;
                float distance = main.GlobalPosition.DistanceTo(box.GetCenter());
                if (distance < nearest)
                {
                    if (plane is { } previous && Math.Abs(previous - height) > SamePlane)
                        under = Math.Min(previous, height);
                    nearest = distance;
                    plane = height;
                }
                else if (plane is { } kept && Math.Abs(kept - height) > SamePlane)
                    under = Math.Min(under ?? height, height);
            }
            if (under is { } low && plane is { } high && low > high)
                (plane, under) = (low, high);
            CurrentPlane = plane;
            CurrentUnderPlane = under;
            EnsureGlobals();
            var size = GetViewport().GetVisibleRect().Size;
            var pixels = new Vector2I(Math.Max(1, (int)size.X / 2), Math.Max(1, (int)size.Y / 2));
            Mirror(_view, _camera, main, plane, pixels, MatrixParam, TextureParam);
            Mirror(_under, _underCamera, main, under, pixels, UnderMatrixParam, UnderTextureParam);
            RenderingServer.GlobalShaderParameterSet(PlaneParam,
                new Vector4(plane ?? 0f, plane is null ? 0f : 1f, under ?? 0f, under is null ? 0f : 1f));
            return plane is not null;
        }

        private static void Mirror(SubViewport view, Camera3D camera, Camera3D main, float? plane, Vector2I pixels,
            StringName matrixParam, StringName textureParam)
        {
            if (plane is not { } height)
            {
                view.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
                return;
            }
            if (view.Size != pixels)
                view.Size = pixels;
            if (view.World3D != main.GetWorld3D())
                view.World3D = main.GetWorld3D();
            var eye = main.GlobalTransform;
            // The eye and its view mirrored across y = height; the up stays up, so the camera is a proper one whose
            // picture holds the mirrored scene.
            var position = new Vector3(eye.Origin.X, 2f * height - eye.Origin.Y, eye.Origin.Z);
            var forward = -eye.Basis.Z;
            forward = new Vector3(forward.X, -forward.Y, forward.Z);
            var up = Mathf.Abs(forward.Normalized().Dot(Vector3.Up)) > 0.999f ? Vector3.Forward : Vector3.Up;
            camera.GlobalTransform = new Transform3D(Basis.LookingAt(forward, up), position);
            camera.Fov = main.Fov;
            camera.Near = main.Near;
            camera.Far = main.Far;
            camera.KeepAspect = main.KeepAspect;
            camera.Current = true;
            view.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            var viewProjection = camera.GetCameraProjection() * new Projection(camera.GetCameraTransform().AffineInverse());
            RenderingServer.GlobalShaderParameterSet(matrixParam, viewProjection);
            RenderingServer.GlobalShaderParameterSet(textureParam, view.GetTexture());
        }
    }
}
