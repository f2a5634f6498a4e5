/*
 * Tests the HUD pad's selection across target, default and self columns, and the action bar's
 * memory of which entry is shown. Source is a hand-filled IHudPadSource with three target boxes of
 * role and key pairs, six self boxes of keys and a default action list. Rebuild reads these to lay
 * out the columns. The pad and the bar keep their picks by key, so after a rebuild or a shifted
 * list they still find the same entry.
 */
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class HudPadSelectionTests {
    /// <summary>
    /// Every property can be set, so a test can change the target or the boxes between rebuilds.
    /// </summary>
    private sealed class Source : IHudPadSource {
        public bool HasTarget { get; set; } = true;
        public object? TargetObject { get; set; } = new object();
        public HudTargetKind TargetKind { get; set; } = HudTargetKind.Door;
        public LockedOpen TargetLockedOpen { get; set; } = LockedOpen.NotLocked;
        public List<DefaultActionKind> Defaults { get; } = [];
        public List<(HudTargetRole Role, object Key)>[] Boxes { get; } = [[], [], []];
        public List<object>[] Self { get; } = [[], [], [], [], [], []];
        public bool StealthShown { get; set; }
        public int DefaultCount => Defaults.Count;
        public DefaultActionKind DefaultKind(int index) => Defaults[index];
        public int TargetCount(int box) => Boxes[box].Count;
        public HudTargetRole TargetRole(int box, int index) => Boxes[box][index].Role;
        public object TargetKey(int box, int index) => Boxes[box][index].Key;
        public int SelfCount(int box) => Self[box].Count;
        public object SelfKey(int box, int index) => Self[box][index];
    }

    [Fact]
    public void ADefaultWhoseCopyIsInTheBoxIsListedOnceAsTheBoxEntry() {
        var source = new Source();
        source.Defaults.Add(DefaultActionKind.Attack);
        source.Boxes[0].Add((HudTargetRole.Attack, "attack"));
        var pad = new HudPadSelection();

        pad.Rebuild(source);

        // The Attack default and its copy in box 0 merge into one entry, which comes from the box
        // but still carries the default kind.
        var entry = Assert.Single(pad.Entries(HudPadSelection.DefaultColumn));
        Assert.Equal(HudPadSource.TargetBox, entry.Source);
        Assert.Equal(DefaultActionKind.Attack, entry.Default);
    }

    [Fact]
    public void TheNewestPickComesBackAfterARebuildEvenWhenTheEntriesMove() {
        var source = new Source();
        source.Defaults.Add(DefaultActionKind.OpenDoor);
        source.Boxes[0].AddRange([(HudTargetRole.Other, "a"), (HudTargetRole.Other, "b")]);
        var pad = new HudPadSelection();
        pad.Rebuild(source);

        // Two forward cycles move from the default entry to a and then to b.
        Assert.True(pad.Cycle(1));
        Assert.True(pad.Cycle(1));
        // Reversing the box moves b to a new position, but the pick is found again by its key.
        source.Boxes[0].Reverse();
        pad.Rebuild(source);
        Assert.Equal("b", pad.Current?.Key);

        // Back on the default: the pad's own memory is newer than the box's.
        pad.Cycle(-1);
        pad.Rebuild(source);
        Assert.Equal(HudPadSource.Default, pad.Current?.Source);
    }

    [Fact]
    public void AtALockWithoutAScriptSecurityStandsInForTheOpeningDefault() {
        // LockedOpen.Nothing with an OpenDoor default lets the Security entry of box 1 take the
        // default's place.
        var source = new Source { TargetLockedOpen = LockedOpen.Nothing };
        source.Defaults.Add(DefaultActionKind.OpenDoor);
        source.Boxes[1].Add((HudTargetRole.Security, "security"));
        var pad = new HudPadSelection();

        pad.Rebuild(source);
        var plain = pad.Entries(HudPadSelection.DefaultColumn).ToList();
        source.TargetLockedOpen = LockedOpen.Script;
        pad.Rebuild(source);
        var scripted = pad.Entries(HudPadSelection.DefaultColumn).ToList();

        Assert.Equal(HudTargetRole.Security, Assert.Single(plain).Role);
        // Under a script the held-back default returns after the boxes.
        Assert.Equal(new[] { HudPadSource.TargetBox, HudPadSource.Default }, scripted.Select(e => e.Source));
    }

    [Fact]
    public void StepWrapsPastEmptyColumns() {
        var source = new Source();
        source.Self[0].Add("self");
        var pad = new HudPadSelection();
        pad.Rebuild(source);

        // Only Self[0] has an entry. A backward step from the default column therefore lands on
        // column 3, and a forward step wraps back, skipping the empty columns. A step of 0 reports
        // no move.
        Assert.True(pad.Step(-1));
        Assert.Equal(3, pad.Column);
        Assert.True(pad.Step(1));
        Assert.Equal(HudPadSelection.DefaultColumn, pad.Column);
        Assert.False(pad.Step(0));
    }

    [Fact]
    public void OnlyATargetOfTheSameKindKeepsTheColumn() {
        var source = new Source();
        source.Self[0].Add("self");
        var pad = new HudPadSelection();
        pad.Rebuild(source);
        // Column 3 is the one holding Self[0].
        pad.Select(3);

        // A new target object of the same Door kind keeps column 3.
        source.TargetObject = new object();
        pad.Rebuild(source);
        Assert.Equal(3, pad.Column);

        source.TargetObject = new object();
        // A new Creature target sends the pad back to the default column.
        source.TargetKind = HudTargetKind.Creature;
        pad.Rebuild(source);
        Assert.Equal(HudPadSelection.DefaultColumn, pad.Column);
        // Two targets of kind None do not count as the same kind.
        Assert.False(HudPadSelection.KeepsColumn(HudTargetKind.None, HudTargetKind.None));
    }

    /// <summary>
    /// Column 4 shows with neither switch and 6 with behaviours alone, while 5 stays hidden with
    /// behaviours alone and 7 stays hidden even with both on.
    /// </summary>
    [Theory]
    [InlineData(4, false, false, true)]
    [InlineData(5, false, true, false)]
    [InlineData(6, false, true, true)]
    [InlineData(7, true, true, false)]
    public void TheFormAndBehaviourColumnsAreBehindTheirSwitches(int column, bool forms, bool behaviours, bool shown) =>
        Assert.Equal(shown, HudPadSelection.ColumnShown(column, forms, behaviours));
}

public class ActionBarMemoryTests {
    /// <summary>
    /// These entries differ only by Spell number, which is what KeyOf is tested on.
    /// </summary>
    private static ActionBarEntry Spell(int spell) => new(null, "spell", true, 0) { Spell = spell };

    [Fact]
    public void ABehaviourNeverSharesAKeyWithASpellOfTheSameNumber() {
        var behaviour = new ActionBarEntry(null, "style", true, 0) { AiState = 3 };

        // Keys keep behaviours apart from spells, and equal spells give the very same key object,
        // so keys compare by reference.
        Assert.NotEqual(ActionBarMemory.KeyOf(Spell(3)), ActionBarMemory.KeyOf(behaviour));
        Assert.Same(ActionBarMemory.KeyOf(Spell(3)), ActionBarMemory.KeyOf(Spell(3)));
    }

    [Fact]
    public void AStepRemembersTheEntryWhereverItMovesAndFallsBackWhenItGoes() {
        // The bar comes from a fresh HudMemory, so nothing is remembered at first.
        var bar = new HudMemory().Bar;
        var entries = new List<ActionBarEntry> { Spell(1), Spell(2), Spell(3) };

        // With nothing remembered the first entry shows, so a forward step lands on the second.
        Assert.True(bar.Step(0, entries, 1));
        Assert.Equal(1, bar.ShownIndex(0, entries));
        // After the first spell is removed, spell 2 is remembered at index 0. Once it is gone too,
        // RememberedIndex is -1, the shown index falls back to 0, and a step on the single
        // remaining entry fails.
        entries.RemoveAt(0);
        Assert.Equal(0, bar.RememberedIndex(0, entries));
        entries.RemoveAt(0);
        Assert.Equal(-1, bar.RememberedIndex(0, entries));
        Assert.Equal(0, bar.ShownIndex(0, entries));
        Assert.False(bar.Step(0, entries, 1));
    }

    [Fact]
    public void OnlyACurrentFormIsPreset() {
        var bar = new HudMemory().Bar;

        // Form 0 is not preset while 7 is, and presetting puts the key of spell 7 under
        // Remembered(4).
        Assert.False(bar.PresetForm(0));
        Assert.True(bar.PresetForm(7));
        Assert.Same(ActionBarMemory.KeyOf(Spell(7)), bar.Remembered(4));
    }

    /// <summary>
    /// Nothing remembered means index 0 is shown, so with 4 entries a forward step gives 1 and a
    /// backward one wraps to 3. From 3, forward wraps to 0, and -5 from 0 also lands on 3. A single
    /// entry never steps and gives -1.
    /// </summary>
    [Theory]
    [InlineData(1, -1, 1, -1)]
    [InlineData(4, -1, 1, 1)]
    [InlineData(4, -1, -1, 3)]
    [InlineData(4, 3, 1, 0)]
    [InlineData(4, 0, -5, 3)]
    public void StepCyclesThroughAVisibleList(int count, int remembered, int direction, int expected) =>
        Assert.Equal(expected, ActionBar.Step(count, remembered, direction));
}
