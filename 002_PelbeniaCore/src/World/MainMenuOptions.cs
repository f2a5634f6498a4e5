using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>The options captured around the main menu's load - TSL only.</summary>
public static class MainMenuOptions
{
    /// <summary>The global holding the Sith Lord choice.</summary>
    public const string SithLordGlobal = "GBL_MAIN_SITH_LORD";

    /// <summary>
    /// The load's two saves, with the leader read from the world - the look is saved only for the main character
    /// or once the game was completed more than twice.
    /// </summary>
    public static void Capture(GameOptions options, GameWorld world)
    {
        if (options.GameKind != GameKind.TSL) return;
        var leader = world.Leader;
        Capture(options, world.Globals.GetNumber(SithLordGlobal), leader is not null ? LookOf(world.Data, leader) : null,
            leader is not null && LevelRules.IsMainCharacter(leader));
    }

    /// <summary>
    /// The two saves in isolation: the Sith Lord global first, then the leader's look.
    /// </summary>
    public static void Capture(GameOptions options, int sithLordGlobal, MainMenuLook? leaderLook, bool leaderPlayerCreated)
    {
        if (options.GameKind != GameKind.TSL) return;
        // The Sith Lord global is saved unconditionally in TSL, even when the look is not.
        options.Game.CurSithLord = sithLordGlobal;
        // A look is needed, and either a player-made leader or GameCompleted of at least 3.
        if (leaderLook is { } look && (leaderPlayerCreated || options.Game.GameCompleted > 2))
            options.Game.MainMenuLook = look;
    }

    /// <summary>The creature's look: gender, appearance, the armor's body variation and the texture variation.</summary>
    public static MainMenuLook LookOf(GameData data, CreatureObject creature)
    {
        int body = 0, texture = creature.TextureVariation;
        // Equipment slot 1 is read as the armor. Without armor, body stays 0 and the creature's
        // own texture variation is used.
        if (creature.Equipment.TryGetValue(InventorySlots.Body, out var armor))
        {
            // the armor's body variation letter, 'a' being 1 - 0 when there is none
            var bodyVariation = data.Get2DA("baseitems").GetString(armor.BaseItem, "bodyvar");
            // Only a single-character value counts, case-insensitively. "B" and "b" both give 2,
            // and longer or empty values leave 0.
            if (bodyVariation is { Length: 1 }) body = char.ToLowerInvariant(bodyVariation[0]) - 'a' + 1;
            texture = armor.TextureVariation;
        }
        return new MainMenuLook(creature.Gender, creature.AppearanceType, body, texture);
    }
}
