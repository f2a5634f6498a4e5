using Pelbenia.Core.Game;

namespace Pelbenia.Core.Animation;

/// <summary>
/// Drives a placeable's gamedata state animations: looping states, and one-shots queued in front of them.
/// </summary>
public sealed class PlaceableAnimationClient(
    Func<int, string?> rowName,
    Func<int, bool> fireForget,
    IPlaceableAnimationPlayer player,
    Action<int>? started = null)
{
    private readonly Queue<(int Row, int Id)> _queue = new();
    private bool _oneShot;
    private int _received;

    /// <summary>
    /// The animation the body model is on; a repeat of it does not reopen a one-shot that is playing.
    /// </summary>
    public int CurrentId { get; private set; }

    /// <summary>
    /// The last looping animation the body model was set to.
    /// </summary>
    public int LastLoopingId { get; private set; }

    public float Speed { get; private set; } = 1f;
    public bool Busy => _queue.Count > 0 || _oneShot;

    /// <summary>Animation id and playback speed (scalar).</summary>
    public void Receive(int id, float speed)
    {
        // Counting stops at 2 because only "more than one received" matters, to hold back a
        // transition on the very first state.
        if (_received < 2) _received++;
        Speed = speed;

        // A repeat of the current animation returns before touching the queue, so it never reopens a
        // one-shot that is still playing.
        if (id == CurrentId) return;

        if (fireForget(id))
        {
            // One-shots go into the queue by their row, together with their id, and Update plays them in order.
            if (AnimationIds.PlaceableRow(id) is { } row) _queue.Enqueue((row, id));
            return;
        }

        Play(id);
    }

    private void Play(int id)
    {
        var clip = ClipOf(id);
        if (clip is null) return;

        // A looping id that matches the last loop leaves the queue untouched, so one-shots already
        // queued still play.
        if (id != LastLoopingId)
        {
            // a changed looping animation discards whatever one-shots were queued, then plays the transition
            // row first when there is one for this direction.
            _queue.Clear();
            if (_received > 1 && AnimationIds.PlaceableTransitionRow(LastLoopingId, id) is { } row)
                _queue.Enqueue((row, AnimationIds.First + row));

            LastLoopingId = id;
        }

        // A looping animation sent while a one-shot is still playing waits for the one-shot to finish.
        if (_oneShot && player.OneShotRunning) return;

        _oneShot = false;
        CurrentId = id;
        // A speed of zero is played as 1, so a zero from the sender never freezes the clip.
        player.PlayLoop(clip, PlaySpeed);
    }

    /// <summary>
    /// End-of-one-shot step, called once per loop iteration after mixer time advances.
    /// </summary>
    public void Update()
    {
        if (_oneShot)
        {
            // When a one-shot ends, the loop resumes before the next queued one-shot is taken, so
            // the loop may play only briefly between them.
            if (player.OneShotRunning) return;

            _oneShot = false;
            // The state goes back to the looping animation rather than resting on the one-shot's row.
            if (ClipOf(LastLoopingId) is { } back)
            {
                CurrentId = LastLoopingId;
                player.PlayLoop(back, PlaySpeed);
            }
        }

        while (_queue.Count > 0)
        {
            var (row, id) = _queue.Dequeue();
            var next = rowName(row);
            // Rows whose clip is missing are skipped without error, and the loop moves on to the
            // next queued row.
            if (next is null || !player.HasClip(next)) continue;

            CurrentId = id;
            _oneShot = true;
            player.PlayOnce(next, PlaySpeed);
            started?.Invoke(row);
            return;
        }
    }

    /// <summary>Restores a looping animation without queueing (saved-state replay).</summary>
    public void Restore(int id, float speed)
    {
        Speed = speed;
        _queue.Clear();
        _oneShot = false;
        if (ClipOf(id) is not { } clip) return;

        LastLoopingId = id;
        CurrentId = id;
        player.PlayLoop(clip, PlaySpeed);
    }

    private float PlaySpeed => Speed == 0f ? 1f : Speed;

    private string? ClipOf(int id) => AnimationIds.PlaceableRow(id) is { } row && rowName(row) is { } name && player.HasClip(name) ? name : null;
}
