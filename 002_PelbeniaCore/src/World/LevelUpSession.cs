/*
 * Runs one level-up of a creature as an ordered series of steps, working on the live creature
 * while keeping a snapshot to measure from and to roll back to. The constructor copies the level
 * history, takes the snapshot, raises the planned class slot by one, previews hit and force
 * points, adds granted feats and powers, and enters the first step. Entering any step resets that
 * step's part of the creature to the snapshot. The helper screens edit their own copies and write
 * them to the creature on Accept, which moves the session on. Finish turns the differences into a
 * LevelRecord, restores the snapshot and applies the record. Cancel restores the snapshot and the
 * history.
 */
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed class LevelUpSession : IFeatSubject
{
    /// <summary>
    /// Taken after the history is filled but before the class level is raised. Step resets, the
    /// preview and BuildRecord all measure against it.
    /// </summary>
    private readonly Backup _backup;
    /// <summary>
    /// Cloned before FillHistory runs, so Cancel can put back the history exactly as it was on
    /// entry.
    /// </summary>
    private readonly List<LevelRecord> _historyBefore;
    /// <summary>
    /// Starts at -1 so that the constructor's Advance lands on step 0.
    /// </summary>
    private int _index = -1;

    public LevelUpSession(GameData data, CreatureObject creature, GameWorld? world = null, bool fromCharacterScreen = false, int? slot = null)
    {
        Data = data;
        Creature = creature;
        FromCharacterScreen = fromCharacterScreen;
        // Must stay ahead of FillHistory, which can change the creature's history.
        _historyBefore = creature.LevelHistory.Select(record => record.Clone()).ToList();
        LevelRules.FillHistory(data, creature);
        World = world;
        Plan = LevelRules.Plan(data, creature, world, slot);
        // Taken before the raise below, so the backup keeps the old class levels and OldTotalLevel
        // sums them. For example, Classes of (3,4) and (5,2) give 6.
        _backup = new Backup(creature);

        (int classId, int levels) = creature.Classes[Plan.Slot];
        // The raised level lives on the creature only while the session is open. Finish and Cancel
        // both restore the backup first.
        creature.Classes[Plan.Slot] = (classId, levels + 1);
        creature.HitDice = LevelRules.TotalLevel(creature);
        UpdatePreview();

        // A planned power step is dropped when OffersPowerStep reports nothing to offer for the
        // raised classes.
        PowerStepDropped = Plan.Steps.Contains(LevelUpStep.Powers)
            && !LevelRules.OffersPowerStep(data, Classes, creature.GoodEvil, IsPC, creature.AllKnownPowers.ToHashSet(), Plan.PowerGain, creature.Tag);

        Steps = PowerStepDropped ? Plan.Steps.Where(s => s != LevelUpStep.Powers).ToList() : Plan.Steps;

        IReadOnlyList<int> granted = AddGrantedFeats();
        NewlyGranted = granted.Where(f => !_backup.Feats.Contains(f) && !CharacterCreation.IsHiddenFeat(data, f)).ToList();
        // This tests Plan.Steps, not Steps. A power step that was planned but then dropped
        // therefore adds no class-level powers here either.
        GrantedPowers = Plan.Steps.Contains(LevelUpStep.Powers) ? [] : AddClassLevelPowers();
        Advance();
    }

    /// <summary>
    /// Appends each granted power missing from the plan class's power list, then returns the whole
    /// granted list as LevelRules gave it.
    /// </summary>
    private List<int> AddClassLevelPowers()
    {
        List<int> granted = LevelRules.GrantedPowersAt(Data, Creature.Tag, Classes, [.. Creature.AllKnownPowers]);
        if (granted.Count == 0)
            return granted;

        List<int> known = LevelRules.PowersOf(Creature, Plan.ClassId);
        foreach (int power in granted)
        {
            if (!known.Contains(power))
                known.Add(power);
        }
        return granted;
    }

    public bool FromCharacterScreen { get; }
    public GameData Data { get; }
    public GameWorld? World { get; }

    /// <summary>
    /// Built anew on each read, and null when the session has no world.
    /// </summary>
    internal LevelPointsFor? PointsHook => World is null ? null : new LevelPointsFor(World, Creature, Plan.NewTotalLevel, LevelPointPath.LevelUp);
    public CreatureObject Creature { get; }
    public LevelUpPlan Plan { get; }
    public bool IsPC => LevelRules.IsMainCharacter(Creature);
    public bool IsDroid => Creature.Race == LevelRules.DroidRace;

    public IReadOnlyList<LevelUpStep> Steps { get; }

    public bool PowerStepDropped { get; }
    /// <summary>
    /// The clamp keeps Current valid even before the first Advance.
    /// </summary>
    public LevelUpStep Current => Steps[Math.Max(0, _index)];

    /// <summary>
    /// One-based position, or 0 when the step is not in Steps.
    /// </summary>
    public int StepNumber(LevelUpStep step) => Steps.ToList().IndexOf(step) + 1;

    public bool CanGoBack => _index > 0;

    public IReadOnlyList<int> NewlyGranted { get; }
    public IReadOnlyList<int> GrantedPowers { get; }

    /// <summary>
    /// When a feat step exists this returns an empty list, so granted feats are not listed at
    /// opening.
    /// </summary>
    public IReadOnlyList<int> GrantedFeatsShownAtOpening => Steps.Contains(LevelUpStep.Feats) ? [] : NewlyGranted;
    public IReadOnlyList<int> GrantedPowersShownAtOpening => GrantedPowers;

    // null until the level is applied
    public LevelRecord? Record { get; private set; }

    public IReadOnlyList<int> OldAbilities => _backup.Abilities;
    public IReadOnlyList<int> OldSkills => _backup.Skills;
    public int OldSkillPoints => _backup.SkillPoints;
    public IReadOnlyCollection<int> OldFeats => _backup.Feats;

    public int OldTotalLevel => _backup.Classes.Sum(c => c.Item2);
    public IReadOnlyList<int> OldPowers => _backup.Powers.GetValueOrDefault(Plan.ClassId) ?? [];

    /// <summary>
    /// On the last step this does nothing, so the session stays there until Finish.
    /// </summary>
    public void Accepted()
    {
        if (_index < Steps.Count - 1)
            Advance();
    }

    public bool Back()
    {
        if (!CanGoBack)
            return false;
        _index--;
        Arrive(Current);
        return true;
    }

    /// <summary>
    /// Re-entering resets the current step's data to the backup, which discards any choices made in
    /// it.
    /// </summary>
    public void Reenter() => Arrive(Current);

    private void Advance()
    {
        _index++;
        Arrive(Current);
    }

    /// <summary>
    /// Each case copies values from the backup into the creature's existing arrays and collections.
    /// Steps without a case change nothing.
    /// </summary>
    private void Arrive(LevelUpStep step)
    {
        switch (step)
        {
            case LevelUpStep.Attributes:
                // This also returns hit and force points to their pre-level values. The preview
                // stays lost until UpdatePreview runs again, as LevelUpAbilityBuy.Accept does.
                _backup.Abilities.CopyTo(Creature.Abilities, 0);
                _backup.RestorePoints(Creature);
                break;
            case LevelUpStep.Skills:
                _backup.Skills.CopyTo(Creature.Skills, 0);
                Creature.SkillPoints = _backup.SkillPoints;
                break;
            case LevelUpStep.Feats:
                Creature.Feats.Clear();
                Creature.Feats.UnionWith(_backup.Feats);
                break;
            case LevelUpStep.Powers:
                // Only the plan class's power list is reset; other classes' lists are left alone.
                LevelRules.PowersOf(Creature, Plan.ClassId).Clear();
                LevelRules.PowersOf(Creature, Plan.ClassId).AddRange(OldPowers);
                break;
        }
    }

    /// <summary>
    /// Both gains are computed from the backup, not from the current values, so calling this
    /// repeatedly never compounds.
    /// </summary>
    public void UpdatePreview()
    {
        int Mod(Ability a) => CharacterRules.Modifier(Creature.Abilities[(int)a]);
        int OldMod(Ability a) => CharacterRules.Modifier(_backup.Abilities[(int)a]);
        int levels = OldTotalLevel;
        int die = LevelRules.HitDie(Data, Plan.ClassId);
        int mod = Mod(Ability.Constitution);
        // A Constitution modifier change is applied back across every old level. For example, old
        // level 4, die 8 and a modifier going from 2 to 3 gives 4*1+3+8 = 15. The result is at
        // least 1.
        int gained = Math.Max(1, levels * (mod - OldMod(Ability.Constitution)) + mod + die);

        // Base hit points grow by the die alone; the modifiers go only into current and maximum.
        Creature.BaseHitPoints = _backup.BaseHitPoints + die;
        Creature.CurrentHitPoints = _backup.CurrentHitPoints + gained;
        Creature.MaxHitPoints = _backup.MaxHitPoints + gained;
        HitPointGain = gained;

        if (LevelRules.IsJediClass(Data, Plan.ClassId))
        {
            int forceDie = LevelRules.ForceDie(Data, Plan.ClassId);
            int force = Mod(Ability.Wisdom) - OldMod(Ability.Wisdom) + Mod(Ability.Charisma) - OldMod(Ability.Charisma);
            int forceGained = Math.Max(1, levels * force + Mod(Ability.Wisdom) + Mod(Ability.Charisma) + forceDie);

            Creature.BaseForcePoints = _backup.BaseForcePoints + forceDie;
            Creature.MaxForcePoints = _backup.MaxForcePoints + forceGained;
            Creature.CurrentForcePoints = _backup.CurrentForcePoints + forceGained;
            ForcePointGain = forceGained;
        }
        else
        {
            // Force points on the creature are left untouched for classes that are not Jedi
            // classes.
            ForcePointGain = 0;
        }
    }

    public int HitPointGain { get; private set; }

    public int ForcePointGain { get; private set; }

    public LevelUpAbilityBuy OpenAbilities() => new(this);
    public LevelUpSkills OpenSkills() => new(this);
    public FeatSelection OpenFeats() => new(this, FeatSlots == 0 && BonusFeatSlots > 0, null);
    public PowerSelection OpenPowers() => new(this);

    /// <summary>
    /// Diffs the creature against the backup, so it has to run before the backup is restored.
    /// </summary>
    public LevelRecord BuildRecord()
    {
        LevelRecord record = LevelRecord.ForClass(Data, Plan.ClassId);

        // At total levels 4, 8, 12 and so on, this records the first ability, in index order,
        // whose score rose.
        if (Plan.NewTotalLevel % 4 == 0)
        {
            for (int i = 0; i < 6; i++)
            {
                if (Creature.Abilities[i] > _backup.Abilities[i])
                {
                    record.IncreasedAbility = (Ability)i;
                    break;
                }
            }
        }

        for (int s = 0; s < 8; s++)
            record.SkillRanks[s] = Creature.Skills[s] - _backup.Skills[s];
        // Unspent points are stored as they stand and carry into the record.
        record.SkillPoints = Creature.SkillPoints;

        record.Feats = Creature.Feats.Where(f => !_backup.Feats.Contains(f)).Order().ToList();
        List<int> powers = LevelRules.PowersOf(Creature, Plan.ClassId);
        record.Powers = powers.Where(p => !OldPowers.Contains(p)).ToList();

        record.RemovedPowers = OldPowers.Where(p => !powers.Contains(p)).ToList();
        return record;
    }

    public LevelRecord Finish(GameWorld? world = null)
    {
        // Without a feat step, the granted feats are put back so that the record's feat difference
        // includes them.
        if (!Steps.Contains(LevelUpStep.Feats))
            AddGrantedFeats();

        LevelRecord record = BuildRecord();

        // Restoring first means the record is applied to the pre-level creature, not stacked on
        // top of the preview edits.
        _backup.Restore(Creature);
        // Without a world, the record is applied through ApplyLevel and counts as applied.
        Applied = world is null ? ApplyDirectly(record) : LevelRules.LevelUp(world, Creature, record);
        Record = record;

        if (Applied && world is not null && LevelRules.IsMainCharacter(Creature))
            world.RecomputeSpawnedCompanions();

        // If the creature can still level up after this one, it gets the notice line.
        if (Applied && world is not null && LevelRules.CanLevelUp(world, Creature))
            world.SendFeedbackLine(Creature, Data.Tlk.GetString(LevelRules.CanLevelUpNotice));

        return record;
    }

    private bool ApplyDirectly(LevelRecord record)
    {
        LevelRules.ApplyLevel(Data, Creature, record);
        return true;
    }

    public bool Applied { get; private set; }

    // nothing was applied: HitPoints, ability scores, feats, skills and powers go back exactly
    // as they were, and the history goes back with them
    public void Cancel()
    {
        _backup.Restore(Creature);
        Creature.LevelHistory.Clear();
        Creature.LevelHistory.AddRange(_historyBefore.Select(r => r.Clone()));
        Cancelled = true;
    }

    public bool Cancelled { get; private set; }

    /// <summary>
    /// On the first step, Back cancels the level-up instead, but only when cancelling is enabled.
    /// </summary>
    public bool BackCancels() => !CanGoBack && CancelEnabled;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the Features.LevelUpCancel flag enables cancelling
    /// on its own, whether or not the session came from the character screen.
    /// </summary>
    public bool CancelEnabled => FromCharacterScreen && LevelRules.CharacterScreenLevelUpCancels(Data) || Data.Features.LevelUpCancel;

    public int ClassId => Plan.ClassId;

    public IReadOnlyList<(int ClassId, int Levels)> Classes => LevelRules.RaisedLast(Creature.Classes, Plan.Slot);

    IReadOnlyList<(int, int)> IFeatSubject.Classes => Classes;
    IReadOnlyList<int> IFeatSubject.Abilities => Creature.Abilities;
    IReadOnlyList<int> IFeatSubject.Skills => Creature.Skills;
    IReadOnlyCollection<int> IFeatSubject.Feats => Creature.Feats;
    bool IFeatSubject.ClearsFeatsOnOpen => false;
    string IFeatSubject.Tag => Creature.Tag;

    public int FeatSlots => Plan.FeatSlots;

    public int BonusFeatSlots => Plan.BonusFeatSlots;

    public int GroupPicks(FeatGroup group) => Plan.GroupPicksOf(group);

    /// <summary>
    /// Returns the plan's granted feats whether or not the creature already had them.
    /// </summary>
    public IReadOnlyList<int> AddGrantedFeats()
    {
        foreach (int feat in Plan.GrantedFeats)
            Creature.Feats.Add(feat);
        return Plan.GrantedFeats;
    }

    public void AddFeat(int feat) => Creature.Feats.Add(feat);

    public void ClearFeats() => Creature.Feats.Clear();

    public List<int> RecommendedFeats(int normalSlots, int bonusSlots) =>
        CharacterCreation.RecommendedFeats(Data, Classes, Creature.Abilities, Creature.Skills, Creature.Feats, normalSlots, bonusSlots, Creature.Tag);

    /// <summary>
    /// A deep copy: lists, arrays and each power list are copied, so later edits to the creature do
    /// not reach it.
    /// </summary>
    private sealed class Backup
    {
        public Backup(CreatureObject c)
        {
            Classes = [.. c.Classes];
            HitDice = c.HitDice;
            Abilities = (int[])c.Abilities.Clone();
            Skills = (int[])c.Skills.Clone();
            SkillPoints = c.SkillPoints;
            Feats = [.. c.Feats];
            Powers = c.KnownPowers.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            BaseHitPoints = c.BaseHitPoints;
            CurrentHitPoints = c.CurrentHitPoints;
            MaxHitPoints = c.MaxHitPoints;
            BaseForcePoints = c.BaseForcePoints;
            CurrentForcePoints = c.CurrentForcePoints;
            MaxForcePoints = c.MaxForcePoints;
            Experience = c.Experience;
        }

        public List<(int ClassId, int Levels)> Classes { get; }
        public int HitDice { get; }
        public int[] Abilities { get; }
        public int[] Skills { get; }
        public int SkillPoints { get; }
        public HashSet<int> Feats { get; }
        public Dictionary<int, List<int>> Powers { get; }
        public int BaseHitPoints { get; }
        public int CurrentHitPoints { get; }
        public int MaxHitPoints { get; }
        public int BaseForcePoints { get; }
        public int CurrentForcePoints { get; }
        public int MaxForcePoints { get; }
        public int Experience { get; }

        public void RestorePoints(CreatureObject c)
        {
            c.BaseHitPoints = BaseHitPoints;
            c.CurrentHitPoints = CurrentHitPoints;
            c.MaxHitPoints = MaxHitPoints;
            c.BaseForcePoints = BaseForcePoints;
            c.CurrentForcePoints = CurrentForcePoints;
            c.MaxForcePoints = MaxForcePoints;
        }

        /// <summary>
        /// Writes back into the creature's existing collections. KnownPowers is cleared first, so
        /// power lists for classes added during the session are removed.
        /// </summary>
        public void Restore(CreatureObject c)
        {
            c.Classes.Clear();
            c.Classes.AddRange(Classes);
            c.HitDice = HitDice;
            Abilities.CopyTo(c.Abilities, 0);
            Skills.CopyTo(c.Skills, 0);
            c.SkillPoints = SkillPoints;
            c.Feats.Clear();
            c.Feats.UnionWith(Feats);
            c.KnownPowers.Clear();
            foreach ((int powerClass, List<int> list) in Powers)
                c.KnownPowers[powerClass] = [.. list];
            RestorePoints(c);
            c.Experience = Experience;
        }
    }
}

/// <summary>
/// Works on a copy of the abilities and touches the creature only on Accept. Scores can never drop
/// below their opening values.
/// </summary>
public sealed class LevelUpAbilityBuy
{
    private readonly LevelUpSession _session;
    private readonly int[] _opening;

    internal LevelUpAbilityBuy(LevelUpSession session)
    {
        _session = session;
        Scores = (int[])session.Creature.Abilities.Clone();
        _opening = (int[])Scores.Clone();
        // The point budget comes from LevelRules.LevelPoints for the new class and total levels.
        // Each point raises one score by 1.
        Remaining = LevelRules.LevelPoints(session.Data, session.Plan.ClassId, session.Plan.NewClassLevel, session.Plan.NewTotalLevel, LevelPointKind.Ability, 10, session.PointsHook);
    }

    public int[] Scores { get; }
    public IReadOnlyList<int> Opening => _opening;
    public int Remaining { get; private set; }

    public int Cost(Ability ability) => 1;

    public bool CanLower(Ability ability) => Scores[(int)ability] > _opening[(int)ability];

    public void Raise(Ability ability)
    {
        if (Remaining <= 0)
            return;
        Scores[(int)ability]++;
        Remaining--;
    }

    public void Lower(Ability ability)
    {
        if (!CanLower(ability))
            return;
        Scores[(int)ability]--;
        Remaining++;
    }

    /// <summary>
    /// Puts a single point into the class's primary ability and zeroes Remaining, whatever
    /// Remaining was before.
    /// </summary>
    public bool Recommend()
    {
        if (Remaining <= 0)
            return false;
        Scores[(int)LevelRules.PrimaryAbility(_session.Data, _session.Plan.ClassId)]++;
        Remaining = 0;
        return true;
    }

    // null once applied, else the button's refusal
    public int? Accept()
    {
        // While points remain, this returns the refusal code and changes nothing.
        if (Remaining > 0)
            return CharacterCreation.SpendAllPoints;
        Scores.CopyTo(_session.Creature.Abilities, 0);
        // A changed Constitution, Wisdom or Charisma score changes the hit and force point
        // preview, so the preview is recomputed before moving on.
        _session.UpdatePreview();
        _session.Accepted();
        return null;
    }
}

/// <summary>
/// Works on a copy of the skill ranks. Spending starts from the creature's carried skill points
/// plus this level's points.
/// </summary>
public sealed class LevelUpSkills
{
    private readonly LevelUpSession _session;
    private readonly int[] _opening;
    private readonly int _openingPoints;

    internal LevelUpSkills(LevelUpSession session)
    {
        _session = session;
        CreatureObject c = session.Creature;
        Ranks = (int[])c.Skills.Clone();
        _opening = (int[])Ranks.Clone();
        // The Intelligence score is passed in to LevelPoints, which can use it for the skill point
        // count.
        Unspent = c.SkillPoints + LevelRules.LevelPoints(session.Data, session.Plan.ClassId, session.Plan.NewClassLevel, session.Plan.NewTotalLevel, LevelPointKind.Skill, c.Abilities[(int)Ability.Intelligence], session.PointsHook);
        _openingPoints = Unspent;
    }

    public int[] Ranks { get; }
    public IReadOnlyList<int> Opening => _opening;

    public int Unspent { get; private set; }

    public bool IsClassSkill(Skill skill) => LevelRules.IsClassSkill(_session.Data, _session.Creature, skill);

    public int Cost(Skill skill) => CharacterCreation.SkillCost(IsClassSkill(skill));

    public int Cap(Skill skill) => CharacterCreation.SkillCap(_session.Plan.NewTotalLevel, IsClassSkill(skill));

    public bool Usable(Skill skill) => LevelRules.SkillUsable(_session.Data, skill, _session.IsPC, _session.IsDroid);

    public int? Raise(Skill skill)
    {
        int cost = Cost(skill);
        if (CharacterCreation.SkillRaiseRefusal(skill, _session.IsPC, _session.IsDroid, Ranks[(int)skill], Cap(skill), cost, Unspent, IsClassSkill(skill)) is { } refusal)
            return refusal;
        // An unusable skill that passed the refusal check is left unchanged and reports no
        // refusal.
        if (!Usable(skill))
            return null;
        Ranks[(int)skill]++;
        Unspent -= cost;
        return null;
    }

    public void Lower(Skill skill)
    {
        if (Ranks[(int)skill] <= _opening[(int)skill])
            return;
        Ranks[(int)skill]--;
        // The refund uses the skill's current cost, which depends on whether it is a class skill.
        Unspent += Cost(skill);
    }

    public void Recommend()
    {
        _opening.CopyTo(Ranks, 0);
        // Resets to the opening ranks and spends again from the opening points. A class-skill test
        // is passed only when TslRules.Feats holds.
        Unspent = CharacterCreation.SpendRecommendedSkills(_session.Data, _session.Plan.ClassId, Ranks, _openingPoints, _session.Plan.NewTotalLevel, s => Usable((Skill)s), TslRules.Feats(_session.Data) ? IsClassSkill : null);
    }

    // null when nothing is unspent
    public int? UnspentWarning => Unspent > 0 ? CharacterCreation.UnspentSkillPoints : null;

    /// <summary>
    /// There is no refusal here; any leftover points carry over as the creature's SkillPoints.
    /// </summary>
    public void Accept()
    {
        Ranks.CopyTo(_session.Creature.Skills, 0);
        _session.Creature.SkillPoints = Unspent;
        _session.Accepted();
    }
}
