using System.Linq;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Game.Rendering;
using Godot;
using Godot.Collections;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Renders one upgrade's model to a <c>SubViewport</c> texture for the
/// preview panel, with the camera placed on the scene's <c>camerahook</c>.
/// </summary>
public partial class UpgradePreview : TextureRect
{
    private readonly SubViewport _viewport = new()
    {
        OwnWorld3D = true,
        TransparentBg = false,
        RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
    };

    private readonly Node3D _gameSpace = new() { Basis = GameSpace.RootRotation };
    private readonly Camera3D _camera = new() { Fov = FieldOfView };

    private Node3D? _shown;

    /// <summary>
    /// Matches the preview camera the `camerahook` nodes were authored for.
    /// </summary>
    private const float FieldOfView = 22.726f;

    /// <summary>Skytour rotates its previewed speeder about its up axis (<c>spinobject</c>).</summary>
    private const float SpinDegreesPerSecond = -70f;

    /// <summary>Share of the frame a fitted model may fill.</summary>
    private const float FitShare = 0.9f;

    /// <summary>The node being spun, when that spin applies.</summary>
    private Node3D? _spin;

    /// <summary>The frame being driven by the model's own <c>rotate</c> clip, when there is one.</summary>
    private Node3D? _driver;

    /// <summary>The <c>rotate</c> clip's rotation curve — sampled on the driver's own name.</summary>
    private MdlController? _rotate;

    /// <summary>Length of the <c>rotate</c> clip, so playback can loop it.</summary>
    private float _rotateLength;

    /// <summary>Seconds the preview has been showing, driving the <c>rotate</c> clip.</summary>
    private float _time;

    /// <summary>
    /// The model whose <c>camerahook</c>, <c>rotatehook</c> and
    /// <c>driverhook</c> nodes stage the preview. While null, nothing is shown.
    /// </summary>
    public StaticModel? Scene { get; init; }

    public override void _Ready()
    {
        // The preview takes no input, so clicks pass to the shop controls beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        // Scale the viewport texture to fill the panel.
        ExpandMode = ExpandModeEnum.IgnoreSize;
        StretchMode = StretchModeEnum.Scale;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // MSAA 4x is a godot configuration concern, not an assets fidelity
        // concern — the assets layer stays backend-agnostic.
        ViewportAntiAliasing.Apply(_viewport);
        PipelineViews.Register(_viewport, "upgrade-preview");
        SubViewportFirstFrame.Render(_viewport);

        AddChild(_viewport);
        _viewport.AddChild(_gameSpace);
        _gameSpace.AddChild(_camera);
        // Lighting sits beside the camera in game space, not inside the scene's own root.
        _gameSpace.AddChild(FrameOrder.Place(new SceneLighting { Name = "Lighting" }, FrameOrder.PreviewLighting));
        if (Scene is not null)
        {
            // The scene root is moved under the game-space rotation so its hooks line up with the
            // camera placed there.
            _gameSpace.AddChild(Scene.Root);

            if (HideBackdrop)
            {
                // The opaque pane: it would fill the whole viewport behind
                // the model.
                foreach (Node node in Scene.Root.FindChildren("*", nameof(MeshInstance3D), recursive: true))
                {
                    ((MeshInstance3D)node).Visible = false;
                }
            }
        }

        // Keep the tones matching the rest of the game's pipeline.
        _viewport.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = Colors.Black,
                TonemapMode = Godot.Environment.ToneMapper.Linear,
            },
            Compositor = new Godot.Compositor
            {
                CompositorEffects = [GammaDecodePass.Shared],
            },
        });

        // The rect displays whatever the viewport renders, which updates every frame.
        Texture = _viewport.GetTexture();

        Resized += () =>
        {
            if (!MatchScreenPixels)
            {
                // With MatchScreenPixels, _Process sizes the viewport in screen pixels each frame
                // instead.
                _viewport.Size = (Vector2I)Size.Max(Vector2.One);
            }
        };
        // Sized once here, since Resized may not fire before the first frame.
        _viewport.Size = (Vector2I)Size.Max(Vector2.One);
    }

    /// <summary>Skytour's <c>modelviewHB</c>: draw the stage at the panel's size, in screen pixels.</summary>
    public bool MatchScreenPixels { get; init; }

    /// <summary>Skytour: conceal the opaque pane behind the model.</summary>
    public bool HideBackdrop { get; init; }

    /// <summary>
    /// The panel's width ÷ height, when it differs from the square the model
    /// is fitted to. Zero or less keeps fitting to a square.
    /// </summary>
    public float WidthAspect
    {
        init
        {
            if (value <= 0f)
            {
                return;
            }

            // Widen about the horizontal, which leaves the model's height
            // where the authored camera keeps it.
            float horizontalHalf = Mathf.DegToRad(FieldOfView) / 2f;
            _camera.KeepAspect = Camera3D.KeepAspectEnum.Width;
            // Widening keeps the vertical angle: tan of the horizontal half-angle is tan of the
            // vertical half-angle times the aspect. With 22.726° and an aspect of 2, the
            // half-angle tangent is about 0.201 and becomes 0.402, so the horizontal FOV is about
            // 43.8°.
            _camera.Fov = Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(horizontalHalf) * value));
        }
    }

    /// <param name="centring">How the model is centred on its pivot before it is shown.</param>
    public void Show(Node3D model, string suffix, PreviewCentring centring = PreviewCentring.None)
    {
        // Clears the previous model first, resetting the driver to identity so a half-played
        // rotate pose does not carry over.
        Clear();
        if (Scene is null)
        {
            return;
        }

        Node3D root = Scene.Root;
        // A suffixed hook wins; the plain camerahook is the fallback, and without either the
        // camera keeps its last transform.
        if ((ModelBuilder.FindNode(root, "camerahook" + suffix) ?? ModelBuilder.FindNode(root, "camerahook")) is { } hook)
        {
            _camera.Transform = root.Transform * hook.Transform;
        }

        _time = 0f;
        _rotate = null;

        // A scene with a `rotatehook` parks the model on it and lets the
        // `rotate` clip drive its `driverhook`.
        if (ModelBuilder.FindNode(root, "rotatehook" + suffix) is { } pivot)
        {
            Centre(model, pivot, centring);
            pivot.AddChild(model);
            _driver = ModelBuilder.FindNode(root, "driverhook" + suffix);

            MdlAnimation? rotate = Scene.Model.Animations.FirstOrDefault(a => a.Name.Equals("rotate", System.StringComparison.OrdinalIgnoreCase));
            // The clip's curve for driverhook is matched case-insensitively, like the clip's own
            // name; a missing clip or node leaves _rotate null and nothing animates.
            _rotate = rotate?.Root.DescendantsAndSelf()
                .FirstOrDefault(n => n.Name.Equals("driverhook" + suffix, System.StringComparison.OrdinalIgnoreCase))
                ?.GetController(MdlControllerType.Orientation);
            _rotateLength = rotate?.Length ?? 0f;
            // The model itself is freed on Clear here, while the hooks stay in the scene.
            _shown = model;
            return;
        }

        // A preview node for every other upgrade too: reparenting the model
        // straight under the stage would turn a centring offset or a turntable
        // on the next Show into a second move on the same node.
        _spin = new Node3D { Name = "Spin" };
        root.AddChild(_spin);
        Centre(model, _spin, centring);
        _spin.AddChild(model);
        // Freeing the Spin node on Clear takes the model with it and leaves the stage's own nodes
        // untouched.
        _shown = _spin;
    }

    /// <inheritdoc cref="PreviewCentring"/>
    private void Centre(Node3D model, Node3D pivot, PreviewCentring centring)
    {
        if (centring == PreviewCentring.None || Scene is null)
        {
            return;
        }

        // Bounds are measured in the model's parent frame, including its own transform, so
        // subtracting the centre from Position lands it on the pivot's origin.
        Aabb? bounds = Bounds(model, model.Transform);
        if (bounds is { } authored)
        {
            Vector3 centre = authored.GetCenter();
            if (centring == PreviewCentring.Horizontal)
            {
                // Down the model's own length only.
                centre.Z = 0f;
            }

            model.Position -= centre;
        }

        // Both the camera and this chain live under the game-space node, so the pivot's origin
        // here is comparable to the camera's transform.
        Transform3D gameChain = Scene.Root.Transform * ChainTransform(pivot, Scene.Root);

        // In camera space X measures how far off-centre the pivot sits and Y
        // how far it sits above the camera's line of sight.
        Vector3 inCamera = _camera.Transform.AffineInverse() * (gameChain * Vector3.Zero);
        // Z is dropped so this step only slides the camera sideways (and up for Full) and never
        // changes its distance; FitInView alone moves it along the view axis.
        var offset = new Vector3(inCamera.X, centring == PreviewCentring.Full ? inCamera.Y : 0f, z: 0f);

        // Lateral, about where the camera faces.
        _camera.Position += _camera.Transform.Basis * offset;

        if (centring == PreviewCentring.Full && bounds is { } measured)
        {
            // About the pivot's own origin, where the model now sits centred.
            FitInView(gameChain, new Aabb(-measured.Size / 2f, measured.Size));
        }
    }

    /// <summary>
    /// Pulls the camera straight back until <paramref name="box"/> fits —
    /// which of the frame's width and height bind follows from the panel's
    /// shape, with a 90% margin.
    /// </summary>
    private void FitInView(Transform3D toGame, Aabb box)
    {
        float aspect = Size.X > 0f && Size.Y > 0f ? Size.X / Size.Y : 1f;
        float halfTan = Mathf.Tan(Mathf.DegToRad(_camera.Fov) / 2f);
        float width, height;
        if (_camera.KeepAspect == Camera3D.KeepAspectEnum.Height)
        {
            height = halfTan;
            width = halfTan * aspect;
        }
        else
        {
            width = halfTan;
            height = halfTan / aspect;
        }

        // Into the camera's own frame.
        Transform3D intoCamera = _camera.Transform.AffineInverse() * toGame;
        float pull = 0f;
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = intoCamera * box.GetEndpoint(i);

            // Which of the two is the binding constraint varies by corner,
            // so take the worse of them for every corner.
            float perWidth = Mathf.Abs(corner.X) / (width * FitShare);
            float perHeight = Mathf.Abs(corner.Y) / (height * FitShare);
            // Distance from a corner to the frame edge scales with depth, so the camera must back
            // off until depth ≥ |x| ÷ half-extent; adding corner.Z accounts for where the corner
            // already sits along the view axis. A corner at X 1, Z -5 with a width tangent of 0.2
            // at 90% needs a depth of about 5.56, so a pull of 0.56.
            pull = Mathf.Max(pull, Mathf.Max(perWidth, perHeight) + corner.Z);
        }

        // Only ever pulls back; a model already inside the frame leaves the camera where the hook
        // put it.
        if (pull > 0f)
        {
            _camera.Position += _camera.Transform.Basis.Z.Normalized() * pull;
        }
    }

    /// <summary>
    /// The transform from <paramref name="node"/>'s frame up to
    /// <paramref name="ancestor"/>'s, excluding the ancestor's own.
    /// </summary>
    private static Transform3D ChainTransform(Node3D node, Node ancestor)
    {
        Transform3D chain = Transform3D.Identity;
        // Stops at the ancestor without applying it; a node outside the ancestor's subtree walks
        // to the tree's root instead.
        for (Node? current = node; current is not null && current != ancestor; current = current.GetParent())
        {
            if (current is Node3D spatial)
            {
                chain = spatial.Transform * chain;
            }
        }

        return chain;
    }

    /// <param name="toFrame">Transform mapping a point in this node's frame to the caller's.</param>
    private static Aabb? Bounds(Node node, Transform3D toFrame)
    {
        if (node is Node3D hidden && !hidden.Visible)
        {
            // Out of both the rendering and the measurement.
            return null;
        }

        Aabb? union = null;
        if (node is MeshInstance3D { Mesh: not null } mesh)
        {
            Aabb box = mesh.GetAabb();
            // Empty meshes are skipped so they cannot pull the union towards their origin.
            if (box.Size.LengthSquared() > 0f)
            {
                union = toFrame * box;
            }
        }

        foreach (Node child in node.GetChildren())
        {
            // Non-3D children have no transform of their own and pass the parent's frame through.
            var t = child is Node3D c ? toFrame * c.Transform : toFrame;
            if (Bounds(child, t) is { } b)
            {
                union = union is { } u ? u.Merge(b) : b;
            }
        }

        return union;
    }

    public void Clear()
    {
        if (_shown is not null && GodotObject.IsInstanceValid(_shown))
        {
            _shown.GetParent()?.RemoveChild(_shown);
            // Detached first so it leaves the scene at once rather than at the end of the frame.
            _shown.QueueFree();
        }

        _shown = null;
        _spin = null;
        _rotate = null;

        if (_driver is not null && GodotObject.IsInstanceValid(_driver))
        {
            _driver.Quaternion = Quaternion.Identity;
        }

        _driver = null;
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree())
        {
            return;
        }

        if (MatchScreenPixels)
        {
            // A whole pixel per position only where one lands — the stage does
            // not wander a pixel for every hundredth of its travel, which is
            // what a viewport texture resized to its control's own fractional
            // rectangle did.
            Vector2 rounded = (Size * GetGlobalTransformWithCanvas().Scale).Round();
            // At least one pixel per side; a zero-size viewport cannot render.
            var wanted = (Vector2I)rounded.Max(Vector2.One);
            if (_viewport.Size != wanted)
            {
                _viewport.Size = wanted;
            }
        }

        _time += (float)delta;
        // Spin and the rotate clip are exclusive: Show sets only one of _spin or _driver.
        if (_spin is not null)
        {
            // Local about the stage's own vertical, where the spin turns no
            // matter how a theme has leaned its root.
            _spin.RotateObjectLocal(Vector3.Back, Mathf.DegToRad(SpinDegreesPerSecond) * (float)delta);
            return;
        }

        if (_rotate is { RowCount: > 0 } && _driver is not null && _rotateLength > 0f)
        {
            // Wrapping time loops the clip; the length check avoids a modulo by zero.
            _driver.Quaternion = Sample(_rotate, _time % _rotateLength);
        }
    }

    /// <summary>
    /// <paramref name="controller"/>'s rotation at <paramref name="time"/>,
    /// slerped between the authored keys.
    /// </summary>
    private static Quaternion Sample(MdlController controller, float time)
    {
        int last = controller.RowCount - 1;
        // Before the first key, or with a single key, the first pose holds.
        if (time <= controller.Times[0] || last == 0)
        {
            return GameSpace.Q(controller.RowQuaternion(0)).Normalized();
        }

        for (int i = 0; i < last; i++)
        {
            float start = controller.Times[i];
            float end = controller.Times[i + 1];
            if (time < end)
            {
                // Coincident keys give a share of 0 rather than dividing by zero.
                float share = end > start ? (time - start) / (end - start) : 0f;
                return GameSpace.Q(controller.RowQuaternion(i)).Normalized()
                    .Slerp(GameSpace.Q(controller.RowQuaternion(i + 1)).Normalized(), share);
            }
        }

        // Past the last key — only a clip authored longer than its own
        // keys reaches here, where holding the final pose is what the clip says.
        return GameSpace.Q(controller.RowQuaternion(last)).Normalized();
    }
}
