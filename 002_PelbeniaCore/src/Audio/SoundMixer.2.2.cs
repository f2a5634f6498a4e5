using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Audio;

/// <summary>
/// Sound groups, volume hierarchy, and voice allocation.
/// </summary>
public sealed class SoundMixer
{
    public SoundMixer(
        int voices3D = 16,
        int voices2D = 24,
        IEnumerable<KeyValuePair<SoundGroup, SoundGroupInfo>>? groups = null,
        MixRules? rules = null)
    {
        // Without rules, the mixer uses MixRules.K1.
        Rules = rules ?? MixRules.K1;
        if (groups is not null)
        {
            foreach ((SoundGroup id, SoundGroupInfo info) in groups)
            {
                // A later entry for the same group overwrites an earlier one.
                _groups[id] = info;
            }
        }

        // Both voice counts are clamped to at most 64; the 2D count is at least 24 and the 3D
        // count at least 16, so a setting of 0 still gets the minimum.
        int v2 = Math.Clamp(voices2D, 24, 64);
        int v3 = Math.Clamp(voices3D, 16, 64);
        // The 2D voices are split into two halves, with any odd voice going to the second half; 25
        // gives 12 and 13.
        Voices = new SoundVoices(this, v3, v2 / 2, v2 - v2 / 2);
    }

    public SoundVoices Voices { get; }

    /// <summary>The per-game mixing rules.</summary>
    public MixRules Rules { get; }

    public SoundModes Modes { get; } = new();

    public SoundObstructionCache Obstruction { get; } = new();

    public float AmbientScale { get; set; } = 1f;

    public AmbientScaleRamp AmbientRamp { get; } = new();

    public EnvironmentReverb Reverb { get; set; } = new(GameKind.TSL, false, false);

    /// <summary>Builds the mixer from the game's sound options and priority groups.</summary>
    public static SoundMixer Load(GameData data)
    {
        SoundSettings sound = data.Options.Sound;
        Formats.TwoDA.TwoDATable table = data.Get2DA("prioritygroups");
        MixRules rules = MixRules.For(data.Install.Game);

        var groups = new Dictionary<SoundGroup, SoundGroupInfo>();
        for (int row = 0; row < table.RowCount; row++)
        {
            // The row index is the group id, so row 3 configures (SoundGroup)3. Each row passes
            // through the rules' adjustment before it is stored.
            groups[(SoundGroup)row] = rules.Adjusted((SoundGroup)row, SoundGroupInfo.Read(table, row, data.Install.Game));
        }

        var mixer = new SoundMixer(sound.Number3DVoices, sound.Number2DVoices, groups, rules);
        // The options hold percentages; 85 becomes 0.85, and SetCategoryVolume clamps the result
        // into [0, 1].
        mixer.SetCategoryVolume(SoundCategory.Music, sound.MusicVolume * 0.01f);
        mixer.SetCategoryVolume(SoundCategory.Voice, sound.VoiceoverVolume * 0.01f);
        mixer.SetCategoryVolume(SoundCategory.Effects, sound.SoundEffectsVolume * 0.01f);

        // The bias: soundprovider.2da's 2d3dbias, else 1.
        float? providerBias = null;
        if (rules.BiasFromSoundProvider)
        {
            try
            {
                Formats.TwoDA.TwoDATable providers = data.Get2DA("soundprovider");
                // When no provider row matches the name, FirstOrDefault falls back to row 4.
                int row = Enumerable.Range(0, providers.RowCount)
                    .FirstOrDefault(r => providers.GetString(r, "provider") == "Miles Fast 2D Positional Audio", 4);
                // Any failure while reading the provider table is swallowed, and the bias then
                // falls through to the option or to 1.
                providerBias = providers.GetFloat(row, "2d3dbias");
            }
            catch (Exception)
            {
            }
        }
        // An explicit option wins, then the provider's value, then 1.
        mixer.Bias = sound.Bias2D3D ?? providerBias ?? 1f;
        mixer.Reverb = new EnvironmentReverb(data.Install.Game, sound.EnvironmentEffectsNonstreaming, sound.EnvironmentEffectsStreaming);
        return mixer;
    }

    /// <summary>
    /// The ambient scale for area-wide ambience and non-positional global one-shots;
    /// everything else plays unscaled.
    /// </summary>
    public float ScaleFor(SoundGroup group, bool positional = false) => (group, positional) switch
    {
        (SoundGroup.AreaWideAmbient, _) => AmbientScale,
        (SoundGroup.SingleShotGlobal, false) => AmbientScale,
        _ => 1f
    };

    private readonly Dictionary<SoundGroup, SoundGroupInfo> _groups = new();

    /// <summary>
    /// A group without a table row uses the shared defaults instead of throwing.
    /// </summary>
    public SoundGroupInfo Group(SoundGroup group) => _groups.GetValueOrDefault(group) ?? SoundGroupInfo.Defaults;

    private readonly Dictionary<SoundCategory, float> _volumes = new()
    {
        [SoundCategory.Music] = 0.85f,
        [SoundCategory.Voice] = 0.85f,
        [SoundCategory.Effects] = 0.85f
    };

    /// <summary>
    /// All three categories are seeded, so this lookup does not miss for them.
    /// </summary>
    public float CategoryVolume(SoundCategory category) => _volumes[category];

    public void SetCategoryVolume(SoundCategory category, float volume)
    {
        _volumes[category] = Math.Clamp(volume, 0f, 1f);
        // Running streams compare this counter to notice that they must recompute their gain.
        VolumeVersion++;
    }

    /// <summary>A script's music volume: sets the music group's volume and the
    /// music category.</summary>
    public void SetScriptMusicVolume(float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        // The 0..1 volume is mapped onto the 0..127 group scale and truncated; 0.5 gives 63.
        _groups[SoundGroup.Music] = Group(SoundGroup.Music) with { Volume = (int)(volume * 127) };
        SetCategoryVolume(SoundCategory.Music, volume);
    }

    /// <summary>The conversation duck level.</summary>
    public const float DuckLevel = 0.5f;

    /// <summary>The sound object duck level.</summary>
    public const float SoundObjectDuckLevel = 0.7f;

    private const float Sqrt1_2 = 0.70710677f;

    public float ConversationDuck => DuckAt(DuckLevel);
    public float SoundObjectDuck => DuckAt(SoundObjectDuckLevel);

    /// <summary>
    /// The duck is level ^ amount, so it ramps from 1 at amount 0 down to level at amount 1. For
    /// example, 0.5 ^ 0.5 is about 0.707.
    /// </summary>
    private float DuckAt(float level) =>
        Rules.ConversationDuck && DuckRamp.Amount > 0f ? MathF.Pow(level, DuckRamp.Amount) : 1f;

    /// <summary>The conversation ducking ramp.</summary>
    public DuckRamp DuckRamp { get; } = new();
    public void UpdateConversationDuck(bool dialogueShown, float dt) => DuckRamp.Update(dialogueShown, dt);
    public void ResetConversationDuck() => DuckRamp.Reset();

    /// <summary>The groups the conversation duck applies to.</summary>
    public static bool Ducks(SoundGroup group) =>
        group is SoundGroup.PlayerChat or SoundGroup.NonPlayerChat
            or SoundGroup.SmallCreatureVocals or SoundGroup.LargeCreatureVocals;

    /// <summary>Bumped on every category change so running streams recompute their gain.</summary>
    public int VolumeVersion { get; private set; }

    public static SoundCategory CategoryOf(SoundGroup group) => group switch
    {
        SoundGroup.PlayerChat or SoundGroup.NonPlayerChat or SoundGroup.LargeCreatureVocals
            or SoundGroup.SmallCreatureVocals or SoundGroup.BarkBubbles => SoundCategory.Voice,
        SoundGroup.MusicStingers or SoundGroup.Music => SoundCategory.Music,
        _ => SoundCategory.Effects
    };

    /// <summary>
    /// The stream path: the group volume, the category volume and the duck, times the
    /// requested volume scaled by <paramref name="scale"/>.
    /// </summary>
    /// <param name="groupVolume">Overrides the group's volume; otherwise the table's.</param>
    public float StreamGain(SoundGroup group, int volume = 127, float scale = 1f, int? groupVolume = null)
    {
        // The volume is clamped before scaling and then truncated, so 100 at scale 0.5 gives 50.
        int vol = (int)(Math.Clamp(volume, 0, 127) * scale);
        float duck = Ducks(group) ? ConversationDuck : 1f;
        // For example, group 127, category 0.85, no duck and volume 127 give 0.85.
        return (groupVolume ?? Group(group).Volume) / 127f * _volumes[CategoryOf(group)] * duck * vol / 127f;
    }

    /// <summary>
    /// The sample path: a bias above 1 attenuates the non-positional voices by 2 - bias,
    /// below 1 the positional ones by bias.
    /// </summary>
    public float SampleGain(SoundGroup group, int volume = 127, bool positional = true, float scale = 1f)
    {
        // The group volume times the request is truncated to an integer on the 0..127 scale before
        // the category applies. For example, 127 * 64 / 127 = 64, and 64 * 0.85 / 127 is about
        // 0.43.
        float gain = (int)(Group(group).Volume * Math.Clamp(volume, 0, 127) * scale / 127f) * _volumes[CategoryOf(group)] / 127f;
        if (!positional && Bias > 1f)
        {
            // With bias 1.5 the non-positional voices play at 0.5, and positional voices are
            // untouched.
            gain *= 2f - Bias;
        }
        else if (positional && Bias < 1f)
        {
            // With bias 0.6 the positional voices play at 0.6.
            gain *= Bias;
        }

        return gain;
    }

    /// <summary>
    /// A sound object's sample gain, carrying the sound object duck.
    /// </summary>
    public float SoundObjectSampleGain(SoundGroup group, int volume = 127, bool positional = true, float scale = 1f) =>
        SampleGain(group, volume, positional, scale) * SoundObjectDuck;

    /// <summary>The balance between positional and non-positional voices; see SampleGain.</summary>
    public float Bias { get; set; } = 1.5f;

    public static float SampleDistanceGain(float distance, float min, float max)
    {
        if (distance > max)
        {
            return 0;
        }

        // The small floor on min keeps min / distance defined when min is 0.
        min = Math.Max(min, 0.0001f);
        // Inverse-distance falloff beyond min: min 2 at distance 8 gives 0.25. Anything past max
        // is silent.
        return distance <= min + 0.0001f ? 1 : min / distance;
    }

    /// <summary>The streams' linear falloff between the minimum and maximum distances.</summary>
    public static float StreamDistanceGain(float distance, float min, float max) =>
        distance <= min ? 1f : distance >= max ? 0f : (max - distance) / (max - min);

    /// <summary>
    /// Per-channel stream gain: the stream level split by the pan weight, each side
    /// raised to the 0.3 power.
    /// </summary>
    /// <param name="direction">Source from listener, normalised.</param>
    /// <param name="forward">Listener facing, normalised.</param>
    /// <param name="occlusion">0 to 1.</param>
    public static (float Left, float Right) StreamChannelGains(
        float level, float distance, float min, float max, Vector3 direction, Vector3 forward, float occlusion)
    {
        (float weight, float sideDot) = StreamPan(direction, forward);
        float gain = StreamLevel(level, distance, min, max, sideDot, occlusion);
        // The 0.3 power flattens the split. The centre weight 0.5 gives about 0.81 on each side,
        // not 0.5.
        return (gain * MathF.Pow(1f - weight, 0.3f), gain * MathF.Pow(weight, 0.3f));
    }

    /// <summary>The stream's pan: the right-channel weight in [0.05, 0.95]
    /// plus the horizontal dot of direction and facing.</summary>
    public static (float Weight, float SideDot) StreamPan(Vector3 direction, Vector3 forward)
    {
        // Only X and Y are used, so height does not affect the pan.
        float sideDot = direction.X * forward.X + direction.Y * forward.Y;
        bool left = StreamIsLeft(direction, forward);
        // A source straight to the side (|sideDot| 0) sits at weight 0.5. A dot of ±1 pushes the
        // weight to 0 or 1 before the clamp.
        float weight = left ? 0.5f * MathF.Abs(sideDot) : 1f - 0.5f * MathF.Abs(sideDot);
        return (Math.Clamp(weight, 0.05f, 0.95f), sideDot);
    }

    /// <summary>Whether the source sits on the listener's left.</summary>
    public static bool StreamIsLeft(Vector3 d, Vector3 f)
    {
        if (f.Y > 0f)
        {
            // The side test depends on which half-plane the facing points into, and on the signs
            // of both vectors.
            return d.Y > 0f ? d.X <= f.X : f.X <= -d.X;
        }

        return d.Y < 0f ? f.X <= d.X : f.X >= -d.X;
    }

    /// <summary>The mono stream level over the distance ramp, the rear attenuation and the
    /// occlusion.</summary>
    public static float StreamLevel(float level, float distance, float min, float max, float frontDot, float occlusion)
    {
        float value = level * StreamDistanceGain(distance, min, max);
        if (frontDot < 0)
        {
            // Behind the listener this cuts the level by at most 12.5%, reaching 0.875 when
            // frontDot is -1.
            value *= 1f + 0.125f * frontDot;
        }

        // Occlusion 1 silences the stream. The result stays in [0, 1] even if level is above 1.
        return Math.Clamp((1f - occlusion) * value, 0f, 1f);
    }

    /// <summary>
    /// Per-channel stereo sample gain: the distance gain less the obstruction, panned by
    /// the angle of the side dot and attenuated behind the listener.
    /// </summary>
    public static (float Left, float Right) SampleChannelGains(
        float level, float distance, float min, float max, float sideDot, float frontDot, float obstruction)
    {
        float amount = level * SampleDistanceGain(distance, min, max) * (1 - Math.Clamp(obstruction, 0, 1));
        float left = 0.5f;
        // At essentially zero distance the sound splits evenly and takes no rear attenuation.
        if (distance > 0.0001f)
        {
            // This maps sideDot from 1..-1 onto a left share of 0..1; sideDot 0 gives 0.5.
            left = MathF.Acos(Math.Clamp(sideDot, -1, 1)) / MathF.PI;
            if (frontDot < 0)
            {
                // ListenerLean (0.75) doubles as the behind-the-listener attenuation factor here.
                amount *= ListenerLean;
            }
        }

        return (left * amount, (1 - left) * amount);
    }

    /// <summary>The sample speaker law.</summary>
    public enum SampleSpatialLaw
    {
        Miles9Speakers = 0,
        StereoPanning = 1,
        BitPerfect = 2,
        ValveDynamicMixer = 3
    }

    public static (float Left, float Right) SampleChannelGains(
        SampleSpatialLaw law, float level, float distance, float min, float max, float sideDot, float frontDot, float obstruction) =>
        law == SampleSpatialLaw.Miles9Speakers
            ? Miles9SampleChannelGains(level, distance, min, max, sideDot, frontDot, obstruction)
            : SampleChannelGains(level, distance, min, max, sideDot, frontDot, obstruction);

    /// <summary>The centre level: 0.5 ^ 0.3.</summary>
    public static readonly float Miles9CentreLevel = MathF.Pow(0.5f, 0.3f);

    /// <summary>The speaker-law sample gains: the centre level, distance gain and
    /// obstruction, split evenly at zero distance and by <see cref="Miles9Spatial"/>
    /// otherwise.</summary>
    public static (float Left, float Right) Miles9SampleChannelGains(
        float level, float distance, float min, float max, float sideDot, float frontDot, float obstruction)
    {
        float amount = level * Miles9CentreLevel * SampleDistanceGain(distance, min, max) * (1 - Math.Clamp(obstruction, 0, 1));
        // At zero distance each side gets amount * √½, so the power sums to amount².
        return distance <= 0.0001f ? (amount * Sqrt1_2, amount * Sqrt1_2) : Miles9Spatial(sideDot, frontDot) is var (left, right) ? (amount * left, amount * right) : default;
    }

    public static (float Left, float Right) Miles9Spatial(float sideDot, float frontDot)
    {
        float ll = SpeakerAngle(Sqrt1_2 * (frontDot - sideDot));
        float rr = SpeakerAngle(Sqrt1_2 * (frontDot + sideDot));
        float ff = SpeakerAngle(-frontDot);
        float angleSum = ll + rr + ff;
        // This guards the divisions below against a zero sum.
        if (angleSum <= 0)
        {
            return (0, 0);
        }

        float left = MathF.Sqrt(ll * ll * ll / angleSum), right = MathF.Sqrt(rr * rr * rr / angleSum), centre = MathF.Sqrt(ff * ff * ff / angleSum);
        // The centre contribution is shared into both sides at one sixth. Each side is normalised
        // by √3 and capped at 1.
        float leftGain = Math.Clamp((left + centre / 6) / MathF.Sqrt(3), 0, 1);
        float rightGain = Math.Clamp((right + centre / 6) / MathF.Sqrt(3), 0, 1);
        return (leftGain, rightGain);
    }

    /// <summary>The speaker angle, pinned to pi and 0 at the extremes.</summary>
    private static float SpeakerAngle(float c) => c > 0.9999f ? MathF.PI : c < -0.9999f ? 0f : MathF.PI - MathF.Acos(c);

    public const float ListenerLean = 0.75f;
    /// <summary>
    /// The listener sits 75% of the way from the camera to the focus.
    /// </summary>
    public static Vector3 ChaseListener(Vector3 camera, Vector3 focus) => camera + ListenerLean * (focus - camera);

    public static Vector3 MicListener(Vector3 camera, Vector3 forward, float micRange) =>
        camera + forward * micRange;

    /// <summary>A sample's rate factor for a fixed variance in [0.5, 2]. Returns
    /// null when the variance is outside that window or the rate is not positive.</summary>
    public static float? FixedVarianceFactor(int rate, float fixedVariance)
    {
        if (rate <= 0 || fixedVariance is < 0.5f or > 2f)
        {
            return null;
        }

        // The rate is truncated after scaling, so 22050 * 1.1 becomes 24255 / 22050.
        return (int)(rate * fixedVariance) / (float)rate;
    }

    /// <summary>The sound object clip rate: the first clip plays at its own rate;
    /// later clips take the fixed variance when it applies, else roll the pitch
    /// variation.</summary>
    public static float SoundObjectClipRate(int rate, bool firstClip, float pitchVariation, float fixedVariance, Func<int> rand) =>
        firstClip
            ? 1f
            : FixedVarianceFactor(rate, fixedVariance) ?? PitchFactor(rate, pitchVariation, rand);

    /// <summary>Sound object setter rate: a fixed value takes the fixed-variance
    /// factor, otherwise the value is rolled as a pitch variation.</summary>
    public static float? SoundObjectSetterRate(int rate, bool isFixed, float value, Func<int> rand) =>
        isFixed ? FixedVarianceFactor(rate, value) : PitchFactor(rate, value, rand);

    /// <summary>Builds one pitch-variation factor; rand is whatever RNG that path rolls.</summary>
    public static float PitchFactor(int rate, float variance, Func<int> rand)
    {
        // The variance is clamped into [0, 1], so 0 or a negative value gives factor 1.
        variance = Math.Clamp(variance, 0f, 1f);
        if (rate <= 0 || variance <= 0f)
        {
            return 1f;
        }

        int result = rate;
        // A coin flip decides between raising the pitch by up to rate * variance and lowering it
        // by up to half that amount. With rate 22050 and variance 0.2, the result lies in [19845,
        // 26459].
        if ((rand() & 1) != 0)
        {
            int maximum = (int)(rate * variance);
            // This guard keeps % off a zero divisor when rate * variance truncates to 0.
            if (maximum > 0)
            {
                result += rand() % maximum;
            }
        }
        else
        {
            int minimum = (int)(rate * variance * 0.5f);
            if (minimum > 0)
            {
                result -= rand() % minimum;
            }
        }
        return result / (float)rate;
    }

    /// <summary>A 15-bit random source.</summary>
    public static Func<int> Rand(Random random) => () => random.Next(32768);
}
