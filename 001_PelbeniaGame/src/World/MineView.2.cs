using System;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.World;

/// <summary>
/// One mine (<see cref="TriggerObject"/>) as a scene node: plays the trigger model's
/// clips (switching between 'default' and the detect pose as <see cref="TriggerObject.TrapShown"/>
/// changes) and runs the mine's death animation when it is destroyed -- delete style 1 plays
/// 'activate', whose 'detonate' event sets off its emitters, delete style 2 plays 'deactivate' --
/// before the model is hidden. The pick body is disabled as death starts so the mine can
/// no longer be clicked. Processes under the pause, but its timers only advance while unpaused.
/// </summary>
public partial class MineView : Node
{
    public const float DeleteDelaySeconds = .5f;
    private readonly TriggerObject _core;
    private readonly AnimatedModel _visual;
    private readonly PickBody _pick;
    private readonly Func<string, ClipBinding?> _clips;
    private bool? _shown;
    private float _blendLeft; // rest occupant's transition time left: unpaused ticks only
    private ClipBinding? _blendClip; // that clip, to restart it under the pause
    private float _leaveLeft = float.NaN;

    public MineView(TriggerObject core, AnimatedModel visual, PickBody pick,
        Func<string, ClipBinding?> clips)
    {
        _core = core;
        _visual = visual;
        _pick = pick;
        _clips = clips;
        ProcessMode = ProcessModeEnum.Always; // silenced by the pause on its own
    }

    public override void _Ready() => Refresh(false);

    public override void _Process(double delta)
    {
        bool paused = GetTree().Paused;
        // The death countdown freezes under the pause; NaN marks that no death is running.
        if (!float.IsNaN(_leaveLeft))
        {
            if (paused) return;
            _leaveLeft -= (float)delta;
            if (_leaveLeft <= 0) Remove();
            return;
        }
        // The blend clock only runs unpaused, so a pause mid-blend leaves time left for Refresh to
        // snap.
        if (!paused) _blendLeft -= (float)delta;
        Refresh(paused);
    }

    private void Refresh(bool paused)
    {
        // Checked before the pose so a destroyed mine never switches pose again; Leave then sets
        // _leaveLeft and _Process stops calling Refresh.
        if (_core.Destroyed) { Leave(); return; }
        // The rest pose: the detection art only while the trap is shown.
        bool shown = _core.TrapShown;
        // _shown starts null, so the first Refresh always plays a rest clip.
        if (_shown == shown)
        {
            // A blend still running when the pause starts is snapped to its clip.
            if (paused && _blendLeft > 0 && _blendClip is { } blend)
            {
                _blendLeft = 0;
                _visual.Play(blend.Clip, true, blend.PositionScale, 0f);
            }
            return;
        }
        _shown = shown;

        var clip = _clips(shown ? "detect" : "default");
        // With no clip for the pose, _shown is already updated, so the missing clip is not looked
        // up again until the pose changes.
        if (clip is null) return;
        // Under the pause the clip is started with zero transition, since no blend time would
        // pass.
        _visual.Play(clip.Clip, true, clip.PositionScale, paused ? 0f : null);
        _blendClip = clip;
        _blendLeft = paused ? 0 : clip.Clip.TransitionTime;
    }

    private void Leave()
    {
        // Disabled first so the mine can't be clicked even when no death clip exists and it is
        // removed at once.
        _pick.Disabled = true;
        // Style 1: 'activate' (emitters detonate); style 2: 'deactivate'.
        string? name = _core.DeleteStyle switch { 1 => "activate", 2 => "deactivate", _ => null };
        var clip = name is null ? null : _clips(name);
        if (clip is null) { Remove(); return; }
        // Only style 1 listens for events; its 'detonate' sets off the emitters.
        if (_core.DeleteStyle == 1) _visual.EventFired = OnClipEvent;
        _visual.Play(clip.Clip, false, clip.PositionScale);
        // The clip's length plus the delay, e.g. a 1.2 s clip hides the mine 1.7 s after death
        // starts.
        _leaveLeft = clip.Clip.Length + DeleteDelaySeconds;
    }

    private void OnClipEvent(string name)
    {
        if (!name.Equals("detonate", StringComparison.OrdinalIgnoreCase)) return;
        foreach (var (_, emitter) in _visual.Emitters) emitter.Detonate();
    }

    private void Remove()
    {
        _visual.EventFired = null;
        _visual.Visible = false;
        // Reset to NaN so a later _Process cannot run the countdown again.
        _leaveLeft = float.NaN;
        SetProcess(false);
    }
}
