namespace Pelbenia.Game.Audio;

/// <summary>What a positional player sends the environment reverb: nothing, a sample's send or a stream's.</summary>
public enum ReverbSendKind
{
    None,
    Sample,
    Stream,
}
