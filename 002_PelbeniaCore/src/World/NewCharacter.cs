using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// A character being built on the Start panel: the class, abilities, feats, and skills the
/// player has chosen so far.
/// <para>
/// A new character is always level 1, so none of this is coupled to a live creature — it
/// accumulates here and is folded into a fresh <see cref="CreatureState"/> only when the game
/// opens. Rules are the same shared ability, skill, feat, and power readers used by the level-up
/// flow (<see cref="CharacterRules"/>, <see cref="CharacterCreation"/>, <see cref="LevelRules"/>).
/// </para></summary>
public sealed class NewCharacter : IFeatSubject
{
    /// <summary>
    /// The class always describes a single level-1 class; every level-point, cap and grant lookup
    /// below passes this as both the class level and the character level.
    /// </summary>
    public const int Level = 1;
    private readonly List<int> _feats = new();
    private readonly List<int> _powers = new();

    /// <summary>
    /// Reset runs last so the granted feats are read with Data and Slot already set.
    /// </summary>
    public NewCharacter(GameData data, ClassSlot slot, int portrait, ChargenRuleHost? rules = null)
    {
        Data = data;
        Slot = slot;
        Portrait = portrait;
        Rules = rules;
        Reset();
    }

    /// <summary>The game's resources; read-only.</summary>
    public GameData Data { get; }

    /// <summary>Optional rule terms layered over the shared rules.</summary>
    public ChargenRuleHost? Rules { get; }

    /// <summary>The allocated class slot: the class and the gender/sound set it was granted.</summary>
    public ClassSlot Slot { get; }
    public int ClassId => Slot.ClassId;
    public int Gender => Slot.Gender;
    public int SoundSet => Slot.SoundSet;

    public string Name { get; set; } = "";

    /// <summary>The class and level, one row per class (a new character is one class at level 1).</summary>
    public IReadOnlyList<(int ClassId, int Level)> Classes => new (int, int)[]
    {
        (ClassId, Level),
    };

    /// <summary>The chosen portrait. It carries no mechanics.</summary>
    public int Portrait { get; set; }

    /// <summary>The appearance (body) implied by the portrait and the class.</summary>
    public int Appearance => ObjectAppearance.PlayerAppearance(Data, Portrait, ClassId);

    /// <summary>
    /// Indexed Strength, Dexterity, Constitution, Intelligence, Wisdom, Charisma; index 1 feeds
    /// Defense, 2 hit points and 3 the skill points and group picks.
    /// </summary>
    public int[] Abilities { get; } = new int[6];

    /// <summary>Points left to assign; 30 at creation.</summary>
    public int AbilityPoints { get; set; }

    /// <summary>Points left to spend on skills: <see cref="SkillPoints"/> less what the chosen
    /// ranks cost, back to it when a skill is lowered, to zero on Cancel.</summary>
    public int UnspentSkillPoints { get; set; }

    /// <summary>The skill ranks the player has spent so far, indexed by <see cref="Skill"/>.</summary>
    public int[] Skills { get; } = new int[8];

    /// <summary>The feats chosen — class bonus feats, general feats, and the granted set — as
    /// feat ids. Order is meaningless, as on a creature.</summary>
    public IReadOnlyList<int> Feats => _feats;

    /// <summary>The power ids chosen at creation.</summary>
    public IReadOnlyList<int> Powers => _powers;

    /// <summary>The ability scores the class recommends, clamped to 8..18: Strength, Dexterity,
    /// Constitution, Intelligence, Wisdom, Charisma.</summary>
    public int[] RecommendedAbilities()
    {
        TwoDATable classes = Data.Get2DA("classes");
        // A class with no value in a column falls back to 8, and values outside 8..18 are pulled
        // in, so a row of 20 in "str" recommends 18.
        return new[] { "str", "dex", "con", "int", "wis", "cha" }
            .Select(column => Math.Clamp(classes.GetInt(ClassId, column) ?? 8,
                8, 18))
            .ToArray();
    }

    /// <summary>Points the player can spend on skills at level 1
    /// (<see cref="LevelRules.LevelPoints"/>, with the Intelligence score).</summary>
    public int SkillPoints =>
        LevelRules.LevelPoints(Data, ClassId, Level, Level, LevelPointKind.Skill, Abilities[3],
            Rules?.PointsFor(this));

    /// <summary>Whether <paramref name="skill"/> is one of the class's own (<see cref="CharacterCreation.IsClassSkill"/>).</summary>
    public bool IsClassSkill(Skill skill) => CharacterCreation.IsClassSkill(Data, ClassId, skill, _feats.Contains);

    /// <summary>What the next rank in <paramref name="skill"/> costs
    /// (<see cref="CharacterCreation.SkillCost"/>).</summary>
    public int SkillCost(Skill skill) => CharacterCreation.SkillCost(IsClassSkill(skill));

    /// <summary>The level‑1 cap on ranks in <paramref name="skill"/>
    /// (<see cref="CharacterCreation.SkillCap"/>).</summary>
    public int SkillCap(Skill skill) => CharacterCreation.SkillCap(Level, IsClassSkill(skill));

    /// <summary>Opens the skill page: every skill back to untrained, with the full
    /// <see cref="SkillPoints"/> to spend.</summary>
    public void BeginSkills()
    {
        // The ranks are cleared before the points are refilled, so no stale rank keeps a cost that
        // was never charged.
        Array.Clear(Skills);
        UnspentSkillPoints = SkillPoints;
    }

    /// <summary>Spends one rank on <paramref name="skill"/>;
    /// null when raised, else the strref for the page's message.</summary>
    public int? RaiseSkill(Skill skill)
    {
        int cost = SkillCost(skill);
        // Refusal comes first so a capped or unaffordable skill changes neither the rank nor the
        // points.
        if (CharacterCreation.SkillRaiseRefusal(skill, isPC: true, isDroid: false, Skills[(int)skill], SkillCap(skill),
                cost, UnspentSkillPoints, IsClassSkill(skill)) is { } refusal)
            return refusal;
        Skills[(int)skill]++;
        UnspentSkillPoints -= cost;
        return null;
    }

    /// <summary>Takes one rank back from <paramref name="skill"/>.</summary>
    public void LowerSkill(Skill skill)
    {
        // A skill at zero gives nothing back, so points never rise above what was spent.
        if (Skills[(int)skill] <= 0)
            return;
        Skills[(int)skill]--;
        // The refund is the current cost, not the cost paid; a feat change that makes the skill a
        // class skill between raise and lower changes the refund.
        UnspentSkillPoints += SkillCost(skill);
    }

    /// <summary>Spends every available point along the class's recommended ranks: resets first,
    /// so whatever was already placed is undone.</summary>
    public void RecommendSkills()
    {
        // BeginSkills clears the ranks and refills the points, so the recommended ranks are spent
        // from the full level-1 pool.
        BeginSkills();
        UnspentSkillPoints = CharacterCreation.SpendRecommendedSkills(Data, ClassId, Skills,
            UnspentSkillPoints, Level, usable: null, IsClassSkill);
    }

    /// <summary>Drops every rank: untrained at zero, as the page's Cancel leaves the character.</summary>
    public void CancelSkills()
    {
        Array.Clear(Skills);
        UnspentSkillPoints = 0;
    }

    /// <summary>Free feat slots at level 1.</summary>
    public int FeatSlots =>
        LevelRules.LevelPoints(Data, ClassId, Level, Level, LevelPointKind.Feat, 10, Rules?.PointsFor(this));

    /// <summary>The bonus‑feat pool at level 1.</summary>
    public int BonusFeatSlots =>
        LevelRules.LevelPoints(Data, ClassId, Level, Level, LevelPointKind.BonusFeat, 10, Rules?.PointsFor(this));

    /// <summary>How many picks in a general <see cref="FeatGroup"/> this character may take.</summary>
    public int GroupPicks(FeatGroup group) =>
        LevelRules.GroupPicks(group, ClassId, Level, Level, Abilities[3], Rules?.PointsFor(this));

    /// <summary>Records every feat the class grants at creation, returning them, without clearing
    /// the picks already placed.</summary>
    public IReadOnlyList<int> AddGrantedFeats() => AddGrantedFeats(creating: true);

    /// <summary>
    /// Reset uses the plain per-level grants, while the public overload uses the creation set; both
    /// skip feats already taken.
    /// </summary>
    private List<int> AddGrantedFeats(bool creating)
    {
        List<int> granted = (creating ? CharacterCreation.FeatsGrantedAtCreation(Data, ClassId, Level)
                                      : CharacterCreation.FeatsGrantedAt(Data, ClassId, Level)).ToList();
        foreach (int feat in granted)
            AddFeat(feat);
        return granted;
    }

    /// <summary>Takes <paramref name="feat"/>, if not already taken.</summary>
    public void AddFeat(int feat)
    {
        if (!_feats.Contains(feat))
            _feats.Add(feat);
    }

    /// <summary>Drops every chosen feat, the granted ones included.</summary>
    public void ClearFeats() => _feats.Clear();

    /// <summary>Feats filling <paramref name="normalSlots"/> and <paramref name="bonusSlots"/>
    /// (<see cref="CharacterCreation.RecommendedFeats"/>).</summary>
    public List<int> RecommendedFeats(int normalSlots, int bonusSlots) =>
        CharacterCreation.RecommendedFeats(Data, Classes, Abilities, Skills, _feats,
            normalSlots, bonusSlots);

    /// <summary>Back to the Start panel's initial state: every ability at 8, the level‑1 class's
    /// feats, no skills, no powers.</summary>
    public void Reset()
    {
        // Abilities start at 8 with 30 points to place, matching the floor RecommendedAbilities
        // clamps to.
        Array.Fill(Abilities, 8);
        AbilityPoints = 30;
        Array.Clear(Skills);
        UnspentSkillPoints = 0;
        _feats.Clear();
        _powers.Clear();
        // Granted feats are added back after the clear, so Reset never leaves a character without
        // its class's level-1 feats.
        AddGrantedFeats(creating: false);
    }

    /// <summary>One click's worth of creation from nothing: the recommended abilities and
    /// powers, the granted and recommended feats, the general-feat group picks, and the
    /// recommended skills.</summary>
    public void ApplyQuickTemplate()
    {
        Reset();
        // The recommended scores replace the point-buy outright, so no points are left to assign.
        RecommendedAbilities().CopyTo(Abilities, 0);
        AbilityPoints = 0;
        AddGrantedFeats();
        // Powers can be listed more than once across class rows; the check keeps each id once.
        foreach (int power in LevelRules.ClassLevelPowers(Data, Classes))
            if (!_powers.Contains(power))
                _powers.Add(power);
        // Recommended feats are read after the granted feats are in, so they fill the slots around
        // what the class already gives.
        foreach (int feat in RecommendedFeats(FeatSlots, BonusFeatSlots))
            AddFeat(feat);
        FeatSelection.RecommendGroupPicks(this);
        // Skills come last because class skills can depend on feats and the points on
        // Intelligence, both set above.
        RecommendSkills();
    }

    /// <summary>The first level's hit points from the class and Constitution.</summary>
    public int MaxHitPoints => CharacterRules.FirstLevelHitPoints(Data, ClassId, Abilities[2]);

    /// <summary>Defense at creation (<see cref="CharacterCreation.Defense"/>), plus any rule
    /// host's term.</summary>
    public int Defense
    {
        get
        {
            int defense = CharacterCreation.Defense(Data, ClassId, Level, Abilities[1]);
            // The host's term is handed the base defense and added on top of it.
            return Rules is { } rules ? defense + rules.DefenseTerm(this, defense) : defense;
        }
    }

    /// <summary>A saving throw at creation, plus any rule host's term.</summary>
    public int SavingThrow(CharacterRules.Save save)
    {
        int value = CharacterCreation.SavingThrow(Data, ClassId, Level, save, Abilities);
        return Rules is { } rules ? value + rules.SaveTerm(this, save, value) : value;
    }

    /// <summary>The level-1 creature a game opening seeds the start module's player object
    /// from: <see cref="LevelRecord.ForCreation"/>, then everything picked on the Start panel.</summary>
    public CreatureState ToCreatureState()
    {
        LevelRecord record = LevelRecord.ForCreation(Data, ClassId);
        // The record gets copies, so later edits on the panel do not reach the creature's history.
        record.SkillRanks = (int[])Skills.Clone();
        record.SkillPoints = UnspentSkillPoints;
        record.Feats = _feats.ToList();
        record.Powers = _powers.ToList();

        // A throwaway creature carrying only abilities, feats, the class and the level record, so
        // the level rules can compute hit and force points the same way as for a live creature.
        var probe = new CreatureObject(0, "") { IsPC = true };
        Abilities.CopyTo(probe.Abilities, 0);
        probe.Feats.UnionWith(_feats);
        probe.Classes.Add((ClassId, Level));
        probe.LevelHistory.Add(record);

        int hp = LevelRules.MaxHitPoints(Data, probe), fp = LevelRules.MaxForcePoints(Data, probe);
        return new CreatureState
        {
            Name = Name,
            Appearance = Appearance,
            Gender = Gender,
            PortraitId = Portrait,
            SoundSet = SoundSet,
            Abilities = (int[])Abilities.Clone(),
            Skills = (int[])Skills.Clone(),
            SkillPoints = UnspentSkillPoints,

            Feats = _feats.Order().ToList(),
            Classes = [(ClassId, Level)],
            LevelHistory = [record],
            KnownPowers = _powers.Count > 0 ? new() { [ClassId] = _powers.ToList() } : new(),

            GoodEvil = 50,
            CurrentHitPoints = hp, MaxHitPoints = hp,
            CurrentForcePoints = fp, MaxForcePoints = fp,
        };
    }

    IReadOnlyList<(int, int)> IFeatSubject.Classes => Classes;

    IReadOnlyList<int> IFeatSubject.Abilities => Abilities;

    IReadOnlyList<int> IFeatSubject.Skills => Skills;

    IReadOnlyCollection<int> IFeatSubject.Feats => _feats;

    /// <summary>
    /// True because the feat page works from this object's own feat list and may rebuild it when it
    /// opens.
    /// </summary>
    bool IFeatSubject.ClearsFeatsOnOpen => true;

    string IFeatSubject.Tag => "";
}
