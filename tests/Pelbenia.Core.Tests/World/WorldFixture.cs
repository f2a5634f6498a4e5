using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Scripting.Compiler;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>A world over a made-up install holding only the tables the tests read: the global
/// categories, a reputation table where faction 1 is hostile to the player's faction 0, and the
/// appearance and perception ranges a frame reads; the player stands with 10 hit points. Its
/// script functions are the ones <paramref name="nwScript"/> declares (that file's text); <paramref name="files"/>
/// are further install files by name.</summary>
internal sealed class WorldFixture : IDisposable, INssSources
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbenia-world-").FullName;
    private readonly string _nwScript;
    private readonly DirectorySource _files;

    public WorldFixture(string nwScript = "", IReadOnlyDictionary<string, byte[]>? files = null)
    {
        _nwScript = nwScript;
        File.WriteAllText(Path.Combine(_dir, "chitin.key"), "");
        File.WriteAllText(Path.Combine(_dir, "globalcat.2da"), "2DA V2.0\n\nlabel\n");
        File.WriteAllText(Path.Combine(_dir, "repute.2da"), "2DA V2.0\n\nLABEL HOSTILE1\n0 Player 0\n1 Hostile1 100\n");
        File.WriteAllText(Path.Combine(_dir, "appearance.2da"),
            "2DA V2.0\n\nlabel footsteptype perceptiondist sizecategory\n0 Human **** 11 3\n");
        File.WriteAllText(Path.Combine(_dir, "ranges.2da"), "2DA V2.0\n\nlabel primaryrange secondaryrange\n"
            + string.Concat(Enumerable.Range(0, 12).Select(row => $"{row} Range{row} 20 20\n")));
        // The test's own files, over the fixture's of the same name.
        foreach (var (name, bytes) in files ?? new Dictionary<string, byte[]>())
            File.WriteAllBytes(Path.Combine(_dir, name), bytes);
        var resources = new ResourceManager();
        resources.AddSource(_files = new DirectorySource(_dir), ResourcePriority.Override);
        var data = new GameData(GameInstall.Open(_dir, GameKind.K1), resources);
        World = new Pelbenia.Core.World.GameWorld(data, EngineFunctionTable.Parse(nwScript), new Random(1), Log.Add);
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

    /// <summary>Compiles <paramref name="source"/> against the fixture's nwscript.nss, puts it
    /// among the install's files as <paramref name="name"/>.ncs and runs it as
    /// <paramref name="caller"/> (the player when not given).</summary>
    public ScriptValue? Run(string source, uint? caller = null, string name = "test")
    {
        var result = NwScriptCompiler.Compile(Encoding.Latin1.GetBytes(source), name + ".nss", this);
        Assert.True(result.Outcome == NssOutcome.Checked, string.Join("\n", result.Diagnostics));
        AddFile(name + ".ncs", result.Code);
        return World.RunScript(name, caller ?? Player.Id);
    }

    /// <summary>Puts another file among the install's files.</summary>
    public void AddFile(string name, byte[] data)
    {
        File.WriteAllBytes(Path.Combine(_dir, name), data);
        _files.Rescan();
    }

    public byte[] ReadInclude(string fileName) => null!;

    public byte[] ReadNwScript() => Encoding.Latin1.GetBytes(_nwScript);

    public void Dispose() => Directory.Delete(_dir, true);
}
