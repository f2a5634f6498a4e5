using System;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The footstep sound selection from the game data tables.</summary>
public static class FootstepRules
{
    /// <summary>The footstep row used while stealth is shown.</summary>
    public const int StealthRow = 0;
    /// <summary>The material that can creak underfoot.</summary>
    public const int WoodMaterial = 5;

    /// <summary>The footstep row this creature walks on: the stealth row when stealth is shown,
    /// otherwise its appearance's footstep type. Null when the appearance row names none.</summary>
    public static int? Row(GameWorld world, CreatureObject creature)
        => creature.Presentation.StealthShown
            ? StealthRow : world.Data.Get2DA("appearance").GetInt(creature.AppearanceType, "footsteptype");

    /// <summary>The pitch variance a footstep of the row is played with: its pitchoffset, null when
    /// the row gives none.</summary>
    public static float? StepVariance(GameData data, int row) => data.Get2DA("footstepsounds").GetFloat(row, "pitchoffset");

    /// <summary>False for rows 6 and 7, true for all others.</summary>
    public static bool HasExtras(int row) => row is not (6 or 7);

    /// <summary>A floor creak for the player on wood, with a 5 % chance. Null when the test fails or
    /// the material is not wood; the pick draws a second time for the sound's number.</summary>
    public static string? WoodCreak(int material, bool isPlayer, Func<int> rand)
        => material == WoodMaterial && isPlayer && rand() % 100 < 5 ? $"as_cv_florcreak{1 + rand() % 3}" : null;

    /// <summary>The rolling sound of the appearance's footstep row, with its pitch offset, or null
    /// when the row names none.</summary>
    public static (string Sound, float PitchOffset)? RollingSound(GameData data, int appearance)
    {
        // A footsteptype that is missing gives null, so there is no rolling sound.
        if (data.Get2DA("appearance").GetInt(appearance, "footsteptype") is not int row) return null;
        var sounds = data.Get2DA("footstepsounds");
        string? rolling = sounds.GetString(row, "rolling");
        // "****" is the table's empty marker and counts the same as a missing or empty value.
        return rolling is { Length: > 0 } and not "****"
            ? (rolling, sounds.GetFloat(row, "pitchoffset") ?? 0) : null;
    }

    /// <summary>Whether the footstep row names a rolling sound.</summary>
    public static bool IsRollingRow(GameData data, int row)
    {
        string? rolling = data.Get2DA("footstepsounds").GetString(row, "rolling");
        return rolling is { Length: > 0 } and not "****";
    }

    /// <summary>The rolling sound's speed for the animation the creature is playing.</summary>
    public static RollSpeed RollSpeedFor(int animationId)
    {
        switch (animationId)
        {
            case 10002: case 10003: case 10093: case 10133: return RollSpeed.Slow;
            case 10004: case 10094: return RollSpeed.Fast;
            // Any other animation stops the rolling sound.
            default: return RollSpeed.Stopped;
        }
    }

    /// <summary>The rolling sound's pitch: 1 + pitchoffset when fast, 1 otherwise.</summary>
    public static float RollFixedVariance(RollSpeed speed, float pitchOffset) => speed == RollSpeed.Fast ? 1 + pitchOffset : 1;

    /// <summary>The sound group of a creature's footsteps: the leader's own, size categories 1–3
    /// small, all others large.</summary>
    public static SoundGroup Group(GameWorld world, CreatureObject creature)
    {
        // The leader always uses the player group whatever its size.
        if (creature == world.Leader) return SoundGroup.PlayerFootsteps;
        int? size = world.Data.Get2DA("appearance").GetInt(creature.AppearanceType, "sizecategory");
        // A null or out-of-range size category falls to the large group.
        return size is >= 1 and <= 3 ? SoundGroup.SmallCreatureFootsteps : SoundGroup.LargeCreatureFootsteps;
    }

}
