/*
 * Shows one skill screen for both creation and level-up by hiding the data source behind the
 * private IDraft. Creation wraps the NewCharacter, and level-up wraps the LevelUpSkills opened
 * from the session. Every public query and action passes straight through to the draft, so the two
 * flows differ only in how each draft does its work.
 */
namespace Pelbenia.Core.World;

/// <summary>
/// The skill allocation screen as one interface serving creation and level-up.
/// The engine affordability rules, step size, and restrictions are shared.
/// Rank is the number of points spent in the skill.
/// </summary>
public sealed class SkillStep : StepScreenState
{
    private readonly IDraft _draft;

    private SkillStep(IDraft draft, bool levelUp)
    {
        _draft = draft; LevelUp = levelUp;
    }

    public static SkillStep ForCreation(NewCharacter character)
    {
        // BeginSkills runs before the draft wraps the character, so the first query already sees
        // skill allocation as started.
        character.BeginSkills();
        return new(new CreationDraft(character), false);
    }

    public static SkillStep ForLevelUp(LevelUpSession session)
        => new(new LevelUpDraft(session.OpenSkills()), true);

    public override StepScreenKind Kind => StepScreenKind.Skills;
    public override bool LevelUp { get; }

    /// <summary>
    /// The useful-skills flow moves the cursor but does not spend; only
    /// <see cref="Raise"/> spends.
    /// </summary>
    public Skill Selected { get; set; }

    public int Unspent => _draft.Unspent;
    public int Rank(Skill skill) => _draft.Rank(skill);
    public int Cost(Skill skill) => _draft.Cost(skill);
    public int Cap(Skill skill) => _draft.Cap(skill);
    public bool IsClassSkill(Skill skill) => _draft.IsClassSkill(skill);
    public bool Usable(Skill skill) => _draft.Usable(skill);
    public bool CanLower(Skill skill) => _draft.CanLower(skill);

    /// <summary>
    /// Only checks usability and the cap, not unspent points or cost. For example, rank 3 with cap
    /// 4 gives true even when no points are left; Raise then decides and may return null.
    /// </summary>
    public bool CanRaise(Skill skill)
        => Usable(skill) && Rank(skill) < Cap(skill);

    /// <summary>
    /// Result is the cost of the raise applied (null when refused).
    /// </summary>
    public int? Raise(Skill skill) => _draft.Raise(skill);

    public void Lower(Skill skill) => _draft.Lower(skill);
    public void Recommend() => _draft.Recommend();

    /// <summary>
    /// Answers true while any point is left, for example Unspent 1.
    /// </summary>
    public bool AsksBeforeAccepting => Unspent > 0;

    public void Accept() => _draft.Accept();
    public void Cancel() => _draft.Cancel();

    /// <summary>
    /// The operations each flow has to supply. Rank reads the per-skill array, using the Skill
    /// value as its index.
    /// </summary>
    private interface IDraft
    {
        int Unspent { get; }
        int Rank(Skill skill);
        int Cost(Skill skill);
        int Cap(Skill skill);
        bool IsClassSkill(Skill skill);
        bool Usable(Skill skill);
        bool CanLower(Skill skill);
        int? Raise(Skill skill);
        void Lower(Skill skill);
        void Recommend();
        void Accept();
        void Cancel();
    }

    /// <summary>
    /// Every skill is usable here. Accept does nothing because raises and lowers already change the
    /// character, and Cancel rolls them back through CancelSkills.
    /// </summary>
    private sealed class CreationDraft(NewCharacter c) : IDraft
    {
        public int Unspent => c.UnspentSkillPoints;
        public int Rank(Skill skill) => c.Skills[(int)skill];
        public int Cost(Skill skill) => c.SkillCost(skill);
        public int Cap(Skill skill) => c.SkillCap(skill);
        public bool IsClassSkill(Skill skill) => c.IsClassSkill(skill);
        public bool Usable(Skill skill) => true;
        /// <summary>
        /// During creation a skill can be lowered all the way to zero.
        /// </summary>
        public bool CanLower(Skill skill) => c.Skills[(int)skill] > 0;
        public int? Raise(Skill skill) => c.RaiseSkill(skill);
        public void Lower(Skill skill) => c.LowerSkill(skill);
        public void Recommend() => c.RecommendSkills();
        public void Accept() { }
        public void Cancel() => c.CancelSkills();
    }

    /// <summary>
    /// Accept commits through the skills object, and Cancel does nothing.
    /// </summary>
    private sealed class LevelUpDraft(LevelUpSkills s) : IDraft
    {
        public int Unspent => s.Unspent;
        public int Rank(Skill skill) => s.Ranks[(int)skill];
        public int Cost(Skill skill) => s.Cost(skill);
        public int Cap(Skill skill) => s.Cap(skill);
        public bool IsClassSkill(Skill skill) => s.IsClassSkill(skill);
        public bool Usable(Skill skill) => s.Usable(skill);
        /// <summary>
        /// A skill can only be lowered down to its rank when the level-up opened. For example,
        /// Opening 2 and rank 3 allows one lower, and then CanLower is false.
        /// </summary>
        public bool CanLower(Skill skill) => s.Ranks[(int)skill] > s.Opening[(int)skill];
        public int? Raise(Skill skill) => s.Raise(skill);
        public void Lower(Skill skill) => s.Lower(skill);
        public void Recommend() => s.Recommend();
        public void Accept() => s.Accept();
        public void Cancel() { }
    }
}
