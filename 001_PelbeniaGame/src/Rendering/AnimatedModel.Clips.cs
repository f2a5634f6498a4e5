using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Mdl;
using NQuaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The clips: the body clip (cross-faded from the one before, or from the rest pose), a mix whose rotations fade in
/// over it, and the overlays on top (a persistent one, one-shots, and part overlays that take only some limbs).
/// </summary>
public partial class AnimatedModel
{
    /// <summary>One clip's playhead.</summary>
    private sealed class ClipState(AnimationClip clip, AnimationBinding binding, float positionScale, bool loop, float time)
    {
        public AnimationClip Clip { get; } = clip;
        public AnimationBinding Binding { get; } = binding;
        public float PositionScale = positionScale;
        public bool Loop = loop;
        public float Time = time;

        public NodeTrack? Track(int bone)
        {
            int track = bone < Binding.TrackOfNode.Length ? Binding.TrackOfNode[bone] : -1;
            return track < 0 ? null : Clip.Tracks[track];
        }
    }

    /// <summary>An overlay layer over the body clip.</summary>
    private sealed class Overlay(ClipState state)
    {
        public ClipState State { get; } = state;
        public bool Persistent, OneShot, Ending, AtEnd;
        public int Direction = 1;
        public float Weight, Target = 1f, Blend, UpTo = float.NaN, PastEnd;
        public float? CutAfter;
        public bool[]? Mask;
        public ClipTimeWarp? Warp;

        /// <summary>Where the overlay stops: its up-to time, else the clip's end in its direction.</summary>
        public float End => !float.IsNaN(UpTo) ? UpTo : Direction > 0 ? State.Clip.Length : 0f;
    }

    /// <summary>A lip track on the model: the talk clip that holds its mouth shapes (null while a follower shows them), and
    /// where the track stands.</summary>
    private sealed class LipState(ClipState? talk, LipFile file)
    {
        public ClipState? Talk { get; } = talk;
        public LipFile File { get; } = file;
        public float Time;
    }

    /// <summary>The mouth shapes a lip track names; the talk clip holds them one after another, evenly over its length.</summary>
    private const int MouthShapes = 16;

    private ClipState? _base, _from, _mix;
    private LipState? _lip;
    private readonly List<Overlay> _overlays = [];
    private bool _fromRest, _forced;
    private float _blend = 1f, _blendSeconds, _mixWeight, _rate = 1f, _poseSeconds;
    private (string? Clip, ClipTimeWarp? Warp) _topWarp;
    private Vector3[] _restPosition = [], _position = [], _fromPosition = [];
    private NQuaternion[] _restRotation = [], _rotation = [], _fromRotation = [];

    /// <summary>Fired with each event marker the body clip passes.</summary>
    public Action<string>? EventFired { get; set; }

    /// <summary>Told when a one-shot overlay is cut at its cut time: the clip's name and where it stood.</summary>
    public Action<string, float>? OverlayCut { get; set; }

    /// <summary>Whether the first clip fades in from the rest pose over its transition instead of cutting in.</summary>
    public bool FirstClipFromRest { get; set; }

    /// <summary>The body clip's name; null before any clip.</summary>
    public string? CurrentAnimation => _base?.Clip.Name;

    /// <summary>Where the body clip stands, in seconds.</summary>
    public float CurrentTime => _base?.Time ?? 0f;

    /// <summary>The body clip's length, in seconds.</summary>
    public float CurrentLength => _base?.Clip.Length ?? 0f;

    /// <summary>How fast the body clip runs; the followers take the same rate.</summary>
    public float PlaybackRate
    {
        get => _rate;
        set
        {
            _rate = value;
            foreach (var follower in _followers)
                if (IsInstanceValid(follower))
                    follower.PlaybackRate = value;
        }
    }

    /// <summary>The mixed clip and its weight; null while none is mixed.</summary>
    public (string Clip, float Alpha)? Mix => _mix is { } mix ? (mix.Clip.Name, _mixWeight) : null;

    /// <summary>The persistent overlay's clip; null while none plays.</summary>
    public string? CurrentOverlay => _overlays.Find(o => o.Persistent && !o.Ending)?.State.Clip.Name;

    /// <summary>The clips of the one-shot overlays playing now.</summary>
    public IEnumerable<string> OneShotOverlays => _overlays.Where(o => !o.Persistent).Select(o => o.State.Clip.Name);

    /// <summary>Whether the body clip's clock runs through a warp.</summary>
    public bool HasTopClipWarp => _topWarp.Warp is not null;

    /// <summary>How far the body clip has faded in over the one before it, 0 to 1 (1 once it stands alone).</summary>
    public float TopBlendWeight => _blend;

    /// <summary>The overlays now, oldest first, as name@weight (two decimals) joined by commas; - for none.</summary>
    public string OverlayWeights => _overlays.Count == 0 ? "-" : string.Join(",", _overlays.Select(o =>
        o.State.Clip.Name + "@" + (OverlayLayer.Eased(o.Weight) * o.Target).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

    private void InitializeClips()
    {
        int count = _nodes.Count;
        _restPosition = new Vector3[count];
        _restRotation = new NQuaternion[count];
        _position = new Vector3[count];
        _rotation = new NQuaternion[count];
        _fromPosition = new Vector3[count];
        _fromRotation = new NQuaternion[count];
        for (int bone = 0; bone < count; bone++)
        {
            _restPosition[bone] = _nodes[bone].Position;
            _restRotation[bone] = Unit(_nodes[bone].Orientation);
        }
    }

    /// <summary>
    /// Plays a clip as the body clip from <paramref name="position"/> (its start by default), cross-fading from what
    /// played over <paramref name="frameRate"/> seconds (the clip's own transition time by default; 0 cuts).
    /// A <paramref name="force"/>d clip poses the skeleton every frame, drawn or not (a cutscene's clip, whose bones
    /// place cameras and hooks); a <paramref name="fresh"/> one fires the events at its starting time. The followers
    /// play their own clip of the name, the hung item its own animation of it.
    /// </summary>
    public void Play(AnimationClip clip, bool loop = true, float positionScale = 1f, float? frameRate = null,
        bool force = false, bool fresh = false, float? position = null)
    {
        if (Model is null)
            return;
        float start = Math.Clamp(position ?? 0f, 0f, clip.Length);
        float blend = frameRate ?? clip.TransitionTime;
        var previous = _base;
        _base = new ClipState(clip, AnimationBinding.For(Model, clip), positionScale, loop, start);
        _from = blend > 0f ? previous : null;
        _fromRest = blend > 0f && previous is null && FirstClipFromRest;
        _blendSeconds = blend;
        _blend = _from is not null || _fromRest ? 0f : 1f;
        _forced = force;
        StartEmitters(clip, loop);
        if (fresh && EventFired is { } fire)
            AnimationEvents.Crossed(clip.Events, -1f, start, clip.Length, false, fire);
        if (_hungItem is { } item && IsInstanceValid(item.Root) && item.Has(clip.Name))
            item.Play(clip.Name, loop);
        foreach (var follower in _followers)
            if (IsInstanceValid(follower) && follower.ResolveOwnClip?.Invoke(clip.Name) is { } own)
                follower.Play(own.Clip, loop, own.PositionScale, frameRate, force, fresh, position);
    }

    /// <summary>Moves the body clip (and the followers') to a time.</summary>
    public void Seek(float time)
    {
        if (_base is { } playing)
            playing.Time = Wrap(time, playing.Clip.Length, playing.Loop);
        foreach (var follower in _followers)
            if (IsInstanceValid(follower))
                follower.Seek(time);
    }

    /// <summary>Whether the body clip keys a bone.</summary>
    public bool Animates(int bone) => _base?.Track(bone) is not null;

    /// <summary>Mixes a clip's rotations over the body clip at a weight; a null clip or a weight of 0 ends the mix.</summary>
    public void SetMix(AnimationClip? clip, float weight, float positionScale = 1f)
    {
        if (clip is null || weight <= 0f || Model is null)
        {
            _mix = null;
            _mixWeight = 0f;
            return;
        }
        if (_mix is null || _mix.Clip != clip)
            _mix = new ClipState(clip, AnimationBinding.For(Model, clip), positionScale, true, 0f);
        _mix.PositionScale = positionScale;
        _mixWeight = Math.Min(weight, 1f);
    }

    /// <summary>Plays the persistent overlay, replacing the one before; a clip that does not loop fades out at its end.</summary>
    public void PlayOverlay(AnimationClip clip, bool loop, float positionScale)
    {
        _overlays.RemoveAll(o => o.Persistent);
        AddOverlay(clip, positionScale, 0f, loop).Persistent = true;
    }

    /// <summary>Plays a one-shot overlay that fades out at its end, or is cut at <paramref name="cutAfter"/>.</summary>
    public void PlayOneShotOverlay(AnimationClip clip, float positionScale, float? cutAfter = null) =>
        AddOverlay(clip, positionScale, 0f, false).CutAfter = cutAfter;

    /// <summary>
    /// Plays an overlay on some limbs only: the named nodes and everything under them. The weight's sign is the
    /// direction (below 0 plays the clip backward) and its size the share it takes; the overlay runs from
    /// <paramref name="fromTime"/> to <paramref name="upToTime"/> (the clip's ends by default), blending in over
    /// <paramref name="blendSeconds"/>, then fades out when <paramref name="oneShot"/>, else holds its end.
    /// </summary>
    public void PlayPartOverlay(AnimationClip clip, float positionScale, IReadOnlyList<string> parts, float weight,
        float upToTime = float.NaN, float blendSeconds = 0f, float fromTime = float.NaN, bool oneShot = true)
    {
        int direction = weight < 0f ? -1 : 1;
        float start = !float.IsNaN(fromTime) ? fromTime : direction > 0 ? 0f : clip.Length;
        var overlay = AddOverlay(clip, positionScale, start, false);
        overlay.Direction = direction;
        overlay.Target = Math.Min(Math.Abs(weight), 1f);
        overlay.UpTo = upToTime;
        overlay.Blend = blendSeconds;
        overlay.OneShot = oneShot;
        overlay.Mask = MaskOf(parts);
    }

    /// <summary>Where a one-shot overlay of the clip playing in the given direction stands; null when none plays.</summary>
    public float? OneShotOverlayTime(string clip, bool backward) =>
        _overlays.Find(o => !o.Persistent && !o.Ending && o.Direction < 0 == backward
            && o.State.Clip.Name.Equals(clip, StringComparison.OrdinalIgnoreCase))?.State.Time;

    /// <summary>Runs the clock of the clip's one-shot overlays through a warp (null: at one rate).</summary>
    public void SetOneShotOverlayWarp(AnimationClip clip, ClipTimeWarp? warp)
    {
        foreach (var overlay in _overlays)
            if (!overlay.Persistent && overlay.State.Clip == clip)
                overlay.Warp = warp;
    }

    /// <summary>Fades out the overlays of a clip.</summary>
    public void EndOverlayClip(AnimationClip clip)
    {
        foreach (var overlay in _overlays)
            if (overlay.State.Clip == clip)
                overlay.Ending = true;
    }

    /// <summary>Cuts the overlays of a clip.</summary>
    public void StopOverlayClip(AnimationClip clip) => _overlays.RemoveAll(o => o.State.Clip == clip);

    /// <summary>Cuts the persistent overlay.</summary>
    public void StopOverlay() => _overlays.RemoveAll(o => o.Persistent);

    /// <summary>Where the lip track stands, in seconds; null while none runs.</summary>
    public float? LipTime => _lip?.Time;

    /// <summary>
    /// Runs a lip track from its start: each frame the mouth takes the talk clip's pose of the track's shape, eased
    /// from one key to the next. A follower with its own clip of the name (the head) shows the mouth instead.
    /// </summary>
    public void StartLip(AnimationClip clip, LipFile lip)
    {
        StopLip();
        if (Model is null || !lip.IsUsable)
            return;
        bool followed = false;
        foreach (var follower in _followers)
            if (IsInstanceValid(follower) && follower.ResolveOwnClip?.Invoke(clip.Name) is { } own)
            {
                follower.StartLip(own.Clip, lip);
                followed = true;
            }
        _lip = new LipState(followed ? null : new ClipState(clip, AnimationBinding.For(Model, clip), 1f, false, 0f), lip);
    }

    /// <summary>Ends the lip track, here and on the followers.</summary>
    public void StopLip()
    {
        _lip = null;
        foreach (var follower in _followers)
            if (IsInstanceValid(follower))
                follower.StopLip();
    }

    /// <summary>Lays the lip track's mouth over the pose: the shapes of the keys around its time, eased between.</summary>
    private void ApplyLip()
    {
        if (_lip is not { Talk: { } talk } lip)
            return;
        var keys = lip.File.Keys;
        int at = 0;
        while (at + 1 < keys.Count && keys[at + 1].Time <= lip.Time)
            at++;
        int next = Math.Min(at + 1, keys.Count - 1);
        float span = keys[next].Time - keys[at].Time;
        float share = span > 0f ? Math.Clamp((lip.Time - keys[at].Time) / span, 0f, 1f) : 0f;
        int count = _nodes.Count;
        Array.Copy(_position, _fromPosition, count);
        Array.Copy(_rotation, _fromRotation, count);
        talk.Time = ShapeTime(talk.Clip, keys[at].Shape);
        Sample(talk, _fromPosition, _fromRotation);
        talk.Time = ShapeTime(talk.Clip, keys[next].Shape);
        Sample(talk, _position, _rotation);
        for (int bone = 0; bone < count; bone++)
        {
            if (talk.Track(bone) is null)
                continue;
            _position[bone] = Vector3.Lerp(_fromPosition[bone], _position[bone], share);
            _rotation[bone] = NQuaternion.Slerp(_fromRotation[bone], _rotation[bone], share);
        }
    }

    /// <summary>Where the talk clip holds a mouth shape.</summary>
    private static float ShapeTime(AnimationClip clip, int shape) =>
        clip.Length * Math.Min(shape, MouthShapes - 1) / (MouthShapes - 1);

    /// <summary>Cuts every overlay.</summary>
    public void StopAllOverlays() => _overlays.Clear();

    /// <summary>Runs the body clip's clock through a warp while that clip (by name) plays; null clears it.</summary>
    public void SetTopClipWarp(string? clip, ClipTimeWarp? warp) => _topWarp = (clip, warp);

    private Overlay AddOverlay(AnimationClip clip, float positionScale, float start, bool loop)
    {
        var overlay = new Overlay(new ClipState(clip, AnimationBinding.For(Model, clip), positionScale, loop, start))
        {
            OneShot = !loop,
            Blend = clip.TransitionTime,
        };
        _overlays.Add(overlay);
        return overlay;
    }

    /// <summary>The bones under any of the named nodes, themselves included.</summary>
    private bool[] MaskOf(IReadOnlyList<string> parts)
    {
        var mask = new bool[_nodes.Count];
        foreach (var part in parts)
            if (FindBone(part) is var bone and >= 0)
                mask[bone] = true;
        // A parent's bone comes before its children's, so one pass in order spreads the mask down.
        for (int bone = 0; bone < mask.Length; bone++)
            if (!mask[bone] && Skeleton.GetBoneParent(bone) is var parent and >= 0)
                mask[bone] = mask[parent];
        return mask;
    }

    /// <summary>Starts the emitters the clip keys on their clip's controllers.</summary>
    private void StartEmitters(AnimationClip clip, bool loop)
    {
        if (_emitters.Count == 0)
            return;
        var keyed = new Dictionary<MdlNode, MdlNode>();
        foreach (var (node, animation) in AnimationBinding.Bind(Model, clip.Root))
            keyed[node] = animation;
        foreach (var (bone, emitter) in _emitters)
            if (IsInstanceValid(emitter) && keyed.TryGetValue(_nodes[bone], out var animation) && animation.Controllers.Count > 0)
                emitter.Animate(animation.Controllers, loop ? clip.Length : 0f);
    }

    /// <summary>Advances the clocks and weights by a frame, firing the body clip's events.</summary>
    private void Advance(float dt)
    {
        if (_base is { } playing)
        {
            float before = playing.Time;
            float step = dt * _rate;
            float after = _topWarp.Warp is { } warp && string.Equals(_topWarp.Clip, playing.Clip.Name, StringComparison.OrdinalIgnoreCase)
                ? warp.Advance(before, step)
                : before + step;
            bool wrapped = playing.Loop && playing.Clip.Length > 0f && after >= playing.Clip.Length;
            playing.Time = Wrap(after, playing.Clip.Length, playing.Loop);
            if (EventFired is { } fire && step > 0f)
                AnimationEvents.Crossed(playing.Clip.Events, before, playing.Time, playing.Clip.Length, wrapped, fire);
        }
        if (_from is { } fading)
            fading.Time = Wrap(fading.Time + dt * _rate, fading.Clip.Length, fading.Loop);
        StepBlend(dt);
        if (_lip is { } lip && (lip.Time += dt) > lip.File.Length)
            _lip = null;
        if (_mix is { } mix)
            mix.Time = Wrap(mix.Time + dt * _rate, mix.Clip.Length, true);

        for (int i = _overlays.Count - 1; i >= 0; i--)
        {
            var overlay = _overlays[i];
            var state = overlay.State;
            if (!overlay.AtEnd)
            {
                float before = state.Time;
                float step = overlay.Warp is { } warp ? Math.Max(warp.Advance(before, dt) - before, 0f) : dt;
                float after = before + overlay.Direction * step;
                if (state.Loop && state.Clip.Length > 0f)
                    state.Time = Wrap(after, state.Clip.Length, true);
                else
                {
                    float end = overlay.End;
                    bool past = overlay.Direction > 0 ? after >= end : after <= end;
                    if (past)
                    {
                        overlay.AtEnd = true;
                        overlay.PastEnd = step > 0f ? Math.Clamp(Math.Abs(after - end) / step * dt, 0f, dt) : dt;
                        after = end;
                    }
                    state.Time = after;
                }
            }
            if (overlay.CutAfter is { } cut && state.Time >= cut)
            {
                _overlays.RemoveAt(i);
                OverlayCut?.Invoke(state.Clip.Name, state.Time);
                continue;
            }
            bool fadingOut = overlay.Ending || (overlay.OneShot && overlay.AtEnd);
            var (weight, spent) = OverlayLayer.Step(overlay.Weight, fadingOut, fadingOut, overlay.Blend, dt,
                overlay.Ending ? dt : overlay.PastEnd);
            overlay.PastEnd = dt;
            overlay.Weight = weight;
            if (spent)
                _overlays.RemoveAt(i);
        }
    }

    /// <summary>Moves the body clip's cross-fade on by a frame; at its end the clip it came from is let go.</summary>
    private void StepBlend(float dt)
    {
        if (_blend >= 1f)
            return;
        _blend = _blendSeconds > 0f ? Math.Min(1f, _blend + dt / _blendSeconds) : 1f;
        if (_blend >= 1f)
        {
            _from = null;
            _fromRest = false;
        }
    }

    /// <summary>
    /// Lets the body clip's cross-fade run on while the clocks stand (a paused game), and poses the skeleton with it.
    /// </summary>
    public void SettleBlend(float dt)
    {
        if (Model is null || _blend >= 1f)
            return;
        StepBlend(dt);
        PoseNow();
    }

    /// <summary>Poses the skeleton from the clips, the look on top, and the meshes' alpha and glow keys.</summary>
    private void PoseNow()
    {
        float dt = _poseSeconds;
        _poseSeconds = 0f;
        _posed = true;
        int count = _nodes.Count;
        Array.Copy(_restPosition, _position, count);
        Array.Copy(_restRotation, _rotation, count);
        if (_base is { } playing)
        {
            Sample(playing, _position, _rotation);
            if (_blend < 1f && (_from is not null || _fromRest))
            {
                Array.Copy(_restPosition, _fromPosition, count);
                Array.Copy(_restRotation, _fromRotation, count);
                if (_from is { } fading)
                    Sample(fading, _fromPosition, _fromRotation);
                float share = OverlayLayer.Eased(_blend);
                for (int bone = 0; bone < count; bone++)
                {
                    _position[bone] = Vector3.Lerp(_fromPosition[bone], _position[bone], share);
                    _rotation[bone] = NQuaternion.Slerp(_fromRotation[bone], _rotation[bone], share);
                }
            }
        }
        if (_mix is { } mix)
            for (int bone = 0; bone < count; bone++)
                if (mix.Track(bone)?.SampleOrientation(mix.Time) is { } turned)
                    _rotation[bone] = NQuaternion.Slerp(_rotation[bone], turned, _mixWeight);
        foreach (var overlay in _overlays)
        {
            float share = OverlayLayer.Eased(overlay.Weight) * overlay.Target;
            if (share <= 0f)
                continue;
            var state = overlay.State;
            for (int bone = 0; bone < count; bone++)
            {
                if (overlay.Mask is { } mask && !mask[bone] || state.Track(bone) is not { } track)
                    continue;
                if (track.SampleOrientation(state.Time) is { } turned)
                    _rotation[bone] = NQuaternion.Slerp(_rotation[bone], turned, share);
                if (track.SamplePositionOffset(state.Time) is { } offset)
                    _position[bone] = Vector3.Lerp(_position[bone], _restPosition[bone] + offset * state.PositionScale, share);
            }
        }
        ApplyLip();
        ApplyLook(dt);
        for (int bone = 0; bone < count; bone++)
        {
            Skeleton.SetBonePosePosition(bone, GameSpace.V(_position[bone]));
            Skeleton.SetBonePoseRotation(bone, GameSpace.Q(_rotation[bone]));
        }
        if (_base is { } keyed)
        {
            foreach (var (bone, fade) in _fades)
                if (keyed.Track(bone)?.SampleAlpha(keyed.Time) is { } alpha)
                    fade.Apply(alpha);
            foreach (var (bone, illum) in _illums)
                if (keyed.Track(bone)?.SampleSelfIllum(keyed.Time) is { } glow)
                    illum.Apply(glow);
        }
    }

    /// <summary>A clip's keys over the pose: position keys add to the rest position (scaled), orientation keys replace.</summary>
    private void Sample(ClipState state, Vector3[] positions, NQuaternion[] rotations)
    {
        for (int bone = 0; bone < positions.Length; bone++)
        {
            if (state.Track(bone) is not { } track)
                continue;
            if (track.SamplePositionOffset(state.Time) is { } offset)
                positions[bone] = _restPosition[bone] + offset * state.PositionScale;
            if (track.SampleOrientation(state.Time) is { } turned)
                rotations[bone] = turned;
        }
    }

    /// <summary>A time brought into a clip: round its length when looping, else held at its ends.</summary>
    private static float Wrap(float time, float length, bool loop)
    {
        if (length <= 0f)
            return 0f;
        if (!loop)
            return Math.Clamp(time, 0f, length);
        time %= length;
        return time < 0f ? time + length : time;
    }

    private static NQuaternion Unit(NQuaternion q) =>
        q.LengthSquared() > 1e-12f && float.IsFinite(q.LengthSquared()) ? NQuaternion.Normalize(q) : NQuaternion.Identity;
}
