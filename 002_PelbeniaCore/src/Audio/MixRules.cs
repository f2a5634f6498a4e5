/*
 * Holds the per-game mixing switches: the sample spatial law, conversation ducking, whether the
 * 2D/3D bias comes from the sound provider table, and reduced combat-group volumes. For picks a
 * preset by game, and Adjusted rescales each group's priority-table entry during loading.
 */
using System.Collections.Frozen;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Audio;

public sealed record MixRules(
    SampleSpatialLaw SampleLaw,
    bool ConversationDuck,
    bool BiasFromSoundProvider,
    bool TslCombatLevels = false)
{
    private static readonly Dictionary<SoundGroup, int> CombatGroupVolumes = new()
    {
        [SoundGroup.AreaSpellEffects] = 100,
        [SoundGroup.NormalSpellEffects] = 100,
        [SoundGroup.Projectile] = 85,
        [SoundGroup.Combat] = 85,
    };

    /// <summary>
    /// Example: Combat with Volume 100 becomes 100 × 85 / 127 = 66 in integer arithmetic. Groups
    /// not in the table, tables with PC columns, and rules without TslCombatLevels pass through
    /// unchanged.
    /// </summary>
    public SoundGroupInfo Adjusted(SoundGroup group, SoundGroupInfo info, bool pcColumns = false)
    {
        if (!TslCombatLevels || pcColumns ||
            !CombatGroupVolumes.TryGetValue(group, out var volume))
            return info;
        return info with { Volume = info.Volume * volume / 127 };
    }

    public static MixRules For(GameKind game) =>
        game == GameKind.TSL ? Tsl : K1;

    public static readonly MixRules K1 = new(SampleSpatialLaw.Miles9Speakers, ConversationDuck: true,
        BiasFromSoundProvider: true, TslCombatLevels: true);

    public static readonly MixRules Tsl = new(SampleSpatialLaw.Miles9Speakers, ConversationDuck: true,
        BiasFromSoundProvider: false, TslCombatLevels: true);

    public static readonly MixRules K1Original = new(SampleSpatialLaw.MilesFast2D,
        ConversationDuck: false, BiasFromSoundProvider: true);
}
