using System;
using System.Collections.Generic;
using Pelbenia.Core;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;
using Math = System.Math;

namespace Pelbenia.Game.Gui;

/// <summary>
/// A TextureRect showing one model or character in a small, self-contained 3D scene rendered by
/// its own SubViewport: its own world with a camera, lighting and a black backdrop, and no level.
/// </summary>
public partial class CharacterPreview : TextureRect
{
    /// <summary>The preview camera's default vertical field of view, in degrees.</summary>
    internal const float FieldOfView = 22.726f;

    /// <summary>Releases every preview currently in the scene tree.</summary>
    public static void ReleaseAll()
    {
        // Each Release call only frees nodes; it never removes the preview from InTree, so the set
        // is not changed while this loop runs over it.
        foreach (var preview in InTree)
            preview.Release();
    }

    /// <summary>
    /// The viewport renders its own world, so the preview never picks up the level's lights or
    /// environment. It redraws only while it is visible.
    /// </summary>
    private readonly SubViewport _viewport = new()
    {
        OwnWorld3D = true,
        TransparentBg = false,
        RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible,
    };
    private readonly Node3D _gameSpace = new() { Basis = GameSpace.RootRotation };
    private readonly Camera3D _camera = new() { Fov = FieldOfView };

    /// <summary>The preview camera, for callers that drive it (e.g. an orbit mode rotating around the model).</summary>
    internal Camera3D Camera => _camera;

    private Node3D? _character;
    public StaticModel? Scene { get; set; }

    public bool RaiseAlongHook { get; set; }

    /// <summary>Widens the camera's field of view by <paramref name="ratio"/> (never narrower than <see cref="FieldOfView"/>).</summary>
    public void SetHeightRatio(float ratio)
    {
        var half = Mathf.DegToRad(FieldOfView) / 2f;
        // The widening is applied to the tangent of the half-angle rather than to the angle
        // itself, so the visible height scales linearly. For example, with ratio 2 the half-angle
        // goes from about 11.36° to about 21.9°, giving a field of view near 43.8°. Ratios below 1
        // are clamped to 1.
        _camera.Fov = Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(half) * Math.Max(1f, ratio)));
    }
    /// <summary>Overrides the preview camera's near/far clip for every subsequent pose, leaving the field of view alone. Null (the default) leaves the camera untouched.</summary>
    public (float Near, float Far)? Clip { get; set; }
    public bool MatchScreenPixels { get; set; } = true;

    /// <summary>
    /// Keeps built characters, detaching them from the scene instead of freeing them on every
    /// swap. Releasing the pane still frees the current one.
    /// </summary>
    public bool KeepCharacters { get; set; }
    private static readonly HashSet<CharacterPreview> InTree = new();

    public override void _EnterTree()
    {
        InTree.Add(this);
    }

    public override void _ExitTree()
    {
        InTree.Remove(this);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ExpandMode = ExpandModeEnum.IgnoreSize;
        StretchMode = StretchModeEnum.KeepAspectCovered;
        ViewportAntiAliasing.Apply(_viewport);
        PipelineViews.Register(_viewport, "character-preview");
        SubViewportFirstFrame.Render(_viewport);

        AddChild(_viewport);
        _viewport.AddChild(_gameSpace);
        _gameSpace.AddChild(_camera);
        _gameSpace.AddChild(FrameOrder.Place(new SceneLighting { Name = "Lighting" }, 3005));
        if (Scene != null)
            _gameSpace.AddChild(Scene.Root);
        _viewport.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Colors.Black, TonemapMode = Godot.Environment.ToneMapper.Linear },
            Compositor = new Compositor { CompositorEffects = [GammaDecodePass.Shared] },
        });

        Texture = _viewport.GetTexture();
        Resized += () =>
        {
            // When the viewport tracks screen pixels, _Process owns its size. Only the
            // logical-size mode resizes it here.
            if (!MatchScreenPixels)
                _viewport.Size = (Vector2I)Size.Max(Vector2.One);
        };
        _viewport.Size = (Vector2I)Size.Max(Vector2.One);
    }

    public override void _Process(double delta)
    {
        if (!MatchScreenPixels || !IsVisibleInTree())
            return;
        var (target, transform) = (Size, GetGlobalTransformWithCanvas());
        var physical = target * transform.Scale;
        physical = physical.Round();
        // The physical size is rounded and then clamped to at least 1×1, because a zero-sized
        // viewport cannot render.
        var rounded = (Vector2I)physical.Max(Vector2.One);
        // The size is assigned only when it changes, since every assignment reallocates the render
        // target.
        if (_viewport.Size != rounded)
            _viewport.Size = rounded;
    }

    /// <summary>
    /// Shows <paramref name="creature"/> (null for character-less scenes) playing <paramref name="pose"/>,
    /// falling back to "pause1", and poses the scene with <paramref name="sceneAnimation"/>, or with
    /// <paramref name="pose"/> where the scene lacks that animation. The camera lands on the named hook;
    /// <paramref name="cameraHeight"/> defaults to the rest height of the creature's camerahook/head_g bone.
    /// </summary>
    public void Show(Creature? creature, string pose, string? sceneAnimation, string cameraHook, float? cameraHeight = null)
    {
        // With KeepCharacters set, the old character is only detached so the caller can reuse it.
        // Otherwise it is queued for freeing.
        if (_character != null)
        {
            if (KeepCharacters)
                _gameSpace.RemoveChild(_character);
            else
                _character.QueueFree();
        }
        _character = null;
        if (Clip is { } clip)
            (_camera.Near, _camera.Far) = clip;
        // The scene falls back to the character's pose only when a scene animation was requested
        // and that animation failed to apply.
        if (Scene != null && sceneAnimation != null && !Scene.Pose(sceneAnimation))
            Scene.Pose(pose);
        if (creature == null)
        {
            PlaceCamera(cameraHook, cameraHeight ?? 0);
            return;
        }
        _character = creature.Visual;
        // The character is turned a quarter turn about z before it is added, so it faces the
        // camera in game space.
        _character.Rotation = new Vector3(0f, 0f, -Mathf.Pi / 2f);
        _gameSpace.AddChild(_character);
        // Play is called after the character enters the tree. If the requested pose is missing,
        // "pause1" is played instead.
        if (!creature.Play(pose, true))
            creature.Play("pause1", true);
        PlaceCamera(cameraHook, cameraHeight ?? CameraHeight(creature.Visual));
    }

    /// <summary>
    /// Displays <paramref name="scene"/> with the camera on its <paramref name="hookName"/> hook.
    /// </summary>
    public void ShowScene(StaticModel? scene, string hookName = "camerahook")
    {
        // An earlier scene may have left the camera under one of its hooks; bring it back before
        // resolving the new hook.
        if (_camera.GetParent() != _gameSpace)
        {
            _camera.GetParent()?.RemoveChild(_camera);
            _gameSpace.AddChild(_camera);
        }
        // Free any prior scene rather than just detaching it, so superseded builds don't linger.
        if (Scene is { } prior && prior != scene && GodotObject.IsInstanceValid(prior.Root))
        {
            prior.Root.GetParent()?.RemoveChild(prior.Root);
            prior.Root.QueueFree();
        }
        Scene = scene;
        if (scene == null)
            return;
        if (scene.Root.GetParent() == null)
            _gameSpace.AddChild(scene.Root);
        if (ModelBuilder.FindNode(scene.Root, hookName) is not { } hook)
            return;
        // The camera is parented to the hook with an identity transform, so it follows the hook
        // exactly. Any later scene swap or Release must bring it back to _gameSpace before freeing
        // the scene.
        _gameSpace.RemoveChild(_camera);
        hook.AddChild(_camera);
        _camera.Transform = Transform3D.Identity;
    }

    /// <summary>
    /// Sets the camera on the named hook inside the current scene (falling back to the scene's own
    /// camerahook), raised by <paramref name="height"/> along the scene's z. With <see cref="RaiseAlongHook"/>,
    /// <paramref name="height"/> is instead applied along the hook's own up-axis.
    /// </summary>
    private void PlaceCamera(string hookName, float height)
    {
        if (Scene == null)
            return;
        if ((ModelBuilder.FindNode(Scene.Root, hookName) ?? ModelBuilder.FindNode(Scene.Root, "camerahook")) is not { } hook)
            return;
        // The hook's transform is composed with the scene root's transform only, so a hook nested
        // under other nodes is placed relative to its direct parent.
        var stance = Scene.Root.Transform * hook.Transform;
        // Without RaiseAlongHook, height is added along game-space z, the same axis CameraHeight
        // reads from the bone rest.
        Vector3 shift = RaiseAlongHook ? stance.Basis.Y.Normalized() * height : new Vector3(0f, 0f, height);
        if (_camera.GetParent() != _gameSpace)
        {
            _camera.GetParent()?.RemoveChild(_camera);
            _gameSpace.AddChild(_camera);
        }
        _camera.Transform = new Transform3D(stance.Basis, stance.Origin + shift);
    }

    private static float CameraHeight(AnimatedModel model)
    {
        foreach (var name in new[] { "camerahook", "head_g" })
        {
            // FindBone returns a negative value for a missing bone, so the loop tries "head_g"
            // next and returns 0 if neither bone exists.
            if (model.FindBone(name) is var hook && hook >= 0)
                return model.Skeleton.GetBoneGlobalRest(hook).Origin.Z;
        }
        return 0f;
    }

    public void Release()
    {
        // Release uses Free rather than QueueFree, so the nodes are gone immediately and this
        // method can run during teardown.
        if (_character != null && GodotObject.IsInstanceValid(_character))
            _character.Free();
        _character = null;
        // Free the scene root, bringing the camera back first if it sits under one of its hooks.
        if (Scene is { } scene && GodotObject.IsInstanceValid(scene.Root))
        {
            // The camera is moved back to _gameSpace before the scene root is freed; otherwise it
            // would be freed along with the root.
            if (_camera.GetParent() != _gameSpace)
            {
                _camera.GetParent()?.RemoveChild(_camera);
                _gameSpace.AddChild(_camera);
            }
            scene.Root.Free();
        }
        Scene = null;
    }
}
