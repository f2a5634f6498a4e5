/*
 * Picks per-game mixing rules: the spatial law, conversation ducking, bias from the sound
 * provider, and an optional scaling of the combat group volumes. Adjusted applies that scaling to
 * a group's table settings.
 */
using System.Collections.Generic;
using Pelbenia.Core.Game;
namespace Pelbenia.Core.Audio
{
public enum SampleSpatialLaw
{
    MilesFast2D, Miles9Speakers
}
public sealed record MixRules(SampleSpatialLaw SampleLaw, bool ConversationDuck, bool BiasFromSoundProvider, bool TslCombatLevels = false)
{
    /// <summary>
    /// Levels are out of 127, so 127 leaves a volume unchanged.
    /// </summary>
    private static readonly Dictionary<SoundGroup, int> CombatGroupVolumes = new()
    {
        [SoundGroup.AreaSpellEffects] = 100, [SoundGroup.NormalSpellEffects] = 100,
        [SoundGroup.Projectile] = 85, [SoundGroup.Combat] = 85
    };
    public static readonly MixRules K1 = new(SampleSpatialLaw.Miles9Speakers, true, true, true);
    public static readonly MixRules Tsl = new(SampleSpatialLaw.Miles9Speakers, true, false);
    public static readonly MixRules K1Original = new(SampleSpatialLaw.MilesFast2D, false, true);
    public SoundGroupInfo Adjusted(SoundGroup group, SoundGroupInfo info) =>
        TslCombatLevels && CombatGroupVolumes.TryGetValue(group, out var level)
            ? info with { Volume = info.Volume * level / 127 }
            : info;
    /// <summary>
    /// Every game other than TSL gets K1, so K1Original is only reached when named directly.
    /// </summary>
    public static MixRules For(GameKind game) => game == GameKind.TSL ? Tsl : K1;
}
}
