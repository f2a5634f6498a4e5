using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Tests.GameWorld;

/// <summary>A world over a made-up install holding only the tables the tests read: the global
/// categories, a reputation table where faction 1 is hostile to the player's faction 0, and the
/// appearance and perception ranges a frame reads; the player stands with 10 hit points.</summary>
internal sealed class WorldFixture : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbenia-world-").FullName;

    public WorldFixture()
    {
        File.WriteAllText(Path.Combine(_dir, "chitin.key"), "");
        File.WriteAllText(Path.Combine(_dir, "globalcat.2da"), "2DA V2.0\n\nlabel\n");
        File.WriteAllText(Path.Combine(_dir, "repute.2da"), "2DA V2.0\n\nLABEL HOSTILE1\n0 Player 0\n1 Hostile1 100\n");
        File.WriteAllText(Path.Combine(_dir, "appearance.2da"),
            "2DA V2.0\n\nlabel footsteptype perceptiondist sizecategory\n0 Human **** 11 3\n");
        File.WriteAllText(Path.Combine(_dir, "ranges.2da"), "2DA V2.0\n\nlabel primaryrange secondaryrange\n"
            + string.Concat(Enumerable.Range(0, 12).Select(row => $"{row} Range{row} 20 20\n")));
        var resources = new ResourceManager();
        resources.AddSource(new DirectorySource(_dir), ResourcePriority.Override);
        var data = new GameData(GameInstall.Open(_dir, GameKind.K1), resources);
        World = new Pelbenia.Core.World.GameWorld(data, EngineFunctionTable.Parse(""), new Random(1), Log.Add);
        Player = World.Add(id => new CreatureObject(id, "player"));
        Player.MaxHitPoints = Player.CurrentHitPoints = 10;
        World.Player = Player;
    }

    public Pelbenia.Core.World.GameWorld World { get; }

    public CreatureObject Player { get; }

    /// <summary>What the world logged.</summary>
    public List<string> Log { get; } = [];

    /// <summary>A creature of the hostile faction.</summary>
    public CreatureObject Enemy(string tag = "enemy")
    {
        var enemy = World.Add(id => new CreatureObject(id, tag));
        enemy.Faction = 1;
        enemy.MaxHitPoints = enemy.CurrentHitPoints = 10;
        return enemy;
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
