using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>
/// Free-look view state: the video effect drawn while looking through a creature's eyes.
/// </summary>
public sealed class FreeLookView
{
    private readonly GameWorld world;

    public FreeLookView(GameWorld world)
    {
        this.world = world;
    }

    /// <summary>
    /// True while the free-look view is up.
    /// </summary>
    public bool Up { get; private set; }

    /// <summary>
    /// The creature from whose eyes we are looking.
    /// </summary>
    public CreatureObject? Creature { get; private set; }

    /// <summary>
    /// The video effect row the view is drawn through, or -1 when there is none.
    /// </summary>
    public int Row { get; private set; } = -1;

    /// <summary>
    /// Why the view last ended, as passed to <see cref="End"/>.
    /// </summary>
    public string? EndedBy { get; private set; }

    /// <summary>
    /// The video effect row from the <c>freelookeffect</c> column of <c>appearance.2da</c>, or
    /// <c>-1</c> when it is unset or the table can't be read.
    /// </summary>
    public static int EffectRow(GameData data, int appearanceRow)
    {
        // A table or column that cannot be read means no effect instead of an error.
        try
        {
            return data.Get2DA("appearance").GetInt(appearanceRow, "freelookeffect") ?? -1;
        }
        catch (Exception e) when (e is FileNotFoundException or KeyNotFoundException or InvalidDataException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Enter the view and enable the creature's video effect.
    /// </summary>
    /// <param name="creature">The creature whose appearance owns the video effect.</param>
    public void Start(CreatureObject creature)
    {
        // Starting twice keeps the first creature and effect row.
        if (Up)
            return;

        Up = true;
        Creature = creature;
        EndedBy = null;
        Row = EffectRow(world.Data, creature.AppearanceType);
        if (world.Trace)
            world.Log($"[trace] freelook view on {creature} (appearance {creature.AppearanceType}): video effect row {Row}");
        // The row may be -1 when the appearance has no effect; it is still passed on.
        world.EnableVideoEffect(Row);
    }

    /// <summary>
    /// Leave the view.
    /// </summary>
    /// <param name="reason">Why it ended, for the trace log.</param>
    public void End(string reason)
    {
        // Ending when not up leaves EndedBy from the previous end untouched.
        if (!Up)
            return;

        Up = false;
        Creature = null;
        Row = -1;
        EndedBy = reason;
        if (world.Trace)
            world.Log($"[trace] freelook view off ({reason})");
        // Runs after the state is cleared, so the view reads as down before the effect is removed.
        world.DisableVideoEffect();
    }
}
