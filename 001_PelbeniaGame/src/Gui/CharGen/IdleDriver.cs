/*
 * Runs a portrait's idle loop, which alternates between waiting and fidgeting. Start picks a base
 * pose and a wait time. Update counts up to the wait, then plays one non-looping fidget, counts
 * its length down, and returns to the base pose. Every random choice comes from the supplied draw
 * functions, which all share one random source.
 */
using Pelbenia.Core.Scripting;
using Pelbenia.Game.World;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>
/// Idle bookkeeping for a character portrait: the character waits on a base pose for a random
/// time and then shows one random fidget clip before returning to a base pose chosen the same way.
/// </summary>
public sealed class IdleDriver
{
    private readonly Creature _creature;
    private readonly System.Random _random;
    private readonly Func<System.Random, string?> _drawBase;
    private readonly Func<System.Random, string?> _drawFidget;
    private readonly Func<System.Random, float> _drawWait;
    private string? _base;
    private float _waited;
    private float _wait;
    /// <summary>
    /// A value of -1 means the portrait is waiting. Zero or more is the fidget time left, in
    /// seconds.
    /// </summary>
    private float _fidgetLeft = -1;

    /// <summary>Wraps an already loaded creature.</summary>
    public IdleDriver(
        Creature creature,
        System.Random random,
        Func<System.Random, string?> drawBase,
        Func<System.Random, string?> drawFidget,
        Func<System.Random, float> drawWait)
    {
        _creature = creature;
        _random = random;
        _drawBase = drawBase;
        _drawFidget = drawFidget;
        _drawWait = drawWait;
    }

    public Creature Creature => _creature;

    /// <summary>Starts waiting, on a random base pose first when asked, optionally at a random phase.</summary>
    public void Start(bool playBase, bool randomPhase)
    {
        _base = _drawBase(_random);
        // A random phase is applied only if the base pose actually started and its clip resolves.
        if (playBase && _base != null && _creature.Play(_base, loop: true, fresh: false)
            && randomPhase && _creature.Resolve(_base) is { } clip)
        {
            // For example, a 2-second clip with a draw of 137 gives 137 % 100 = 37, so playback
            // seeks to 0.74 seconds.
            _creature.Visual.Seek(clip.Clip.Length * (BasicFunctions.CrtRand(_random) % 100) / 100f);
        }

        _wait = _drawWait(_random);
        _waited = 0;
        _fidgetLeft = -1;
    }

    /// <summary>Plays a clip for a button press at once, without making it the base pose.</summary>
    public void Play(string clip) => _creature.Play(clip, loop: true, fresh: false);

    /// <summary>Advances the wait, or the fidget whose return to base comes when it ends.</summary>
    public void Update(float delta)
    {
        // Once a fidget runs, the wait is paused. The base pose resumes on the first update after
        // the remaining time drops below zero.
        if (_fidgetLeft >= 0)
        {
            _fidgetLeft -= delta;
            if (_fidgetLeft < 0 && _base != null)
            {
                _creature.Play(_base, loop: true, fresh: false);
            }

            return;
        }

        _waited += delta;
        if (_waited < _wait)
        {
            return;
        }

        // A new base pose is drawn before each fidget. A null draw keeps the current pose.
        _base = _drawBase(_random) ?? _base;
        string clip = _drawFidget(_random);
        // If the fidget doesn't play or resolve, the time left is 0. The next update pushes it
        // below zero and restores the base pose at once.
        _fidgetLeft = _creature.Play(clip, loop: false, fresh: false)
            && _creature.Resolve(clip) is { } fidget ? fidget.Clip.Length : 0;
        _waited = 0;
        _wait = _drawWait(_random);
    }

    /// <summary>The script's <c>Rand</c>: a CRT-style draw from the given random source.</summary>
    public static int Rand(System.Random random) => BasicFunctions.CrtRand(random);

}
