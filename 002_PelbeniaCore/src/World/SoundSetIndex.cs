namespace Pelbenia.Core.World;

/// <summary>
/// soundset.2da's column numbers, the ones Pelbenia reads.  Every 4 or 5 rows form a vocal group
/// (soundset.2da's head comment): the prefix they index is the same path the resource loader uses to turn a
/// voice string into an hcm file, "<voice>/v_standard/<dir>/<voice><dir>p<random>", NWN1 asection 4.7's
/// GetSoundSetFile (CNWSSoundSet::GetSoundSetFile), NWN1 clienttlk.c's PlayVocalString same mapping and TSL
/// clienttlk.c's PlayVocalStringVersion2 same numbers again.
/// </summary>
public static class SoundSetIndex
{
    /// <summary>
    /// Values are column numbers, not a dense range; unlisted columns exist but are not read.
    /// </summary>
    public const int BattleCry = 1;
    public const int Select = 7;
    public const int Attack = 10;
    public const int Pain = 13;
    public const int Dead = 16;
    public const int CriticalHit = 17;
    public const int LayMine = 19;
    public const int BeginUnlock = 23;
    public const int UnlockFailed = 24;
    public const int UnlockSuccess = 25;

    /// <summary>soundset.2da's column count, DataTables.SoundSetRowWidth's; every full row has it.</summary>
    public const int Count = 28;
}
