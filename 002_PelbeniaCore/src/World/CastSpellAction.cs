using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// The `Action` a running cast queues on its caster: while the action is in
/// the queue the cast is alive.
/// </summary>
public sealed class CastSpellAction : CreatureAction
{
    private SpellCast _cast;

    public CastSpellAction(SpellCast cast)
    {
        _cast = cast;
        // ElapsedMs starts at -1 so Started stays false until the action begins charging; an
        // unstarted cast saves no progress labels.
        ElapsedMs = -1f;
        Anim = "";
        // A new cast counts as having conjure cleanup pending, so it is clearable until that
        // cleanup runs.
        ConjureEndPending = true;
    }

    /// <summary>
    /// The sign bit, OR-ed into the path-type parameter on save; path-type values must not use this
    /// bit or Instant's bit, or they will read back as flags.
    /// </summary>
    internal const int FakeFlag = -2147483648;
    /// <summary>
    /// Bit 30, OR-ed into the same path-type parameter beside the sign bit.
    /// </summary>
    internal const int InstantFlag = 0x40000000;

    internal const string ElapsedLabel = "BrElapsedMs";
    internal const string PaidLabel = "BrPaid";
    internal const string ConjureLabel = "BrConjEndPend";
    internal const string SentLabel = "BrSent";

    internal override int ActionId => GameWorld.ActionCastSpell;
    internal override uint TargetObject => _cast.Target?.Id ?? Scripting.ScriptObjects.Invalid;

    public SpellCast Cast => _cast;

    // Schema: %i,i,i,i,i,o,f,f,f,i,i,i.
    // Fake and Instant share the path-type slot's high bits; the low bits are
    // the engine's own path-type value.
    internal override SavedAction Save(GameWorld world) => Node(GameWorld.ActionCastSpell, ProgressLabels(world),
        ActionParameter.Int(_cast.Spell), ActionParameter.Int(_cast.ClassSlot),
        ActionParameter.Int(_cast.DomainLevel), ActionParameter.Int(_cast.MetaMagic),
        ActionParameter.Int(_cast.Spontaneous == true ? 1 : 0), ActionParameter.Object(_cast.Target?.Id ?? Scripting.ScriptObjects.Invalid),
        ActionParameter.Float(_cast.Point.X), ActionParameter.Float(_cast.Point.Y),
        ActionParameter.Float(_cast.Point.Z),
        ActionParameter.Int(_cast.PathType | (_cast.Fake ? FakeFlag : 0) | (_cast.Instant ? InstantFlag : 0)),
        ActionParameter.Int(_cast.Feat), ActionParameter.Int(_cast.CasterLevel));

    // The run-state labels a started cast rides beyond its params. A
    // not-yet-started cast rides bare, like any other action entry.
    private IReadOnlyList<GffField> ProgressLabels(GameWorld world)
        => Started
            ? new[]
            {
                new GffField(ElapsedLabel, GffFieldType.Int, (int)ElapsedMs),
                new GffField(PaidLabel, GffFieldType.Byte, (byte)(Paid ? 1 : 0)),
                new GffField(ConjureLabel, GffFieldType.Byte, (byte)(ConjureEndPending ? 1 : 0)),
                new GffField(SentLabel, GffFieldType.Byte, (byte)(Sent ? 1 : 0)),
            }
            : Array.Empty<GffField>();

    internal void RestoreProgress(SavedAction node)
    {
        // A save with no elapsed label came from a cast that had not started; ResumeMs and
        // SavedConjureEndPending stay null so the cast starts fresh.
        if (!node.HasExtra(ElapsedLabel)) return;
        // Clamped at 0 so a negative stored value cannot resume the cast as not yet started.
        ResumeMs = Math.Max(0, node.ExtraInt(ElapsedLabel));
        Paid = node.ExtraInt(PaidLabel) != 0;
        Sent = node.ExtraInt(SentLabel) != 0;
        // A missing conjure label defaults to 1, so a restored cast keeps its cleanup pending
        // rather than skipping it.
        SavedConjureEndPending = node.ExtraInt(ConjureLabel, 1L) != 0;
    }

    internal bool Paid;

    /// <summary>The progress a loaded cast resumes from: its elapsed time and
    /// its conjure-end flag, null when the cast was not restored.</summary>
    internal float? ResumeMs;
    internal bool? SavedConjureEndPending;

    /// <summary>Charge, cast, and catch delays for a conjure, in milliseconds.</summary>
    internal float ConjureMs;
    internal float CastMs;
    internal float CatchMs;

    /// <summary>The clip names a conjure swept.</summary>
    internal string Anim;

    /// <summary>A conjure cleanup flag: false once the cleanup has run.</summary>
    internal bool ConjureEndPending;

    /// <summary>One hit's in-flight time.</summary>
    internal int FlightMs;

    /// <summary>Ambient cast-clip state: the cast-family clip a creature has
    /// running and whether it loops.</summary>
    internal int? ClipId;
    internal bool ClipLoops;

    /// <summary>ElapsedMs is -1 until the action starts charging.</summary>
    public float ElapsedMs { get; internal set; }
    public bool Started => ElapsedMs >= 0;

    /// <summary>True once the projectile or the target effect is out — the cast
    /// stops being clearable then, since a send does not revert.</summary>
    public bool Sent { get; internal set; }

    /// <summary>Whether a conjure's cleanup is still pending.</summary>
    public bool Clearable => ConjureEndPending;

    /// <summary>
    /// Completion is decided by the world's spell-cast update; the action itself keeps only the
    /// state.
    /// </summary>
    public override bool Update(GameWorld world, CreatureObject creature, float dt)
        => world.UpdateSpellCast(this, creature, dt);
}
