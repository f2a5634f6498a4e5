using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// A creature casting one of an item's powers at an object or a point. The world drives
/// the cast each tick (<see cref="GameWorld.UpdateItemCast"/>), and the cast's progress is
/// saved so that a loaded game picks it up again.
/// </summary>
public sealed class ItemCastAction : CreatureAction
{
    /// <summary>The casting item's template, resolved again after a load.</summary>
    internal const string TemplateLabel = "BrItemRes";

    /// <summary>Its <c>Tag</c>, so two instances of one stack stay two items.</summary>
    internal const string TagLabel = "BrItemTag";

    /// <summary>The spell the item's power casts.</summary>
    internal const string SpellLabel = "BrSpell";

    private ItemUse use;

    /// <summary>Milliseconds the cast has been running, or -1 until it has started.</summary>
    internal float ElapsedMs = -1f;

    /// <summary>Whether the power has been released yet.</summary>
    internal bool Released;

    /// <summary>The release point in the launch clip, in milliseconds.</summary>
    internal float ReleaseMs;

    /// <summary>Length of the played clip, in milliseconds.</summary>
    internal float TotalMs;

    /// <summary>The clip that was built and played, so a reload plays the same run.</summary>
    internal string Clip;

    /// <summary>Times the launch clip has run out before the release was seen.</summary>
    internal int RoundRestarts;

    /// <summary>Where a loaded cast picks up the clip again.</summary>
    internal float? ResumeMs;

    /// <summary>Saved with the elapsed time so a checkpoint keeps the cast in flight.</summary>
    internal const string ElapsedLabel = "BrElapsedMs";

    /// <summary>Whether the release had already happened at the save.</summary>
    internal const string ReleasedLabel = "BrReleased";

    public ItemCastAction(ItemUse use)
    {
        this.use = use;
    }

    internal override int ActionId => 46;

    /// <summary>
    /// The invalid object id stands in when the cast aims at a point rather than an object.
    /// </summary>
    internal override uint TargetObject => use.Target?.Id ?? GameWorld.Invalid;

    public ItemUse Use => use;

    internal override SavedAction Save(GameWorld world)
    {
        var extras = new List<GffField>
        {
            new(TemplateLabel, GffFieldType.ResRef, use.Item.TemplateResRef),
            new(TagLabel, GffFieldType.String, use.Item.Tag),
            new(SpellLabel, GffFieldType.Int, use.Spell)
        };
        // Only a started cast saves progress; -1 means nothing to resume, so a loaded cast starts
        // afresh.
        if (ElapsedMs >= 0f)
        {
            // Truncated to whole milliseconds; a fraction below one is lost across a save.
            extras.Add(new(ElapsedLabel, GffFieldType.Int, (int)ElapsedMs));
            extras.Add(new(ReleasedLabel, GffFieldType.Byte, Released ? (byte)1 : (byte)0));
        }
        Vector3 point = use.Point;
        var parameters = new List<ActionParameter>(9)
        {
            ActionParameter.Object(use.Item.Id),
            ActionParameter.Int(use.PropertyIndex),
            ActionParameter.Int(Saved?.Int(2) ?? 0),
            ActionParameter.Object(use.Target?.Id ?? GameWorld.Invalid),
            ActionParameter.Float(point.X),
            ActionParameter.Float(point.Y),
            ActionParameter.Float(point.Z)
        };
        // A cast in flight saves two more, empty parameters.
        if (ElapsedMs >= 0f)
        {
            // A started cast saves nine parameters rather than seven, matching the extras added
            // above.
            parameters.Add(ActionParameter.None);
            parameters.Add(ActionParameter.None);
        }
        return Node(46, extras, [.. parameters]);
    }

    /// <summary>
    /// A node without elapsed time leaves ResumeMs null and Released false, so the cast runs from
    /// the start.
    /// </summary>
    internal void RestoreProgress(SavedAction node)
    {
        if (!node.HasExtra(ElapsedLabel))
        {
            return;
        }
        // Clamped at zero so a negative saved value still resumes from the clip's start.
        ResumeMs = MathF.Max(0, node.ExtraInt(ElapsedLabel));
        Released = node.ExtraInt(ReleasedLabel) != 0;
    }

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
        => world.UpdateItemCast(this, creature, dt);
}
