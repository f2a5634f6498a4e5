/*
 * Mirrors a MiniGameWorld into the scene. Initialize builds one MiniModelView per model, a camera,
 * and looks up the camera model's "camerahook" part. Sync pushes model state into the views,
 * returns removed bolts to per-model pools, moves the camera to the hook and moves the engine
 * voices. Bolts arrive through BoltSpawned, and sounds arrive through SoundRequested only after
 * InitializeSound, which must follow Initialize. _ExitTree unsubscribes both events and frees the
 * pooled bolt roots.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.World.MiniGames;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

public partial class MiniGameView : Node3D
{
    /// <summary>
    /// Views are kept in creation order and synced by Sync, while _byModel maps each model back to
    /// its view for part and camera lookups.
    /// </summary>
    private readonly List<MiniModelView> _views = new();
    private readonly Dictionary<MiniModel, MiniModelView> _byModel = new();
    /// <summary>
    /// Each TrackFollower owns at most one looping engine voice, and Sync moves that voice to the
    /// owner's position.
    /// </summary>
    private readonly Dictionary<TrackFollower, LevelledPlayer3D> _engines = new();
    /// <summary>
    /// Live bolts paired with their views; SyncBolts drops an entry once its model is marked
    /// removed.
    /// </summary>
    private readonly List<(MiniBolt Core, MiniModelView View)> _bolts = new();
    /// <summary>
    /// Detached bolt roots, stacked per model. OnBolt pops from these before it builds a new node.
    /// </summary>
    private readonly Dictionary<MdlModel, Stack<Node3D>> _boltPool = new();
    /// <summary>
    /// Sound cache keyed case-insensitively. A null result is stored as well, so a missing sound is
    /// looked up only once.
    /// </summary>
    private readonly Dictionary<string, SoundFile?> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private MiniGameWorld? _game;
    private Func<MdlModel, Node3D>? _build;
    private Func<Godot.Material, bool>? _blended;
    private Func<string, SoundFile?>? _sound;
    private SoundMixer? _mixer;
    private Node3D? _cameraHook;
    private MiniModelView? _cameraView;

    public IEnumerable<(string Name, Node3D Root)> ModelRoots()
    {
        foreach (var (model, view) in _byModel)
        {
            // Removed models are left out, but their views stay in _byModel.
            if (!model.Removed) yield return (model.Name, view.Root);
        }
    }

    private List<PickPart>? _pickParts;
    public IReadOnlyList<PickPart> PickParts
    {
        get
        {
            // Built once on first read and never rebuilt, so it holds the models present at that
            // moment and no bolts.
            if (_pickParts is null)
            {
                _pickParts = new();
                foreach (var (model, view) in _byModel)
                {
                    var part = PickPart.Of(view.Root, model.Model, false);
                    // Parts for which PickPart.Of returns null are skipped.
                    if (part is not null) _pickParts.Add(part);
                }
            }
            return _pickParts;
        }
    }

    public int BoltViews => _bolts.Count;

    /// <summary>The position the Star Wars minigames' audio listener uses: the player
    /// model's position rather than the camera's. Null over the other minigames, before
    /// the game has started, or while the player has no model.</summary>
    public Vector3? ListenerPoint => _game is { Type: 1 or 2, Started: true,
            Player.FirstModel: not null } g && IsInsideTree()
        ? ToGlobal(GameSpace.V(g.Player!.FirstModel.Position)) : null;

    /// <summary>The camera's hook relative to its model -- where the [camerahook] part
    /// sits and which way it points, over one frame. Keeping the model's own world
    /// transform, that's the camera's world transform.</summary>
    public (Vector3 Position, Vector3 Forward)? CameraHookLocal()
    {
        // Global transforms need the tree. The hook is null before Initialize or when the camera
        // model has no camerahook part.
        if (_cameraHook is null || _cameraView is null || !IsInsideTree()) return null;
        // Example: the root is at (10,0,0) with no rotation and the hook's global origin is
        // (10,2,-1), so the local origin is (0,2,-1). Forward is the local -Z axis.
        var local = _cameraView.Root.GlobalTransform.AffineInverse() * _cameraHook.GlobalTransform;
        return (local.Origin, -local.Basis.Z.Normalized());
    }

    /// <summary>The root of the camera's model, null when the game has none.</summary>
    public Node3D? CameraModelRoot => _cameraView?.Root;

    public bool HudHidden
    {
        get => _cameraView?.Suppressed ?? false;
        // The value is written only when it changes, and setting it does nothing while there is no
        // camera model.
        set { if (_cameraView is { } cv && cv.Suppressed != value) cv.Suppressed = value; }
    }

    public Camera3D Camera { get; private set; } = null!;
    public MiniGameWorld? Game => _game;

    public void Initialize(MiniGameWorld game, Func<MdlModel, Node3D> build,
        Func<Godot.Material, bool> blended)
    {
        Name = "MiniGame";
        _game = game; _build = build; _blended = blended;
        game.BoltSpawned += OnBolt;
        foreach (var model in game.AllModels) Add(model, build, blended);
        // Example: NearClip 0 and FarClip 0 give Near 0.01 and Far 1, so Far always ends up above
        // NearClip.
        Camera = new Camera3D
        {
            Name = "MiniGameCamera",
            Fov = game.CameraViewAngle,
            Near = Math.Max(0.01f, game.NearClip),
            Far = Math.Max(game.NearClip + 1f, game.FarClip)
        };
        AddChild(Camera);
        SceneFog.MarkWorldCamera(Camera);
        // The camera model is found only if it is also one of AllModels.
        if (game.CameraModel is { } camera && _byModel.TryGetValue(camera, out var cameraView))
        {
            _cameraView = cameraView;
            _cameraHook = cameraView.Find("camerahook");
        }
        // Places the camera and views at once instead of waiting for the first external Sync.
        Sync();
    }

    /// <summary>The model-relative origin of a named part, taken from the current world
    /// transforms. Null when the part can't be resolved.</summary>
    public Vector3? PartOffset(MiniModel model, string part) =>
        _byModel.TryGetValue(model, out var view) && view.Find(part) is { } node
            && node.IsInsideTree()
        ? (view.Root.GlobalTransform.AffineInverse() * node.GlobalTransform).Origin
        : null;

    public void InitializeSound(Func<string, SoundFile?> sound, SoundMixer mixer)
    {
        _sound = sound; _mixer = mixer;
        // _game is null until Initialize has run.
        _game!.SoundRequested += OnSound;
    }

    public override void _ExitTree()
    {
        if (_game is not null)
        {
            _game.SoundRequested -= OnSound;
            _game.BoltSpawned -= OnBolt;
        }
        // Pooled roots were detached with RemoveChild, so nothing in this subtree frees them. The
        // validity check skips nodes that were freed elsewhere.
        foreach (var stack in _boltPool.Values)
            foreach (var view in stack)
                if (GodotObject.IsInstanceValid(view) && !view.IsInsideTree()) view.Free();
        _boltPool.Clear();
        _bolts.Clear();
        _sounds.Clear();
    }

    private void OnBolt(MiniBolt bolt)
    {
        var model = bolt.Model.Model;
        // Tells MiniModelView whether the node comes from the pool or was freshly built.
        bool reused = false;
        Node3D root;
        if (_boltPool.TryGetValue(model, out var stack) && stack.Count > 0)
        {
            root = stack.Pop();
            reused = true;
        }
        else
        {
            root = _build!(model);
        }
        var view = new MiniModelView(bolt.Model, root, _blended!, reused);
        AddChild(root);
        _bolts.Add((bolt, view));
        // Brings the new bolt to its model's current state straight away.
        view.Sync();
    }

    private void SyncBolts()
    {
        // Walks backward so that RemoveAt does not shift an entry that has not been visited yet.
        for (int i = _bolts.Count - 1; i >= 0; i--)
        {
            var (bolt, view) = _bolts[i];
            if (!bolt.Model.Removed) { view.Sync(); continue; }
            // A removed bolt leaves the tree and goes back to its model's pool.
            _bolts.RemoveAt(i);
            // RemoveChild detaches the node without freeing it, which keeps it reusable by OnBolt.
            RemoveChild(view.Root);
            if (!_boltPool.TryGetValue(bolt.Model.Model, out var stack))
                _boltPool[bolt.Model.Model] = stack = new();
            stack.Push(view.Root);
        }
    }

    private SoundFile? Sound(string resRef)
    {
        // For example, "Shot" and then "SHOT" share one lookup because the keys ignore case.
        if (!_sounds.TryGetValue(resRef, out var file)) _sounds[resRef] = file = _sound!(resRef);
        return file;
    }

    private MiniModelView Add(MiniModel model, Func<MdlModel, Node3D> build,
        Func<Godot.Material, bool> blended)
    {
        var view = new MiniModelView(model, build(model.Model), blended);
        AddChild(view.Root);
        _views.Add(view);
        _byModel[model] = view;
        return view;
    }

    public void Sync()
    {
        // The profiling scope ends when the method returns.
        using var _ = Profiler.Scope("MiniGameView");
        foreach (var view in _views) view.Sync();
        SyncBolts();
        if (_cameraHook is not null && Camera is not null && IsInsideTree())
        {
            var t = _cameraHook.GlobalTransform;
            // Orthonormalizing strips scale and shear inherited from the hook's parents, keeping
            // only its rotation for the camera.
            Camera.GlobalTransform = new(t.Basis.Orthonormalized(), t.Origin);
        }
        // The moving models' engine voices follow their positions.
        foreach (var (follower, player) in _engines)
            if (GodotObject.IsInstanceValid(player))
                player.Source = ToGlobal(GameSpace.V(follower.Position));
    }

    public void Activate() => Camera.MakeCurrent();

    private void OnSound(MiniGameSound sound)
    {
        // The game's group number is cast directly to the mixer's SoundGroup.
        var group = (SoundGroup)sound.Group;
        var pos = GameSpace.V(sound.Position);
        switch (sound.Kind)
        {
            case MiniGameSoundKind.EngineStart:
                // Each owner holds at most one engine voice: a new EngineStart stops the previous one
                // before starting its own.
                if (_engines.Remove(sound.Owner, out var replaced) && GodotObject.IsInstanceValid(replaced))
                    replaced.QueueFree();
                // If Play3D returns null, the owner is left with no recorded voice.
                if (Samples.Play3D(this, Sound(sound.ResRef), pos,
                        _mixer!, group, sound.Volume, sound.ResRef) is { } player)
                    _engines[sound.Owner] = player;
                break;
            case MiniGameSoundKind.EngineStop:
                // EngineStop stops the owner's engine voice without starting another.
                if (_engines.Remove(sound.Owner, out var parked) && GodotObject.IsInstanceValid(parked))
                    parked.QueueFree();
                break;
            default:
                if (!sound.Positional)
                {
                    // Non-positional: a local sound with no spatialization.
                    Samples.Play2D(this, Sound(sound.ResRef), _mixer!, group, sound.Volume, sound.ResRef);
                    break;
                }
                // One-shot voices are not tracked, so Sync never moves them.
                Samples.PlayOneShot3D(this, Sound(sound.ResRef), pos,
                    _mixer!, group, sound.Volume, sound.ResRef);
                break;
        }
    }
}
