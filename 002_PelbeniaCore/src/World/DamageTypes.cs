using System.Numerics;
using Pelbenia.Core.Formats.Tlk;

namespace Pelbenia.Core.World;

/// <summary>
/// The damage-type bit mask and its label word, one source for every place that reads or writes
/// a damage type.
/// </summary>
public static class DamageTypes
{
    /// <summary>The single damage-type bits.</summary>
    public const int Bludgeoning = 1, Piercing = 2, Slashing = 4, Universal = 8, Acid = 0x10,
        Cold = 0x20, LightSide = 0x40, Electrical = 0x80, Fire = 0x100, DarkSide = 0x200,
        Sonic = 0x400, Ion = 0x800, Blaster = 0x1000, Poison = 0x2000;

    /// <summary>The physical mask: the three physical bits plus bit 14.</summary>
    public const int Physical = 16391;

    /// <summary>The largest single damage type (Poison).</summary>
    public const int Max = 0x2000;

    /// <summary>The number of label slots.</summary>
    public const int Slots = 15;

    /// <summary>Values outside 0..<see cref="Max"/> become <see cref="Universal"/>.</summary>
    public static int Correct(int type) => (uint)type <= Max ? type : Universal;

    /// <summary>The label for a damage mask: any physical bit, then Universal, then the lowest of the
    /// energy bits, then Poison; an empty mask returns the empty string.</summary>
    public static string Word(TlkFile tlk, int mask)
    {
        uint id;
        // Precedence is fixed: any of the three physical bits wins over Universal, which wins over
        // the energy bits, which win over Poison.
        if ((mask & 7) != 0)
            id = 1423;
        else if ((mask & 8) != 0)
            id = 1422;
        else if ((mask & 0x1FF0) != 0)
            id = (uint)(1440 + BitOperations.TrailingZeroCount(mask & 0x1FF0) - 4);
        else if ((mask & Poison) != 0)
            id = 41902;
        else
            return "";
        // The "<CUSTOM0>" token is removed from the string before it is returned.
        return tlk.GetString(id).Replace("<CUSTOM0>", "", StringComparison.Ordinal);
    }
}
