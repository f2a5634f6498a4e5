using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>A spawn point read from the encounter's SpawnPointList: a Position and Orientation.</summary>
public readonly record struct EncounterSpawnPoint(Vector3 Position, float Orientation);

/// <summary>An area-placed spawner: a geometry polygon, a creature list keyed by CR, respawn
/// counters, activation list and difficulty.</summary>
public sealed class EncounterObject : GameObject
{
    /// <summary>
    /// Internal counters used while spawning. They are not read from the GFF here.
    /// </summary>
    internal int SpawnPointCounter;
    internal int SpawnPointQuota;
    internal int SpawnPointIndex;

    public EncounterObject(uint id, string tag) : base(id, ObjectKind.Encounter, tag) {}

    /// <summary>Active — whether the encounter is enabled (GFF <c>Active</c>).</summary>
    public bool Active { get; set; } = true;
    /// <summary>Reset — whether the encounter resets (GFF <c>Reset</c>).</summary>
    public bool Reset { get; set; }
    /// <summary>ResetTime — seconds before a reset (GFF <c>ResetTime</c>).</summary>
    public int ResetTime { get; set; } = 60;
    /// <summary>Respawns — how many spawnings are allowed (GFF <c>Respawns</c>).</summary>
    public int Respawns { get; set; }
    /// <summary>SpawnOption — how creatures are chosen for a spawn (GFF <c>SpawnOption</c>).</summary>
    public int SpawnOption { get; set; }
    /// <summary>MaxCreatures — the creature limit (GFF <c>MaxCreatures</c>).</summary>
    public int MaxCreatures { get; set; } = 8;
    /// <summary>RecCreatures — the recommended number of creatures (GFF <c>RecCreatures</c>).</summary>
    public int RecCreatures { get; set; } = 2;
    /// <summary>PlayerOnly — whether the encounter creates creatures for player characters only (GFF <c>PlayerOnly</c>).</summary>
    public bool PlayerOnly { get; set; }
    /// <summary>Faction — the faction spawned creatures get (GFF <c>Faction</c>).</summary>
    public int Faction { get; set; } = 1;
    /// <summary>Difficulty — the encounter's difficulty value, taken from the encdifficulty
    /// table when it is available (GFF <c>Difficulty</c> otherwise).</summary>
    public int Difficulty { get; set; }
    /// <summary>DifficultyIndex — the encdifficulty row the difficulty comes from (GFF <c>DifficultyIndex</c>).</summary>
    public int DifficultyIndex { get; set; } = -1;

    /// <summary>Outline — the geometry polygon, offset by the area origin (GFF <c>Geometry</c>).
    /// Empty until the area reads the GFF.</summary>
    public Vector3[] Outline { get; private set; } = [];
    /// <summary>Polygon — the (X, Y) the intersection tests actually use (drops Z).</summary>
    public Vector2[] Polygon { get; private set; } = [];

    /// <summary>Creatures — the encounter's spawn list, kept sorted by CR, descending (GFF <c>CreatureList</c>).</summary>
    public List<EncounterCreature> Creatures { get; } = [];
    /// <summary>SpawnPointList — the stored spawn points.</summary>
    public List<EncounterSpawnPoint> SpawnPoints { get; } = [];
    /// <summary>AreaListMaxSize — how many entries the activation list keeps at most.</summary>
    public int AreaListMaxSize { get; set; } = 16;
    /// <summary>ActivationList — the object ids read from GFF <c>AreaList</c>.</summary>
    public List<uint> ActivationList { get; } = [];
    /// <summary>The pending spawn list — saved as (SpawnResRef, SpawnCR) pairs
    /// (GFF <c>SpawnList</c>).</summary>
    public List<(string ResRef, float Cr)> SpawnList { get; } = [];

    public Vector2 BoundsMin { get; private set; }       // bounding box of the polygon
    public Vector2 BoundsMax { get; private set; }
    public float MinPoints { get; private set; }         // points of the weakest creature in the list
    public int NumberSpawned { get; set; }
    /// <summary>Started — whether the encounter has started (GFF <c>Started</c>).</summary>
    public bool Started { get; set; }
    /// <summary>Exhausted — the stored exhaustion flags (GFF <c>Exhausted</c>).</summary>
    public byte Exhausted { get; set; }
    /// <summary>CurrentSpawns — how many spawnings have happened so far (GFF <c>CurrentSpawns</c>).</summary>
    public int CurrentSpawns { get; set; }
    public float Pool { get; set; }
    /// <summary>SpawnPoolActive — the live spawn budget (GFF <c>SpawnPoolActive</c>).</summary>
    public float SpawnPoolActive { get; set; }
    /// <summary>AreaPoints — GFF <c>AreaPoints</c>.</summary>
    public float AreaPoints { get; set; }
    public int SpawnLevel { get; set; }
    /// <summary>LastSpawn — the day and time of the last spawn (GFF <c>LastSpawnDay</c>/<c>LastSpawnTime</c>).</summary>
    public (uint, uint) LastSpawn { get; set; }
    /// <summary>LastHeartbeat — the day and time of the last heartbeat
    /// (GFF <c>HeartbeatDay</c>/<c>HeartbeatTime</c>).</summary>
    public (uint, uint) LastHeartbeat { get; set; }
    /// <summary>CustomScriptId — a per-encounter script id (GFF <c>CustomScriptId</c>).</summary>
    public int CustomScriptId { get; set; }
    internal bool Qualified { get; set; }

    /// <summary>True when the encounter's geometry contains the point (horizontal).</summary>
    public bool Contains(Vector2 point) =>
        Polygon.Length != 0 && Transitions.PolygonContains(Polygon.AsSpan(), point);

    /// <summary>True when the horizontal segment between the points crosses the geometry's
    /// ring, so an encounter activates as the party walks past it.</summary>
    public bool Crosses(Vector2 from, Vector2 to) =>
        Polygon.Length != 0 && Transitions.SegmentCrossesPolygon(Polygon.AsSpan(), from, to);

    public void SetOutline(Vector3[] outline)
    {
        Outline = outline;
        // Z is dropped here, so the containment and crossing tests work only in the horizontal
        // plane.
        Polygon = [.. outline.Select(v => new Vector2(v.X, v.Y))];
        // An empty outline gives zero bounds instead of calling Min on an empty sequence, which
        // would throw.
        if (Polygon.Length == 0)
        {
            BoundsMax = BoundsMin = default;
            return;
        }

        // Axis-aligned bounds. For example, the points (1,5), (4,2) and (3,7) give min (1,2) and
        // max (4,7).
        BoundsMin = new Vector2(Polygon.Min(p => p.X), Polygon.Min(p => p.Y));
        BoundsMax = new Vector2(Polygon.Max(p => p.X), Polygon.Max(p => p.Y));
    }

    /// <summary>Sets the spawn list: each entry the creature's resref (SpawnResRef), its CR
    /// (SpawnCR), and whether only one creature of it can spawn (SingleSpawn). Kept ordered by CR,
    /// biggest CR first, so the minimum points is the last entry's.</summary>
    public void SetCreatures(IEnumerable<(string ResRef, float Cr, bool SingleSpawn)> entries, Func<float, float> pointsFromCR)
    {
        // Entries without a guaranteed count get 0.
        SetCreatures(entries.Select(e => (e.ResRef, e.Cr, e.SingleSpawn, GuaranteedCount: 0)), pointsFromCR);
    }

    /// <summary>SetCreatures with a guaranteed count for each entry.</summary>
    public void SetCreatures(IEnumerable<(string ResRef, float Cr, bool SingleSpawn, int GuaranteedCount)> entries, Func<float, float> pointsFromCR)
    {
        Creatures.Clear();
        // OrderByDescending is a stable sort, so entries with equal CR keep the order they were
        // given in.
        foreach ((string resRef, float cr, bool single, int guaranteed) in entries.OrderByDescending(e => e.Cr))
        {
            Creatures.Add(new EncounterCreature(resRef, cr, single, pointsFromCR(cr)) { GuaranteedCount = guaranteed });
        }

        // The last entry has the lowest CR, so its points are the minimum if pointsFromCR rises
        // with CR. An empty list gives 0.
        MinPoints = Creatures.Count > 0 ? Creatures[^1].Points : 0;
    }

    /// <summary>Clears the used/visited marks of every creature in the list.</summary>
    public void ClearMarks()
    {
        foreach (EncounterCreature creature in Creatures)
        {
            creature.Used = false;
            creature.Visited = false;
        }
    }

    internal void LoadSettings(GameWorld world, GffStruct s)
    {
        Active = s.GetInt("Active", 1) != 0;
        Reset = s.GetInt("Reset", 0) != 0;
        ResetTime = s.GetInt("ResetTime", 60);
        Respawns = s.GetInt("Respawns", 0);
        SpawnOption = s.GetInt("SpawnOption", 0);
        MaxCreatures = s.GetInt("MaxCreatures", 8);
        RecCreatures = s.GetInt("RecCreatures", 2);
        PlayerOnly = s.GetInt("PlayerOnly", 0) != 0;
        // Faction is read as the wider integer type and then narrowed to int.
        Faction = (int)s.GetInteger("Faction", 1);

        // the encdifficulty row's "value" column decides; without the table the stored
        // difficulty is used
        DifficultyIndex = s.GetInt("DifficultyIndex", -1);
        TwoDATable? table = world.Data.TryGet2DA("encdifficulty");
        // When the table exists but the index is out of range or the cell is not an integer,
        // Difficulty keeps its previous value. The stored GFF value is not used as a fallback.
        if (table != null)
        {
            if (DifficultyIndex >= 0 && DifficultyIndex < table.RowCount &&
                table.GetInt(DifficultyIndex, "value") is int value)
            {
                Difficulty = value;
            }
        }
        else
        {
            Difficulty = s.GetInt("Difficulty", 0);
        }

        // A missing localized name becomes an empty string rather than null.
        Name = s.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "";

        // CreatureList entries are re-sorted by CR, so the order in the file is not kept.
        SetCreatures(s.GetList("CreatureList").Select(c => (c.GetString("ResRef", ""),
            c.GetFloat("CR", 0), c.GetInt("SingleSpawn", 0) != 0, c.GetInt("GuaranteedCount", 0))), world.EncounterPoints);
    }

    internal void LoadSpawnPoints(GffStruct s)
    {
        SpawnPoints.Clear();
        foreach (GffStruct point in s.GetList("SpawnPointList"))
        {
            SpawnPoints.Add(new EncounterSpawnPoint(
                new Vector3(point.GetFloat("X"), point.GetFloat("Y"), point.GetFloat("Z")),
                point.GetFloat("Orientation")));
        }
    }

    /// <summary>
    /// Every vertex is shifted by the area origin before the bounds are computed.
    /// </summary>
    internal void LoadGeometry(GffStruct s, Vector3 origin) =>
        SetOutline(s.GetList("Geometry").Select(v => origin + new Vector3(
            v.GetFloat("X"), v.GetFloat("Y"), v.GetFloat("Z"))).ToArray());

    internal void LoadRunTime(GffStruct s)
    {
        NumberSpawned = s.GetInt("NumberSpawned", 0);
        LastHeartbeat = ((uint)s.GetInteger("HeartbeatDay"), (uint)s.GetInteger("HeartbeatTime"));
        LastSpawn = ((uint)s.GetInteger("LastSpawnDay"), (uint)s.GetInteger("LastSpawnTime"));
        Started = s.GetInt("Started", 0) != 0;
        Exhausted = (byte)s.GetInt("Exhausted", 0);
        CurrentSpawns = s.GetInt("CurrentSpawns", 0);
        SpawnPoolActive = s.GetFloat("SpawnPoolActive", 0);
        // Missing LastEntered and LastLeft fields default to the 0x7F000000 sentinel. The LastLeft
        // field goes into LastExited.
        LastEntered = (uint)s.GetInteger("LastEntered", 0x7F000000L);
        LastExited = (uint)s.GetInteger("LastLeft", 0x7F000000L);
        CustomScriptId = s.GetInt("CustomScriptId", 0);
        AreaListMaxSize = s.GetInt("AreaListMaxSize", 16);
        AreaPoints = s.GetFloat("AreaPoints", 0);
        // These lists are cleared first, so reloading the same struct replaces the entries instead
        // of adding to them.
        ActivationList.Clear();
        foreach (GffStruct area in s.GetList("AreaList"))
        {
            ActivationList.Add((uint)area.GetInteger("AreaObject"));
        }

        SpawnList.Clear();
        foreach (GffStruct spawn in s.GetList("SpawnList"))
        {
            SpawnList.Add((spawn.GetString("SpawnResRef", ""), spawn.GetFloat("SpawnCR", 0)));
        }
    }
}
