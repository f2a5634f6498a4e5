/*
 * Turns sound-group settings, category volumes and listener geometry into gain, pan and
 * playback-rate factors. Load builds a mixer from game options and the prioritygroups table, and
 * per-game MixRules adjust group volumes and decide where the 2D/3D bias comes from. StreamGain
 * and SampleGain combine group volume, category volume, per-sound volume and conversation ducking.
 * The static channel-gain methods then add distance falloff, occlusion and left/right panning, and
 * one SampleChannelGains overload dispatches on the spatial law. The clip-rate methods draw pitch
 * offsets from a 0..32767 random source, which can be a Random or a caller's generator.
 */
using System.Numerics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Audio;

public sealed class SoundMixer
{
    /// <summary>
    /// Per-group settings keyed by SoundGroup; a group with no entry falls back to
    /// SoundGroupInfo.Defaults through Group.
    /// </summary>
    private readonly Dictionary<SoundGroup, SoundGroupInfo> _groups = new();
    /// <summary>
    /// Category multipliers in 0..1. Each starts at 0.85, and CategoryVolume and the gain methods
    /// rely on all three keys being present.
    /// </summary>
    private readonly Dictionary<SoundCategory, float> _volumes = new()
    {
        [SoundCategory.Music] = 0.85f,
        [SoundCategory.Voice] = 0.85f,
        [SoundCategory.Effects] = 0.85f,
    };

    public SoundVoices Voices { get; }
    public MixRules Rules { get; }

    /// <summary>
    /// 2D/3D balance read by SampleGain; Load always replaces this 1.5 default.
    /// </summary>
    public float Bias { get; set; } = 1.5f;

    public SoundModes Modes { get; } = new();
    public SoundObstructionCache Obstruction { get; } = new();
    public float AmbientScale { get; set; } = 1.0f;

    public AmbientScaleRamp AmbientRamp { get; } = new();

    public DuckRamp DuckRamp { get; } = new();

    public EnvironmentReverb Reverb { get; set; } = new(GameKind.TSL, false, false);

    public SoundMixer(int voices3D = 16, int voices2D = 24,
        IEnumerable<KeyValuePair<SoundGroup, SoundGroupInfo>>? groups = null,
        MixRules? rules = null)
    {
        Rules = rules ?? MixRules.K1;
        if (groups is not null)
            foreach (var (group, info) in groups)
                _groups[group] = info;
        // Both voice counts are capped at 64. The 2D budget is split into two pools: 24 gives 12
        // and 12, 25 gives 12 and 13. Rules and groups are set before this instance is handed to
        // SoundVoices.
        var voices2 = Math.Clamp(voices2D, 24, 64);
        Voices = new SoundVoices(this, Math.Clamp(voices3D, 16, 64), voices2 / 2,
            voices2 - voices2 / 2);
    }

    public const float DuckLevel = 0.50f;
    public const float SoundObjectDuckLevel = 0.70f;

    private const float Sqrt1_2 = 0.70710677f;

    /// <summary>
    /// About 0.812, the same per-channel level StreamChannelGains gives a centred sound, since both
    /// use 0.5^0.3.
    /// </summary>
    public static readonly float Miles9CentreLevel = MathF.Pow(0.5f, 0.3f);

    /// <summary>
    /// Serves both as the 75% interpolation factor in ChaseListener and as the gain cut for samples
    /// behind the listener.
    /// </summary>
    public const float ListenerLean = 0.75f;

    public static Func<int> Rand(Random random) => () => random.Next(32768);

    /// <summary>
    /// Random source yielding 0..32767. The wrappers below are structs passed as generic type
    /// arguments, so calls go through them without boxing.
    /// </summary>
    private interface ICrtRand
    {
        int Next();
    }

    private readonly struct FuncRand(Func<int> rand) : ICrtRand
    {
        public int Next() => rand();
    }

    private readonly struct RandomRand(Random random) : ICrtRand
    {
        public int Next() => random.Next(32768);
    }

    public static SoundMixer Load(GameData data)
    {
        var sound = data.Options.Sound;
        var priority = data.Get2DA("prioritygroups");
        var rules = MixRules.For(data.Install.Game);
        var groups = new Dictionary<SoundGroup, SoundGroupInfo>();
        var pc = SoundGroupInfo.HasPcColumns(priority);
        // Row i of prioritygroups becomes SoundGroup i, so row order must match the enum. Each row
        // passes through the rules' volume adjustment.
        for (var i = 0; i < priority.RowCount; i++)
            groups[(SoundGroup)i] = rules.Adjusted((SoundGroup)i,
                SoundGroupInfo.Read(priority, i), pc);
        var mixer = new SoundMixer(sound.Number3DVoices, sound.Number2DVoices, groups, rules);
        // Options hold percentages, so 80 becomes 0.8; SetCategoryVolume clamps values outside
        // 0..1.
        mixer.SetCategoryVolume(SoundCategory.Music, sound.MusicVolume * 0.01f);
        mixer.SetCategoryVolume(SoundCategory.Voice, sound.VoiceoverVolume * 0.01f);
        mixer.SetCategoryVolume(SoundCategory.Effects, sound.SoundEffectsVolume * 0.01f);
        float? bias = null;
        if (rules.BiasFromSoundProvider)
            try
            {
                var providers = data.Get2DA("soundprovider");
                // FirstOrDefault with a default of 4 falls back to row 4 when no row names the
                // provider. Any exception while reading the table leaves bias null.
                var row = Enumerable.Range(0, providers.RowCount)
                    .FirstOrDefault(r => providers.GetString(r, "provider")
                        == "Miles Fast 2D Positional Audio", 4);
                bias = providers.GetFloat(row, "2d3dbias");
            }
            catch (Exception)
            {
            }
        // The option's explicit bias wins, then the provider table value, then 1.0.
        mixer.Bias = sound.Bias2D3D ?? bias ?? 1.0f;
        mixer.Reverb = new EnvironmentReverb(data.Install.Game,
            sound.EnvironmentEffectsNonstreaming, sound.EnvironmentEffectsStreaming);
        return mixer;
    }

    /// <summary>
    /// Only area-wide ambient, and global single shots played non-positionally, follow
    /// AmbientScale; every other case plays at 1.
    /// </summary>
    public float ScaleFor(SoundGroup group, bool positional = false) => group switch
    {
        SoundGroup.AreaWideAmbient => AmbientScale,
        SoundGroup.SingleShotGlobal when !positional => AmbientScale,
        _ => 1f,
    };

    public SoundGroupInfo Group(SoundGroup group) =>
        _groups.GetValueOrDefault(group) ?? SoundGroupInfo.Defaults;

    public float CategoryVolume(SoundCategory category) => _volumes[category];

    public void SetCategoryVolume(SoundCategory category, float volume)
    {
        _volumes[category] = Math.Clamp(volume, 0f, 1f);
        // Bumped on every call, even when the value is unchanged, so readers can compare versions
        // to spot a change.
        VolumeVersion++;
    }

    /// <summary>
    /// Sets both the Music group volume and the Music category, so the two multiply. For example,
    /// 0.5 gives group volume 63 and category 0.5, so full-volume music streams at 63/127 × 0.5 ≈
    /// 0.248.
    /// </summary>
    public void SetScriptMusicVolume(float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        _groups[SoundGroup.Music] = Group(SoundGroup.Music) with
        { Volume = (int)(volume * 127) };
        SetCategoryVolume(SoundCategory.Music, volume);
    }

    public float ConversationDuck => DuckAt(DuckLevel);

    public float SoundObjectDuck => DuckAt(SoundObjectDuckLevel);

    /// <summary>
    /// The level is raised to the ramp amount. Amount 1 gives the full level (0.5 for
    /// conversation), and amount 0.5 gives about 0.707. Amount 0, or rules without ducking, give 1.
    /// </summary>
    private float DuckAt(float level) =>
        Rules.ConversationDuck && DuckRamp.Amount > 0 ? MathF.Pow(level, DuckRamp.Amount) : 1f;

    public void UpdateConversationDuck(bool dialogueShown, float dt) =>
        DuckRamp.Update(dialogueShown, dt);

    public void ResetConversationDuck() => DuckRamp.Reset();

    /// <summary>
    /// BarkBubbles count as Voice in CategoryOf but are not ducked.
    /// </summary>
    public static bool Ducks(SoundGroup group) => group is SoundGroup.PlayerChat
        or SoundGroup.NonPlayerChat or SoundGroup.LargeCreatureVocals
        or SoundGroup.SmallCreatureVocals;

    public int VolumeVersion { get; private set; }

    public static SoundCategory CategoryOf(SoundGroup group) => group switch
    {
        SoundGroup.PlayerChat or SoundGroup.NonPlayerChat or SoundGroup.LargeCreatureVocals
            or SoundGroup.SmallCreatureVocals or SoundGroup.BarkBubbles => SoundCategory.Voice,
        SoundGroup.MusicStingers or SoundGroup.Music => SoundCategory.Music,
        _ => SoundCategory.Effects,
    };

    public float StreamGain(SoundGroup group, int volume = 127,
        float scale = 1f, int? groupVolume = null)
    {
        // Per-sound volume is clamped to 0..127 and truncated after scaling. Example: volume 127,
        // group volume 127, Effects at 0.85 and no duck give 0.85.
        var scaled = (int)(Math.Clamp(volume, 0, 127) * scale);
        var duck = Ducks(group) ? ConversationDuck : 1f;
        return (groupVolume ?? Group(group).Volume) / 127f * _volumes[CategoryOf(group)]
            * duck * scaled / 127f;
    }

    public float SampleGain(SoundGroup group, int volume = 127, bool positional = true,
        float scale = 1f)
    {
        var info = Group(group);
        var clamped = Math.Clamp(volume, 0, 127);
        // Truncation happens before the category factor. Group volume 100, volume 127 and scale 1
        // give 100, then 100 × 0.85 / 127 ≈ 0.669.
        var siFirst = (int)(info.Volume * clamped * scale / 127);
        var gain = siFirst * _volumes[CategoryOf(group)] / 127f;
        // A bias above 1 cuts only non-positional samples (1.5 halves them, so 0.669 becomes
        // 0.335). A bias below 1 cuts only positional ones, and exactly 1 changes nothing.
        if (!positional && Bias > 1f)
            gain *= 2f - Bias;
        else if (positional && Bias < 1f)
            gain *= Bias;
        return gain;
    }

    public float SoundObjectSampleGain(SoundGroup group, int volume = 127, bool positional = true,
        float scale = 1f) =>
        SampleGain(group, volume, positional, scale) * SoundObjectDuck;

    public static float SampleDistanceGain(float distance, float min, float max)
    {
        // Inverse-distance falloff that drops to silence past max; min 5 at distance 10 gives 0.5.
        // Min is floored above zero before dividing, and distances within it give 1.
        if (distance > max)
            return 0f;
        min = MathF.Max(min, 0.0001f);
        return distance <= min + 0.0001f ? 1f : min / distance;
    }

    public static float StreamDistanceGain(float distance, float min, float max)
    {
        // Linear falloff: min 5, max 15 and distance 10 give 0.5. The early returns also cover min
        // equal to max, so the division never sees zero.
        if (distance <= min) return 1f;
        if (distance >= max) return 0f;
        return (max - distance) / (max - min);
    }

    public static (float Pan, float FrontDot) StreamPan(Vector3 direction, Vector3 forward)
    {
        // Only X and Y are used, so height does not affect panning. A left-side sound gets pan 0.5
        // × |frontDot| and a right-side one 1 minus that. A sound straight ahead sits at 0.5, and
        // one directly to the side is clamped to 0.05 or 0.95.
        var frontDot = direction.X * forward.X + direction.Y * forward.Y;
        var pan = StreamIsLeft(direction, forward)
            ? 0.5f * MathF.Abs(frontDot)
            : 1 - 0.5f * MathF.Abs(frontDot);
        return (Math.Clamp(pan, 0.05f, 0.95f), frontDot);
    }

    /// <summary>
    /// Picks the side by comparing X components, with the comparison chosen by the signs of
    /// forward.Y and direction.Y.
    /// </summary>
    public static bool StreamIsLeft(Vector3 d, Vector3 f) => f.Y > 0
        ? (d.Y > 0 ? d.X <= f.X : f.X <= -d.X)
        : (d.Y < 0 ? f.X <= d.X : f.X >= -d.X);

    public static (float Left, float Right) StreamChannelGains(float level, float distance,
        float min, float max, Vector3 direction, Vector3 forward, float occlusion)
    {
        var (pan, frontDot) = StreamPan(direction, forward);
        var gain = StreamLevel(level, distance, min, max, frontDot, occlusion);
        // Power-law split: pan 0.05 gives left ≈ 0.985 × gain and right ≈ 0.407 × gain, and pan
        // 0.5 gives ≈ 0.812 on both.
        return (gain * MathF.Pow(1f - pan, 0.3f), gain * MathF.Pow(pan, 0.3f));
    }

    public static float StreamLevel(float level, float distance, float min, float max,
        float frontDot, float occlusion)
    {
        var gain = level * StreamDistanceGain(distance, min, max);
        // Sounds behind are cut by up to 12.5%, so frontDot −1 multiplies by 0.875. Occlusion
        // itself is unclamped, but the final clamp keeps the result in 0..1.
        if (frontDot < 0)
            gain *= 1 + 0.125f * frontDot;
        return Math.Clamp((1f - occlusion) * gain, 0f, 1f);
    }

    public static (float Left, float Right) SampleChannelGains(float level, float distance,
        float min, float max, float sideDot, float frontDot, float obstruction)
    {
        var gain = level * SampleDistanceGain(distance, min, max) * (1f - Math.Clamp(obstruction, 0f, 1f));
        var pan = 0.5f;
        // At the listener's own position the sound stays centred and takes no behind-cut.
        if (distance > 0.0001f)
        {
            // Linear pan: sideDot 1 gives pan 0 (all right), −1 gives pan 1 (all left), and 0
            // splits evenly.
            pan = MathF.Acos(Math.Clamp(sideDot, -1f, 1f)) / MathF.PI;
            if (frontDot < 0)
                gain *= ListenerLean;
        }
        return (pan * gain, (1f - pan) * gain);
    }

    public static (float Left, float Right) Miles9SampleChannelGains(float level, float distance,
        float min, float max, float sideDot, float frontDot, float obstruction)
    {
        var gain = level * Miles9CentreLevel * SampleDistanceGain(distance, min, max)
            * (1f - Math.Clamp(obstruction, 0f, 1f));
        // A sound at the listener goes to both channels at 1/√2 of the gain.
        if (distance <= 0.0001f)
            return (gain * Sqrt1_2, gain * Sqrt1_2);
        var (lw, rw) = Miles9Spatial(sideDot, frontDot);
        return (gain * lw, gain * rw);
    }

    public static (float Left, float Right) SampleChannelGains(SampleSpatialLaw law, float level,
        float distance, float min, float max, float sideDot, float frontDot, float obstruction) =>
        law == SampleSpatialLaw.Miles9Speakers
            ? Miles9SampleChannelGains(level, distance, min, max, sideDot, frontDot, obstruction)
            : SampleChannelGains(level, distance, min, max, sideDot, frontDot, obstruction);

    /// <summary>
    /// Three virtual speakers each get an angle from the direction. Their weights are sqrt(angle³ /
    /// sum), and the third weight adds one sixth to each side. Straight ahead (frontDot 1, sideDot
    /// 0) gives angles 3π/4, 3π/4 and 0, front weights ≈ 1.666, and ≈ 0.962 on both channels.
    /// </summary>
    public static (float Left, float Right) Miles9Spatial(float sideDot, float frontDot)
    {
        var o1 = SpeakerAngle(Sqrt1_2 * (frontDot - sideDot));
        var o2 = SpeakerAngle(Sqrt1_2 * (frontDot + sideDot));
        var o3 = SpeakerAngle(-frontDot);
        var sum = o1 + o2 + o3;
        // Angles are never negative, so the sum is zero only when all three are.
        if (sum <= 0f)
            return (0f, 0f);
        var w1 = MathF.Sqrt(o1 * o1 * o1 / sum);
        var w2 = MathF.Sqrt(o2 * o2 * o2 / sum);
        var w3 = MathF.Sqrt(o3 * o3 * o3 / sum);
        return (Math.Clamp((w1 + w3 / 6f) / MathF.Sqrt(3f), 0f, 1f),
                Math.Clamp((w2 + w3 / 6f) / MathF.Sqrt(3f), 0f, 1f));
    }

    /// <summary>
    /// Maps a cosine to π − acos(c), which grows with c: 1 gives π, 0 gives π/2 and −1 gives 0.
    /// Values within 0.0001 of ±1 are snapped.
    /// </summary>
    private static float SpeakerAngle(float c) =>
        c > 0.9999f ? MathF.PI : (c < -0.9999f ? 0f : MathF.PI - MathF.Acos(c));

    public static Vector3 ChaseListener(Vector3 camera, Vector3 focus) =>
        camera + ListenerLean * (focus - camera);

    public static Vector3 MicListener(Vector3 camera, Vector3 forward, float micRange) =>
        camera + forward * micRange;

    public static float? FixedVarianceFactor(int rate, float fixedVariance)
    {
        // Null means no fixed factor applies. The scaled rate is truncated: rate 3 with variance
        // 0.5 gives 1/3 rather than 0.5, while rate 22050 with 1.5 gives exactly 1.5.
        if (rate <= 0 || fixedVariance is < 0.5f or > 2f)
            return null;
        return (int)(rate * fixedVariance) / (float)rate;
    }

    public static float SoundObjectClipRate(int rate, bool firstClip, float pitchVariation,
        float fixedVariance, Func<int> rand) =>
        ClipRate(rate, firstClip, pitchVariation, fixedVariance, new FuncRand(rand));

    public static float SoundObjectClipRate(int rate, bool firstClip, float pitchVariation,
        float fixedVariance, Random random) =>
        ClipRate(rate, firstClip, pitchVariation, fixedVariance, new RandomRand(random));

    /// <summary>
    /// The first clip always plays at rate 1. Later clips use a valid fixed variance, and otherwise
    /// a random pitch.
    /// </summary>
    private static float ClipRate<T>(int rate, bool firstClip, float pitchVariation,
        float fixedVariance, T rand) where T : struct, ICrtRand =>
        firstClip
            ? 1f
            : FixedVarianceFactor(rate, fixedVariance) ?? PitchFactorOf(rate, pitchVariation, rand);

    /// <summary>
    /// Only the fixed branch can return null; the pitch branch always yields a factor.
    /// </summary>
    public static float? SoundObjectSetterRate(int rate, bool isFixed, float value,
        Func<int> rand) =>
        isFixed ? FixedVarianceFactor(rate, value) : PitchFactor(rate, value, rand);

    public static float? SoundObjectSetterRate(int rate, bool isFixed, float value,
        Random random) =>
        isFixed ? FixedVarianceFactor(rate, value) : PitchFactor(rate, value, random);

    public static float PitchFactor(int rate, float variance, Func<int> rand) =>
        PitchFactorOf(rate, variance, new FuncRand(rand));

    public static float PitchFactor(int rate, float variance, Random random) =>
        PitchFactorOf(rate, variance, new RandomRand(random));

    /// <summary>
    /// Variance is clamped to 0..1, and a non-positive rate or zero variance returns 1 without
    /// drawing. One draw picks the direction: odd raises by up to rate × variance − 1, even lowers
    /// by up to half that. Rate 22050 with variance 0.2 gives 1..≈1.2 or ≈0.9..1. A second draw is
    /// taken only when the span is positive.
    /// </summary>
    private static float PitchFactorOf<T>(int rate, float variance, T rand)
        where T : struct, ICrtRand
    {
        variance = Math.Clamp(variance, 0f, 1f);
        if (rate <= 0 || variance <= 0f)
            return 1f;
        var rad = rate;
        if ((rand.Next() & 1) != 0)
        {
            var span = (int)(rate * variance);
            if (span > 0)
                rad += rand.Next() % span;
        }
        else
        {
            var span = (int)(rate * variance * 0.5f);
            if (span > 0)
                rad -= rand.Next() % span;
        }
        return rad / (float)rate;
    }
}
