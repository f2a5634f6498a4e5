/*
 * Holds the hit points, saves, plot flag, last-hostile record and trap and lock fields shared by
 * doors and placeables, and fills them from GFF structs. A derived class supplies TemplatePlot,
 * which Plot uses until an instance value is set. LoadHitPoints and LoadTrapFields read fields
 * with defaults. LoadTrapFields always writes the tint, so LoadTint must run after it for the
 * instance's tint to win.
 */
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

// The part common to the instances that carry hit points, saving throws and traps:
// placeables and doors.
public abstract class SituatedObject : GameObject
{
    /// <summary>
    /// Seeds both maximum and current hit points; DoorObject passes 1, so a door whose struct lacks
    /// HP fields stays at 1 of 1.
    /// </summary>
    protected SituatedObject(uint id, ObjectKind kind, string tag, int defaultHitPoints) : base(id, kind, tag)
    {
        HitPoints = defaultHitPoints;
        CurrentHitPoints = defaultHitPoints;
    }

    public int HitPoints { get; set; }
    public int CurrentHitPoints { get; set; }
    public int Hardness { get; set; }
    public int Fortitude { get; set; }
    public int Reflex { get; set; }
    public int Will { get; set; }

    // Template default + instance override.
    public bool Plot
    {
        // A null _plot means no instance override; once set, even false hides a template true, and
        // nothing resets it to null.
        get => _plot ?? TemplatePlot;
        set => _plot = value;
    }
    private bool? _plot;

    /// <summary>
    /// DoorObject answers from its template's Plot, and false when it has no template.
    /// </summary>
    protected abstract bool TemplatePlot { get; }


    public bool MinOneHP { get; set; }


    // Dead when not plot-flagged and its hit points are spent.
    public bool IsDead => !Plot && CurrentHitPoints < 1;
    public bool DeathApplied { get; internal set; }


    // The last hostiles' roles for the scripts.
    public GameObject LastAttacker { get; set; }
    public GameObject LastDamager { get; set; }
    public GameObject LastKiller { get; set; }
    public GameObject LastHostileActor { get; set; }

    /// <summary>Who last unlocked it, for its OnUnlock event.</summary>
    public uint LastUnlocker { get; set; } = GameWorld.Invalid;

    // ---- trap model ----
    public bool TrapFlag { get; set; }
    public int TrapType { get; set; } = 255;
    public bool TrapDetectable { get; set; }
    public bool TrapDisarmable { get; set; }
    public bool TrapOneShot { get; set; }
    public int TrapDetectDC { get; set; }
    public int TrapDisarmDC { get; set; }
    /// <summary>
    /// Any nonzero byte counts as not blastable.
    /// </summary>
    public bool NotBlastable => NotBlastableByte != 0;
    public int NotBlastableByte { get; set; }
    public int OpenLockDiff { get; set; } = 4;       // 'OpenLockDiff'
    public int OpenLockDiffMod { get; set; }         // 'OpenLockDiffMod'
    public int PCLevelAtSpawn { get; set; }
    public int TrapSetterRank { get; set; }          // 'OwnerDemolitions'
    public uint LastTrapTriggerer { get; set; } = GameWorld.Invalid;
    public uint LastTrapDisarmer { get; set; } = GameWorld.Invalid;
    public uint BlastMine { get; set; } = GameWorld.Invalid;
    public bool UseTweakColor { get; set; }
    public uint TweakColor { get; set; }

    // The instance's tint fields override the template's, where present.
    internal void LoadTint(GffStruct instance)
    {
        // Contains guards keep the template's values when the instance struct leaves a tint field
        // out.
        if (instance.Contains("UseTweakColor")) UseTweakColor = instance.GetBool("UseTweakColor", false);
        if (instance.Contains("TweakColor")) TweakColor = (uint)instance.GetInteger("TweakColor", 0L);
    }

    internal void LoadHitPoints(GffStruct s, bool clamp)
    {
        // Hit points fall back to the values already held. With clamp, HP 10 and CurrentHP 15
        // gives current 10; without clamp it stays 15.
        HitPoints = s.GetInt("HP", HitPoints);
        CurrentHitPoints = s.GetInt("CurrentHP", CurrentHitPoints);
        if (clamp && CurrentHitPoints > HitPoints) CurrentHitPoints = HitPoints;
        // Unlike hit points, hardness, the saves and Min1HP reset to their defaults when absent.
        Hardness = s.GetInt("Hardness", 0);
        Fortitude = s.GetInt("Fort", 0);
        Reflex = s.GetInt("Ref", 0);
        Will = s.GetInt("Will", 0);
        MinOneHP = s.GetBool("Min1HP", false);
    }

    internal void LoadTrapFields(GffStruct s)
    {
        // Doors default detectable/disarmable/oneShot to true, everything else to false.
        bool doorType = Kind == ObjectKind.Door;
        TrapFlag = s.GetBool("TrapFlag", false);
        TrapType = s.GetInt("TrapType", 255);
        TrapDetectable = s.GetBool("TrapDetectable", doorType);
        TrapDisarmable = s.GetBool("TrapDisarmable", doorType);
        TrapOneShot = s.GetBool("TrapOneShot", doorType);
        TrapDetectDC = s.GetInt("TrapDetectDC", 0);
        // The disarm DC is read from the label "DisarmDC", not "TrapDisarmDC".
        TrapDisarmDC = s.GetInt("DisarmDC", 0);
        NotBlastableByte = s.GetInt("NotBlastable", 0);
        OpenLockDiff = s.GetInt("OpenLockDiff", 4);
        OpenLockDiffMod = s.GetInt("OpenLockDiffMod", 0);
        PCLevelAtSpawn = s.GetInt("PCLevelAtSpawn", 0);
        TrapSetterRank = s.GetInt("OwnerDemolitions", 0);
        // These two lines overwrite any tint set earlier, with false and 0 when the fields are
        // absent.
        UseTweakColor = s.GetBool("UseTweakColor", false);
        TweakColor = (uint)s.GetInteger("TweakColor", 0L);
    }
}
