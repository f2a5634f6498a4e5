using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>Character creation's session over a made-up install: three player portraits of each
/// gender and no feats.</summary>
public sealed class CharGenSessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbenia-chargen-").FullName;
    private readonly CharGenSession _session;

    public CharGenSessionTests()
    {
        File.WriteAllText(Path.Combine(_dir, "chitin.key"), "");
        File.WriteAllText(Path.Combine(_dir, "portraits.2da"), "2DA V2.0\n\nbaseresref forpc sex\n"
            + "0 po_m1 1 0\n1 po_m2 1 0\n2 po_m3 1 0\n3 po_f1 1 1\n4 po_f2 1 1\n5 po_f3 1 1\n6 po_npc 0 0\n");
        File.WriteAllText(Path.Combine(_dir, "feat.2da"), "2DA V2.0\n\nlabel\n");
        var resources = new ResourceManager();
        resources.AddSource(new DirectorySource(_dir), ResourcePriority.Override);
        _session = new CharGenSession(new GameData(GameInstall.Open(_dir, GameKind.K1), resources), new Random(1));
        _session.OpenClassSelection();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TheCustomPath_OpensOnlyItsCurrentStep_AndStepsBackUntoTheChooser()
    {
        NewCharacter character = _session.SelectClass(0);
        _session.BeginPath(CharGenPanel.Custom);

        Assert.True(_session.CanOpen(0));
        Assert.False(_session.CanOpen(1));
        _session.StepDone(0, true);
        _session.StepDone(1, false);
        Assert.Equal(1, _session.Progress.Step);
        Assert.False(_session.StatsShown);

        _session.StepDone(1, true);
        Assert.True(_session.StatsShown);
        Assert.True(_session.CancelAsks);

        character.Abilities[0] = 14;
        character.AbilityPoints = 0;
        Assert.Equal(CharGenBack.SteppedBackAndReset, _session.Back());
        Assert.Equal(8, character.Abilities[0]);
        Assert.Equal(30, character.AbilityPoints);
        Assert.Equal(CharGenBack.SteppedBack, _session.Back());
        Assert.Equal(CharGenBack.QuickOrCustom, _session.Back());
        Assert.Equal(CharGenPanel.QuickOrCustom, _session.Panel);
        Assert.Empty(_session.Steps);
    }

    [Fact]
    public void ThePlayStep_IsNeverDone()
    {
        _session.SelectClass(0);
        _session.BeginPath(CharGenPanel.Custom);
        for (int i = 0; i < CharGenSession.CustomSteps.Length; i++)
            _session.StepDone(i, true);

        Assert.Equal(CharGenStep.Play, _session.StepAt(_session.Progress.Step));
    }

    [Fact]
    public void TheClassDraw_GivesEachGenderItsOwnPortraits_AndTheCharacterTakesItsSlots()
    {
        IReadOnlyList<ClassSlot> slots = CharacterCreation.SlotsFor(GameKind.K1);
        for (int i = 0; i < slots.Count; i++)
            Assert.Contains(_session.ClassPortraits[i], slots[i].Gender == 0 ? new[] { 0, 1, 2 } : new[] { 3, 4, 5 });
        Assert.Equal(_session.ClassPortraits.Length, _session.ClassPortraits.Distinct().Count());

        Assert.Equal(_session.ClassPortraits[4], _session.SelectClass(4).Portrait);
    }

    [Fact]
    public void Highlighting_None_KeepsTheLastClassDescribed()
    {
        Assert.True(_session.HighlightClass(2));
        Assert.False(_session.HighlightClass(2));
        Assert.True(_session.HighlightClass(-1));

        Assert.Equal(-1, _session.HighlightedClass);
        Assert.Equal(2, _session.DescribedClass);
    }

    [Fact]
    public void ThePortraitStep_WrapsRoundItsGender_AndKeepsThePortraitOnlyOnAccept()
    {
        NewCharacter character = _session.SelectClass(0);
        int drawn = character.Portrait;

        _session.OpenPortrait();
        _session.Portrait!.Step(1);
        _session.ClosePortrait(false);
        Assert.Equal(drawn, character.Portrait);

        _session.OpenPortrait();
        PortraitChoice choice = _session.Portrait!;
        choice.Step(-(choice.Index + 1));
        Assert.Equal(2, choice.Current);
        _session.ClosePortrait(true);

        Assert.Equal(2, character.Portrait);
        Assert.Null(_session.Portrait);
    }

    [Fact]
    public void TheNameStep_RefusesAnEmptyName_AndFiltersWhatIsTyped()
    {
        NewCharacter character = _session.SelectClass(0);
        _session.OpenName();
        NameEntry entry = _session.Name!;

        Assert.Equal(CharacterCreation.NameRequired, _session.AcceptName());
        Assert.False(entry.Type('_'));
        entry.AllowUnderscore = true;
        Assert.True(entry.Type('_'));
        Assert.False(entry.Type('\n'));
        foreach (char c in "Ada Lovelace Byron") entry.Type(c);
        Assert.Equal(NameEntry.MaxLength, entry.Text.Length);
        Assert.True(entry.Erase());

        Assert.Null(_session.AcceptName());
        Assert.Equal("_Ada Lovelace Byr", character.Name);
        Assert.Null(_session.Name);
    }
}
