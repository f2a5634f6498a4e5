using System;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// The Godot view of a mine. Plays the idle clip ("default", or "detect" once the trap is
/// shown), and when the core destroys the mine it plays the clip of the delete style and
/// hides the model afterwards. While the game is paused a newly chosen clip is held at its
/// first frame.
public partial class MineView : Node
{
    public const float DeleteDelaySeconds = 0.5f;

    private readonly TriggerObject _core;
    /// <summary>
    /// Null until the first Refresh, so the first call always picks and plays a clip.
    /// </summary>
    private bool? _shown;
    private readonly AnimatedModel _visual;
    private float _blendLeft;
    private ClipBinding _blendClip;
    private readonly PickBody _pick;
    private readonly Func<string, ClipBinding> _clips;

    /// NaN until the departure clip starts; then seconds left before the model is hidden.
    private float _leaveLeft = float.NaN;

    public MineView(TriggerObject core, AnimatedModel visual, PickBody pick, Func<string, ClipBinding> clips)
    {
        _core = core;
        _visual = visual;
        _pick = pick;
        _clips = clips;
        // Always, so _Process keeps running while the tree is paused; that is what lets a newly
        // chosen clip be held at its first frame.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Ready() => Refresh(false);

    public override void _Process(double delta)
    {
        var paused = GetTree().Paused;
        // Once the departure clip runs, Refresh is never called again, so Leave runs only once; a
        // pause freezes the countdown.
        if (!float.IsNaN(_leaveLeft))
        {
            if (paused)
                return;
            _leaveLeft -= (float)delta;
            if (_leaveLeft <= 0f)
                Remove();
            return;
        }
        if (!paused)
            _blendLeft -= (float)delta;
        Refresh(paused);
    }

    private void Refresh(bool paused)
    {
        if (_core.Destroyed)
        {
            Leave();
            return;
        }
        var shown = _core.TrapShown;
        if (_shown == shown)
        {
            // Paused during a blend: restart the clip with no cross-fade so it holds at its first
            // frame.
            if (paused && _blendLeft > 0f && _blendClip != null)
            {
                _blendLeft = 0f;
                _visual.Play(_blendClip.Clip, loop: true, positionScale: _blendClip.PositionScale, frameRate: 0f);
            }
            return;
        }
        // Recorded even when no clip is found, so a missing clip is not looked up again each
        // frame.
        _shown = shown;
        var clip = _clips(shown ? "detect" : "default");
        if (clip != null)
        {
            _visual.Play(clip.Clip, loop: true, positionScale: clip.PositionScale,
                frameRate: paused ? 0f : null);
            _blendClip = clip;
            _blendLeft = paused ? 0f : clip.Clip.TransitionTime;
        }
    }

    /// The "delete" phase of the mine: the body stops reporting picks at once and
    /// the clip of the delete's style runs once.
    /// Without the style's clip the model disappears at once instead.
    private void Leave()
    {
        _pick.Disabled = true;
        var suffix = _core.DeleteStyle switch
        {
            1 => "activate",
            2 => "deactivate",
            _ => null,
        };
        var clip = suffix == null ? null : _clips(suffix);
        if (_core.World.Trace)
            ConsoleLog.Print($"[trace] {_core.World.Time:0.000}s mine {_core}: leaves (style {_core.DeleteStyle}, clip {(clip != null ? $"{suffix} {clip.Clip.Length:0.000} s" : suffix != null ? suffix + " missing" : "none")}, frame {Engine.GetProcessFrames()})");
        if (clip == null)
        {
            Remove();
            return;
        }
        // Only the "activate" style hooks clip events, so only it can detonate emitters.
        if (_core.DeleteStyle == 1)
            _visual.EventFired = OnClipEvent;
        _visual.Play(clip.Clip, loop: false, positionScale: clip.PositionScale);
        // A 1.2 s clip hides the model after 1.7 s.
        _leaveLeft = clip.Clip.Length + DeleteDelaySeconds;
    }

    /// On the departure clip's "detonate" event every emitter of the model detonates.
    private void OnClipEvent(string name)
    {
        if (!name.Equals("detonate", StringComparison.OrdinalIgnoreCase))
            return;
        foreach (var (_, emitter) in _visual.Emitters)
            emitter.Detonate();
    }

    private void Remove()
    {
        if (_core.World.Trace)
            ConsoleLog.Print($"[trace] {_core.World.Time:0.000}s mine {_core}: model hidden (clip {_visual.CurrentAnimation ?? "none"} at {_visual.CurrentTime:0.000} s, frame {Engine.GetProcessFrames()})");
        // Cleared so a later clip event cannot detonate the emitters again.
        _visual.EventFired = null;
        _visual.Visible = false;
        _leaveLeft = float.NaN;
        SetProcess(false);
    }
}
