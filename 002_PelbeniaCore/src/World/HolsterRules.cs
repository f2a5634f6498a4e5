using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Holstering: which weapons holster, the draw and sheathe clips, and their timing.</summary>
public static class HolsterRules
{
    /// <summary>The grace after a finished draw, in seconds.</summary>
    public const double DrawGraceSeconds = 0.1;

    /// <summary>How long the weapon scene is held, in seconds.</summary>
    public const double WeaponSceneHoldSeconds = 5;

    /// <summary>When the deflect grabs the saber, in seconds.</summary>
    public const double DeflectGrabSeconds = 0.15;

    /// <summary>How long the weapon scene is held after a deflect, in seconds.</summary>
    public const double DeflectHoldSeconds = 4;

    /// <summary>The shortest ignition of a deflect, in seconds.</summary>
    public const double DeflectIgniteMinSeconds = 0.08;

    /// <summary>How fast the sheathe clip plays backwards.</summary>
    public const float SheathRate = 1;

    /// <summary>How far past the draw event the sheathe clip starts at the latest.</summary>
    public const float SheathLeadSeconds = 0.4f;

    /// <summary>The shortest blend of the backwards sheathe clip.</summary>
    public const float SheathBlendSeconds = 0.25f;

    /// <summary>The blend of the draw clip.</summary>
    public const float DrawBlendSeconds = 0.12f;

    /// <summary>How fast the draw runs while it is held.</summary>
    public const float DrawHoldRate = 3;

    /// <summary>The shortest gap between hold start and draw event for which the draw slows to the twirl.</summary>
    public const float WindUpSeconds = 0.1f;

    /// <summary>How fast the draw runs between the draw event and the settle.</summary>
    public const float TwirlRate = 0.7f;

    /// <summary>A creature without a lightsaber override whose items holster.</summary>
    public static bool Eligible(GameWorld world, CreatureObject creature) =>
        !creature.LightsaberOverride && ItemsHolster(world, creature);

    /// <summary>The option is on, the right hand holds a holsterable weapon, the left hand holds nothing or
    /// a holsterable one, the creature is humanoid and not disguised.</summary>
    public static bool ItemsHolster(GameWorld world, CreatureObject creature)
    {
        // The option gates everything; a right hand that is empty or holds a non-holsterable
        // weapon fails at once.
        if (!world.Data.Options.Pelbenia.HolsterWeapons || !creature.Equipment.TryGetValue(InventorySlots.RightWeapon, out ItemObject? weapon) ||
            !Holsterable(world, weapon)) return false;
        // An empty left hand passes, but anything held there must itself holster.
        if (creature.Equipment.TryGetValue(InventorySlots.LeftWeapon, out ItemObject? shield) && !Holsterable(world, shield)) return false;
        if (CombatRules.IsNonHumanoid(world, creature)) return false;
        return !Disguised(creature);
    }

    /// <summary>Whether the creature carries a Disguise effect.</summary>
    public static bool Disguised(CreatureObject creature)
    {
        foreach (Effect effect in creature.Effects)
            if (effect.Type == EffectTypes.Disguise) return true;
        return false;
    }

    /// <summary>Eligible while out of combat, not in fake combat, and with no conversation running.</summary>
    public static bool HolstersHandChange(GameWorld world, CreatureObject creature)
    {
        if (creature.InCombat || creature.FakeCombat) return false;
        Conversation? conversation = world.Conversation;
        // A conversation counts as running until it has ended; only then does eligibility decide.
        return conversation is null || conversation.Ended ? Eligible(world, creature) : false;
    }

    /// <summary>The draw clip.</summary>
    public static string DrawClip(GameWorld world, CreatureObject creature) => CombatRules.Clip(world, creature, 10246);

    /// <summary>The flourish clip.</summary>
    public static string FlourishClip(GameWorld world, CreatureObject creature) => CombatRules.Clip(world, creature, 10158);

    /// <summary>The ready clip.</summary>
    public static string ReadyClip(GameWorld world, CreatureObject creature) => CombatRules.Clip(world, creature, 10001);

    /// <summary>The flourish clip while moving.</summary>
    public static string MovingFlourishClip(GameWorld world, CreatureObject creature) => CombatRules.Clip(world, creature, 10157);

    /// <summary>Clips that read as weapon poses: a b, c, f, g or m prefix followed by a digit, and the
    /// throwsab, throwsablp and catchsab clips.</summary>
    public static bool IsWeaponClip(string? clip)
    {
        if (clip is not { Length: >= 2 }) return false;
        // Only the first character's case is folded; the second must be an ASCII digit, so "b1"
        // passes and "ba" does not.
        return (char.ToLowerInvariant(clip[0]) is 'b' or 'c' or 'f' or 'g' or 'm' && char.IsAsciiDigit(clip[1])) ||
               clip.Equals("throwsab", StringComparison.OrdinalIgnoreCase) ||
               clip.Equals("throwsablp", StringComparison.OrdinalIgnoreCase) ||
               clip.Equals("catchsab", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the gesture's animation row names a weapon clip.</summary>
    public static bool IsWeaponGesture(GameData data, int id)
    {
        // TSL maps the gesture through its own row table; an id with no row is never a weapon
        // gesture.
        int? row = data.IsTsl ? AnimationIds.TslRow(id, 2, true, true, false) : AnimationIds.Row(id, 2, true);
        return row is int index && IsWeaponClip(data.Get2DA("animations").GetString(index, "name"));
    }

    /// <summary>Whether the creature's shown clip is the draw's ending clip, or the base clip is a weapon clip
    /// other than the ready clip while the base does not draw.</summary>
    public static bool WeaponClipShows(CreatureObject creature, string? baseClip, bool baseDraws, string? readyClip) =>
        creature.ShowsDrawEndingClip && string.Equals(baseClip, creature.Animation, StringComparison.OrdinalIgnoreCase) ||
        !baseDraws && baseClip != readyClip && IsWeaponClip(baseClip);

    /// <summary>A started spell cast or a running item cast.</summary>
    public static bool CastUnderway(CreatureObject creature)
    {
        foreach (ObjectAction action in creature.Actions)
        {
            // A spell counts once it has started; an item cast counts from elapsed zero, so a
            // negative elapsed time means not yet running.
            bool cast = action is CastSpellAction spell ? spell.Started : action is ItemCastAction { ElapsedMs: >= 0 };
            if (cast) return true;
        }
        return false;
    }

    /// <summary>A mine, set-mine, security or lock action whose clip has started.</summary>
    public static bool UseUnderway(CreatureObject creature)
    {
        foreach (ObjectAction action in creature.Actions)
        {
            bool use = action is MineAction { ClipStarted: true } or SetMineAction { ClipStarted: true } or
                SecurityAction { ClipStarted: true } or LockAction { ClipStarted: true };
            if (use) return true;
        }
        return false;
    }

    /// <summary>A scripted pose: a script-set or cleared animation loop still showing, or a leading
    /// PlayAnimation action whose clip is still playing.</summary>
    public static bool ScriptPoseShows(CreatureObject creature)
    {
        // A missing clip or the neutral animation never counts as a pose, even when a loop flag is
        // set.
        if (creature.Animation is null || creature.AnimationId == AnimationIds.Neutral) return false;
        if (creature.ShowsScriptSetAnimation || creature.ShowsClearedLoop) return true;
        // Only the first queued action is looked at; a PlayAnimation further back does not count.
        return creature.Actions.First?.Value is PlayAnimationAction play && play.ShowsItsClip(creature);
    }

    /// <summary>Whether a creature outside the party sees a living hostile party member.</summary>
    public static bool SeesHostileParty(GameWorld world, CreatureObject creature)
    {
        if (world.IsPartyMember(creature)) return false;
        foreach (CreatureObject member in world.PartyMembers)
        {
            // Dead members, members this creature has no perception entry for, and unseen ones are
            // skipped before the faction test.
            if (member.IsDead || !creature.Perception.TryGetValue(member.Id, out PerceptionState state) || !state.Seen) continue;
            if (Factions.IsEnemy(world, creature, member)) return true;
        }
        return false;
    }

    /// <summary>The instant the sheathe clip begins: the first "swing" event after the draw event within
    /// the lead, otherwise the lead past the draw event, at most the clip length.</summary>
    public static float SheathStart(IReadOnlyList<(float Time, string Name)> events, float drawEvent, float length)
    {
        // With the draw event at 1.0 the default start is 1.4; a "swing" event at 1.2 pulls it to
        // 1.2.
        float start = drawEvent + SheathLeadSeconds;
        foreach ((float time, string name) in events)
        {
            // Events at or before the draw event, or at or after the current start, are ignored,
            // so the earliest qualifying swing wins.
            if (time > drawEvent && time < start && name.StartsWith("swing", StringComparison.OrdinalIgnoreCase)) start = time;
        }
        // Clamped so the start never passes the clip's end.
        return MathF.Min(start, length);
    }

    /// <summary>The blend of the backwards sheathe clip, at least the sheathe blend.</summary>
    public static float SheathBlend(float sheathStart, float drawEvent) =>
        MathF.Max(SheathBlendSeconds, SheathLeadSeconds - (sheathStart - drawEvent) / SheathRate);

    /// <summary>
    /// The clock runs at 1 before the hold, at 3 up to the draw event, then at 0.7 until the settle
    /// and at 3 after it; a wind-up shorter than 0.1 keeps rate 1 from the draw event onward.
    /// </summary>
    public static float DrawRate(float time, float holdStart, float drawEvent, float settle)
    {
        if (time < holdStart) return 1;
        if (time < drawEvent) return DrawHoldRate;
        if (drawEvent - holdStart < WindUpSeconds) return 1;
        if (time < settle) return TwirlRate;
        return DrawHoldRate;
    }

    /// <summary>Advances the clock by render-frame seconds, each interval at the rate of its branch, crossing
    /// at most five branch boundaries.</summary>
    public static float DrawAdvance(float time, float seconds, float holdStart, float drawEvent, float settle)
    {
        for (int crossed = 0; crossed < 5 && seconds > 0; crossed++)
        {
            float rate = DrawRate(time, holdStart, drawEvent, settle);
            // The next boundary matches the branch DrawRate picked; with a short wind-up no settle
            // boundary applies, so the rate stays 1 to infinity.
            float boundary = time < holdStart ? holdStart : time < drawEvent ? drawEvent :
                drawEvent - holdStart >= WindUpSeconds && time < settle ? settle : float.PositiveInfinity;
            // Frame seconds needed to reach the boundary: 0.3 clip seconds at rate 3 takes 0.1
            // frame seconds.
            float toBoundary = (boundary - time) / rate;
            // If the frame ends before the boundary, the whole remainder runs at this branch's
            // rate.
            if (seconds < toBoundary) return time + seconds * rate;
            time = boundary;
            seconds -= toBoundary;
        }
        // After five crossings, or with time left at the last boundary, the rest runs at the rate
        // found there.
        return time + seconds * DrawRate(time, holdStart, drawEvent, settle);
    }

    /// <summary>
    /// Lightsabers always holster; other items only when their base item's weaponwield is the
    /// pistol wield.
    /// </summary>
    public static bool Holsterable(GameWorld world, ItemObject item) =>
        CombatRules.IsLightsaber(item) || item.BaseInt(world.Data, "weaponwield") == CombatWield.Pistol;

    /// <summary>A lightsaber, or a model with a bullethook node.</summary>
    public static bool HolstersModel(ItemObject item, MdlModel model)
    {
        if (CombatRules.IsLightsaber(item)) return true;
        foreach (MdlNode node in model.AllNodes)
            if (node.Name.Equals("bullethook", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>The hilt's span along the model's Z axis over rendered, non-saber, non-AABB meshes outside the
    /// blade planes. Null when none of them carries geometry.</summary>
    public static (float Top, float Bottom)? HiltSpan(MdlModel model)
    {
        // Blade plane nodes are gathered first so their geometry never widens the hilt span.
        var blades = new HashSet<MdlNode>();
        foreach (SaberBlade blade in SaberBlades.Find(model)) blades.UnionWith(blade.Planes);
        // Top starts at MaxValue and bottom at MinValue, and top tracks the minimum Z, so the pair
        // only becomes ordered once a vertex is seen.
        float top = float.MaxValue, bottom = float.MinValue;
        void Walk(MdlNode node, Matrix4x4 parent)
        {
            // Local orientation, then translation, then the parent's transform, in System.Numerics
            // row-vector order, places each vertex in model space.
            Matrix4x4 world = Matrix4x4.CreateFromQuaternion(node.Orientation) * Matrix4x4.CreateTranslation(node.Position) * parent;
            MdlMesh? mesh = node.Mesh;
            if (mesh is { Render: true, Saber: false } && !blades.Contains(node) && !node.Is(MdlNodeFlags.Aabb))
                foreach (Vector3 position in mesh.Positions)
                {
                    float z = Vector3.Transform(position, world).Z;
                    top = MathF.Min(top, z);
                    bottom = MathF.Max(bottom, z);
                }
            foreach (MdlNode child in node.Children) Walk(child, world);
        }
        Walk(model.Root, Matrix4x4.Identity);
        // With no qualifying vertices top stays above bottom, giving null.
        return top <= bottom ? (top, bottom) : null;
    }
}

/// <summary>
/// Grab, PowerUp and IgniteSeconds default to off or zero, so a plain step carries no deflect
/// timing.
/// </summary>
public readonly record struct HolsterStep(bool InHand, bool StartDraw, bool StartSheath, bool StopSheath,
    bool PowerDown, bool StopDraw = false, float Grab = 0f, bool PowerUp = false, float IgniteSeconds = 0f);
