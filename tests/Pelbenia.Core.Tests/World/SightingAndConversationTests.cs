/*
 * Tests SightingScan, which walks an ISightingList on each update and returns the index of the
 * sighting that starts a pause, or -1. It keeps separate held keys for creatures and mines. Also
 * tests ConversationLayout, which places the static conversation window's bars, message, top line
 * and replies, and slides the bars in. The in-memory list below supplies each entry's kind and
 * whether it is in sight.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class SightingScanTests {
    sealed class Sightings : ISightingList {
        public readonly List<(SightingKind Kind, bool InSight)> Entries = [];
        public int Count => Entries.Count;
        public SightingKind KindAt(int index) => Entries[index].Kind;
        public bool InSightAt(int index) => Entries[index].InSight;
    }

    [Fact]
    public void TheFirstCreatureInViewPausesOnceWhileItsKeyIsHeld() {
        // The first entry is out of sight, so index 1 is reported. The second update returns -1
        // because the creature key is still held.
        var list = new Sightings { Entries = { (SightingKind.Creature, false), (SightingKind.Creature, true) } };
        var scan = new SightingScan();

        Assert.Equal(1, scan.Update(list, paused: false, conversationsBegun: 0, dt: 0.1f));
        Assert.True(scan.EnemySighted);
        Assert.Equal(-1, scan.Update(list, false, 0, 0.1f));
    }

    [Fact]
    public void TheKeyRearmsOnlyAfterTenSecondsOutOfView() {
        var list = new Sightings { Entries = { (SightingKind.Creature, true) } };
        var scan = new SightingScan();
        scan.Update(list, false, 0, 0.1f);
        list.Entries[0] = (SightingKind.Creature, false);

        // Two 6-second updates out of view still leave EnemySighted set; it clears only on the
        // update after them. A creature back in view then pauses again at index 0.
        scan.Update(list, false, 0, 6f);
        scan.Update(list, false, 0, 6f);
        Assert.True(scan.EnemySighted);
        scan.Update(list, false, 0, 0.1f);
        Assert.False(scan.EnemySighted);
        list.Entries[0] = (SightingKind.Creature, true);
        Assert.Equal(0, scan.Update(list, false, 0, 0.1f));
    }

    [Fact]
    public void ABegunConversationClearsTheCreatureKeyButNotTheMineKey() {
        var list = new Sightings { Entries = { (SightingKind.Mine, true), (SightingKind.Creature, true) } };
        var scan = new SightingScan();
        // With a mine and a creature both in view, one pause is reported per update: the mine
        // first, then the creature, then -1 once both keys are held.
        Assert.Equal(0, scan.Update(list, false, 0, 0.1f));
        Assert.Equal(1, scan.Update(list, false, 0, 0.1f));
        Assert.Equal(-1, scan.Update(list, false, 0, 0.1f));

        // A begun conversation clears only the creature key, so the creature at index 1 is
        // reported again while the mine key stays held.
        Assert.Equal(1, scan.Update(list, false, 1, 0.1f));
        Assert.True(scan.MineSighted);
    }

    [Fact]
    public void APausedGameStartsNoPauseButStillHoldsTheKey() {
        var list = new Sightings { Entries = { (SightingKind.Creature, true) } };
        var scan = new SightingScan();

        // While paused no index is returned, but EnemySighted is still set, so unpausing does not
        // report the same creature.
        Assert.Equal(-1, scan.Update(list, paused: true, 0, 0.1f));
        Assert.True(scan.EnemySighted);
        Assert.Equal(-1, scan.Update(list, paused: false, 0, 0.1f));
    }
}

public class ConversationLayoutTests {
    [Fact]
    public void TheStaticWindowHoldsTheLineOrTheTopLineAndTheReplies() {
        // The bar height comes from the screen size, a scale of 1.8 and a base of 40. The frame
        // puts the bottom bar at 1080 minus that height.
        float bar = ConversationLayout.StaticBarHeight(1920, 1080, 1.8f, 40f);
        var speaking = ConversationLayout.StaticFrame(1920, 1080, 1.8f, bar, choosing: false, 100f, narrow: true);
        var choosing = ConversationLayout.StaticFrame(1920, 1080, 1.8f, bar, choosing: true, 100f, narrow: true);

        Assert.True(speaking is { Message: not null, TopLine: null, Replies: null });
        Assert.True(choosing is { Message: null, TopLine: not null, Replies: not null });
        // Replies take the requested height of 100 exactly.
        Assert.Equal(100f, choosing.Replies!.Value.Height);
        // A narrow column keeps a 4:3 frame centred: (1920 - 1440) / 2 plus the margin.
        Assert.Equal(240f + 48f * 1.8f, speaking.Message!.Value.X, 3);
        Assert.Equal(1080f - bar, speaking.BottomBar.Y);
    }

    [Fact]
    public void TheBarsSlideInStepsAndStopOnTheirHeight() {
        // Slide takes a target height and elapsed seconds. A zero target is finished at once. A
        // 300 target stands at 120 and unfinished after 0.2 seconds, and after 1.0 seconds it
        // stops on 300 and reports finished.
        Assert.Equal((0f, true), ConversationLayout.Slide(0f, 1.0));
        Assert.Equal((120f, false), ConversationLayout.Slide(300f, 0.2));
        Assert.Equal((300f, true), ConversationLayout.Slide(300f, 1.0));
    }
}
