namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// The pilot-sitting sounds krogpi_sound.BIF keys on soundset.2da row: engine up and down, the fighter's death cry
/// (the ship playing it is the one whose nacelles stop), a fired shot, and a shot landing.
/// </summary>
public enum MiniGameSoundKind
{
    /// <summary>
    /// Values 0 to 4 key the sound rows, so their order is fixed.
    /// </summary>
    EngineStart = 0,
    EngineStop = 1,
    Death = 2,
    Fire = 3,
    Impact = 4,
}
