using System;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;
using PlaceableObject = Pelbenia.Core.World.PlaceableObject;

namespace Pelbenia.Game.World;

// A placed mover (O-4 .. -7): template, shared animation and opened/closed state.

public sealed class Placeable : IPlaceableAnimationPlayer
{
	// Same determinate trace as NonplayerCharacter: names the worst-posed bone so the cause shows without a
	// debugger. PELBENIA_TRACE_PLACEABLE=<tag> traces the mover with that tag.
	private static readonly string TraceTag = System.Environment.GetEnvironmentVariable("PELBENIA_TRACE_PLACEABLE");

    private readonly Func<string, ClipBinding> _clips;
    private readonly PlaceableAnimationClient _client;
    private readonly PlaceableAnimationTicker _ticker;
    private AnimationClip _oneShot;
    private bool _traceReady;
    private int _traceFrames;
    private bool _traceConnected;
    // A row can interrupt (PlayOnce) more than once inside one Receive, with a loop beginning in
    // between; only the last beginning matters, but the interruption must still be issued at once. The
    // loop is held back until a transition settles, then played unless something replaced it.
    private (string Name, float Speed)? _heldLoop;
    private bool _holdLoop;
    // A scripted clip owns the model until it ends, so row changes neither interrupt nor display.
    private bool _inStunt;
    private Transform3D _objectTransform;
    // Re-aims a loop mid-animation without forfeiting the transition it is in.
    private bool _restoring;

    public Placeable(PlaceableObject core, AnimatedModel visual, Func<string, ClipBinding> clips,
        GameWorld world)
    {
        Core = core;
        Visual = visual;
        _clips = clips;
		// No model -> no animation. Corpses skip the client outright: their clip
		// length must never enter any placeable animation timing.
		if (visual == null || core.IsCorpse)
			return;
        _client = new PlaceableAnimationClient(world.PlaceableRowName,
            world.IsPlaceableFireForget, this, row => core.World?.PlayPlaceableTransitionSound(core, row));
        _ticker = new PlaceableAnimationTicker { Name = "PlaceableAnimation", Tick = Tick };
        visual.AddChild(_ticker);
        Receive(core.ServerAnimation, 1f);
        core.AnimationChanged += p => Receive(p.ServerAnimation, p.AnimationSpeed);
        // The tag is compared without regard to case.
        if (!string.IsNullOrEmpty(TraceTag) &&
            string.Equals(TraceTag, core.Tag, StringComparison.OrdinalIgnoreCase))
        {
            // Leaving the tree unhooks the draw handler so it stops tracing a removed mover.
            _ticker.TreeExiting += StopTrace;
            _traceReady = true;
        }
    }

    private void TraceFrames(string why)
    {
        if (string.IsNullOrEmpty(TraceTag) ||
            !string.Equals(TraceTag, Core.Tag, StringComparison.OrdinalIgnoreCase))
            return;
        ConsoleLog.Print($"[placeable] {Core.Tag} frame {Engine.GetProcessFrames()}: {why}");
        // Each new event extends tracing to 90 more drawn frames; the handler is attached once.
        _traceFrames = 90;
        if (_traceConnected)
            return;
        _traceConnected = true;
        RenderingServer.FramePreDraw += TracePreDraw;
    }

    private void StopTrace()
    {
        if (_traceConnected)
            RenderingServer.FramePreDraw -= TracePreDraw;
        _traceConnected = false;
    }

    private void TracePreDraw()
    {
        var visual = Visual;
        // The trace stops itself when the model is freed, since FramePreDraw outlives the node.
        if (visual == null || !GodotObject.IsInstanceValid(visual) || _client == null)
        {
            StopTrace();
            return;
        }
        var skeleton = visual.Skeleton;
        var worst = "-";
        var worstAngle = -1f;
        // Picks the bone whose pose rotation is furthest from its rest rotation, in degrees; -1
        // makes the first bone win.
        for (var i = 0; i < skeleton.GetBoneCount(); i++)
        {
            var pose = skeleton.GetBonePoseRotation(i);
            var rest = skeleton.GetBoneRest(i).Basis.GetRotationQuaternion();
            var angle = Mathf.RadToDeg(pose.AngleTo(rest));
            if (angle > worstAngle)
            {
                worstAngle = angle;
                worst = skeleton.GetBoneName(i);
            }
        }
        ConsoleLog.Print($"[placeable] {Core.Tag} draw frame {Engine.GetProcessFrames()}: id {_client.CurrentId} last {_client.LastLoopingId} " +
            $"clip {visual.CurrentAnimation ?? "-"} t {visual.CurrentTime:0.000}/{visual.CurrentLength:0.000} busy {_client.Busy} " +
            $"pose {worst} {worstAngle:0.0} deg");
        if (--_traceFrames <= 0)
            StopTrace();
    }

    public PlaceableObject Core { get; }
    public Pelbenia.Core.Game.PlaceableTemplate Template => Core.Template;
    public AnimatedModel Visual { get; }
    public bool IsOpen => Core.IsOpen;
    public int ShownId => _client?.CurrentId ?? 0;

    private void Receive(int id, float speed)
    {
        if (_client == null || !GodotObject.IsInstanceValid(Visual))
            return;
		if (_traceReady)
			TraceFrames( $"receives {id} at speed {speed}" );
        // Loops begun during this Receive are held so that only the last one plays; one-shots
        // still start at once.
        _holdLoop = true;
        _client.Receive(id, speed);
        _client.Update();
        // Runs after the client's synchronous work, playing the held loop unless a PlayOnce
        // cleared it.
        ReleaseLoop();
		// Synchronous client work cannot leave the last model-time sample waiting for another Tick.
		_ticker.Want( _client.Busy );
    }

    private void ReleaseLoop()
    {
        _holdLoop = false;
        if (_heldLoop is { } held)
        {
            _heldLoop = null;
            ((IPlaceableAnimationPlayer)this).PlayLoop(held.Name, held.Speed);
        }
    }

    private void Tick()
    {
        if (_client == null || !GodotObject.IsInstanceValid(Visual))
            return;
        _client.Update();
		_ticker.Want( _client.Busy );
    }

	public bool InStunt => _inStunt;

	public bool PlayStunt(AnimationClip clip, bool loop, bool atOrigin, bool restart)
	{
		var visual = Visual;
		if (visual == null || !GodotObject.IsInstanceValid(visual))
			return false;
		// The transform is saved only when a stunt begins, so a restart inside a stunt keeps the
		// pre-stunt transform.
		if (!_inStunt)
		{
			// The client drives Transform while working; release it so the scripted transform holds.
			_objectTransform = visual.Transform;
			_inStunt = true;
		}
		// With atOrigin the model sits at identity; otherwise it holds the saved transform while
		// the client cannot move it.
		visual.Transform = atOrigin ? Transform3D.Identity : _objectTransform;
		if (restart)
		{
			visual.Play(clip, loop, 1f, null, true, true);
			visual.PlaybackRate = 1f;
		}
		return true;
	}

	public void EndStunt()
	{
		if (!_inStunt)
			return;
		_inStunt = false;
		var visual = Visual;
		if (visual == null || !GodotObject.IsInstanceValid(visual))
			return;
		visual.Transform = _objectTransform;
		if (_client == null)
			return;
		// The flag is cleared in finally so a throwing Restore cannot leave later PlayLoop calls
		// in restore mode.
		_restoring = true;
		try
		{
			_client.Restore(Core.ServerAnimation, Core.AnimationSpeed);
		}
		finally
		{
			_restoring = false;
		}
		// Restore can leave the client busy, so processing is turned back on here as well.
		_ticker.Want(_client.Busy);
	}

    bool IPlaceableAnimationPlayer.HasClip(string name) => _clips(name) != null;
    /// <summary>
    /// The one-shot ends once playback reaches the clip length or another clip replaces it.
    /// </summary>
    bool IPlaceableAnimationPlayer.OneShotRunning => _oneShot != null
        && Visual.CurrentAnimation == _oneShot.Name && Visual.CurrentTime < Visual.CurrentLength;

    void IPlaceableAnimationPlayer.PlayLoop(string name, float speed)
    {
        var clip = _clips(name);
        if (clip == null)
            return;
        var visual = Visual;
        _oneShot = null;
		// Holding is checked before the stunt check, so a loop held during a stunt is remembered
		// and then dropped at release.
		if (_holdLoop)
		{
            _heldLoop = (name, speed);
            return;
        }
		if (_inStunt)
			return;
        // Restoring after a stunt starts the loop from the beginning with a crossfade of 0,
        // without carrying the stunt clip's progress over.
        if (_restoring)
        {
            visual.Play(clip.Clip, true, clip.PositionScale, 0f, false, true);
            visual.PlaybackRate = Mathf.Abs(speed);
            return;
        }
        // Only a clip change carries progress over: a model 2 s into a 4 s clip starts a 6 s clip
        // at 3 s. The same clip restarts at 0.
        var at = !string.Equals(visual.CurrentAnimation, clip.Clip.Name, StringComparison.OrdinalIgnoreCase)
            && visual.CurrentLength > 0 ? visual.CurrentTime / visual.CurrentLength * clip.Clip.Length : 0f;
        visual.Play(clip.Clip, true, clip.PositionScale, null, false, false);
        visual.PlaybackRate = Mathf.Abs(speed);
        // Re-aiming keeps the elapsed fraction of the clip the model left.
        if (at > 0f)
            visual.Seek(at);
    }

    void IPlaceableAnimationPlayer.PlayOnce(string name, float speed)
    {
        var clip = _clips(name);
		if (clip == null || _inStunt)
			return;
        // A one-shot cancels any loop held earlier in the same Receive.
        _heldLoop = null;
        _oneShot = clip.Clip;
        Visual.Play(clip.Clip, false, clip.PositionScale, null, false, false);
        Visual.PlaybackRate = Mathf.Abs(speed);
    }
}

public partial class PlaceableAnimationTicker : Node
{
    public System.Action Tick { get; set; }

    public override void _Ready()
    {
        // Applies a Want made before the node entered the tree, because Godot sets processing on
        // Ready.
        base.SetProcess(ProcessingWanted);
    }

    public bool ProcessingWanted { get; private set; }

    /// <summary>
    /// The ticker runs only while the client is busy, so idle movers cost no per-frame work.
    /// </summary>
    public void Want(bool processing)
    {
        ProcessingWanted = processing;
        SetProcess(processing);
    }

    public override void _Process(double delta)
    {
        Tick?.Invoke();
    }
}
