namespace Pelbenia.Core.World;

/// <summary>Cheat state the original console sets; only the code GetCheatCode reads is wired.</summary>
public static class CheatCodes
{
    /// <summary>The Dance Dance Malak cheat - the extra dance animations.</summary>
    public static bool DanceDanceMalak { get; set; }
}
