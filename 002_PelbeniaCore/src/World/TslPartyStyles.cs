using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// TSL's party AI styles in K1 (the tsl-ai-behaviours feature): a party creature keeps its TSL
/// style beside AIState, K1's equivalent, which every reader falls back to.
/// </summary>
public sealed class TslPartyStyles
{
    public TslPartyStyles(GameWorld world)
    {
    }

    /// <summary>On in K1 with the feature; TSL holds its styles natively.</summary>
    public static bool Active(GameData data) => !data.IsTsl && data.Features.TslAiBehaviours;

    /// <summary>
    /// Whether the styles take the creature's event to run it themselves (<see cref="RunTaken"/>).
    /// The code base names no event a style takes, so the plain event path runs.
    /// </summary>
    public bool BeforeEvent(CreatureObject creature, string scriptField, EventContext? context) => false;

    /// <summary>Runs a taken event's script for the creature.</summary>
    public void RunTaken(CreatureObject creature, Action run) => run();

    /// <summary>The style a script reads (GetNPCAIStyle): the creature's own.</summary>
    public int ScriptStyle(CreatureObject creature) => creature.AiStyle;

    /// <summary>
    /// The world's pass over the party's styles. The mapping of a TSL style back to K1's lives in
    /// no file of the code base, so the stored styles stand.
    /// </summary>
    public void Update()
    {
    }
}
