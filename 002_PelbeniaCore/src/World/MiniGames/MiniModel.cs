using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>A clip a model knows: an animation together with the names of the events it sends.</summary>
public sealed class MiniClip
{
    /// <summary>
    /// The three event names are fixed here from the animation's name, so each ask of the clip
    /// sends the same names, e.g. "startwave", "donewave" and "loopwave" for a clip named "wave".
    /// </summary>
    internal MiniClip(MdlAnimation animation)
    {
        Animation = animation;
        StartEvent = "start" + animation.Name;
        DoneEvent = "done" + animation.Name;
        LoopEvent = "loop" + animation.Name;
    }

    public MdlAnimation Animation { get; }
    public string Name => Animation.Name;
    public float Length => Animation.Length;
    internal string StartEvent { get; }
    internal string DoneEvent { get; }
    internal string LoopEvent { get; }
}

/// <summary>
/// One ask played on one model. Reused while the animation still plays; verbs compare records to find a layer.
/// </summary>
public sealed class ClipRecord
{
    /// <summary>
    /// Set on a new layer until its first advance, so the first pass reads events from -1 and an
    /// event keyed at time 0 still fires.
    /// </summary>
    internal bool Fresh;
    /// <summary>
    /// Head of a chain of layers dropped when this one reached full weight; it is cleared at the
    /// start of every advance and rebuilt only in the pass that reaches full weight.
    /// </summary>
    internal ClipRecord? Evicted;

    /// <summary>Where a fade-out began; NaN while no fade-out runs.</summary>
    public float FadeFrom { get; internal set; } = float.NaN;

    internal ClipRecord(MiniClip clip)
    {
        Clip = clip;
    }

    public MiniClip Clip { get; }
    public string Name => Clip.Name;
    public float Speed { get; internal set; }
    public ClipFlags Flags { get; internal set; }
    public float Time { get; internal set; }
    public float Weight { get; internal set; }
    public float Transition { get; internal set; }
    public bool Done { get; internal set; }

    /// <summary>The weight one frame ago; told from <c>Weight</c> it says which way the layer is moving.</summary>
    public float PreviousWeight { get; internal set; }

    /// <summary>
    /// Takes the raw bits as given, so bits with no named flag are kept too.
    /// </summary>
    internal void SetFlags(int bits) => Flags = (ClipFlags)bits;
    internal bool Has(ClipFlags flag) => (Flags & flag) != 0;
}

/// <summary>A model on the course whose animations are played in layers (par.239-246).</summary>
public sealed class MiniModel
{
    /// <summary>
    /// Resolves a name to an animation; the answer is cached per name in _clips, so it runs once
    /// per name.
    /// </summary>
    private readonly System.Func<MdlModel, string, MdlAnimation?> _findClip;
    private readonly System.Action<string> _onClipEvent;
    /// <summary>
    /// Counts every "detonate" event flushed so far; it only grows and is handed to the pose on
    /// each capture.
    /// </summary>
    private int _detonations;
    private const float ReachEpsilon = 1e-5f;             // G.104: a weight this close to 1 is taken as 1

    /// <summary>
    /// Index 0 is the bottom of the stack, where overlays sit, and the last index is the top; the
    /// top is what an empty name drops and what a queued layer waits under.
    /// </summary>
    private readonly List<ClipRecord> _layers = new();
    private readonly List<string> _pendingEvents = new();
    private readonly Dictionary<string, MiniClip?> _clips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stops Flush from running again while a handler is still being called, so events sent from
    /// inside a handler join the list being sent.
    /// </summary>
    private bool _flushing;

    /// <summary>World placement of the model.</summary>
    public System.Numerics.Matrix4x4 World { get; internal set; } = System.Numerics.Matrix4x4.Identity;
    public bool Rotating { get; init; } = true;

    internal MiniModel(string name, MdlModel model, System.Func<MdlModel, string, MdlAnimation?> findClip)
    {
        Name = name;
        Model = model;
        _findClip = findClip;
        // Clip events found while advancing are only queued here; they reach the sink when the
        // frame's Flush runs.
        _onClipEvent = _pendingEvents.Add;
        Pose = new(model);
    }

    /// <summary>What the model's layer stack came to this frame, resolved per node and blend-weighted.</summary>
    public MiniModelPose Pose { get; }

    internal void CapturePose() => Pose.Capture(_layers, World, _detonations);

    internal void CaptureWorld() => Pose.CaptureWorld(World);

    public string Name { get; }
    public MdlModel Model { get; }
    public System.Numerics.Vector3 Position => World.Translation;
    public System.Numerics.Vector3 PreviousPosition { get; internal set; }

    /// <summary>Set once the model is to be taken out of the scene.</summary>
    public bool Removed { get; internal set; }
    public IReadOnlyList<ClipRecord> Layers => _layers;

    /// <summary>Host wiring: receives every event the model sends, in the order they are sent.</summary>
    internal Action<MiniModel, string>? EventSink { get; set; }

    /// <summary>
    /// Announces every ask the instant it is made, before <see cref="Play"/> decides anything, so a host may observe
    /// the stream exactly as it was given.
    /// </summary>
    public event Action<MiniModel, string, float, ClipFlags>? ClipRequested;

    /// <summary>The named animation's clip, or null where the model has no such animation.</summary>
    public MiniClip? Clip(string name)
    {
        // Null is cached as well, so a name with no animation is searched for only once; names
        // compare without regard to case.
        if (!_clips.TryGetValue(name, out var clip))
            _clips[name] = clip = (_findClip(Model, name) is { } animation ? new MiniClip(animation) : null);
        return clip;
    }

    /// <summary>Whether the model has an animation of this name.</summary>
    public bool HasClip(string name) => Clip(name) is not null;

    /// <summary>
    /// With an empty name or NULL this drops the top layer at once; otherwise it asks to play the animation (par.239-240).
    /// Names the model has no animation for are heard and put aside (par.539).
    /// </summary>
    public bool Play(string name, float speed, ClipFlags flags)
    {
        // Raised before anything else, even for names that are dropped or missed below, so a
        // listener sees every ask.
        ClipRequested?.Invoke(this, name, speed, flags);
        // an empty name or NULL drops the top layer (par.241)
        if (name.Length == 0 || name.Equals("NULL", StringComparison.OrdinalIgnoreCase))
        {
            // An empty stack makes this do nothing, yet the call still returns true.
            if (_layers.Count > 0) { var last = _layers[^1]; _layers.RemoveAt(_layers.Count - 1); Send(last.Clip.DoneEvent); }
            return true;
        }

        // the ask's flags decide: fade, stop, copy, overlay, queue (par.240)
        ClipRecord? reusing = null;
        // The search runs from the top down, so when a name is on the stack twice the higher layer
        // is the one reused.
        if ((flags & ClipFlags.NoReuse) == 0)
            for (int i = _layers.Count - 1; i >= 0; i--)
                if (_layers[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // asked again while it plays, fading is asked of it and decays where it is (par.469)
                    if ((flags & ClipFlags.FadeOut) != 0)
                    {
                        // The layer keeps its place, speed and time; only its flags change, so it
                        // decays as a one-shot on the next advance.
                        _layers[i].Flags |= ClipFlags.FireAndForget | ClipFlags.FadeOut;
                        return true;
                    }
                    reusing = _layers[i];
                    // The reused layer is taken out so that it can be inserted again at the place
                    // its new flags call for.
                    _layers.RemoveAt(i);
                    break;
                }
        if ((flags & ClipFlags.Stop) != 0)
        {
            // Stop needs a playing layer; with none it returns false and sends nothing.
            if (reusing is null) return false;          // a miss does nothing at all
            // Only the done event is sent here; the layer has already been taken off the stack and
            // is not put back.
            Send(reusing.Clip.DoneEvent);               // the playing layer is ordered done
            return true;
        }

        ClipRecord record;
        if (reusing is null)
        {
            if (Clip(name) is not { } clip) return false;   // a miss is heard and put aside (par.539)
            record = new(clip)
            {
                Time = speed < 0 ? clip.Length : 0f,   // a negative speed starts at the end (par.31)
                Fresh = true,
            };
            if ((flags & ClipFlags.NoBlend) == 0)
            { record.Weight = 0f; record.Transition = clip.Animation.TransitionTime; }  // fade-in begins at once (par.242)
            else record.Weight = 1f;
        }
        else record = reusing;
        // A reused layer keeps its time and weight; only speed and flags are replaced and the done
        // mark is reset.
        record.Speed = speed;
        record.Flags = flags;
        record.Done = false;

        int position;
        if ((flags & ClipFlags.Overlay) != 0)
            position = 0;
        else
        {
            bool queue = (flags & ClipFlags.Queue) != 0;
            position = 0;                                // past the overlays and those already queued (par.245)
            // A queued ask goes above the overlays only, below any layer already queued; any other
            // ask also goes past the queued layers.
            while (position < _layers.Count &&
                   _layers[position] is var other &&
                   (other.Has(ClipFlags.Overlay) || !queue && other.Has(ClipFlags.Queue)))
                position++;
        }
        _layers.Insert(position, record);

        if ((flags & ClipFlags.CopyTime) != 0)
        {
            // takes its time from the clip it copies at the moment of the copy (par.35, par.244)
            if (position + 1 < _layers.Count) { record.Time = _layers[position + 1].Time; record.Fresh = false; }
            return true;
        }
        if ((flags & (ClipFlags.Overlay | ClipFlags.Queue)) == 0)
        {
            // the layer next to it ends where the new one starts (par.243)
            if (position + 1 < _layers.Count) { var below = _layers[position + 1]; _layers.RemoveAt(position + 1); Send(below.Clip.DoneEvent); }
            Send(record.Clip.StartEvent);                // queued layers send theirs when uncovered (par.246)
        }
        return true;
    }

    /// <summary>Empty name made to the model itself: the top layer ends at once (par.241, par.616).</summary>
    public void DropLast() => Play("", 1f, ClipFlags.None);

    internal void Clear() => _layers.Clear();

    public void Advance(float dt)
    {
        // A queued layer on top begins once nothing is left above it (par.245); each layer sends its done event
        // whichever way it ceases
        if (_layers.Count > 0 && _layers[^1] is { Done: false } top && top.Has(ClipFlags.Queue))
            Unqueue(top);
        for (int i = _layers.Count - 1; i >= 0; i--)
        {
            var record = _layers[i];
            // A layer marked done in an earlier pass is removed now and its done event queued,
            // whether it ended by decaying or was dropped.
            if (record.Done) { _layers.RemoveAt(i); _pendingEvents.Add(record.Clip.DoneEvent); continue; }

            record.Evicted = null;
            record.PreviousWeight = record.Weight;

            if (!record.Has(ClipFlags.Queue))
            {
                float animationLength = record.Clip.Length;
                // The event window runs from the old time to the new, so each keyed event fires
                // once per pass that crosses it.
                float previous = record.Fresh ? -1f : record.Time;
                record.Fresh = false;
                float time = record.Time + dt * record.Speed;
                bool decaying = record.Has(ClipFlags.FadeOut);

                if (!record.Has(ClipFlags.FireAndForget))
                {
                    // Looping: winds around once, sending its loop event as it does (par.240)
                    bool circled = false;
                    if (record.Speed >= 0)
                    {
                        if (time > animationLength)
                        {
                            time -= animationLength; circled = true;
                            if (record.Has(ClipFlags.LoopEvent)) _pendingEvents.Add(record.Clip.LoopEvent);
                            // Wraps only once per pass; a step longer than the clip is clamped to
                            // the end, e.g. length 2, time 1.5 and a step of 3 gives 4.5, then
                            // 2.5, then 2.
                            if (time > animationLength) time = animationLength;
                        }
                    }
                    else if (time < 0)
                    {
                        time += animationLength; circled = true;
                        if (time < 0) time = 0;
                    }
                    // Keyed events are read only when playing forward; a reversed clip sends none.
                    if (record.Speed >= 0) AnimationEvents.Crossed(record.Clip.Animation.Events, previous, time, animationLength, circled, _onClipEvent);
                    record.Time = time;
                }
                else
                {
                    // One-shot: never wraps; reaching the end, G.29 clamps and the layer starts to decay
                    bool reached = false;
                    if (time >= animationLength) { time = animationLength; reached = true; }
                    else if (time <= 0 && record.Speed < 0) { time = 0; reached = true; }
                    if (record.Speed >= 0) AnimationEvents.Crossed(record.Clip.Animation.Events, previous, time, animationLength, false, _onClipEvent);
                    // While it is made to fade, the full frame counts toward decay; otherwise only
                    // the part of the frame spent past the end counts.
                    float decayed = decaying ? dt : OverlayLayer.PastEnd(record.Time, dt, record.Speed, animationLength);
                    record.Time = time;

                    if (reached | decaying)       // reaching the end and a fade-out being asked of it decay alike (G.71-G.72)
                    {
                        // A queued layer just beneath starts as soon as this one begins to decay,
                        // not only once it is gone.
                        if (i > 0 && _layers[i - 1].Has(ClipFlags.Queue)) Unqueue(_layers[i - 1]);
                        decaying = true;
                        // Stores the weight when the fade began, for the blend curve, and leaves
                        // it alone until the fade ends.
                        if (float.IsNaN(record.FadeFrom)) record.FadeFrom = record.Weight;
                        record.Weight = record.Transition > 0
                            ? record.Weight - 2f * decayed / record.Transition  // W=W-(K+K)/V (G.75-G.80)
                            : 0f;
                        if (record.Weight <= 0)
                        {
                            record.Done = true;          // the removal and done event come next pass
                            // Without a transition the weight is left at 1 for the last pass, so
                            // the layer is shown whole until it is removed.
                            record.Weight = record.Transition > 0 ? 0f : 1f;
                            continue;
                        }
                    }
                }

                if (!decaying) record.FadeFrom = float.NaN;

                // Transition toward full weight; the layers beyond it are evicted once it is reached (par.238)
                if (!decaying && record.Weight < 1f)
                {
                    if (record.Transition <= 0f) record.Weight = 1f;
                    else
                    {
                        float weight = record.Weight + dt / record.Transition;
                        // Without this margin, rounding in the steady steps could leave the weight
                        // just short of 1 for one extra frame.
                        if (weight >= 1f - ReachEpsilon)       // G.104: the weight is taken as 1 outright
                        {
                            record.Weight = 1f;
                            // Overlays never evict; only a base layer that reaches full weight
                            // drops the layers beyond it.
                            if (!record.Has(ClipFlags.Overlay) && i + 1 < _layers.Count) EvictBelow(i);
                        }
                        else record.Weight = weight;
                    }
                }
            }
        }
        // Every event queued during the pass is sent here at once, after the whole stack has been
        // advanced.
        Flush();   // sent at the end of the model's frame
    }

    /// <summary>A layer reached full weight: the layers beyond it are dropped but still shown, chained as evicted (par.238).</summary>
    private void EvictBelow(int i)
    {
        int top = _layers.Count - 1;
        // Links each dropped layer to the next one up, e.g. stack A,B,C,D with i=1 gives B→C→D,
        // and C and D leave the list.
        for (int j = top - 1; j > i; j--) _layers[j].Evicted = _layers[j + 1];
        _layers[i].Evicted = _layers[i + 1];
        _layers.RemoveRange(i + 1, top - i);
    }

    /// <summary>The queued layer is uncovered: it begins now and its start event is sent (par.245-246).</summary>
    private void Unqueue(ClipRecord r)
    {
        r.Flags &= ~ClipFlags.Queue;
        _pendingEvents.Add(r.Clip.StartEvent);
    }

    // An event sent while a handler is still running is sent together with the others already pending
    private void Send(string name)
    {
        _pendingEvents.Add(name);
        Flush();
    }

    private void Flush()
    {
        if (_flushing || _pendingEvents.Count == 0) return;
        _flushing = true;
        try
        {
            // Reads the count on every round, so events added by a handler while the loop runs are
            // sent in this same flush.
            for (int i = 0; i < _pendingEvents.Count; i++)
            {
                if (_pendingEvents[i].Equals("detonate", StringComparison.OrdinalIgnoreCase))
                    _detonations++;
                EventSink?.Invoke(this, _pendingEvents[i]);
            }
        }
        finally { _pendingEvents.Clear(); _flushing = false; }
    }

    public override string ToString() => Name;
}
