/*
 * Covers the audio rules with fakes standing in for the engine. Speaker setup resolution is
 * checked against device, mono and plug-in flags. Obstruction is checked against a scripted
 * segment test that reports blockers. The cache, the ambient ramp, area music with a recording
 * output, and environment reverb each get their own class, and every test builds fresh objects.
 */
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Xunit;

namespace Pelbenia.Core.Tests.Audio;

public class SpeakerSetupRulesTests {
    [Fact]
    public void SurroundOnAStereoDeviceFallsBackToAutoAndSaysSo() {
        // The choice is kept as Chosen while Auto runs, and a Note explains the fallback.
        var output = SpeakerSetupRules.Resolve(SpeakerSetup.Surround, mono: false, deviceSurround: false, plugin: true);

        Assert.Equal(SpeakerSetup.Surround, output.Chosen);
        Assert.Equal(SpeakerSetup.Auto, output.InUse);
        Assert.True(output.StereoMix);
        Assert.NotNull(output.Note);
    }

    [Fact]
    public void AFrontPairMixNeedsThePlugIn() {
        var withPlugin = SpeakerSetupRules.Resolve(SpeakerSetup.Headphones, false, deviceSurround: true, plugin: true);
        var without = SpeakerSetupRules.Resolve(SpeakerSetup.Headphones, false, deviceSurround: true, plugin: false);
        // Mono keeps the mix on the front pair even when Surround was chosen.
        var mono = SpeakerSetupRules.Resolve(SpeakerSetup.Surround, true, deviceSurround: true, plugin: true);

        Assert.True(withPlugin is { FrontPairOnly: true, SurroundMix: false, InUse: SpeakerSetup.Headphones });
        // Without the plug-in the front-pair mix can't be made, so the surround mix on Auto is
        // used and a note is set.
        Assert.True(without is { FrontPairOnly: false, SurroundMix: true, InUse: SpeakerSetup.Auto });
        Assert.NotNull(without.Note);
        Assert.True(mono is { FrontPairOnly: true, Mono: true, Note: null });
    }

    [Theory]
    [InlineData(" STEREO ", SpeakerSetup.Stereo)]
    [InlineData("2", null)]
    [InlineData("quad", null)]
    [InlineData(null, null)]
    public void ParseTakesNamesOnly(string? text, SpeakerSetup? expected) =>
        Assert.Equal(expected, SpeakerSetupRules.Parse(text));
}

public class SoundObstructionTests {
    /// <summary>
    /// The source and listener are 10 apart along x at the same height.
    /// </summary>
    static readonly Vector3 Source = new(0, 0, 1), Listener = new(10, 0, 1);

    [Fact]
    public void SumsTheBlockersPassedAndSkipsTheOneJustHit() {
        var ignored = new List<uint>();
        // The fake reports a door at x 2 for a segment starting below 2, a wall at x 5 for one
        // starting below 5, and nothing beyond. It records which id each call ignores.
        SoundSegmentTest test = (from, _, ignore) => {
            ignored.Add(ignore);
            return from.X switch {
                < 2 => new SoundBlock(SoundBlockerKind.Door, 7, new Vector3(2, 0, 1)),
                < 5 => new SoundBlock(SoundBlockerKind.Wall, 0, new Vector3(5, 0, 1)),
                _ => null,
            };
        };

        // Each blocker passed adds its own weight: one door plus one wall.
        Assert.Equal(SoundObstruction.DoorWeight + SoundObstruction.WallWeight, SoundObstruction.Compute(Source, Listener, test), 4);
        // The second trace, starting at the door, ignores the door's id 7. The wall has id 0, so
        // the third trace ignores 0.
        Assert.Equal(new uint[] { 0, 7, 0 }, ignored);
    }

    [Fact]
    public void IsCappedAndZeroForAListenerAtTheOrigin() {
        int calls = 0;
        // Every trace meets a door one unit on, so the sum only stops at the cap.
        SoundSegmentTest doors = (from, _, _) => { calls++; return new SoundBlock(SoundBlockerKind.Door, 1, from + Vector3.UnitX); };

        Assert.Equal(SoundObstruction.Limit, SoundObstruction.Compute(Source, Listener, doors));
        Assert.Equal(2, calls); // 0.55 + 0.55 passes the cap at the second door
        // A listener at the origin gives 0 without tracing, as the unchanged call count shows.
        Assert.Equal(0f, SoundObstruction.Compute(Source, Vector3.Zero, doors));
        Assert.Equal(2, calls);
    }

    [Fact]
    public void TheCacheSharesAFreshNearbyValueOnly() {
        int traces = 0;
        // Each trace returns a new value, 0.1, 0.2 and so on, so a shared value is told apart from
        // a retrace.
        var cache = new SoundObstructionCache { Trace = (_, _) => ++traces * 0.1f };

        var first = cache.Start(0f, Source, Listener);
        // This request is 0.2 away and 0.1 s later, and reuses the first trace. The request at 0.5
        // s traces again.
        var near = cache.Start(0.1f, Source + new Vector3(0.2f, 0, 0), Listener);
        var late = cache.Start(0.5f, Source, Listener);

        Assert.Equal(first.Value, near.Value);
        Assert.NotEqual(first.Value, late.Value);
        Assert.Equal(2, traces);
    }
}

public class AmbientScaleRampTests {
    [Fact]
    public void AFullChangeTakesAboutASecondOfFixedSteps() {
        // The loop below asserts a full change of 0.6, from a start of 1 down to the target 0.4.
        var ramp = new AmbientScaleRamp { Target = 0.4f };
        int steps = 0;
        // The 100-step cap keeps the loop from running forever if the ramp never arrives.
        while (ramp.Current > 0.4f && steps < 100) { ramp.Update(AmbientScaleRamp.TickSeconds); steps++; }

        // The first step still uses the old start, then 0.6/30 steps follow.
        Assert.Equal(31, steps);
        Assert.Equal(0.4f, ramp.Current);
        // Reaching the target does not end the ramp; Moving clears on the next update.
        Assert.True(ramp.Moving);
        ramp.Update(AmbientScaleRamp.TickSeconds);
        Assert.False(ramp.Moving);
    }

    [Fact]
    public void ALongFrameRunsAtMostThreeSteps() {
        var ramp = new AmbientScaleRamp { Target = 0f };
        ramp.Update(0.001f); // sets the start; no step yet
        ramp.Update(5f);

        // 1 - 1/30 on the old start, then two steps of (29/30)/30 from the new one.
        Assert.Equal(0.90222f, ramp.Current, 4);
        Assert.True(ramp.Moving);
    }
}

public class AreaMusicTests {
    /// <summary>
    /// Starting music marks the music channel busy and fading it marks it idle. The ambient channel
    /// always reads idle, and every started track or bed is recorded in one list.
    /// </summary>
    private sealed class Output : IAreaMusicOutput {
        public List<string> Started { get; } = [];
        public bool MusicIdle { get; set; } = true;
        public bool PlayMusic(string resRef) { Started.Add(resRef); MusicIdle = false; return true; }
        public void FadeOutMusic(float seconds) => MusicIdle = true;
        public void PlayStinger(string resRef) { }
        public bool AmbientIdle => true;
        public bool PlayAmbient(string resRef, int volume) { Started.Add(resRef); return true; }
        public void SetAmbientVolume(int volume) { }
        public void FadeOutAmbient(float seconds) { }
    }

    /// <summary>
    /// Rows above 0 name "mus{row}" music or "bed{row}" ambient beds, and row 0 names none. The
    /// seeded Random makes any random pick repeat from run to run.
    /// </summary>
    private static AreaMusic Music(int ambientDay, int ambientNight) =>
        new(new MusicTables(row => row > 0 ? $"mus{row}" : null, row => row > 0 ? $"bed{row}" : null, _ => []),
            new GitAreaAudio(1, 2, 3, 5000, ambientDay, ambientNight, 50, 50), new Random(1));

    [Fact]
    public void ANightOnlyBedStartsAtNightfall() {
        var music = Music(ambientDay: 0, ambientNight: 4);
        var output = new Output();
        music.Start(output);

        music.SetNight(true);
        // Turning night on and then updating is what starts the night bed, row 4.
        music.Update(0.1f);

        Assert.Contains("bed4", output.Started);
    }

    [Fact]
    public void ANewDayTrackWaitsForTheBattleToEnd() {
        var music = Music(ambientDay: 0, ambientNight: 0);
        var output = new Output();
        music.BattlePlay();
        music.Start(output);
        // The battle track has ended and waits its gap before it plays again.
        output.MusicIdle = true;

        music.BackgroundChangeDay(5);

        // Only the battle track was started; the new day track, row 5, is held back while the
        // battle's track waits its gap.
        Assert.Equal(["mus3"], output.Started);
    }
}

public class EnvironmentReverbTests {
    [Theory]
    [InlineData(0x105, 5)]
    [InlineData(0x1FF, 0)]
    [InlineData(23, 0)]
    [InlineData(22, 22)]
    public void TheRoomIsTheLowByteWithinOneToTwentyTwo(int envAudio, int room) =>
        Assert.Equal(room, EnvironmentReverb.RoomTypeOf(envAudio));

    [Fact]
    public void SampleSendsFollowTheRoomOnlyAfterTheFrameEnds() {
        var reverb = new EnvironmentReverb(GameKind.K1, nonstreaming: true, streaming: false);

        // The room changes at once, but the sample send stays 0 until EndFrame.
        Assert.True(reverb.SetEnvAudio(5));
        Assert.Equal(0f, reverb.SampleSendFactor);
        reverb.EndFrame();
        Assert.Equal(EnvironmentReverb.EffectsLevel, reverb.SampleSendFactor);
        // Streaming reverb is off, so a stream's send is 0.
        Assert.Equal(0f, reverb.StreamSend(1f));
        // 0x205 has low byte 5, the room already set, so no change is reported.
        Assert.False(reverb.SetEnvAudio(0x205));
    }

    [Fact]
    public void ADisabledReverbKeepsItsRoom() {
        var reverb = new EnvironmentReverb(GameKind.K1, false, false);

        // A reverb with both kinds off reports no change and keeps room 0 and a dry mix.
        Assert.False(reverb.SetEnvAudio(5));
        Assert.Equal(0, reverb.RoomType);
        Assert.Equal(0f, reverb.RoomWet);
    }
}
