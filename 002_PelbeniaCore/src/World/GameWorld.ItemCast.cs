using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// An item cast's tick: the first starts the round and the launch clip, the power is released
    /// at its release point, and the cast ends once its time is up. <c>true</c> = the action is
    /// over.
    /// </summary>
    internal bool UpdateItemCast(ItemCastAction action, CreatureObject user, float dt)
    {
        ItemUse use = action.Use;
        Vector3 aim = use.Target is { Destroyed: false } target ? target.Position : use.Point;
        // A user that died or went down ends the cast where it stands; a released power has gone.
        if (user.IsDead || IsDowned(user))
        {
            EndItemCast(action, user);
            return true;
        }
        SetPartyStatus(user, EngagedStrRef);
        if (action.ElapsedMs < 0f)
        {
            // The timing's second value is the release point and its third the cast's whole time,
            // both in milliseconds.
            var (animation, release, total) = ItemSpells.CastTiming(this, user, use.Item, use.Spell,
                Vector3.Distance(user.Position, aim), use.Target);
            action.ReleaseMs = release;
            action.TotalMs = total;
            // A loaded cast picks up where it was saved.
            action.ElapsedMs = action.ResumeMs ?? 0f;
            action.ResumeMs = null;
            user.Motion = CreatureMotion.Idle;
            ItemCastRound(user, use, total);
            action.Clip = CombatRules.Clip(this, user, animation);
            if (action.Clip is not null)
            {
                user.ServerAnimation = animation;
                user.PlayAnimation(action.Clip, false, false, 1f, null, animation);
            }
            Log($"[combat] {user} uses {ItemName(use.Item)} (spell {use.Spell}): release at {release:0} ms of {total:0} ms");
        }
        else
        {
            action.ElapsedMs += dt * 1000f;
        }
        if (!action.Released && action.ElapsedMs >= action.ReleaseMs)
        {
            action.Released = true;
            // A held device plays its own release clip as it lets go.
            if (ItemSpells.ReleaseAnimationId(this, use.Item) is int releaseId
                && CombatRules.Clip(this, user, releaseId) is { } releaseClip)
            {
                action.Clip = releaseClip;
                user.ServerAnimation = releaseId;
                user.PlayAnimation(releaseClip, false, false, 1f, null, releaseId);
            }
            ReleaseItemCast(user, use, aim, action.ElapsedMs);
        }
        if (action.ElapsedMs < action.TotalMs) return false;
        EndItemCast(action, user);
        return true;
    }
}
