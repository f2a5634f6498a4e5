using System.Linq;

namespace Pelbenia.Core.World;

/// <summary>The skill screen as one of the steps (INV-WIZARD-STEP-FILE-IS-A-STEP). It is
/// the one screen shared by creation and level-up, so the rules are not written twice;
/// the screen reads the pool and the caps from the step.</summary>
public sealed class SkillStep : StepScreenState
{
    private readonly IDraft _draft;

    private SkillStep(IDraft draft, bool levelUp)
    {
        _draft = draft;
        LevelUp = levelUp;
    }

    /// <summary>Creation's terms (SkillScreen.kc): the class skill points on the class
    /// page, the intelligence skill points on the next.</summary>
    public static SkillStep ForCreation(NewCharacter character)
    {
        // Creation opens its skill spend on the character before the draft wraps it, so the draft
        // reads a pool that has already been begun.
        character.BeginSkills();
        return new SkillStep(new CreationDraft(character), false);
    }

    /// <summary>Level-up's terms (LevelUpSkills) — the pool worked out from the class
    /// and the intelligence, the caps reported against the new total level.</summary>
    public static SkillStep ForLevelUp(LevelUpSession session)
    {
        // Level-up works on the skills the session opens rather than the character itself; nothing
        // reaches the creature until Accept.
        return new SkillStep(new LevelUpDraft(session.OpenSkills()), true);
    }

    public override StepScreenKind Kind => StepScreenKind.Skills;
    public override bool LevelUp { get; }

    /// <summary>The skill the cursor is on — the one the description panel reads.</summary>
    public Skill Selected { get; set; }

    public int Unspent => _draft.Unspent;
    public int Rank(Skill skill) => _draft.Rank(skill);
    public int Cost(Skill skill) => _draft.Cost(skill);

    /// <summary>The level the skill's rank may not pass — level-up's own cap, or the
    /// creation outright rule.</summary>
    public int Cap(Skill skill) => _draft.Cap(skill);

    public bool IsClassSkill(Skill skill) => _draft.IsClassSkill(skill);
    public bool Usable(Skill skill) => _draft.Usable(skill);
    public bool CanLower(Skill skill) => _draft.CanLower(skill);
    /// <summary>
    /// Raising needs both a usable skill and a rank below the cap; the cost check is left to Raise,
    /// which reports what held it back.
    /// </summary>
    public bool CanRaise(Skill skill) => Usable(skill) && Rank(skill) < Cap(skill);

    /// <summary>The points the cost or the cap held back; null on success.</summary>
    public int? Raise(Skill skill) => _draft.Raise(skill);

    public void Lower(Skill skill) => _draft.Lower(skill);
    public void Recommend() => _draft.Recommend();

    /// <summary>The level-up screen (LevelUpScreen.kc) asks first when points were left
    /// over; creation (CharacterGenSkills.kc) does not.</summary>
    public bool AsksBeforeAccepting => Unspent > 0;

    /// <summary>
    /// The draft, not the step, decides what accepting means: creation has nothing to commit, while
    /// level-up hands its ranks back to the session.
    /// </summary>
    public void Accept() => _draft.Accept();
    /// <summary>
    /// Cancelling creation undoes the spend on the character; level-up only drops its draft,
    /// because nothing was written.
    /// </summary>
    public void Cancel() => _draft.Cancel();

    /// <summary>Creation and level-up under one rule set's names, behind one seam.</summary>
    private interface IDraft
    {
        int Unspent { get; }
        int Rank(Skill skill);
        int Cost(Skill skill);

        /// <summary>The level the skill's rank may not pass — the level-up cap, or the
        /// creation outright rule. Lets every screen draw the limit the dialog names.</summary>
        int Cap(Skill skill);

        bool IsClassSkill(Skill skill);

        /// <summary>Whether the skill enters the point spend at all — every creation row
        /// does; level-up asks its own rules.</summary>
        bool Usable(Skill skill);

        /// <summary>Whether the skill holds points that lowering can recover — level-up
        /// cannot lower below the ranks the skill opened with.</summary>
        bool CanLower(Skill skill);

        int? Raise(Skill skill);
        void Lower(Skill skill);
        void Recommend();
        void Accept();
        void Cancel();
    }

    private sealed class CreationDraft : IDraft
    {
        private readonly NewCharacter c;
        public CreationDraft(NewCharacter character) => c = character;
        public int Unspent => c.UnspentSkillPoints;
        public int Rank(Skill skill) => c.Skills[(int)skill];
        public int Cost(Skill skill) => c.SkillCost(skill);
        public int Cap(Skill skill) => c.SkillCap(skill);
        public bool IsClassSkill(Skill skill) => c.IsClassSkill(skill);
        /// <summary>
        /// Creation offers every skill row, so no row is ever greyed out here.
        /// </summary>
        public bool Usable(Skill _) => true;
        /// <summary>
        /// Creation may lower any skill that has a rank, down to zero.
        /// </summary>
        public bool CanLower(Skill skill) => c.Skills[(int)skill] > 0;
        public int? Raise(Skill skill) => c.RaiseSkill(skill);
        public void Lower(Skill skill) => c.LowerSkill(skill);
        public void Recommend() => c.RecommendSkills();
        /// <summary>
        /// Creation writes straight into the character, so accepting has nothing further to commit.
        /// </summary>
        public void Accept() { }      // creation is already bound to this character
        public void Cancel() => c.CancelSkills();
    }

    private sealed class LevelUpDraft : IDraft
    {
        private readonly LevelUpSkills s;
        public LevelUpDraft(LevelUpSkills skills) => s = skills;
        public int Unspent => s.Unspent;
        public int Rank(Skill skill) => s.Ranks[(int)skill];
        public int Cost(Skill skill) => s.Cost(skill);
        public int Cap(Skill skill) => s.Cap(skill);
        public bool IsClassSkill(Skill skill) => s.IsClassSkill(skill);
        public bool Usable(Skill skill) => s.Usable(skill);
        /// <summary>
        /// Level-up may only take back ranks bought in this session; the ranks the skill opened
        /// with stay fixed.
        /// </summary>
        public bool CanLower(Skill skill) => s.Ranks[(int)skill] > s.Opening[(int)skill];
        public int? Raise(Skill skill) => s.Raise(skill);
        public void Lower(Skill skill) => s.Lower(skill);
        public void Recommend() => s.Recommend();
        public void Accept() => s.Accept();
        /// <summary>
        /// Level-up's ranks live only in the draft until Accept, so cancelling has nothing to undo.
        /// </summary>
        public void Cancel() { }
    }
}
