namespace Pelbenia.Core.World;

/// <summary>
/// The mod rule hooks a <see cref="NewCharacter"/> runs on the Start panel: the world whose rule
/// scripts answer, and the creature the scripts are told of, which stands for the new character.
/// Each term is 0 (each count the stock one) when no script is hooked.
/// </summary>
public sealed class ChargenRuleHost
{
    public ChargenRuleHost(GameWorld world, CreatureObject creature)
    {
        World = world;
        Creature = creature;
    }

    public GameWorld World { get; }

    /// <summary>The creature the scripts read; it carries the character's picks so far.</summary>
    public CreatureObject Creature { get; }

    /// <summary>The <c>LevelUpPoints</c> hook of a level-1 character on the creation path.</summary>
    public LevelPointsFor PointsFor(NewCharacter character)
    {
        Carry(character);
        return new LevelPointsFor(World, Creature, NewCharacter.Level, LevelPointPath.Creation);
    }

    /// <summary>The term a Defense script adds to the creation defense.</summary>
    public int DefenseTerm(NewCharacter character, int defense)
    {
        Carry(character);
        return ModRuleTerms.Defense(World, Creature, defense);
    }

    /// <summary>The term a SavingThrow script adds to a creation save, as on the sheet.</summary>
    public int SaveTerm(NewCharacter character, CharacterRules.Save save, int value)
    {
        Carry(character);
        return ModRuleTerms.Save(World, Creature, CharacterScreenRules.SaveKind(save), value, true);
    }

    /// <summary>Copies the abilities, the class and the feats picked so far onto the creature.</summary>
    private void Carry(NewCharacter character)
    {
        character.Abilities.CopyTo(Creature.Abilities, 0);
        Creature.Classes.Clear();
        Creature.Classes.AddRange(character.Classes);
        Creature.Feats.Clear();
        Creature.Feats.UnionWith(character.Feats);
    }
}
