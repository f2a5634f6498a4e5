namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// A bolt's state.  Flying until its range runs out or it hits something, then Exploding while its flash-and-flare
/// model plays out, then Gone: the game replaces the wreckage with a shard cluster for a ship impact, which Pelbenia
/// models only as the original flare so the client can tell the two apart.
/// </summary>
public enum MiniBoltState
{
    /// <summary>
    /// The states only move forward, from Flying through Exploding to Gone.
    /// </summary>
    Flying,
    Exploding,
    Gone,
}
