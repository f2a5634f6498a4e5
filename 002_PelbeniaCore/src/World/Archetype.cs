namespace Pelbenia.Core.World;

/// <summary>
/// One feat a basic archetype grants with its candidate set.
/// <see cref="Feat"/> names the pick a basic character takes; a set with
/// two or more readings is a default the player may override from the feat
/// screen.
/// </summary>
/// <param name="Jedi">Null when the set is force-wide (Force Sensitive, Force Training);
/// otherwise the force-side the set belongs to — an archetype only sees its own side's.</param>
/// <param name="ClassList">Also draws from the archetype's class list
/// (General Feats, Base Attack Bonus feats).</param>
public sealed record ArchetypeFeat(
    int Feat, bool? Jedi, bool ClassList)
{
    /// <summary>
    /// A null side matches both Jedi and non-Jedi characters. Otherwise the side must match
    /// exactly: Jedi = false passes ForJedi(false) and fails ForJedi(true).
    /// </summary>
    public bool ForJedi(bool jedi) => Jedi is null || Jedi == jedi;
}

/// <summary>
/// One individual archetype from archetype.2da. The archetype preselects.
/// </summary>
/// <param name="MainStat">Main ability score.</param>
/// <param name="SecondStat">Second ability score when the game names one.</param>
/// <param name="Skills">Skill entry ids, -1 slots removed (+1 ranks, class
/// skill, or swapped out against an inability).</param>
/// <param name="Feats">Fixed and pick-one feat grants with candidate sets.</param>
/// <param name="LightPowers">Force-power entry ids offered by the Light Side
/// row (Jedi).</param>
/// <param name="DarkPowers">Same for the Dark Side row.</param>
public sealed record Archetype(
    string Id, string Name, string Description, int? DescriptionStrRef,
    Ability MainStat, string JediId,
    IReadOnlyList<int> Skills,
    IReadOnlyList<ArchetypeFeat> Feats,
    IReadOnlyList<int> LightPowers,
    IReadOnlyList<int> DarkPowers,
    Ability? SecondStat = null);

/// <summary>
/// The per-choice inputs read off the character sheet,
/// given by the caller: which archetype, the six scores before it applies
/// (Strength..Charisma), and the chosen base class (class.2da id).
/// </summary>
public sealed record ArchetypeChoice(
    string Archetype, IReadOnlyList<int> Scores, int? Class);
