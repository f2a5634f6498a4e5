using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Plays the sounds the world fires: non-positional ones flat, positional ones at their position
/// or at a named hook on the object that emitted them.
/// </summary>
public partial class WorldSounds : Node
{
    private GameWorld _world = null!;
    private Node3D _root = null!;
    private Pelbenia.Core.Audio.SoundMixer _mixer = null!;
    private Func<GameObject, string, Vector3?>? _hookPosition;

    /// <param name="hookPosition">Where a named hook sits on an object, in global coordinates; null
    /// plays every sound at its own position.</param>
    public void Initialize(GameWorld world, Node3D root, Pelbenia.Core.Audio.SoundMixer mixer,
        Func<GameObject, string, Vector3?>? hookPosition = null)
    {
        _world = world;
        _root = root;
        _mixer = mixer;
        _hookPosition = hookPosition;
        world.SoundPlayed += OnSound;
    }

    public override void _ExitTree() => _world.SoundPlayed -= OnSound;

    private void OnSound(SoundAtPosition sound)
    {
        // Non-positional sounds play flat.
        if (sound.TwoD)
        {
            Samples.Play2D(this, sound.Sound, _mixer, sound.Group, name: sound.ResRef);
            return;
        }
        // Positional sounds are dropped once the root is gone.
        if (!GodotObject.IsInstanceValid(_root)) return;
        // A hook on the source object, when it resolves, replaces the sound's own position,
        // lifted a little.
        var at = GameSpace.V(sound.Position);
        // The hook is used only when the sound names one, has a source, a resolver was given and
        // the hook resolves.
        if (sound.Hook is { } hook && sound.Source is { } source
            && _hookPosition?.Invoke(source, hook) is { } hookAt)
            at = _root.ToLocal(hookAt) + new Vector3(0, 0, 1.5f);
        Samples.PlayOneShot3D(_root, sound.Sound, at, _mixer, sound.Group, name: sound.ResRef);
    }
}
