/*
 * Keeps the ordered list of room loop clips now playing. It starts from the clips RoomLoops picks
 * and keeps a copy of that start set for comparison. Names match case-insensitively but are stored
 * in the room's own spelling. Request edits the list and returns a RoomLoopChange that tells the
 * caller what to stop, raise or start.
 */
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Animation;

/// what is playing now
public sealed class RoomLayers
{
    readonly IReadOnlyList<string> _animations;
    readonly List<string> _playing;
    readonly List<string> _load;

    public RoomLayers(IReadOnlyList<string> animations)
    {
        _animations = animations;
        _playing = RoomLoops.Clips(animations);
        // This is a separate copy, so later edits to the playing list leave the load set as it
        // was.
        _load = new List<string>(_playing);
    }

    /// load order, the last one is on top
    public IReadOnlyList<string> Playing => _playing;

    /// whether the load loops are intact
    public bool AtLoadLoops => _playing.SequenceEqual(_load, StringComparer.OrdinalIgnoreCase);

    public bool Restore(IReadOnlyList<string> clips)
    {
        var kept = new List<string>(clips.Count);

        foreach(var clip in clips)
        {
            var clip_ = Find(clip);

            if(clip_ is not null) kept.Add(clip_);
        }

        // If no requested name is known, the playing list stays as it was.
        if(kept.Count == 0) return false;

        _playing.Clear();
        _playing.AddRange(kept);

        return true;
    }

    /// kotor stacks clips, tsl plays one
    public RoomLoopChange Request(string clip, GameKind game)
    {
        if(game == GameKind.TSL)
        {
            var stop = _playing.Count > 0;

            _playing.Clear();
            var start = Resolve(clip);

            if(start is not null) _playing.Add(start);

            return new RoomLoopChange(stop, -1, start);
        }

        // A clip that is already playing moves to the top, so [a,b,c] requesting a gives [b,c,a]
        // with Raise 0.
        for(var i = _playing.Count - 1; i >= 0; i--)
        {
            if(!_playing[i].Equals(clip, StringComparison.OrdinalIgnoreCase)) continue;
            if(i == _playing.Count - 1) return RoomLoopChange.None;

            var existing = _playing[i];

            _playing.RemoveAt(i);
            _playing.Add(existing);

            return new RoomLoopChange(false, i, null);
        }

        var added = Resolve(clip);

        if(added is null) return RoomLoopChange.None;

        _playing.Add(added);

        return new RoomLoopChange(false, -1, added);
    }

    string Resolve(string clip)
    {
        // Unknown names fall back to the default clip, which may itself be absent and give null.
        return Find(clip) ?? Find(RoomLoops.Fallback);
    }

    string Find(string name)
    {
        for(var i = 0; i < _animations.Count; i++)
        {
            if(_animations[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return _animations[i];
        }

        return null;
    }
}
