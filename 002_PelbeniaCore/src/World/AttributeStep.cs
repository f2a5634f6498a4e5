namespace Pelbenia.Core.World;

/// <summary>The ability screen as one of the steps, shared by creation and level-up like the
/// skill step: creation buys through <see cref="AbilityBuy"/>, level-up through the session's
/// <see cref="LevelUpAbilityBuy"/>; the screen reads the scores, the pool and the costs from the
/// step.</summary>
public sealed class AttributeStep : StepScreenState
{
    private readonly IDraft _draft;

    private AttributeStep(IDraft draft, bool levelUp)
    {
        _draft = draft;
        LevelUp = levelUp;
    }

    public static AttributeStep ForCreation(NewCharacter character)
        => new(new CreationDraft(new AbilityBuy(character)), false);

    /// <summary>Nothing reaches the creature until Accept.</summary>
    public static AttributeStep ForLevelUp(LevelUpSession session)
        => new(new LevelUpDraft(session.OpenAbilities()), true);

    public override StepScreenKind Kind => StepScreenKind.Attributes;
    public override bool LevelUp { get; }

    /// <summary>The ability the cursor is on.</summary>
    public Ability Selected { get; set; }

    /// <summary>The six scores as the buy shapes them, indexed by <see cref="Ability"/>.</summary>
    public IReadOnlyList<int> Scores => _draft.Scores;

    public int Score(Ability ability) => _draft.Scores[(int)ability];
    public int Modifier(Ability ability) => CharacterRules.Modifier(Score(ability));
    public int Remaining => _draft.Remaining;
    public int Cost(Ability ability) => _draft.Cost(ability);
    public bool CanLower(Ability ability) => _draft.CanLower(ability);
    public bool CanRaise(Ability ability) => _draft.CanRaise(ability);

    /// <summary>The string reference of the refusal to show; null otherwise.</summary>
    public int? Raise(Ability ability) => _draft.Raise(ability);

    /// <summary>The string reference of the refusal to show; null otherwise.</summary>
    public int? Lower(Ability ability) => _draft.Lower(ability);

    /// <summary>False when there was nothing left to spend.</summary>
    public bool Recommend() => _draft.Recommend();

    /// <summary>Null once the scores are kept, else the string reference of the refusal.</summary>
    public int? Accept() => _draft.Accept();

    public void Back() => _draft.Back();

    private interface IDraft
    {
        int[] Scores { get; }
        int Remaining { get; }
        int Cost(Ability ability);
        bool CanLower(Ability ability);
        bool CanRaise(Ability ability);
        int? Raise(Ability ability);
        int? Lower(Ability ability);
        bool Recommend();
        int? Accept();
        void Back();
    }

    private sealed class CreationDraft : IDraft
    {
        private readonly AbilityBuy b;
        public CreationDraft(AbilityBuy buy) => b = buy;
        public int[] Scores => b.Scores;
        public int Remaining => b.Remaining;
        public int Cost(Ability ability) => b.Cost(ability);
        public bool CanLower(Ability ability) => b.CanLower(ability);
        public bool CanRaise(Ability ability) => b.CanRaise(ability);
        public int? Raise(Ability ability) => b.Raise(ability);
        public int? Lower(Ability ability) => b.Lower(ability);
        public bool Recommend() => b.Recommend();
        public int? Accept() => b.Accept();
        public void Back() => b.Back();
    }

    private sealed class LevelUpDraft : IDraft
    {
        private readonly LevelUpAbilityBuy b;
        public LevelUpDraft(LevelUpAbilityBuy buy) => b = buy;
        public int[] Scores => b.Scores;
        public int Remaining => b.Remaining;
        public int Cost(Ability ability) => b.Cost(ability);
        public bool CanLower(Ability ability) => b.CanLower(ability);
        /// <summary>
        /// Level-up raises any score while a point is left.
        /// </summary>
        public bool CanRaise(Ability ability) => b.Remaining > 0;
        public int? Raise(Ability ability)
        {
            b.Raise(ability);
            return null;
        }
        public int? Lower(Ability ability)
        {
            b.Lower(ability);
            return null;
        }
        public bool Recommend() => b.Recommend();
        public int? Accept() => b.Accept();
        /// <summary>
        /// Level-up's scores live only in the buy until Accept, so going back has nothing to undo.
        /// </summary>
        public void Back() { }
    }
}
