using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.World;

/// <summary>The player's editable state in a scenario document: character sheet, inventory,
/// equipment and the globals the save carries.</summary>
public sealed class ScenarioPlayer
{
    /// <summary>Script slots, name -> resref.</summary>
    public Dictionary<string, string>? Scripts { get; set; }
    public string? Class { get; set; }
    public List<ScenarioItem> Inventory { get; set; } = new();
    public Dictionary<string, ScenarioItem> Equipment { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int? Appearance { get; set; }
    public int? Portrait { get; set; }
    public int? Gender { get; set; }
    /// <summary>
    /// Order matters: callers index the six abilities by position.
    /// </summary>
    public int[]? Abilities { get; set; }             // 6 entries: Str, Dex, Con, Int, Wis, Cha
    /// <summary>Skill ranks; null when the save stores none.</summary>
    public int[]? Skills { get; set; }
    /// <summary>Feat ids; null when the save stores none.</summary>
    public List<int>? Feats { get; set; }
    public int? Alignment { get; set; }
    public int? SoundSet { get; set; }
    public int? SkillPoints { get; set; }              // unspent skill points
    public int? AiStyle { get; set; }
    public bool? StealthMode { get; set; }
    public bool? MinOneHP { get; set; }
    public bool? Plot { get; set; }
    public int? HitPoints { get; set; }               // saved current hit points
    public int? MaxHitPoints { get; set; }            // saved hit-point ceiling
    public int? ForcePoints { get; set; }
    /// <summary>Editor-only marker: HitPoints/MaxHitPoints hold percent offsets onto the stat columns
    /// instead of absolute figures. -200..200.</summary>
    public bool PointsRelative { get; set; }
    // maximum/progression block
    public int? BaseHitPoints { get; set; }
    public int? BaseForcePoints { get; set; }
    public int? BonusForcePoints { get; set; }
    public List<ScenarioClass> Classes { get; set; } = new(); // class ids/levels/forcepowers
    public List<LevelRecord> Levels { get; set; } = new();
    // global values; null when the save holds none
    public int? Experience { get; set; }
    public int? Gold { get; set; }
    public int? Components { get; set; }
    public int? Chemicals { get; set; }
}

public sealed class ScenarioClass
{
    public int Class { get; set; }
    /// <summary>
    /// Defaults to 1 so a class added without a level is never level 0.
    /// </summary>
    public int Level { get; set; } = 1;
    public List<int> Powers { get; set; } = new();   // force power ids
}

public sealed class ScenarioParty
{
    /// <summary>Available party members keyed by template index.</summary>
    public Dictionary<int, string> Available { get; set; } = new();
    /// <summary>Member template indices, leader slot included.</summary>
    public List<int> Members { get; set; } = new();
    /// <summary>The leader's template index; -1 when none.</summary>
    public int Leader { get; set; } = -1;
    /// <summary>Per-member flags, keyed by template index.</summary>
    public Dictionary<int, ScenarioNpc> Npcs { get; set; } = new();
}

public sealed class ScenarioNpc
{
    public bool? MinOneHP { get; set; }
    public bool? Plot { get; set; }
}

public sealed class ScenarioObject
{
    public string Tag { get; set; } = "";
    /// <summary>
    /// Zero-based choice among objects sharing the tag, so the same tag can address more than one
    /// object.
    /// </summary>
    public int Nth { get; set; }   // which same-tag match this edits
    /// <summary>placeable | door | sound | trigger | encounter | waypoint | camera.</summary>
    public string Kind { get; set; } = "";
    public Dictionary<int, bool> LocalBooleans { get; set; } = new();
    public Dictionary<int, int> LocalNumbers { get; set; } = new();
    public int? HitPoints { get; set; }
    /// <summary>Editor-only marker, the player's PointsRelative's shape: HitPoints holds a percent
    /// offset instead of an absolute figure. Left out of the file while false.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HitPointsRelative { get; set; }
    public int? Faction { get; set; }
    public int? DetectMode { get; set; }
    public bool? MinOneHP { get; set; }
    public bool? Plot { get; set; }
    public List<ScenarioItem>? Inventory { get; set; }
    public bool? Locked { get; set; }
    public bool? Open { get; set; }
    /// <summary>
    /// Not nullable: false means keep the object, and it is always written.
    /// </summary>
    public bool Destroy { get; set; }
    public float[]? Position { get; set; }
    public string? RunScript { get; set; }
}
