namespace Pelbenia.Core.World;

/// <summary>
/// The at-sight pause: the dispatcher's <c>Test_Sighting_List</c>
/// (<c>BWMAIN_Dispatcher.c</c>). The moment a creature or mine on the level's
/// sighting list comes into view, a pause starts for it; each kind then holds a key
/// that blocks further pauses of that kind until nothing of it has been in view for
/// <see cref="RearmSeconds"/>.
/// </summary>
public sealed class SightingScan
{
    /// <summary>
    /// The sighting keys' cooldown (<c>BWMAIN_World.c</c> 1921–1948).
    /// </summary>
    public const float RearmSeconds = 10f;

    /// <summary>
    /// The creature sighting key: set while a creature sighting is in view, kept for
    /// <see cref="RearmSeconds"/> after the last one, cleared when a conversation begins.
    /// </summary>
    public bool EnemySighted { get; private set; }

    /// <summary>The remaining seconds of that key's countdown.</summary>
    public float EnemySightedFor { get; private set; }

    /// <summary>
    /// The mine key — the mines-only register (<c>BWMAIN_World.c</c> 1930, 1950):
    /// set while a mine sighting is in view, kept for <see cref="RearmSeconds"/>
    /// after the last one.
    /// </summary>
    public bool MineSighted { get; private set; }

    /// <summary>The remaining seconds of that key's countdown.</summary>
    public float MineSightedFor { get; private set; }

    /// <summary>
    /// The conversation count last seen; a change clears <see cref="EnemySighted"/>.
    /// </summary>
    private int _conversationsSeen;

    /// <summary>
    /// Runs one frame of the scan: finds the sighting whose pause starts now and
    /// steps both keys' timers.
    /// </summary>
    /// <param name="list">The recorded sightings, in list order.</param>
    /// <param name="paused">Whether the game is already paused — no pause starts, and
    /// the timers hold.</param>
    /// <param name="conversationsBegun">The running count of conversations begun: its
    /// change clears the creature key.</param>
    /// <param name="dt">Elapsed seconds, for the timers.</param>
    /// <param name="deferredAutoPause">Whether an auto pause is pending — no pause
    /// starts, but the timers run.</param>
    /// <returns>
    /// The list index whose sighting pause starts now, or <c>-1</c>.
    /// </returns>
    public int Update(ISightingList list, bool paused, int conversationsBegun, float dt, bool deferredAutoPause = false)
    {
        // Any change in the count clears the creature key, even one going down; the first frame's
        // count clears it too unless it is 0.
        if (conversationsBegun != this._conversationsSeen)
        {
            this._conversationsSeen = conversationsBegun;
            this.EnemySighted = false;
        }

        /* a kind is done when the list holds none of it, or once the pause walk
         * has checked it */
        bool creatureDone = true;
        // A kind missing from the list counts as done from the start, so the walk can stop as soon
        // as the present kinds are checked.
        bool mineDone = true;
        int size = list.Count;
        for (int i = 0; i < size; i++)
        {
            switch (list.KindAt(i))
            {
                case SightingKind.Creature:
                    creatureDone = false;
                    break;
                case SightingKind.Mine:
                    mineDone = false;
                    break;
            }
        }

        bool enemyInSight = false;
        bool mineInSight = false;
        // Being in view is still recorded while paused or deferred; that alone keeps the keys set,
        // and no new pause is chosen.
        bool at_sight = !paused && !deferredAutoPause;
        int pause = -1;
        if (!creatureDone || !mineDone)
        {
            /* one walk in sighting-list order, the first sighting in view whose
             * kind key is clear winning; a held key skips its kind */
            for (int i = 0; i < size; i++)
            {
                SightingKind kind = list.KindAt(i);
                if (kind == SightingKind.None || !list.InSightAt(i))
                {
                    continue;
                }

                bool mine = kind == SightingKind.Mine;
                if (mine) mineInSight = true;
                else enemyInSight = true;

                if (!at_sight)
                {
                    continue;
                }

                if (mine)
                {
                    // The first mine in view settles the mine kind: with its key held, later mines
                    // are not looked at for a pause.
                    mineDone = true;
                    if (!MineSighted)
                    {
                        pause = i;
                        break;
                    }
                }
                else
                {
                    creatureDone = true;
                    if (!EnemySighted)
                    {
                        pause = i;
                        break;
                    }
                }

                // Both kinds checked with keys held: stop early. In-sight flags for later entries
                // stay unset, and that is enough since one sighting per kind sets its key.
                if (creatureDone && mineDone)
                {
                    break;
                }
            }
        }

        /* the timers run off the frame's whole elapsed while counting down;
         * a true pause holds them */
        (this.EnemySighted, this.EnemySightedFor) = Rearm(this.EnemySighted, this.EnemySightedFor, enemyInSight, paused ? 0f : dt);
        (this.MineSighted, this.MineSightedFor) = Rearm(this.MineSighted, this.MineSightedFor, mineInSight, paused ? 0f : dt);
        return pause;
    }

    /// <summary>The timer edges of one kind key (<c>BWMAIN_World.c</c> 1930–1948).</summary>
    private static (bool Enemy, float For) Rearm(bool enemy, float @for, bool inSight, float dt)
    {
        // In view resets the countdown to 10 s and sets the key to match the view; a clear key out
        // of view stays clear with the full 10 s ready.
        if (inSight || !enemy)
        {
            return (inSight, RearmSeconds);
        }

        // Counts down while at or above zero, so it clears one frame after passing zero: 0.5 s
        // left with dt 1 goes to -0.5, and the next frame clears.
        if (@for >= 0f)
        {
            return (true, @for - dt);
        }

        /* the countdown ran out with nothing in view: the key clears, ready
         * for a fresh countdown */
        return (false, @for);
    }
}
